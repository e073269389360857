using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using TodoReminderApp.Helpers;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

public partial class TimepageDayDetailView : ContentView
{
    /// <summary>
    /// Height of one hour row, shared by the axis labels and the canvas positions so both line up;
    /// 07:30 lands at 7.5 × 56 = 420.
    /// </summary>
    private const double HourSlotHeight = 56d;
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    /// <summary>
    /// Together with _pendingRefresh, makes sure only one refresh runs at a time, with at most one
    /// queued follow-up.
    /// </summary>
    private bool _isRefreshing;
    private bool _pendingRefresh;
    /// <summary>
    /// Snapshot from the last refresh, so switching to hourly mode can draw without reloading.
    /// </summary>
    private IReadOnlyList<Models.Todo> _currentDayTodos = Array.Empty<Models.Todo>();
    private bool _isAgendaMode = true;
    private DateTime _selectedDate = DateTime.Today;
    /// <summary>
    /// The button currently showing the loading state and its caption from before that state; the
    /// two are always cleared together.
    /// </summary>
    private Button? _activeMutationButton;
    private string? _activeMutationButtonText;
    private TodoListViewModel? _viewModel;

    public TimepageDayDetailView()
    {
        InitializeComponent();
        BuildHourlyAxis();
        _localizer.LanguageChanged += OnLanguageChanged;
        ApplyLocalizedText();
        // Hides or shows the list and the timeline for the initial agenda mode before any data
        // arrives.
        ApplyModeVisuals();
    }

    /// <summary>
    /// Raised only when the arrow buttons change the day; assigning SelectedDate does not raise it.
    /// </summary>
    public event EventHandler<DateTime>? DateSelected;

    public TodoListViewModel? ViewModel => _viewModel;

    public DateTime SelectedDate
    {
        get => _selectedDate;
        set
        {
            // The time part is dropped, so 09:00 and 14:30 on the same day compare equal and don't
            // trigger a reload.
            var normalized = value.Date;
            if (_selectedDate == normalized) return;
            _selectedDate = normalized;
            _ = RefreshDayAsync();
        }
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        // Detaches from the previous view model first, so a replaced context no longer drives
        // refreshes or button updates.
        if (_viewModel != null)
        {
            _viewModel.TimepageDataChanged -= OnTimepageDataChanged;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = BindingContext as TodoListViewModel;
        if (_viewModel != null)
        {
            _viewModel.TimepageDataChanged += OnTimepageDataChanged;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        _ = RefreshDayAsync();
    }

    private async Task RefreshDayAsync()
    {
        if (_viewModel == null) return;
        // Requests made during a load collapse into one follow-up, started from the finally block,
        // that reads the latest _selectedDate.
        if (_isRefreshing)
        {
            _pendingRefresh = true;
            return;
        }

        _isRefreshing = true;
        _pendingRefresh = false;
        try
        {
            // Loads the day before through the day after around the selected date.
            await _viewModel.EnsureTimepageRangeAsync(_selectedDate.AddDays(-1), _selectedDate.AddDays(1), false);
            var dayTodos = _viewModel.GetTimepageTodosForDay(_selectedDate).ToList();
            _currentDayTodos = dayTodos;

            // The awaited load may resume off the main thread, so every control update is
            // marshalled back.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                DayNameLabel.Text = _selectedDate.ToString("dddd", System.Globalization.CultureInfo.CurrentUICulture).ToUpper(System.Globalization.CultureInfo.CurrentUICulture);
                DayNumberLabel.Text = _selectedDate.ToString("dd", System.Globalization.CultureInfo.CurrentUICulture);
                // English shows month and year; otherwise a year-month pattern is used.
                DaySubtitleLabel.Text = _selectedDate.ToString(_localizer.IsEnglish ? "MMMM yyyy" : "yyyy年M月", System.Globalization.CultureInfo.CurrentUICulture);
                CountSummaryLabel.Text = _localizer.IsEnglish ? $"{dayTodos.Count} tasks" : $"{dayTodos.Count} 项待办";
                AgendaCollectionView.ItemsSource = dayTodos;
                EmptyStateLayout.IsVisible = dayTodos.Count == 0;
                // The timeline is skipped while hidden; OnHourlyModeClicked builds it when that
                // mode is chosen.
                if (!_isAgendaMode)
                {
                    BuildHourlyView(dayTodos);
                }
            });
        }
        finally
        {
            // Runs even if the load throws, so the flag can't stay set and block every later
            // refresh.
            _isRefreshing = false;
            if (_pendingRefresh)
            {
                _pendingRefresh = false;
                _ = RefreshDayAsync();
            }
        }
    }

