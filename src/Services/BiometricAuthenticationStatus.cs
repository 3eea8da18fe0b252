/*
 * Outcomes of a biometric check; MainPage proceeds only on Succeeded.
 */
using Microsoft.Maui.Authentication;

namespace SecureText.Services;

public enum BiometricAuthenticationStatus
{
    Unknown = 0,
    Available = 1,
    NotAvailable = 2,
    NotEnrolled = 3,
    Succeeded = 4,
    Failed = 5,
    Cancelled = 6
}
