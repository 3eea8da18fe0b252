using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SecureText.Models;

namespace SecureText.Services;

/// <summary>
/// Keeps contacts in memory and saves them to an encrypted vault file. Every contact operation
/// throws until UnlockAsync or EnableVaultLockAsync succeeds; GetAll and Count read as empty.
/// </summary>
public class KeyStoreService
{
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("STVAULT1");
    const string VaultFileName = "vault.bin";
    /// <summary>
    /// PBKDF2 produces KeySize * 2 = 64 bytes: the first 32 are the AES-256 key and the last 32 are
    /// the HMAC key.
    /// </summary>
    const int SaltSize = 16, IvSize = 16, KeySize = 32, Pbkdf2Iterations = 200_000;

    readonly object _gate = new();
    byte[]? _derivedKey;
    byte[]? _salt;
    List<Contact> _contacts = new();

    public event EventHandler? ContactsChanged;
    public bool IsUnlocked { get; private set; }

    void RaiseContactsChanged() => ContactsChanged?.Invoke(this, EventArgs.Empty);

    static string VaultPath
    {
        get
        {
            var folder = Path.Combine(FileSystem.AppDataDirectory, "Vault");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, VaultFileName);
        }
    }

    /// <summary>
    /// Only clears the flag. Contact calls then throw until the next successful unlock.
    /// </summary>
    public void Lock()
    {
        IsUnlocked = false;
    }

    public List<Contact> GetContacts()
    {
        EnsureUnlocked();
        // Returns the live list. Changes made through it are neither saved nor announced.
        return _contacts;
    }

    /// <summary>
    /// A copy, and empty while locked instead of throwing: MainPage fills its picker from it before
    /// any unlock.
    /// </summary>
    public List<Contact> GetAll() => IsUnlocked ? new List<Contact>(_contacts) : new();

    /// <summary>
    /// Follows GetAll, so an index into GetAll can be checked against it.
    /// </summary>
    public int Count => IsUnlocked ? _contacts.Count : 0;

    public async Task AddContactAsync(Contact contact)
    {
        EnsureUnlocked();
        _contacts.Add(contact);
        await PersistAsync();
        RaiseContactsChanged();
    }

    public async Task<bool> DeleteContactAsync(string nickname)
    {
        EnsureUnlocked();
        // Removes every case-insensitive match. It saves and raises ContactsChanged even when
        // nothing matched.
        var removed = _contacts.RemoveAll(c => c.Nickname.Equals(nickname, StringComparison.OrdinalIgnoreCase)) > 0;
        await PersistAsync();
        RaiseContactsChanged();
        return removed;
    }

    public Contact? FindByNickname(string nickname)
    {
        EnsureUnlocked();
        foreach (var c in _contacts)
            if (c.Nickname.Equals(nickname, StringComparison.OrdinalIgnoreCase))
                return c;
        return null;
    }

    public async Task<bool> UnlockAsync(string vaultPin)
    {
        // With no vault file, any PIN is accepted and becomes the key for a new empty vault. The
        // file is written at the first save that has contacts.
        if (!File.Exists(VaultPath))
        {
            _salt = RandomNumberGenerator.GetBytes(SaltSize);
            _derivedKey = DeriveVaultKey(vaultPin, _salt);
            _contacts = new();
            IsUnlocked = true;
            return true;
        }

        var all = await File.ReadAllBytesAsync(VaultPath);
        // File layout is 8-byte magic, 16-byte salt, 16-byte IV, 32-byte tag, then ciphertext, so
        // a file under 72 bytes is rejected.
        if (all.Length < Magic.Length + SaltSize + IvSize + HMACSHA256.HashSizeInBytes) return false;

        var pos = 0;
        if (!all.AsSpan(pos, Magic.Length).SequenceEqual(Magic)) return false;
        pos += Magic.Length;

        var salt = all[pos..(pos + SaltSize)];
        pos += SaltSize;

        var iv = all.AsSpan(pos, IvSize).ToArray();
        pos += IvSize;

        var tag = all[pos..(pos + HMACSHA256.HashSizeInBytes)];
        pos += HMACSHA256.HashSizeInBytes;

        var cipher = all[pos..];

        var derivedKey = DeriveVaultKey(vaultPin, salt);

        try
        {
            // The tag covers magic, salt, IV and ciphertext and is checked before decrypting. A
            // wrong PIN or altered file returns false here.
            using var hm = new HMACSHA256(derivedKey[KeySize..]);
            hm.TransformBlock(Magic, 0, Magic.Length, null, 0);
            hm.TransformBlock(salt, 0, salt.Length, null, 0);
            hm.TransformBlock(iv, 0, iv.Length, null, 0);
            hm.TransformFinalBlock(cipher, 0, cipher.Length);

            if (!tag.SequenceEqual(hm.Hash ?? Array.Empty<byte>())) return false;

            using var aes = Aes.Create();
            aes.Key = derivedKey[..KeySize];
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var dec = aes.CreateDecryptor();
            var plain = dec.TransformFinalBlock(cipher, 0, cipher.Length);
            var json = Encoding.UTF8.GetString(plain);
            // A null JSON result becomes an empty list.
            _contacts = JsonSerializer.Deserialize(json, ContactsJsonContext.Default.ListContact) ?? new();
            _salt = salt;
            _derivedKey = derivedKey;
            IsUnlocked = true;
            return true;
        }
        finally
        {
            // Wipes the candidate key unless it was adopted as the session key.
            if (!ReferenceEquals(_derivedKey, derivedKey))
                Array.Clear(derivedKey, 0, derivedKey.Length);
        }
    }

    /// <summary>
    /// Keys the vault with a new PIN; also the PIN change path, so an unlocked vault keeps its
    /// contacts. A locked vault's contacts cannot be read without the old PIN, so it starts empty.
    /// </summary>
    public async Task EnableVaultLockAsync(string pin)
    {
        if (!IsUnlocked) _contacts = new();
        _salt = RandomNumberGenerator.GetBytes(SaltSize);
        _derivedKey = DeriveVaultKey(pin, _salt);
        IsUnlocked = true;
        await PersistAsync();
        RaiseContactsChanged();
    }

    /// <summary>
    /// The PIN reset: the vault file and contacts go, and the vault stays locked until a new PIN
    /// keys it.
    /// </summary>
    public Task WipeAsync()
    {
        if (File.Exists(VaultPath)) File.Delete(VaultPath);
        _contacts = new();
        _derivedKey = null;
        _salt = null;
        IsUnlocked = false;
        RaiseContactsChanged();
        return Task.CompletedTask;
    }

    static byte[] DeriveVaultKey(string vaultPin, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(vaultPin, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, KeySize * 2);

    async Task PersistAsync()
    {
        // An empty list deletes the vault file, so the next UnlockAsync accepts any PIN.
        if (!_contacts.Any())
        {
            if (File.Exists(VaultPath)) File.Delete(VaultPath);
            return;
        }

        // Keeps the unlock salt so the same PIN still derives this key. Each save generates a
        // fresh IV.
        var derivedKey = _derivedKey!;
        var json = JsonSerializer.Serialize(_contacts, ContactsJsonContext.Default.ListContact);
        var body = Encoding.UTF8.GetBytes(json);

        using var aes = Aes.Create();
        aes.Key = derivedKey[..KeySize];
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.GenerateIV();

        using var enc = aes.CreateEncryptor();
        var cipher = enc.TransformFinalBlock(body, 0, body.Length);

        using var hm = new HMACSHA256(derivedKey[KeySize..]);
        hm.TransformBlock(Magic, 0, Magic.Length, null, 0);
        hm.TransformBlock(_salt!, 0, _salt!.Length, null, 0);
        hm.TransformBlock(aes.IV, 0, aes.IV.Length, null, 0);
        hm.TransformFinalBlock(cipher, 0, cipher.Length);
        var tag = hm.Hash ?? Array.Empty<byte>();

        using var output = new MemoryStream();
        output.Write(Magic, 0, Magic.Length);
        output.Write(_salt!, 0, _salt!.Length);
        output.Write(aes.IV, 0, aes.IV.Length);
        output.Write(tag, 0, tag.Length);
        output.Write(cipher, 0, cipher.Length);

        await File.WriteAllBytesAsync(VaultPath, output.ToArray());
    }

    void EnsureUnlocked()
    {
        if (!IsUnlocked)
            throw new InvalidOperationException("Vault is locked. Unlock with PIN first.");
    }

    /// <summary>
    /// PNG of the key's QR payload. Throws with QrCodeService's message, which QrSharePage shows.
    /// </summary>
    public async Task<byte[]> GenerateQrCodeAsync(string keyB64)
    {
        var result = await QrCodeService.GenerateQrPayloadAsync("", keyB64, "");
        return result.Success ? result.Bytes! : throw new InvalidOperationException(result.Message);
    }

    /// <summary>
    /// The bytes of a scanned payload ([version][key length][key]). Anything else throws a
    /// FormatException whose message QrScanPage shows before scanning again.
    /// </summary>
    public byte[] DecodeQrPayload(string text)
    {
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            throw new FormatException("Not a SecureText QR code.");
        }
        if (bytes.Length < 2 || bytes[0] != QrCodeService.PayloadVersion)
            throw new FormatException("Not a SecureText QR code (unknown version).");
        if (bytes[1] != bytes.Length - 2)
            throw new FormatException("QR code key length does not match.");
        return bytes;
    }
}
