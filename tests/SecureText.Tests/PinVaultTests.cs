/*
 * Tests the PIN-locked vault and encryption: setting, checking, changing and resetting the PIN,
 * fingerprint unlock read from the SECURETEXT_BIOMETRIC variable, detection of a changed vault
 * file, and encrypting and decrypting with a contact's key or without one. Phone.WithPin gives a
 * phone with PIN 1234 already set, as the logins in these tests show.
 */
using System.Text.RegularExpressions;
using SecureText.Services;

namespace SecureText.Tests;

public class PinVaultTests
{
    /// <summary>
    /// Library is the app data folder that the simulated file system makes under the phone's home,
    /// so this is where the vault lands.
    /// </summary>
    static string VaultFile(Phone phone) => Path.Combine(phone.Home, "Library", "Vault", "vault.bin");

    [Fact]
    public void SettingUpPinChecksItAndTheNextStartAsksForIt()
    {
        using var phone = new Phone().Do("tap Set up a PIN", "type PinEntry 12", "tap SetPinButton");
        Assert.Contains("PIN must be at least 4 digits.", phone.Screen);

        phone.Do("type PinEntry 1234", "type ConfirmEntry 1235", "tap SetPinButton");
        Assert.Contains("PINs don't match.", phone.Screen);
        // After a mismatch the confirm field is emptied, so its screen line ends right after the
        // colon.
        Assert.Contains("Entry ConfirmEntry: \n", phone.Screen);

        phone.Do("type ConfirmEntry 1234", "tap SetPinButton", "tap Continue");
        Assert.Contains("[Gesperrt setzen / Sperren]", phone.Screen);

        using var next = phone.Restart();
        Assert.StartsWith("=== PinLoginPage", next.Screen);
    }

    [Fact]
    public void LoginWithTheRightPinBringsTheContactsBack()
    {
        using var phone = Phone.WithPin().AddContact("Alice").Restart();

        phone.Do("type PinEntry 9999");
        Assert.Contains("Wrong PIN.", phone.Screen);

        phone.Do("type PinEntry 1234");
        Assert.Contains("Picker ContactPicker: Alice", phone.Screen);
    }

    [Fact]
    public void AChangedVaultFileIsRefused()
    {
        using var phone = Phone.WithPin().AddContact("Alice").Restart();
        var vault = File.ReadAllBytes(VaultFile(phone));
        // Flipping the lowest bit of the last byte must make the right PIN fail as Wrong PIN, so a
        // changed file cannot be opened.
        vault[^1] ^= 1;
        File.WriteAllBytes(VaultFile(phone), vault);

        phone.Do("type PinEntry 1234");
        Assert.Contains("Wrong PIN.", phone.Screen);
    }

    [Fact]
    public void FingerprintUnlocksOnlyOnAMatch()
    {
        using var phone = Phone.WithPin().Restart();

        // The variable is read at each tap: cancel leaves no status, unset means no enrolled
        // identities, and nomatch and match give the outcomes below.
        Environment.SetEnvironmentVariable("SECURETEXT_BIOMETRIC", "cancel");
        phone.Do("tap BiometricButton");
        Assert.DoesNotContain("StatusLabel", phone.Screen);

        Environment.SetEnvironmentVariable("SECURETEXT_BIOMETRIC", null);
        phone.Do("tap BiometricButton").WaitFor("No identities are enrolled.");

        Environment.SetEnvironmentVariable("SECURETEXT_BIOMETRIC", "nomatch");
        phone.Do("tap BiometricButton").WaitFor("Fingerprint not recognized.");

        Environment.SetEnvironmentVariable("SECURETEXT_BIOMETRIC", "match");
        phone.Do("tap BiometricButton").WaitFor("=== MainPage");
    }

    [Fact]
    public void ResettingThePinWipesTheVaultOnlyWhenConfirmed()
    {
        using var phone = Phone.WithPin().AddContact("Alice").Restart();

        // A declined reset keeps the vault file; a confirmed one deletes it and returns to the
        // main page with no PIN.
        phone.Do("tap Forgot PIN? Reset (wipes messages)", "answer no");
        Assert.StartsWith("=== PinLoginPage", phone.Screen);
        Assert.True(File.Exists(VaultFile(phone)));

        phone.Do("tap Forgot PIN? Reset (wipes messages)", "answer yes");
        Assert.Contains("[Kontakte sperren (optional)]", phone.Screen);
        Assert.False(File.Exists(VaultFile(phone)));
    }

