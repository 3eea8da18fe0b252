/*
 * Shows one stored contact, chosen by the nickname that Shell navigation passes in through the
 * query attribute. The page can copy the contact's public key, hand it on to the NFC send or QR
 * share pages, or delete the contact. The key store holds the real data. OnAppearing and each
 * action handler look the contact up again by exact nickname instead of keeping a contact object,
 * so a contact removed elsewhere makes those handlers do nothing.
 */
using SecureText.Models;
using SecureText.Services;

namespace SecureText.Views;

[QueryProperty(nameof(Nickname), "nickname")]
public partial class ContactDetailPage : ContentPage
{
    /// <summary>
    /// Stays empty until Shell supplies the "nickname" query value.
    /// </summary>
    private string _nickname = "";

    /// <summary>
    /// The setter is write-only because the page reads only the backing field.
    /// </summary>
    public string Nickname { set => _nickname = value; }

    private readonly KeyStoreService _keyStore;

    public ContactDetailPage(KeyStoreService keyStore)
    {
        InitializeComponent();
        _keyStore = keyStore;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Only an exact nickname match counts.
        var contact = _keyStore.GetAll()
                      .FirstOrDefault(c => c.Nickname == _nickname);
        // When nothing matches, the key editor shows a message instead of a key, so Copy would
        // copy that message.
        if (contact == null)
        {
            KeyEditor.Text = "Contact not found.";
            CreatedLabel.Text = "";
            return;
        }

        Title           = contact.Nickname;
        NicknameLabel.Text = contact.Nickname;
        NoteLabel.Text     = contact.Note;
        // Converts CreatedAt to local time and shows year-month-day and 24-hour hour:minute.
        CreatedLabel.Text  = $"Added: {contact.CreatedAt.ToLocalTime():yyyy-MM-dd HH:mm}";
        KeyEditor.Text     = contact.KeyBase64;
        StatusLabel.Text   = "";
    }

    private async void OnCopyClicked(object sender, EventArgs e)
    {
        // Copies whatever the editor currently holds; the store is not read again here.
        await Clipboard.SetTextAsync(KeyEditor.Text);
        Status("Public key copied to clipboard.");
    }

    private async void OnNfcSendClicked(object sender, EventArgs e)
    {
        var contact = _keyStore.GetAll()
                      .FirstOrDefault(c => c.Nickname == _nickname);
        if (contact == null) return;

        // Escaping keeps each value as one query value, e.g. "A&B" becomes "A%26B".
        await Shell.Current.GoToAsync($"NfcSend?nickname={Uri.EscapeDataString(_nickname)}&key={Uri.EscapeDataString(contact.KeyBase64)}");
    }

    private async void OnQrShareClicked(object sender, EventArgs e)
    {
        var contact = _keyStore.GetAll()
                      .FirstOrDefault(c => c.Nickname == _nickname);
        if (contact == null) return;

        // A navigation failure appears as an alert instead of escaping this async void handler.
        try
        {
            await Shell.Current.GoToAsync(
                $"QrShare?nickname={Uri.EscapeDataString(contact.Nickname)}&key={Uri.EscapeDataString(contact.KeyBase64)}");
        }
        catch (Exception ex)
        {
            await Shell.Current.DisplayAlertAsync(
                "QR Error",
                $"QR display failed: {ex.Message}",
                "OK");
        }
    }

    private async void OnDeleteClicked(object sender, EventArgs e)
    {
        bool confirm = await Shell.Current.DisplayAlertAsync(
            "Delete Contact",
            $"Remove \"{_nickname}\" from your contacts? Their key will no longer be saved here.",
            "Delete",
            "Cancel");

        if (!confirm) return;

        // Deletion is by nickname. Going back lets ContactsPage refresh through its
        // ContactsChanged handler or OnAppearing.
        await _keyStore.DeleteContactAsync(_nickname);
        await Shell.Current.GoToAsync("..");
    }

    private void Status(string msg)
    {
        StatusLabel.Text = msg;
    }
}
