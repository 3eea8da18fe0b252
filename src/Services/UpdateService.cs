/*
 * Checks a remote update manifest for a newer build. Both check paths fetch {BaseUrl}/{app
 * name}/update.json with a five-second timeout and turn any failure into null. They then compare
 * the manifest's build number with the current one and pick a download link for the running
 * platform. CheckForUpdateAsync returns the result as UpdateInfo. The static
 * CheckAndOfferUpdateAsync reports an UpdateCheckResult instead and, when a newer build exists,
 * asks the user and opens the link.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SecureText.Helpers;

namespace SecureText.Services;

public class UpdateService
{
    /// <summary>
    /// SECURETEXT_UPDATE_URL points the check at another server (the stand-in in stubs/); set but
    /// empty means no update server, so nothing is requested.
    /// </summary>
    private static string BaseUrl =>
        Environment.GetEnvironmentVariable("SECURETEXT_UPDATE_URL") ?? "https://updates.example/apps";
    /// <summary>
    /// The server's keys may be lowercase (like "release_notes"), so names match in any case.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new() { PropertyNameCaseInsensitive = true };
    private readonly string _appName;

    public UpdateService(string appName) => _appName = appName;

    public async Task<UpdateInfo?> CheckForUpdateAsync(int currentBuild)
    {
        if (BaseUrl.Length == 0) return null;
        try
        {
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(5);
            var url = $"{BaseUrl}/{_appName}/update.json";
            var json = await http.GetStringAsync(url);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, ManifestJson);

            // Only a strictly higher build counts: a manifest build equal to currentBuild returns
            // null.
            if (manifest == null || manifest.Build <= currentBuild)
                return null;

            var downloadUrl = PlatformUrl(manifest);
            if (downloadUrl == null) return null;

            return new UpdateInfo
            {
                Version = manifest.Version,
                Build = manifest.Build,
                Notes = manifest.ReleaseNotes,
                DownloadUrl = downloadUrl
            };
        }
        catch
        {
            // Network errors, timeouts, HTTP error statuses and malformed JSON all end here as
            // null, so callers can't tell them apart from having no update.
            return null;
        }
    }

    private static string? PlatformUrl(UpdateManifest manifest)
    {
        // Fallback when the running platform has no entry of its own: Android's entry first, then
        // iOS's, so an iOS device gets the Android link when only that one is listed.
        var platformEntry = manifest.Platform?.Android ?? manifest.Platform?.Ios;

        // The running OS's own entry wins whenever it is present.
        if (OperatingSystem.IsIOS() && manifest.Platform?.Ios != null)
            platformEntry = manifest.Platform.Ios;
        else if (OperatingSystem.IsAndroid() && manifest.Platform?.Android != null)
            platformEntry = manifest.Platform.Android;

        return platformEntry?.Url;
    }

    /// <summary>
    /// The Help page's manual check. Unlike CheckForUpdateAsync it tells apart why nothing is
    /// offered, so the page can say so.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAndOfferUpdateAsync()
    {
        if (BaseUrl.Length == 0) return UpdateCheckResult.NotConfigured;

        var manifest = await new UpdateService(AppInfo.Name).FetchManifestAsync();
        if (manifest == null) return UpdateCheckResult.Error;
        // The current build comes from AppInfo.BuildString, read as an integer; an equal or lower
        // manifest build reports Current.
        if (manifest.Build <= int.Parse(AppInfo.BuildString)) return UpdateCheckResult.Current;
        var url = PlatformUrl(manifest);
        // A newer build with no link for either platform counts as Error.
        if (url == null) return UpdateCheckResult.Error;

        var tr = LocalizationHelper.Translate;
        // Prefers the Shell for the dialog and otherwise uses the first window's page.
        var page = Shell.Current ?? Application.Current!.Windows[0].Page!;
        var install = await page.DisplayAlertAsync(tr("Update"),
            string.Format(tr("UpdateAvailable"), manifest.Version), tr("Install"), tr("Cancel"));
        if (!install) return UpdateCheckResult.Cancelled;

        // The link opens outside the app, through the platform launcher.
        await Launcher.Default.OpenAsync(url);
        return UpdateCheckResult.Available;
    }

    public async Task<UpdateManifest?> FetchManifestAsync()
    {
        if (BaseUrl.Length == 0) return null;
        try
        {
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(5);
            var url = $"{BaseUrl}/{_appName}/update.json";
            var json = await http.GetStringAsync(url);
            // Same request as CheckForUpdateAsync, but the manifest is returned whole, without the
            // build comparison.
            return JsonSerializer.Deserialize<UpdateManifest>(json, ManifestJson);
        }
        catch
        {
            return null;
        }
    }
}

public enum UpdateCheckResult { Available, Current, Cancelled, NotConfigured, Error }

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
    /// <summary>
    /// The underscore in release_notes isn't matched by case-insensitive naming alone, so the name
    /// is given explicitly.
    /// </summary>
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
