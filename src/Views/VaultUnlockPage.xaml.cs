/*
 * Checks that the entered PIN is exactly six digits, passes it to the key store's UnlockAsync, and
 * goes to the main page on success; otherwise it shows a red error and re-enables the button.
 */
using SecureText.Services;

namespace SecureText.Views;

public partial class VaultUnlockPage : ContentPage
{
    private readonly KeyStoreService _keyStore;

    public VaultUnlockPage(KeyStoreService keyStore)
    {
        InitializeComponent();
        _keyStore = keyStore;
    }

    private async void OnUnlockClicked(object sender, EventArgs e)
    {
        // Blocks further taps while the unlock runs; each failure path turns the button back on,
        // but success leaves it off because the page is navigated away.
        UnlockButton.IsEnabled = false;
        StatusLabel.IsVisible  = false;

        // A null entry becomes empty and fails the length check.
        var pin = PinEntry.Text?.Trim() ?? "";
        if (pin.Length != 6 || !pin.All(char.IsDigit))
        {
            ShowError("Enter the 6-digit PIN from your other device");
            UnlockButton.IsEnabled = true;
            return;
        }

        if (await _keyStore.UnlockAsync(pin))
            await Shell.Current.GoToAsync("//MainPage");
        else
        {
            ShowError("Wrong PIN.");
            UnlockButton.IsEnabled = true;
        }
    }

    private void OnBackClicked(object sender, EventArgs e)
    {
        // A root Shell item has nothing to pop, so the welcome page replaces the shell.
        Application.Current!.MainPage = new NavigationPage(new WelcomePage());
    }

    private void ShowError(string msg)
    {
        StatusLabel.Text      = msg;
        StatusLabel.TextColor = Color.FromArgb("#EF4444");
        StatusLabel.IsVisible = true;
    }
}
