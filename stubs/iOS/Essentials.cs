// Stands in for the iPhone's essentials: preferences, keychain, app folders, clipboard, the browser
// the launcher opens, and the app's bundle info. Preferences and keychain persist under the data folder.
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace UIKit;

/// <summary>A string table kept in one JSON file, as the device keeps preferences and the keychain.</summary>
class JsonFileStore(string path)
{
    readonly Dictionary<string, string> _values = File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!
        : new();

    public bool Contains(string key) { lock (_values) return _values.ContainsKey(key); }

    public string? Get(string key) { lock (_values) return _values.GetValueOrDefault(key); }

    public void Set(string key, string? value)
    {
        lock (_values)
        {
            if (value is null) _values.Remove(key); else _values[key] = value;
            File.WriteAllText(path, JsonSerializer.Serialize(_values));
        }
    }
}

class DevicePreferences(string folder) : IPreferences
{
    readonly JsonFileStore _store = new(Path.Combine(folder, "preferences.json"));

    /// <summary>
    /// sharedName is ignored throughout, so every name shares one store, unlike MAUI, where each
    /// shared name is its own set of preferences.
    /// </summary>
    public bool ContainsKey(string key, string? sharedName = null) => _store.Contains(key);
    public void Remove(string key, string? sharedName = null) => _store.Set(key, null);
    /// <summary>
    /// Clear throws here, where MAUI removes every preference.
    /// </summary>
    public void Clear(string? sharedName = null) => throw new NotSupportedException();
    /// <summary>
    /// Any T is stored as JSON here, unlike MAUI, which throws NotSupportedException for types
    /// outside its fixed list.
    /// </summary>
    public void Set<T>(string key, T value, string? sharedName = null) => _store.Set(key, JsonSerializer.Serialize(value));
    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        _store.Get(key) is { } json ? JsonSerializer.Deserialize<T>(json)! : defaultValue;
}

class DeviceKeychain(string folder) : ISecureStorage
{
    readonly JsonFileStore _store = new(Path.Combine(folder, "keychain.json"));

    public Task<string?> GetAsync(string key) => Task.FromResult(_store.Get(key));
    public Task SetAsync(string key, string value) { _store.Set(key, value); return Task.CompletedTask; }
    public bool Remove(string key) { var had = _store.Contains(key); _store.Set(key, null); return had; }
    /// <summary>
    /// RemoveAll throws here, where MAUI empties the app's secure storage.
    /// </summary>
    public void RemoveAll() => throw new NotSupportedException();
}

class DeviceFileSystem(string folder) : IFileSystem
{
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(folder, "Caches")).FullName;
    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(folder, "Library")).FullName;
    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>The pasteboard; tests read it through Clipboard.Default.</summary>
class DeviceClipboard : IClipboard
{
    string? _text;

    public bool HasText => !string.IsNullOrEmpty(_text);
    public event EventHandler<EventArgs>? ClipboardContentChanged;
    public Task SetTextAsync(string? text)
    {
        _text = text;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
    public Task<string?> GetTextAsync() => Task.FromResult(_text);
}

/// <summary>There is no browser: an opened URL is printed and kept in <see cref="Opened"/>.</summary>
public class DeviceLauncher(TextWriter output) : ILauncher
{
    public List<Uri> Opened { get; } = new();

    /// <summary>
    /// Every URI counts as openable here, where a device answers by whether some app handles it.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri)
    {
        Opened.Add(uri);
        output.WriteLine($"[browser opens {uri}]");
        return Task.FromResult(true);
    }
    /// <summary>
    /// A file request is refused without opening anything, unlike MAUI, which offers the file to
    /// another app.
    /// </summary>
    public Task<bool> OpenAsync(OpenFileRequest request) => Task.FromResult(false);
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

/// <summary>The bundle's name and build, taken from the app project's ApplicationTitle/ApplicationVersion.</summary>
class DeviceAppInfo(Assembly app) : IAppInfo
{
    string Meta(string key) => app.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value!;

    public string PackageName => Meta("ApplicationId");
    public string Name => Meta("ApplicationTitle");
    public string VersionString => Meta("ApplicationDisplayVersion");
    public Version Version => Version.Parse(VersionString);
    public string BuildString => Meta("ApplicationVersion");
    public AppTheme RequestedTheme => AppTheme.Dark;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    public void ShowSettingsUI() { }
}

static class DeviceEssentials
{
    /// <summary>Essentials keep their defaults in internal statics; the device's are set there.</summary>
    public static void Install(string home, Assembly app, TextWriter output, out DeviceLauncher launcher)
    {
        launcher = new DeviceLauncher(output);
        Set(typeof(Preferences), "SetDefault", new DevicePreferences(home));
        Set(typeof(SecureStorage), "SetDefault", new DeviceKeychain(home));
        Set(typeof(FileSystem), "SetCurrent", new DeviceFileSystem(home));
        Set(typeof(Clipboard), "SetDefault", new DeviceClipboard());
        Set(typeof(Launcher), "SetDefault", launcher);
        Set(typeof(AppInfo), "SetCurrent", new DeviceAppInfo(app));
    }

    static void Set(Type type, string method, object value) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [value]);
}
