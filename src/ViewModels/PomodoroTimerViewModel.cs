/*
 * Runs one countdown session on the UI dispatcher and exposes it to bindings as text, digits and a
 * progress fraction. Initialize must be called first: it fixes the duration and display mode and
 * starts counting at once. Rather than subtracting a step on each tick, the timer stores a UTC end
 * time and every 250 ms tick recomputes the remaining time from the clock, so late or skipped
 * ticks cause no drift. Pausing saves the remaining time and resuming builds a new end time from
 * it. When the end time passes, the session stops, a device notification is attempted and
 * TimerCompleted is raised.
 */
using System.Windows.Input;
using Microsoft.Maui.Dispatching;
using TodoReminderApp.Services;

namespace TodoReminderApp.ViewModels;

/// <summary>
/// Carries the same localized title and message that were passed to the notification service, so a
/// page can show its own alert.
/// </summary>
public sealed class PomodoroTimerCompletedEventArgs : EventArgs
{
    public PomodoroTimerCompletedEventArgs(string title, string message)
    {
        Title = title;
        Message = message;
    }

    public string Title { get; }
    public string Message { get; }
}

public class PomodoroTimerViewModel : BaseViewModel
{
    private const int DefaultDurationMinutes = 25;
    private readonly INotificationService _notificationService;
    private readonly IDispatcherTimer _timer;
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    /// <summary>
    /// Only meaningful while IsRunning is true; StartTimer sets it to now plus the remaining time.
    /// </summary>
    private DateTime _targetEndTimeUtc;
    private bool _isRunning;
    /// <summary>
    /// Separates the paused state from the ready state in StatusText once counting has begun.
    /// </summary>
    private bool _hasStarted;
    private bool _isLandscapeMode;
    private bool _isInitialized;
    /// <summary>
    /// Reentrancy guard so a tick arriving during completion cannot run the completion a second
    /// time.
    /// </summary>
    private bool _isCompleting;

    private TimeSpan _totalDuration = TimeSpan.FromMinutes(DefaultDurationMinutes);
    private TimeSpan _remainingTime = TimeSpan.FromMinutes(DefaultDurationMinutes);
    private int _durationMinutes = DefaultDurationMinutes;

    public PomodoroTimerViewModel(INotificationService notificationService)
    {
        _notificationService = notificationService;
        // Throws if no application dispatcher exists yet, so this view model cannot be built
        // before Application.Current is set.
        _timer = (Application.Current?.Dispatcher ?? throw new InvalidOperationException("Application dispatcher is not available.")).CreateTimer();
        // A quarter-second tick keeps the shown seconds close to the clock, because each tick
        // reads the actual time rather than counting ticks.
        _timer.Interval = TimeSpan.FromMilliseconds(250);
        _timer.IsRepeating = true;
        _timer.Tick += OnTimerTick;

        ToggleTimerCommand = new Command(ToggleTimer);
        ResetCommand = new Command(ResetTimer);
        _localizer.LanguageChanged += OnLanguageChanged;
    }

    public event EventHandler<PomodoroTimerCompletedEventArgs>? TimerCompleted;

    public ICommand ToggleTimerCommand { get; }
    public ICommand ResetCommand { get; }

