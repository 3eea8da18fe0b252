/*
 * iOS NFC service: support and enabled both follow NDEF reader availability, and stopping receive
 * or clearing the send payload invalidates that session and drops the reference, so repeating
 * either call does nothing further.
 */
using CoreNFC;
using Foundation;
using Microsoft.Maui.Platform;
using SecureText.Platforms.iOS.Nfc;
using UIKit;

namespace SecureText.Platforms.iOS.Nfc;

public partial class NfcServiceIos : SecureText.Services.INfcService
{
    public bool IsSupported => NFCNdefReaderSession.ReadingAvailable;

    public bool IsEnabled => IsSupported;

    public string PlatformInfo => IsSupported
        ? $"iOS {UIDevice.CurrentDevice.SystemVersion}, NFC available"
        : "NFC not available on this device";

    public void StopReceive()
    {
        _receiveSession?.InvalidateSession();
        _receiveSession = null;
    }

    public void ClearSendPayload()
    {
        _sendSession?.InvalidateSession();
        _sendSession = null;
    }
}
