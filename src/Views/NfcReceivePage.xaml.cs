/*
 * Receives a contact's public key over NFC through the static NfcReceiveCoordinator and waits up
 * to 45 seconds for one payload. It then shows the sender's nickname and whether that key is
 * already stored. The user saves the key under a nickname they type in. Listening is stopped
 * before each start, when the page disappears, and on Stop.
 */
using SecureText.Models;
using SecureText.Services;

namespace SecureText.Views;

public partial class NfcReceivePage : ContentPage
{
    /// <summary>
    /// Null until a payload arrives; OnSaveClicked stores this value.
    /// </summary>
    private string? _receivedKey;
    private readonly KeyStoreService _keyStore;

    public NfcReceivePage(INfcService nfc, KeyStoreService keyStore)
    {
        InitializeComponent();
        _keyStore = keyStore;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Stopping first ends any listening left over from an earlier appearance before a new
        // start.
        NfcReceiveCoordinator.StopListening();

        Status("Hold your phone against the other person's device…", false);
        Spinner.IsRunning = true;
        Spinner.IsVisible = true;

        try
        {
            NfcReceiveCoordinator.StartListening();
            // A payload that does not arrive within 45 seconds ends in the TimeoutException branch
            // below.
            var payload = await NfcReceiveCoordinator.WaitForPayloadAsync(TimeSpan.FromSeconds(45));
            OnPayload(payload);
        }
        catch (TimeoutException)
        {
            Spinner.IsRunning = false;
            Spinner.IsVisible = false;
            Status("NFC timed out. Was the code executed?", true);
        }
        catch
        {
            Spinner.IsRunning = false;
            Spinner.IsVisible = false;
            Status("An error occurred while receiving NFC.", true);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        NfcReceiveCoordinator.StopListening();
    }

    private void OnPayload(NfcPayload payload)
    {
        Spinner.IsRunning = false;
        Spinner.IsVisible = false;

        // If the JSON decodes as a wrapped message, its password and inner JSON replace the
        // payload's fields.
        if (NfcReceiveCoordinator.TryDecodeWrappedMessage(payload.Json, out var wrapped))
        {
            payload.MessagePassword = wrapped.Password;
            payload.Json = wrapped.Json;
        }

        _receivedKey = payload.KeyBase64;

        var contacts = _keyStore.GetAll();
        // The match is by key, not nickname, so a known key stored under another name still counts
        // as existing.
        bool keyMatch = contacts.Any(c => c.KeyBase64 == payload.KeyBase64);

        ResultBox.IsVisible = true;
        ReceivedNicknameLabel.Text = $"From: {payload.Nickname}";
        // The received nickname is only displayed; the user must type the name to save under.
        NicknameEntry.Text = "";

        if (keyMatch)
            Status("This person is already in your contacts.", false);
        else
            Status("New contact! Enter a nickname to save.", false);
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        // The text is trimmed, and a null entry becomes an empty string, so whitespace-only input
        // is rejected.
        string nickname = NicknameEntry.Text?.Trim() ?? "";

        if (string.IsNullOrEmpty(nickname))
        {
            Status("Please enter a nickname first.", true);
            return;
        }

        // Declining the overwrite leaves the page without saving the received key.
        if (_keyStore.FindByNickname(nickname) != null)
        {
            bool overwrite = await Shell.Current.DisplayAlertAsync(
                "Overwrite contact?",
                $"A contact named \"{nickname}\" already exists. Replace their key?",
                "Replace",
                "Cancel");

            if (!overwrite)
            {
                await Shell.Current.GoToAsync("..");
                return;
            }
        }

        // Deleting by nickname before adding makes the add replace any entry of that name.
        await _keyStore.DeleteContactAsync(nickname);
        await _keyStore.AddContactAsync(new Contact { Nickname = nickname, KeyBase64 = _receivedKey!, CreatedAt = DateTime.Now });
        await Shell.Current.GoToAsync("..");
    }

    private void OnStopClicked(object sender, EventArgs e)
    {
        NfcReceiveCoordinator.StopListening();
    }

    private void Status(string msg, bool error)
    {
        StatusLabel.Text = msg;
        // Errors are red. Other messages are white in the dark theme and black otherwise.
        StatusLabel.TextColor = error ? Colors.Red : Application.Current!.RequestedTheme == AppTheme.Dark
            ? Colors.White : Colors.Black;
    }
}
