using System.Text;
using System.Text.Json;

namespace SecureText.Services;

public class NfcPayload
{
    /// <summary>
    /// Four-byte ASCII marker, distinct from the vault's eight-byte one.
    /// </summary>
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("STv1");

    public string Nickname { set; get; } = "";
    public string KeyBase64 { set; get; } = "";

    /// <summary>
    /// Password of a wrapped message; set by the receiver when it unwraps one.
    /// </summary>
    public string? MessagePassword { set; get; }

    /// <summary>
    /// The wire JSON. Setting it replaces Nickname and KeyBase64, so an unwrapped inner payload
    /// takes the place of the outer one.
    /// </summary>
    public string Json
    {
        get => JsonSerializer.Serialize(new Wire { n = Nickname, k = KeyBase64 });
        set
        {
            Wire? wire;
            try
            {
                wire = JsonSerializer.Deserialize<Wire>(value);
            }
            catch (JsonException ex)
            {
                throw new FormatException("The NFC payload is not valid JSON.", ex);
            }
            if (wire is null || string.IsNullOrEmpty(wire.k))
                throw new FormatException("The NFC payload holds no key.");
            Nickname = wire.n ?? "";
            KeyBase64 = wire.k;
        }
    }

    public byte[] ToBytes() => [.. Magic, .. Encoding.UTF8.GetBytes(Json)];

    /// <summary>
    /// Throws FormatException for anything else on the tag: records without the marker, bad JSON
    /// or no key.
    /// </summary>
    public static NfcPayload Parse(byte[] data)
    {
        if (!data.AsSpan().StartsWith(Magic))
            throw new FormatException("Not a SecureText NFC payload.");
        return new NfcPayload { Json = Encoding.UTF8.GetString(data, Magic.Length, data.Length - Magic.Length) };
    }

    class Wire
    {
        public string? n { set; get; }
        public string? k { set; get; }
    }
}
