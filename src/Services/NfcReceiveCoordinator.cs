using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace SecureText.Services;

/// <summary>
/// A payload sealed with a message password: the password and the inner payload's JSON.
/// </summary>
public sealed record WrappedMessage(string Password, string Json);

/// <summary>
/// Turns the registered INfcService's callbacks into one awaitable payload for NfcReceivePage.
/// </summary>
public static class NfcReceiveCoordinator
{
    static TaskCompletionSource<NfcPayload>? _pending;

    static INfcService Nfc => IPlatformApplication.Current!.Services.GetRequiredService<INfcService>();

    public static void StartListening()
    {
        _pending = new TaskCompletionSource<NfcPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
        Start(_pending);
    }

    public static void StopListening() => Nfc.StopReceive();

    /// <summary>
    /// Waits for the payload of the latest StartListening; when none came, listening ends and it
    /// throws TimeoutException, so a late sender is not told the key arrived.
    /// </summary>
    public static async Task<NfcPayload> WaitForPayloadAsync(TimeSpan timeout)
    {
        try
        {
            return await (_pending ?? throw new InvalidOperationException("StartListening was not called.")).Task.WaitAsync(timeout);
        }
        catch (TimeoutException)
        {
            StopListening();
            throw;
        }
    }

    /// <summary>
    /// An ordinary payload's JSON ({"n":..,"k":..}) carries neither member, so it returns false.
    /// </summary>
    public static bool TryDecodeWrappedMessage(string json, [NotNullWhen(true)] out WrappedMessage? wrapped)
    {
        try
        {
            wrapped = JsonSerializer.Deserialize<WrappedMessage>(json);
        }
        catch (JsonException)
        {
            wrapped = null;
        }
        if (wrapped is { Password: not null, Json: not null })
            return true;
        wrapped = null;
        return false;
    }

    /// <summary>
    /// StartListening is not awaited by the page, so every failure to start lands in the pending wait.
    /// </summary>
    static async void Start(TaskCompletionSource<NfcPayload> pending)
    {
        try
        {
            if (!await Nfc.StartReceiveAsync(p => pending.TrySetResult(p), e => pending.TrySetException(new IOException(e))))
                pending.TrySetException(new NotSupportedException("NFC is not available on this device."));
        }
        catch (Exception ex)
        {
            pending.TrySetException(ex);
        }
    }
}
