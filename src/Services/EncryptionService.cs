using System.Security.Cryptography;
using System.Text;

namespace SecureText.Services;

public class EncryptionService
{
    /// <summary>
    /// Byte sizes: 32 matches an AES-256 key, 16 the AES block and IV.
    /// </summary>
    const int KeySize = 32;
    const int IvSize = 16;

    /// <summary>
    /// Strict, because CBC has no tag: a wrong key still passes the padding check now and then, and
    /// only the invalid UTF-8 it yields gives it away.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// The blob is Base64 of a fresh IV followed by the AES-256-CBC ciphertext.
    /// </summary>
    public EncryptionResult Encrypt(string text, byte[] key)
    {
        if (key.Length != KeySize)
            return new(false, "", "Ungültiger Schlüssel (nicht 32 Bytes)!");

        using var aes = Aes.Create();
        aes.Key = key;
        var iv = RandomNumberGenerator.GetBytes(IvSize);
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), iv, PaddingMode.PKCS7);
        return new(true, Convert.ToBase64String([.. iv, .. cipher]), "Verschlüsselt!");
    }

    public DecryptionResult Decrypt(string blob, byte[] key)
    {
        if (key.Length != KeySize)
            return new(false, "", "Ungültiger Schlüssel (nicht 32 Bytes)!");

        byte[] data;
        try
        {
            data = Convert.FromBase64String(blob);
        }
        catch (FormatException)
        {
            return new(false, "", "Ungültiger Payload (kein Base64)!");
        }
        // The IV and at least one cipher block, which is IvSize bytes as well.
        if (data.Length < 2 * IvSize)
            return new(false, "", "Ungültiger Payload (zu kurz)!");

        try
        {
            using var aes = Aes.Create();
            aes.Key = key;
            var plain = aes.DecryptCbc(data.AsSpan(IvSize), data.AsSpan(0, IvSize), PaddingMode.PKCS7);
            return new(true, StrictUtf8.GetString(plain), "Entschlüsselt!");
        }
        catch (Exception ex) when (ex is CryptographicException or DecoderFallbackException)
        {
            return new(false, "", "Entschlüsselung fehlgeschlagen (falscher Schlüssel?)!");
        }
    }
}

public record EncryptionResult(bool Success, string Blob, string Message);

public record DecryptionResult(bool Success, string Text, string Message);
