using Microsoft.Extensions.Logging;
using SecureText.Services;

namespace SecureText;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("MaterialIconsRound-Regular.otf", "MaterialIconsRegular");
            });

        builder.Services.AddSingleton<KeyStoreService>();
        builder.Services.AddSingleton<PinService>();
        builder.Services.AddSingleton<EncryptionService>();
        builder.Services.AddSingleton<IBiometricService, SecureText.Platforms.iOS.BiometricService>();
        builder.Services.AddSingleton<ITranslateService, LocalizationTranslateService>();

#if NFC
        builder.Services.AddSingleton<INfcService, NfcService>();
#endif

#if MACCATALYST
        builder.Services.AddSingleton<INfcService, MacCatalystNfcService>();
#endif

#if IOS
        builder.Services.AddSingleton<INfcService, SecureText.Platforms.iOS.Nfc.NfcServiceIos>();
#endif

#if DEBUG
        builder.Logging.AddDebug();
#endif

        var app = builder.Build();
        var keyStore = app.Services.GetRequiredService<KeyStoreService>();
        keyStore.Lock();
        return app;
    }
}
