/*
 * DatabaseService implements this read of the locally stored tasks.
 */
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

public interface IDatabaseService
{
    Task<IEnumerable<TaskItem>> GetTasksAsync();
}
