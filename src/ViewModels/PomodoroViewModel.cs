/*
 * Backs the setup screen for a countdown session, holding the chosen duration, display mode and
 * shake option, and turns them into a Shell navigation. Duration changes from the step commands,
 * the preset command and bindings all pass through one clamping setter. The display mode only
 * changes which page route is used and which texts are shown. Text properties are raised again
 * when the language changes.
 */
using System.Globalization;
using System.Windows.Input;
using TodoReminderApp.Services;

namespace TodoReminderApp.ViewModels;

public class PomodoroViewModel : BaseViewModel
{
    /// <summary>
    /// The field initializer may use the constant declared further down because constants are
    /// resolved at compile time.
    /// </summary>
    private int _durationMinutes = DefaultDurationMinutes;
    private PomodoroDisplayMode _selectedDisplayMode = PomodoroDisplayMode.Portrait;
    private bool _enablePortraitShake;
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    private const int MinimumDurationMinutes = 1;
    private const int MaximumDurationMinutes = 180;
    private const int DefaultDurationMinutes = 25;

    public PomodoroViewModel()
    {
        Title = _localizer.Get("Pomodoro_Title");
        SelectPortraitModeCommand = new Command(() => SetDisplayMode(PomodoroDisplayMode.Portrait));
        SelectLandscapeModeCommand = new Command(() => SetDisplayMode(PomodoroDisplayMode.Landscape));
        // At a bound the clamp keeps the value unchanged, so stepping past 1 or 180 does nothing
        // visible.
        IncreaseDurationCommand = new Command(() => DurationMinutes++);
        DecreaseDurationCommand = new Command(() => DurationMinutes--);
        // The parsed value is clamped by the setter, so a preset of "500" becomes 180 and an
        // unreadable parameter becomes 25.
        SetDurationPresetCommand = new Command<object?>(parameter => DurationMinutes = ParseDurationMinutes(parameter));
        StartPomodoroCommand = new Command(async () => await StartPomodoroAsync());
        _localizer.LanguageChanged += OnLanguageChanged;
    }

    public ICommand SelectPortraitModeCommand { get; }
    public ICommand SelectLandscapeModeCommand { get; }
    public ICommand IncreaseDurationCommand { get; }
    public ICommand DecreaseDurationCommand { get; }
    public ICommand SetDurationPresetCommand { get; }
    public ICommand StartPomodoroCommand { get; }

    public int DurationMinutes
    {
        get => _durationMinutes;
        set
        {
            // Every path that sets the duration ends here, so the value always stays between 1 and
            // 180.
            var normalized = Math.Clamp(value, MinimumDurationMinutes, MaximumDurationMinutes);
            if (SetProperty(ref _durationMinutes, normalized))
            {
                OnPropertyChanged(nameof(DurationValueText));
                OnPropertyChanged(nameof(DurationSummaryText));
            }
        }
    }

    public bool EnablePortraitShake
    {
        get => _enablePortraitShake;
        set => SetProperty(ref _enablePortraitShake, value);
    }

    public bool IsPortraitModeSelected => _selectedDisplayMode == PomodoroDisplayMode.Portrait;

    public bool IsLandscapeModeSelected => _selectedDisplayMode == PomodoroDisplayMode.Landscape;

    public string DurationValueText => DurationMinutes.ToString("00");

    public string DurationSummaryText => _localizer.Format("Pomodoro_DurationValueFormat", DurationMinutes);

    public string StartHintText => _selectedDisplayMode == PomodoroDisplayMode.Portrait
        ? _localizer.Get("Pomodoro_StartPortraitHint")
        : _localizer.Get("Pomodoro_StartLandscapeHint");

    public string DisplayModeDescription => _selectedDisplayMode == PomodoroDisplayMode.Portrait
        ? _localizer.Get("Pomodoro_PortraitModeDescription")
        : _localizer.Get("Pomodoro_LandscapeModeDescription");

    private void SetDisplayMode(PomodoroDisplayMode displayMode)
    {
        // Reselecting the current mode returns early and raises no notifications.
        if (_selectedDisplayMode == displayMode)
        {
            return;
        }

        _selectedDisplayMode = displayMode;
        OnPropertyChanged(nameof(IsPortraitModeSelected));
        OnPropertyChanged(nameof(IsLandscapeModeSelected));
        OnPropertyChanged(nameof(StartHintText));
        OnPropertyChanged(nameof(DisplayModeDescription));
    }

    private async Task StartPomodoroAsync()
    {
        var route = _selectedDisplayMode == PomodoroDisplayMode.Portrait
            ? "PomodoroPortraitTimerPage"
            : "PomodoroLandscapeTimerPage";

        // Builds a relative route with the duration and shake flag as query values, for example
        // "PomodoroPortraitTimerPage?minutes=25&shake=False", since a bool is interpolated as True
        // or False.
        await Shell.Current.GoToAsync($"{route}?minutes={DurationMinutes}&shake={EnablePortraitShake}");
    }

    private static int ParseDurationMinutes(object? parameter)
    {
        switch (parameter)
        {
            case int value:
                return value;
            case long value:
                return (int)value;
            // Invariant culture is tried first and current culture second; NumberStyles.Integer
            // accepts surrounding whitespace and a leading sign, so " 15 " yields 15.
            case string value when int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var invariantParsed):
                return invariantParsed;
            case string value when int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out var currentParsed):
                return currentParsed;
            default:
                // Null and any other type or text fall back to the default of 25 minutes.
                return DefaultDurationMinutes;
        }
    }

    /// <summary>
    /// Only the text properties are raised again, because the duration and the mode flags do not
    /// depend on the language.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        Title = _localizer.Get("Pomodoro_Title");
        OnPropertyChanged(nameof(DurationSummaryText));
        OnPropertyChanged(nameof(StartHintText));
        OnPropertyChanged(nameof(DisplayModeDescription));
    }
}