    private void BuildHourlyAxis()
    {
        // Builds the axis once; later calls do nothing.
        if (HourlyAxisContainer.Children.Count > 0) return;

        for (var hour = 0; hour < 24; hour++)
        {
            HourlyAxisContainer.Children.Add(new Label
            {
                Text = hour.ToString("00"),
                HeightRequest = HourSlotHeight,
                FontSize = 10,
                TextColor = TimepagePalette.TextMuted,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Start
            });
        }
    }

    private void BuildHourlyView(IReadOnlyList<Models.Todo> dayTodos)
    {
        HourlyCanvas.Children.Clear();
        // 24 × 56 = 1344, matching the total height of the axis labels.
        HourlyCanvas.HeightRequest = 24 * HourSlotHeight;

        for (var hour = 0; hour < 24; hour++)
        {
            var y = hour * HourSlotHeight;
            var line = new BoxView
            {
                Color = TimepagePalette.HourLine,
                HeightRequest = 1
            };
            // X and Y are absolute; width 1 is proportional, meaning full width; height stays at 1
            // unit.
            AbsoluteLayout.SetLayoutBounds(line, new Microsoft.Maui.Graphics.Rect(0, y, 1, 1));
            AbsoluteLayout.SetLayoutFlags(line, Microsoft.Maui.Layouts.AbsoluteLayoutFlags.WidthProportional);
            HourlyCanvas.Children.Add(line);
        }

        foreach (var item in dayTodos)
        {
            // Minutes since midnight scaled to slots; 14:45 gives 885 / 60 × 56 = 826.
            var itemY = ((double)item.RemindTime.Hour * 60 + item.RemindTime.Minute) / 60d * HourSlotHeight;
            var frame = new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                Stroke = Colors.Transparent,
                BackgroundColor = TimepagePalette.SurfaceMuted,
                Opacity = item.IsCompleted ? 0.45 : 1,
                Padding = new Thickness(12, 10)
            };

            frame.Content = new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    new Label
                    {
                        Text = item.Title,
                        FontSize = 14,
                        TextColor = TimepagePalette.TextPrimary,
                        LineBreakMode = LineBreakMode.TailTruncation
                    },
                    new Label
                    {
                        Text = $"{item.RemindTime:HH:mm}  {item.PriorityText}",
                        FontSize = 11,
                        TextColor = item.PriorityColor
                    }
                }
            };

            // Cards are always 48 high, so items less than about 51 minutes apart overlap on the
            // canvas.
            AbsoluteLayout.SetLayoutBounds(frame, new Microsoft.Maui.Graphics.Rect(0, itemY, 1, 48));
            AbsoluteLayout.SetLayoutFlags(frame, Microsoft.Maui.Layouts.AbsoluteLayoutFlags.WidthProportional);
            HourlyCanvas.Children.Add(frame);
        }

        // The current-time line appears only for today and is added last, so it draws above the
        // cards. Its position is computed once per build.
        if (_selectedDate.Date == DateTime.Today)
        {
            var now = DateTime.Now;
            var nowY = ((double)now.Hour * 60 + now.Minute) / 60d * HourSlotHeight;
            var nowLine = new BoxView
            {
                Color = TimepagePalette.Accent,
                HeightRequest = 2
            };
            AbsoluteLayout.SetLayoutBounds(nowLine, new Microsoft.Maui.Graphics.Rect(0, nowY, 1, 2));
            AbsoluteLayout.SetLayoutFlags(nowLine, Microsoft.Maui.Layouts.AbsoluteLayoutFlags.WidthProportional);
            HourlyCanvas.Children.Add(nowLine);
        }
    }

    private void ApplyLocalizedText()
    {
        AgendaModeButton.Text = _localizer.IsEnglish ? "Agenda" : "列表";
        HourlyModeButton.Text = _localizer.IsEnglish ? "Hourly" : "时间轴";
        EmptyTitleLabel.Text = _localizer.IsEnglish ? "No tasks for this day" : "这一天还没有待办";
        EmptyHintLabel.Text = _localizer.IsEnglish
            ? "Use the add button to create a reminder for the selected date."
            : "可以使用右上角加号为当前日期创建提醒。";
    }

    private void ApplyModeVisuals()
    {
        // The active mode gets the accent background and white text; the other gets the plain
        // surface.
        AgendaModeButton.BackgroundColor = _isAgendaMode ? TimepagePalette.Accent : TimepagePalette.Surface;
        AgendaModeButton.TextColor = _isAgendaMode ? Colors.White : TimepagePalette.TextSecondary;
        HourlyModeButton.BackgroundColor = _isAgendaMode ? TimepagePalette.Surface : TimepagePalette.Accent;
        HourlyModeButton.TextColor = _isAgendaMode ? TimepagePalette.TextSecondary : Colors.White;

        AgendaCollectionView.IsVisible = _isAgendaMode;
        HourlyScrollView.IsVisible = !_isAgendaMode;
    }

    private void ShiftSelectedDate(int days)
    {
        // Sets the field instead of the property so the refresh and the DateSelected event always
        // happen.
        _selectedDate = _selectedDate.AddDays(days).Date;
        DateSelected?.Invoke(this, _selectedDate);
        _ = RefreshDayAsync();
    }

    private void OnPreviousDayClicked(object sender, EventArgs e) => ShiftSelectedDate(-1);

    private void OnNextDayClicked(object sender, EventArgs e) => ShiftSelectedDate(1);

    private void OnAgendaModeClicked(object sender, EventArgs e)
    {
        if (_isAgendaMode) return;
        _isAgendaMode = true;
        ApplyModeVisuals();
    }

    private void OnHourlyModeClicked(object sender, EventArgs e)
    {
        if (!_isAgendaMode) return;
        _isAgendaMode = false;
        ApplyModeVisuals();
        BuildHourlyView(_currentDayTodos);
    }

    private async void OnAddClicked(object sender, EventArgs e)
    {
        if (_viewModel == null) return;

        // Today defaults to half an hour from now (16:10 gives 16:40); any other day defaults to
        // 09:00.
        var defaultTime = _selectedDate.Date == DateTime.Today
            ? DateTime.Now.AddMinutes(30)
            : _selectedDate.Date.AddHours(9);

        if (_viewModel.AddTodoForDateCommand.CanExecute(defaultTime))
        {
            await _viewModel.ExecuteAddTodoForDateAsync(defaultTime);
        }
    }

    private async void OnCompleteButtonClicked(object sender, EventArgs e)
    {
        if (_viewModel == null || sender is not BindableObject { BindingContext: Models.Todo item }) return;
        // Only pending items can be completed.
        if (!item.IsPending || !_viewModel.CompleteTodoCommand.CanExecute(item.Id)) return;

        await ExecuteMutationWithButtonAsync(
            sender as Button,
            () => _viewModel.ExecuteCompleteTodoAsync(item.Id));
    }

    private async void OnEditButtonClicked(object sender, EventArgs e)
    {
        if (_viewModel == null || sender is not BindableObject { BindingContext: Models.Todo item }) return;
        if (!_viewModel.EditTodoCommand.CanExecute(item)) return;

        // Editing does not go through the busy-button handling.
        await _viewModel.ExecuteEditTodoAsync(item);
    }

    private async void OnDeleteButtonClicked(object sender, EventArgs e)
    {
        if (_viewModel == null || sender is not BindableObject { BindingContext: Models.Todo item }) return;
        if (!_viewModel.DeleteTodoCommand.CanExecute(item)) return;

        await ExecuteMutationWithButtonAsync(
            sender as Button,
            () => _viewModel.ExecuteDeleteTodoAsync(item));
    }

    private void OnTimepageDataChanged(object? sender, EventArgs e)
    {
        _ = RefreshDayAsync();
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // The event may arrive off the main thread; the refresh also redraws the date labels and
        // count text in the new language.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApplyLocalizedText();
            _ = RefreshDayAsync();
        });
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_viewModel == null) return;

        if (string.Equals(e.PropertyName, nameof(TodoListViewModel.IsTodoMutationRequestRunning), StringComparison.Ordinal))
        {
            // The view model flag drives the button state, both while a mutation is running and
            // after it ends.
            MainThread.BeginInvokeOnMainThread(UpdateMutationButtonState);
        }
    }

    private async Task ExecuteMutationWithButtonAsync(Button? button, Func<Task> action)
    {
        if (button != null)
        {
            _activeMutationButton = button;
            _activeMutationButtonText = button.Text;
            // Shows the loading caption at once if the view model already reports a running
            // mutation.
            UpdateMutationButtonState();
        }

        try
        {
            await action();
        }
        finally
        {
            // If the flag is still set, the button is left for OnViewModelPropertyChanged to
            // restore once the flag clears.
            if (_viewModel?.IsTodoMutationRequestRunning != true)
            {
                ResetMutationButtonState();
            }
        }
    }

    private void UpdateMutationButtonState()
    {
        if (_activeMutationButton == null) return;

        var isBusy = _viewModel?.IsTodoMutationRequestRunning == true;
        _activeMutationButton.IsEnabled = !isBusy;
        _activeMutationButton.Text = isBusy
            ? _localizer.Get("Common_Loading")
            : _activeMutationButtonText;

        // When the mutation is no longer running, restores the caption and forgets the button, so
        // later flag changes don't touch it.
        if (!isBusy)
        {
            ResetMutationButtonState();
        }
    }

    private void ResetMutationButtonState()
    {
        if (_activeMutationButton != null)
        {
            _activeMutationButton.IsEnabled = true;
            _activeMutationButton.Text = _activeMutationButtonText;
        }

        _activeMutationButton = null;
        _activeMutationButtonText = null;
    }
}
