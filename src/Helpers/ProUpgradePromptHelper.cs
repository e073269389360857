/*
 * Decides whether a failure should become a prompt for a non-Pro user to upgrade, and shows that
 * prompt or a plain alert. A failure counts as upgrade-related when its status code is 429 or its
 * message contains one of a fixed set of Chinese or English phrases. A user marked Pro in
 * CurrentUserStore is never prompted. Accepting the prompt navigates to the Pro subscription page.
 */
using TodoReminderApp.Models;
using TodoReminderApp.Services;

namespace TodoReminderApp.Helpers;

public static class ProUpgradePromptHelper
{
    /// <summary>
    /// Null and successful responses never trigger a prompt; otherwise the response's Message and
    /// Code are passed to the shared check.
    /// </summary>
    public static bool ShouldSuggestUpgrade(ApiResponse<object>? response)
    {
        if (response is null || response.Success || CurrentUserStore.GetIsPro())
        {
            return false;
        }

        return IsUpgradeRelatedMessage(response.Message, response.Code);
    }

    public static bool ShouldSuggestUpgrade(string? message, int statusCode = 0)
    {
        if (CurrentUserStore.GetIsPro())
        {
            return false;
        }

        return IsUpgradeRelatedMessage(message, statusCode);
    }

    /// <summary>
    /// Returns true only when the user accepts and navigation has run; the button captions follow
    /// the current English/Chinese setting.
    /// </summary>
    public static async Task<bool> ShowUpgradePromptAsync(Page? page, string title, string message)
    {
        if (page is null)
        {
            return false;
        }

        var localization = LocalizationService.Instance;
        var shouldNavigate = await page.DisplayAlert(
            title,
            message,
            localization.IsEnglish ? "View Pro Plans" : "去开通 Pro",
            localization.IsEnglish ? "Maybe Later" : "稍后再说");

        if (!shouldNavigate)
        {
            return false;
        }

        // The "//" prefix makes this an absolute Shell route, replacing the navigation stack
        // instead of pushing onto it.
        await Shell.Current.GoToAsync("//ProSubscriptionPage");
        return true;
    }

    /// <summary>
    /// Shows nothing when no page is given; otherwise upgrade-related failures get the upgrade
    /// prompt and all others a single-button alert.
    /// </summary>
    public static async Task ShowErrorOrUpgradeAsync(Page? page, string title, string message, int statusCode = 0)
    {
        if (page is null)
        {
            return;
        }

        if (ShouldSuggestUpgrade(message, statusCode))
        {
            await ShowUpgradePromptAsync(page, title, message);
            return;
        }

        await page.DisplayAlert(
            title,
            message,
            LocalizationService.Instance.Get("Common_Ok"));
    }

    /// <summary>
    /// Matching is a case-insensitive substring test on the trimmed message. An empty or whitespace
    /// message can still qualify through status 429.
    /// </summary>
    private static bool IsUpgradeRelatedMessage(string? message, int statusCode)
    {
        var normalized = (message ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return statusCode == 429;
        }

        return statusCode == 429 ||
               normalized.Contains("开通 Pro", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("订阅套餐", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("upgrade to Pro", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("upgrade to pro", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("view pro plans", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("24小时内 API 请求次数已达上限", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("24 hour api request limit", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("shared teams", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("pending todos", StringComparison.OrdinalIgnoreCase);
    }
}
