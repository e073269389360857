// Stand-in: screen orientation and the status bar belong to the phone host (the Android head, which
// is out of this build). Here there is no screen to turn, so every call completes without effect.
namespace TodoReminderApp.Services;

/// <summary>
/// The orientation a page asks for; Default hands rotation back to the device.
/// </summary>
public enum PageOrientationMode
{
    Portrait,
    Landscape,
    Default
}

/// <summary>
/// Locks the page orientation and colours the status bar while a page is shown.
/// </summary>
public static class PageOrientationService
{
    public static Task SetAsync(PageOrientationMode mode) => Task.CompletedTask;

    /// <summary>
    /// <paramref name="darkIcons"/> false asks for light status bar icons on a dark bar.
    /// </summary>
    public static Task SetStatusBarColorAsync(string hexColor, bool darkIcons) => Task.CompletedTask;

    public static Task ResetStatusBarAsync() => Task.CompletedTask;
}
