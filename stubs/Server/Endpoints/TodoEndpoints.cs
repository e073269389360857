// Stand-in for the app's backend (which can't be had): the caller's todos and those shared with the
// caller's groups, the calendar-range query and the caller's todo quota.
namespace StubServer.Endpoints;

public static class TodoEndpoints
{
    public static void MapTodoEndpoints(this WebApplication app)
    {
        var todos = app.MapGroup("/api/Todo").RequireUser();

        // status: 0 / "Pending" or 1 / "Completed"; anything else (or none) lists all. The pending and
        // completed counts cover every filter but the status one.
        todos.MapGet("", (HttpContext context, ServerStore store, int? page, int? pageSize, string? status, string? priority,
            string? scope, int? groupId, string? search, string? timeZoneId) =>
        {
            var zone = ServerStore.FindZone(timeZoneId);
            var wantedPriority = ParsePriority(priority);
            var text = search?.Trim() ?? "";
            var list = store.QueryTodos(context.CurrentUser().Id, scope, groupId)
                .Where(t => (wantedPriority is null || t.Priority == wantedPriority)
                            && (t.Title.Contains(text, StringComparison.OrdinalIgnoreCase) || t.Description?.Contains(text, StringComparison.OrdinalIgnoreCase) == true))
                .ToList();
            var completed = ParseCompleted(status);
            var paged = ApiResults.Paged(list.Where(t => completed is null || t.IsCompleted == completed).Select(t => store.TodoToClient(t, zone)).ToList(), page, pageSize);
            return ApiResults.Ok(new
            {
                paged.Items, paged.TotalCount, paged.Page, paged.PageSize, paged.TotalPages,
                pendingCount = list.Count(t => !t.IsCompleted), completedCount = list.Count(t => t.IsCompleted)
            });
        });

        // Every day from start to end (in the client's zone) with its counts and todos, the first
        // previewCount of them by remind time when given.
        todos.MapGet("calendar-range", (HttpContext context, ServerStore store, DateTime start, DateTime end, string? scope, int? groupId,
            int? previewCount, string? timeZoneId) =>
        {
            var zone = ServerStore.FindZone(timeZoneId);
            var byDay = store.QueryTodos(context.CurrentUser().Id, scope, groupId)
                .GroupBy(t => ServerStore.ToClientTime(t.RemindTimeUtc, zone).Date)
                .ToDictionary(g => g.Key, g => g.OrderBy(t => t.RemindTimeUtc).ToList());
            var days = Enumerable.Range(0, Math.Max(0, (end.Date - start.Date).Days + 1)).Select(offset =>
            {
                var date = start.Date.AddDays(offset);
                var list = byDay.GetValueOrDefault(date) ?? [];
                return new
                {
                    date, totalCount = list.Count, pendingCount = list.Count(t => !t.IsCompleted), completedCount = list.Count(t => t.IsCompleted),
                    hasOverdue = list.Any(t => !t.IsCompleted && t.RemindTimeUtc < DateTime.UtcNow),
                    todos = ApiResults.List(list.Take(previewCount ?? int.MaxValue).Select(t => store.TodoToClient(t, zone)))
                };
            });
            return ApiResults.Ok(ApiResults.List(days));
        });

        todos.MapGet("{id:int}", (HttpContext context, ServerStore store, int id, string? timeZoneId) =>
            store.FindVisibleTodo(context.CurrentUser().Id, id) is { } todo
                ? ApiResults.Ok(store.TodoToClient(todo, ServerStore.FindZone(timeZoneId ?? todo.TimeZoneId)))
                : ApiResults.Fail(404, "Todo not found"));

        // A user without Pro who keeps the free number of pending todos is refused with a message
        // the app turns into its upgrade prompt.
        todos.MapPost("", (HttpContext context, ServerStore store, TodoRequest request) =>
        {
            var user = context.CurrentUser();
            if (Validate(store, user.Id, request) is { } invalid)
            {
                return invalid;
            }

            return store.CreateTodo(user.Id, request) is { } todo
                ? ApiResults.Ok(new { id = todo.Id })
                : ApiResults.Fail(403, $"Following free todo limit: free accounts can keep up to {ServerStore.FreePendingTodoLimit} pending todos. Upgrade to Pro to add more.");
        });

        todos.MapPut("{id:int}", (HttpContext context, ServerStore store, int id, TodoRequest request) =>
        {
            var user = context.CurrentUser();
            if (store.FindVisibleTodo(user.Id, id) is not { } todo)
            {
                return ApiResults.Fail(404, "Todo not found");
            }

            if (Validate(store, user.Id, request) is { } invalid)
            {
                return invalid;
            }

            store.UpdateTodo(todo, request);
            return ApiResults.Ok(new { id });
        });

        todos.MapPatch("{id:int}/complete", (HttpContext context, ServerStore store, int id) =>
        {
            if (store.FindVisibleTodo(context.CurrentUser().Id, id) is not { } todo)
            {
                return ApiResults.Fail(404, "Todo not found");
            }

            store.CompleteTodo(todo);
            return ApiResults.Ok(new { id });
        });

        todos.MapDelete("{id:int}", (HttpContext context, ServerStore store, int id) =>
        {
            if (store.FindVisibleTodo(context.CurrentUser().Id, id) is not { } todo)
            {
                return ApiResults.Fail(404, "Todo not found");
            }

            store.DeleteTodo(todo);
            return ApiResults.Ok(new { id });
        });

        app.MapGet("/api/User/quota-summary", (HttpContext context, ServerStore store) =>
        {
            var user = context.CurrentUser();
            return ApiResults.Ok(new { isPro = user.IsPro, pendingTodoCount = store.PendingTodoCount(user.Id), pendingTodoLimit = ServerStore.FreePendingTodoLimit });
        }).RequireUser();
    }

    /// <summary>A title is required, and a group must be one of the user's.</summary>
    private static IResult? Validate(ServerStore store, int userId, TodoRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Title))
        {
            return ApiResults.Invalid("Title", "Title is required");
        }

        return request.GroupId > 0 && store.GroupsOf(userId).All(g => g.Id != request.GroupId)
            ? ApiResults.Invalid("GroupId", "You are not a member of this group")
            : null;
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

    /// <summary>1 Low, 2 Medium, 3 High from the name or the number; null for all.</summary>
    public static int? ParsePriority(string? priority) => priority?.Trim().ToLowerInvariant() switch
    {
        "1" or "low" => 1,
        "2" or "medium" => 2,
        "3" or "high" => 3,
        _ => null
    };
}
