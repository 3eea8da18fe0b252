// Stand-in for MAUI's iOS application delegate: UIKit builds the app through it.
namespace Microsoft.Maui;

public abstract class MauiUIApplicationDelegate : IPlatformApplication
{
    protected abstract MauiApp CreateMauiApp();

    internal MauiApp Build() => CreateMauiApp();

    public IServiceProvider Services { get; internal set; } = null!;

    public IApplication Application { get; internal set; } = null!;
}
