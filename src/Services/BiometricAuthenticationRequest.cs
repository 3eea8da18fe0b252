/*
 * Holds the texts for a biometric prompt; each defaults to empty rather than null.
 */
namespace SecureText.Services;

public class BiometricAuthenticationRequest
{
    public string Title { set; get; } = "";
    public string Subtitle { set; get; } = "";
    public string Description { set; get; } = "";
    public string FallbackTitle { set; get; } = "";
    public string NegativeText { set; get; } = "";
}
