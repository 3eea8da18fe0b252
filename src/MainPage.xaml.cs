/*
 * Drives the encrypt/decrypt screen. A picker lists the stored contacts, and choosing one keeps
 * that contact's Base64 key in _selectedKey, which both the encrypt and decrypt handlers read.
 * Encrypting with no selected key generates a new one, but only when a PIN or biometric account
 * exists, is unlocked and a fresh authentication succeeds. Decrypting reads the output editor and
 * writes the plaintext back into the input editor, so a message can make the round trip on one
 * screen. The PIN service's vault state sets the button texts and where the vault and contacts
 * buttons navigate.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using SecureText.Models;
using SecureText.Services;
using SecureText.Views;

namespace SecureText;

public partial class MainPage : ContentPage
{
    private readonly EncryptionService _crypto = new();
    private readonly KeyStoreService _keyStore;
    private readonly PinService _pinService;
    private readonly IBiometricService _biometricService;
    /// <summary>
    /// Null until a contact is picked, empty after an out-of-range pick, otherwise a Base64 key; a
    /// generated key also lands here, so the next decrypt uses it.
    /// </summary>
    private string? _selectedKey;

    public MainPage(EncryptionService encryptionService,
                    KeyStoreService keyStore)
    {
        InitializeComponent();
        _keyStore = keyStore;
        // Resolved from the running app's service provider, not the constructor, so both must be
        // registered there before this page is built.
        _pinService = IPlatformApplication.Current!.Services.GetRequiredService<PinService>();
        _biometricService = IPlatformApplication.Current!.Services.GetRequiredService<IBiometricService>();

        // Subscribe to contacts changed event to refresh picker
        _keyStore.ContactsChanged += OnContactsChanged;
        // Called once directly so the picker is filled before the first change event.
        OnContactsChanged(this, EventArgs.Empty);
    }

    private void OnContactsChanged(object? sender, EventArgs e)
    {
        var contacts = _keyStore.GetAll();
        // Entries follow GetAll order, and OnContactSelected relies on a later GetAll keeping that
        // order to map the picker index back to a contact.
        ContactPicker.ItemsSource =
            contacts.Select(c => $"{c.Nickname}  ({c.CreatedAt:dd.MM.yyyy})").ToList();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Refreshed on every appearance because the login and setup items reached from here can
        // change the PIN state while this page is hidden.
        UpdateVaultUi();
    }

    private void UpdateVaultUi()
    {
        // Vault Unlock/Lock Button
        if (_pinService.HasPin && _pinService.IsLocked)
        {
            VaultActionButton.Text = "Gesperrt - Login mit PIN/Biometrie";
            VaultStatusLabel.Text = "Die Kontakte sind aktuell gesperrt. Bitte einloggen, um Kontakte ansehen oder bearbeiten zu können.";
        }
        else if (_pinService.HasPin)
        {
            VaultActionButton.Text = "Gesperrt setzen / Sperren";
            VaultStatusLabel.Text = "Kontakte verwaltet. Sperren um Zugriff zu schützen.";
        }
        else
        {
            VaultActionButton.Text = "Kontakte sperren (optional)";
            VaultStatusLabel.Text = "Schütze deine Kontakte mit PIN oder Biometrie. Ohne Login kannst du weiterhin verschlüsseln und entschlüsseln, aber keine Kontakte verwalten.";
        }
    }

    private async void OnVaultActionClicked(object? sender, EventArgs e)
    {
        if (_pinService.HasPin)
        {
            if (_pinService.IsLocked)
            {
                // Account ist gesperrt - zeige PIN-Login
                await Shell.Current.GoToAsync("//PinLoginShell");
            }
            else
            {
                // When already unlocked, the button leads to the setup item too, the same target
                // as having no PIN.
                await Shell.Current.GoToAsync("//PinSetupShell");
            }
        }
        else
        {
            // Kein Account - Account-Setup zeigen
            await Shell.Current.GoToAsync("//PinSetupShell");
        }
    }

    private void OnManageContactsClicked(object? sender, EventArgs e)
    {
        if (_pinService.HasPin && _pinService.IsLocked)
        {
            // Locked contacts are not opened; the user is sent to the PIN login item instead.
            _ = Shell.Current.GoToAsync("//PinLoginShell");
        }
        else
        {
            var contacts = new ContactsPage(_keyStore);
            Navigation.PushAsync(contacts);
        }
    }

    private void OnHelpClicked(object? sender, EventArgs e)
    {
        _ = Navigation.PushAsync(new HelpPage());
    }

    private void OnContactSelected(object? sender, EventArgs e)
    {
        var idx = ContactPicker.SelectedIndex;
        // Index -1 means no selection; the upper bound guards against the list having shrunk since
        // the picker was filled.
        if (idx < 0 || idx >= _keyStore.Count)
        {
            _selectedKey = "";
            return;
        }

        var contacts = _keyStore.GetAll();
        _selectedKey = contacts[idx].KeyBase64;
    }

    private async void OnEncryptClicked(object? sender, EventArgs e)
    {
        var msg = InputEditor.Text;
        var key = _selectedKey?.Trim();

        if (string.IsNullOrEmpty(msg))
        {
            StatusLabel.Text = "Keine Nachricht angegeben!";
            StatusLabel.TextColor = Colors.Orange;
            return;
        }

        byte[] keyBytes;
        if (!string.IsNullOrEmpty(key))
        {
            try
            {
                keyBytes = Convert.FromBase64String(key);
            }
            catch
            {
                StatusLabel.Text = "Ungültiger Schlüssel (kein Base64)!";
                StatusLabel.TextColor = Colors.Orange;
                return;
            }
        }
        else
        {
            // Generating a key needs an existing, unlocked account; a selected contact key skips
            // this gate entirely.
            if (!_pinService.HasPin || _pinService.IsLocked)
            {
                StatusLabel.Text = "Zuerst einen Account mit PIN/Biometrie einrichten!";
                StatusLabel.TextColor = Colors.Orange;
                return;
            }
            // Auto-generate key with biometric/PIN gate
            var authResult = await _biometricService.AuthenticateAsync("SecureText: Schlüssel generieren", "PIN oder Biometrie erforderlich");
            if (authResult.Status != BiometricAuthenticationStatus.Succeeded)
            {
                StatusLabel.Text = $"Authentifizierung fehlgeschlagen! ({authResult.ErrorMessage ?? authResult.Status.ToString()})";
                StatusLabel.TextColor = Colors.Orange;
                return;
            }

            // The new 32-byte key is used for encryption right away and is kept in _selectedKey;
            // it is not stored as a contact here.
            keyBytes = KeyGenerator.Generate();
            _selectedKey = Convert.ToBase64String(keyBytes);
            StatusLabel.Text = "Schlüssel generiert!";
            StatusLabel.TextColor = Colors.Green;
        }

        var result = _crypto.Encrypt(msg, keyBytes);
        OutputEditor.Text = result.Blob;
        StatusLabel.Text = result.Message;
        // The result's own message replaces the key-generated notice shown a moment earlier.
        StatusLabel.TextColor = result.Success ? Colors.Green : Colors.Red;
    }

    private void OnDecryptClicked(object? sender, EventArgs e)
    {
        // Decryption reads the output editor, the same box that encrypt writes its blob into.
        var payload = OutputEditor.Text?.Trim();
        var key = _selectedKey?.Trim();

        if (string.IsNullOrEmpty(payload))
        {
            StatusLabel.Text = "Kein Payload zum Entschlüsseln!";
            StatusLabel.TextColor = Colors.Orange;
            return;
        }

        if (string.IsNullOrEmpty(key))
        {
            StatusLabel.Text = "Kein Schlüssel angegeben!";
            StatusLabel.TextColor = Colors.Orange;
            return;
        }

        byte[] keyBytes;
        try
        {
            keyBytes = Convert.FromBase64String(key);
        }
        catch
        {
            StatusLabel.Text = "Ungültiger Schlüssel (kein Base64)!";
            StatusLabel.TextColor = Colors.Orange;
            return;
        }

        var result = _crypto.Decrypt(payload, keyBytes);

        if (result.Success)
        {
            InputEditor.Text = result.Text;
            StatusLabel.Text = result.Message;
            StatusLabel.TextColor = Colors.Green;
        }
        else
        {
            StatusLabel.Text = result.Message;
            StatusLabel.TextColor = Colors.Red;
        }
    }

    private void OnCopyClicked(object? sender, EventArgs e)
    {
        if (string.IsNullOrEmpty(OutputEditor.Text))
            return;

        // The clipboard write isn't awaited, so the confirmation shows before it finishes.
        Clipboard.SetTextAsync(OutputEditor.Text);
        StatusLabel.Text = "In Zwischenablage kopiert!";
        StatusLabel.TextColor = Colors.Green;
    }
}
