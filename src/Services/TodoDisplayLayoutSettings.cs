using Microsoft.Maui.Storage;
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

public static class TodoDisplayLayoutSettings
{
    private const string PreferenceKey = "todo_display_layout_mode";
    private static readonly TodoDisplayLayoutMode DefaultLayoutMode = TodoDisplayLayoutMode.Timepage;

    public static bool IsTimepageSupportedOnCurrentPlatform()
    {
        return true;
    }

    public static bool UsesSafeTimepageOnCurrentPlatform()
    {
        // True only when running on Windows (WinUI).
        return Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI;
    }

    public static TodoDisplayLayoutMode GetLayoutMode()
    {
        var stored = Preferences.Get(PreferenceKey, DefaultLayoutMode.ToString());
        // Parsing ignores case. A stored value that does not parse falls back to Timepage.
        return Enum.TryParse<TodoDisplayLayoutMode>(stored, true, out var mode) ? mode : DefaultLayoutMode;
    }

    public static void SetLayoutMode(TodoDisplayLayoutMode mode)
    {
        Preferences.Set(PreferenceKey, mode.ToString());
    }
}
