using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

public partial class TimepageHeatMapView : ContentView
{
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    private readonly ObservableCollection<TimepageCalendarDay> _days = new();
    private TodoListViewModel? _viewModel;
    /// <summary>
    /// Set only while RebuildCalendarAsync is working, so overlapping requests turn into a single
    /// follow-up rebuild instead of running side by side.
    /// </summary>
    private bool _isRebuilding;
    /// <summary>
    /// Records that a rebuild was asked for but skipped (inactive surface, no view model, or a
    /// rebuild already running), so it can be run later.
    /// </summary>
    private bool _needsRebuild;
    /// <summary>
    /// Always holds the first day of the shown month; only the year and month are read from it.
    /// </summary>
    private DateTime _displayMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime _selectedDate = DateTime.Today;
    private bool _isSurfaceActive = true;

    /// <summary>
    /// Raised for user actions (a tapped cell or Today) but not when SelectedDate is set in code.
    /// </summary>
    public event EventHandler<DateTime>? DateSelected;

    public TimepageHeatMapView()
    {
        InitializeComponent();
        CalendarCollectionView.ItemsSource = _days;
        _localizer.LanguageChanged += OnLanguageChanged;
        ApplyLocalizedText();
    }

    public DateTime SelectedDate
    {
        get => _selectedDate;
        set
        {
            // The time part is dropped so a date compares equal to the cell dates, which are all
            // at midnight.
            var normalized = value.Date;
            if (_selectedDate == normalized)
                return;

            _selectedDate = normalized;
            // Selecting 15 March while February is shown moves _displayMonth to 1 March, so the
            // new selection is always in view.
            if (_displayMonth.Month != normalized.Month || _displayMonth.Year != normalized.Year)
                _displayMonth = new DateTime(normalized.Year, normalized.Month, 1);

            if (!_isSurfaceActive)
            {
                _needsRebuild = true;
                return;
            }

            _ = RebuildCalendarAsync();
        }
    }

    public void SetSurfaceActive(bool isActive)
    {
        // Activating a surface that is already active still runs any rebuild that is waiting.
        if (_isSurfaceActive == isActive)
        {
            if (isActive && _needsRebuild)
                _ = RebuildCalendarAsync();

            return;
        }

        _isSurfaceActive = isActive;
        if (isActive)
            _ = RebuildCalendarAsync();
        else
            _needsRebuild = true;
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();

        // The old view model is unsubscribed first, so a replaced binding context does not keep
        // triggering rebuilds.
        if (_viewModel is not null)
            _viewModel.TimepageDataChanged -= OnTimepageDataChanged;

        _viewModel = BindingContext as TodoListViewModel;

        if (_viewModel is not null)
            _viewModel.TimepageDataChanged += OnTimepageDataChanged;

        if (_isSurfaceActive)
            _ = RebuildCalendarAsync();
        else
            _needsRebuild = true;
    }

