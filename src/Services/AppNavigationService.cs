/*
 * Maps short target keys to Shell routes and navigates there on the main thread. A null or unknown
 * target completes without navigating. Each route is prefixed with ///, so Shell treats it as an
 * absolute route and resets the navigation stack to that page instead of pushing it.
 */
namespace TodoReminderApp.Services;

public sealed class AppNavigationService
{
    public const string TodoListTarget = "todo";
    public const string StickyNotesTarget = "stickynotes";
    public const string PomodoroTarget = "pomodoro";
    public const string GroupsTarget = "groups";
    public const string CommunityTarget = "community";
    public const string ProfileTarget = "profile";
    public const string PlansTarget = "plans";
    public const string WeatherTarget = "weather";

    public Task NavigateToAsync(string? target)
    {
        return target switch
        {
            TodoListTarget => NavigateToRootAsync("TodoListPage"),
            StickyNotesTarget => NavigateToRootAsync("StickyNotesPage"),
            PomodoroTarget => NavigateToRootAsync("PomodoroPage"),
            GroupsTarget => NavigateToRootAsync("GroupsPage"),
            CommunityTarget => NavigateToRootAsync("CommunityPage"),
            ProfileTarget => NavigateToRootAsync("PersonalPage"),
            PlansTarget => NavigateToRootAsync("ProSubscriptionPage"),
            WeatherTarget => NavigateToRootAsync("WeatherForecastPage"),
            _ => Task.CompletedTask
        };
    }

    private static Task NavigateToRootAsync(string route)
    {
        // Marshaling to the main thread lets callers on background threads navigate; Shell.Current
        // must already exist when this runs.
        return MainThread.InvokeOnMainThreadAsync(() => Shell.Current.GoToAsync($"///{route}"));
    }
}
