namespace SecureText.Services;

/// <summary>
/// Platform-neutral NFC contract for sending and receiving a payload.
/// </summary>
public interface INfcService
{
    bool IsSupported { get; }
    bool IsEnabled { get; }
    string PlatformInfo { get; }
    Task<bool> StartReceiveAsync(Action<NfcPayload> onPayload, Action<string>? onError = null);
    void StopReceive();
    Task SetSendPayloadAsync(NfcPayload payload);
    void ClearSendPayload();
    /// <summary>
    /// Raised on the main thread once the payload was written to the other phone, since the write
    /// happens long after SetSendPayloadAsync returns.
    /// </summary>
    event EventHandler? MessageSent;
}
