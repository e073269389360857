/*
 * Stores AI provider settings as JSON strings in MAUI Preferences, in separate personal, effective
 * and managed slots, alongside a legacy slot and a plain preferred-source string. Every read goes
 * through GetByKey, which deserializes the slot and passes it through AiProviderCatalog.Normalize.
 * Callers therefore get provider lists filled with the built-in presets even when a slot is empty
 * or unreadable. Get returns the first slot, checked in a fixed order, that holds user-entered
 * data. Every Set normalizes before serializing and deletes the legacy key.
 */
using System.Text.Json;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

public static class AiAccessSettingsStore
{
    private const string LegacyPreferencesKey = "ai_access_settings_json";
    private const string PersonalPreferencesKey = "ai_access_personal_settings_json";
    private const string EffectivePreferencesKey = "ai_access_effective_settings_json";
    private const string ManagedPreferencesKey = "ai_access_managed_settings_json";
    private const string PreferenceSourceKey = "ai_access_preferred_source";

    /// <summary>
    /// Normalization adds the built-in presets to every slot, so a slot never reads as having no
    /// providers; HasConfiguredProviders is what separates real data from defaults. For example, a
    /// personal slot with only untouched presets falls through to the effective slot.
    /// </summary>
    public static AiAccessSettings Get(LocalizationService localizer)
    {
        var personal = GetPersonal(localizer);
        if (HasConfiguredProviders(personal))
        {
            return personal;
        }

        var effective = GetEffective(localizer);
        if (HasConfiguredProviders(effective))
        {
            return effective;
        }

        var managed = GetManaged(localizer);
        if (HasConfiguredProviders(managed))
        {
            return managed;
        }

        // The legacy slot is consulted last, and only until the first Set call removes it.
        var legacy = GetByKey(LegacyPreferencesKey, localizer);
        return HasConfiguredProviders(legacy)
            ? legacy
            : AiProviderCatalog.Normalize(new AiAccessSettings(), localizer);
    }

    public static AiAccessSettings GetPersonal(LocalizationService localizer)
    {
        return GetByKey(PersonalPreferencesKey, localizer);
    }

    public static AiAccessSettings GetEffective(LocalizationService localizer)
    {
        return GetByKey(EffectivePreferencesKey, localizer);
    }

    public static AiAccessSettings GetManaged(LocalizationService localizer)
    {
        return GetByKey(ManagedPreferencesKey, localizer);
    }

    public static void SetPersonal(AiAccessSettings settings, LocalizationService localizer)
    {
        var normalized = AiProviderCatalog.Normalize(settings, localizer);
        var json = JsonSerializer.Serialize(normalized);
        Preferences.Set(PersonalPreferencesKey, json);
        // Dropping the legacy key here keeps the old single-key value from winning in Get after
        // the first save.
        Preferences.Remove(LegacyPreferencesKey);
    }

    public static void SetEffective(AiAccessSettings settings, LocalizationService localizer)
    {
        var normalized = AiProviderCatalog.Normalize(settings, localizer);
        var json = JsonSerializer.Serialize(normalized);
        Preferences.Set(EffectivePreferencesKey, json);
        Preferences.Remove(LegacyPreferencesKey);
    }

    public static void SetManaged(AiAccessSettings settings, LocalizationService localizer)
    {
        var normalized = AiProviderCatalog.Normalize(settings, localizer);
        var json = JsonSerializer.Serialize(normalized);
        Preferences.Set(ManagedPreferencesKey, json);
        Preferences.Remove(LegacyPreferencesKey);
    }

    public static void ClearPersonal()
    {
        Preferences.Remove(PersonalPreferencesKey);
    }

    public static void ClearEffective()
    {
        Preferences.Remove(EffectivePreferencesKey);
    }

    public static void ClearManaged()
    {
        Preferences.Remove(ManagedPreferencesKey);
    }

    /// <summary>
    /// Removes all five keys, so a later Get returns normalized defaults and GetPreferredSource
    /// returns an empty string.
    /// </summary>
    public static void ClearAll()
    {
        ClearPersonal();
        ClearEffective();
        ClearManaged();
        Preferences.Remove(LegacyPreferencesKey);
        Preferences.Remove(PreferenceSourceKey);
    }

    public static string GetPreferredSource()
    {
        return Preferences.Get(PreferenceSourceKey, string.Empty);
    }

    public static void SetPreferredSource(string source)
    {
        // Blank or whitespace input deletes the key instead of storing it, so readers see the
        // empty-string default.
        if (string.IsNullOrWhiteSpace(source))
        {
            Preferences.Remove(PreferenceSourceKey);
            return;
        }

        Preferences.Set(PreferenceSourceKey, source);
    }

    private static AiAccessSettings GetByKey(string key, LocalizationService localizer)
    {
        // Any exception, such as malformed JSON, is swallowed and yields normalized defaults, so a
        // corrupt slot reads as unconfigured instead of throwing.
        try
        {
            var json = Preferences.Get(key, string.Empty);
            var settings = string.IsNullOrWhiteSpace(json)
                ? new AiAccessSettings()
                : JsonSerializer.Deserialize<AiAccessSettings>(json) ?? new AiAccessSettings();
            return AiProviderCatalog.Normalize(settings, localizer);
        }
        catch
        {
            return AiProviderCatalog.Normalize(new AiAccessSettings(), localizer);
        }
    }

    /// <summary>
    /// A built-in provider counts only if it has an API key, prompt or config JSON, because its URL
    /// and model may be prefilled from a preset. A custom provider also counts if it has a URL or
    /// model. Only the top-level list is checked, not AdminDefaults.
    /// </summary>
    public static bool HasConfiguredProviders(AiAccessSettings settings)
    {
        return settings.Providers.Any(provider =>
            !string.IsNullOrWhiteSpace(provider.ApiKey) ||
            !string.IsNullOrWhiteSpace(provider.CustomPrompt) ||
            !string.IsNullOrWhiteSpace(provider.CustomConfigJson) ||
            (!provider.IsBuiltIn && (!string.IsNullOrWhiteSpace(provider.BaseUrl) || !string.IsNullOrWhiteSpace(provider.Model))));
    }
}
