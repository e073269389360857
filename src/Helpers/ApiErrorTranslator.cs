/*
 * Maps error text from the API to friendly messages in the current UI language. Translate trims
 * the message and sends empty input to a status-code fallback. Otherwise it tests known Chinese
 * and English phrases in a fixed order, and the first match wins. Text that matches nothing is
 * returned trimmed but otherwise unchanged.
 */
using System.Text.RegularExpressions;
using TodoReminderApp.Services;

namespace TodoReminderApp.Helpers;

public static class ApiErrorTranslator
{
    /// <summary>
    /// Captures the first run of digits inside square brackets, e.g. "limit [500]" yields 500.
    /// </summary>
    private static readonly Regex ApiLimitRegex = new(@"\[(\d+)\]", RegexOptions.Compiled);

    public static string Translate(string? message, int statusCode)
    {
        var localizer = LocalizationService.Instance;
        var normalized = message?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(normalized))
        {
            return TranslateFallback(statusCode, localizer.IsEnglish);
        }

        // Matching is by substring, ignoring case. The limits quoted in these replies are fixed
        // text, not read from the message.
        if (normalized.Contains("普通用户待办事项上限为", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Following free todo limit", StringComparison.OrdinalIgnoreCase))
        {
            return localizer.IsEnglish
                ? "Free accounts can keep up to 10 pending todos. Complete or delete some items first, or open Plans to upgrade to Pro."
                : "免费版最多保留 10 个待完成事项。请先完成或删除部分待办，或前往“订阅套餐”开通 Pro。";
        }

        // The English test is the broad phrase "shared teams", so any message containing it is
        // reported as the team limit.
        if (normalized.Contains("普通用户最多只能加入或创建", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("shared teams", StringComparison.OrdinalIgnoreCase))
        {
            return localizer.IsEnglish
                ? "Free accounts can join or create up to 2 shared teams. Leave some teams first, or open Plans to upgrade to Pro."
                : "免费版最多只能加入或创建 2 个共享团队。请先退出部分团队，或前往“订阅套餐”开通 Pro。";
        }

        if (normalized.Contains("仅 Pro 用户可使用该接口", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("仅限 Pro 用户使用", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("Pro users only", StringComparison.OrdinalIgnoreCase))
        {
            return localizer.IsEnglish
                ? "This action is available to Pro users only. Open Plans to upgrade and continue."
                : "当前操作仅限 Pro 用户使用。可前往“订阅套餐”开通后继续。";
        }

        if (normalized.Contains("24小时内 API 请求次数已达上限", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("api request limit", StringComparison.OrdinalIgnoreCase))
        {
            // Only this branch reads a number from the message; with no bracketed number it
            // reports 1000.
            var limit = ExtractApiLimit(normalized);
            return localizer.IsEnglish
                ? $"This account has reached the 24-hour API request limit of {limit}. Please try again later."
                : $"当前账号 24 小时内 API 请求已达 {limit} 次上限，请稍后再试。";
        }

        if (normalized.Contains("发送上限已超今日免费用户发送限制", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("待办通知发送上限已超今日免费用户发送限制", StringComparison.OrdinalIgnoreCase))
        {
            return localizer.IsEnglish
                ? "Free users have reached today's limit of 5 full notification messages. Subsequent sends will be downgraded to limited reminder titles."
                : "免费用户今日正常通知内容已达 5 条上限，后续会自动降级为限制提示标题。";
        }

        return normalized;
    }

    /// <summary>
    /// Status codes below 400 give an empty string, so an empty success message produces no text.
    /// 403 and 429 get specific wording, and any other error gets a generic one.
    /// </summary>
    private static string TranslateFallback(int statusCode, bool isEnglish)
    {
        if (statusCode < 400)
        {
            return string.Empty;
        }

        if (isEnglish)
        {
            return statusCode switch
            {
                403 => "This action is currently unavailable. Please check your account permissions or plan limits.",
                429 => "Too many requests. Please try again later.",
                _ => "Request failed. Please try again later."
            };
        }

        return statusCode switch
        {
            403 => "当前操作暂不可用，请检查账户权限或套餐限制。",
            429 => "请求过于频繁，请稍后再试。",
            _ => "请求失败，请稍后重试。"
        };
    }

    private static string ExtractApiLimit(string normalized)
    {
        var match = ApiLimitRegex.Match(normalized);
        return match.Success ? match.Groups[1].Value : "1000";
    }
}
