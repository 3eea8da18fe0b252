using SecureText.Services;
using SecureText.Views;

namespace SecureText;

public partial class App : Application
{
    private readonly IServiceProvider _serviceProvider;

    public App(IServiceProvider serviceProvider)
    {
        InitializeComponent();
        _serviceProvider = serviceProvider;

        // A missing or unreadable preference counts as no PIN, which opens the welcome flow.
        var hasPin = false;
        try { hasPin = Preferences.Default.ContainsKey("PinHash"); } catch { }

        MainPage = hasPin
            ? new AppShell()
            : new NavigationPage(new WelcomePage());
    }

    /// <summary>
    /// async void: any exception escaping here would crash the app, so the whole update check sits
    /// inside the try.
    /// </summary>
    protected override async void OnStart()
    {
        base.OnStart();

        try
        {
            var update = await GitHubUpdateService.GetInstance().CheckForUpdateAsync();

            if (update is not null)
            {
                // The alert must be shown from the main thread.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    var tr = Helpers.LocalizationHelper.Translate;
                    var message = string.Format(tr("UpdateAvailable"), update.Version);
                    var goTo = await Application.Current?.MainPage!.DisplayAlertAsync(
                        tr("Update"), message, tr("Install"), tr("Cancel"));
                    if (goTo)
                        AppInformation.OpenUrl(update.DownloadUrl);
                });
            }
        }
        catch
        {
            // Update check is best-effort
        }
    }
}
