/*
 * At startup clears overlay notifications and, for each pending task in the database, schedules a
 * local notification or, if it is due within seconds, shows an alert with alarm sound. Failures
 * there are swallowed, so the splash page is always set and four seconds later replaced by the
 * login page. NavigateToMainAsync later swaps in the shell and starts both reminder services.
 */
using TodoReminderApp.Services;
using Microsoft.Extensions.DependencyInjection;
using TodoReminderApp.Platforms.Windows;
using TodoReminderApp.Views; // SplashScreen için gerekli
using TodoReminderApp.Models;

namespace TodoReminderApp;

public partial class App : Application
{
    private readonly IServiceProvider _services;

    public App(IServiceProvider serviceProvider)
    {
        InitializeComponent();
        _services = serviceProvider;
        try
        {
            try
            {
                var svc = serviceProvider.GetRequiredService<TodoReminderApp.Services.IOverlayNotificationService>();
                (svc as TodoReminderApp.Platforms.Windows.OverlayNotificationService)?.ClearAll();
            }
            catch { }
            try
            {
                // Blocks the constructor until the task list is loaded; running the call on the
                // thread pool keeps its continuations off the UI thread that is waiting here.
                var tasks = System.Threading.Tasks.Task.Run(() => serviceProvider.GetRequiredService<IDatabaseService>().GetTasksAsync()).GetAwaiter().GetResult();
                foreach (var t in tasks)
                {
                    if (string.Equals(t.Status, "Pending", StringComparison.OrdinalIgnoreCase))
                    {
                        // Times are compared with DateTime.Now, so UTC values are converted; Local
                        // and Unspecified values are used as stored.
                        var local = t.ReminderTime.Kind == DateTimeKind.Utc ? t.ReminderTime.ToLocalTime() : t.ReminderTime;
                        // A past Daily or Weekly reminder is moved forward to its next occurrence.
                        var repeat = t.RepeatType == TaskItem.TaskRepeatType.Daily ? TimeSpan.FromDays(1) :
                                     t.RepeatType == TaskItem.TaskRepeatType.Weekly ? TimeSpan.FromDays(7) : (TimeSpan?)null;
                        // Reminders at most 10 seconds late are not moved, so they still reach the
                        // immediate-alert branch below.
                        if (repeat.HasValue && (local - DateTime.Now).TotalSeconds <= -10)
                            local = local.AddTicks(((DateTime.Now - local).Ticks / repeat.Value.Ticks + 1) * repeat.Value.Ticks);
                        var delay = local - DateTime.Now;
                        // Reminders more than 5 seconds ahead and under about ten years away are
                        // scheduled; a past one-off reminder more than 10 seconds late matches
                        // neither branch and is skipped.
                        if (delay.TotalSeconds > 5 && delay.TotalDays < 3650)
                        {
                            Plugin.LocalNotification.LocalNotificationCenter.Current.Show(new Plugin.LocalNotification.NotificationRequest
                            {
                                NotificationId = TaskIdHasher.GetAlarmId(t.Id),
                                Title = "Task Reminder",
                                Description = $"Reminder: {t.Name}",
                                Schedule = new Plugin.LocalNotification.NotificationRequestSchedule
                                {
                                    NotifyTime = local,
                                    NotifyRepeatInterval = repeat
                                }
                                ,CategoryType = Plugin.LocalNotification.NotificationCategoryType.Alarm
                            });
                        }
                        else if (delay.TotalSeconds <= 5 && delay.TotalSeconds > -10)
                        {
                            // The alert runs half a second later on the UI thread; if no window
                            // page exists by then, nothing is shown.
                            Task.Delay(500).ContinueWith(_ =>
                            {
                                Microsoft.Maui.Controls.Application.Current?.Dispatcher.Dispatch(() =>
                                {
                                    var current = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page;
                                    if (current != null)
                                    {
                                        current.DisplayAlert("Task Reminder", $"Reminder: {t.Name}", "OK");
                                        TodoReminderApp.Platforms.Windows.AlarmSoundPlayer.Start();
                                    }
                                });
                            });
                        }
                    }
                }
            }
            catch { }
            // Runs even when the task step above failed, since that step has its own catch.
            serviceProvider.GetRequiredService<INotificationService>().Initialize();
        }
        catch { }
        MainPage = new SplashScreen(); // Splash screen ile başlat
        
        // Uygulama başladıktan sonra gerçek ana sayfaya geçiş yap
        _ = Task.Run(async () => 
        {
            await Task.Delay(4000); // 4 saniye bekle (splash screen'in daha uzun görünmesi için)
            
            Microsoft.Maui.Controls.Application.Current?.Dispatcher.Dispatch(() =>
            {
                // Gerçek ana sayfaya geç
                NavigateToLogin();
            });
        });
    }

    /// <summary>
    /// After sign-in: the main UI (a new AppShell), then the live (SignalR) and the polled
    /// reminders, which nothing else starts.
    /// </summary>
    public async Task NavigateToMainAsync()
    {
        await MainThread.InvokeOnMainThreadAsync(() => MainPage = new AppShell());
        // Each start is awaited in order, so an exception from the SignalR start keeps the
        // reminder service from starting and reaches the caller.
        await _services.GetRequiredService<SignalRService>().StartAsync();
        await _services.GetRequiredService<IReminderService>().StartAsync();
    }

    /// <summary>
    /// At start and after sign-out: a new login page from DI.
    /// </summary>
    public void NavigateToLogin()
    {
        // Returns at once; the page is resolved and assigned later on the main thread.
        MainThread.BeginInvokeOnMainThread(() => MainPage = _services.GetRequiredService<LoginPage>());
    }
}
