// Stand-in for the app's backend (which can't be had): groups and their members. A todo saved with a
// GroupId is shared with the group's members.
namespace StubServer;

public sealed class ServerGroup
{
    public int Id { get; init; }
    public int CreatorId { get; init; }
    public string GroupName { get; set; } = "";
    public string? Description { get; set; }
    public DateTime CreateTimeUtc { get; init; }
    public HashSet<int> MemberIds { get; } = [];
}

public partial class ServerStore
{
    private readonly List<ServerGroup> _groups = [];

    /// <summary>A new group; its creator is its first member.</summary>
    public ServerGroup CreateGroup(int creatorId, string groupName, string? description)
    {
        lock (_gate)
        {
            var group = new ServerGroup
            {
                Id = _groups.Count == 0 ? 1 : _groups.Max(g => g.Id) + 1, CreatorId = creatorId,
                GroupName = groupName, Description = description, CreateTimeUtc = DateTime.UtcNow
            };
            group.MemberIds.Add(creatorId);
            _groups.Add(group);
            return group;
        }
    }

    /// <summary>The groups the user belongs to, oldest first.</summary>
    public List<ServerGroup> GroupsOf(int userId)
    {
        lock (_gate)
        {
            return _groups.Where(g => g.MemberIds.Contains(userId)).OrderBy(g => g.Id).ToList();
        }
    }

    public ServerGroup? FindGroup(int groupId)
    {
        lock (_gate)
        {
            return _groups.FirstOrDefault(g => g.Id == groupId);
        }
    }

    public object GroupToClient(ServerGroup g, int userId) => new
    {
        id = g.Id, groupName = g.GroupName, description = g.Description,
        createTime = DateTime.SpecifyKind(g.CreateTimeUtc, DateTimeKind.Utc), isCreator = g.CreatorId == userId
    };
}
