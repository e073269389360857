/*
 * Shows a portrait-locked Pomodoro countdown whose duration and pulse option come from Shell query
 * parameters. Those values reach the shared view model only through the single Initialize call on
 * first appearance, so they must be applied before that. The page listens to the view model,
 * pulsing the countdown on each displayed-time change when enabled and alerting on completion
 * while visible. Leaving the page stops the session and restores the default orientation.
 */
using System.ComponentModel;
using System.Collections.Generic;
using TodoReminderApp.Extensions;
using TodoReminderApp;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

public partial class PomodoroPortraitTimerPage : ContentPage, IQueryAttributable
{
    private readonly PomodoroTimerViewModel _viewModel;
    private bool _enableShake;
    private bool _isInitialized;
    private bool _isPageVisible;
    private bool _isAnimating;
    /// <summary>
    /// Used when no "minutes" query value arrives.
    /// </summary>
    private int _durationMinutes = 25;

    public PomodoroPortraitTimerPage(PomodoroTimerViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = _viewModel;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _viewModel.TimerCompleted += OnTimerCompleted;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.TryGetValue("minutes", out var minutesValue))
        {
            _durationMinutes = ParseMinutes(minutesValue);
        }

        if (query.TryGetValue("shake", out var shakeValue))
        {
            _enableShake = ParseBoolean(shakeValue);
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _isPageVisible = true;
        await PageOrientationService.SetAsync(PageOrientationMode.Portrait);
        EnsureInitialized();
    }

    protected override async void OnDisappearing()
    {
        _isPageVisible = false;
        _viewModel.StopSession();
        await PageOrientationService.SetAsync(PageOrientationMode.Default);
        base.OnDisappearing();
    }

    private void EnsureInitialized()
    {
        if (_isInitialized)
        {
            return;
        }

        // Set before Initialize so that later appearances, such as returning from another page, do
        // not restart the timer.
        _isInitialized = true;
        _viewModel.Initialize(_durationMinutes, PomodoroDisplayMode.Portrait);
    }

    private async void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Pulses only on DisplayTime changes, with the option on, the page visible and no pulse
        // already running; a change that arrives mid-pulse is dropped, not queued.
        if (e.PropertyName != nameof(PomodoroTimerViewModel.DisplayTime) || !_enableShake || !_isPageVisible || _isAnimating)
        {
            return;
        }

        _isAnimating = true;
        try
        {
            await CountdownHero.ScaleTo(1.03, 120, Easing.CubicOut);
            await CountdownHero.ScaleTo(1.0, 120, Easing.CubicIn);
        }
        finally
        {
            // Cleared in finally so a failed animation cannot block every later pulse.
            _isAnimating = false;
        }
    }

    private void OnTimerCompleted(object? sender, PomodoroTimerCompletedEventArgs e)
    {
        if (!_isPageVisible)
        {
            return;
        }

        // Marshalled to the main thread because the alert is UI work and the event's raising
        // thread is not known here.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await DisplayAlert(e.Title, e.Message, LocalizationService.Instance.Get("Common_Ok"));
        });
    }

    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("..");
    }

    private static int ParseMinutes(object? rawValue)
    {
        if (rawValue is int intValue)
        {
            return intValue;
        }

        // Non-int values are URL-decoded text: "15" gives 15, while null becomes empty text and
        // falls back to 25.
        var text = Uri.UnescapeDataString(rawValue?.ToString() ?? string.Empty);
        return int.TryParse(text, out var parsed) ? parsed : 25;
    }

    private static bool ParseBoolean(object? rawValue)
    {
        if (rawValue is bool boolValue)
        {
            return boolValue;
        }

        var text = Uri.UnescapeDataString(rawValue?.ToString() ?? string.Empty);
        // bool.TryParse ignores case, so "TRUE" gives true; otherwise only "1" counts as true, and
        // "yes" or "0" give false.
        return bool.TryParse(text, out var parsed)
            ? parsed
            : string.Equals(text, "1", StringComparison.OrdinalIgnoreCase);
    }
}
