namespace TodoReminderApp.Models;

/// <summary>
/// A Pro plan on sale: its id ("monthly", "yearly"), price and how long it extends Pro.
/// </summary>
public class ProSubscriptionPlan
{
    public string Id { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public int MonthsToAdd { get; init; }
    public int PurchasedDays { get; init; }
}

public static class ProSubscriptionPlans
{
    public static readonly ProSubscriptionPlan Monthly = new() { Id = "monthly", Amount = 9.90m, MonthsToAdd = 1, PurchasedDays = 30 };
    public static readonly ProSubscriptionPlan Yearly = new() { Id = "yearly", Amount = 99.00m, MonthsToAdd = 12, PurchasedDays = 365 };

    /// <summary>The plan with this id (ignoring case and spaces); null for an unknown id.</summary>
    public static ProSubscriptionPlan? FromId(string? id) => id?.Trim().ToLowerInvariant() switch
    {
        "monthly" => Monthly,
        "yearly" => Yearly,
        _ => null
    };
}

/// <summary>An order the external payment service created: its id and the link (or QR content) to pay it.</summary>
public class ExternalPaymentOrder
{
    public string OrderId { get; set; } = string.Empty;
    public string PayUrl { get; set; } = string.Empty;
}

/// <summary>The state of an order as the external payment service reports it.</summary>
public class ExternalPaymentOrderStatus
{
    public string OrderId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool IsPaid => string.Equals(Status, "paid", StringComparison.OrdinalIgnoreCase);
    public bool IsClosed => string.Equals(Status, "closed", StringComparison.OrdinalIgnoreCase);
}

/// <summary>The order the plans page is showing and polling.</summary>
public class CurrentPaymentContext
{
    public required ProSubscriptionPlan Plan { get; init; }
    public required ExternalPaymentOrder Payment { get; init; }
    public string ExternalUserId { get; init; } = string.Empty;
    public string ChannelCode { get; init; } = string.Empty;
    public bool IsPaid { get; set; }
    public bool IsClosed { get; set; }
}
