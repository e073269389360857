using System.Globalization;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using TodoReminderApp.Helpers;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

public partial class TimepageTodoLayoutView : ContentView
{
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    private TodoListViewModel? _viewModel;
    /// <summary>
    /// Always stored as a date with no time part, so equality checks in SetSelectedDate ignore the
    /// time of day.
    /// </summary>
    private DateTime _selectedDate = DateTime.Today;
    private bool _showTimeline;

    public TimepageTodoLayoutView()
    {
        // The named child views only exist after InitializeComponent, so the event hookups must
        // come after it.
        InitializeComponent();
        HeatMapView.DateSelected += OnChildDateSelected;
        TimelineView.DateSelected += OnChildDateSelected;
        DayDetailView.DateSelected += OnChildDateSelected;
        _localizer.LanguageChanged += OnLanguageChanged;
        // These three calls set labels, tab styling and child dates before any binding context
        // arrives.
        ApplyLocalizedText();
        ApplySurfaceMode();
        ApplySelectedDate();
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        // Detaching from the previous view model stops a replaced context from still triggering
        // refreshes here.
        if (_viewModel is not null)
            _viewModel.TimepageDataChanged -= OnTimepageDataChanged;

        _viewModel = BindingContext as TodoListViewModel;
        if (_viewModel is not null)
            _viewModel.TimepageDataChanged += OnTimepageDataChanged;

        // Children share this view's context rather than inheriting it implicitly.
        HeatMapView.BindingContext = BindingContext;
        TimelineView.BindingContext = BindingContext;
        DayDetailView.BindingContext = BindingContext;
        // The returned task is discarded, so this method does not wait for the saved layout mode
        // to be applied.
        _ = _viewModel?.ApplySavedLayoutModeAsync(false);
    }

    private void ApplyLocalizedText()
    {
        HeaderEyebrowLabel.Text = _localizer.IsEnglish ? "TIMEPAGE MODE" : "TIMEPAGE 模式";
        HeaderTitleLabel.Text = _localizer.IsEnglish ? "Calendar-driven todos" : "以日历驱动待办";
        GestureHintLabel.Text = _localizer.IsEnglish ? "Swipe left/right to switch" : "左右滑动切换视图";
        HeatMapTabButton.Text = _localizer.IsEnglish ? "Heat map" : "热力图";
        TimelineTabButton.Text = _localizer.IsEnglish ? "Timeline" : "时间轴";
        TodayButton.Text = _localizer.IsEnglish ? "Today" : "今天";
        UpdateHeaderSubtitle();
        UpdateSurfaceHint();
    }

    private void ApplySurfaceMode()
    {
        // Visibility and SetSurfaceActive are set in pairs, so exactly one surface is shown and
        // active.
        HeatMapView.IsVisible = !_showTimeline;
        TimelineView.IsVisible = _showTimeline;
        HeatMapView.SetSurfaceActive(!_showTimeline);
        TimelineView.SetSurfaceActive(_showTimeline);

        HeatMapTabButton.BackgroundColor = !_showTimeline ? TimepagePalette.Accent : TimepagePalette.Surface;
        HeatMapTabButton.TextColor = !_showTimeline ? Colors.White : TimepagePalette.TextSecondary;
        TimelineTabButton.BackgroundColor = _showTimeline ? TimepagePalette.Accent : TimepagePalette.Surface;
        TimelineTabButton.TextColor = _showTimeline ? Colors.White : TimepagePalette.TextSecondary;
        UpdateSurfaceHint();
    }

    private void ApplySelectedDate()
    {
        // Only the visible surface gets the date. The hidden one keeps a stale date, which is why
        // the switch handlers call this after ApplySurfaceMode.
        if (_showTimeline)
        {
            TimelineView.SelectedDate = _selectedDate;
        }
        else
        {
            HeatMapView.SelectedDate = _selectedDate;
        }

        DayDetailView.SelectedDate = _selectedDate;
        UpdateHeaderSubtitle();
    }

    private void UpdateHeaderSubtitle()
    {
        // Day and month names come from CurrentUICulture, not from IsEnglish; only the pattern
        // depends on the language flag.
        HeaderSubtitleLabel.Text = _selectedDate.ToString(_localizer.IsEnglish ? "dddd, MMMM d" : "yyyy年M月d日 dddd", CultureInfo.CurrentUICulture);
    }

    private void UpdateSurfaceHint()
    {
        SurfaceHintLabel.Text = _showTimeline
            ? (_localizer.IsEnglish
                ? "Pinch to change timeline density and tap any day column to inspect details."
                : "可双指缩放时间轴密度，点击任意日期列查看当天详情。")
            : (_localizer.IsEnglish
                ? "Swipe up or down to move between months, then tap a day to open the day detail below."
                : "上下滑动切换月份，点击某一天可在下方查看当天详情。");
    }

    private void SetSelectedDate(DateTime date)
    {
        var normalized = date.Date;
        // An unchanged date returns early, so a child echoing back the current date causes no
        // redundant refresh.
        if (_selectedDate == normalized)
            return;

        _selectedDate = normalized;
        ApplySelectedDate();
    }

    private void OnShowHeatMapClicked(object? sender, EventArgs e)
    {
        // This guard turns a tap on the already active tab into a no-op.
        if (!_showTimeline)
            return;
        _showTimeline = false;
        ApplySurfaceMode();
        ApplySelectedDate();
    }

    private void OnShowTimelineClicked(object? sender, EventArgs e)
    {
        if (_showTimeline)
            return;
        _showTimeline = true;
        ApplySurfaceMode();
        ApplySelectedDate();
    }

    /// <summary>
    /// Same switch as the heat map tab button, triggered by a swipe gesture.
    /// </summary>
    private void OnShowHeatMapSwiped(object? sender, SwipedEventArgs e)
    {
        if (!_showTimeline)
            return;

        _showTimeline = false;
        ApplySurfaceMode();
        ApplySelectedDate();
    }

    private void OnShowTimelineSwiped(object? sender, SwipedEventArgs e)
    {
        if (_showTimeline)
            return;

        _showTimeline = true;
        ApplySurfaceMode();
        ApplySelectedDate();
    }

    /// <summary>
    /// Nothing changes if today is already selected.
    /// </summary>
    private void OnTodayClicked(object? sender, EventArgs e) => SetSelectedDate(DateTime.Today);

    private void OnChildDateSelected(object? sender, DateTime date) => SetSelectedDate(date);

    private void OnTimepageDataChanged(object? sender, EventArgs e)
    {
        // The view model may raise this off the UI thread, and ApplySelectedDate touches views, so
        // the call is queued to the main thread.
        MainThread.BeginInvokeOnMainThread(ApplySelectedDate);
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Queued to the main thread for the same reason, since the relabelling writes to controls.
        MainThread.BeginInvokeOnMainThread(ApplyLocalizedText);
    }
}
