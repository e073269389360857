using System.Timers;
using TodoReminderApp.Models;
using TodoReminderApp.Helpers;

namespace TodoReminderApp.Services;

public class ReminderService : IReminderService
{
    private readonly IApiService _apiService;
    private readonly INotificationService _notificationService;
    private readonly System.Timers.Timer _timer;
    private readonly HashSet<string> _triggeredReminders = new();
    private bool _isRunning;

    public event EventHandler<ReminderMessage>? ReminderTriggered;

    public ReminderService(IApiService apiService, INotificationService notificationService)
    {
        _apiService = apiService;
        _notificationService = notificationService;
        _timer = new System.Timers.Timer(TimeSpan.FromMinutes(1));
        _timer.Elapsed += OnTimerElapsed;
    }

    public Task StartAsync()
    {
        if (!_isRunning)
        {
            _timer.Start();
            _isRunning = true;
        }

        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        if (_isRunning)
        {
            _timer.Stop();
            _isRunning = false;
        }

        return Task.CompletedTask;
    }

    private async void OnTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        try
        {
            var timeZoneId = Uri.EscapeDataString(TimeZoneHelper.GetLocalTimeZoneId());
            var response = await _apiService.GetAsync<ApiResponse<PagedResult<Todo>>>("Todo?pageSize=100&status=0&timeZoneId=" + timeZoneId);
            if (!(response?.Success == true && response.Data?.Items != null))
                return;

            var now = DateTime.Now;
            var dueTodos = response.Data.Items.Values
                .Where(todo => todo.RemindTime <= now && todo.Status == "Pending")
                .ToList();

            foreach (var todo in dueTodos)
            {
                var reminderKey = $"{todo.Id}|{todo.RemindTime:O}";
                // The lock guards the set because Elapsed runs on thread-pool threads, and a slow
                // request can let ticks overlap.
                lock (_triggeredReminders)
                {
                    if (!_triggeredReminders.Add(reminderKey))
                        continue;
                }
                var reminder = new ReminderMessage
                {
                    TodoId = todo.Id,
                    Title = todo.Title,
                    Description = todo.Description,
                    RemindTime = todo.RemindTime,
                    Priority = todo.Priority,
                    IsRepeated = todo.IsRepeated
                };

                ReminderTriggered?.Invoke(this, reminder);
            }
        }
        catch (Exception ex)
        {
            // The handler is async void, so exceptions are logged here rather than escaping onto
            // the timer thread.
            Console.WriteLine($"Reminder service error: {ex.Message}");
        }
    }
}
