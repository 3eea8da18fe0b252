/*
 * Shows a QR code for a key passed in the "key" Shell query parameter, with the nickname label set
 * from "nickname". OnAppearing asks App.KeyStore for the image bytes and shows them, or shows an
 * error and hides the image.
 */
using SecureText.Services;

namespace SecureText.Views;

[QueryProperty(nameof(Nickname), "nickname")]
[QueryProperty(nameof(KeyB64),   "key")]
public partial class QrSharePage : ContentPage
{
    public string Nickname { set => NicknameLabel.Text = value;    }
    /// <summary>
    /// Shell URL-decodes query properties once more, which turns a Base64 "+" into a space.
    /// </summary>
    public string KeyB64   { set => _keyB64 = value.Replace(' ', '+'); }

    private string _keyB64 = "";

    public QrSharePage() { InitializeComponent(); }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // A key shorter than ten characters is treated as missing, so an empty or cut-off value
        // shows an error instead of a QR code.
        if (string.IsNullOrEmpty(_keyB64) || _keyB64.Length < 10)
        {
            ShowError("No key to display. Go back and try again.");
            return;
        }

        try
        {
            var qrBytes = await App.KeyStore.GenerateQrCodeAsync(_keyB64);
            // The factory wraps the same byte array in a new MemoryStream each time the image asks
            // for a stream.
            QrImage.Source    = ImageSource.FromStream(() => new MemoryStream(qrBytes));
            QrImage.IsVisible = true;
            StatusLabel.IsVisible = false;
        }
        catch (Exception ex)
        {
            ShowError($"QR error: {ex.Message}");
        }
    }

    private void ShowError(string msg)
    {
        StatusLabel.Text       = msg;
        StatusLabel.TextColor  = Colors.Salmon;
        StatusLabel.IsVisible  = true;
        QrImage.IsVisible      = false;
    }

    private async void OnBackClicked(object sender, EventArgs e)
        => await Shell.Current.GoToAsync("..");
}
