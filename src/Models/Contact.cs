/*
 * A saved contact: nickname, Base64 shared key, creation time and a note.
 */
using System.Text.Json.Serialization;

namespace SecureText.Models;

public class Contact
{
    public string Nickname { get; set; } = "";
    public string KeyBase64 { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string Note { get; set; } = "";
}
