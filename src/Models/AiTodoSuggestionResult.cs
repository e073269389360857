namespace TodoReminderApp.Models;

/// <summary>
/// What the AI provider made of the user's text. Success is false when the call or its answer
/// failed (Message says why); Matched is false when the answer held no todo.
/// </summary>
public class AiTodoSuggestionResult
{
    public bool Success { get; set; }
    public bool Matched { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>The provider's answer text as received.</summary>
    public string? RawResponse { get; set; }
    public IReadOnlyList<AiTodoSuggestionItem> Todos { get; set; } = Array.Empty<AiTodoSuggestionItem>();
}

/// <summary>
/// How the review page closed: the action, the item chosen for Add This, and the items as edited.
/// </summary>
public class AiTodoSuggestionReviewResult
{
    public AiTodoSuggestionReviewAction Action { get; set; }
    public string SelectedTodoId { get; set; } = string.Empty;
    public IReadOnlyList<AiTodoSuggestionItem> Todos { get; set; } = Array.Empty<AiTodoSuggestionItem>();
}

public enum AiTodoSuggestionReviewAction
{
    Cancel,
    AddAll,
    AddSingle
}
