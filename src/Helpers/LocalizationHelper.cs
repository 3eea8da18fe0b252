using Microsoft.Extensions.DependencyInjection;
using SecureText.Services;

namespace SecureText.Helpers;

/// <summary>
/// Static access to the registered ITranslateService for code that is not built by DI (App, static
/// services).
/// </summary>
public static class LocalizationHelper
{
    public static string Translate(string key) =>
        IPlatformApplication.Current!.Services.GetRequiredService<ITranslateService>().Translate(key);
}
