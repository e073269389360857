using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Plugin.LocalNotification;
using TodoReminderApp.HeadlessHost;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Tests;

public class PomodoroWeatherTests
{
    /// <summary>Stands in for the timer pages: keeps the query the route was opened with.</summary>
    private sealed class QueryPage : ContentPage, IQueryAttributable
    {
        public IDictionary<string, object> Query { get; private set; } = new Dictionary<string, object>();
        /// <summary>
        /// A fresh copy replaces the initially empty dictionary, so Query.Count &gt; 0 is the
        /// signal the wait conditions use to tell that navigation delivered its parameters.
        /// </summary>
        public void ApplyQueryAttributes(IDictionary<string, object> query) => Query = new Dictionary<string, object>(query);
    }

    /// <summary>
    /// Returns the dispatcher's task, so awaiting it waits until the action has run on the UI
    /// thread. The ! means a NullReferenceException if the headless platform has not set a
    /// dispatcher.
    /// </summary>
    private static Task OnUi(Action action) => HeadlessPlatform.Dispatcher!.DispatchAsync(action);

    [Fact]
    public async Task Pomodoro_setup_clamps_the_minutes_and_start_opens_the_chosen_timer_with_minutes_and_shake()
    {
        var vm = new PomodoroViewModel();
        var shell = (Shell)await TestHost.ShowAsync(new ContentPage { BindingContext = vm }, inShell: true);
        TestHost.RegisterRoute("PomodoroPortraitTimerPage", () => new QueryPage());
        TestHost.RegisterRoute("PomodoroLandscapeTimerPage", () => new QueryPage());

        // The preset accepts a string here and an int below. From 5, six decrements would reach -1
        // but stop at 1, which shows the lower bound is 1.
        vm.SetDurationPresetCommand.Execute("5");
        for (var i = 0; i < 6; i++)
            vm.DecreaseDurationCommand.Execute(null);
        Assert.Equal(1, vm.DurationMinutes);
        // 500 plus one increment ends at 180, which shows the upper bound is 180 whatever the
        // preset asks for.
        vm.SetDurationPresetCommand.Execute(500);
        vm.IncreaseDurationCommand.Execute(null);
        Assert.Equal(180, vm.DurationMinutes);

        vm.SetDurationPresetCommand.Execute("15");
        vm.EnablePortraitShake = true;
        // Runs on the UI thread because the command navigates the Shell.
        await OnUi(() => vm.StartPomodoroCommand.Execute(null));
        await TestHost.WaitUntilAsync(() => shell.CurrentPage is QueryPage { Query.Count: > 0 });
        var portrait = (QueryPage)shell.CurrentPage;
        Assert.Contains("PomodoroPortraitTimerPage", shell.CurrentState.Location.OriginalString);
        Assert.Equal("15", portrait.Query["minutes"]);
        // The shake flag arrives as text, the bool's ToString form "True".
        Assert.Equal("True", portrait.Query["shake"]);

        vm.SelectLandscapeModeCommand.Execute(null);
        Assert.True(vm.IsLandscapeModeSelected);
        await OnUi(() => vm.StartPomodoroCommand.Execute(null));
        // The page != portrait check keeps the earlier portrait page, which already has a query,
        // from satisfying the wait.
        await TestHost.WaitUntilAsync(() => shell.CurrentPage is QueryPage page && page != portrait && page.Query.Count > 0);
        Assert.Contains("PomodoroLandscapeTimerPage", shell.CurrentState.Location.OriginalString);
        Assert.Equal("15", ((QueryPage)shell.CurrentPage).Query["minutes"]);
    }

