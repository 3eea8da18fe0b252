using System.Text;

namespace SecureText.Services;

public class NfcPayload
{
    /// <summary>
    /// Four-byte ASCII marker, distinct from the vault's eight-byte one.
    /// </summary>
    static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("STv1");

    public string Nickname { set; get; } = "";
    public string KeyBase64 { set; get; } = "";

    class Wire
    {
        public string? n { set; get; }
        public string? k { set; get; }
    }
}
