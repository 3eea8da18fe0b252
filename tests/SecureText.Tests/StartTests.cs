/*
 * Runs the app's entry point as a console program with a temporary home, an empty update URL,
 * scripted standard input and captured standard output. It then checks the welcome screen, one
 * navigation, and the error line for a missing button.
 */
using UIKit;

namespace SecureText.Tests;

public class StartTests
{
    [Fact]
    public void ConsoleStartShowsWelcomeAndFollowsTypedCommands()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("SECURETEXT_HOME", home);
        Environment.SetEnvironmentVariable("SECURETEXT_UPDATE_URL", "");
        var output = new StringWriter();
        Console.SetIn(new StringReader("tap Set up a PIN\ntap nothing-here\n"));
        Console.SetOut(output);

        UIApplication.Main([], null, typeof(AppDelegate));

        var screen = output.ToString();
        Assert.StartsWith("=== WelcomePage", screen);
        Assert.Contains("> tap Set up a PIN\n=== VaultPinSetupPage", screen);
        Assert.Contains("! no Button 'nothing-here' on screen", screen);
    }
}
