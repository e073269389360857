namespace TodoReminderApp.Services;

/// <summary>
/// Desktop overlay notices; the Windows head implements it (Platforms.Windows.OverlayNotificationService).
/// </summary>
public interface IOverlayNotificationService
{
}
