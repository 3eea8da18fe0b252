using System.Security.Cryptography;

namespace SecureText.Services;

public class EncryptionService
{
    /// <summary>
    /// Byte sizes: 32 matches an AES-256 key, 16 the AES block and IV.
    /// </summary>
    const int KeySize = 32;
    const int IvSize = 16;
}
