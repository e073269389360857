/*
 * Builds the HTML page for the notification channels web view from two packaged files, an HTML
 * template and a script. Both are loaded once under a semaphore and kept in static fields. The
 * caller's state JSON is encoded as UTF-8 base64 and put, together with the script, into the
 * template's placeholder tokens.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace TodoReminderApp.Services;

public static class NotificationChannelsHtmlDocumentBuilder
{
    private static readonly SemaphoreSlim DocumentLock = new(1, 1);
    private static string? _cachedHtmlTemplate;
    private static string? _cachedScript;

    public static async Task<HtmlWebViewSource> BuildAsync(string stateJson)
    {
        if (string.IsNullOrWhiteSpace(_cachedHtmlTemplate) || string.IsNullOrWhiteSpace(_cachedScript))
        {
            await DocumentLock.WaitAsync();
            try
            {
                // Checked again inside the lock so only one caller reads the files. If either read
                // throws, the exception reaches the caller, and a later call retries because both
                // fields must be non-blank to skip loading.
                if (string.IsNullOrWhiteSpace(_cachedHtmlTemplate) || string.IsNullOrWhiteSpace(_cachedScript))
                {
                    _cachedHtmlTemplate = await ReadRawFileAsync("notification_channels_embed.html");
                    _cachedScript = await ReadRawFileAsync("notification_channels_embed.js");
                }
            }
            finally
            {
                DocumentLock.Release();
            }
        }

        // A null state becomes "{}". Base64 keeps the JSON's quotes and angle brackets from mixing
        // with the template markup.
        var stateBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(stateJson ?? "{}"));
        // Each Replace uses ordinal matching and replaces every occurrence of its token.
        var html = _cachedHtmlTemplate!
            .Replace("__NOTIFICATION_CHANNELS_SCRIPT__", _cachedScript, StringComparison.Ordinal)
            .Replace("__NOTIFICATION_CHANNELS_STATE_BASE64__", stateBase64, StringComparison.Ordinal);

        return new HtmlWebViewSource
        {
            Html = html
        };
    }

    private static async Task<string> ReadRawFileAsync(string fileName)
    {
        await using var stream = await FileSystem.OpenAppPackageFileAsync(fileName);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }
}
