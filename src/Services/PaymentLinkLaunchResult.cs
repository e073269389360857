/*
 * Immutable outcome of a launch attempt that is handled, not handled, or not handled with a
 * fallback URL, and is built only through its three factory methods.
 */
namespace TodoReminderApp.Services;

public sealed class PaymentLinkLaunchResult
{
    private PaymentLinkLaunchResult(bool isHandled, string fallbackUrl)
    {
        IsHandled = isHandled;
        FallbackUrl = fallbackUrl;
    }

    public bool IsHandled { get; }

    public string FallbackUrl { get; }

    public static PaymentLinkLaunchResult Handled()
        => new(true, null);

    public static PaymentLinkLaunchResult NotHandled()
        => new(false, null);

    /// <summary>
    /// Only this factory sets FallbackUrl; Handled and NotHandled leave it null.
    /// </summary>
    public static PaymentLinkLaunchResult WithFallback(string fallbackUrl)
        => new(false, fallbackUrl);
}
