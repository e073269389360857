namespace TodoReminderApp.Helpers;

/// <summary>
/// The Timepage and Classic backdrops: "classic-white", "graphite-night" and "custom" (built from
/// one colour). The choice is kept in Preferences under "timepage_html_theme", which the views
/// also read directly, and the custom colour beside it.
/// </summary>
public static class TimepageThemeCatalog
{
    private const string ThemeKeyPreference = "timepage_html_theme";
    private const string CustomColorPreference = "timepage_html_theme_custom_color";
    private const string DefaultKey = "classic-white";
    private const string DefaultCustomColor = "#4F7CFF";

    private static readonly TimepageThemeDefinition ClassicWhite = Build("classic-white", "Classic White", "经典白", "#2563EB", false);
    private static readonly TimepageThemeDefinition GraphiteNight = Build("graphite-night", "Graphite Night", "石墨夜", "#E8735A", true);

    /// <summary>
    /// Raised after every SaveThemeSelection, so each view can repaint.
    /// </summary>
    public static event EventHandler? ThemeSelectionChanged;

    public static IEnumerable<TimepageThemeDefinition> GetOptions(string customColor) =>
        [ClassicWhite, GraphiteNight, Resolve("custom", customColor)];

    public static TimepageThemeDefinition GetPreferredTheme() =>
        Resolve(Preferences.Get(ThemeKeyPreference, DefaultKey), GetSavedCustomColor());

    public static TimepageThemeDefinition Resolve(string key, string customColor) => NormalizeKey(key) switch
    {
        "graphite-night" => GraphiteNight,
        "custom" => Build("custom", "Custom", "自定义", NormalizeColor(customColor), false),
        _ => ClassicWhite
    };

    public static string GetSavedCustomColor() => NormalizeColor(Preferences.Get(CustomColorPreference, DefaultCustomColor));

    /// <summary>
    /// Unknown or empty keys fall back to "classic-white".
    /// </summary>
    public static string NormalizeKey(string? key)
    {
        var normalized = key?.Trim().ToLowerInvariant();
        return normalized is "graphite-night" or "custom" ? normalized : DefaultKey;
    }

    /// <summary>
    /// Gives "#RRGGBB"; anything that is not a colour gives the default custom colour.
    /// </summary>
    public static string NormalizeColor(string? color) =>
        Color.TryParse(color?.Trim(), out var parsed) ? parsed.ToRgbaHex() : DefaultCustomColor;

    /// <summary>
    /// A null custom colour keeps the saved one.
    /// </summary>
    public static void SaveThemeSelection(string key, string? customColor)
    {
        Preferences.Set(ThemeKeyPreference, NormalizeKey(key));
        if (customColor is not null)
        {
            Preferences.Set(CustomColorPreference, NormalizeColor(customColor));
        }

        ThemeSelectionChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Every surface is a tint of the accent: light tints for a light theme, dark ones otherwise.
    /// </summary>
    private static TimepageThemeDefinition Build(string key, string englishName, string chineseName, string accentHex, bool dark)
    {
        var accent = Color.FromArgb(accentHex);
        string Tone(float light, float darkLuminosity) =>
            accent.WithSaturation(dark ? 0.12f : 0.45f).WithLuminosity(dark ? darkLuminosity : light).ToRgbaHex();

        return new TimepageThemeDefinition
        {
            Key = key,
            EnglishName = englishName,
            ChineseName = chineseName,
            Background = Tone(0.96f, 0.08f),
            BackgroundAlt = Tone(0.92f, 0.12f),
            Glow = Tone(0.88f, 0.18f),
            GlowAlt = Tone(0.94f, 0.14f),
            PanelStart = Tone(0.98f, 0.14f),
            PanelEnd = Tone(0.94f, 0.11f),
            Card = dark ? "#1F1F23" : "#FFFFFF",
            CardAlt = Tone(0.97f, 0.17f),
            Border = Tone(0.86f, 0.26f),
            Text = dark ? "#F0EDE8" : "#0F172A",
            Muted = dark ? "#8E8E93" : "#64748B",
            Accent = accent.ToRgbaHex(),
            AccentSoft = accent.WithLuminosity(dark ? 0.3f : 0.82f).ToRgbaHex(),
            Warning = "#F59E0B",
            Success = "#10B981",
            Danger = "#EF4444",
            EmptySurface = Tone(0.97f, 0.13f),
            OutsideSurface = Tone(0.94f, 0.10f),
            SuccessSurface = dark ? "#14372B" : "#D1FAE5",
            WarningSurface = dark ? "#3B2F12" : "#FEF3C7",
            BusySurface = accent.WithLuminosity(dark ? 0.25f : 0.88f).ToRgbaHex(),
            OverdueSurface = dark ? "#4A1D1D" : "#FEE2E2",
            Timeline = Tone(0.86f, 0.26f),
            TimelineActive = accent.ToRgbaHex(),
            ShadowColor = dark ? "rgba(0,0,0,0.45)" : "rgba(15,23,42,0.12)",
            ShadowBox = dark ? "rgba(255,255,255,0.06)" : "rgba(255,255,255,0.72)",
            PreviewStart = Tone(0.96f, 0.08f),
            PreviewEnd = accent.ToRgbaHex()
        };
    }
}
