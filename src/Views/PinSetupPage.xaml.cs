/*
 * Sets the first PIN. The entry must have at least four characters and match the confirmation,
 * then it is saved through the static App.PinService before moving to //MainPage. The injected
 * service is discarded.
 */
using SecureText.Services;

namespace SecureText.Views;

public partial class PinSetupPage : ContentPage
{
    public PinSetupPage(PinService pinService)
    {
        InitializeComponent();
        _ = pinService; // used via App context
    }

    private async void OnSetPinClicked(object sender, EventArgs e)
    {
        var pin     = PinEntry.Text     ?? "";
        var confirm = ConfirmEntry.Text ?? "";

        // Only the length is checked, not that the characters are digits, so "123" fails here
        // before the two entries are compared.
        if (pin.Length < 4)
        {
            ShowError("PIN must be at least 4 digits.");
            return;
        }
        if (pin != confirm)
        {
            ShowError("PINs do not match.");
            ConfirmEntry.Text = "";
            return;
        }

        // The button stays disabled while SetupAsync runs so that a second tap cannot start
        // another setup. The catch turns it back on.
        SetPinButton.IsEnabled = false;
        try
        {
            await App.PinService.SetupAsync(pin);
            await Shell.Current.GoToAsync("//MainPage");
        }
        catch (Exception ex)
        {
            ShowError($"Error: {ex.Message}");
            ResetPinEntry();
            SetPinButton.IsEnabled = true;
        }
    }

    private void ShowError(string message)
    {
        StatusLabel.Text      = message;
        StatusLabel.TextColor = Colors.Salmon;
        StatusLabel.IsVisible = true;
    }

    private void ResetPinEntry()
    {
        PinEntry.Text             = "";
        ConfirmEntry.Text         = "";
        PinEntry.IsVisible        = true;
        ConfirmEntry.IsVisible    = true;
        PinEntry.IsEnabled        = true;
        ConfirmEntry.IsEnabled    = true;
        PinPromptLabel.IsVisible  = true;
        SetPinButton.IsEnabled    = true;
        SetPinButton.IsVisible    = true;
        SetPinButton.Text         = "Set PIN & Enable App Lock";
    }
}
