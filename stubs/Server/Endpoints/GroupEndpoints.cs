// Stand-in for the app's backend (which can't be had): groups. Only the creator edits, deletes and
// removes members; the creator can't leave; members alone see a group's members.
namespace StubServer.Endpoints;

public static class GroupEndpoints
{
    public sealed record GroupRequest(string? GroupName, string? Description);

    public static void MapGroupEndpoints(this WebApplication app)
    {
        var groups = app.MapGroup("/api/Group").RequireUser();

        groups.MapGet("my-groups", (HttpContext context, ServerStore store) =>
        {
            var userId = context.CurrentUser().Id;
            return ApiResults.Ok(ApiResults.List(store.GroupsOf(userId).Select(g => store.GroupToClient(g, userId))));
        });

        groups.MapPost("", (HttpContext context, ServerStore store, GroupRequest body) =>
        {
            if (string.IsNullOrWhiteSpace(body.GroupName)) return ApiResults.Invalid("GroupName", "A group name is required.");
            var userId = context.CurrentUser().Id;
            return ApiResults.Ok(store.GroupToClient(store.CreateGroup(userId, body.GroupName.Trim(), body.Description), userId));
        });

        groups.MapPost("{id:int}/join", (HttpContext context, ServerStore store, int id) =>
        {
            var userId = context.CurrentUser().Id;
            var group = store.JoinGroup(id, userId);
            return group is null ? ApiResults.Fail(404, "No group has this ID.") : ApiResults.Ok(store.GroupToClient(group, userId));
        });

        groups.MapGet("{id:int}/members", (HttpContext context, ServerStore store, int id) =>
            WithGroup(context, store, id, false, g => ApiResults.Ok(ApiResults.List(store.MembersToClient(g)))));

        groups.MapPut("{id:int}", (HttpContext context, ServerStore store, int id, GroupRequest body) =>
            WithGroup(context, store, id, true, g =>
            {
                if (string.IsNullOrWhiteSpace(body.GroupName)) return ApiResults.Invalid("GroupName", "A group name is required.");
                store.UpdateGroup(g, body.GroupName.Trim(), body.Description);
                return ApiResults.Ok(store.GroupToClient(g, g.CreatorId));
            }));

        groups.MapDelete("{id:int}", (HttpContext context, ServerStore store, int id) =>
            WithGroup(context, store, id, true, g =>
            {
                store.DeleteGroup(g);
                return ApiResults.Ok(null);
            }));

        groups.MapPost("{id:int}/leave", (HttpContext context, ServerStore store, int id) =>
            WithGroup(context, store, id, false, g =>
            {
                if (g.CreatorId == context.CurrentUser().Id) return ApiResults.Fail(400, "The creator can't leave the group; delete it instead.");
                store.RemoveMember(g, context.CurrentUser().Id);
                return ApiResults.Ok(null);
            }));

        groups.MapDelete("{id:int}/members/{userId:int}", (HttpContext context, ServerStore store, int id, int userId) =>
            WithGroup(context, store, id, true, g =>
                userId == g.CreatorId ? ApiResults.Fail(400, "The creator can't be removed.")
                : store.RemoveMember(g, userId) ? ApiResults.Ok(null)
                : ApiResults.Fail(404, "This user is not a member of the group.")));
    }

    /// <summary>Runs <paramref name="action"/> on a group the caller belongs to (and created, when asked).</summary>
    private static IResult WithGroup(HttpContext context, ServerStore store, int id, bool creatorOnly, Func<ServerGroup, IResult> action)
    {
        var userId = context.CurrentUser().Id;
        var group = store.GroupOfMember(id, userId);
        if (group is null) return ApiResults.Fail(404, "Group not found.");
        if (creatorOnly && group.CreatorId != userId) return ApiResults.Fail(403, "Only the group's creator may do this.");
        return action(group);
    }
}
