using TodoReminderApp.Models;
using TodoReminderApp.ViewModels;
using System.ComponentModel;
using TodoReminderApp.Helpers;
using TodoReminderApp.Services;

namespace TodoReminderApp.Views;

public partial class WinUiTimepageMonthView : ContentView
{
    /// <summary>
    /// Holds one entry per grid cell, in grid order: entry i sits at row i / 7 and column i % 7,
    /// and is painted with the grid start date plus i days.
    /// </summary>
    private readonly List<CalendarCellView> _cells = [];
    /// <summary>
    /// Shared localizer whose IsEnglish flag picks between the English and Chinese literal strings
    /// used throughout this view.
    /// </summary>
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    private IReadOnlyList<Todo> _selectedDateTodos = [];
    /// <summary>
    /// Estimated vertical offset of the current hour's row in the timeline, set by
    /// BuildAgendaSections and used by ScrollAgendaToCurrentTimeAsync.
    /// </summary>
    private double _agendaScrollTargetY;
    /// <summary>
    /// False shows the grouped detail and true shows the hourly timeline.
    /// </summary>
    private bool _isAgendaMode;
    /// <summary>
    /// The button whose complete or delete request is in progress; it is null when no request is
    /// being tracked.
    /// </summary>
    private Button? _activeMutationButton;
    /// <summary>
    /// Text of the tracked button before it was replaced by the loading label, kept so that it can
    /// be restored.
    /// </summary>
    private string? _activeMutationButtonText;
    /// <summary>
    /// Always the first day of the shown month, because it is only ever set with day 1 or moved by
    /// AddMonths from day 1.
    /// </summary>
    private DateTime _displayMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime _selectedDate = DateTime.Today;
    private TodoListViewModel? _viewModel;

