/*
 * Drives the contacts pages through NFC send and receive on a simulated phone, with a second
 * NfcServiceIos acting as the other device, and checks the payload parser. The tests expect an
 * offered payload to show up as one .tag file in the folder named by SECURETEXT_NFC_FIELD, and
 * that folder to be empty again once sending or receiving ends.
 */
using System.Text;
using SecureText.Platforms.iOS.Nfc;
using SecureText.Services;

namespace SecureText.Tests;

public class NfcTests
{
    static string[] FieldTags => Directory.GetFiles(Environment.GetEnvironmentVariable("SECURETEXT_NFC_FIELD")!, "*.tag");

    /// <summary>
    /// Takes the text after ": " on the first screen line naming KeyEditor; for example, a line
    /// ending in "KeyEditor: a2V5MQ==" gives a2V5MQ==.
    /// </summary>
    static string Key(Phone phone) => phone.Screen.Split('\n').First(l => l.Contains("KeyEditor:")).Split(": ")[1].Trim();

    /// <summary>
    /// The call is not awaited, so the offer stays open while the phone under test receives it.
    /// </summary>
    static void Offer(string nickname, string key)
        => new NfcServiceIos().SetSendPayloadAsync(new NfcPayload { Nickname = nickname, KeyBase64 = key });

    [Fact]
    public async Task SendOffersTheContactsKeyUntilCancel()
    {
        using var phone = Phone.WithPin().Do("tap Manage contacts", "tap Add", "type NicknameEntry alice", "type KeyEditor ++//a2V5MQ==", "tap Save",
            "tap <", "pick ContactsList 0", "tap Send via NFC");
        Assert.Single(FieldTags);
        phone.Do("tap Cancel");
        Assert.StartsWith("=== ContactDetailPage", phone.Screen);
        Assert.Empty(FieldTags);

        phone.Do("tap Send via NFC");
        var received = new TaskCompletionSource<NfcPayload>();
        // TrySetResult keeps a repeated callback from throwing; only the first payload counts.
        new NfcServiceIos().StartReceiveAsync(p => received.TrySetResult(p));
        var payload = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("alice", "++//a2V5MQ=="), (payload.Nickname, payload.KeyBase64));
        phone.WaitFor("Key sent.");
    }

    [Fact]
    public void ReceiveShowsTheSenderAndSavesItsKey()
    {
        using var phone = Phone.WithPin().Do("tap Manage contacts", "tap NFC Receive");
        Offer("bob", "a2V5MQ==");
        phone.WaitFor("From: bob");
        Assert.Contains("New contact! Enter a nickname to save.", phone.Screen);
        phone.Do("tap Save");
        Assert.Contains("Please enter a nickname first.", phone.Screen);
        phone.Do("type NicknameEntry bobby", "tap Save");
        Assert.Contains("[0] bobby", phone.Screen);
        phone.Do("tap NFC Receive", "tap Stop");
        Assert.Empty(FieldTags);
    }

    [Fact]
    public void ReceiveOverAnExistingNicknameAsksAndKnownKeyIsNamed()
    {
        using var phone = Phone.WithPin().Do("tap Manage contacts", "tap NFC Receive");
        Offer("bob", "a2V5MQ==");
        phone.WaitFor("From: bob");
        phone.Do("type NicknameEntry bob", "tap Save", "tap NFC Receive");
        // The same key under the same name only gets the already-known notice.
        Offer("bob", "a2V5MQ==");
        phone.WaitFor("This person is already in your contacts.");
        phone.Do("tap <");

        foreach (var (answer, key) in new[] { ("no", "a2V5MQ=="), ("yes", "a2V5Mg==") })
        {
            phone.Do("tap NFC Receive");
            Offer("bob", "a2V5Mg==");
            phone.WaitFor("From: bob");
            // Saving as BOB collides with bob, so names are compared without case; no keeps the
            // old key, and yes stores the offered one.
            phone.Do("type NicknameEntry BOB", "tap Save");
            Assert.Contains("!!! Overwrite contact?", phone.Screen);
            phone.Do($"answer {answer}", "pick ContactsList 0");
            Assert.Equal(key, Key(phone));
            phone.Do("tap <");
        }
    }

    [Fact]
    public void ReceiveTimesOutWithoutPayload()
    {
        using var phone = Phone.WithPin().Do("tap Manage contacts", "tap NFC Receive");
        phone.WaitFor("NFC timed out. Was the code executed?", 50);
        // No .tag file may remain after the timeout.
        Assert.Empty(FieldTags);
    }

    [Fact]
    public void PayloadParseRefusesForeignDataAndRoundTrips()
    {
        var payload = NfcPayload.Parse(new NfcPayload { Nickname = "bob", KeyBase64 = "a2V5" }.ToBytes());
        Assert.Equal(("bob", "a2V5"), (payload.Nickname, payload.KeyBase64));
        // Bare JSON lacks the STv1 prefix, the next input is cut short, and the last lacks the key
        // field; each must throw FormatException.
        Assert.Throws<FormatException>(() => NfcPayload.Parse(Encoding.UTF8.GetBytes("{\"n\":\"bob\",\"k\":\"a2V5\"}")));
        Assert.Throws<FormatException>(() => NfcPayload.Parse(Encoding.UTF8.GetBytes("STv1{\"n\":")));
        Assert.Throws<FormatException>(() => NfcPayload.Parse(Encoding.UTF8.GetBytes("STv1{\"n\":\"bob\"}")));
    }
}
