/*
 * Runs the update check from a button and turns each UpdateCheckResult into a status message. The
 * button is disabled while the check is awaited.
 */
using SecureText.Services;

namespace SecureText.Views;

public partial class HelpPage : ContentPage
{
    public HelpPage()
    {
        InitializeComponent();
    }

    private async void OnCheckUpdateClicked(object sender, EventArgs e)
    {
        // Disabling the button stops a second tap from starting an overlapping check during the
        // await.
        UpdateButton.IsEnabled = false;
        var result = await UpdateService.CheckAndOfferUpdateAsync();

        // The default arm covers any result value not listed.
        UpdateStatus.Text = result switch
        {
            UpdateCheckResult.Available => "Update started. Install the downloaded package when ready.",
            UpdateCheckResult.Current => "You are already on the latest version.",
            UpdateCheckResult.Cancelled => "Update canceled.",
            UpdateCheckResult.NotConfigured => "Update URL is not configured for this build.",
            UpdateCheckResult.Error => "Could not check updates right now.",
            _ => "Update check complete."
        };

        UpdateButton.IsEnabled = true;
    }

    private async void OnBackClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//MainPage");
    }
}
