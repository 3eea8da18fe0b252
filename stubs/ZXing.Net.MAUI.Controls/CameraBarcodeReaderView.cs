// Stands in for ZXing.Net.Maui's camera view, not served here: the camera sees the image file named by SECURETEXT_CAMERA_IMAGE.
using Microsoft.Maui.Controls;
using StbImageSharp;

namespace ZXing.Net.Maui.Controls;

/// <summary>
/// While open, enabled and detecting, looks at the image file a few times a second and raises
/// BarcodesDetected from that background thread, as the real view does from its camera thread.
/// </summary>
public class CameraBarcodeReaderView : View
{
    const string ImageSetting = "SECURETEXT_CAMERA_IMAGE";
    const int FrameMilliseconds = 250;

    readonly object _gate = new();
    CancellationTokenSource? _cts;
    Task _camera = Task.CompletedTask;
    /// <summary>
    /// The last image handled (path and write time): a picture held still is read once, so a bad QR
    /// does not fire again after the page restarts detection, while a rewritten file does.
    /// </summary>
    (string Path, DateTime Written)? _seen;

    public BarcodeReaderOptions Options { get; set; } = new();
    public bool Enabled { get; set; }
    public bool IsDetecting { get; set; }

    public event EventHandler<BarcodeDetectionEventArgs>? BarcodesDetected;

    public Task OpenCameraAsync()
    {
        lock (_gate)
        {
            if (_cts is null)
            {
                _cts = new CancellationTokenSource();
                var token = _cts.Token;
                _camera = Task.Run(() => RunAsync(token));
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Completes when the camera loop has ended, so no event follows. Called from a
    /// BarcodesDetected handler it still completes: the handler's await hands the loop back.
    /// </summary>
    public Task StopCameraAsync()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts = null;
            return _camera;
        }
    }

    async Task RunAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (Enabled && IsDetecting) LookAtImage(token);
                await Task.Delay(FrameMilliseconds, token);
            }
        }
        catch (OperationCanceledException) { }
    }

    void LookAtImage(CancellationToken token)
    {
        var path = Environment.GetEnvironmentVariable(ImageSetting);
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        var frame = (path, File.GetLastWriteTimeUtc(path));
        if (_seen == frame) return;

        ImageResult image;
        try
        {
            image = ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlueAlpha);
        }
        catch (Exception)
        {
            // Not readable yet (the file may be half written): look again next frame.
            return;
        }

        var source = new global::ZXing.RGBLuminanceSource(image.Data, image.Width, image.Height,
            global::ZXing.RGBLuminanceSource.BitmapFormat.RGBA32);
        var result = CreateReader().Decode(source);
        if (result is null)
        {
            _seen = frame;
            return;
        }
        // Detection may have been switched off while decoding; the image then waits for the restart.
        if (token.IsCancellationRequested || !Enabled || !IsDetecting) return;

        _seen = frame;
        BarcodesDetected?.Invoke(this, new BarcodeDetectionEventArgs(
            [new BarcodeResult { Value = result.Text, Format = (BarcodeFormats)result.BarcodeFormat }]));
    }

    global::ZXing.BarcodeReaderGeneric CreateReader()
    {
        var reader = new global::ZXing.BarcodeReaderGeneric { AutoRotate = Options.AutoRotate };
        reader.Options.TryHarder = Options.TryHarder;
        var formats = (int)Options.Formats;
        reader.Options.PossibleFormats = Enumerable.Range(0, 31)
            .Select(bit => 1 << bit)
            .Where(flag => (formats & flag) != 0)
            .Select(flag => (global::ZXing.BarcodeFormat)flag)
            .ToList();
        return reader;
    }
}
