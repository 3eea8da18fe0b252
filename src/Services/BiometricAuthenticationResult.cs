namespace SecureText.Services;

/// <summary>
/// The Android stub always sets NotAvailable together with a message.
/// </summary>
public class BiometricAuthenticationResult
{
    public BiometricAuthenticationStatus Status { set; get; }
    public string? ErrorMessage { set; get; }
}
