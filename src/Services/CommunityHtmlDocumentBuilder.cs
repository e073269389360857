/*
 * Produces the community web view page from a packaged HTML template and script, both read once
 * and cached behind a semaphore with a second check inside. Each call writes the script and the
 * caller's state JSON, encoded as UTF-8 Base64, into the template's markers. The cached template
 * itself is never modified, so every call starts from the same text.
 */
using System.Text;
using Microsoft.Maui.Controls;

namespace TodoReminderApp.Services;

public static class CommunityHtmlDocumentBuilder
{
    private static string? _cachedHtmlTemplate;
    private static string? _cachedScript;
    private static readonly SemaphoreSlim DocumentLock = new(1, 1);

    public static async Task<HtmlWebViewSource> BuildAsync(string stateJson, bool embedInitialState = true)
    {
        if (string.IsNullOrWhiteSpace(_cachedHtmlTemplate) || string.IsNullOrWhiteSpace(_cachedScript))
        {
            await DocumentLock.WaitAsync();
            try
            {
                if (string.IsNullOrWhiteSpace(_cachedHtmlTemplate) || string.IsNullOrWhiteSpace(_cachedScript))
                {
                    _cachedHtmlTemplate = await ReadRawFileAsync("community_embed.html");
                    _cachedScript = await ReadRawFileAsync("community_embed.js");
                }
            }
            finally
            {
                DocumentLock.Release();
            }
        }

        // With embedInitialState false the state marker becomes an empty string. A null stateJson
        // is encoded as {}, which gives e30=.
        var encodedState = embedInitialState
            ? Convert.ToBase64String(Encoding.UTF8.GetBytes(stateJson ?? "{}"))
            : string.Empty;

        // The state is replaced before the script is inserted, so text inside the script is never
        // touched by the state replacement.
        var document = _cachedHtmlTemplate!
            .Replace("__COMMUNITY_STATE_BASE64__", encodedState, StringComparison.Ordinal)
            .Replace("__COMMUNITY_SCRIPT__", _cachedScript!, StringComparison.Ordinal);

        return new HtmlWebViewSource { Html = document };
    }

    private static async Task<string> ReadRawFileAsync(string fileName)
    {
        await using var stream = await FileSystem.OpenAppPackageFileAsync(fileName);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }
}
