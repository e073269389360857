/*
 * Describes one named color theme as color strings and projects it into the shapes its consumers
 * use. The name is picked by language. Three methods build anonymous objects whose member names
 * are the variable keys for the main, overview and classic views, and ToChromeTheme parses a
 * subset into Color values. Instances are immutable after initialization because every property is
 * init-only.
 */
using Microsoft.Maui.Graphics;

namespace TodoReminderApp.Helpers;

public sealed class TimepageThemeDefinition
{
    /// <summary>
    /// Copied unchanged into the chrome theme so a theme can be identified after conversion.
    /// </summary>
    public string Key { get; init; } = string.Empty;

    public string EnglishName { get; init; } = string.Empty;

    public string ChineseName { get; init; } = string.Empty;

    /// <summary>
    /// The CSS projections pass these strings through unchanged, but ToChromeTheme parses eight of
    /// them with Color.FromArgb, so those eight must be color strings that method accepts.
    /// </summary>
    public string Background { get; init; } = string.Empty;
    public string BackgroundAlt { get; init; } = string.Empty;
    public string Glow { get; init; } = string.Empty;
    public string GlowAlt { get; init; } = string.Empty;
    public string PanelStart { get; init; } = string.Empty;
    public string PanelEnd { get; init; } = string.Empty;
    public string Card { get; init; } = string.Empty;
    public string CardAlt { get; init; } = string.Empty;
    public string Border { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public string Muted { get; init; } = string.Empty;
    public string Accent { get; init; } = string.Empty;
    public string AccentSoft { get; init; } = string.Empty;
    public string Warning { get; init; } = string.Empty;
    public string Success { get; init; } = string.Empty;
    public string Danger { get; init; } = string.Empty;
    public string EmptySurface { get; init; } = string.Empty;
    public string OutsideSurface { get; init; } = string.Empty;
    public string SuccessSurface { get; init; } = string.Empty;
    public string WarningSurface { get; init; } = string.Empty;
    public string BusySurface { get; init; } = string.Empty;
    public string OverdueSurface { get; init; } = string.Empty;
    public string Timeline { get; init; } = string.Empty;
    public string TimelineActive { get; init; } = string.Empty;
    public string ShadowColor { get; init; } = string.Empty;
    public string ShadowBox { get; init; } = string.Empty;
    public string PreviewStart { get; init; } = string.Empty;
    public string PreviewEnd { get; init; } = string.Empty;

    /// <summary>
    /// Any false value selects the Chinese name.
    /// </summary>
    public string GetName(bool isEnglish) => isEnglish ? EnglishName : ChineseName;

    /// <summary>
    /// The anonymous type's camelCase member names are the keys; it uses neither the surface colors
    /// nor ShadowBox.
    /// </summary>
    public object ToMainCssVariables() => new
    {
        background = Background,
        backgroundAlt = BackgroundAlt,
        glow = Glow,
        glowAlt = GlowAlt,
        panelStart = PanelStart,
        panelEnd = PanelEnd,
        card = Card,
        cardAlt = CardAlt,
        border = Border,
        text = Text,
        muted = Muted,
        accent = Accent,
        accentSoft = AccentSoft,
        warning = Warning,
        success = Success,
        danger = Danger,
        timeline = Timeline,
        timelineActive = TimelineActive,
        shadowColor = ShadowColor
    };

    /// <summary>
    /// A smaller set than the main projection, with shadowBox in place of shadowColor and no glow,
    /// panelEnd or accentSoft.
    /// </summary>
    public object ToOverviewCssVariables() => new
    {
        background = Background,
        backgroundAlt = BackgroundAlt,
        panelStart = PanelStart,
        card = Card,
        cardAlt = CardAlt,
        border = Border,
        text = Text,
        muted = Muted,
        accent = Accent,
        success = Success,
        warning = Warning,
        danger = Danger,
        shadowBox = ShadowBox
    };

    /// <summary>
    /// Most keys reuse existing fields under new roles: activeBackground, todayMarker,
    /// successMarker and toggleText all take Accent, and emptyLightText takes WarningSurface.
    /// Changing one field therefore changes every key mapped to it.
    /// </summary>
    public object ToClassicCssVariables() => new
    {
        background = Background,
        backgroundAlt = BackgroundAlt,
        glow = Glow,
        glowAlt = GlowAlt,
        card = Card,
        panelStart = PanelStart,
        cardAlt = CardAlt,
        panelEnd = PanelEnd,
        border = Border,
        text = Text,
        muted = Muted,
        accent = Accent,
        accentSoft = AccentSoft,
        success = Success,
        warning = Warning,
        danger = Danger,
        activeBackground = Accent,
        activeBorder = AccentSoft,
        todayMarker = Accent,
        lightSurface = Card,
        lightText = Text,
        successBorder = AccentSoft,
        successMarker = Accent,
        successLightSurface = SuccessSurface,
        successLightText = Success,
        warningBorder = WarningSurface,
        warningMarker = Warning,
        warningLightSurface = BusySurface,
        warningLightText = Accent,
        emptyLightSurface = Card,
        emptyLightText = WarningSurface,
        successNowBackground = SuccessSurface,
        successNowBorder = Accent,
        toggleText = Accent,
        toggleOpenBackground = CardAlt,
        toggleButtonColor = Muted,
        topButtonBackground = ShadowBox,
        topButtonBorder = ShadowBox
    };

    /// <summary>
    /// Only Key and eight colors carry over; the glow, accent, status and surface fields are not
    /// part of the chrome theme.
    /// </summary>
    public TimepageChromeTheme ToChromeTheme() => new()
    {
        Key = Key,
        Background = Color.FromArgb(Background),
        BackgroundAlt = Color.FromArgb(BackgroundAlt),
        PanelStart = Color.FromArgb(PanelStart),
        PanelEnd = Color.FromArgb(PanelEnd),
        CardAlt = Color.FromArgb(CardAlt),
        Border = Color.FromArgb(Border),
        Text = Color.FromArgb(Text),
        Muted = Color.FromArgb(Muted)
    };
}
