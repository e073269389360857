namespace TodoReminderApp.Models;

/// <summary>
/// The signed-in user's settings as the server keeps them: reminder switches, the notification
/// channels and the AI access settings (as JSON).
/// </summary>
public class UserSettings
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
    /// <summary>The AI settings the server resolved for this user (own or managed defaults).</summary>
    public string? EffectiveAiAccessSettingsJson { get; set; }
    public List<NotificationChannelConfig> NotificationChannels { get; set; } = [];
}

/// <summary>
/// One configured notification channel: its catalog type, whether it is on, and its field values.
/// </summary>
public class NotificationChannelConfig
{
    public string Id { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public Dictionary<string, string> Settings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
