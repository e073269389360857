// Stand-in for the app's backend (which can't be had): the signed-in user, their settings, and the
// Pro membership sync after a paid order.
namespace StubServer.Endpoints;

public sealed record SyncProMembershipBody(string? OrderId);

public static class UserEndpoints
{
    public static void MapUserEndpoints(this WebApplication app)
    {
        var users = app.MapGroup("/api/User").RequireUser();

        users.MapGet("info", (HttpContext context) => ApiResults.Ok(context.CurrentUser().ToClient()));

        users.MapGet("settings", (HttpContext context, ServerStore store) => ApiResults.Ok(store.SettingsOf(context.CurrentUser().Id)));

        users.MapPut("settings", (ServerUserSettings body, HttpContext context, ServerStore store) =>
            ServerStore.AiSettingsRefusal(body.AiAccessSettingsJson) is { } refusal
                ? ApiResults.Invalid("aiAccessSettingsJson", refusal)
                : ApiResults.Ok(store.SaveSettings(context.CurrentUser().Id, body), "Settings saved"));

        // The months and days the client sends are ignored: the order decides them.
        users.MapPost("sync-pro-membership", (SyncProMembershipBody body, HttpContext context, ServerStore store) =>
        {
            var user = context.CurrentUser();
            var refusal = store.ApplyPaidOrder(user, body.OrderId?.Trim() ?? "");
            return refusal is null ? ApiResults.Ok(user.ToClient(), "Membership updated") : ApiResults.Fail(400, refusal);
        });
    }
}
