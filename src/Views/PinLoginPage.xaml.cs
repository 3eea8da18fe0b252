/*
 * Unlocks the app with a PIN or biometrics, or resets the PIN after a confirmation dialog. The
 * button and the entry's Completed event both send the typed text to TryUnlockAsync, with null
 * read as empty. Each success, including a reset, goes to the absolute //MainPage route, and
 * failures show in StatusLabel.
 */
using SecureText.Services;

namespace SecureText.Views;

public partial class PinLoginPage : ContentPage
{
    private readonly PinService _pinService;

    public PinLoginPage(PinService pinService)
    {
        InitializeComponent();
        _pinService = pinService;
        CheckBiometricAvailability();
    }

    private void CheckBiometricAvailability()
    {
        BiometricButton.IsVisible = true;
    }

    private async void OnUnlockClicked(object sender, EventArgs e)
        => await TryUnlockAsync(PinEntry.Text ?? "");

    private async void OnPinEntryCompleted(object sender, EventArgs e)
        => await TryUnlockAsync(PinEntry.Text ?? "");

    /// <summary>
    /// On a false result the typed PIN stays in the entry and only the salmon error is shown.
    /// </summary>
    private async Task TryUnlockAsync(string pin)
    {
        if (await _pinService.UnlockAsync(pin))
            await Shell.Current.GoToAsync("//MainPage");
        else
            ShowError("Wrong PIN.");
    }

    private async void OnBiometricClicked(object sender, EventArgs e)
    {
        var result = await _pinService.UnlockWithBiometricAsync();
        // A cancelled prompt is kept apart from a failure so that dismissing it shows no error.
        if (result.IsSuccess)
            await Shell.Current.GoToAsync("//MainPage");
        else if (result.IsCancelled)
        {
            // User dismissed – do nothing
        }
        else
            ShowError(result.Message);
    }

    private async void OnResetPinClicked(object sender, EventArgs e)
    {
        var confirm = await DisplayAlertAsync("Reset PIN",
            "This will WIPE your conversations and erase the PIN. Continue?",
            "Reset & Wipe", "Cancel");
        // Choosing Cancel returns false, so nothing is reset.
        if (!confirm) return;

        await _pinService.ResetPinAsync();
        await Shell.Current.GoToAsync("//MainPage");
    }

    private void ShowError(string message)
    {
        StatusLabel.Text = message;
        StatusLabel.TextColor = Colors.Salmon;
        StatusLabel.IsVisible = true;
    }
}
