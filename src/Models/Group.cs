/*
 * Plain data for one group: id, name, optional description, creation time and creator flag.
 */
namespace TodoReminderApp.Models;

public class Group
{
    public int Id { get; set; }
    public string GroupName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime CreateTime { get; set; }
    public bool IsCreator { get; set; }
}
