using System.Text.Json.Serialization;

namespace SecureText.Models;

/// <summary>
/// Source-generated serializer for the vault's contact list, so saving and loading need no
/// reflection (trimmed iOS builds).
/// </summary>
[JsonSerializable(typeof(List<Contact>))]
public partial class ContactsJsonContext : JsonSerializerContext
{
}
