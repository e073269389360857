namespace TodoReminderApp.ViewModels;

/// <summary>
/// How the pomodoro countdown is shown: the portrait card or the landscape flip clock.
/// </summary>
public enum PomodoroDisplayMode
{
    Portrait,
    Landscape
}
