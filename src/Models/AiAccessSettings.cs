namespace TodoReminderApp.Models;

/// <summary>
/// One list of AI providers with the one in use; the user's own list, or one of the admin
/// defaults.
/// </summary>
public class AiAccessProviderSet
{
    public List<AiProviderConfig> Providers { get; set; } = new();
    public string SelectedProviderId { get; set; } = string.Empty;
    public string CommonConfigJson { get; set; } = string.Empty;
}

/// <summary>
/// The AI access settings as kept on the device and on the account (UserSettings.AiAccessSettingsJson):
/// the user's own providers, and for admins the defaults they set for other users.
/// </summary>
public class AiAccessSettings : AiAccessProviderSet
{
    public AiAccessAdminDefaults? AdminDefaults { get; set; }
}

/// <summary>
/// The provider lists an admin sets for users with no provider of their own: all users, and Pro
/// (and admin) accounts.
/// </summary>
public class AiAccessAdminDefaults
{
    public AiAccessProviderSet AllUsers { get; set; } = new();
    public AiAccessProviderSet ProUsers { get; set; } = new();
}

/// <summary>
/// Which provider list the access page edits; only admins reach the two admin scopes.
/// </summary>
public enum AiAccessScope
{
    Personal,
    AdminAllUsers,
    AdminProUsers
}

/// <summary>
/// One AI provider: where and how to call it (Protocol is "openai_compatible", "anthropic" or
/// "gemini"), with which key and model, and whether it is the one in use.
/// </summary>
public class AiProviderConfig
{
    public string Id { get; set; } = string.Empty;
    public string ProviderType { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Protocol { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string CustomPrompt { get; set; } = string.Empty;
    /// <summary>A JSON object whose members are added to each request body (e.g. temperature).</summary>
    public string CustomConfigJson { get; set; } = string.Empty;
    public string AccentColor { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public bool IsBuiltIn { get; set; }
    public bool UseCommonConfig { get; set; }
}

/// <summary>
/// A provider the catalog offers: its address, protocol and default model; the custom template
/// has none.
/// </summary>
public class AiProviderPreset
{
    public string ProviderType { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Protocol { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public string DefaultModel { get; set; } = string.Empty;
    public string AccentColor { get; set; } = string.Empty;
    public bool IsCustomTemplate { get; set; }
}
