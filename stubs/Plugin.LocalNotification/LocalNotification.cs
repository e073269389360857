// Stand-in for the NuGet package Plugin.LocalNotification (not served here): only the members the app
// uses. A shown or scheduled notification is written to the console and kept in ShownNotifications.
namespace Plugin.LocalNotification;

/// <summary>Kind of notification; Alarm is what the app schedules reminders with.</summary>
public enum NotificationCategoryType
{
    None,
    Status,
    Alarm,
}

/// <summary>When a notification fires and how often it repeats.</summary>
public class NotificationRequestSchedule
{
    public DateTime? NotifyTime { get; set; }
    public TimeSpan? NotifyRepeatInterval { get; set; }
}

/// <summary>A notification to show now (no Schedule) or later.</summary>
public class NotificationRequest
{
    public int NotificationId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public NotificationRequestSchedule? Schedule { get; set; }
    public NotificationCategoryType CategoryType { get; set; } = NotificationCategoryType.None;
}

/// <summary>Entry point of the package: <c>LocalNotificationCenter.Current</c>.</summary>
public static class LocalNotificationCenter
{
    public static INotificationService Current { get; } = new NotificationService();
}

/// <summary>Shows or schedules notifications.</summary>
public interface INotificationService
{
    Task<bool> Show(NotificationRequest request);

    /// <summary>Every request shown or scheduled so far, oldest first (a copy).</summary>
    IReadOnlyList<NotificationRequest> ShownNotifications { get; }
}

internal sealed class NotificationService : INotificationService
{
    private readonly List<NotificationRequest> _shown = new();

    public IReadOnlyList<NotificationRequest> ShownNotifications
    {
        get { lock (_shown) return _shown.ToArray(); }
    }

    public Task<bool> Show(NotificationRequest request)
    {
        lock (_shown) _shown.Add(request);
        var when = request.Schedule?.NotifyTime is DateTime t
            ? $" at {t:O}" + (request.Schedule.NotifyRepeatInterval is TimeSpan r ? $" every {r}" : "")
            : " now";
        Console.WriteLine($"[LocalNotification] #{request.NotificationId} {request.CategoryType}{when}: {request.Title} - {request.Description}");
        return Task.FromResult(true);
    }
}
