using SecureText.Services;

namespace SecureText.Views;

[QueryProperty(nameof(Nickname), "nickname")]
[QueryProperty(nameof(KeyB64), "key")]
public partial class NfcSendPage : ContentPage
{
    public string Nickname { set => NicknameLabel.Text = _nickname = value; }
    private string _nickname = "";

    private readonly INfcService _nfc;

    /// <summary>
    /// Shell URL-decodes query properties once more, which turns a Base64 "+" into a space.
    /// </summary>
    public string KeyB64 { set => _keyB64 = value.Replace(' ', '+'); }
    private string _keyB64 = "";

    public NfcSendPage(INfcService nfc)
    {
        InitializeComponent();
        _nfc = nfc;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Subscribe before sending so a MessageSent raised during SendKeyAsync still reaches
        // OnSent. OnDisappearing removes it, so repeat visits never stack handlers.
        _nfc.MessageSent += OnSent;

        // The status text changes only when NFC is not supported; otherwise the waiting text stays
        // until OnSent.
        var ok = _nfc.IsSupported;
        if (ok)
            await _nfc.SetSendPayloadAsync(new NfcPayload { Nickname = _nickname, KeyBase64 = _keyB64 });
        if (!ok)
            StatusLabel.Text = "NFC not available — is the other phone near the back?";
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _nfc.ClearSendPayload();
        _nfc.MessageSent -= OnSent;
        Spinner.IsRunning = false;
        Spinner.IsVisible = false;
    }

    private void OnSent(object? sender, EventArgs e)
    {
        Spinner.IsRunning = false;
        Spinner.IsVisible = false;
        StatusLabel.Text = "Key sent.";
    }

    private void OnStopClicked(object sender, EventArgs e)
        => Shell.Current.GoToAsync("..");
}
