/*
 * Builds an HTML document for a web view by reading an HTML template and a script from the app
 * package and putting the script text in place of a placeholder. The merged HTML is cached per
 * template, script and placeholder combination, so later calls skip the file reads. A semaphore
 * serializes building, so concurrent first calls read the files only once.
 */
using Microsoft.Maui.Storage;

namespace TodoReminderApp.Services;

public static class TimepageHtmlDocumentBuilder
{
    private static readonly SemaphoreSlim DocumentLock = new(1, 1);
    /// <summary>
    /// Keys compare case-insensitively, so file names that differ only in letter case share one
    /// cache entry.
    /// </summary>
    private static readonly Dictionary<string, string> CachedHtmlByKey = new(StringComparer.OrdinalIgnoreCase);

    public static async Task<HtmlWebViewSource> BuildAsync()
    {
        return await BuildAsync("timepage_embed.html", "timepage_embed.js", "__TIMEPAGE_SCRIPT__");
    }

    public static async Task<HtmlWebViewSource> BuildAsync(
        string htmlTemplateFileName,
        string scriptFileName,
        string scriptPlaceholder)
    {
        var cacheKey = $"{htmlTemplateFileName}|{scriptFileName}|{scriptPlaceholder}";
        // The first check runs without the lock. The same check is repeated under the lock so a
        // caller that waited reuses the HTML the first caller stored. A cached empty or whitespace
        // value counts as missing and is rebuilt.
        if (!CachedHtmlByKey.TryGetValue(cacheKey, out var html) || string.IsNullOrWhiteSpace(html))
        {
            await DocumentLock.WaitAsync();
            try
            {
                if (!CachedHtmlByKey.TryGetValue(cacheKey, out html) || string.IsNullOrWhiteSpace(html))
                {
                    var htmlTemplate = await ReadRawFileAsync(htmlTemplateFileName);
                    var script = await ReadRawFileAsync(scriptFileName);
                    // Replace substitutes every occurrence of the placeholder, not just the first.
                    html = htmlTemplate.Replace(scriptPlaceholder, script);
                    CachedHtmlByKey[cacheKey] = html;
                }
            }
            finally
            {
                DocumentLock.Release();
            }
        }

        return new HtmlWebViewSource { Html = html };
    }

    private static async Task<string> ReadRawFileAsync(string fileName)
    {
        await using var stream = await FileSystem.OpenAppPackageFileAsync(fileName);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }
}
