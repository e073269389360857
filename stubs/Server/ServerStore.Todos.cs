// Stand-in for the app's backend (which can't be had): the users' todos, with times kept in UTC and
// given to the client in the time zone it names.
namespace StubServer;

public enum RepeatMode { Daily, Weekly, Monthly, CustomInterval }

public sealed class ServerTodo
{
    public int Id { get; init; }
    public int UserId { get; init; }
    public int? GroupId { get; set; }
    /// <summary>The zone the todo was last saved in; its times go out in it when a request names none.</summary>
    public string? TimeZoneId { get; set; }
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

/// <summary>The body of POST Todo and PUT Todo/{id}: RemindTime is wall-clock time in TimeZoneId unless it carries an offset.</summary>
public sealed class TodoRequest
{
    public string? Title { get; set; }
    public string? Description { get; set; }
    public DateTime RemindTime { get; set; }
    public string? TimeZoneId { get; set; }
    public int Priority { get; set; } = 2;
    public int? GroupId { get; set; }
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
}

public partial class ServerStore
{
    /// <summary>How many pending todos a user without Pro may keep.</summary>
    public const int FreePendingTodoLimit = 10;

    private readonly List<ServerTodo> _todos = [];
    private int _lastTodoId;

    public ServerTodo AddTodo(int userId, string title, DateTime remindTimeUtc, string? description = null, int priority = 2, bool isRepeated = false, int? groupId = null)
    {
        lock (_gate)
        {
            var todo = new ServerTodo
            {
                Id = ++_lastTodoId, UserId = userId, GroupId = groupId, Title = title, Description = description,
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

    /// <summary>
    /// The todos the user sees in a scope: "Personal" = the user's own without a group, "Team" = those shared
    /// with the user's groups (GroupId), anything else = all the user's own plus the team ones; optionally one group only.
    /// </summary>
    public List<ServerTodo> QueryTodos(int userId, string? scope, int? groupId = null)
    {
        var groupIds = GroupsOf(userId).Select(g => g.Id).ToHashSet();
        lock (_gate)
        {
            return _todos.Where(t =>
                {
                    var team = t.GroupId is int g && groupIds.Contains(g);
                    var inScope = scope?.ToLowerInvariant() switch
                    {
                        "personal" => t.UserId == userId && t.GroupId is null,
                        "team" => team,
                        _ => t.UserId == userId || team
                    };
                    return inScope && (groupId is not > 0 || t.GroupId == groupId);
                })
                .OrderByDescending(t => t.RemindTimeUtc).ToList();
        }
    }

    /// <summary>A todo the user owns or that is shared with one of the user's groups.</summary>
    public ServerTodo? FindVisibleTodo(int userId, int todoId) => QueryTodos(userId, null).FirstOrDefault(t => t.Id == todoId);

    public int PendingTodoCount(int userId)
    {
        lock (_gate) return _todos.Count(t => t.UserId == userId && !t.IsCompleted);
    }

    /// <summary>A new todo; null when a user without Pro already keeps <see cref="FreePendingTodoLimit"/> pending todos.</summary>
    public ServerTodo? CreateTodo(int userId, TodoRequest request)
    {
        lock (_gate)
        {
            if (FindUser(userId)?.IsPro != true && PendingTodoCount(userId) >= FreePendingTodoLimit)
            {
                return null;
            }

            var todo = new ServerTodo { Id = ++_lastTodoId, UserId = userId, CreateTimeUtc = DateTime.UtcNow };
            UpdateTodo(todo, request);
            _todos.Add(todo);
            return todo;
        }
    }

    public void UpdateTodo(ServerTodo t, TodoRequest r)
    {
        lock (_gate)
        {
            t.Title = r.Title!.Trim();
            t.Description = r.Description;
            t.RemindTimeUtc = ToUtc(r.RemindTime, FindZone(r.TimeZoneId));
            t.TimeZoneId = r.TimeZoneId;
            t.Priority = Math.Clamp(r.Priority, 1, 3);
            t.GroupId = r.GroupId > 0 ? r.GroupId : null;
            (t.IsRepeated, t.RepeatMode, t.RepeatInterval, t.RepeatWeekDays, t.RepeatMonthDay) = (r.IsRepeated, r.RepeatMode, r.RepeatInterval, r.RepeatWeekDays, r.RepeatMonthDay);
            (t.IsRandomReminder, t.RandomMinMinutes, t.RandomMaxMinutes) = (r.IsRandomReminder, r.RandomMinMinutes, r.RandomMaxMinutes);
            (t.IsWeatherReminder, t.WeatherLocation, t.WeatherRainEnabled, t.WeatherRainCheckInterval) = (r.IsWeatherReminder, r.WeatherLocation, r.WeatherRainEnabled, r.WeatherRainCheckInterval);
        }
    }

    public void CompleteTodo(ServerTodo todo)
    {
        lock (_gate) todo.IsCompleted = true;
    }

    public void DeleteTodo(ServerTodo todo)
    {
        lock (_gate) _todos.Remove(todo);
    }

    /// <summary>The todo as the client reads it, times in <paramref name="zone"/> (UTC when null).</summary>
    public object TodoToClient(ServerTodo t, TimeZoneInfo? zone) => new
    {
        id = t.Id, title = t.Title, description = t.Description,
        remindTime = ToClientTime(t.RemindTimeUtc, zone), createTime = ToClientTime(t.CreateTimeUtc, zone),
        status = t.Status, priority = PriorityName(t.Priority), userName = FindUser(t.UserId)?.UserName, groupId = t.GroupId,
        groupName = t.GroupId is int g ? FindGroup(g)?.GroupName : null,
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

    /// <summary>A client time in UTC: one with an offset or "Z" as it says, else wall-clock time in the zone (UTC when null).</summary>
    public static DateTime ToUtc(DateTime time, TimeZoneInfo? zone) => time.Kind switch
    {
        DateTimeKind.Utc => time,
        DateTimeKind.Local => time.ToUniversalTime(),
        _ => zone is null ? DateTime.SpecifyKind(time, DateTimeKind.Utc) : TimeZoneInfo.ConvertTimeToUtc(time, zone)
    };

    /// <summary>Wall-clock time in the zone (no offset written), or UTC ("Z") without a zone.</summary>
    public static DateTime ToClientTime(DateTime utc, TimeZoneInfo? zone) => zone is null
        ? DateTime.SpecifyKind(utc, DateTimeKind.Utc)
        : DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(utc, zone), DateTimeKind.Unspecified);
}
