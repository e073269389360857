// Stand-in for the app's backend (which can't be had): the signed-in user, their settings (with the
// notification channels, Pro-only ones refused to free users), and the Pro membership sync after a paid order.
namespace StubServer.Endpoints;

public sealed record SyncProMembershipBody(string? OrderId);

public static class UserEndpoints
{
    public static void MapUserEndpoints(this WebApplication app)
    {
        var users = app.MapGroup("/api/User").RequireUser();

        users.MapGet("info", (HttpContext context) => ApiResults.Ok(context.CurrentUser().ToClient()));

        users.MapGet("settings", (HttpContext context, ServerStore store) => ApiResults.Ok(store.SettingsOf(context.CurrentUser().Id)));

        // An enabled channel that the community's channel policy keeps for Pro members is refused
        // to a user who is neither Pro nor admin, naming the channel types after the marker the app reads.
        users.MapPut("settings", (ServerUserSettings body, HttpContext context, ServerStore store) =>
        {
            if (ServerStore.AiSettingsRefusal(body.AiAccessSettingsJson) is { } refusal)
            {
                return ApiResults.Invalid("aiAccessSettingsJson", refusal);
            }

            var user = context.CurrentUser();
            var restricted = user.IsPro || user.IsAdmin ? [] : (body.NotificationChannels ?? [])
                .Where(c => c.Enabled && store.IsChannelProOnly(c.Type ?? "")).Select(c => c.Type).Distinct().ToList();
            return restricted.Count > 0
                ? ApiResults.Fail(403, $"Following notification channels require Pro: {string.Join(", ", restricted)}")
                : ApiResults.Ok(store.SaveSettings(user.Id, body), "Settings saved");
        });

        // The months and days the client sends are ignored: the order decides them.
        users.MapPost("sync-pro-membership", (SyncProMembershipBody body, HttpContext context, ServerStore store) =>
        {
            var user = context.CurrentUser();
            var refusal = store.ApplyPaidOrder(user, body.OrderId?.Trim() ?? "");
            return refusal is null ? ApiResults.Ok(user.ToClient(), "Membership updated") : ApiResults.Fail(400, refusal);
        });
    }
}
