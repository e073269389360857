/*
 * Holds the fixed API and SignalR hub endpoints and thin wrappers over MAUI Preferences for string
 * and bool values. Each getter returns its default when the key is absent.
 */
using Microsoft.Maui.Storage;

namespace TodoReminderApp.Helpers;

public static class Settings
{
    public const string ApiBaseUrl = "http://localhost:5000/api";
    public const string SignalRUrl = "http://localhost:5000/hubs/reminder";

    public static string GetSetting(string key, string defaultValue = "")
    {
        return Preferences.Get(key, defaultValue);
    }

    public static void SetSetting(string key, string value)
    {
        Preferences.Set(key, value);
    }

    public static bool GetBoolSetting(string key, bool defaultValue = false)
    {
        return Preferences.Get(key, defaultValue);
    }

    public static void SetBoolSetting(string key, bool value)
    {
        Preferences.Set(key, value);
    }
}
