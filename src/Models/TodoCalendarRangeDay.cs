namespace TodoReminderApp.Models;

/// <summary>
/// One day of the calendar-range query: the counts cover all of the day's todos, while Todos may
/// hold only the first few when a preview count was asked for.
/// </summary>
public class TodoCalendarRangeDay
{
    public DateTime Date { get; set; }
    public int TotalCount { get; set; }
    public int PendingCount { get; set; }
    public int CompletedCount { get; set; }
    public bool HasOverdue { get; set; }
    public Wrapper<Todo>? Todos { get; set; }
}
