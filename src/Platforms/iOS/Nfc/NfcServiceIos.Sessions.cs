using System.Text;
using CoreNFC;
using Foundation;
using SecureText.Services;

namespace SecureText.Platforms.iOS.Nfc;

/// <summary>
/// The reader sessions: one reads a SecureText record, the other writes one to the tag it finds.
/// </summary>
public partial class NfcServiceIos
{
    /// <summary>
    /// Media type of the record, so other apps' readers can tell it is not theirs.
    /// </summary>
    const string RecordType = "application/x-securetext";

    NFCNdefReaderSession? _receiveSession;
    NFCNdefReaderSession? _sendSession;

    public event EventHandler? MessageSent;

    public Task<bool> StartReceiveAsync(Action<NfcPayload> onPayload, Action<string>? onError = null)
    {
        if (!IsSupported)
            return Task.FromResult(false);
        // iOS runs one session at a time, so a new one replaces the old.
        StopReceive();
        _receiveSession = new NFCNdefReaderSession(new ReceiveDelegate(onPayload, onError), null, true);
        _receiveSession.BeginSession();
        return Task.FromResult(true);
    }

    public Task SetSendPayloadAsync(NfcPayload payload)
    {
        ClearSendPayload();
        var record = new NFCNdefPayload(NFCTypeNameFormat.Media, NSData.FromArray(Encoding.ASCII.GetBytes(RecordType)),
            NSData.FromArray([]), NSData.FromArray(payload.ToBytes()));
        _sendSession = new NFCNdefReaderSession(new SendDelegate(new NFCNdefMessage([record]), OnWritten), null, false);
        _sendSession.BeginSession();
        return Task.CompletedTask;
    }

    /// <summary>
    /// CoreNFC calls back on its own queue; MessageSent handlers update the page.
    /// </summary>
    void OnWritten() => MainThread.BeginInvokeOnMainThread(() => MessageSent?.Invoke(this, EventArgs.Empty));

    sealed class ReceiveDelegate(Action<NfcPayload> onPayload, Action<string>? onError) : NFCNdefReaderSessionDelegate
    {
        public override void DidDetect(NFCNdefReaderSession session, NFCNdefMessage[] messages)
        {
            foreach (var record in messages.SelectMany(m => m.Records))
            {
                try
                {
                    var payload = NfcPayload.Parse(record.Payload.ToArray());
                    MainThread.BeginInvokeOnMainThread(() => onPayload(payload));
                }
                catch (FormatException ex)
                {
                    Report(ex.Message);
                }
            }
        }

        public override void DidInvalidate(NFCNdefReaderSession session, NSError error)
        {
            // Stopping and the end after the first read are how a session finishes, not failures.
            var code = (NFCReaderError)error.Code;
            if (code is not (NFCReaderError.ReaderSessionInvalidationErrorUserCanceled
                or NFCReaderError.ReaderSessionInvalidationErrorFirstNDEFTagRead))
                Report(error.LocalizedDescription);
        }

        void Report(string message)
        {
            if (onError != null)
                MainThread.BeginInvokeOnMainThread(() => onError(message));
        }
    }

    sealed class SendDelegate(NFCNdefMessage message, Action onWritten) : NFCNdefReaderSessionDelegate
    {
        public override void DidDetectTags(NFCNdefReaderSession session, INFCNdefTag[] tags)
        {
            var tag = tags[0];
            session.ConnectToTag(tag, connectError =>
            {
                if (connectError != null)
                    return;
                tag.WriteNdef(message, writeError =>
                {
                    if (writeError != null)
                        return;
                    session.InvalidateSession();
                    onWritten();
                });
            });
        }

        /// <summary>
        /// A sending session only writes; a message another phone writes to this one is not taken.
        /// </summary>
        public override void DidDetect(NFCNdefReaderSession session, NFCNdefMessage[] messages)
        {
        }

        public override void DidInvalidate(NFCNdefReaderSession session, NSError error)
        {
        }
    }
}
