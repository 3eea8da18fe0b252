using System.Security.Cryptography;

namespace SecureText.Services;

public class PinService
{
    /// <summary>
    /// The same preference key App checks to choose its start page.
    /// </summary>
    private const string PinHashKey = "PinHash";
    private const string PinSaltKey = "PinSalt";
    /// <summary>
    /// The path chosen on the welcome page; AppShell starts the account flow only for AuthPathAccount.
    /// </summary>
    public const string AuthPathKey = "AuthPath";
    public const string AuthPathAccount = "account";
    /// <summary>
    /// The PIN kept in the Keychain, since a biometric match proves the user but the vault still needs
    /// the PIN to derive its key.
    /// </summary>
    private const string StoredPinKey = "VaultPin";
    private const int SaltSize = 16, HashSize = 32, Pbkdf2Iterations = 200_000;

    private readonly KeyStoreService _keyStore;
    private readonly IBiometricService _biometric;

    public PinService(KeyStoreService keyStore, IBiometricService biometric)
    {
        _keyStore = keyStore;
        _biometric = biometric;
    }

    public bool HasPin => Preferences.Default.ContainsKey(PinHashKey);

    public bool IsLocked => !_keyStore.IsUnlocked;

    /// <summary>
    /// Sets a new PIN, or changes it: an unlocked vault keeps its contacts under the new key.
    /// </summary>
    public async Task SetupAsync(string pin)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        Preferences.Default.Set(PinHashKey, Convert.ToBase64String(HashPin(pin, salt)));
        Preferences.Default.Set(PinSaltKey, Convert.ToBase64String(salt));
        Preferences.Default.Set(AuthPathKey, AuthPathAccount);
        await SecureStorage.Default.SetAsync(StoredPinKey, pin);
        await _keyStore.EnableVaultLockAsync(pin);
    }

    public async Task<bool> UnlockAsync(string pin)
    {
        if (!HasPin) return false;

        var salt = Convert.FromBase64String(Preferences.Default.Get(PinSaltKey, ""));
        var hash = Convert.FromBase64String(Preferences.Default.Get(PinHashKey, ""));
        // Fixed-time, so the compare does not tell how much of a guess was right.
        if (!CryptographicOperations.FixedTimeEquals(HashPin(pin, salt), hash)) return false;

        return await _keyStore.UnlockAsync(pin);
    }

    public async Task<BiometricUnlockResult> UnlockWithBiometricAsync()
    {
        var auth = await _biometric.AuthenticateAsync("Unlock SecureText", "Unlock your contacts");
        switch (auth.Status)
        {
            case BiometricAuthenticationStatus.Succeeded:
                var pin = await SecureStorage.Default.GetAsync(StoredPinKey);
                if (pin is null)
                    return new(false, false, "No PIN stored for biometric unlock. Enter your PIN.");
                return await _keyStore.UnlockAsync(pin)
                    ? new(true, false, "")
                    : new(false, false, "The vault could not be unlocked. Enter your PIN.");
            case BiometricAuthenticationStatus.Cancelled:
                return new(false, true, "");
            default:
                return new(false, false, auth.ErrorMessage ?? "Biometric authentication failed.");
        }
    }

    /// <summary>
    /// Forgets the PIN and wipes the vault, whose contacts cannot be read without it.
    /// </summary>
    public async Task ResetPinAsync()
    {
        Preferences.Default.Remove(PinHashKey);
        Preferences.Default.Remove(PinSaltKey);
        SecureStorage.Default.Remove(StoredPinKey);
        await _keyStore.WipeAsync();
    }

    private static byte[] HashPin(string pin, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(pin, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, HashSize);
}

/// <summary>
/// A cancelled prompt is not an error: PinLoginPage shows Message only when neither flag is set.
/// </summary>
public record BiometricUnlockResult(bool IsSuccess, bool IsCancelled, string Message);
