using System.Text.Json.Serialization;

namespace TodoReminderApp.Models;

/// <summary>
/// How a repeating todo repeats; CustomInterval (the default) repeats every RepeatInterval minutes.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<RepeatMode>))]
public enum RepeatMode
{
    CustomInterval,
    Daily,
    Weekly,
    Monthly
}
