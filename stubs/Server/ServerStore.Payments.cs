// Stand-in for the EXTERNAL PAYMENT SERVICE (billing can't be had here): it keeps the orders the app
// creates and never sees a payment, so every order stays unpaid. Only a test's own in-process call
// (MarkOrderPaid) marks one paid. Its routes are in Endpoints/PaymentEndpoints.cs.
namespace StubServer;

public sealed class PaymentOrder
{
    public required string OrderId { get; init; }
    public required string ExternalUserId { get; init; }
    public required string PlanId { get; init; }
    public decimal Amount { get; init; }
    public string Channel { get; init; } = "";
    public string Status { get; set; } = "pending";
}

public partial class ServerStore
{
    private readonly Dictionary<string, PaymentOrder> _paymentOrders = [];

    public PaymentOrder CreatePaymentOrder(string externalUserId, string planId, decimal amount, string channel)
    {
        var order = new PaymentOrder { OrderId = "PO" + Guid.NewGuid().ToString("N")[..16], ExternalUserId = externalUserId, PlanId = planId, Amount = amount, Channel = channel };
        lock (_gate) _paymentOrders[order.OrderId] = order;
        return order;
    }

    public PaymentOrder? FindPaymentOrder(string orderId)
    {
        lock (_gate) return _paymentOrders.GetValueOrDefault(orderId);
    }

    /// <summary>For tests only: the payment the stand-in can never receive.</summary>
    public void MarkOrderPaid(string orderId)
    {
        lock (_gate) _paymentOrders[orderId].Status = "paid";
    }
}
