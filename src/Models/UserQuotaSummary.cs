namespace TodoReminderApp.Models;

/// <summary>
/// The user's todo quota as the server reports it: a free account may keep PendingTodoLimit
/// pending todos; a Pro account has no limit.
/// </summary>
public class UserQuotaSummary
{
    public bool IsPro { get; set; }
    public int PendingTodoCount { get; set; }
    /// <summary>
    /// The free limit, kept until the server has answered.
    /// </summary>
    public int PendingTodoLimit { get; set; } = 10;

    /// <summary>
    /// A summary with no pending todos counted, for when the server cannot be asked.
    /// </summary>
    public static UserQuotaSummary CreateDefault(bool isPro) => new() { IsPro = isPro };
}
