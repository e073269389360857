namespace TodoReminderApp.Services;

/// <summary>
/// Turns a task id into a stable alarm id (FNV-1a), the same on every run.
/// </summary>
public static class TaskIdHasher
{
    public static int GetAlarmId(string id)
    {
        unchecked
        {
            var hash = 2166136261u;
            foreach (var ch in id ?? string.Empty)
            {
                hash = (hash ^ ch) * 16777619u;
            }

            return (int)(hash & 0x7FFFFFFF);
        }
    }
}
