namespace SecureText.Services;

/// <summary>
/// The device's biometric prompt; each platform brings its own (iOS: Platforms/iOS/BiometricService).
/// </summary>
public interface IBiometricService
{
    Task<BiometricAuthenticationResult> AuthenticateAsync(string title, string reason);
}
