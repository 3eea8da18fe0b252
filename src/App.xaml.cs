/*
 * Chooses the first page by whether a PIN hash is stored, and on start offers the download link of
 * any newer build. KeyStore and PinService resolve the registered singletons from the platform
 * service provider.
 */
using SecureText.Services;
using SecureText.Views;

namespace SecureText;

public partial class App : Application
{
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Pages that are not built through DI reach the singletons here.
    /// </summary>
    public static KeyStoreService KeyStore => IPlatformApplication.Current!.Services.GetRequiredService<KeyStoreService>();
    public static PinService PinService => IPlatformApplication.Current!.Services.GetRequiredService<PinService>();

    public App(IServiceProvider serviceProvider)
    {
        InitializeComponent();
        _serviceProvider = serviceProvider;

        var hasPin = false;
        // Any preferences failure is swallowed, which leaves hasPin false so the welcome page
        // opens.
        try { hasPin = Preferences.Default.ContainsKey("PinHash"); } catch { }

        // With a stored hash, the shell gets the PIN service.
        MainPage = hasPin
            ? new AppShell(serviceProvider.GetRequiredService<PinService>())
            : new NavigationPage(new WelcomePage());
    }

    protected override async void OnStart()
    {
        base.OnStart();

        try
        {
            // A non-numeric build string makes int.Parse throw; the catch below swallows that,
            // like any other failed check.
            var update = await new UpdateService(AppInfo.Name).CheckForUpdateAsync(int.Parse(AppInfo.BuildString));

            if (update is not null)
            {
                // Runs the prompt on the main thread, where UI calls must be made.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    var tr = Helpers.LocalizationHelper.Translate;
                    var message = string.Format(tr("UpdateAvailable"), update.Version);
                    var goTo = await Application.Current?.MainPage!.DisplayAlertAsync(
                        tr("Update"), message, tr("Install"), tr("Cancel"));
                    if (goTo)
                        await Launcher.Default.OpenAsync(update.DownloadUrl);
                });
            }
        }
        catch
        {
            // Update check is best-effort
        }
    }
}
