namespace SecureText.Services;

/// <summary>
/// The app's string table. An unknown key comes back as itself, so a missing entry shows up on
/// screen instead of failing.
/// </summary>
public class LocalizationTranslateService : ITranslateService
{
    private static readonly Dictionary<string, string> _strings = new()
    {
        ["UpdateAvailable"] = "Version {0} is available. Install now?",
        ["Update"] = "Update",
        ["Install"] = "Install",
        ["Cancel"] = "Cancel",
    };

    public string Translate(string key) => _strings.TryGetValue(key, out var text) ? text : key;
}
