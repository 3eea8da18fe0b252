// Stand-in for iOS's LocalAuthentication, the fingerprint sensor: SECURETEXT_BIOMETRIC says what the finger does (match, nomatch, cancel; unset = none enrolled).
using Foundation;

namespace LocalAuthentication;

public enum LAPolicy : long
{
    DeviceOwnerAuthenticationWithBiometrics = 1
}

/// <summary>
/// The codes iOS puts into NSError.Code in the LocalAuthentication error domain.
/// </summary>
public enum LAStatus : long
{
    AuthenticationFailed = -1,
    UserCancel = -2,
    BiometryNotEnrolled = -7
}

public class LAContext
{
    const string ErrorDomain = "com.apple.LocalAuthentication";

    /// <summary>
    /// Read at each call, as a finger may be enrolled or laid on the sensor at any time.
    /// </summary>
    static string Finger => Environment.GetEnvironmentVariable("SECURETEXT_BIOMETRIC") ?? "";

    public bool CanEvaluatePolicy(LAPolicy policy, out NSError? error)
    {
        if (Finger.Length == 0)
        {
            error = Error(LAStatus.BiometryNotEnrolled, "No identities are enrolled.");
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>
    /// Answers on a thread of its own, as iOS calls its reply block off the main thread.
    /// </summary>
    public Task<Tuple<bool, NSError?>> EvaluatePolicyAsync(LAPolicy policy, string localizedReason) =>
        Task.Run(() =>
        {
            if (!CanEvaluatePolicy(policy, out var error))
                return Tuple.Create(false, error);
            return Finger switch
            {
                "match" => Tuple.Create(true, (NSError?)null),
                "cancel" => Tuple.Create(false, (NSError?)Error(LAStatus.UserCancel, "Canceled by user.")),
                _ => Tuple.Create(false, (NSError?)Error(LAStatus.AuthenticationFailed, "Fingerprint not recognized."))
            };
        });

    static NSError Error(LAStatus status, string description) => new(ErrorDomain, (nint)(long)status, description);
}
