using SecureText.Models;
using SecureText.Services;
using ZXing.Net.Maui;

namespace SecureText.Views;

public partial class QrScanPage : ContentPage
{
    /// <summary>
    /// The scanned key waits here until Save, when the nickname for it is known.
    /// </summary>
    private byte[]? _scannedKey;

    public QrScanPage(KeyStoreService keyStore)
    {
        // CameraView is null until InitializeComponent has run, so Options must be set after it.
        InitializeComponent();
        // reader initialised in code — no XML attribute needed
        CameraView.Options = new BarcodeReaderOptions
        {
            Formats     = BarcodeFormats.TwoDimensional,
            AutoRotate  = true,
            TryHarder   = true,
        };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Hide any result from an earlier scan each time the page appears.
        ResultBox.IsVisible          = false;
        ReceivedNicknameLabel.IsVisible = false;
        StatusLabel.IsVisible        = false;
        // Explicitly open the camera — must be awaited so permissions are settled
        // before Enabled is set, otherwise StopCameraAsync fires prematurely.
        await CameraView.OpenCameraAsync();
        CameraView.Enabled = true;
        CameraView.IsDetecting = true;
    }

    protected override async void OnDisappearing()
    {
        // Detection is switched off before awaiting StopCameraAsync so no barcode event fires
        // while the camera shuts down.
        CameraView.Enabled = false;
        CameraView.IsDetecting = false;
        await CameraView.StopCameraAsync();
        base.OnDisappearing();
    }

    private async void OnBarcodesDetected(object? sender, BarcodeDetectionEventArgs e)
    {
        // Immediately disable + stop camera on the calling thread before any thread hop.
        // This prevents a second event firing while we await MainThread.
        CameraView.Enabled     = false;
        CameraView.IsDetecting = false;
        await CameraView.StopCameraAsync();

        // Only the first result is used. If it has no value, the method returns with the camera
        // still stopped.
        var result = e.Results.FirstOrDefault()?.Value;
        if (result is null) return;

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            try
            {
                var bytes = App.KeyStore.DecodeQrPayload(result);
                // Byte 0 (the version) feeds the nickname, byte 1 is the key length and the rest is
                // the key; a 34-byte payload gives a 32-byte key. A payload DecodeQrPayload rejects
                // throws, and the catch restarts the camera.
                var key   = new byte[bytes.Length - 2];
                Array.Copy(bytes, 2, key, 0, key.Length);
                // Nothing is stored yet; OnSaveClicked saves the key under the entered nickname.
                _scannedKey = key;

                // Version 1 gives "Person 1".
                var nickname = $"Person {bytes[0]}";
                ReceivedNicknameLabel.Text      = nickname;
                ReceivedNicknameLabel.IsVisible = true;
                NicknameEntry.Text              = nickname;
                ResultBox.IsVisible             = true;
            }
            catch (Exception ex)
            {
                StatusLabel.Text               = ex.Message;
                StatusLabel.TextColor          = Colors.Salmon;
                StatusLabel.IsVisible          = true;
                // Restart camera on scan error so user can try again
                CameraView.Enabled             = true;
                CameraView.IsDetecting         = true;
                // Not awaited: the lambda is synchronous, so the camera reopens in the background.
                _ = CameraView.OpenCameraAsync();
            }
        });
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        await App.KeyStore.AddContactAsync(new Contact
        {
            Nickname  = NicknameEntry.Text?.Trim() ?? "",
            KeyBase64 = Convert.ToBase64String(_scannedKey!),
            CreatedAt = DateTime.Now,
        });
        StatusLabel.Text      = "✅ Key saved to phone.";
        StatusLabel.TextColor = Colors.LightGreen;
        StatusLabel.IsVisible = true;
        // Keeps the confirmation visible for 1.5 s before leaving the page.
        await Task.Delay(1500);
        await Shell.Current.GoToAsync("..");
    }

    private async void OnBackClicked(object sender, EventArgs e)
        => await Shell.Current.GoToAsync("..");
}
