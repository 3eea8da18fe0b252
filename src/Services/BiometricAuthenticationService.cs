namespace SecureText.Services;

/// <summary>
/// Both methods always report NotAvailable, so authentication can never succeed in this build.
/// </summary>
public static class BiometricAuthenticationService
{
    public static Task<BiometricAuthenticationStatus> CheckStatusAsync()
    {
        return Task.FromResult(BiometricAuthenticationStatus.NotAvailable);
    }

    public static Task<BiometricAuthenticationResult> AuthenticateAsync(BiometricAuthenticationRequest request)
    {
        return Task.FromResult(new BiometricAuthenticationResult
        {
            Status = BiometricAuthenticationStatus.NotAvailable,
            ErrorMessage = "Biometric authentication is not available in this build."
        });
    }
}
