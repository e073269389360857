/*
 * NotificationService implements it. Initialize seeds the ids that ShowNotification hands out.
 */
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

public interface INotificationService
{
    void Initialize();
    Task ShowReminderAsync(ReminderMessage reminder);
    void ShowNotification(string title, string message);
}
