namespace TodoReminderApp.Helpers;

/// <summary>
/// The native page chrome (page, top bar and drawer) coloured after a Timepage theme; built by
/// TimepageThemeDefinition.ToChromeTheme.
/// </summary>
public sealed class TimepageChromeTheme
{
    public required string Key { get; init; }
    public required Color Background { get; init; }
    public required Color BackgroundAlt { get; init; }
    public required Color PanelStart { get; init; }
    public required Color PanelEnd { get; init; }
    public required Color CardAlt { get; init; }
    public required Color Border { get; init; }
    public required Color Text { get; init; }
    public required Color Muted { get; init; }

    /// <summary>
    /// A diagonal gradient from Background to BackgroundAlt.
    /// </summary>
    public Brush CreatePageBrush() => CreateGradient(Background, BackgroundAlt);

    /// <summary>
    /// A diagonal gradient from PanelStart to PanelEnd.
    /// </summary>
    public Brush CreateTopBarBrush() => CreateGradient(PanelStart, PanelEnd);

    public Brush CreateTopBarStrokeBrush() => new SolidColorBrush(Border);

    private static Brush CreateGradient(Color start, Color end) => new LinearGradientBrush(
        new GradientStopCollection { new GradientStop(start, 0f), new GradientStop(end, 1f) },
        new Point(0, 0),
        new Point(1, 1));
}
