namespace TodoReminderApp.Models;

/// <summary>
/// Which todos a list shows: the user's own (Personal), those shared with the user's groups
/// (Team), or both (All). The name is the scope code sent to the server.
/// </summary>
public enum TodoCollectionScope
{
    All,
    Personal,
    Team
}
