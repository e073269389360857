/*
 * Builds the community post-detail web view page. The packaged template and script are read once
 * and cached, guarded by a semaphore with a re-check inside the lock. Each call then fills the
 * template's markers with the caller's state JSON, always embedded as UTF-8 Base64, and with the
 * script.
 */
using System.Text;
using Microsoft.Maui.Controls;

namespace TodoReminderApp.Services;

public static class CommunityPostDetailHtmlDocumentBuilder
{
    private static string? _cachedHtmlTemplate;
    private static string? _cachedScript;
    private static readonly SemaphoreSlim DocumentLock = new(1, 1);

    public static async Task<HtmlWebViewSource> BuildAsync(string stateJson)
    {
        if (string.IsNullOrWhiteSpace(_cachedHtmlTemplate) || string.IsNullOrWhiteSpace(_cachedScript))
        {
            await DocumentLock.WaitAsync();
            try
            {
                if (string.IsNullOrWhiteSpace(_cachedHtmlTemplate) || string.IsNullOrWhiteSpace(_cachedScript))
                {
                    _cachedHtmlTemplate = await ReadRawFileAsync("community_post_detail.html");
                    _cachedScript = await ReadRawFileAsync("community_post_detail.js");
                }
            }
            finally
            {
                DocumentLock.Release();
            }
        }

        // A null stateJson is encoded as {}. Base64 output holds only letters, digits, +, / and =,
        // so quotes or tags in the JSON do not appear literally in the page.
        var encodedState = Convert.ToBase64String(Encoding.UTF8.GetBytes(stateJson ?? "{}"));
        // Ordinal replacement matches the markers exactly. The state goes in first, so the
        // inserted script is left as it was read.
        var document = _cachedHtmlTemplate!
            .Replace("__COMMUNITY_POST_DETAIL_STATE_BASE64__", encodedState, StringComparison.Ordinal)
            .Replace("__COMMUNITY_POST_DETAIL_SCRIPT__", _cachedScript!, StringComparison.Ordinal);

        return new HtmlWebViewSource { Html = document };
    }

    private static async Task<string> ReadRawFileAsync(string fileName)
    {
        await using var stream = await FileSystem.OpenAppPackageFileAsync(fileName);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }
}
