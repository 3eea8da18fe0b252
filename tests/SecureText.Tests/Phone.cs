using SecureText;
using UIKit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SecureText.Tests;

/// <summary>
/// The app started as UIApplication.Main starts it, on its own data folder and NFC field; a second
/// Phone on the same folder is the next start of the same install.
/// </summary>
sealed class Phone : IDisposable
{
    public string Home { get; }
    public Simulator Device { get; }

    public Phone(string? home = null, string updateUrl = "")
    {
        Home = home ?? Directory.CreateTempSubdirectory("securetext-").FullName;
        Environment.SetEnvironmentVariable("SECURETEXT_HOME", Home);
        Environment.SetEnvironmentVariable("SECURETEXT_NFC_FIELD", Path.Combine(Home, "..", Path.GetFileName(Home) + "-field"));
        Environment.SetEnvironmentVariable("SECURETEXT_UPDATE_URL", updateUrl);
        Environment.SetEnvironmentVariable("SECURETEXT_BIOMETRIC", null);
        Device = Simulator.Launch(new AppDelegate());
    }

    /// <summary>A first start that sets up PIN 1234 from the welcome page and lands on the main page.</summary>
    public static Phone WithPin(string updateUrl = "") =>
        new Phone(null, updateUrl).Do("tap Set up a PIN", "type PinEntry 1234", "type ConfirmEntry 1234", "tap SetPinButton", "tap Continue");

    /// <summary>From the main page: stores a contact with a generated key and returns to the main page.</summary>
    public Phone AddContact(string nickname, string note = "") =>
        Do("tap Manage contacts", "tap Add", $"type NicknameEntry {nickname}", $"type NoteEntry {note}", "tap Generate", "tap Save", "tap <", "tap Back");

    public string Screen => Device.Screen;

    public Phone Do(params string[] commands)
    {
        foreach (var command in commands) Device.Run(command);
        return this;
    }

    /// <summary>For work that ends later than the screen settles: a device answer, a file, a timeout.</summary>
    public string WaitFor(string text, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!Screen.Contains(text) && DateTime.UtcNow < until) Thread.Sleep(50);
        Assert.Contains(text, Screen);
        return Screen;
    }

    public Phone Restart()
    {
        Dispose();
        return new Phone(Home);
    }

    public void Dispose()
    {
        Device.Dispose();
        Assert.Empty(Device.Crashes);
    }
}
