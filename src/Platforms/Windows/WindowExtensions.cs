namespace TodoReminderApp.Platforms.Windows;

/// <summary>
/// The main window's always-on-top choice. The choice is saved and announced everywhere; placing
/// the window on top belongs to the absent Windows host (WinUI's presenter), so nothing more
/// happens here.
/// </summary>
public static class WindowExtensions
{
    private const string AlwaysOnTopKey = "window_always_on_top";

    public static event Action<bool>? AlwaysOnTopChanged;

    public static bool GetSavedAlwaysOnTop() => Preferences.Get(AlwaysOnTopKey, false);

    public static void SetAlwaysOnTop(bool isAlwaysOnTop)
    {
        Preferences.Set(AlwaysOnTopKey, isAlwaysOnTop);
        AlwaysOnTopChanged?.Invoke(isAlwaysOnTop);
    }
}
