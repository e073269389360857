namespace TodoReminderApp.Models;

/// <summary>
/// One cell of the native Timepage heat map: the date, its task count and the colours it is drawn
/// with.
/// </summary>
public class TimepageCalendarDay
{
    public DateTime Date { get; set; }
    public int DayNumber { get; set; }
    public bool IsInCurrentMonth { get; set; }
    public bool IsSelected { get; set; }
    public bool IsToday { get; set; }
    public int TaskCount { get; set; }
    public bool HasOverdue { get; set; }
    public string CountLabel { get; set; } = string.Empty;
    public Color SurfaceColor { get; set; } = Colors.Transparent;
    public Color BorderColor { get; set; } = Colors.Transparent;
    public Color DayTextColor { get; set; } = Colors.Black;
    public Color CountTextColor { get; set; } = Colors.Black;
}
