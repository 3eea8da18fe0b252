using SecureText.Models;
using SecureText.Services;

namespace SecureText.Views;

[QueryProperty(nameof(Nickname), "nickname")]
public partial class ContactDetailPage : ContentPage
{
    /// <summary>
    /// Set by Shell from the "nickname" query value before OnAppearing reads it.
    /// </summary>
    private string _nickname = "";

    public string Nickname { set => _nickname = value; }

    public ContactDetailPage(KeyStoreService keyStore)
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Only an exact nickname match counts, whatever For returns.
        var contact = ContactStore.For(_nickname)
                      .FirstOrDefault(c => c.Nickname == _nickname);
        if (contact == null)
        {
            // The other labels keep whatever they showed before.
            KeyEditor.Text = "Contact not found.";
            CreatedLabel.Text = "";
            return;
        }

        Title           = contact.Nickname;
        NicknameLabel.Text = contact.Nickname;
        NoteLabel.Text     = contact.Note;
        CreatedLabel.Text  = $"Added: {contact.Created.ToLocalTime():yyyy-MM-dd HH:mm}";
        KeyEditor.Text     = contact.PublicKey;
        StatusLabel.Text   = "";
    }

    private async void OnCopyClicked(object sender, EventArgs e)
    {
        await KeyStoreService.CopyPublicKeyToClipboard();
        Status("Public key copied to clipboard.");
    }

    private async void OnNfcSendClicked(object sender, EventArgs e)
    {
        // Escaping keeps the nickname as one query value, e.g. "A&B" becomes "A%26B".
        await Shell.Current.GoToAsync($"NfcSend?nickname={Uri.EscapeDataString(_nickname)}");
    }

    private async void OnQrShareClicked(object sender, EventArgs e)
    {
        // Looked up again on each tap; if the contact is gone, nothing happens.
        var contact = ContactStore.For(_nickname)
                      .FirstOrDefault(c => c.Nickname == _nickname);
        if (contact == null) return;

        // An exception escaping an async void handler would crash the app, so it is shown as an
        // alert.
        try
        {
            var qr = new QrService();
            await qr.ShowContactQr(contact.Nickname, contact.PublicKey);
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

        // Removal comes only after the user confirms.
        ContactStore.Remove(_nickname);
        await Shell.Current.GoToAsync("..");
    }

    private void Status(string msg)
    {
        StatusLabel.Text = msg;
    }
}
