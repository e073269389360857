// Stand-in for the EXTERNAL PAYMENT SERVICE (billing can't be had here), under /pay/: creates orders
// with a pay URL (the QR content) and reports their state, which stays "pending" unless a test marks
// the order paid in-process. A merchant key (X-Api-Key, the app's ExternalPayApiKey setting) is
// required; any non-empty key is taken as the merchant's.
namespace StubServer.Endpoints;

public sealed record CreatePaymentOrderBody(string? ExternalUserId, string? PlanId, decimal Amount, string? Channel);

public static class PaymentEndpoints
{
    public static void MapPaymentEndpoints(this WebApplication app)
    {
        var orders = app.MapGroup("/pay/orders").AddEndpointFilter(async (context, next) =>
            string.IsNullOrWhiteSpace(context.HttpContext.Request.Headers["X-Api-Key"])
                ? Results.Json(new { error = "The merchant key (X-Api-Key) is missing." }, statusCode: 401)
                : await next(context));

        orders.MapPost("", (CreatePaymentOrderBody body, HttpContext context, ServerStore store) =>
        {
            if (string.IsNullOrWhiteSpace(body.ExternalUserId) || string.IsNullOrWhiteSpace(body.PlanId) || body.Amount <= 0)
            {
                return Results.Json(new { error = "externalUserId, planId and a positive amount are required." }, statusCode: 400);
            }

            var order = store.CreatePaymentOrder(body.ExternalUserId, body.PlanId, body.Amount, body.Channel ?? "");
            var payUrl = $"{context.Request.Scheme}://{context.Request.Host}/pay/checkout/{order.OrderId}";
            return Results.Json(new { orderId = order.OrderId, payUrl, amount = order.Amount, status = order.Status });
        });

        orders.MapGet("{orderId}", (string orderId, ServerStore store) => store.FindPaymentOrder(orderId) is { } order
            ? Results.Json(new { orderId = order.OrderId, status = order.Status, planId = order.PlanId, amount = order.Amount })
            : Results.Json(new { error = "No such order." }, statusCode: 404));

        app.MapGet("/pay/checkout/{orderId}", (string orderId) =>
            Results.Text($"Payment stand-in: billing can't be had here, so order {orderId} stays unpaid."));
    }
}
