using SecureText.Services;

namespace SecureText.Views;

/// <summary>
/// First-run page. The auth path chosen here decides which root item AppShell opens.
/// </summary>
public partial class WelcomePage : ContentPage
{
    public WelcomePage()
    {
        InitializeComponent();
    }

    private void OnSetUpPinClicked(object? sender, EventArgs e)
    {
        Preferences.Default.Set(PinService.AuthPathKey, PinService.AuthPathAccount);
        Application.Current!.MainPage = new AppShell(App.PinService);
    }

    /// <summary>
    /// Without an auth path, AppShell opens vault unlock.
    /// </summary>
    private void OnUnlockFromOtherDeviceClicked(object? sender, EventArgs e)
    {
        Preferences.Default.Remove(PinService.AuthPathKey);
        Application.Current!.MainPage = new AppShell(App.PinService);
    }
}