    public WinUiTimepageMonthView()
    {
        InitializeComponent();
        // Cells are created once here and only repainted afterwards; no data is shown until a
        // binding context arrives.
        BuildCalendarGrid();
        _localizer.LanguageChanged += OnLanguageChanged;
        ApplyLocalizedText();
        ApplyDetailMode();
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();

        // Unhooks the previous view model first, so that a replaced view model no longer triggers
        // refreshes of this view.
        if (_viewModel is not null)
        {
            _viewModel.TimepageDataChanged -= OnTimepageDataChanged;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = BindingContext as TodoListViewModel;

        if (_viewModel is not null)
        {
            _viewModel.TimepageDataChanged += OnTimepageDataChanged;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        _ = RefreshMonthAsync();
    }

    /// <summary>
    /// Six rows of seven cover any month. A 31-day month that starts on a Sunday has offset 6, and
    /// 6 + 31 = 37 cells need six rows.
    /// </summary>
    private void BuildCalendarGrid()
    {
        MonthGrid.RowDefinitions.Clear();
        MonthGrid.ColumnDefinitions.Clear();

        // Auto rows let each card's HeightRequest of 72 set the row height.
        for (var row = 0; row < 6; row++)
            MonthGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (var column = 0; column < 7; column++)
            MonthGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        for (var index = 0; index < 42; index++)
        {
            var dayLabel = new Label
            {
                FontSize = 22,
                VerticalOptions = LayoutOptions.Start,
                TextColor = TimepagePalette.TextPrimary
            };

            var todayDot = new BoxView
            {
                WidthRequest = 6,
                HeightRequest = 6,
                CornerRadius = 3,
                Color = TimepagePalette.Accent,
                IsVisible = false,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start
            };

            var countLabel = new Label
            {
                FontSize = 11,
                TextColor = TimepagePalette.CountText,
                LineBreakMode = LineBreakMode.NoWrap
            };

            var headerGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                Children =
                {
                    dayLabel,
                    todayDot
                }
            };
            // Places the today dot in the header's right-hand auto column, beside the day number.
            Grid.SetColumn(todayDot, 1);

            var innerGrid = new Grid
            {
                Padding = 8,
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto)
                },
                Children =
                {
                    headerGrid,
                    countLabel
                }
            };

            // The background and border set here are only initial values, because every refresh
            // overwrites them.
            var card = new Frame
            {
                BackgroundColor = TimepagePalette.EmptyCurrent,
                BorderColor = Colors.Transparent,
                HasShadow = false,
                CornerRadius = 16,
                Padding = 0,
                HeightRequest = 72,
                Content = innerGrid
            };
            PressFeedback.SetIsEnabled(card, true);
            PressFeedback.SetPressedOpacity(card, 0.9);

            // Puts the count label in the bottom auto row, while the star middle row takes the
            // remaining space.
            Grid.SetRow(countLabel, 2);

            // All cells share one handler, which finds the tapped cell by matching the sender
            // Frame against _cells.
            var tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += OnCalendarCellTapped;
            card.GestureRecognizers.Add(tapGesture);

            MonthGrid.Children.Add(card);
            // Maps the flat index to a grid position: index 9 lands at row 1, column 2.
            Grid.SetRow(card, index / 7);
            Grid.SetColumn(card, index % 7);

            _cells.Add(new CalendarCellView
            {
                Card = card,
                DayLabel = dayLabel,
                CountLabel = countLabel,
                TodayDot = todayDot
            });
        }
    }

    private async Task RefreshMonthAsync()
    {
        if (_viewModel is null)
            return;

        // The margins loaded below must be settled before painting, so that GetTimepageTodosForDay
        // finds every shown day in the loaded range.
        var monthStart = new DateTime(_displayMonth.Year, _displayMonth.Month, 1);
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        // The 7 day leading and 14 day trailing margins cover days of adjacent months; a grid can
        // show up to 6 days before day 1 and up to 14 after the month end, so every cell is loaded.
        await _viewModel.EnsureTimepageRangeAsync(monthStart.AddDays(-7), monthEnd.AddDays(14));

        // Steps back to the Monday on or before day 1. A month starting on a Wednesday has offset
        // 2, so the grid begins two days earlier.
        var gridStart = monthStart.AddDays(-GetMondayOffset(monthStart.DayOfWeek));
        var today = DateTime.Today;

        for (var index = 0; index < _cells.Count; index++)
        {
            var cellDate = gridStart.AddDays(index).Date;
            var todos = _viewModel.GetTimepageTodosForDay(cellDate);
            // Overdue here means pending with a remind time before midnight today. A pending task
            // due earlier today is therefore not counted, while the task cards compare against
            // DateTime.Now.
            var hasOverdue = todos.Any(todo => todo.IsPending && todo.RemindTime < today);
            var count = todos.Count;
            // Compares year as well as month, so a cell from the same month number in another year
            // is not treated as current.
            var isCurrentMonth = cellDate.Month == _displayMonth.Month && cellDate.Year == _displayMonth.Year;
            var isSelected = cellDate.Date == _selectedDate.Date;
            var isToday = cellDate.Date == today;

            var cell = _cells[index];
            cell.Date = cellDate;
            cell.DayLabel.Text = cellDate.Day.ToString(System.Globalization.CultureInfo.CurrentUICulture);
            cell.DayLabel.TextColor = GetDayTextColor(isCurrentMonth, hasOverdue);
            cell.CountLabel.Text = count > 0 ? (_localizer.IsEnglish ? $"{count} tasks" : $"{count} 项") : string.Empty;
            cell.CountLabel.TextColor = isCurrentMonth ? TimepagePalette.CountText : TimepagePalette.OutsideCount;
            cell.TodayDot.IsVisible = isToday;
            cell.Card.BackgroundColor = GetSurfaceColor(count, hasOverdue, isCurrentMonth);
            // A selected day takes the accent border even when it is also today; today gets its
            // own border only when it is not selected.
            cell.Card.BorderColor = isSelected
                ? TimepagePalette.Accent
                : isToday
                    ? TimepagePalette.TodayBorder
                    : Colors.Transparent;
        }

        MonthTitleLabel.Text = monthStart.ToString(_localizer.IsEnglish ? "MMMM yyyy" : "yyyy年M月", System.Globalization.CultureInfo.CurrentUICulture);
        // The detail panel is rebuilt on every month refresh, including pure month navigation
        // where the selected date is unchanged.
        RefreshSelectedDayPanel();
    }

    /// <summary>
    /// Rebuilds the header stats and both detail forms, even the hidden one, so that
    /// ApplyDetailMode can switch modes without rebuilding.
    /// </summary>
    private void RefreshSelectedDayPanel()
    {
        if (_viewModel is null)
            return;

        _selectedDateTodos = _viewModel.GetTimepageTodosForDay(_selectedDate).ToList();
        var pending = _selectedDateTodos.Count(todo => todo.IsPending);
        var completed = _selectedDateTodos.Count(todo => todo.IsCompleted);

        SelectedDateTitleLabel.Text = _selectedDate.ToString(_localizer.IsEnglish ? "dddd, MMM d" : "M月d日 dddd", System.Globalization.CultureInfo.CurrentUICulture);
        SelectedDateSummaryLabel.Text = _localizer.IsEnglish ? $"{_selectedDateTodos.Count} tasks" : $"{_selectedDateTodos.Count} 项待办";
        TotalStatValueLabel.Text = _selectedDateTodos.Count.ToString(System.Globalization.CultureInfo.CurrentUICulture);
        PendingStatValueLabel.Text = pending.ToString(System.Globalization.CultureInfo.CurrentUICulture);
        CompletedStatValueLabel.Text = completed.ToString(System.Globalization.CultureInfo.CurrentUICulture);

        BuildSelectedDaySections();
        BuildAgendaSections();

        var hasData = _selectedDateTodos.Count > 0;
        EmptyStateLayout.IsVisible = !hasData;
        GroupedScrollView.IsVisible = hasData && !_isAgendaMode;
        AgendaScrollView.IsVisible = hasData && _isAgendaMode;

        // Auto-scrolls only for today, because the scroll target is set only when the selected
        // date is today.
        if (hasData && _isAgendaMode && _selectedDate.Date == DateTime.Today)
            _ = ScrollAgendaToCurrentTimeAsync();
    }

    private void BuildSelectedDaySections()
    {
        SelectedDaySectionsHost.Children.Clear();

        var pending = _selectedDateTodos
            .Where(todo => todo.IsPending)
            .OrderBy(todo => todo.RemindTime)
            .ToList();

        var completed = _selectedDateTodos
            .Where(todo => todo.IsCompleted)
            .OrderByDescending(todo => todo.RemindTime)
            .ToList();

        // GroupBy keeps the order in which keys first appear, and pending is already time-sorted,
        // so the period sections come out in chronological order.
        foreach (var group in pending.GroupBy(GetTimeBucket))
            AddSection(SelectedDaySectionsHost, group.Key, group.ToList(), false);

        if (completed.Count > 0)
            AddSection(SelectedDaySectionsHost, _localizer.Get("Todo_StatusCompleted"), completed, true);
    }

    /// <summary>
    /// Timeline form: it always emits 24 hour rows from 00:00 to 23:00, each with a rail dot and
    /// line plus either task cards or a placeholder.
    /// </summary>
    private void BuildAgendaSections()
    {
        AgendaSectionsHost.Children.Clear();
        // Reset so that any date other than today leaves the scroll target at 0.
        _agendaScrollTargetY = 0;

        var groupedByHour = _selectedDateTodos
            .OrderBy(todo => todo.RemindTime)
            .GroupBy(todo => todo.RemindTime.Hour)
            .ToDictionary(group => group.Key, group => group.ToList());

        var isToday = _selectedDate.Date == DateTime.Today;
        var currentHour = DateTime.Now.Hour;
        var offsetAccumulator = 0d;

        for (var hour = 0; hour < 24; hour++)
        {
            groupedByHour.TryGetValue(hour, out var todos);
            todos ??= [];

            var isCurrentHour = _selectedDate.Date == DateTime.Today && DateTime.Now.Hour == hour;

            // The target is the estimated top of the current hour's row minus 24, clamped at 0. At
            // 10:xx with no tasks earlier that day, ten empty rows of 36 give 360, so the target
            // is 336.
            if (isToday && hour == currentHour)
                _agendaScrollTargetY = Math.Max(0, offsetAccumulator - 24);

            var hourGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(16)),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 10,
                Margin = new Thickness(0, hour == 0 ? 0 : 4, 0, 0)
            };

            var label = new Label
            {
                Text = $"{hour:00}:00",
                FontSize = 15,
                TextColor = isCurrentHour ? TimepagePalette.Accent : TimepagePalette.TextPrimary,
                VerticalOptions = LayoutOptions.Start,
                WidthRequest = 48
            };

            hourGrid.Children.Add(label);

            var railHost = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star)
                }
            };

            var dot = new BoxView
            {
                WidthRequest = isCurrentHour ? 10 : 8,
                HeightRequest = isCurrentHour ? 10 : 8,
                CornerRadius = isCurrentHour ? 5 : 4,
                Color = isCurrentHour ? TimepagePalette.Accent : TimepagePalette.TimelineRail,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Center
            };

            var line = new BoxView
            {
                WidthRequest = isCurrentHour ? 2 : 1,
                HeightRequest = Math.Max(36, todos.Count * 86 + 18),
                Color = isCurrentHour ? TimepagePalette.AccentSoft : TimepagePalette.HourLine,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 12, 0, 0)
            };

            railHost.Children.Add(dot);
            railHost.Children.Add(line);
            Grid.SetRow(line, 1);

            hourGrid.Children.Add(railHost);
            Grid.SetColumn(railHost, 1);

            var hourContent = new VerticalStackLayout
            {
                Spacing = 8
            };

            // An hour without tasks shows a placeholder, worded differently for the current hour.
            if (todos.Count == 0)
            {
                hourContent.Children.Add(new Label
                {
                    Text = isCurrentHour ? (_localizer.IsEnglish ? "Current hour" : "当前小时") : (_localizer.IsEnglish ? "No tasks" : "暂无任务"),
                    FontSize = 11,
                    TextColor = isCurrentHour ? TimepagePalette.TextWarm : TimepagePalette.TextDim,
                    Margin = new Thickness(0, 2, 0, 6)
                });
            }
            else
            {
                // The now marker appears only when the current hour has tasks; an empty current
                // hour shows the placeholder text instead.
                if (isCurrentHour)
                    hourContent.Children.Add(BuildNowMarker());

                // A count header is added only when the hour holds more than one task.
                if (todos.Count > 1)
                {
                    hourContent.Children.Add(new Label
                    {
                        Text = _localizer.IsEnglish ? $"{todos.Count} tasks" : $"{todos.Count} 项任务",
                        FontSize = 11,
                        TextColor = TimepagePalette.TextMuted,
                        Margin = new Thickness(0, 0, 0, 2)
                    });
                }

                foreach (var todo in todos.OrderBy(item => item.RemindTime))
                    hourContent.Children.Add(BuildAgendaTaskCard(todo));
            }

            hourGrid.Children.Add(hourContent);
            Grid.SetColumn(hourContent, 2);

            AgendaSectionsHost.Children.Add(hourGrid);
            // The row's estimated height is added only after the row is built, so at hour h the
            // accumulator holds rows 0 to h−1. This is an estimate and not a measured layout, so
            // the scroll position is approximate.
            offsetAccumulator += EstimateAgendaRowHeight(todos.Count, isCurrentHour);
        }
    }

    private void AddSection(Layout host, string title, IReadOnlyList<Todo> todos, bool isCompletedSection)
    {
        if (todos.Count == 0)
            return;

        var sectionHeader = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            Margin = new Thickness(0, 6, 0, 2)
        };

        sectionHeader.Children.Add(new Label
        {
            Text = title,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = TimepagePalette.TextPrimary
        });

        var countLabel = new Label
        {
            Text = _localizer.IsEnglish ? $"{todos.Count} items" : $"{todos.Count} 项",
            FontSize = 11,
            TextColor = TimepagePalette.TextMuted
        };

        sectionHeader.Children.Add(countLabel);
        Grid.SetColumn(countLabel, 1);

        host.Children.Add(sectionHeader);

        foreach (var todo in todos)
            host.Children.Add(BuildTaskCard(todo, isCompletedSection));
    }

    private View BuildAgendaTaskCard(Todo todo)
    {
        var dotColor = todo.IsPending && todo.RemindTime < DateTime.Now
            ? TimepagePalette.AccentDanger
            : todo.PriorityColor;

        var meta = new VerticalStackLayout { Spacing = 4 };
        meta.Children.Add(new Label
        {
            Text = todo.RemindTime.ToString("HH:mm", System.Globalization.CultureInfo.CurrentUICulture),
            FontSize = 11,
            TextColor = dotColor
        });

        var title = new Label
        {
            Text = todo.Title,
            FontSize = 15,
            TextColor = TimepagePalette.TextPrimary,
            Opacity = todo.IsCompleted ? 0.55 : 1
        };
        // Completed titles are struck through in addition to the reduced opacity set above.
        if (todo.IsCompleted)
            title.TextDecorations = TextDecorations.Strikethrough;
        meta.Children.Add(title);

        if (!string.IsNullOrWhiteSpace(todo.Description))
        {
            meta.Children.Add(new Label
            {
                Text = todo.Description,
                FontSize = 12,
                TextColor = TimepagePalette.TextMuted
            });
        }

        var actionLayout = new VerticalStackLayout
        {
            Spacing = 6,
            HorizontalOptions = LayoutOptions.End
        };

        if (todo.IsPending)
            actionLayout.Children.Add(BuildActionButton("Done", TimepagePalette.Success, OnCompleteButtonClicked, todo));

        actionLayout.Children.Add(BuildActionButton("Edit", TimepagePalette.Info, OnEditButtonClicked, todo));
        actionLayout.Children.Add(BuildActionButton("Delete", TimepagePalette.Danger, OnDeleteButtonClicked, todo));

        var horizontal = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 12,
            Children =
            {
                new BoxView
                {
                    // The dot is the first child and stays in the default column 0; meta and
                    // actions are moved to columns 1 and 2 below.
                    Color = dotColor,
                    WidthRequest = 8,
                    HeightRequest = 8,
                    CornerRadius = 4,
                    VerticalOptions = LayoutOptions.Start,
                    Margin = new Thickness(0, 6, 0, 0)
                }
            }
        };

        horizontal.Children.Add(meta);
        Grid.SetColumn(meta, 1);

        horizontal.Children.Add(actionLayout);
        Grid.SetColumn(actionLayout, 2);

        var card = new Frame
        {
            BackgroundColor = TimepagePalette.SurfaceAlt,
            BorderColor = todo.IsPending && todo.RemindTime < DateTime.Now ? TimepagePalette.OverdueBorder : Colors.Transparent,
            HasShadow = false,
            CornerRadius = 16,
            Padding = 14,
            Margin = new Thickness(0, 0, 0, 10),
            Content = horizontal
        };

        return card;
    }

    /// <summary>
    /// Builds a row with a "Now HH:mm" pill and an accent line; the time is fixed when the row is
    /// built and changes only when the timeline is rebuilt.
    /// </summary>
    private View BuildNowMarker()
    {
        var nowText = DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.CurrentUICulture);

        var tag = new Frame
        {
            BackgroundColor = TimepagePalette.Accent,
            HasShadow = false,
            CornerRadius = 10,
            Padding = new Thickness(10, 4),
            Content = new Label
            {
                Text = _localizer.IsEnglish ? "Now " + nowText : "当前 " + nowText,
                FontSize = 10,
                TextColor = Colors.White
            }
        };

        var line = new BoxView
        {
            Color = TimepagePalette.Accent,
            HeightRequest = 2,
            VerticalOptions = LayoutOptions.Center
        };

        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 4),
            Children =
            {
                tag,
                line
            }
        };

        Grid.SetColumn(line, 1);
        return row;
    }

    private View BuildTaskCard(Todo todo, bool isCompletedSection)
    {
        var dotColor = todo.IsPending && todo.RemindTime < DateTime.Now
            ? TimepagePalette.AccentDanger
            : todo.PriorityColor;

        var title = new Label
        {
            Text = todo.Title,
            FontSize = 16,
            TextColor = TimepagePalette.TextPrimary,
            Opacity = todo.IsCompleted ? 0.55 : 1
        };
        if (todo.IsCompleted)
            title.TextDecorations = TextDecorations.Strikethrough;

        var meta = new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                title
            }
        };

        if (!string.IsNullOrWhiteSpace(todo.Description))
        {
            meta.Children.Add(new Label
            {
                Text = todo.Description,
                FontSize = 12,
                TextColor = TimepagePalette.TextMuted,
                Opacity = todo.IsCompleted ? 0.7 : 1
            });
        }

        var tagsRow = new HorizontalStackLayout
        {
            Spacing = 10,
            Children =
            {
                new Label
                {
                    // Shows only the time, since every card in the grouped panel belongs to the
                    // selected day.
                    Text = todo.RemindTime.ToString("HH:mm", System.Globalization.CultureInfo.CurrentUICulture),
                    FontSize = 12,
                    TextColor = TimepagePalette.CountText
                },
                new Label
                {
                    Text = todo.PriorityText,
                    FontSize = 12,
                    TextColor = dotColor
                }
            }
        };

        if (!string.IsNullOrWhiteSpace(todo.GroupName))
        {
            tagsRow.Children.Add(new Label
            {
                Text = todo.GroupName,
                FontSize = 12,
                TextColor = TimepagePalette.TextMuted
            });
        }

        meta.Children.Add(tagsRow);

        var actionLayout = new VerticalStackLayout
        {
            Spacing = 6,
            HorizontalOptions = LayoutOptions.End
        };

        // Cards in the completed section get no Done button.
        if (!isCompletedSection)
            actionLayout.Children.Add(BuildActionButton("Done", TimepagePalette.Success, OnCompleteButtonClicked, todo));
        actionLayout.Children.Add(BuildActionButton("Edit", TimepagePalette.Info, OnEditButtonClicked, todo));
        actionLayout.Children.Add(BuildActionButton("Delete", TimepagePalette.Danger, OnDeleteButtonClicked, todo));

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 12,
            Children =
            {
                new BoxView
                {
                    Color = dotColor,
                    WidthRequest = 8,
                    HeightRequest = 8,
                    CornerRadius = 4,
                    VerticalOptions = LayoutOptions.Start,
                    Margin = new Thickness(0, 6, 0, 0)
                }
            }
        };

        grid.Children.Add(meta);
        Grid.SetColumn(meta, 1);

        grid.Children.Add(actionLayout);
        Grid.SetColumn(actionLayout, 2);

        var card = new Frame
        {
            BackgroundColor = TimepagePalette.SurfaceAlt,
            BorderColor = todo.IsPending && todo.RemindTime < DateTime.Now ? TimepagePalette.OverdueBorder : Colors.Transparent,
            HasShadow = false,
            CornerRadius = 16,
            Padding = 14,
            Margin = new Thickness(0, 0, 0, 10),
            Content = grid
        };

        return card;
    }

    private Button BuildActionButton(string text, Color backgroundColor, EventHandler handler, Todo todo)
    {
        var button = new Button
        {
            Text = text,
            FontSize = 10,
            Padding = new Thickness(10, 4),
            BackgroundColor = backgroundColor,
            TextColor = Colors.White,
            CornerRadius = 12,
            BindingContext = todo
        };
        button.Clicked += handler;
        return button;
    }

    /// <summary>
    /// Sets the fixed labels for the current language, then reapplies the mode-dependent hints,
    /// which are also language-specific.
    /// </summary>
    private void ApplyLocalizedText()
    {
        TodayButton.Text = _localizer.IsEnglish ? "Today" : "今天";
        GroupedModeButton.Text = _localizer.IsEnglish ? "Grouped" : "分组";
        AgendaModeButton.Text = _localizer.IsEnglish ? "Timeline" : "日程轴";
        HeatMapHintLabel.Text = _localizer.IsEnglish
            ? "Windows safe version: month heat map with grouped day detail."
            : "Windows 安全版：月热力图 + 分组日详情。";
        EmptyTitleLabel.Text = _localizer.IsEnglish ? "No tasks on this day" : "这一天没有待办";
        EmptyHintLabel.Text = _localizer.IsEnglish
            ? "Use the add button to create a reminder for the selected date."
            : "可以使用右上角加号为当前日期创建提醒。";
        TotalStatTitleLabel.Text = _localizer.IsEnglish ? "Total" : "总数";
        PendingStatTitleLabel.Text = _localizer.IsEnglish ? "Pending" : "待完成";
        CompletedStatTitleLabel.Text = _localizer.IsEnglish ? "Completed" : "已完成";

        // Monday-first order matches the grid start computed by GetMondayOffset.
        var weekdays = _localizer.IsEnglish
            ? new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" }
            : new[] { "一", "二", "三", "四", "五", "六", "日" };

        WeekdayLabel0.Text = weekdays[0];
        WeekdayLabel1.Text = weekdays[1];
        WeekdayLabel2.Text = weekdays[2];
        WeekdayLabel3.Text = weekdays[3];
        WeekdayLabel4.Text = weekdays[4];
        WeekdayLabel5.Text = weekdays[5];
        WeekdayLabel6.Text = weekdays[6];

        ApplyDetailMode();
    }

    /// <summary>
    /// Restyles the two mode buttons, swaps the hint texts and toggles visibility. It rebuilds
    /// nothing, because both forms were already built by RefreshSelectedDayPanel.
    /// </summary>
    private void ApplyDetailMode()
    {
        GroupedModeButton.BackgroundColor = _isAgendaMode ? TimepagePalette.Surface : TimepagePalette.Accent;
        GroupedModeButton.TextColor = _isAgendaMode ? TimepagePalette.TextSecondary : Colors.White;

        AgendaModeButton.BackgroundColor = _isAgendaMode ? TimepagePalette.Accent : TimepagePalette.Surface;
        AgendaModeButton.TextColor = _isAgendaMode ? Colors.White : TimepagePalette.TextSecondary;

        TaskHintLabel.Text = _isAgendaMode
            ? (_localizer.IsEnglish ? "Timeline mode shows a vertical hour rail for the selected day." : "日程轴模式按小时纵向展示当天任务。")
            : (_localizer.IsEnglish ? "Grouped mode clusters tasks by period." : "分组模式按时间段聚合任务。");
        ModeHintLabel.Text = _isAgendaMode
            ? (_localizer.IsEnglish
                ? "Safe vertical timeline for WinUI, no horizontal multi-day view."
                : "WinUI 安全纵向时间轴，不使用横向多日视图。")
            : (_localizer.IsEnglish ? "Grouped mode keeps the day detail lightweight and stable." : "分组模式保持详情区域轻量稳定。");

        var hasData = _selectedDateTodos.Count > 0;
        GroupedScrollView.IsVisible = hasData && !_isAgendaMode;
        AgendaScrollView.IsVisible = hasData && _isAgendaMode;

        // Scrolls to the current hour after switching to the timeline, but only when the timeline
        // is showing today and has data.
        if (hasData && _isAgendaMode && _selectedDate.Date == DateTime.Today)
            _ = ScrollAgendaToCurrentTimeAsync();
    }

    private void OnCalendarCellTapped(object? sender, TappedEventArgs e)
    {
        // Only Frames from the grid are expected; a Date of MinValue means the cell has not been
        // painted by a refresh yet.
        if (sender is not Frame card)
            return;

        var cell = _cells.FirstOrDefault(item => item.Card == card);
        if (cell is null || cell.Date == DateTime.MinValue)
            return;

        // Selecting a day from an adjacent month leaves _displayMonth unchanged, so the highlight
        // falls on that outside cell.
        _selectedDate = cell.Date.Date;
        _ = RefreshMonthAsync();
    }

    private void OnPreviousMonthClicked(object? sender, EventArgs e)
    {
        // AddMonths on a first-of-month date stays on day 1, which keeps the _displayMonth
        // invariant.
        _displayMonth = _displayMonth.AddMonths(-1);
        _ = RefreshMonthAsync();
    }

    private void OnNextMonthClicked(object? sender, EventArgs e)
    {
        _displayMonth = _displayMonth.AddMonths(1);
        _ = RefreshMonthAsync();
    }

    private void OnTodayClicked(object? sender, EventArgs e)
    {
        _displayMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _selectedDate = DateTime.Today;
        _ = RefreshMonthAsync();
    }

    private void OnPreviousDayClicked(object? sender, EventArgs e)
    {
        // When the step crosses a month boundary, the displayed month follows the selection; from
        // March 1 this moves to the last day of February and shows February.
        _selectedDate = _selectedDate.AddDays(-1).Date;
        if (_selectedDate.Month != _displayMonth.Month || _selectedDate.Year != _displayMonth.Year)
            _displayMonth = new DateTime(_selectedDate.Year, _selectedDate.Month, 1);
        _ = RefreshMonthAsync();
    }

    private void OnNextDayClicked(object? sender, EventArgs e)
    {
        _selectedDate = _selectedDate.AddDays(1).Date;
        if (_selectedDate.Month != _displayMonth.Month || _selectedDate.Year != _displayMonth.Year)
            _displayMonth = new DateTime(_selectedDate.Year, _selectedDate.Month, 1);
        _ = RefreshMonthAsync();
    }

    private void OnGroupedModeClicked(object? sender, EventArgs e)
    {
        // Ignores a click on the mode that is already active.
        if (!_isAgendaMode)
            return;

        _isAgendaMode = false;
        ApplyDetailMode();
    }

    private void OnAgendaModeClicked(object? sender, EventArgs e)
    {
        if (_isAgendaMode)
            return;

        _isAgendaMode = true;
        ApplyDetailMode();
    }

    private async void OnAddClicked(object? sender, EventArgs e)
    {
        if (_viewModel is null)
            return;

        // Default reminder time: today gives now plus 30 minutes, and any other day gives 09:00 on
        // that date.
        var reminderDate = _selectedDate.Date == DateTime.Today
            ? DateTime.Now.AddMinutes(30)
            : _selectedDate.Date.AddHours(9);

        // The command's CanExecute gates the call, but the async method is invoked directly so
        // that it can be awaited.
        if (_viewModel.AddTodoForDateCommand.CanExecute(reminderDate))
            await _viewModel.ExecuteAddTodoForDateAsync(reminderDate);
    }

    private async void OnCompleteButtonClicked(object? sender, EventArgs e)
    {
        if (_viewModel is null || sender is not BindableObject { BindingContext: Todo todo })
            return;

        if (todo.IsPending && _viewModel.CompleteTodoCommand.CanExecute(todo.Id))
            await ExecuteMutationWithButtonAsync(sender as Button, () => _viewModel.ExecuteCompleteTodoAsync(todo.Id));
    }

    private async void OnEditButtonClicked(object? sender, EventArgs e)
    {
        if (_viewModel is null || sender is not BindableObject { BindingContext: Todo todo })
            return;

        // Edit is not wrapped in the loading-button handling used for complete and delete.
        if (_viewModel.EditTodoCommand.CanExecute(todo))
            await _viewModel.ExecuteEditTodoAsync(todo);
    }

    private async void OnDeleteButtonClicked(object? sender, EventArgs e)
    {
        if (_viewModel is null || sender is not BindableObject { BindingContext: Todo todo })
            return;

        if (_viewModel.DeleteTodoCommand.CanExecute(todo))
            await ExecuteMutationWithButtonAsync(sender as Button, () => _viewModel.ExecuteDeleteTodoAsync(todo));
    }

    private void OnTimepageDataChanged(object? sender, EventArgs e)
    {
        // Any data change repaints the whole month and the detail panel.
        _ = RefreshMonthAsync();
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Label updates are posted to the main thread because the event's thread is not controlled
        // here.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApplyLocalizedText();
            _ = RefreshMonthAsync();
        });
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_viewModel is null)
            return;

        // Only IsTodoMutationRequestRunning matters; its change is posted to the main thread to
        // update the tracked button.
        if (string.Equals(e.PropertyName, nameof(TodoListViewModel.IsTodoMutationRequestRunning), StringComparison.Ordinal))
            MainThread.BeginInvokeOnMainThread(UpdateMutationButtonState);
    }

    /// <summary>
    /// Records the pressed button and its text, shows the loading state, and awaits the action.
    /// </summary>
    private async Task ExecuteMutationWithButtonAsync(Button? button, Func<Task> action)
    {
        if (button is not null)
        {
            _activeMutationButton = button;
            _activeMutationButtonText = button.Text;
            UpdateMutationButtonState();
        }

        try
        {
            await action();
        }
        finally
        {
            // Resets here only if the view model no longer reports running; otherwise the
            // property-changed path resets the button when the flag drops. The != true check also
            // covers a null view model.
            if (_viewModel?.IsTodoMutationRequestRunning != true)
                ResetMutationButtonState();
        }
    }

    /// <summary>
    /// While a mutation runs, the tracked button is disabled and shows the loading text. Once the
    /// flag is false, the button is restored and no longer tracked.
    /// </summary>
    private void UpdateMutationButtonState()
    {
        if (_activeMutationButton is null)
            return;

        var isRunning = _viewModel?.IsTodoMutationRequestRunning == true;
        _activeMutationButton.IsEnabled = !isRunning;
        _activeMutationButton.Text = isRunning ? _localizer.Get("Common_Loading") : _activeMutationButtonText;
        if (!isRunning)
            ResetMutationButtonState();
    }

    /// <summary>
    /// Clearing both fields means later flag changes find no button to touch until the next
    /// mutation.
    /// </summary>
    private void ResetMutationButtonState()
    {
        if (_activeMutationButton is not null)
        {
            _activeMutationButton.IsEnabled = true;
            _activeMutationButton.Text = _activeMutationButtonText;
        }

        _activeMutationButton = null;
        _activeMutationButtonText = null;
    }

    /// <summary>
    /// Buckets by hour: 0–4 dawn, 5–11 morning, 12 noon, 13–17 afternoon, 18–23 evening. A reminder
    /// at 12:45 falls in noon.
    /// </summary>
    private string GetTimeBucket(Todo todo)
    {
        var hour = todo.RemindTime.Hour;
        if (hour < 5)
            return _localizer.Get("Period_Dawn");
        if (hour < 12)
            return _localizer.Get("Period_Morning");
        if (hour < 13)
            return _localizer.Get("Period_Noon");
        if (hour < 18)
            return _localizer.Get("Period_Afternoon");
        return _localizer.Get("Period_Evening");
    }

    private async Task ScrollAgendaToCurrentTimeAsync()
    {
        // The short delay lets the freshly rebuilt rows settle before scrolling; mode and date are
        // checked again because either can change during the delay.
        await Task.Delay(30);

        if (!_isAgendaMode || _selectedDate.Date != DateTime.Today)
            return;

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await AgendaScrollView.ScrollToAsync(0, _agendaScrollTargetY, false);
        });
    }

    /// <summary>
    /// DayOfWeek numbers Sunday as 0, so subtracting 1 and wrapping the negative result makes
    /// Monday 0 and Sunday 6. Wednesday (3) gives 2.
    /// </summary>
    private static int GetMondayOffset(DayOfWeek dayOfWeek)
    {
        var index = ((int)dayOfWeek) - 1;
        return index < 0 ? index + 7 : index;
    }

    /// <summary>
    /// The order of checks sets priority: empty outside-month cells first, then overdue, then
    /// thresholds of 1–2, 3–5 and 6 or more tasks. Four tasks in the current month with none
    /// overdue give PendingTint.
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

    private static Color GetDayTextColor(bool isCurrentMonth, bool hasOverdue)
    {
        // White text stands on the danger background that GetSurfaceColor uses for overdue days.
        if (hasOverdue)
            return Colors.White;

        return isCurrentMonth ? TimepagePalette.TextPrimary : TimepagePalette.OutsideText;
    }

    /// <summary>
    /// Estimate of a timeline row's height: 36 for an empty hour; otherwise 28 for the now marker,
    /// 18 for the count header, 102 per task, plus 12. Two tasks outside the current hour give 18 +
    /// 204 + 12 = 234.
    /// </summary>
    private static double EstimateAgendaRowHeight(int taskCount, bool isCurrentHour)
    {
        if (taskCount <= 0)
            return 36;

        var markerHeight = isCurrentHour ? 28 : 0;
        var countHeight = taskCount > 1 ? 18 : 0;
        return markerHeight + countHeight + (taskCount * 102) + 12;
    }

    /// <summary>
    /// Holds the views of one grid cell and the date it was last painted with; Date stays
    /// DateTime.MinValue until the first refresh.
    /// </summary>
    private sealed class CalendarCellView
    {
        public required Frame Card { get; init; }
        public required Label DayLabel { get; init; }
        public required Label CountLabel { get; init; }
        public required BoxView TodayDot { get; init; }
        public DateTime Date { get; set; }
    }
}
