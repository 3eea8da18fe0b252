using System.Net.Http.Json;
using System.Text.Json;

namespace SecureText.Services;

/// <summary>
/// Fetches a fixed per-app manifest. Any failure (network, the 5 s timeout, bad JSON) is caught and
/// returns null, the same value as "no newer build".
/// </summary>
public class UpdateService
{
    private const string BaseUrl = "https://updates.example/apps";
    private readonly string _appName;

    public UpdateService(string appName) => _appName = appName;

    public async Task<UpdateInfo?> CheckForUpdateAsync(int currentBuild)
    {
        try
        {
            using var http = new HttpClient();
            // Caps the request at 5 seconds. A timeout throws and ends in the catch below.
            http.Timeout = TimeSpan.FromSeconds(5);
            var url = $"{BaseUrl}/{_appName}/update.json";
            var json = await http.GetStringAsync(url);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json);

            // Only a strictly higher build is offered. An equal build returns null.
            if (manifest == null || manifest.Build <= currentBuild)
                return null;

            // This is the default entry. If the running OS has an entry of its own, the checks
            // below replace it; otherwise the other platform's entry stays.
            var platformEntry = manifest.Platform?.Android ?? manifest.Platform?.Ios;

            if (OperatingSystem.IsIOS() && manifest.Platform?.Ios != null)
                platformEntry = manifest.Platform.Ios;
            else if (OperatingSystem.IsAndroid() && manifest.Platform?.Android != null)
                platformEntry = manifest.Platform.Android;

            // Without a download URL nothing is offered, even when the build is newer.
            if (platformEntry?.Url == null) return null;

            return new UpdateInfo
            {
                Version = manifest.Version,
                Build = manifest.Build,
                Notes = manifest.ReleaseNotes,
                DownloadUrl = platformEntry.Url
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sends the same request but returns the raw manifest with no build comparison. Returns null
    /// on any failure.
    /// </summary>
    public async Task<UpdateManifest?> FetchManifestAsync()
    {
        try
        {
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(5);
            var url = $"{BaseUrl}/{_appName}/update.json";
            var json = await http.GetStringAsync(url);
            return JsonSerializer.Deserialize<UpdateManifest>(json);
        }
        catch
        {
            return null;
        }
    }
}

public class UpdateInfo
{
    public string Version { get; init; }
    public int Build { get; init; }
    public string? Notes { get; init; }
    public string DownloadUrl { get; init; }
}

public class UpdateManifest
{
    public string? App { get; init; }
    public string Version { get; init; }
    public int Build { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("release_notes")]
    public string? ReleaseNotes { get; init; }
    public UpdatePlatforms? Platform { get; init; }
}

public class UpdatePlatforms
{
    public UpdatePlatformEntry? Android { get; init; }
    public UpdatePlatformEntry? Ios { get; init; }
}

public class UpdatePlatformEntry
{
    public string Url { get; init; }
    public string? Sha256 { get; init; }
}