    public bool IsInitialized => _isInitialized;
    public bool IsLandscapeMode => _isLandscapeMode;
    public bool IsPortraitMode => !_isLandscapeMode;
    public bool IsPhoneDevice => DeviceInfo.Idiom == DeviceIdiom.Phone;
    public bool ShowLandscapeControls => !IsPhoneDevice;

    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            // The text properties are raised only on a real change, since both depend on the
            // running flag.
            if (SetProperty(ref _isRunning, value))
            {
                OnPropertyChanged(nameof(ToggleButtonText));
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public int DurationMinutes => _durationMinutes;

    public TimeSpan RemainingTime
    {
        get => _remainingTime;
        private set
        {
            // Negative values from late clock reads are stored as zero, so the display never shows
            // negative time.
            var normalized = value < TimeSpan.Zero ? TimeSpan.Zero : value;
            if (SetProperty(ref _remainingTime, normalized))
            {
                OnPropertyChanged(nameof(DisplayTime));
                OnPropertyChanged(nameof(Progress));
                OnPropertyChanged(nameof(MinuteTensDigit));
                OnPropertyChanged(nameof(MinuteOnesDigit));
                OnPropertyChanged(nameof(SecondTensDigit));
                OnPropertyChanged(nameof(SecondOnesDigit));
            }
        }
    }

    public string PageTitle => _isLandscapeMode
        ? _localizer.Get("Pomodoro_LandscapeTimerTitle")
        : _localizer.Get("Pomodoro_PortraitTimerTitle");

    public string HeaderHint => _isLandscapeMode
        ? _localizer.Get("Pomodoro_LandscapeTimerHint")
        : _localizer.Get("Pomodoro_PortraitTimerHint");

    public string ToggleButtonText => IsRunning
        ? _localizer.Get("Pomodoro_Pause")
        : _localizer.Get("Pomodoro_Continue");

    public string DurationSummaryText => _localizer.Format("Pomodoro_DurationValueFormat", DurationMinutes);

    public string StatusText
    {
        get
        {
            if (IsRunning)
            {
                return _localizer.Get("Pomodoro_TimerRunning");
            }

            return _hasStarted ? _localizer.Get("Pomodoro_TimerPaused") : _localizer.Get("Pomodoro_TimerReady");
        }
    }

    /// <summary>
    /// Fraction of the session already elapsed, from 0 to 1; for example, a 25-minute total with 10
    /// minutes left gives 900 / 1500 = 0.6.
    /// </summary>
    public double Progress
    {
        get
        {
            if (_totalDuration.TotalSeconds <= 0)
            {
                return 0;
            }

            var elapsedSeconds = _totalDuration.TotalSeconds - RemainingTime.TotalSeconds;
            return Math.Clamp(elapsedSeconds / _totalDuration.TotalSeconds, 0, 1);
        }
    }

    public string AccentColor => _isLandscapeMode ? "#2563EB" : "#F97316";

    public string DisplayTime
    {
        get
        {
            var time = RemainingTime < TimeSpan.Zero ? TimeSpan.Zero : RemainingTime;
            // Whole minutes are truncated and seconds use the TimeSpan component, so 4:59.7
            // remaining displays as "04:59"; the clamp keeps minutes at two digits.
            var minutes = Math.Clamp((int)time.TotalMinutes, 0, 99);
            var seconds = Math.Clamp(time.Seconds, 0, 59);
            return $"{minutes:00}:{seconds:00}";
        }
    }

    /// <summary>
    /// The digit properties index the fixed "mm:ss" shape of DisplayTime, so positions 0, 1, 3 and
    /// 4 are the digits and 2 is the colon.
    /// </summary>
    public string MinuteTensDigit => DisplayTime[0].ToString();

    public string MinuteOnesDigit => DisplayTime[1].ToString();

    public string SecondTensDigit => DisplayTime[3].ToString();

    public string SecondOnesDigit => DisplayTime[4].ToString();

    public void Initialize(int durationMinutes, PomodoroDisplayMode displayMode)
    {
        // Out-of-range requests are clamped, so 0 becomes 1 and 240 becomes 180.
        _durationMinutes = Math.Clamp(durationMinutes, 1, 180);
        _isLandscapeMode = displayMode == PomodoroDisplayMode.Landscape;
        _totalDuration = TimeSpan.FromMinutes(_durationMinutes);
        _hasStarted = false;
        _isInitialized = true;
        // The total is set before RemainingTime so that the Progress notification raised here is
        // computed against the new duration.
        RemainingTime = _totalDuration;
        Title = PageTitle;
        RaiseLocalizedProperties();
        StartTimer();
    }

    public void StopSession()
    {
        // Pauses and records how much time was left, leaving the session resumable.
        StopTimer(updateRemaining: true);
    }

    private void ToggleTimer()
    {
        if (IsRunning)
        {
            StopTimer(updateRemaining: true);
        }
        else
        {
            StartTimer();
        }
    }

    private void ResetTimer()
    {
        // The clock is not read here because the remaining time is about to be overwritten with
        // the full duration.
        StopTimer(updateRemaining: false);
        _hasStarted = false;
        RemainingTime = _totalDuration;
        // Raised explicitly because a timer that was already paused does not change IsRunning, so
        // the setter would raise nothing.
        OnPropertyChanged(nameof(StatusText));
    }

    private void StartTimer()
    {
        if (IsRunning)
        {
            return;
        }

        // After a completed countdown, toggling starts a fresh full-length session instead of one
        // that ends at once.
        if (RemainingTime <= TimeSpan.Zero)
        {
            RemainingTime = _totalDuration;
        }

        _hasStarted = true;
        _targetEndTimeUtc = DateTime.UtcNow.Add(RemainingTime);
        IsRunning = true;
        _timer.Start();
    }

    private void StopTimer(bool updateRemaining)
    {
        // Remaining time is only recomputed while counting; a paused timer keeps its stored value.
        if (IsRunning && updateRemaining)
        {
            RemainingTime = _targetEndTimeUtc - DateTime.UtcNow;
        }

        if (_timer.IsRunning)
        {
            _timer.Stop();
        }

        IsRunning = false;
    }

    /// <summary>
    /// Async void because it is an event handler; the guards skip ticks that arrive after a stop or
    /// during completion.
    /// </summary>
    private async void OnTimerTick(object? sender, EventArgs e)
    {
        if (!IsRunning || _isCompleting)
        {
            return;
        }

        var remaining = _targetEndTimeUtc - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            RemainingTime = TimeSpan.Zero;
            await CompleteCountdownAsync();
            return;
        }

        RemainingTime = remaining;
    }

    private async Task CompleteCountdownAsync()
    {
        if (_isCompleting)
        {
            return;
        }

        _isCompleting = true;

        try
        {
            // Stops without reading the clock, because RemainingTime has already been set to zero
            // and a fresh read would only be negative. The started flag is cleared first, as Reset
            // does, so the status the stop raises reads as ready, not paused.
            _hasStarted = false;
            StopTimer(updateRemaining: false);

            var title = _localizer.Get("Pomodoro_FinishedTitle");
            var message = _localizer.Format("Pomodoro_CountdownFinishedFormat", DurationMinutes);
            try
            {
                _notificationService.ShowNotification(title, message);
            }
            catch
            {
                // Device notifications are optional compared with ensuring the timer exits running mode.
            }
            // Raised even when the notification threw, so listeners always learn that the
            // countdown ended.
            TimerCompleted?.Invoke(this, new PomodoroTimerCompletedEventArgs(title, message));

            await Task.CompletedTask;
        }
        finally
        {
            // Cleared in finally so a later session can complete even if a TimerCompleted handler
            // throws.
            _isCompleting = false;
        }
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        RaiseLocalizedProperties();
    }

    private void RaiseLocalizedProperties()
    {
        // Title is a stored value rather than a computed one, so it has to be reassigned for a new
        // language before the notifications go out.
        Title = PageTitle;
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(HeaderHint));
        OnPropertyChanged(nameof(ToggleButtonText));
        OnPropertyChanged(nameof(DurationSummaryText));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(AccentColor));
    }
}
