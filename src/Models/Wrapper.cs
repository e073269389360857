using System.Text.Json.Serialization;

namespace TodoReminderApp.Models;

/// <summary>
/// A list the server sends with reference preservation: { "$id": "1", "$values": [ ... ] }.
/// </summary>
public class Wrapper<T>
{
    [JsonPropertyName("$values")]
    public List<T>? Values { get; set; }
}
