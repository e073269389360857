/*
 * A startable, stoppable source that passes ReminderMessage values through ReminderTriggered.
 */
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

public interface IReminderService
{
    event EventHandler<ReminderMessage>? ReminderTriggered;
    Task StartAsync();
    Task StopAsync();
}
