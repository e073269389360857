/*
 * Detects server errors saying a notification channel needs Pro and builds the localized upgrade
 * prompt for them. IsRestrictedChannelProError decides whether a failure is of this kind.
 * ExtractRestrictedTypes pulls out the channel types listed after the English marker, and
 * ResolveChannelDisplayName turns a type into a catalog display name. Build then fills the prompt
 * text with that name.
 */
using TodoReminderApp.Services;

namespace TodoReminderApp.Helpers;

/// <summary>
/// Holds the prompt text; every field defaults to an empty string.
/// </summary>
public sealed class NotificationChannelPrivilegePromptContent
{
    public string Eyebrow { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string PrimaryText { get; set; } = string.Empty;
    public string SecondaryText { get; set; } = string.Empty;
}

public static class NotificationChannelPrivilegePromptHelper
{
    /// <summary>
    /// A blank channel name is replaced by a generic phrase in the current language; otherwise it
    /// is trimmed before being quoted in the message.
    /// </summary>
    public static NotificationChannelPrivilegePromptContent Build(LocalizationService localizer, string channelDisplayName)
    {
        var displayName = string.IsNullOrWhiteSpace(channelDisplayName)
            ? (localizer.IsEnglish ? "this notification channel" : "当前通知渠道")
            : channelDisplayName.Trim();

        return localizer.IsEnglish
            ? new NotificationChannelPrivilegePromptContent
            {
                Eyebrow = "Notification Channels",
                Title = "Pro-only notification channel",
                Message = $"The \"{displayName}\" notification channel is reserved for Pro members. Upgrade to Pro to save and use this channel for reminder delivery.",
                PrimaryText = "View Pro Plans",
                SecondaryText = "Maybe Later"
            }
            : new NotificationChannelPrivilegePromptContent
            {
                Eyebrow = "通知渠道",
                Title = "Pro用户专享通知渠道",
                Message = $"当前选择的“{displayName}”通知渠道仅限 Pro 用户保存和使用。升级为 Pro 后即可继续完成渠道配置，并在提醒与转发场景中正常使用。",
                PrimaryText = "查看 Pro 套餐",
                SecondaryText = "稍后再说"
            };
    }

    /// <summary>
    /// Returns true when either argument contains one of the Pro-restriction phrases.
    /// </summary>
    public static bool IsRestrictedChannelProError(string? rawMessage, string? message)
    {
        return MatchesRestrictedPattern(rawMessage) || MatchesRestrictedPattern(message);
    }

    public static IReadOnlyList<string> ExtractRestrictedTypes(string? rawMessage)
    {
        var normalized = (rawMessage ?? string.Empty).Trim();
        if (!normalized.Contains("Following notification channels require Pro:", StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<string>();
        }

        var markerIndex = normalized.IndexOf("Following notification channels require Pro:", StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
        {
            return Array.Empty<string>();
        }

        // Everything after the marker is split on commas, trimmed, and empty entries dropped, e.g.
        // "...require Pro: Email, , Sms" gives Email and Sms.
        var tail = normalized[(markerIndex + "Following notification channels require Pro:".Length)..];
        return tail
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToArray();
    }

    public static string ResolveChannelDisplayName(string? channelType)
    {
        var normalizedType = (channelType ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedType))
        {
            return string.Empty;
        }

        // Any exception from the catalog lookup falls back to the trimmed type itself, so an
        // unknown type still shows a readable name.
        try
        {
            return NotificationChannelCatalog.GetDefinition(normalizedType).DisplayName;
        }
        catch
        {
            return normalizedType;
        }
    }

    private static bool MatchesRestrictedPattern(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        // Matching ignores case and surrounding text; a null or whitespace value never matches.
        return normalized.Contains("Following notification channels require Pro:", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("仅 Pro 用户可使用该接口", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("仅限 Pro 用户使用", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("仅 Pro 用户可使用", StringComparison.OrdinalIgnoreCase);
    }
}
