using SecureText.Services;

namespace SecureText.Views;

public partial class VaultPinSetupPage : ContentPage
{
    public VaultPinSetupPage(KeyStoreService keyStore)
    {
        InitializeComponent();
        // The injected store is discarded; PIN setup goes through App.PinService, which keys the vault.
        _ = keyStore;
    }

    private async void OnSetPinClicked(object sender, EventArgs e)
    {
        var pin     = PinEntry.Text     ?? "";
        var confirm = ConfirmEntry.Text ?? "";

        // Same 4-to-8 character rule as the app PIN, with the upper bound coming from MaxLength 8
        // in the XAML.
        if (pin.Length < 4)      { ShowError("PIN must be at least 4 digits."); return; }
        if (pin != confirm)      { ShowError("PINs don't match."); ConfirmEntry.Text = ""; return; }

        // Disabled while the vault lock is being enabled so a double tap cannot submit twice.
        SetPinButton.IsEnabled = false;
        await App.PinService.SetupAsync(pin);

        // Show done UI — hide inputs, show success message + Continue button
        PinEntry.IsVisible        = false;
        ConfirmEntry.IsVisible    = false;
        PinPromptLabel.IsVisible  = false;
        StatusLabel.Text          = "✅ Key vault locked. Enter your PIN each time you send a key.";
        StatusLabel.TextColor     = Colors.LightGreen;
        StatusLabel.IsVisible     = true;
        SetPinButton.Text         = "Continue";
        SetPinButton.IsEnabled    = true;
        // The setup handler is removed before the new one is added, so the Continue tap only
        // opens the main page and cannot set the PIN again.
        SetPinButton.Clicked     -= OnSetPinClicked;
        SetPinButton.Clicked     += async (_, _) => await Shell.Current.GoToAsync("//MainPage");
    }

    private void Reset()
    {
        PinEntry.Text       = ConfirmEntry.Text = "";
        SetPinButton.IsEnabled = true;
    }

    private void ShowError(string msg)
    {
        StatusLabel.Text       = msg;
        StatusLabel.TextColor  = Colors.Salmon;
        StatusLabel.IsVisible  = true;
    }
}
