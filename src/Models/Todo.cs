using System.Text.Json.Serialization;
using TodoReminderApp.Services;

namespace TodoReminderApp.Models;

/// <summary>
/// A todo as the server sends it. Priority is the name ("Low", "Medium", "High"); the computed
/// members give its number, text and colour and the status flags.
/// </summary>
public class Todo
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime RemindTime { get; set; }
    public DateTime CreateTime { get; set; }
    public string Status { get; set; } = "Pending";
    public string Priority { get; set; } = "Medium";
    public string? UserName { get; set; }
    public int? GroupId { get; set; }
    public string? GroupName { get; set; }

    public bool IsRepeated { get; set; }
    public RepeatMode RepeatMode { get; set; }
    public int RepeatInterval { get; set; }
    public int RepeatWeekDays { get; set; }
    public int RepeatMonthDay { get; set; }
    public bool IsRandomReminder { get; set; }
    public int RandomMinMinutes { get; set; }
    public int RandomMaxMinutes { get; set; }

    public bool IsWeatherReminder { get; set; }
    public string? WeatherLocation { get; set; }
    public bool WeatherRainEnabled { get; set; }
    public int WeatherRainCheckInterval { get; set; }

    [JsonIgnore]
    public bool IsPending => Status == "Pending";

    [JsonIgnore]
    public bool IsCompleted => Status == "Completed";

    /// <summary>
    /// 1 Low, 2 Medium, 3 High, as in Constants.Priorities; unknown names count as Medium.
    /// </summary>
    [JsonIgnore]
    public int PriorityValue => Priority switch
    {
        "High" => Helpers.Constants.Priorities.High,
        "Low" => Helpers.Constants.Priorities.Low,
        _ => Helpers.Constants.Priorities.Medium
    };

    [JsonIgnore]
    public string PriorityText => LocalizationService.Instance.Get("Priority_" + Helpers.Constants.Priorities.GetPriorityString(PriorityValue));

    [JsonIgnore]
    public Color PriorityColor => PriorityValue switch
    {
        Helpers.Constants.Priorities.High => Color.FromArgb("#FF0000"),
        Helpers.Constants.Priorities.Low => Color.FromArgb("#008000"),
        _ => Color.FromArgb("#FFA500")
    };
}
