/*
 * Maps a provider type to a bundled icon file name, matching after trimming and lowercasing; a
 * null or unrecognized type gets the custom-provider icon.
 */
namespace TodoReminderApp.Services;

public static class AiProviderNativeIconService
{
    public static string GetImageSource(string providerType)
    {
        return (providerType ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "openai" => "ai_provider_openai.png",
            "anthropic" => "ai_provider_claude.png",
            "gemini" => "ai_provider_gemini.png",
            "deepseek" => "ai_provider_deepseek.png",
            "openrouter" => "ai_provider_openrouter.png",
            "custom_gateway" => "ai_provider_custom.png",
            _ => "ai_provider_custom.png"
        };
    }
}
