namespace SecureText.Services;

public static partial class QrCodeService
{
}
