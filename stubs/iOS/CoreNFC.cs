// Stand-in for iOS's CoreNFC and the NFC radio: the field is a folder shared by app instances on this machine.
using System.Buffers.Binary;
using Foundation;

namespace CoreNFC;

public enum NFCTypeNameFormat : byte
{
    Media = 2,
}

/// <summary>The codes CoreNFC hands to DidInvalidate when a session ends as planned.</summary>
public enum NFCReaderError : long
{
    ReaderTransceiveErrorTagConnectionLost = 100,
    ReaderSessionInvalidationErrorUserCanceled = 200,
    ReaderSessionInvalidationErrorFirstNDEFTagRead = 204,
}

public class NFCNdefPayload(NFCTypeNameFormat format, NSData type, NSData identifier, NSData payload)
{
    public NFCTypeNameFormat TypeNameFormat { get; } = format;
    public NSData Type { get; } = type;
    public NSData Identifier { get; } = identifier;
    public NSData Payload { get; } = payload;
}

public class NFCNdefMessage(NFCNdefPayload[] records)
{
    const byte Mb = 0x80, Me = 0x40, Sr = 0x10, Il = 0x08, TnfMask = 0x07;

    public NFCNdefPayload[] Records { get; } = records;

    /// <summary>Standard NDEF message bytes, as they sit on a tag.</summary>
    internal byte[] ToBytes()
    {
        var bytes = new List<byte>();
        for (var i = 0; i < Records.Length; i++)
        {
            var record = Records[i];
            byte[] type = record.Type.ToArray(), id = record.Identifier.ToArray(), payload = record.Payload.ToArray();
            var shortRecord = payload.Length <= byte.MaxValue;
            bytes.Add((byte)((i == 0 ? Mb : 0) | (i == Records.Length - 1 ? Me : 0) | (shortRecord ? Sr : 0)
                | (id.Length > 0 ? Il : 0) | (byte)record.TypeNameFormat));
            bytes.Add((byte)type.Length);
            if (shortRecord)
                bytes.Add((byte)payload.Length);
            else
                bytes.AddRange([(byte)(payload.Length >> 24), (byte)(payload.Length >> 16), (byte)(payload.Length >> 8), (byte)payload.Length]);
            if (id.Length > 0)
                bytes.Add((byte)id.Length);
            bytes.AddRange(type);
            bytes.AddRange(id);
            bytes.AddRange(payload);
        }
        return [.. bytes];
    }

    internal static NFCNdefMessage FromBytes(byte[] data)
    {
        var records = new List<NFCNdefPayload>();
        var pos = 0;
        NSData Take(int count)
        {
            var taken = NSData.FromArray(data[pos..(pos + count)]);
            pos += count;
            return taken;
        }
        while (pos < data.Length)
        {
            var header = data[pos++];
            int typeLength = data[pos++];
            int payloadLength;
            if ((header & Sr) != 0)
                payloadLength = data[pos++];
            else
            {
                payloadLength = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(pos, 4));
                pos += 4;
            }
            int idLength = (header & Il) != 0 ? data[pos++] : 0;
            var type = Take(typeLength);
            var id = Take(idLength);
            records.Add(new NFCNdefPayload((NFCTypeNameFormat)(header & TnfMask), type, id, Take(payloadLength)));
            if ((header & Me) != 0)
                break;
        }
        return new NFCNdefMessage([.. records]);
    }
}

public interface INFCNdefTag
{
    void WriteNdef(NFCNdefMessage message, Action<NSError?> completionHandler);
}

public abstract class NFCNdefReaderSessionDelegate
{
    public abstract void DidDetect(NFCNdefReaderSession session, NFCNdefMessage[] messages);

    public abstract void DidInvalidate(NFCNdefReaderSession session, NSError error);

    /// <summary>Only sessions that write to tags take them; readers get their messages in DidDetect.</summary>
    public virtual void DidDetectTags(NFCNdefReaderSession session, INFCNdefTag[] tags)
    {
    }
}

