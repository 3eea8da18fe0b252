using System.Security.Cryptography;

namespace SecureText.Services;

public class PinService
{
    /// <summary>
    /// The same preference key App checks to choose its start page.
    /// </summary>
    private const string PinHashKey = "PinHash";
    private const string PinSaltKey = "PinSalt";
}
