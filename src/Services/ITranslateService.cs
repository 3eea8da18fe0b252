namespace SecureText.Services;

/// <summary>
/// Looks up the user-facing text for a key, so callers never hold the wording themselves.
/// </summary>
public interface ITranslateService
{
    string Translate(string key);
}
