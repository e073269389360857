/*
 * Appends timestamped entries to startup-error.log in the app data directory, and the exception
 * overload writes ToString so stack traces are kept. Both Write overloads go through WriteCore,
 * which serializes writers with a lock and swallows write failures so they do not reach the
 * caller.
 */
using Microsoft.Maui.Storage;
using System.Text;

namespace TodoReminderApp.Services;

public static class StartupDiagnostics
{
    private static readonly object SyncRoot = new();
    private static readonly string LogPath = Path.Combine(
        FileSystem.AppDataDirectory,
        "startup-error.log");

    public static string CurrentLogPath => LogPath;

    public static void Write(string scope, Exception exception)
    {
        WriteCore(scope, exception.ToString());
    }

    public static void Write(string scope, string message)
    {
        WriteCore(scope, message);
    }

    private static void WriteCore(string scope, string content)
    {
        try
        {
            lock (SyncRoot)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                var builder = new StringBuilder();
                builder.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {scope}");
                builder.AppendLine(content);
                // A line of 80 dashes separates consecutive entries in the file.
                builder.AppendLine(new string('-', 80));
                File.AppendAllText(LogPath, builder.ToString(), Encoding.UTF8);
            }
        }
        catch
        {
            // ignore logging failures
        }
    }
}
