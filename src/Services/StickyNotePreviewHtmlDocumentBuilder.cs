using System.Text;

namespace TodoReminderApp.Services;

/// <summary>
/// The preview window's document: sticky_note_preview_embed.html with its script and the note's
/// preview state (Base64 of UTF-8 JSON) put in, as StickyNotesHtmlDocumentBuilder does for the list.
/// </summary>
public static class StickyNotePreviewHtmlDocumentBuilder
{
    private static string? _cachedHtmlTemplate;
    private static string? _cachedScript;
    private static readonly SemaphoreSlim DocumentLock = new(1, 1);

    public static async Task<HtmlWebViewSource> BuildAsync(string stateJson)
    {
        // Blank files count as not loaded; the lock makes concurrent first calls read them once.
        if (string.IsNullOrWhiteSpace(_cachedHtmlTemplate) || string.IsNullOrWhiteSpace(_cachedScript))
        {
            await DocumentLock.WaitAsync();
            try
            {
                if (string.IsNullOrWhiteSpace(_cachedHtmlTemplate) || string.IsNullOrWhiteSpace(_cachedScript))
                {
                    _cachedHtmlTemplate = await ReadRawFileAsync("sticky_note_preview_embed.html");
                    _cachedScript = await ReadRawFileAsync("sticky_note_preview_embed.js");
                }
            }
            finally
            {
                DocumentLock.Release();
            }
        }

        // The script goes in first, so a state placeholder inside the script is also replaced.
        var stateBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(stateJson ?? "{}"));
        return new HtmlWebViewSource
        {
            Html = _cachedHtmlTemplate
                .Replace("__STICKY_NOTE_PREVIEW_SCRIPT__", _cachedScript, StringComparison.Ordinal)
                .Replace("__STICKY_NOTE_PREVIEW_STATE_BASE64__", stateBase64, StringComparison.Ordinal)
        };
    }

    private static async Task<string> ReadRawFileAsync(string fileName)
    {
        await using var stream = await FileSystem.OpenAppPackageFileAsync(fileName);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }
}
