using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

/// <summary>
/// The parts of the user settings the app keeps at hand after the server last confirmed them.
/// </summary>
public static class UserSettingsCache
{
    public static bool AppLight { get; private set; }

    public static IReadOnlyList<NotificationChannelConfig> NotificationChannels { get; private set; } = [];

    public static void SetAppLight(bool appLight) => AppLight = appLight;

    public static void SetNotificationChannels(List<NotificationChannelConfig>? channels)
        => NotificationChannels = channels?.ToList() ?? [];
}
