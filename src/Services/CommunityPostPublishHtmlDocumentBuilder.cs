/*
 * Builds the WebView document for publishing a community post. The packaged HTML template and
 * script are read once and kept in static fields shared by every call. Each call then puts the
 * Base64 of the state's UTF-8 JSON and the script into the template's two tokens. The semaphore
 * makes concurrent first calls read the files only once, and the outer check lets later calls skip
 * the lock.
 */
using System.Text;
using Microsoft.Maui.Controls;

namespace TodoReminderApp.Services;

public static class CommunityPostPublishHtmlDocumentBuilder
{
    private static string? _cachedHtmlTemplate;
    private static string? _cachedScript;
    private static readonly SemaphoreSlim DocumentLock = new(1, 1);

    /// <summary>
    /// Like CommunityPostDetailHtmlDocumentBuilder; with no state the placeholder becomes empty and
    /// the page waits for renderCommunityPostPublishFromBase64.
    /// </summary>
    public static async Task<HtmlWebViewSource> BuildAsync(string? stateJson = null)
    {
        // A blank template or script counts as not loaded, so the files are read again on the next
        // call.
        if (string.IsNullOrWhiteSpace(_cachedHtmlTemplate) || string.IsNullOrWhiteSpace(_cachedScript))
        {
            await DocumentLock.WaitAsync();
            try
            {
                // Checked again under the lock because another caller may have filled the cache
                // while this one waited.
                if (string.IsNullOrWhiteSpace(_cachedHtmlTemplate) || string.IsNullOrWhiteSpace(_cachedScript))
                {
                    _cachedHtmlTemplate = await ReadRawFileAsync("community_post_publish.html");
                    _cachedScript = await ReadRawFileAsync("community_post_publish.js");
                }
            }
            finally
            {
                // Released in finally, so a failed read lets later calls try again instead of
                // waiting forever.
                DocumentLock.Release();
            }
        }

        // For example, state "{}" has the UTF-8 bytes 0x7B 0x7D, which encode as "e30=".
        var encodedState = stateJson is null ? string.Empty : Convert.ToBase64String(Encoding.UTF8.GetBytes(stateJson));
        // The state token is replaced first, so the inserted script text is never scanned for it.
        var document = _cachedHtmlTemplate!
            .Replace("__COMMUNITY_POST_PUBLISH_STATE_BASE64__", encodedState, StringComparison.Ordinal)
            .Replace("__COMMUNITY_POST_PUBLISH_SCRIPT__", _cachedScript!, StringComparison.Ordinal);

        return new HtmlWebViewSource { Html = document };
    }

    private static async Task<string> ReadRawFileAsync(string fileName)
    {
        await using var stream = await FileSystem.OpenAppPackageFileAsync(fileName);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }
}
