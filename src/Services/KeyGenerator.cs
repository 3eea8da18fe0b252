/*
 * Produces new random 32-byte keys from the cryptographic random number generator.
 */
using System.Security.Cryptography;

namespace SecureText.Services;

public static partial class KeyGenerator
{
    // 256-bit key → 44 chars Base64.
    public const int KeyBytes = 32;

    public static byte[] Generate() => RandomNumberGenerator.GetBytes(KeyBytes);
}
