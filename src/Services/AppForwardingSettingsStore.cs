/*
 * Keeps a single AppForwardingSettings object as JSON under one Preferences key. Reading never
 * throws: a missing, blank or unreadable value yields fresh default settings, and saving null
 * stores the defaults.
 */
using System.Text.Json;
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

public static class AppForwardingSettingsStore
{
    private const string PreferencesKey = "app_forwarding_settings_json";

    public static AppForwardingSettings Get()
    {
        try
        {
            var raw = Preferences.Get(PreferencesKey, string.Empty);
            // Deserialize returns null for the JSON literal null, hence the second fallback.
            return string.IsNullOrWhiteSpace(raw)
                ? new AppForwardingSettings()
                : JsonSerializer.Deserialize<AppForwardingSettings>(raw) ?? new AppForwardingSettings();
        }
        catch
        {
            return new AppForwardingSettings();
        }
    }

    public static void Set(AppForwardingSettings settings)
    {
        var json = JsonSerializer.Serialize(settings ?? new AppForwardingSettings());
        Preferences.Set(PreferencesKey, json);
    }
}
