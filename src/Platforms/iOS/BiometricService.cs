using LocalAuthentication;
using SecureText.Services;

namespace SecureText.Platforms.iOS;

/// <summary>
/// Face ID / Touch ID through LocalAuthentication. The iOS prompt shows only the reason; the title
/// has no place in it.
/// </summary>
public class BiometricService : IBiometricService
{
    const LAPolicy Policy = LAPolicy.DeviceOwnerAuthenticationWithBiometrics;

    public async Task<BiometricAuthenticationResult> AuthenticateAsync(string title, string reason)
    {
        var context = new LAContext();
        if (!context.CanEvaluatePolicy(Policy, out var availabilityError))
            return new BiometricAuthenticationResult
            {
                Status = BiometricAuthenticationStatus.NotAvailable,
                ErrorMessage = availabilityError?.LocalizedDescription
            };

        var (success, error) = await context.EvaluatePolicyAsync(Policy, reason);
        if (success)
            return new BiometricAuthenticationResult { Status = BiometricAuthenticationStatus.Succeeded };

        // A dismissed prompt is the user's choice, not a failure to report.
        var cancelled = error is not null && (LAStatus)error.Code == LAStatus.UserCancel;
        return new BiometricAuthenticationResult
        {
            Status = cancelled ? BiometricAuthenticationStatus.Cancelled : BiometricAuthenticationStatus.Failed,
            ErrorMessage = error?.LocalizedDescription
        };
    }
}
