// Stand-in for the app's backend (which can't be had): the rule it keeps for the AI access settings a
// user saves inside the user settings: every custom provider, and the one in use, needs a name, a base
// URL, an API key and a model.
using System.Text.Json;

namespace StubServer;

public partial class ServerStore
{
    private sealed record AiProvider(string? DisplayName, string? BaseUrl, string? ApiKey, string? Model, bool Enabled, bool IsBuiltIn);
    private sealed record AiProviderSet(List<AiProvider>? Providers);
    private sealed record AiAdminDefaults(AiProviderSet? AllUsers, AiProviderSet? ProUsers);
    private sealed record AiSettings(List<AiProvider>? Providers, AiAdminDefaults? AdminDefaults);

    /// <summary>Why the AI access settings JSON can't be stored, or null when it can (or is blank).</summary>
    public static string? AiSettingsRefusal(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        AiSettings? settings;
        try
        {
            settings = JsonSerializer.Deserialize<AiSettings>(json, JsonSerializerOptions.Web);
        }
        catch (JsonException)
        {
            return "The AI access settings are not valid JSON.";
        }

        var providers = (settings?.Providers ?? [])
            .Concat(settings?.AdminDefaults?.AllUsers?.Providers ?? [])
            .Concat(settings?.AdminDefaults?.ProUsers?.Providers ?? []);
        return providers.Any(p => (!p.IsBuiltIn || p.Enabled) && new[] { p.DisplayName, p.BaseUrl, p.ApiKey, p.Model }.Any(string.IsNullOrWhiteSpace))
            ? "Each custom AI provider, and the one in use, needs a name, base URL, API key and model."
            : null;
    }
}
