/*
 * Lists every contact in the key store and reloads the list each time the page appears or the
 * store raises ContactsChanged. Selecting a contact opens its detail page with the escaped
 * nickname as the query value. Other buttons open the add, NFC receive and QR scan pages, or lock
 * the store and return to the login shell.
 */
using SecureText.Models;
using SecureText.Services;

namespace SecureText.Views;

public partial class ContactsPage : ContentPage
{
    private readonly KeyStoreService _keyStore;

    public ContactsPage(KeyStoreService keyStore)
    {
        InitializeComponent();
        _keyStore = keyStore;
        // The subscription lasts as long as this page instance, so edits made on other pages also
        // refresh this list.
        _keyStore.ContactsChanged += OnContactsChanged;
    }

    private void OnContactsChanged(object? sender, EventArgs e)
    {
        // Posts Reload to the main thread, so ItemsSource changes on the UI thread whichever
        // thread raised the event.
        MainThread.BeginInvokeOnMainThread(Reload);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        Reload();
    }

    private void Reload()
    {
        // Assigning a fresh GetAll result makes the list show the store's current contents.
        ContactsList.ItemsSource = _keyStore.GetAll();
    }

    private async void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var contact = e.CurrentSelection.FirstOrDefault() as Contact;
        if (contact != null)
        {
            // Clearing the selection lets the same contact be tapped again. The SelectionChanged
            // this causes has an empty selection, and the null check above ignores it.
            ContactsList.SelectedItem = null;
            await Shell.Current.GoToAsync($"ContactDetail?nickname={Uri.EscapeDataString(contact.Nickname)}");
        }
    }

    private async void OnAddClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("AddContact");
    }

    private async void OnNfcReceiveClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("NfcReceive");
    }

    private async void OnQrScanClicked(object sender, EventArgs e)
    {
        try
        {
            await Shell.Current.GoToAsync("QrScan");
        }
        catch (Exception ex)
        {
            await Shell.Current.DisplayAlertAsync(
                "QR Error",
                $"Could not open scanner: {ex.Message}",
                "OK");
        }
    }

    private async void OnBackToMainClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("..");
    }

    private async void OnLockClicked(object sender, EventArgs e)
    {
        bool confirm = await Shell.Current.DisplayAlertAsync(
            "Lock App",
            "Lock and return to the login screen?",
            "Lock",
            "Cancel");

        if (confirm)
        {
            // Locks the store before leaving. The "//" route replaces the navigation stack with
            // the login shell.
            _keyStore.Lock();
            await Shell.Current.GoToAsync("//PinLoginShell");
        }
    }
}
