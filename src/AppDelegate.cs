/*
 * Registers the iOS app delegate, which builds the app from MauiProgram.
 */
using Foundation;

namespace SecureText;

[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
