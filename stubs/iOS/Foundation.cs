// Stand-in for iOS's Foundation framework: only the members the app and the other stand-ins call.
namespace Foundation;

/// <summary>Names a class for the Objective-C runtime; on this host nothing reads it.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class RegisterAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

/// <summary>An immutable byte buffer, as NSData hands bytes between frameworks.</summary>
public class NSData
{
    readonly byte[] _bytes;

    NSData(byte[] bytes) => _bytes = bytes;

    public static NSData FromArray(byte[] bytes) => new((byte[])bytes.Clone());

    public byte[] ToArray() => (byte[])_bytes.Clone();

    public nuint Length => (nuint)_bytes.Length;
}

/// <summary>An error a framework reports to its caller.</summary>
public class NSError(string domain, nint code, string localizedDescription)
{
    public string Domain { get; } = domain;
    public nint Code { get; } = code;
    public string LocalizedDescription { get; } = localizedDescription;
}
