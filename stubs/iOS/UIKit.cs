// Stand-in for iOS's UIKit: the app's start and the device it runs on.
using Microsoft.Maui;

namespace UIKit;

public static class UIApplication
{
    /// <summary>
    /// Like UIKit's run loop: creates the delegate, which builds and opens the app, then runs the
    /// stand-in screen until standard input ends.
    /// </summary>
    public static void Main(string[]? args, string? principalClassName, Type delegateType)
    {
        var appDelegate = (MauiUIApplicationDelegate)Activator.CreateInstance(delegateType)!;
        using var simulator = Simulator.Launch(appDelegate, Console.Out);
        simulator.RunConsole(Console.In);
    }
}

public class UIDevice
{
    public static UIDevice CurrentDevice { get; } = new();

    public string SystemVersion => "26.0";
}
