/*
 * Sets up the app's Shell: it registers the pages reached by pushed routes and picks which
 * top-level item shows at startup. The choice reads the stored auth path preference with the PIN
 * service's HasPin and IsLocked flags, so it reflects their state when the shell is built.
 */
using Microsoft.Extensions.DependencyInjection;
using SecureText.Services;
using SecureText.Views;

namespace SecureText;

public partial class AppShell : Shell
{
    public AppShell(PinService pinService)
    {
        InitializeComponent();
        // Registered as relative routes so pages can push them by name; navigating to a name that
        // isn't registered fails.
        Routing.RegisterRoute("ContactDetail", typeof(ContactDetailPage));
        Routing.RegisterRoute("AddContact", typeof(AddContactPage));
        Routing.RegisterRoute("NfcSend", typeof(NfcSendPage));
        Routing.RegisterRoute("NfcReceive", typeof(NfcReceivePage));
        Routing.RegisterRoute("QrScan", typeof(QrScanPage));
        Routing.RegisterRoute("QrShare", typeof(QrSharePage));
        CheckInitialNavigation(pinService);
    }

    /// <summary>
    /// The service is handed in: while App builds the shell, the running application can't resolve it yet.
    /// </summary>
    private void CheckInitialNavigation(PinService? pinService)
    {
        // Without a PIN service, startup opens the main tabs.
        if (pinService is null)
        {
            CurrentItem = MainTabBar;
            // Selecting the item's first section makes its first tab visible; FirstOrDefault gives
            // null when the item has no sections.
            CurrentItem.CurrentItem = CurrentItem.Items.FirstOrDefault();
            return;
        }

        // A missing preference reads as empty, which falls to the default branch below.
        var authPath = Preferences.Default.Get(PinService.AuthPathKey, "");

        switch (authPath)
        {
            case PinService.AuthPathAccount:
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

            // Any auth path other than the account one, including empty, opens the vault unlock
            // item.
            default:
                CurrentItem = VaultUnlockShell;
                CurrentItem.CurrentItem = CurrentItem.Items.FirstOrDefault();
                break;
        }
    }
}
