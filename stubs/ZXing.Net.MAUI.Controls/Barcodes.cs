// Stands in for ZXing.Net.Maui's camera view, not served here: the options and results it exchanges with the page.
namespace ZXing.Net.Maui;

/// <summary>
/// Flags with ZXing's own BarcodeFormat values, so the camera view hands them to the reader by a cast.
/// </summary>
[Flags]
public enum BarcodeFormats
{
    Aztec = 0x1,
    DataMatrix = 0x20,
    MaxiCode = 0x200,
    Pdf417 = 0x400,
    QrCode = 0x800,
    TwoDimensional = Aztec | DataMatrix | MaxiCode | Pdf417 | QrCode,
}

public class BarcodeReaderOptions
{
    public BarcodeFormats Formats { get; set; }
    public bool AutoRotate { get; set; }
    public bool TryHarder { get; set; }
}

public class BarcodeResult
{
    public string Value { get; init; } = "";
    public BarcodeFormats Format { get; init; }
}

public class BarcodeDetectionEventArgs(BarcodeResult[] results) : EventArgs
{
    public BarcodeResult[] Results { get; } = results;
}
