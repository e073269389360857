namespace TodoReminderApp.Models;

/// <summary>
/// A due reminder, pushed by the hub (ReceiveReminder) or built from a polled todo.
/// </summary>
public class ReminderMessage
{
    public int TodoId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime RemindTime { get; set; }
    public string Priority { get; set; } = "Medium";
    public bool IsRepeated { get; set; }
}
