/*
 * Lets the user create a contact: generate or paste a Base64 key, copy it, and save it with a
 * nickname and note to the key store. The same fields feed the share actions: the QR button turns
 * the key into a PNG and pushes a page showing it, while the NFC button only checks the fields and
 * updates the status text. Every handler reports through Status, orange for errors and green
 * otherwise.
 */
using SecureText.Models;
using SecureText.Services;

namespace SecureText.Views;

public partial class AddContactPage : ContentPage
{
    private readonly KeyStoreService _keyStore;

    public AddContactPage(KeyStoreService keyStore) 
    {
        InitializeComponent();
        _keyStore = keyStore;
    }

    private void OnGenerateClicked(object? sender, EventArgs e)
    {
        var bytes = KeyGenerator.Generate();
        KeyEditor.Text = Convert.ToBase64String(bytes);
        Status("Neuer Schlüssel generiert!", false);
    }

    private async void OnCopyClicked(object? sender, EventArgs e)
    {
        var text = KeyEditor.Text?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            Status("Kein Schlüssel zum Kopieren!", true);
            return;
        }
        await Clipboard.SetTextAsync(text);
        Status("In Zwischenablage kopiert!", false);
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        var nickname = NicknameEntry.Text?.Trim();
        var note = NoteEntry.Text?.Trim() ?? "";
        var base64 = KeyEditor.Text?.Trim();

        // The nickname is checked before the key, so with both empty only the nickname message
        // shows.
        if (string.IsNullOrEmpty(nickname))
        {
            Status("Kein Nickname angegeben!", true);
            return;
        }

        if (string.IsNullOrEmpty(base64))
        {
            Status("Kein Schlüssel angegeben!", true);
            return;
        }

        try
        {
            // Decoding only validates the key; the bytes are discarded and the trimmed text is
            // stored, while a bad string lands in the FormatException handler.
            Convert.FromBase64String(base64);
            var contact = new Contact
            {
                Nickname = nickname,
                KeyBase64 = base64,
                CreatedAt = DateTime.Now,
                Note = note
            };

            // Any exception from AddContactAsync is reported through the general catch.
            await _keyStore.AddContactAsync(contact);
            Status($"Kontakt '{nickname}' gespeichert!", false);
        }
        catch (FormatException)
        {
            Status("Ungültiger Schlüssel (kein Base64)!", true);
            return;
        }
        catch (Exception ex)
        {
            Status($"Fehler beim Speichern: {ex.Message}", true);
            return;
        }

        await Task.Delay(2500);
    }

    private void OnNfcSendClicked(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(KeyEditor.Text))
        {
            Status("Zuerst einen Schlüssel eingeben oder generieren!", true);
            return;
        }
        // NFC send requires a non-blank key and note; the nickname entry isn't checked here.
        if (string.IsNullOrWhiteSpace(NoteEntry.Text))
        {
            Status("Bitte gib deinen Nickname in das Notiz-Feld ein. Dieser wird mitgesendet, damit der Empfänger den Kontakt zuordnen kann.", true);
            return;
        }

        Status("NFC Senden: Öffne native Leseseite — legen dein Gerät an den anderen...", false);
        // Fire-and-forget: after 2.5 seconds a background task posts the follow-up message,
        // marshalled back to the main thread because it touches the label.
        _ = Task.Run(async () =>
        {
            await Task.Delay(2500);
            MainThread.BeginInvokeOnMainThread(() => Status("Gerät wieder entfernen.", false));
        });
    }

    private async void OnQrShareClicked(object? sender, EventArgs e)
    {
        var nickname = NicknameEntry.Text?.Trim();
        var note = NoteEntry.Text?.Trim() ?? "";
        var base64 = KeyEditor.Text?.Trim();

        if (string.IsNullOrEmpty(nickname))
        {
            Status("Kein Nickname angegeben!", true);
            return;
        }

        if (string.IsNullOrEmpty(base64))
        {
            Status("Kein Schlüssel angegeben!", true);
            return;
        }

        // An invalid Base64 key comes back as a failed result with its message, not as an
        // exception.
        var result = await QrCodeService.GenerateQrPayloadAsync(nickname, base64, note);
        if (!result.Success)
        {
            Status(result.Message, true);
            return;
        }

        // Bytes is set whenever Success is true; the stream factory builds a fresh MemoryStream on
        // each call.
        await Navigation.PushAsync(new ContentPage
        {
            Title = "QR-Code",
            Content = new Image { Source = ImageSource.FromStream(() => new MemoryStream(result.Bytes!)) }
        });
    }

    private void Status(string msg, bool error)
    {
        StatusLabel.Text = msg;
        StatusLabel.TextColor = error ? Colors.Orange : Colors.Green;
    }
}
