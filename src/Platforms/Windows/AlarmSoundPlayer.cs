namespace TodoReminderApp.Platforms.Windows;

/// <summary>
/// Stand-in for the Windows head's alarm sound, which the absent Windows host would play; here
/// the alarm is written to the console.
/// </summary>
public static class AlarmSoundPlayer
{
    public static void Start()
    {
        Console.WriteLine("Alarm sound started.");
    }
}
