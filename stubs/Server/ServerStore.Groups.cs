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

    /// <summary>The group when the user belongs to it; null for an unknown group or a stranger.</summary>
    public ServerGroup? GroupOfMember(int groupId, int userId)
    {
        lock (_gate)
        {
            return _groups.FirstOrDefault(g => g.Id == groupId && g.MemberIds.Contains(userId));
        }
    }

    /// <summary>Adds the user to the group (again is harmless); null when there is no such group.</summary>
    public ServerGroup? JoinGroup(int groupId, int userId)
    {
        lock (_gate)
        {
            var group = _groups.FirstOrDefault(g => g.Id == groupId);
            group?.MemberIds.Add(userId);
            return group;
        }
    }

    /// <summary>Takes the user out of the group; false when they were not in it.</summary>
    public bool RemoveMember(ServerGroup group, int userId)
    {
        lock (_gate)
        {
            return group.MemberIds.Remove(userId);
        }
    }

    public void UpdateGroup(ServerGroup group, string groupName, string? description)
    {
        lock (_gate)
        {
            group.GroupName = groupName;
            group.Description = description;
        }
    }

    public void DeleteGroup(ServerGroup group)
    {
        lock (_gate)
        {
            _groups.Remove(group);
        }
    }

    /// <summary>The members as the client lists them, the creator first.</summary>
    public List<object> MembersToClient(ServerGroup group)
    {
        lock (_gate)
        {
            return group.MemberIds.OrderBy(id => id != group.CreatorId).ThenBy(id => id)
                .Select(id => (object)new { userId = id, userName = FindUser(id)?.UserName, isCreator = id == group.CreatorId })
                .ToList();
        }
    }

    public object GroupToClient(ServerGroup g, int userId) => new
    {
        id = g.Id, groupName = g.GroupName, description = g.Description,
        createTime = DateTime.SpecifyKind(g.CreateTimeUtc, DateTimeKind.Utc), isCreator = g.CreatorId == userId
    };
}
