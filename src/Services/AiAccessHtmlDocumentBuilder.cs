/*
 * Turns a state JSON string into an HtmlWebViewSource by filling two placeholders in a packaged
 * HTML template, one with a packaged script and one with the state. The two files are read once
 * and kept in static fields, and a one-slot semaphore guards the first load.
 */
using System.Text;
using Microsoft.Maui.Controls;

namespace TodoReminderApp.Services;

public static class AiAccessHtmlDocumentBuilder
{
    private static string? _cachedHtmlTemplate;
    private static string? _cachedScript;

    public static async Task<HtmlWebViewSource> BuildAsync(string stateJson)
    {
        // The first check skips the semaphore once both files are cached. The second check inside
        // the lock stops callers that were waiting from reading the files again.
        if (string.IsNullOrWhiteSpace(_cachedHtmlTemplate) || string.IsNullOrWhiteSpace(_cachedScript))
        {
            await DocumentLock.WaitAsync();
            try
            {
                if (string.IsNullOrWhiteSpace(_cachedHtmlTemplate) || string.IsNullOrWhiteSpace(_cachedScript))
                {
                    _cachedHtmlTemplate = await ReadRawFileAsync("ai_access_embed.html");
                    _cachedScript = await ReadRawFileAsync("ai_access_embed.js");
                }
            }
            finally
            {
                DocumentLock.Release();
            }
        }

        // Base64 output contains no quotes or angle brackets, so any JSON can go into the
        // template. A null state is encoded as "{}".
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(stateJson ?? "{}"));
        var html = _cachedHtmlTemplate!
            .Replace("__AI_ACCESS_SCRIPT__", _cachedScript!, StringComparison.Ordinal)
            .Replace("__AI_ACCESS_STATE_VALUE__", payload, StringComparison.Ordinal);

        return new HtmlWebViewSource
        {
            Html = html
        };
    }

    private static async Task<string> ReadRawFileAsync(string fileName)
    {
        await using var stream = await FileSystem.OpenAppPackageFileAsync(fileName);
        using var reader = new StreamReader(stream);
        return (await reader.ReadToEndAsync()) ?? string.Empty;
    }

    private static readonly SemaphoreSlim DocumentLock = new(1, 1);
}
