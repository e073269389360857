/*
 * Turns a packaged app file into a base64 data URL for embedding in HTML and caches the result by
 * file name, ignoring case. A cache hit returns without locking. A miss takes a single-slot
 * semaphore, reads and encodes the file, and picks the MIME type from the extension.
 */
using System.Collections.Concurrent;
using Microsoft.Maui.Storage;

namespace TodoReminderApp.Services;

public static class NotificationChannelHtmlIconService
{
    public static async Task<string> GetDataUrlAsync(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return string.Empty;
        }

        if (Cache.TryGetValue(fileName, out var cached))
        {
            return cached;
        }

        await CacheLock.WaitAsync();
        try
        {
            // Checked again after acquiring the lock, because another caller may have loaded this
            // file while this one waited.
            if (Cache.TryGetValue(fileName, out cached))
            {
                return cached;
            }

            await using var stream = await FileSystem.OpenAppPackageFileAsync(fileName);
            using var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream);

            var base64 = Convert.ToBase64String(memoryStream.ToArray());
            // An unlisted extension falls back to application/octet-stream.
            var mimeType = Path.GetExtension(fileName).ToLowerInvariant() switch
            {
                ".webp" => "image/webp",
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".svg" => "image/svg+xml",
                _ => "application/octet-stream"
            };

            cached = $"data:{mimeType};base64,{base64}";
            Cache[fileName] = cached;
            return cached;
        }
        catch
        {
            // Any read failure returns an empty string and is not cached, so a later call tries
            // again.
            return string.Empty;
        }
        finally
        {
            CacheLock.Release();
        }
    }

    private static readonly SemaphoreSlim CacheLock = new(1, 1);
    private static readonly ConcurrentDictionary<string, string> Cache = new(StringComparer.OrdinalIgnoreCase);
}
