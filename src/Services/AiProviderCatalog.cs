/*
 * Defines the built-in provider presets, builds disabled provider configs from them, and brings
 * stored settings into one consistent shape. Normalize applies NormalizeProviderSet to the
 * settings object itself and to the AllUsers and ProUsers sets under AdminDefaults. Each set ends
 * up with an entry for every non-template preset, trimmed text fields and an id on every provider.
 * Common config is cleared, and Enabled is reduced to match a single resolved selection. The store
 * calls Normalize on every read and write, so these rules hold for everything persisted.
 */
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

public static class AiProviderCatalog
{
    public const string OpenAiProviderType = "openai";
    public const string DeepSeekProviderType = "deepseek";
    public const string AnthropicProviderType = "anthropic";
    public const string GeminiProviderType = "gemini";
    public const string OpenRouterProviderType = "openrouter";
    public const string CustomGatewayProviderType = "custom_gateway";

    /// <summary>
    /// A new list is built on each call, with texts chosen by localizer.IsEnglish. The custom
    /// template has an empty URL and model and is skipped during normalization, so it serves only
    /// as a starting point for user-added providers.
    /// </summary>
    public static IReadOnlyList<AiProviderPreset> GetPresets(LocalizationService localizer)
    {
        var isEnglish = localizer.IsEnglish;
        return new List<AiProviderPreset>
        {
            new()
            {
                ProviderType = OpenAiProviderType,
                DisplayName = "OpenAI",
                Description = isEnglish ? "Official OpenAI API." : "OpenAI 官方接口。",
                Protocol = "openai_compatible",
                BaseUrl = "https://api.openai.com/v1",
                DefaultModel = "gpt-4o-mini",
                AccentColor = "#10A37F"
            },
            new()
            {
                ProviderType = DeepSeekProviderType,
                DisplayName = "DeepSeek",
                Description = isEnglish ? "DeepSeek API with an OpenAI-compatible format." : "DeepSeek，兼容 OpenAI 请求格式。",
                Protocol = "openai_compatible",
                BaseUrl = "https://api.deepseek.com/v1",
                DefaultModel = "deepseek-chat",
                AccentColor = "#1D4ED8"
            },
            new()
            {
                ProviderType = AnthropicProviderType,
                DisplayName = "Anthropic",
                Description = isEnglish ? "Anthropic Messages API." : "Anthropic Messages 接口。",
                Protocol = AnthropicProviderType,
                BaseUrl = "https://api.anthropic.com/v1",
                DefaultModel = "claude-3-5-sonnet-latest",
                AccentColor = "#D97706"
            },
            new()
            {
                ProviderType = GeminiProviderType,
                DisplayName = "Gemini",
                Description = isEnglish ? "Google Gemini GenerateContent API." : "Google Gemini GenerateContent 接口。",
                Protocol = GeminiProviderType,
                BaseUrl = "https://generativelanguage.googleapis.com/v1beta",
                DefaultModel = "gemini-2.0-flash",
                AccentColor = "#8B5CF6"
            },
            new()
            {
                ProviderType = OpenRouterProviderType,
                DisplayName = "OpenRouter",
                Description = isEnglish ? "OpenRouter gateway, compatible with OpenAI chat completions." : "OpenRouter 网关，兼容 OpenAI Chat Completions。",
                Protocol = "openai_compatible",
                BaseUrl = "https://openrouter.ai/api/v1",
                DefaultModel = "openai/gpt-4o-mini",
                AccentColor = "#0F172A"
            },
            new()
            {
                ProviderType = CustomGatewayProviderType,
                DisplayName = isEnglish ? "Custom Provider" : "自定义供应商",
                Description = isEnglish ? "Add your own provider endpoint and model." : "自定义供应商地址、协议与模型。",
                Protocol = "openai_compatible",
                BaseUrl = string.Empty,
                DefaultModel = string.Empty,
                AccentColor = "#2563EB",
                IsCustomTemplate = true
            }
        };
    }

    /// <summary>
    /// The id is derived from the type, so "deepseek" becomes "builtin_deepseek". New configs start
    /// disabled, and IsBuiltIn is false only for the custom template.
    /// </summary>
    public static AiProviderConfig CreateConfigFromPreset(AiProviderPreset preset)
    {
        return new AiProviderConfig
        {
            Id = BuildBuiltInProviderId(preset.ProviderType),
            ProviderType = preset.ProviderType,
            DisplayName = preset.DisplayName,
            Description = preset.Description,
            Protocol = preset.Protocol,
            BaseUrl = preset.BaseUrl,
            Model = preset.DefaultModel,
            AccentColor = preset.AccentColor,
            Enabled = false,
            IsBuiltIn = !preset.IsCustomTemplate
        };
    }

    /// <summary>
    /// A non-null argument is mutated in place and returned; null produces a fresh instance.
    /// </summary>
    public static AiAccessSettings Normalize(AiAccessSettings? settings, LocalizationService localizer)
    {
        var normalized = settings ?? new AiAccessSettings();
        normalized.AdminDefaults ??= new AiAccessAdminDefaults();
        NormalizeProviderSet(normalized, localizer);
        // The results are assigned back because NormalizeProviderSet replaces a null set with a
        // new object.
        normalized.AdminDefaults.AllUsers = NormalizeProviderSet(normalized.AdminDefaults.AllUsers, localizer);
        normalized.AdminDefaults.ProUsers = NormalizeProviderSet(normalized.AdminDefaults.ProUsers, localizer);
        return normalized;
    }

