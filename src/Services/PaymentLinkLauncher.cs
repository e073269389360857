namespace TodoReminderApp.Services;

/// <summary>
/// Hands app links met in the hidden payment WebView (alipays://, intent://, ...) to the system,
/// since a WebView can only load web pages.
/// </summary>
public static class PaymentLinkLauncher
{
    private const string FallbackMarker = "S.browser_fallback_url=";

    public static bool RequiresExternalHandling(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && uri.Scheme is not ("http" or "https" or "about" or "data" or "blob" or "file" or "javascript");

    /// <summary>
    /// An Android intent:// link is opened as its own scheme; when no app takes it, its
    /// browser_fallback_url (if any) is offered instead.
    /// </summary>
    public static async Task<PaymentLinkLaunchResult> TryHandleAsync(string url)
    {
        var target = url;
        string? fallbackUrl = null;
        var intentIndex = url.IndexOf("#Intent;", StringComparison.Ordinal);
        if (url.StartsWith("intent://", StringComparison.OrdinalIgnoreCase) && intentIndex > 0)
        {
            var parts = url[(intentIndex + 8)..].Split(';');
            var scheme = parts.FirstOrDefault(p => p.StartsWith("scheme=", StringComparison.Ordinal))?[7..];
            target = scheme is null ? url : scheme + "://" + url[9..intentIndex];
            fallbackUrl = parts.FirstOrDefault(p => p.StartsWith(FallbackMarker, StringComparison.Ordinal)) is { } fallback
                ? Uri.UnescapeDataString(fallback[FallbackMarker.Length..])
                : null;
        }

        try
        {
            if (await Launcher.Default.TryOpenAsync(target))
            {
                return PaymentLinkLaunchResult.Handled();
            }
        }
        catch
        {
        }

        return string.IsNullOrWhiteSpace(fallbackUrl) ? PaymentLinkLaunchResult.NotHandled() : PaymentLinkLaunchResult.WithFallback(fallbackUrl);
    }
}
