using Plugin.LocalNotification;
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

/// <summary>
/// Shows reminders and plain messages as local notifications.
/// </summary>
public class NotificationService : INotificationService
{
    private int _nextNotificationId;

    public void Initialize()
    {
        // Keeping the low 16 bits gives a start from 0 to 65535. For example, a TickCount of
        // 0x12345678 gives 0x5678 (22136), so the first id is 22137.
        _nextNotificationId = Environment.TickCount & 0xFFFF;
    }

    public Task ShowReminderAsync(ReminderMessage reminder)
    {
        return LocalNotificationCenter.Current.Show(new NotificationRequest
        {
            NotificationId = reminder.TodoId,
            Title = reminder.Title,
            Description = reminder.Description ?? string.Empty,
            CategoryType = NotificationCategoryType.Alarm
        });
    }

    public void ShowNotification(string title, string message)
    {
        // The returned task is discarded, so the method stays synchronous. Interlocked gives
        // concurrent callers distinct ids.
        _ = LocalNotificationCenter.Current.Show(new NotificationRequest
        {
            NotificationId = Interlocked.Increment(ref _nextNotificationId),
            Title = title,
            Description = message
        });
    }
}
