using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views
{
    public partial class TimepageTimelineView : ContentView
    {
        /// <summary>
        /// Height of one hour in layout units, so a day's timeline is 24 * 56 = 1344 tall. A time
        /// maps to minutes / 60 * 56, for example 09:30 gives 570 / 60 * 56 = 532.
        /// </summary>
        private const double HourSlotHeight = 56;
        private TodoListViewModel? _viewModel;
        private readonly LocalizationService _localizer = LocalizationService.Instance;
        /// <summary>
        /// Set while a rebuild is in progress; requests arriving meanwhile are folded into
        /// _needsRebuild instead of running concurrently.
        /// </summary>
        private bool _isRebuilding;
        private bool _isSyncingScroll;
        private bool _isSurfaceActive = true;
        /// <summary>
        /// Pending-rebuild marker, set whenever a rebuild is requested but cannot run yet.
        /// </summary>
        private bool _needsRebuild;
        /// <summary>
        /// Ranges from 3 to 7 through pinch. It drives the column count, the column width and the
        /// step of the previous/next buttons.
        /// </summary>
        private int _visibleDayCount = 5;
        /// <summary>
        /// Product of incremental pinch scales for the current gesture, reset when a gesture
        /// starts.
        /// </summary>
        private double _pinchScale = 1d;
        private DateTime _selectedDate = DateTime.Today;

        public TimepageTimelineView()
        {
            InitializeComponent();
            // A language switch rebuilds the hour axis labels and the day columns, since headers
            // and the range title are localized.
            _localizer.LanguageChanged += OnLanguageChanged;
            BuildTimeAxis();
        }

        public event EventHandler<DateTime>? DateSelected;

        public DateTime SelectedDate
        {
            get => _selectedDate;
            set
            {
                // The time of day is dropped, so selection is compared by day only. Setting the
                // same day does nothing, and unlike SelectDate this setter never raises
                // DateSelected.
                var normalized = value.Date;
                if (_selectedDate == normalized)
                {
                    return;
                }

                _selectedDate = normalized;
                // While hidden, only the pending flag is set; SetSurfaceActive(true) performs the
                // rebuild later.
                if (!_isSurfaceActive)
                {
                    _needsRebuild = true;
                    return;
                }

                _ = RebuildTimelineAsync();
            }
        }

        public void SetSurfaceActive(bool isActive)
        {
            // Calling with the current state still flushes a pending rebuild when active, so
            // repeated activation calls can catch up on deferred changes.
            if (_isSurfaceActive == isActive)
            {
                if (isActive && _needsRebuild)
                {
                    _ = RebuildTimelineAsync();
                }

                return;
            }

            _isSurfaceActive = isActive;
            if (isActive)
            {
                _ = RebuildTimelineAsync();
            }
            else
            {
                _needsRebuild = true;
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Detaches from the previous view model before attaching to the new one, so the old
            // model's data changes stop triggering rebuilds here.
            if (_viewModel is not null)
            {
                _viewModel.TimepageDataChanged -= OnTimepageDataChanged;
            }

            _viewModel = BindingContext as TodoListViewModel;

            if (_viewModel is not null)
            {
                _viewModel.TimepageDataChanged += OnTimepageDataChanged;
            }

            if (_isSurfaceActive)
            {
                _ = RebuildTimelineAsync();
            }
            else
            {
                _needsRebuild = true;
            }
        }

        private async Task RebuildTimelineAsync()
        {
            // Without a view model there is no data source; the flag lets the next binding-context
            // change or activation do the rebuild.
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

            if (_isRebuilding)
            {
                _needsRebuild = true;
                return;
            }

            _isRebuilding = true;
            // Cleared before the awaits, so any request made while this run is in flight sets it
            // again and is picked up in finally.
            _needsRebuild = false;

            try
            {
                // Padding days on each side of the selection. With 5 visible days, 5 / 2 + 1 = 3
                // gives 7 columns; with 3 days, Max(2, 2) = 2 gives 5 columns; with 7 days, 4
                // gives 9 columns.
                var dayRangePadding = Math.Max(2, _visibleDayCount / 2 + 1);
                var rangeStart = _selectedDate.AddDays(-dayRangePadding);
                var rangeEnd = _selectedDate.AddDays(dayRangePadding);
                await _viewModel.EnsureTimepageRangeAsync(rangeStart, rangeEnd);
                var columnWidth = GetColumnWidth();
                // Dates in ascending order, so the selected date sits at index dayRangePadding,
                // the middle of an always-odd count.
                var columnDates = Enumerable.Range(-dayRangePadding, dayRangePadding * 2 + 1)
                    .Select(offset => _selectedDate.AddDays(offset).Date)
                    .ToList();

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // Columns are rebuilt from scratch on every pass rather than updated in place.
                    DayColumnsContainer.Children.Clear();

                    foreach (var date in columnDates)
                    {
                        DayColumnsContainer.Children.Add(BuildDayColumn(date, columnWidth));
                    }

                    var formatString = _localizer.IsEnglish ? "MMM d" : "M月d日";
                    var firstText = columnDates.First().ToString(formatString, CultureInfo.CurrentUICulture);
                    var lastText = columnDates.Last().ToString(formatString, CultureInfo.CurrentUICulture);
                    RangeTitleLabel.Text = $"{firstText} - {lastText}";
                });

                // Count / 2 is the middle index, which is the selected day's column.
                await ScrollToSelectionAsync(columnDates.Count / 2, columnWidth);
            }
            finally
            {
                // Runs even if loading throws, so the busy flag is always released; one more
                // rebuild follows only if a request arrived during this run and the surface is
                // still active.
                _isRebuilding = false;
                if (_needsRebuild && _isSurfaceActive)
                {
                    _needsRebuild = false;
                    _ = RebuildTimelineAsync();
                }
            }
        }

        private View BuildDayColumn(DateTime date, double columnWidth)
        {
            // With no view model the column is still drawn, but it shows zero tasks.
            var todos = _viewModel?.GetTimepageTodosForDay(date) ?? Array.Empty<Todo>();
            var isToday = date.Date == DateTime.Today;
            var isSelected = date.Date == _selectedDate.Date;

            var border = new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 18 },
                StrokeThickness = isSelected ? 2 : 1,
                Stroke = isSelected ? TimepagePalette.Accent : TimepagePalette.ShellBorder,
                BackgroundColor = isToday ? TimepagePalette.SurfaceMuted : TimepagePalette.EmptyOutside,
                WidthRequest = columnWidth,
                Padding = new Thickness(10, 10, 10, 8)
            };
            PressFeedback.SetIsEnabled(border, true);
            PressFeedback.SetPressedOpacity(border, 0.9d);

            var grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star)
                }
            };

            var header = new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    new Label
                    {
                        // Abbreviated weekday in the UI culture, upper-cased for the header.
                        Text = date.ToString("ddd", CultureInfo.CurrentUICulture).ToUpper(CultureInfo.CurrentUICulture),
                        FontSize = 11,
                        TextColor = TimepagePalette.TextMuted
                    },
                    new Label
                    {
                        Text = date.ToString("dd", CultureInfo.CurrentUICulture),
                        FontSize = 24,
                        TextColor = TimepagePalette.TextPrimary
                    },
                    new Label
                    {
                        Text = _localizer.IsEnglish ? $"{todos.Count} tasks" : $"{todos.Count} 项",
                        FontSize = 11,
                        TextColor = TimepagePalette.TextMuted
                    }
                }
            };
            // Tapping the header selects this column's day; the timeline body below does the same
            // through a Tapped handler.
            header.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => SelectDate(date.Date))
            });

            grid.Children.Add(header);

            var timeline = new AbsoluteLayout
            {
                HeightRequest = HourSlotHeight * 24,
                Margin = new Thickness(0, 12, 0, 0)
            };
            Grid.SetRow(timeline, 1);

            // Hour lines sit at y = hour * 56 and are columnWidth - 20 wide, matching the border's
            // 10 + 10 horizontal padding.
            for (var hour = 0; hour < 24; hour++)
            {
                var y = hour * HourSlotHeight;
                // In today's column only, the line for the current hour gets a different colour.
                var hourLine = new BoxView
                {
                    HeightRequest = 1,
                    Color = hour == DateTime.Now.Hour && isToday
                        ? TimepagePalette.SurfaceSoft
                        : TimepagePalette.HourLine
                };

                AbsoluteLayout.SetLayoutBounds(hourLine, new Rect(0, y, columnWidth - 20, 1));
                AbsoluteLayout.SetLayoutFlags(hourLine, AbsoluteLayoutFlags.None);
                timeline.Children.Add(hourLine);
            }

            foreach (var todo in todos)
            {
                timeline.Children.Add(BuildTodoBlock(todo, columnWidth));
            }

            if (isToday)
            {
                var now = DateTime.Now;
                // Current-time marker, for example 14:30 gives 870 / 60 * 56 = 812.
                var y = ((now.Hour * 60) + now.Minute) / 60d * HourSlotHeight;
                var currentTimeLine = new BoxView
                {
                    HeightRequest = 2,
                    Color = TimepagePalette.Accent,
                    Opacity = 0.95
                };

                AbsoluteLayout.SetLayoutBounds(currentTimeLine, new Rect(0, y, columnWidth - 20, 2));
                AbsoluteLayout.SetLayoutFlags(currentTimeLine, AbsoluteLayoutFlags.None);
                timeline.Children.Add(currentTimeLine);
            }

            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => SelectDate(date);
            timeline.GestureRecognizers.Add(tap);

            grid.Children.Add(timeline);
            border.Content = grid;
            return border;
        }

        private View BuildTodoBlock(Todo todo, double columnWidth)
        {
            var minutesFromStart = (todo.RemindTime.Hour * 60) + todo.RemindTime.Minute;
            var top = minutesFromStart / 60d * HourSlotHeight;

            var block = new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
                BackgroundColor = todo.PriorityColor,
                Stroke = Colors.Transparent,
                Padding = new Thickness(10, 8),
                WidthRequest = columnWidth - 20,
                HeightRequest = 48,
                Opacity = todo.IsCompleted ? 0.45 : 0.9
            };
            PressFeedback.SetIsEnabled(block, true);
            PressFeedback.SetPressedOpacity(block, todo.IsCompleted ? 0.38d : 0.78d);
            PressFeedback.SetPressedScale(block, 0.98d);

            block.Content = new VerticalStackLayout
            {
                Spacing = 1,
                Children =
                {
                    new Label
                    {
                        Text = todo.Title,
                        FontSize = 12,
                        LineBreakMode = LineBreakMode.TailTruncation,
                        TextColor = Colors.White
                    },
                    new Label
                    {
                        Text = todo.RemindTime.ToString("HH:mm", CultureInfo.CurrentUICulture),
                        FontSize = 10,
                        TextColor = TimepagePalette.TextLight
                    }
                }
            };
            block.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => SelectDate(todo.RemindTime.Date))
            });

            AbsoluteLayout.SetLayoutBounds(block, new Rect(0, top, columnWidth - 20, 48));
            AbsoluteLayout.SetLayoutFlags(block, AbsoluteLayoutFlags.None);
            return block;
        }

        private async Task ScrollToSelectionAsync(int selectedIndex, double columnWidth)
        {
            // Scrolls so the column before the selected one is at the left edge, leaving one
            // earlier day in view. For example, index 3 with width 178 gives 2 * (178 + spacing),
            // and index 0 or 1 clamps to 0.
            var scrollX = Math.Max(0, (selectedIndex - 1) * (columnWidth + DayColumnsContainer.Spacing));
            var now = DateTime.Now;
            // Puts the current time 140 units below the top of the viewport, which is 2.5 hours.
            // Before 02:30 the value is negative and is clamped to 0.
            var scrollY = ((now.Hour * 60) + now.Minute) / 60d * HourSlotHeight - 140;
            if (scrollY < 0)
            {
                scrollY = 0;
            }

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Both views jump to the same vertical offset without animation, so the hour axis
                // starts out aligned with the columns.
                await TimelineScrollView.ScrollToAsync(scrollX, scrollY, false);
                await TimeAxisScrollView.ScrollToAsync(0, scrollY, false);
            });
        }

        private void BuildTimeAxis()
        {
            // Cleared first so that rebuilding on a language change does not duplicate the 24
            // labels.
            TimeAxisContainer.Children.Clear();
            for (var hour = 0; hour < 24; hour++)
            {
                TimeAxisContainer.Children.Add(new Label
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

        private void SelectDate(DateTime date)
        {
            // Unlike the SelectedDate setter, this path raises DateSelected, and only when the day
            // actually changes.
            var normalized = date.Date;
            if (_selectedDate == normalized)
            {
                return;
            }

            _selectedDate = normalized;
            DateSelected?.Invoke(this, _selectedDate);
            _ = RebuildTimelineAsync();
        }

        private double GetColumnWidth()
        {
            // Fixed column widths per visible-day count. Pinching keeps the count between 3 and 7,
            // so the <= 3 and default arms cover the ends.
            return _visibleDayCount switch
            {
                <= 3 => 250,
                4 => 210,
                5 => 178,
                6 => 156,
                _ => 138
            };
        }

        private void OnTimelineScrolled(object sender, ScrolledEventArgs e)
        {
            // While an axis scroll is pending, further timeline scroll events are dropped, so fast
            // scrolling can skip intermediate positions. The flag is cleared only after the axis
            // scroll completes.
            if (_isSyncingScroll)
            {
                return;
            }

            _isSyncingScroll = true;
            _ = MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await TimeAxisScrollView.ScrollToAsync(0, e.ScrollY, false);
                _isSyncingScroll = false;
            });
        }

        private void OnPreviousRangeClicked(object? sender, EventArgs e)
        {
            // Moves the selection back by one screen's worth of days, which also raises
            // DateSelected and triggers a rebuild.
            SelectDate(_selectedDate.AddDays(-_visibleDayCount));
        }

        private void OnNextRangeClicked(object? sender, EventArgs e)
        {
            SelectDate(_selectedDate.AddDays(_visibleDayCount));
        }

        private void OnTimelinePinchUpdated(object? sender, PinchGestureUpdatedEventArgs e)
        {
            // Started resets the product, Running multiplies in each incremental scale, and
            // Completed decides. One gesture changes the count by at most one day.
            if (e.Status == GestureStatus.Started)
            {
                _pinchScale = 1d;
                return;
            }

            if (e.Status == GestureStatus.Running)
            {
                _pinchScale *= e.Scale;
                return;
            }

            if (e.Status != GestureStatus.Completed)
            {
                return;
            }

            var previousVisibleDayCount = _visibleDayCount;

            // A product above 1.05, for example 1.2, means spreading the fingers: fewer, wider
            // columns. Below 0.95, for example 0.8, means more columns. Anything between 0.95 and
            // 1.05 changes nothing.
            if (_pinchScale > 1.05d && _visibleDayCount > 3)
            {
                _visibleDayCount--;
            }
            else if (_pinchScale < 0.95d && _visibleDayCount < 7)
            {
                _visibleDayCount++;
            }

            if (previousVisibleDayCount != _visibleDayCount)
            {
                _ = RebuildTimelineAsync();
            }
        }

        private void OnTimepageDataChanged(object? sender, EventArgs e)
        {
            // Data changes while hidden are deferred in the same way as a date change.
            if (!_isSurfaceActive)
            {
                _needsRebuild = true;
                return;
            }

            _ = RebuildTimelineAsync();
        }

        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            // Both the axis labels and the columns are UI elements, so the work is marshalled to
            // the main thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                BuildTimeAxis();
                _ = RebuildTimelineAsync();
            });
        }
    }
}
