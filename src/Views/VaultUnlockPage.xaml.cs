using SecureText.Services;

namespace SecureText.Views;

public partial class VaultUnlockPage : ContentPage
{
    public VaultUnlockPage(KeyStoreService keyStore)
    {
        InitializeComponent();
    }

    private async void OnUnlockClicked(object sender, EventArgs e)
    {
        // Disabling first blocks repeated taps while the PIN is checked.
        UnlockButton.IsEnabled = false;
        StatusLabel.IsVisible  = false;

        var pin = PinEntry.Text?.Trim() ?? "";
        // char.IsDigit also accepts non-ASCII Unicode digits; null text has become empty and fails
        // the length check.
        if (pin.Length != 6 || !pin.All(char.IsDigit))
        {
            ShowError("Enter the 6-digit PIN from your other device");
            UnlockButton.IsEnabled = true;
            return;
        }

        await Task.CompletedTask;
    }

    private async void OnBackClicked(object sender, EventArgs e)
    {
        await Shell.Current.Navigation.PopAsync();
    }

    private void ShowError(string msg)
    {
        StatusLabel.Text      = msg;
        StatusLabel.TextColor = Color.FromArgb("#EF4444");
        StatusLabel.IsVisible = true;
    }
}
