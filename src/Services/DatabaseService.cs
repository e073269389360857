using System.Text.Json;
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

/// <summary>
/// The local task store: a JSON file in the app data folder; no file means no tasks.
/// </summary>
public class DatabaseService : IDatabaseService
{
    private static string StorePath => Path.Combine(FileSystem.AppDataDirectory, "tasks.json");

    public async Task<IEnumerable<TaskItem>> GetTasksAsync()
    {
        if (!File.Exists(StorePath))
        {
            return Array.Empty<TaskItem>();
        }

        await using var stream = File.OpenRead(StorePath);
        return await JsonSerializer.DeserializeAsync<List<TaskItem>>(stream) ?? new List<TaskItem>();
    }
}
