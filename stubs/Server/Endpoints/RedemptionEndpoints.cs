// Stand-in for the app's backend (which can't be had): the redemption centre and, for administrators,
// its redemption codes.
namespace StubServer.Endpoints;

public sealed record ExchangeProBody(int Days);
public sealed record RedeemCodeBody(string? Code);
public sealed record GenerateCodesBody(int Count, int Points, string? Tag, string? Description);
public sealed record CodeFilterBody(bool? IsUsed, string? Tag, string? Keyword);

public static class RedemptionEndpoints
{
    public static void MapRedemptionEndpoints(this WebApplication app)
    {
        var redemption = app.MapGroup("/api/Redemption").RequireUser();

        redemption.MapGet("center", (HttpContext context, ServerStore store) => ApiResults.Ok(store.RedemptionSummary(context.CurrentUser())));

        redemption.MapPost("exchange-pro", (ExchangeProBody body, HttpContext context, ServerStore store) =>
        {
            var user = context.CurrentUser();
            return store.ExchangePointsForPro(user, body.Days) is { } refusal
                ? ApiResults.Fail(400, refusal)
                : ApiResults.Ok(store.RedemptionSummary(user), "Pro extended");
        });

        redemption.MapPost("redeem-code", (RedeemCodeBody body, HttpContext context, ServerStore store) =>
        {
            var user = context.CurrentUser();
            return store.RedeemCode(user, body.Code ?? "") is { } refusal
                ? ApiResults.Fail(refusal.Status, refusal.Message)
                : ApiResults.Ok(store.RedemptionSummary(user), "Code redeemed");
        });

        var codes = redemption.MapGroup("admin/codes").AddEndpointFilter(async (context, next) =>
            context.HttpContext.CurrentUser().IsAdmin ? await next(context) : ApiResults.Fail(403, "Only administrators can manage redemption codes."));

        codes.MapPost("generate", (GenerateCodesBody body, ServerStore store) =>
            body.Count is < 1 or > 100 ? ApiResults.Invalid("Count", "Generate between 1 and 100 codes at a time.")
            : body.Points < 1 ? ApiResults.Invalid("Points", "A code must be worth at least one point.")
            : ApiResults.Ok(new { codes = store.GenerateRedemptionCodes(body.Count, body.Points, body.Tag, body.Description) }, "Codes generated"));

        codes.MapGet("tags", (ServerStore store) => ApiResults.Ok(store.RedemptionCodeTags()));

        codes.MapGet("", (ServerStore store, int? pageIndex, int? pageSize, bool? isUsed, string? tag, string? keyword) =>
            ApiResults.Ok(ApiResults.Paged(store.FindRedemptionCodes(isUsed, tag, keyword).Select(c => c.ToClient()).ToList(), pageIndex, pageSize)));

        codes.MapDelete("{id:long}", (long id, ServerStore store) =>
            store.DeleteRedemptionCodes([id]) == 0 ? ApiResults.Fail(404, "The redemption code does not exist.") : ApiResults.Ok(true, "Code deleted"));

        // Paging in the body is ignored: every code matching the filters goes.
        codes.MapPost("batch-delete", (CodeFilterBody body, ServerStore store) =>
            ApiResults.Ok(new { deleted = store.DeleteRedemptionCodes(store.FindRedemptionCodes(body.IsUsed, body.Tag, body.Keyword).Select(c => c.Id)) }, "Codes deleted"));
    }
}
