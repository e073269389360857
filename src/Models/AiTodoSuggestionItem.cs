namespace TodoReminderApp.Models;

/// <summary>
/// One suggested todo, as an AI provider proposes it or as the todo form describes its repeat
/// settings; AiTodoSuggestionHelper tidies it and turns it into a TodoCreateRequest.
/// </summary>
public class AiTodoSuggestionItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime RemindTime { get; set; }
    public bool IsRepeated { get; set; }
    public RepeatMode RepeatMode { get; set; }
    public int RepeatInterval { get; set; }
    public int RepeatWeekDays { get; set; }
    public int RepeatMonthDay { get; set; }
}