    [Fact]
    public void ChangingThePinKeepsTheContactsUnderTheNewPin()
    {
        using var phone = Phone.WithPin().AddContact("Alice")
            .Do("tap VaultActionButton", "type PinEntry 5678", "type ConfirmEntry 5678", "tap SetPinButton")
            .Restart();

        // After the change and a restart, 1234 is refused and 5678 brings Alice back.
        phone.Do("type PinEntry 1234");
        Assert.Contains("Wrong PIN.", phone.Screen);

        phone.Do("type PinEntry 5678");
        Assert.Contains("Picker ContactPicker: Alice", phone.Screen);
    }

    [Fact]
    public async Task EncryptingWithAContactDecryptsBackAndCopies()
    {
        using var phone = Phone.WithPin().AddContact("Alice").Do("tap Encrypt");
        Assert.Contains("Keine Nachricht angegeben!", phone.Screen);

        phone.Do("pick ContactPicker 0", "type InputEditor Hallo Welt", "tap Encrypt");
        Assert.Contains("Verschlüsselt!", phone.Screen);
        var blob = Regex.Match(phone.Screen, @"OutputEditor: (\S+)").Groups[1].Value;
        // A 10-character message gives a 32-byte blob, so this pins the blob size for that length.
        Assert.Equal(32, Convert.FromBase64String(blob).Length);

        // The input is overwritten first, so Decrypt has to restore the plaintext from the blob.
        phone.Do("type InputEditor -", "tap Decrypt");
        Assert.Contains("InputEditor: Hallo Welt", phone.Screen);

        phone.Do("tap Copy");
        Assert.Equal(blob, await Clipboard.Default.GetTextAsync());

        phone.Do("type OutputEditor kaputt!", "tap Decrypt");
        Assert.Contains("Ungültiger Payload (kein Base64)!", phone.Screen);
    }

    [Fact]
    public void EncryptingWithoutAContactNeedsAPinAndTheFingerprint()
    {
        // Encrypting with no contact picked needs a PIN account; after unlocking only with another
        // device's PIN, it is refused.
        using (var noPin = new Phone().Do("tap Unlock with a PIN from another device", "type PinEntry 123456", "tap UnlockButton"))
        {
            noPin.Do("type InputEditor Hallo", "tap Encrypt");
            Assert.Contains("Zuerst einen Account mit PIN/Biometrie einrichten!", noPin.Screen);
        }

        using var phone = Phone.WithPin().Do("type InputEditor Hallo");
        Environment.SetEnvironmentVariable("SECURETEXT_BIOMETRIC", "nomatch");
        // A failed fingerprint aborts encryption, and its reason is shown in parentheses.
        phone.Do("tap Encrypt").WaitFor("Authentifizierung fehlgeschlagen! (Fingerprint not recognized.)");

        Environment.SetEnvironmentVariable("SECURETEXT_BIOMETRIC", "match");
        phone.Do("tap Encrypt").WaitFor("Verschlüsselt!");
        phone.Do("type InputEditor -", "tap Decrypt");
        Assert.Contains("InputEditor: Hallo", phone.Screen);
    }

    [Fact]
    public void DecryptRefusesAWrongOrShortKey()
    {
        var crypto = new EncryptionService();
        var blob = crypto.Encrypt("geheim", KeyGenerator.Generate()).Blob;

        Assert.False(crypto.Decrypt(blob, KeyGenerator.Generate()).Success);
        // Keys of 16 bytes are refused for decrypting and encrypting, and a different generated
        // key can't open the blob; both outcomes are reported through Success rather than by
        // throwing.
        Assert.False(crypto.Decrypt(blob, new byte[16]).Success);
        Assert.False(crypto.Encrypt("geheim", new byte[16]).Success);
    }
}
