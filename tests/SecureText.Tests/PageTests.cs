/*
 * Walks the app's pages through the simulated screen: unlocking with a PIN from another device,
 * the vault button, the contacts list, adding and viewing contacts, and help. Each Do runs screen
 * commands in order, and the assertions read the printed screen, so expected strings must match
 * label and button texts exactly, including the German ones.
 */
using System.Text.RegularExpressions;

namespace SecureText.Tests;

public class PageTests
{
    const string UnlockFromOtherDevice = "tap Unlock with a PIN from another device";

    [Fact]
    public void UnlockingWithAPinFromAnotherDeviceNeedsTheSameSixDigitsLater()
    {
        // Five digits are refused; the same six digits must open the contacts again after a
        // restart, and other digits give Wrong PIN.
        using var phone = new Phone().Do(UnlockFromOtherDevice, "type PinEntry 12345", "tap UnlockButton");
        Assert.Contains("Enter the 6-digit PIN from your other device", phone.Screen);

        phone.Do("tap Back");
        Assert.StartsWith("=== WelcomePage", phone.Screen);

        phone.Do(UnlockFromOtherDevice, "type PinEntry 123456", "tap UnlockButton").AddContact("Alice");
        using var next = phone.Restart().Do(UnlockFromOtherDevice, "type PinEntry 654321", "tap UnlockButton");
        Assert.Contains("Wrong PIN.", next.Screen);

        next.Do("type PinEntry 123456", "tap UnlockButton");
        Assert.Contains("Picker ContactPicker: Alice", next.Screen);
    }

    [Fact]
    public void VaultButtonOpensPinSetupWithoutAPinAndWhileUnlocked()
    {
        using var phone = new Phone().Do(UnlockFromOtherDevice, "type PinEntry 123456", "tap UnlockButton");
        // Without a PIN the vault button offers optional locking; once a PIN is set it switches to
        // locking, and while unlocked it leads back to PIN setup.
        Assert.Contains("[Kontakte sperren (optional)]", phone.Screen);

        phone.Do("tap VaultActionButton", "type PinEntry 1234", "type ConfirmEntry 1234", "tap SetPinButton");
        Assert.Contains("[Gesperrt setzen / Sperren]", phone.Screen);

        phone.Do("tap VaultActionButton");
        Assert.StartsWith("=== PinSetupPage", phone.Screen);
    }

    [Fact]
    public void ContactsListOpensDetailAddAndLocksOnlyWhenConfirmed()
    {
        using var phone = Phone.WithPin().AddContact("Alice", "Kollegin").Do("tap Manage contacts");
        // A list row joins the row's visible labels with " | ", so nickname and note read Alice |
        // Kollegin.
        Assert.Contains("[0] Alice | Kollegin", phone.Screen);

        phone.Do("pick ContactsList 0");
        Assert.Contains("Label NicknameLabel: Alice", phone.Screen);

        phone.Do("tap <", "tap Add");
        Assert.StartsWith("=== AddContactPage", phone.Screen);

        phone.Do("tap <", "tap Lock", "answer no");
        Assert.StartsWith("=== ContactsPage", phone.Screen);

        phone.Do("tap Back");
        Assert.StartsWith("=== MainPage", phone.Screen);

        phone.Do("tap Manage contacts", "tap Lock", "answer yes");
        Assert.StartsWith("=== PinLoginPage", phone.Screen);
        // No tap follows the PIN: typing it is enough to unlock.
        phone.Do("type PinEntry 1234", "tap Manage contacts");
        Assert.Contains("Alice", phone.Screen);
    }

    [Fact]
    public async Task AddContactChecksItsFieldsAndStoresAGoodOne()
    {
        using var phone = Phone.WithPin().Do("tap Manage contacts", "tap Add", "tap Copy");
        Assert.Contains("Kein Schlüssel zum Kopieren!", phone.Screen);

        phone.Do("tap Save");
        Assert.Contains("Kein Nickname angegeben!", phone.Screen);
        phone.Do("type NicknameEntry Bob", "tap Save");
        Assert.Contains("Kein Schlüssel angegeben!", phone.Screen);
        phone.Do("type KeyEditor kein base64", "tap Save");
        Assert.Contains("Ungültiger Schlüssel (kein Base64)!", phone.Screen);

        phone.Do("tap Generate", "tap Copy");
        // The first run of non-space characters after "KeyEditor: " is the key.
        var key = Regex.Match(phone.Screen, @"KeyEditor: (\S+)").Groups[1].Value;
        // A generated key is 44 base64 characters, the encoding of 32 bytes: 32 bytes make 11
        // groups of three (the last one short), and each group becomes 4 characters.
        Assert.Equal(44, key.Length);
        Assert.Equal(key, await Clipboard.Default.GetTextAsync());

        phone.Do("tap NFC Send");
        Assert.Contains("Bitte gib deinen Nickname in das Notiz-Feld ein.", phone.Screen);
        // NFC Send takes the sender's nickname from the note field and refuses while that field is
        // empty.
        phone.Do("type NoteEntry Bob", "tap NFC Send");
        Assert.Contains("NFC Senden: Öffne native Leseseite", phone.Screen);
        phone.WaitFor("Gerät wieder entfernen.");

        phone.Do("tap Save");
        Assert.Contains("Kontakt 'Bob' gespeichert!", phone.Screen);
        phone.Do("tap <", "tap Back");
        Assert.Contains("Picker ContactPicker: Bob", phone.Screen);
    }

    [Fact]
    public async Task ContactDetailShowsCopiesAndDeletesOnlyWhenConfirmed()
    {
        using var phone = Phone.WithPin().AddContact("Alice", "Kollegin").Do("tap Manage contacts", "pick ContactsList 0");
        var key = Regex.Match(phone.Screen, @"KeyEditor: (\S+)").Groups[1].Value;
        Assert.Contains("NoteLabel: Kollegin", phone.Screen);
        // Only the date's shape is checked, since the contact was just created.
        Assert.Matches(@"CreatedLabel: Added: \d{4}-\d\d-\d\d \d\d:\d\d", phone.Screen);

        phone.Do("tap Copy key");
        Assert.Equal(key, await Clipboard.Default.GetTextAsync());

        phone.Do("tap Delete", "answer no");
        Assert.Contains("Label NicknameLabel: Alice", phone.Screen);

        phone.Do("tap Delete", "answer yes");
        // After deletion the list renders as (empty), the screen's text for a list with no items.
        Assert.Contains("ContactsList: (empty)", phone.Screen);
    }

    [Fact]
    public void HelpGoesBackToTheMainPage()
    {
        using var phone = Phone.WithPin().Do("tap Help", "tap Back");
        Assert.StartsWith("=== MainPage", phone.Screen);
    }
}
