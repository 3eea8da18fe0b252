namespace SecureText.Services;

/// <summary>
/// Both methods always report Unavailable, so authentication can never succeed in this build.
/// </summary>
public static class BiometricAuthenticationService
{
    public static Task<BiometricAuthenticationStatus> CheckStatusAsync()
    {
        return Task.FromResult(BiometricAuthenticationStatus.Unavailable);
    }

    public static Task<BiometricAuthenticationResult> AuthenticateAsync(BiometricAuthenticationRequest request)
    {
        return Task.FromResult(new BiometricAuthenticationResult
        {
            Status = BiometricAuthenticationStatus.Unavailable,
            ErrorMessage = "Biometric authentication is not available in this build."
        });
    }
}
