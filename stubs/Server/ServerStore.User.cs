// Stand-in for the app's backend (which can't be had): each user's settings, and Pro membership from
// paid orders, which the backend checks with the payment service (ServerStore.Payments.cs) itself.
namespace StubServer;

/// <summary>The user settings as the client sends and reads them.</summary>
public sealed class ServerUserSettings
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int DefaultRemindInterval { get; set; }
    public bool EnableEmailNotify { get; set; }
    public bool EnablePushNotify { get; set; }
    public bool NotifySound { get; set; }
    public bool AppLight { get; set; }
    public string? Theme { get; set; }
    public string? WxWebhook { get; set; }
    public string? Language { get; set; }
    public string? AiAccessSettingsJson { get; set; }
    public string? EffectiveAiAccessSettingsJson { get; set; }
    public List<ServerChannelConfig> NotificationChannels { get; set; } = [];
}

public sealed record ServerChannelConfig(string? Id, string? Type, bool Enabled, Dictionary<string, string>? Settings);

public partial class ServerStore
{
    /// <summary>The plans the backend sells: months added and the price the order must carry.</summary>
    private static readonly Dictionary<string, (int Months, decimal Price)> ProPlans = new()
    {
        ["monthly"] = (1, 9.90m),
        ["yearly"] = (12, 99.00m)
    };

    private readonly Dictionary<int, ServerUserSettings> _userSettings = [];
    private readonly HashSet<string> _appliedOrders = [];

    public ServerUserSettings SettingsOf(int userId)
    {
        lock (_gate) return _userSettings.GetValueOrDefault(userId) ?? new ServerUserSettings { Id = userId, UserId = userId };
    }

    /// <summary>Stores the settings as sent (channels included), under the user's own ids.</summary>
    public ServerUserSettings SaveSettings(int userId, ServerUserSettings settings)
    {
        settings.Id = settings.UserId = userId;
        settings.NotificationChannels ??= [];
        lock (_gate) _userSettings[userId] = settings;
        return settings;
    }

    /// <summary>
    /// Adds the months of the order's plan to the user's Pro membership when the payment service
    /// reports the order paid, for this user, at the plan's price. Each order counts once. Returns
    /// the refusal, or null when applied.
    /// </summary>
    public string? ApplyPaidOrder(ServerUser user, string orderId)
    {
        lock (_gate)
        {
            var order = _paymentOrders.GetValueOrDefault(orderId);
            if (order is null || !order.ExternalUserId.StartsWith($"u_{user.Id}_", StringComparison.Ordinal))
            {
                return "The order does not exist.";
            }

            if (order.Status != "paid")
            {
                return "The order has not been paid.";
            }

            if (!ProPlans.TryGetValue(order.PlanId, out var plan) || order.Amount != plan.Price)
            {
                return "The order does not match a plan.";
            }

            if (!_appliedOrders.Add(orderId))
            {
                return "The order has already been applied.";
            }

            ExtendPro(user, from => from.AddMonths(plan.Months));
            return null;
        }
    }

    /// <summary>Extends Pro from its current end, or from now when it has run out. Call under the lock.</summary>
    private static void ExtendPro(ServerUser user, Func<DateTime, DateTime> extend) =>
        user.ProExpireAtUtc = extend(user.IsPro ? user.ProExpireAtUtc!.Value : DateTime.UtcNow);
}
