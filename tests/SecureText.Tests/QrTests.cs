/*
 * Drives a scripted phone through sharing and scanning contact keys as QR codes, and checks each
 * image by decoding it back. Screens are plain text: Png pulls an image path out of a screen, Read
 * decodes that PNG with ZXing, and KeyIn turns the decoded payload back into a Base64 key to
 * compare with Key. Camera feeds a PNG to the app's scanner through SECURETEXT_CAMERA_IMAGE. Each
 * scan test clears that variable in its finally block, so later tests start with no camera image.
 */
using System.Text.RegularExpressions;
using QRCoder;
using SecureText.Services;
using StbImageSharp;
using ZXing;

namespace SecureText.Tests;

public class QrTests
{
    const string Key = "+yBFao+02f4jSG2St9wBJktwlbrfBClOc5i94gcsUXY=";

    /// <summary>
    /// Takes the path from the first "  Image…:" line that ends in .png. With no such line the
    /// group is unmatched and the result is an empty string, which the first test asserts.
    /// </summary>
    static string Png(string screen) => Regex.Match(screen, @"  Image[^:]*: (.+\.png)").Groups[1].Value;

    static string Read(string png)
    {
        var image = ImageResult.FromMemory(File.ReadAllBytes(png), ColorComponents.RedGreenBlueAlpha);
        return new BarcodeReaderGeneric().Decode(new RGBLuminanceSource(image.Data, image.Width, image.Height,
            RGBLuminanceSource.BitmapFormat.RGBA32)).Text;
    }

    /// <summary>
    /// Drops the first two bytes of the decoded payload and Base64-encodes the rest, so a round
    /// trip of Key gives Key back.
    /// </summary>
    static string KeyIn(string png) => Convert.ToBase64String(new KeyStoreService().DecodeQrPayload(Read(png))[2..]);

    static string Camera(byte[] png)
    {
        // A fresh temp directory per call keeps tests from sharing one image file. The path is
        // returned so a test can overwrite the image while the scanner is running.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "qr.png");
        File.WriteAllBytes(path, png);
        Environment.SetEnvironmentVariable("SECURETEXT_CAMERA_IMAGE", path);
        return path;
    }

    [Fact]
    public void ContactDetailSharesItsKeyAsQr()
    {
        // The second contact, "Short", gets a key that the detail page will not show as a QR code,
        // so sharing it yields only the status text and no image.
        using var phone = Phone.WithPin().Do("tap Manage contacts", "tap Add", "type NicknameEntry Bob", "type KeyEditor " + Key,
            "tap Save", "type NicknameEntry Short", "type KeyEditor QUJD", "tap Save", "tap <", "pick ContactsList 1", "tap Share as QR");
        Assert.Contains("StatusLabel: No key to display. Go back and try again.", phone.Screen);
        Assert.Empty(Png(phone.Screen));

        phone.Do("tap Done — Scanned!", "tap Delete", "answer yes", "pick ContactsList 0", "tap Share as QR");
        Assert.Equal(Key, KeyIn(Png(phone.WaitFor("Image QrImage"))));
        phone.Do("tap Done — Scanned!");
        Assert.StartsWith("=== ContactDetailPage: Bob", phone.Screen);
    }

    [Fact]
    public void AddContactSharesEnteredKeyAsQr()
    {
        using var phone = Phone.WithPin().Do("tap Manage contacts", "tap Add", "tap QR Share");
        Assert.Contains("StatusLabel: Kein Nickname angegeben!", phone.Screen);
        phone.Do("type NicknameEntry Bob", "tap QR Share");
        Assert.Contains("StatusLabel: Kein Schlüssel angegeben!", phone.Screen);

        phone.Do("type KeyEditor " + Key, "tap QR Share");
        Assert.Equal(Key, KeyIn(Png(phone.WaitFor("=== ContentPage: QR-Code"))));
    }

    [Fact]
    public void ScanSavesKeyUnderEnteredNickname()
    {
        try
        {
            Camera(QrCodeService.GenerateQrPayloadAsync("", Key, "").Result.Bytes!);
            using var phone = Phone.WithPin().Do("tap Manage contacts", "tap QR Scan");
            Assert.Contains("NicknameEntry: Person 1", phone.WaitFor("ReceivedNicknameLabel: Person 1"));
            phone.Do("type NicknameEntry Alice", "tap ✅ Save Contact");
            Assert.Contains("Key saved to phone.", phone.Screen);

            phone.WaitFor("ContactsList:  / [0] Alice");
            Assert.Contains("KeyEditor: " + Key, phone.Do("pick ContactsList 0").Screen);
        }
        finally { Environment.SetEnvironmentVariable("SECURETEXT_CAMERA_IMAGE", null); }
    }

    [Fact]
    public void ScanOfForeignQrShowsErrorAndScansAgain()
    {
        try
        {
            // The app rejects a valid QR code with unrelated text. Overwriting the same file with
            // a real payload then shows that the scanner keeps reading the camera image until it
            // succeeds.
            var path = Camera(PngByteQRCodeHelper.GetQRCode("hello", QRCodeGenerator.ECCLevel.Q, 8));
            using var phone = Phone.WithPin().Do("tap Manage contacts", "tap QR Scan");
            phone.WaitFor("Not a SecureText QR code.");

            File.WriteAllBytes(path, QrCodeService.GenerateQrPayloadAsync("", Key, "").Result.Bytes!);
            phone.WaitFor("ReceivedNicknameLabel: Person 1");
            Assert.StartsWith("=== ContactsPage", phone.Do("tap ← Back").Screen);
        }
        finally { Environment.SetEnvironmentVariable("SECURETEXT_CAMERA_IMAGE", null); }
    }
}