    private static AiAccessProviderSet NormalizeProviderSet(AiAccessProviderSet? settings, LocalizationService localizer)
    {
        var normalized = settings ?? new AiAccessProviderSet();
        normalized.Providers ??= new List<AiProviderConfig>();

        // A preset is matched only by a case-insensitive type and IsBuiltIn. A custom provider
        // that shares a type does not count as a match, and a separate built-in entry is added
        // beside it.
        var presets = GetPresets(localizer).Where(item => !item.IsCustomTemplate).ToList();
        foreach (var preset in presets)
        {
            var provider = normalized.Providers.FirstOrDefault(item =>
                string.Equals(item.ProviderType, preset.ProviderType, StringComparison.OrdinalIgnoreCase) && item.IsBuiltIn);
            if (provider == null)
            {
                normalized.Providers.Add(CreateConfigFromPreset(preset));
                continue;
            }

            // Name, description, protocol and accent colour fall back to the preset when blank.
            // BaseUrl and Model are only trimmed, so a URL the user cleared stays empty rather
            // than reverting.
            provider.DisplayName = string.IsNullOrWhiteSpace(provider.DisplayName) ? preset.DisplayName : provider.DisplayName.Trim();
            provider.Description = string.IsNullOrWhiteSpace(provider.Description) ? preset.Description : provider.Description.Trim();
            provider.Protocol = string.IsNullOrWhiteSpace(provider.Protocol) ? preset.Protocol : provider.Protocol.Trim();
            provider.BaseUrl = provider.BaseUrl?.Trim() ?? string.Empty;
            provider.ApiKey = provider.ApiKey?.Trim() ?? string.Empty;
            provider.Model = provider.Model?.Trim() ?? string.Empty;
            provider.CustomPrompt = provider.CustomPrompt?.Trim() ?? string.Empty;
            provider.AccentColor = string.IsNullOrWhiteSpace(provider.AccentColor) ? preset.AccentColor : provider.AccentColor.Trim();
            provider.IsBuiltIn = true;
            provider.Id = string.IsNullOrWhiteSpace(provider.Id) ? BuildBuiltInProviderId(preset.ProviderType) : provider.Id.Trim();
        }

        // This pass covers every provider, including custom ones and presets just added. The ??
        // defaults catch only null, so a whitespace-only protocol becomes an empty string here
        // rather than "openai_compatible".
        foreach (var provider in normalized.Providers)
        {
            provider.ProviderType = provider.ProviderType?.Trim() ?? string.Empty;
            provider.DisplayName = provider.DisplayName?.Trim() ?? string.Empty;
            provider.Description = provider.Description?.Trim() ?? string.Empty;
            provider.Protocol = provider.Protocol?.Trim() ?? "openai_compatible";
            provider.BaseUrl = provider.BaseUrl?.Trim() ?? string.Empty;
            provider.ApiKey = provider.ApiKey?.Trim() ?? string.Empty;
            provider.Model = provider.Model?.Trim() ?? string.Empty;
            provider.CustomPrompt = provider.CustomPrompt?.Trim() ?? string.Empty;
            provider.CustomConfigJson = provider.CustomConfigJson?.Trim() ?? string.Empty;
            // Together with clearing CommonConfigJson below, this drops any shared configuration
            // each time settings are normalized, and so also on the next save.
            provider.UseCommonConfig = false;
            provider.AccentColor = provider.AccentColor?.Trim() ?? "#2563EB";
            if (string.IsNullOrWhiteSpace(provider.Id))
            {
                // Custom providers without an id get a random 32-character hex GUID, which stays
                // stable only once the result is saved.
                provider.Id = provider.IsBuiltIn && !string.IsNullOrWhiteSpace(provider.ProviderType)
                    ? BuildBuiltInProviderId(provider.ProviderType)
                    : Guid.NewGuid().ToString("N");
            }
        }

        normalized.CommonConfigJson = string.Empty;

        // Resolution order: a matching SelectedProviderId wins; otherwise the first enabled
        // provider becomes selected; otherwise nothing is selected. For example, with a stale id
        // and providers B and C both enabled, B is selected and C is disabled.
        var selected = normalized.Providers.FirstOrDefault(item => string.Equals(item.Id, normalized.SelectedProviderId, StringComparison.OrdinalIgnoreCase));
        if (selected == null)
        {
            var enabled = normalized.Providers.FirstOrDefault(item => item.Enabled);
            if (enabled != null)
            {
                normalized.SelectedProviderId = enabled.Id;
                foreach (var provider in normalized.Providers)
                {
                    provider.Enabled = string.Equals(provider.Id, enabled.Id, StringComparison.OrdinalIgnoreCase);
                }
            }
            else
            {
                normalized.SelectedProviderId = string.Empty;
                foreach (var provider in normalized.Providers)
                {
                    provider.Enabled = false;
                }
            }
        }
        else
        {
            foreach (var provider in normalized.Providers)
            {
                provider.Enabled = string.Equals(provider.Id, selected.Id, StringComparison.OrdinalIgnoreCase);
            }
        }

        return normalized;
    }

    /// <summary>
    /// A null type yields "builtin_", because a null interpolates as empty.
    /// </summary>
    private static string BuildBuiltInProviderId(string providerType)
    {
        return $"builtin_{providerType?.Trim().ToLowerInvariant()}";
    }
}
