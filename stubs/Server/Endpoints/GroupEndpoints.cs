// Stand-in for the app's backend (which can't be had): groups.
namespace StubServer.Endpoints;

public static class GroupEndpoints
{
    public static void MapGroupEndpoints(this WebApplication app)
    {
        var groups = app.MapGroup("/api/Group").RequireUser();

        groups.MapGet("my-groups", (HttpContext context, ServerStore store) =>
        {
            var userId = context.CurrentUser().Id;
            return ApiResults.Ok(ApiResults.List(store.GroupsOf(userId).Select(g => store.GroupToClient(g, userId))));
        });
    }
}
