namespace TodoReminderApp.Services;

/// <summary>
/// Reads the HTML views' package files once after sign-in, so the first page that shows one does
/// not wait on the disk.
/// </summary>
public class WebViewWarmupService
{
    private static readonly string[] WarmupFiles =
    {
        "classic_todo_embed.html",
        "timepage_embed.html"
    };

    private bool _warmedUp;

    public async Task WarmupAsync()
    {
        if (_warmedUp)
        {
            return;
        }

        _warmedUp = true;
        foreach (var file in WarmupFiles)
        {
            try
            {
                await using var stream = await FileSystem.OpenAppPackageFileAsync(file);
                using var reader = new StreamReader(stream);
                await reader.ReadToEndAsync();
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Write("WebViewWarmup", ex);
            }
        }
    }
}
