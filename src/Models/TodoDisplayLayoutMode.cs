namespace TodoReminderApp.Models;

/// <summary>
/// How the todo page shows todos: the paged classic list or the Timepage calendar.
/// </summary>
public enum TodoDisplayLayoutMode
{
    Classic,
    Timepage
}