/// <summary>
/// While it runs, this phone sits in the field as an empty tag file; another phone writing an NDEF
/// message into it is a read, other phones' empty tag files are tags found for writing.
/// </summary>
public class NFCNdefReaderSession
{
    const string ErrorDomain = "NFCError";
    const int PollMilliseconds = 200;

    static string Field => Environment.GetEnvironmentVariable("SECURETEXT_NFC_FIELD") is { Length: > 0 } folder
        ? folder
        : Path.Combine(Path.GetTempPath(), "securetext-nfc-field");

    readonly NFCNdefReaderSessionDelegate _delegate;
    readonly bool _invalidateAfterFirstRead;
    readonly string _tagPath = Path.Combine(Field, $"{Guid.NewGuid():N}.tag");
    CancellationTokenSource? _polling;

    /// <summary>Callbacks run on the polling thread; the queue CoreNFC would use is not needed here.</summary>
    public NFCNdefReaderSession(NFCNdefReaderSessionDelegate @delegate, object? queue, bool invalidateAfterFirstRead)
    {
        _delegate = @delegate;
        _invalidateAfterFirstRead = invalidateAfterFirstRead;
    }

    public static bool ReadingAvailable => true;

    public void BeginSession()
    {
        Directory.CreateDirectory(Field);
        File.WriteAllBytes(_tagPath, []);
        // A phone whose app ends leaves the field.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => File.Delete(_tagPath);
        _polling = new CancellationTokenSource();
        var token = _polling.Token;
        Task.Run(() => PollAsync(token));
    }

    public void InvalidateSession()
        => Invalidate(NFCReaderError.ReaderSessionInvalidationErrorUserCanceled, "Session invalidated by user");

    public void ConnectToTag(INFCNdefTag tag, Action<NSError?> completionHandler) => completionHandler(null);

    void Invalidate(NFCReaderError code, string description)
    {
        // Like CoreNFC, a session ends once; later calls do nothing.
        var polling = Interlocked.Exchange(ref _polling, null);
        if (polling is null)
            return;
        polling.Cancel();
        File.Delete(_tagPath);
        _delegate.DidInvalidate(this, new NSError(ErrorDomain, (nint)code, description));
    }

    async Task PollAsync(CancellationToken token)
    {
        // A tag is handed out once per session, as CoreNFC does not find the same tag again on its own.
        var found = new HashSet<string>();
        while (!token.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(PollMilliseconds, token);
                var written = File.ReadAllBytes(_tagPath);
                if (written.Length > 0)
                {
                    _delegate.DidDetect(this, [NFCNdefMessage.FromBytes(written)]);
                    if (_invalidateAfterFirstRead)
                        Invalidate(NFCReaderError.ReaderSessionInvalidationErrorFirstNDEFTagRead, "Session is invalidated after the first NDEF tag read");
                    else
                        File.WriteAllBytes(_tagPath, []);
                    continue;
                }
                var tags = Directory.GetFiles(Field, "*.tag")
                    .Where(path => path != _tagPath && new FileInfo(path).Length == 0 && found.Add(path))
                    .Select(path => (INFCNdefTag)new FieldTag(path))
                    .ToArray();
                if (tags.Length > 0)
                    _delegate.DidDetectTags(this, tags);
            }
            catch (OperationCanceledException)
            {
            }
            catch (IOException)
            {
                // The session ended or the other phone left the field mid-poll.
            }
        }
    }

    /// <summary>Another phone in the field; writing it replaces its file at once so no half message is read.</summary>
    sealed class FieldTag(string path) : INFCNdefTag
    {
        public void WriteNdef(NFCNdefMessage message, Action<NSError?> completionHandler)
        {
            if (!File.Exists(path))
            {
                completionHandler(new NSError(ErrorDomain, (nint)NFCReaderError.ReaderTransceiveErrorTagConnectionLost, "Tag connection lost"));
                return;
            }
            var writing = path + ".writing";
            File.WriteAllBytes(writing, message.ToBytes());
            File.Move(writing, path, overwrite: true);
            completionHandler(null);
        }
    }
}