    private async Task RebuildCalendarAsync()
    {
        if (_viewModel is null)
        {
            _needsRebuild = true;
            return;
        }

        if (!_isSurfaceActive)
        {
            _needsRebuild = true;
            return;
        }

        // A request made during a rebuild is not dropped; the finally block below runs it once,
        // however many requests arrived in the meantime.
        if (_isRebuilding)
        {
            _needsRebuild = true;
            return;
        }

        _isRebuilding = true;
        _needsRebuild = false;

        try
        {
            var monthStart = new DateTime(_displayMonth.Year, _displayMonth.Month, 1);
            // For February 2024 this gives 1 February to 29 February.
            var monthEnd = monthStart.AddMonths(1).AddDays(-1);
            // Loads a week before the month and two after it, so the leading and trailing cells
            // from neighbouring months (up to 14 days past the month end) have data too.
            await _viewModel.EnsureTimepageRangeAsync(monthStart.AddDays(-7), monthEnd.AddDays(14), false);
            // For March 2024, the 1st is a Friday with offset 4, so the grid starts on Monday 26
            // February. Forty-two cells are six weeks, enough for a 31-day month that starts on a
            // Sunday (offset 6 plus 31 days is 37 cells).
            var gridStart = monthStart.AddDays(-GetMondayOffset(monthStart.DayOfWeek));
            var items = new List<TimepageCalendarDay>(42);
            var today = DateTime.Today;

            for (var index = 0; index < 42; index++)
            {
                var day = gridStart.AddDays(index);
                var todos = _viewModel.GetTimepageTodosForDay(day);
                var hasOverdue = todos.Any(todo => todo.IsPending && todo.RemindTime < today);
                var isCurrentMonth = day.Month == _displayMonth.Month && day.Year == _displayMonth.Year;
                var isSelected = day.Date == _selectedDate.Date;
                var isToday = day.Date == today;
                var taskCount = todos.Count;

                items.Add(new TimepageCalendarDay
                {
                    Date = day.Date,
                    DayNumber = day.Day,
                    IsInCurrentMonth = isCurrentMonth,
                    IsSelected = isSelected,
                    IsToday = isToday,
                    TaskCount = taskCount,
                    HasOverdue = hasOverdue,
                    CountLabel = taskCount > 0
                        ? (_localizer.IsEnglish ? $"{taskCount} tasks" : $"{taskCount} 项")
                        : string.Empty,
                    SurfaceColor = GetSurfaceColor(taskCount, hasOverdue, isCurrentMonth),
                    BorderColor = GetBorderColor(isSelected, isToday),
                    DayTextColor = GetDayTextColor(isCurrentMonth, hasOverdue),
                    CountTextColor = isCurrentMonth ? TimepagePalette.CountText : TimepagePalette.OutsideCount
                });
            }

            // The cells are built first and then swapped in with a single call on the main thread,
            // so the bound collection and labels change only on the UI thread.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                _days.Clear();
                foreach (var item in items)
                    _days.Add(item);

                MonthTitleLabel.Text = monthStart.ToString(_localizer.IsEnglish ? "MMMM yyyy" : "yyyy年M月", CultureInfo.CurrentUICulture);
                // Setting SelectedItem raises OnCalendarSelectionChanged, which stops early
                // because the date is already _selectedDate, so this does not start another
                // rebuild.
                CalendarCollectionView.SelectedItem = _days.FirstOrDefault(item => item.Date == _selectedDate.Date);
            });
        }
        finally
        {
            // Runs even if loading throws, so the flag is always cleared and rebuilds are not
            // blocked for good.
            _isRebuilding = false;

            if (_needsRebuild && _isSurfaceActive)
            {
                _needsRebuild = false;
                _ = RebuildCalendarAsync();
            }
        }
    }

    private void ApplyLocalizedText()
    {
        // The order starts on Monday, matching the grid start from GetMondayOffset.
        var labels = _localizer.IsEnglish
            ? new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" }
            : new[] { "一", "二", "三", "四", "五", "六", "日" };

        WeekdayLabel0.Text = labels[0];
        WeekdayLabel1.Text = labels[1];
        WeekdayLabel2.Text = labels[2];
        WeekdayLabel3.Text = labels[3];
        WeekdayLabel4.Text = labels[4];
        WeekdayLabel5.Text = labels[5];
        WeekdayLabel6.Text = labels[6];
        TodayButton.Text = _localizer.IsEnglish ? "Today" : "今天";
    }

    private void OnCalendarSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not TimepageCalendarDay day)
            return;

        // Selecting the same day again does nothing, so neither an event nor a rebuild follows.
        if (_selectedDate.Date == day.Date.Date)
            return;

        _selectedDate = day.Date.Date;
        DateSelected?.Invoke(this, _selectedDate);
        _ = RebuildCalendarAsync();
    }

    private void OnPreviousMonthClicked(object? sender, EventArgs e)
    {
        _displayMonth = _displayMonth.AddMonths(-1);
        _ = RebuildCalendarAsync();
    }

    private void OnNextMonthClicked(object? sender, EventArgs e)
    {
        _displayMonth = _displayMonth.AddMonths(1);
        _ = RebuildCalendarAsync();
    }

    private void OnTodayClicked(object? sender, EventArgs e)
    {
        _displayMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // The event is raised even if today was already selected, unlike a tap on a cell.
        _selectedDate = DateTime.Today;
        DateSelected?.Invoke(this, _selectedDate);
        _ = RebuildCalendarAsync();
    }

    /// <summary>
    /// Swipes reuse the click handlers, so both routes move the month in the same way.
    /// </summary>
    private void OnPreviousMonthSwiped(object? sender, SwipedEventArgs e)
    {
        OnPreviousMonthClicked(sender, EventArgs.Empty);
    }

    private void OnNextMonthSwiped(object? sender, SwipedEventArgs e)
    {
        OnNextMonthClicked(sender, EventArgs.Empty);
    }

    private void OnTimepageDataChanged(object? sender, EventArgs e)
    {
        if (!_isSurfaceActive)
        {
            _needsRebuild = true;
            return;
        }

        _ = RebuildCalendarAsync();
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // The language event may arrive off the UI thread. The rebuild refreshes the count labels
        // and the month title format, which depend on the language.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApplyLocalizedText();
            _ = RebuildCalendarAsync();
        });
    }

    /// <summary>
    /// Days back from the given weekday to the previous Monday: Sunday gives 0 - 1 = -1, wrapped to
    /// 6; Wednesday gives 3 - 1 = 2.
    /// </summary>
    private static int GetMondayOffset(DayOfWeek dayOfWeek)
    {
        var offset = ((int)dayOfWeek - (int)DayOfWeek.Monday);
        return offset < 0 ? offset + 7 : offset;
    }

    /// <summary>
    /// An empty cell from a neighbouring month stays plain. Otherwise overdue takes priority, even
    /// outside the month. Task counts then map to tiers: 0 empty, 1–2, 3–5, and 6 or more uses the
    /// accent colour.
    /// </summary>
    private static Color GetSurfaceColor(int taskCount, bool hasOverdue, bool isCurrentMonth)
    {
        if (!isCurrentMonth && taskCount == 0)
            return TimepagePalette.EmptyOutside;

        if (hasOverdue)
            return TimepagePalette.AccentDanger;

        return taskCount switch
        {
            <= 0 => isCurrentMonth ? TimepagePalette.EmptyCurrent : TimepagePalette.EmptyOutside,
            <= 2 => TimepagePalette.CompletedTint,
            <= 5 => TimepagePalette.PendingTint,
            _ => TimepagePalette.Accent
        };
    }

    private static Color GetBorderColor(bool isSelected, bool isToday)
    {
        // Selection takes priority, so a selected today shows the accent border and not the today
        // border.
        if (isSelected)
            return TimepagePalette.Accent;

        return isToday ? TimepagePalette.TodayBorder : Colors.Transparent;
    }

    private static Color GetDayTextColor(bool isCurrentMonth, bool hasOverdue)
    {
        // Overdue days use white text because they sit on the danger surface colour from
        // GetSurfaceColor.
        if (hasOverdue)
            return Colors.White;

        return isCurrentMonth ? TimepagePalette.TextPrimary : TimepagePalette.OutsideText;
    }
}
