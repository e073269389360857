/*
 * Builds the HTML page for the classic to-do web view by inlining a packaged script into a
 * packaged HTML template at its __CLASSIC_SCRIPT__ marker. The combined page is read from the app
 * package once and cached in a static field. A semaphore with a second check inside it keeps
 * concurrent first calls from loading the page twice.
 */
using Microsoft.Maui.Controls;

namespace TodoReminderApp.Services;

public static class ClassicTodoHtmlDocumentBuilder
{
    private static string? _cachedHtml;
    private static readonly SemaphoreSlim DocumentLock = new(1, 1);

    public static async Task<HtmlWebViewSource> BuildAsync()
    {
        if (string.IsNullOrWhiteSpace(_cachedHtml))
        {
            await DocumentLock.WaitAsync();
            try
            {
                if (string.IsNullOrWhiteSpace(_cachedHtml))
                {
                    var htmlTemplate = await ReadRawFileAsync("classic_todo_embed.html");
                    var script = await ReadRawFileAsync("classic_todo_embed.js");
                    _cachedHtml = htmlTemplate.Replace("__CLASSIC_SCRIPT__", script);
                }
            }
            finally
            {
                DocumentLock.Release();
            }
        }

        return new HtmlWebViewSource { Html = _cachedHtml };
    }

    private static async Task<string> ReadRawFileAsync(string fileName)
    {
        await using var stream = await FileSystem.OpenAppPackageFileAsync(fileName);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }
}
