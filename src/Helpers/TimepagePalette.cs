/*
 * Opaque colours parsed once, when the class is first used. Nothing here reads Preferences, so
 * views built from these values look the same whichever theme TimepageThemeCatalog holds.
 */
namespace TodoReminderApp.Helpers;

/// <summary>
/// The fixed dark colours of the native Timepage views (heat map, timeline, day detail and the
/// WinUI month view).
/// </summary>
public static class TimepagePalette
{
    /// <summary>
    /// Same value as TodayBorder and as the graphite-night accent in TimepageThemeCatalog; each is
    /// set on its own, so changing one leaves the others as they are.
    /// </summary>
    public static readonly Color Accent = Color.FromArgb("#E8735A");
    public static readonly Color AccentDanger = Color.FromArgb("#D64545");
    public static readonly Color AccentSoft = Color.FromArgb("#5A3A32");
    public static readonly Color CompletedTint = Color.FromArgb("#1E3A2F");
    /// <summary>
    /// Same value as TextPrimary, which also equals the dark theme's Text in TimepageThemeCatalog.
    /// </summary>
    public static readonly Color CountText = Color.FromArgb("#F0EDE8");
    /// <summary>
    /// Danger and Success hold the same values as the catalog's Danger and Success.
    /// </summary>
    public static readonly Color Danger = Color.FromArgb("#EF4444");
    public static readonly Color EmptyCurrent = Color.FromArgb("#232326");
    public static readonly Color EmptyOutside = Color.FromArgb("#18181B");
    public static readonly Color HourLine = Color.FromArgb("#2C2C30");
    public static readonly Color Info = Color.FromArgb("#3B82F6");
    public static readonly Color OutsideCount = Color.FromArgb("#6B6B70");
    public static readonly Color OutsideText = Color.FromArgb("#5A5A5F");
    public static readonly Color OverdueBorder = Color.FromArgb("#F87171");
    public static readonly Color PendingTint = Color.FromArgb("#3A2E1E");
    public static readonly Color ShellBorder = Color.FromArgb("#333338");
    public static readonly Color Success = Color.FromArgb("#10B981");
    public static readonly Color Surface = Color.FromArgb("#1C1C1F");
    public static readonly Color SurfaceAlt = Color.FromArgb("#26262A");
    public static readonly Color SurfaceMuted = Color.FromArgb("#2A2A2E");
    public static readonly Color SurfaceSoft = Color.FromArgb("#303034");
    public static readonly Color TextDim = Color.FromArgb("#6E6E73");
    public static readonly Color TextLight = Color.FromArgb("#FFFFFF");
    /// <summary>
    /// Same value as the dark theme's Muted in TimepageThemeCatalog.
    /// </summary>
    public static readonly Color TextMuted = Color.FromArgb("#8E8E93");
    public static readonly Color TextPrimary = Color.FromArgb("#F0EDE8");
    public static readonly Color TextSecondary = Color.FromArgb("#C7C2BC");
    public static readonly Color TextWarm = Color.FromArgb("#F5B7A5");
    public static readonly Color TimelineRail = Color.FromArgb("#3A3A3F");
    public static readonly Color TodayBorder = Color.FromArgb("#E8735A");
}
