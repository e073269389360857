/*
 * A no-op client notification service: every reminder is accepted and completes immediately.
 */
namespace TodoReminderApp.Services;

public class NotificationChannelClientService : INotificationChannelClientService
{
    public Task HandleReminderAsync(TodoReminderApp.Models.ReminderMessage reminder)
        => Task.CompletedTask;
}
