// Stand-in for the app's backend (which can't be had): the users' todos, with times kept in UTC and
// given to the client in the time zone it names.
namespace StubServer;

public enum RepeatMode { Daily, Weekly, Monthly, CustomInterval }

public sealed class ServerTodo
{
    public int Id { get; init; }
    public int UserId { get; init; }
    public int? GroupId { get; set; }
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public DateTime RemindTimeUtc { get; set; }
    public DateTime CreateTimeUtc { get; init; }
    /// <summary>1 Low, 2 Medium, 3 High.</summary>
    public int Priority { get; set; } = 2;
    public bool IsCompleted { get; set; }
    public string Status => IsCompleted ? "Completed" : "Pending";
    public bool IsRepeated { get; set; }
    public RepeatMode RepeatMode { get; set; } = RepeatMode.CustomInterval;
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
    /// <summary>The remind time a live reminder was last sent for (a changed time is sent again).</summary>
    public DateTime? ReminderSentForUtc { get; set; }
    public DateTime? ReminderReadAtUtc { get; set; }
}

public partial class ServerStore
{
    private readonly List<ServerTodo> _todos = [];

    public ServerTodo AddTodo(int userId, string title, DateTime remindTimeUtc, string? description = null, int priority = 2, bool isRepeated = false, int? groupId = null)
    {
        lock (_gate)
        {
            var todo = new ServerTodo
            {
                Id = _todos.Count + 1, UserId = userId, GroupId = groupId, Title = title, Description = description,
                RemindTimeUtc = DateTime.SpecifyKind(remindTimeUtc, DateTimeKind.Utc), CreateTimeUtc = DateTime.UtcNow,
                Priority = priority, IsRepeated = isRepeated
            };
            _todos.Add(todo);
            return todo;
        }
    }

    /// <summary>The user's todos, newest remind time first; <paramref name="completed"/> null means all.</summary>
    public List<ServerTodo> GetTodos(int userId, bool? completed)
    {
        lock (_gate)
        {
            return _todos.Where(t => t.UserId == userId && (completed is null || t.IsCompleted == completed))
                .OrderByDescending(t => t.RemindTimeUtc).ToList();
        }
    }

    /// <summary>The todo as the client reads it, times in <paramref name="zone"/> (UTC when null).</summary>
    public object TodoToClient(ServerTodo t, TimeZoneInfo? zone) => new
    {
        id = t.Id, title = t.Title, description = t.Description,
        remindTime = ToClientTime(t.RemindTimeUtc, zone), createTime = ToClientTime(t.CreateTimeUtc, zone),
        status = t.Status, priority = PriorityName(t.Priority), userName = FindUser(t.UserId)?.UserName, groupId = t.GroupId,
        isRepeated = t.IsRepeated, repeatMode = t.RepeatMode, repeatInterval = t.RepeatInterval,
        repeatWeekDays = t.RepeatWeekDays, repeatMonthDay = t.RepeatMonthDay,
        isRandomReminder = t.IsRandomReminder, randomMinMinutes = t.RandomMinMinutes, randomMaxMinutes = t.RandomMaxMinutes,
        isWeatherReminder = t.IsWeatherReminder, weatherLocation = t.WeatherLocation,
        weatherRainEnabled = t.WeatherRainEnabled, weatherRainCheckInterval = t.WeatherRainCheckInterval
    };

    /// <summary>The name the client reads for a priority number: 1 Low, 2 Medium, 3 High.</summary>
    public static string PriorityName(int priority) => priority switch { 3 => "High", 1 => "Low", _ => "Medium" };

    /// <summary>The zone for a client's timeZoneId (IANA or Windows id); null when blank or unknown.</summary>
    public static TimeZoneInfo? FindZone(string? timeZoneId)
    {
        try
        {
            return string.IsNullOrWhiteSpace(timeZoneId) ? null : TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return null;
        }
    }

    /// <summary>Wall-clock time in the zone (no offset written), or UTC ("Z") without a zone.</summary>
    public static DateTime ToClientTime(DateTime utc, TimeZoneInfo? zone) => zone is null
        ? DateTime.SpecifyKind(utc, DateTimeKind.Utc)
        : DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(utc, zone), DateTimeKind.Unspecified);
}
