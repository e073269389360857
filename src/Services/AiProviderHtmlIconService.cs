namespace TodoReminderApp.Services;

/// <summary>
/// The provider's bundled image (named by AiProviderNativeIconService) as a data URL for the
/// embedded access page; an empty string when the file can't be read.
/// </summary>
public static class AiProviderHtmlIconService
{
    public static string GetDataUrl(string providerType)
    {
        var fileName = AiProviderNativeIconService.GetImageSource(providerType);
        // Read on the thread pool, so waiting here from the UI thread can't deadlock.
        return Task.Run(() => NotificationChannelHtmlIconService.GetDataUrlAsync(fileName)).GetAwaiter().GetResult();
    }
}
