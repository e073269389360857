namespace TodoReminderApp.Models;

/// <summary>
/// A task kept in the local store, whose alarm is scheduled again at start-up.
/// </summary>
public class TaskItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = "Pending";
    public DateTime ReminderTime { get; set; }
    public TaskRepeatType RepeatType { get; set; }

    public enum TaskRepeatType
    {
        None,
        Daily,
        Weekly
    }
}
