/*
 * Builds the HTML page for a WebView from an HTML template and a script read from the app package.
 * Both files are loaded once and cached in static fields, with a semaphore guarding that first
 * load. Each call then inserts the script and a Base64 copy of the given state JSON into the
 * template's placeholder tokens.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TodoReminderApp.Services;

[SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "Cross-platform WebView HTML source creation.")]
public static class StickyNotesHtmlDocumentBuilder
{
    private static string _cachedHtmlTemplate;
    private static string _cachedScript;
    private static readonly SemaphoreSlim DocumentLock = new SemaphoreSlim(1, 1);

    public static async Task<HtmlWebViewSource> BuildAsync(string stateJson)
    {
        // Checked first without the lock so later calls skip it, then again inside the lock so
        // concurrent first callers read the files only once.
        if (string.IsNullOrWhiteSpace(_cachedHtmlTemplate) || string.IsNullOrWhiteSpace(_cachedScript))
        {
            await DocumentLock.WaitAsync();
            try
            {
                if (string.IsNullOrWhiteSpace(_cachedHtmlTemplate) || string.IsNullOrWhiteSpace(_cachedScript))
                {
                    _cachedHtmlTemplate = await ReadRawFileAsync("sticky_notes_embed.html");
                    _cachedScript = await ReadRawFileAsync("sticky_notes_embed.js");
                }
            }
            finally
            {
                DocumentLock.Release();
            }
        }

        // A null state becomes "{}". Base64 text holds no quotes or angle brackets, so it can sit
        // inside the markup as is.
        string stateBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(stateJson ?? "{}"));
        // The ordinal Replace swaps every occurrence of each token, matching case exactly.
        string html = _cachedHtmlTemplate
            .Replace("__STICKY_NOTES_SCRIPT__", _cachedScript, StringComparison.Ordinal)
            .Replace("__STICKY_NOTES_STATE_BASE64__", stateBase64, StringComparison.Ordinal);

        return new HtmlWebViewSource
        {
            Html = html
        };
    }

    private static async Task<string> ReadRawFileAsync(string fileName)
    {
        // The package stream and its reader are both disposed when the read finishes.
        await using var stream = await FileSystem.OpenAppPackageFileAsync(fileName);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }
}
