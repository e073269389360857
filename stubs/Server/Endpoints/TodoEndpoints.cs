// Stand-in for the app's backend (which can't be had): the caller's todos.
namespace StubServer.Endpoints;

public static class TodoEndpoints
{
    public static void MapTodoEndpoints(this WebApplication app)
    {
        var todos = app.MapGroup("/api/Todo").RequireUser();

        // status: 0 / "Pending" or 1 / "Completed"; anything else (or none) lists all.
        todos.MapGet("", (HttpContext context, ServerStore store, int? page, int? pageSize, string? status, string? timeZoneId) =>
        {
            var zone = ServerStore.FindZone(timeZoneId);
            var list = store.GetTodos(context.CurrentUser().Id, ParseCompleted(status));
            return ApiResults.Ok(ApiResults.Paged(list.Select(t => store.TodoToClient(t, zone)).ToList(), page, pageSize));
        });
    }

    /// <summary>True for Completed, false for Pending, null for all.</summary>
    public static bool? ParseCompleted(string? status) => status?.Trim() switch
    {
        "0" => false,
        "1" => true,
        var s when string.Equals(s, "Pending", StringComparison.OrdinalIgnoreCase) => false,
        var s when string.Equals(s, "Completed", StringComparison.OrdinalIgnoreCase) => true,
        _ => null
    };
}