    [Fact]
    public async Task Pomodoro_timer_counts_down_pauses_continues_resets_and_at_zero_notifies_and_completes()
    {
        await TestHost.ShowAsync(new ContentPage());
        var vm = await HeadlessPlatform.Dispatcher!.DispatchAsync(() => new PomodoroTimerViewModel(new NotificationService()));
        PomodoroTimerCompletedEventArgs? completed = null;
        // Subscribed before Initialize so the completion event cannot be missed.
        vm.TimerCompleted += (_, e) => completed = e;

        // Initialize with 1 minute starts the countdown at once, so the first tick shows 00:59.
        await OnUi(() => vm.Initialize(1, PomodoroDisplayMode.Landscape));
        Assert.True(vm.IsRunning);
        Assert.True(vm.IsLandscapeMode);
        await TestHost.WaitUntilAsync(() => vm.DisplayTime == "00:59");

        await OnUi(() => vm.ToggleTimerCommand.Execute(null));
        Assert.False(vm.IsRunning);
        var paused = vm.RemainingTime;
        // A 600 ms pause must leave RemainingTime unchanged while paused.
        await Task.Delay(600);
        Assert.Equal(paused, vm.RemainingTime);
        await OnUi(() => vm.ToggleTimerCommand.Execute(null));
        Assert.True(vm.IsRunning);

        // Reset stops the timer and restores the full one-minute duration and the ready status
        // text.
        await OnUi(() => vm.ResetCommand.Execute(null));
        Assert.False(vm.IsRunning);
        Assert.Equal(TimeSpan.FromMinutes(1), vm.RemainingTime);
        Assert.Equal(LocalizationService.Instance.Get("Pomodoro_TimerReady"), vm.StatusText);

        // The countdown reads the clock against its end time: bring the end time to within a second.
        await OnUi(() =>
        {
            vm.ToggleTimerCommand.Execute(null);
            // Set in the same dispatched action right after the toggle restarts the timer, so the
            // running countdown reads this end time, finishes within about a second and raises
            // TimerCompleted.
            typeof(PomodoroTimerViewModel).GetField("_targetEndTimeUtc", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(vm, DateTime.UtcNow.AddSeconds(1));
        });
        await TestHost.WaitUntilAsync(() => completed != null);
        Assert.False(vm.IsRunning);
        Assert.Equal("00:00", vm.DisplayTime);
        // The local notification must carry the same title and message as the completion event.
        Assert.Contains(LocalNotificationCenter.Current.ShownNotifications, n => n.Title == completed!.Title && n.Description == completed.Message);
    }

    [Fact]
    public async Task Landscape_reset_pressed_while_a_tick_flips_the_cards_leaves_them_at_the_timer_time()
    {
        await TestHost.ShowAsync(new ContentPage());
        var vm = await HeadlessPlatform.Dispatcher!.DispatchAsync(() => new PomodoroTimerViewModel(new NotificationService()));
        var page = await HeadlessPlatform.Dispatcher!.DispatchAsync(() => new Views.PomodoroLandscapeTimerPage(vm));
        // Applied before the page is shown, so the page starts a one-minute timer when it appears.
        page.ApplyQueryAttributes(new Dictionary<string, object> { ["minutes"] = "1" });
        var resetDuringFlip = false;
        // The page hears the first tick's digits first and starts flipping; Reset is pressed within that tick.
        vm.PropertyChanged += (_, e) =>
        {
            // IsRunning is true only for a tick's change, not the one Reset causes. The flag makes
            // Reset fire once.
            if (e.PropertyName == nameof(PomodoroTimerViewModel.SecondOnesDigit) && vm.IsRunning && !resetDuringFlip)
            {
                resetDuringFlip = true;
                // Reset runs inside the tick's property-changed notification, while the page is
                // mid-flip on that tick's digits.
                vm.ResetCommand.Execute(null);
            }
        };
        await TestHost.ShowAsync(page);
        await TestHost.WaitUntilAsync(() => resetDuringFlip);
        var refreshPending = typeof(Views.PomodoroLandscapeTimerPage).GetField("_digitRefreshPending", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Waits until the page clears its private pending-refresh flag, meaning any deferred card
        // update has been applied.
        await TestHost.WaitUntilAsync(() => !(bool)refreshPending.GetValue(page)!);

        // Reads the top and bottom label of each card in display order, giving eight characters.
        var cards = await HeadlessPlatform.Dispatcher.DispatchAsync(() => string.Concat(
            from card in new[] { "MinuteTens", "MinuteOnes", "SecondTens", "SecondOnes" }
            from half in new[] { "Top", "Bottom" }
            select page.FindByName<Label>(card + half + "Label").Text));
        Assert.Equal("01:00", vm.DisplayTime);
        // 01:00 with both halves of each card equal: minute tens 0,0, minute ones 1,1, second tens
        // 0,0 and second ones 0,0 give 00110000.
        Assert.Equal("00110000", cards);
    }

    [Fact]
    public async Task Weather_by_address_by_city_with_the_asked_sections_and_a_failed_answer()
    {
        using var services = await TestHost.CreateServicesAsync();
        var localizer = LocalizationService.Instance;
        var vm = new WeatherForecastViewModel(services.GetRequiredService<WeatherService>());

        // The search finishes asynchronously, so the helper waits for IsBusy to clear before the
        // asserts.
        async Task SearchAsync()
        {
            vm.SearchCommand.Execute(null);
            await TestHost.WaitUntilAsync(() => !vm.IsBusy);
        }

        // The first load uses no city. Its title must be a real place, not the fallback text, and
        // becomes the default location. Hourly data is not loaded by default.
        await vm.EnsureLoadedAsync();
        Assert.True(vm.HasCurrent);
        Assert.NotEqual(localizer.Get("Weather_LocationFallback"), vm.LocationTitle);
        Assert.Equal(vm.LocationTitle, vm.DefaultWeatherLocation);
        Assert.True(vm.HasForecast);
        Assert.False(vm.HasHourly);

        // A city plus the hourly and indices sections are requested. Minutely is not, so
        // HasMinutely stays false.
        vm.City = "上海";
        vm.UseHourly = true;
        vm.UseIndices = true;
        await SearchAsync();
        Assert.Equal("黄浦区", vm.LocationTitle);
        Assert.Contains(vm.CurrentDetails, d => d.Value == "上海市");
        Assert.Contains(" C", vm.CurrentSummary);
        // The counts are those the server answers for this city: 4 forecast days, 24 hours and 3
        // indices.
        Assert.Equal(4, vm.ForecastItems.Count);
        Assert.Equal(24, vm.HourlyItems.Count);
        Assert.Equal(3, vm.IndicesItems.Count);
        Assert.False(vm.HasMinutely);
        Assert.NotEmpty(vm.ForecastItems[0].Details);
        var reportTime = vm.CurrentDetails.Single(d => d.Key == localizer.Get("WeatherKey_report_time")).Value;
        // The status message is the localized "updated at" format filled with the report time
        // shown in the current details.
        Assert.Equal(localizer.Format("Weather_UpdatedAtFormat", reportTime), vm.StatusMessage);

        // With this adcode the search fails, and the failure clears the current conditions and the
        // forecast as well as setting the failed message.
        vm.Adcode = "999999";
        await SearchAsync();
        Assert.Equal(localizer.Get("Weather_LoadFailed"), vm.StatusMessage);
        Assert.False(vm.HasCurrent);
        Assert.Empty(vm.ForecastItems);
    }
    [Fact]
    public async Task Weather_reminder_opens_the_editor_for_the_place_and_saving_creates_a_weather_todo()
    {
        using var services = await TestHost.CreateServicesAsync();
        var store = (await TestHost.ServerAsync()).Store;
        var user = await TestHost.SignInNewUserAsync(services);
        // The editor route gets its view model from the same provider, so saving uses the
        // signed-in user's session.
        TestHost.RegisterRoute("AddEditTodoPage", () => new ContentPage { BindingContext = services.GetRequiredService<AddEditTodoViewModel>() });
        var vm = new WeatherForecastViewModel(services.GetRequiredService<WeatherService>()) { City = "New York" };
        await TestHost.ShowAsync(new ContentPage { BindingContext = vm }, inShell: true);

        // Run on the UI thread because the command navigates to the editor route.
        await OnUi(() => vm.AddWeatherReminderCommand.Execute(null));
        await TestHost.WaitUntilAsync(() => Shell.Current.CurrentPage.BindingContext is AddEditTodoViewModel);
        var editor = (AddEditTodoViewModel)Shell.Current.CurrentPage.BindingContext;
        // The editor opens already marked as a weather reminder for the view model's city.
        Assert.True(editor.IsWeatherReminder);
        Assert.Equal("New York", editor.WeatherLocation);

        await OnUi(() => editor.SaveCommand.Execute(null));
        // Saving is checked on the server store, not on the client.
        await TestHost.WaitUntilAsync(() => store.GetTodos(user.Id, false).Any(t => t.IsWeatherReminder && t.WeatherLocation == "New York"));
    }
}
