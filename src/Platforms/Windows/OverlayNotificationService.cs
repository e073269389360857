using TodoReminderApp.Services;

namespace TodoReminderApp.Platforms.Windows;

/// <summary>
/// Stand-in for the Windows head's overlay notices (toast-like windows drawn by WinUI), which the
/// absent Windows host would draw; with no such host there are no overlays to clear.
/// </summary>
public class OverlayNotificationService : IOverlayNotificationService
{
    public void ClearAll()
    {
    }
}
