namespace TodoReminderApp.Models;

/// <summary>
/// A member of a group as the server lists it; the creator comes first.
/// </summary>
public class GroupMember
{
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public bool IsCreator { get; set; }
}
