namespace TodoReminderApp.Helpers;

/// <summary>
/// The chrome colours of the Timepage themes in TimepageThemeCatalog.
/// </summary>
public static class TimepageChromeThemeCatalog
{
    public static TimepageChromeTheme GetPreferredTheme() => TimepageThemeCatalog.GetPreferredTheme().ToChromeTheme();

    public static TimepageChromeTheme Resolve(string key, string customColor) => TimepageThemeCatalog.Resolve(key, customColor).ToChromeTheme();
}
