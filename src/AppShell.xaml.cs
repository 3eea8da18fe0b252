using Microsoft.Extensions.DependencyInjection;
using SecureText.Services;
using SecureText.Views;

namespace SecureText;

public partial class AppShell : Shell
{
    public AppShell(PinService pinService)
    {
        InitializeComponent();
        CheckInitialNavigation();
    }

    private void CheckInitialNavigation()
    {
        // Looked up through the running application. If it can't be resolved yet, startup opens
        // the main tabs.
        var pinService = Microsoft.Maui.Controls.Application.Current?.Handler?.MauiContext?
            .Services.GetService<PinService>();

        if (pinService is null)
        {
            CurrentItem = MainTabBar;
            // Each branch also selects the first section of the chosen item.
            CurrentItem.CurrentItem = CurrentItem.Items.FirstOrDefault();
            return;
        }

        // An empty default sends every value other than the account path to vault unlock.
        var authPath = Preferences.Default.Get(PinService.AuthPathKey, "");

        switch (authPath)
        {
            case PinService.AuthPathAccount:
                // Account path: no PIN goes to setup, a locked vault to PIN login, otherwise the
                // main tabs.
                if (!pinService.HasPin)
                {
                    CurrentItem = VaultSetupShell;
                    CurrentItem.CurrentItem = CurrentItem.Items.FirstOrDefault();
                }
                else if (pinService.IsLocked)
                {
                    CurrentItem = PinLoginShell;
                    CurrentItem.CurrentItem = CurrentItem.Items.FirstOrDefault();
                }
                else
                {
                    CurrentItem = MainTabBar;
                    CurrentItem.CurrentItem = CurrentItem.Items.FirstOrDefault();
                }
                break;

            default:
                CurrentItem = VaultUnlockShell;
                CurrentItem.CurrentItem = CurrentItem.Items.FirstOrDefault();
                break;
        }
    }
}
