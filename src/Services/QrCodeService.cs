using QRCoder;

namespace SecureText.Services;

public class QrCodeResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// The PNG; null when Success is false.
    /// </summary>
    public byte[]? Bytes { get; init; }
}

public static partial class QrCodeService
{
    /// <summary>
    /// First payload byte; the scanner names the new contact after it ("Person 1").
    /// </summary>
    internal const byte PayloadVersion = 1;

    /// <summary>
    /// Only the key travels: the payload is Base64 of [version][key length][key]. Nickname and note
    /// stay on this phone, since the scanning side names the contact itself.
    /// </summary>
    public static Task<QrCodeResult> GenerateQrPayloadAsync(string nickname, string keyBase64, string note)
    {
        byte[] key;
        try
        {
            key = Convert.FromBase64String(keyBase64);
        }
        catch (FormatException)
        {
            return Task.FromResult(new QrCodeResult { Message = "Ungültiger Schlüssel (kein Base64)." });
        }

        var payload = new byte[2 + key.Length];
        payload[0] = PayloadVersion;
        payload[1] = (byte)key.Length;
        key.CopyTo(payload, 2);
        var text = Convert.ToBase64String(payload);
        // Drawing the PNG is CPU work, kept off the UI thread.
        return Task.Run(() => new QrCodeResult
        {
            Success = true,
            Bytes = PngByteQRCodeHelper.GetQRCode(text, QRCodeGenerator.ECCLevel.Q, 8),
        });
    }
}
