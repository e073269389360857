namespace TodoReminderApp.Models;

/// <summary>
/// The body of POST Todo and PUT Todo/{id}. RemindTime is wall-clock time in TimeZoneId; Priority
/// is 1 Low, 2 Medium, 3 High; RepeatMode goes out as its name.
/// </summary>
public class TodoCreateRequest
{
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime RemindTime { get; set; }
    public string TimeZoneId { get; set; } = string.Empty;
    public int Priority { get; set; } = Helpers.Constants.Priorities.Medium;
    public int? GroupId { get; set; }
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
}
