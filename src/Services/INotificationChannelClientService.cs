/*
 * Contract for handling one reminder message asynchronously per call.
 */
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

public interface INotificationChannelClientService
{
    Task HandleReminderAsync(ReminderMessage reminder);
}
