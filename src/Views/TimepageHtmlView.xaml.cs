using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

public partial class TimepageHtmlView : ContentView
{
    /// <summary>
    /// Any navigation whose URL starts with this prefix (case-insensitive) is treated as a command
    /// from the page: it is cancelled and dispatched by its "action" query value instead of being
    /// loaded.
    /// </summary>
    private const string BridgeOrigin = "https://app.timepage.local/bridge";

    private readonly LocalizationService _localizer = LocalizationService.Instance;
    private HtmlWebViewSource? _documentSource;
    private TodoListViewModel? _viewModel;
    private TodoReminderApp.Services.AiTodoQuickAddService? _aiTodoQuickAddService;
    /// <summary>
    /// Incremented by every reload; each main-thread step of a reload compares its captured value
    /// to this, so a newer reload makes older pending steps return without touching the WebView.
    /// </summary>
    private int _documentReloadVersion;
    /// <summary>
    /// Set once a reload has reached the main thread and cleared the WebView source; RenderAsync
    /// refuses to send state before this.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Guards against overlapping renders; a render requested while one is running only sets
    /// _renderPending, and the running render's finally block starts one more.
    /// </summary>
    private bool _isRendering;
    private bool _isReloadingDocument;
    /// <summary>
    /// Set only on WinUI when the view unloads; the next appearance, load or handler change then
    /// reloads the whole document rather than rendering into it.
    /// </summary>
    private bool _requiresDocumentReload;
    /// <summary>
    /// True after a successful non-bridge navigation or once a probe finds window.renderTimepage;
    /// cleared on unload, before each reload and after a failed navigation.
    /// </summary>
    private bool _isWebViewReady;
    /// <summary>
    /// Driven only by NotifyHostAppearing and NotifyHostDisappearing; while false, render requests
    /// just mark _renderPending so the work happens on the next appearance.
    /// </summary>
    private bool _isHostActive;
    private bool _isLoaded;
    /// <summary>
    /// Dirty flag set by every event that changes what the page should show and cleared when a
    /// render starts; appearance, load and handler changes check it to catch up on missed renders.
    /// </summary>
    private bool _renderPending;
    /// <summary>
    /// Owns the single waiting retry from ScheduleRenderRetry; scheduling a new one, disappearing
    /// or unloading cancels the previous retry, so at most one retry waits at a time.
    /// </summary>
    private CancellationTokenSource? _renderRetryCts;
    /// <summary>
    /// Always the first day of the month shown in the grid; every navigation path keeps it in step
    /// with _selectedDate.
    /// </summary>
    private DateTime _displayMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime _selectedDate = DateTime.Today;
    private string _themeKey = "classic-white";
    /// <summary>
    /// Both theme fields are re-read from preferences in the constructor and whenever the catalog
    /// reports a new selection.
    /// </summary>
    private string _customThemeColor = TimepageThemeCatalog.GetSavedCustomColor();

    /// <summary>
    /// Resolved from the service helper on first use and cached in the backing field for later
    /// calls.
    /// </summary>
    private TodoReminderApp.Services.AiTodoQuickAddService AiTodoQuickAddService =>
        _aiTodoQuickAddService ??= TodoReminderApp.Helpers.ServiceHelper.GetService<TodoReminderApp.Services.AiTodoQuickAddService>();
    /// <summary>
    /// Raised on the main thread after an external theme selection change has been reloaded from
    /// preferences.
    /// </summary>
    public event EventHandler? ThemeChanged;

    public TimepageHtmlView()
    {
        InitializeComponent();
        // The saved key goes through the catalog's normalizer so an unknown or missing preference
        // still resolves to a usable theme.
        _themeKey = NormalizeThemeKey(Preferences.Get("timepage_html_theme", "classic-white"));
        _customThemeColor = TimepageThemeCatalog.GetSavedCustomColor();
        _localizer.LanguageChanged += OnLanguageChanged;
        TimepageThemeCatalog.ThemeSelectionChanged += OnThemeSelectionChanged;
        HandlerChanged += OnHandlerChanged;
        // The WebView's own handler change is tracked separately because the page can only be
        // scripted once the inner WebView has a handler, not just this view.
        TimepageWebView.HandlerChanged += OnTimepageWebViewHandlerChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Starts the first page load without awaiting, so the constructor returns immediately;
        // failures are logged by InitializeDocumentAsync and rethrown onto the discarded task.
        _ = InitializeDocumentAsync();
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();

        if (_viewModel is not null)
        {
            _viewModel.TimepageDataChanged -= OnTimepageDataChanged;
        }

        _viewModel = BindingContext as TodoListViewModel;

        if (_viewModel is not null)
        {
            _viewModel.TimepageDataChanged += OnTimepageDataChanged;
        }

        // The new context always invalidates the page, but the render only starts now if the host
        // is visible; otherwise appearance picks it up.
        _renderPending = true;
        if (_isHostActive)
        {
            RenderAsync();
        }
    }

    /// <summary>
    /// Called by the hosting page when it appears. On WinUI, after an unload has flagged a reload,
    /// the document is reloaded and the resulting Navigated event requests the render; every other
    /// case renders directly.
    /// </summary>
    public void NotifyHostAppearing()
    {
        _isHostActive = true;
        _renderPending = true;
        if (DeviceInfo.Platform == DevicePlatform.WinUI && _isLoaded && _requiresDocumentReload && !_isReloadingDocument)
        {
            _ = ReloadDocumentAsync();
            return;
        }

        RenderAsync();
    }

    /// <summary>
    /// Leaves _renderPending set and cancels any waiting retry, so nothing renders while hidden and
    /// the next appearance catches up.
    /// </summary>
    public void NotifyHostDisappearing()
    {
        _isHostActive = false;
        _renderPending = true;
        _renderRetryCts?.Cancel();
    }

    private async Task InitializeDocumentAsync()
    {
        try
        {
            await ReloadDocumentAsync();
        }
        catch (Exception ex)
        {
            // Logged before rethrowing so a startup failure of the first document load is recorded
            // even though the constructor discards the task.
            StartupDiagnostics.Write("TimepageHtmlView.InitializeDocumentAsync", ex);
            throw;
        }
    }

    /// <summary>
    /// Builds the HTML source only when forced or not yet built, then reloads the WebView in two
    /// main-thread steps separated by a short delay. A call made while a reload is running returns
    /// at once, so reloads never stack.
    /// </summary>
    private async Task ReloadDocumentAsync(bool forceRebuildSource = false)
    {
        if (_isReloadingDocument)
        {
            return;
        }

        _isReloadingDocument = true;
        // Captured version for this reload; if another reload bumps the counter before a later
        // step runs, that step returns and leaves the WebView to the newer reload.
        var reloadVersion = Interlocked.Increment(ref _documentReloadVersion);

        try
        {
            if (forceRebuildSource || _documentSource is null)
            {
                _documentSource = await TimepageHtmlDocumentBuilder.BuildAsync();
            }

            // The reload itself satisfies the pending WinUI reload and guarantees the fresh page
            // gets a full render once it reports ready.
            _requiresDocumentReload = false;
            _renderPending = true;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (reloadVersion != _documentReloadVersion)
                {
                    return;
                }

                _isInitialized = true;
                // The old page is about to be replaced, so scripts must not be sent until
                // Navigated or a probe marks the new page ready.
                _isWebViewReady = false;
                // Clearing the source first makes the later assignment of the same source object
                // an actual change, so the WebView navigates again and raises Navigated.
                TimepageWebView.Source = null;
            });

            // Lets the cleared source take effect before the document is assigned again; the
            // version is rechecked afterwards because another reload may have started during the
            // wait.
            await Task.Delay(40);
            if (reloadVersion != _documentReloadVersion)
            {
                return;
            }

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (reloadVersion != _documentReloadVersion)
                {
                    return;
                }

                TimepageWebView.Source = _documentSource;
            });
        }
        finally
        {
            _isReloadingDocument = false;
        }
    }

    /// <summary>
    /// Asks the loaded page to open its theme sheet; does nothing unless the page is initialized,
    /// ready, shown, loaded and both handlers exist. The script checks that the function exists,
    /// and a cancelled script call is ignored.
    /// </summary>
    public Task OpenThemeSheetAsync()
    {
        if (!_isInitialized || !_isWebViewReady || !_isHostActive || !_isLoaded ||
            Handler is null || TimepageWebView.Handler is null)
        {
            return Task.CompletedTask;
        }

        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                await TimepageWebView.EvaluateJavaScriptAsync("window.openTimepageThemeSheet && window.openTimepageThemeSheet();");
            }
            catch (TaskCanceledException)
            {
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    /// <summary>
    /// Pushes only the current theme to the page, under the same readiness gate as
    /// OpenThemeSheetAsync, so a theme change shows without waiting for a full state render.
    /// </summary>
    private Task ApplyThemeAsync()
    {
        if (!_isInitialized || !_isWebViewReady || !_isHostActive || !_isLoaded ||
            Handler is null || TimepageWebView.Handler is null)
        {
            return Task.CompletedTask;
        }

        var theme = GetCurrentTheme();
        // The same theme fields as BuildStateAsync's theme section, minus the option list, so the
        // page can restyle without a full state object.
        var payload = new
        {
            key = theme.Key,
            name = theme.GetName(_localizer.IsEnglish),
            cssVariables = theme.ToMainCssVariables(),
            customColor = _customThemeColor
        };

        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                await TimepageWebView.EvaluateJavaScriptAsync($"window.applyTimepageTheme && window.applyTimepageTheme({JsonSerializer.Serialize(payload)});");
            }
            catch (TaskCanceledException)
            {
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    /// <summary>
    /// Checks its gates in order: no view model or host hidden or not loaded only marks the render
    /// pending; missing handlers or an uninitialized document also schedule a retry; a page that is
    /// not ready is waited for. Only then is the state built and sent to window.renderTimepage.
    /// </summary>
    private async Task RenderAsync()
    {
        if (_viewModel is null)
        {
            _renderPending = true;
            return;
        }

        if (!_isHostActive || !_isLoaded)
        {
            _renderPending = true;
            return;
        }

        if (Handler is null || TimepageWebView.Handler is null)
        {
            _renderPending = true;
            ScheduleRenderRetry();
            return;
        }

        if (!_isInitialized)
        {
            _renderPending = true;
            // While a reload is running its Navigated event will request the render, so a retry is
            // only scheduled when no reload is under way.
            if (!_isReloadingDocument)
            {
                ScheduleRenderRetry();
            }

            return;
        }

        if (!_isWebViewReady)
        {
            _renderPending = true;
            // On WinUI after an unload a fresh reload is started without awaiting and the render
            // carries on; otherwise the page is polled for up to three seconds and a retry is
            // scheduled if it never becomes ready.
            if (!_isReloadingDocument && _isHostActive && _isLoaded && Handler is not null &&
                DeviceInfo.Platform == DevicePlatform.WinUI && _requiresDocumentReload)
            {
                _ = ReloadDocumentAsync();
            }
            else if (!await WaitForTimepageReadyAsync())
            {
                ScheduleRenderRetry();
                return;
            }
        }

        if (_isRendering)
        {
            _renderPending = true;
            return;
        }

        // Pending is cleared before the state is built, so any change that arrives during the
        // build sets it again and causes exactly one follow-up render in the finally block.
        _isRendering = true;
        _renderPending = false;
        var retryWithDelay = false;

        try
        {
            var state = await BuildStateAsync();
            var json = JsonSerializer.Serialize(state);

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await TimepageWebView.EvaluateJavaScriptAsync($"window.renderTimepage({json});");
            });
        }
        catch (TaskCanceledException)
        {
            _renderPending = true;
            retryWithDelay = true;
        }
        catch (OperationCanceledException)
        {
            _renderPending = true;
            retryWithDelay = true;
        }
        catch (Exception ex)
        {
            // Other failures are logged and rethrown; the finally block still clears _isRendering
            // so later renders are not blocked.
            StartupDiagnostics.Write("TimepageHtmlView.RenderAsync", ex);
            throw;
        }
        finally
        {
            _isRendering = false;
            // A render requested meanwhile runs again straight away (not awaited); after a
            // cancellation it goes through ScheduleRenderRetry's 120 ms delay instead.
            if (_renderPending)
            {
                if (retryWithDelay)
                {
                    ScheduleRenderRetry();
                }
                else
                {
                    _renderPending = false;
                    _ = RenderAsync();
                }
            }
        }
    }

    private async Task<object> BuildStateAsync()
    {
        if (_viewModel is null)
        {
            return new { };
        }

        var theme = GetCurrentTheme();
        var monthStart = new DateTime(_displayMonth.Year, _displayMonth.Month, 1);
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        // The fetched range is the displayed month padded by seven days on each side, e.g. March
        // 2024 gives 2024-02-23 to 2024-04-07.
        var visibleGridStart = monthStart.AddDays(-7);
        var visibleGridEnd = monthEnd.AddDays(7);
        await _viewModel.EnsureTimepageRangeAsync(visibleGridStart, visibleGridEnd);
        var agendaGroups = _viewModel.TimepageTodos
            .GroupBy(todo => todo.RemindTime.Date)
            .ToDictionary(
                group => group.Key,
                group => group.OrderBy(todo => todo.RemindTime)
                    .ThenByDescending(todo => todo.CreateTime)
                    .ThenBy(todo => todo.Priority)
                    .ToList());
        var today = DateTime.Today;
        // The grid starts on the Monday on or before the 1st, e.g. 2024-03-01 is a Friday (offset
        // 4), so the grid starts on 2024-02-26.
        var gridStart = monthStart.AddDays(-GetMondayOffset(monthStart.DayOfWeek));
        var currentMonthDays = Enumerable.Range(0, DateTime.DaysInMonth(monthStart.Year, monthStart.Month))
            .Select(offset => monthStart.AddDays(offset).Date)
            .ToList();
        // The week strip is the Monday-to-Sunday week containing the selected date, which can
        // belong to a different month than the grid when the selection sits near a month edge.
        var weekStart = _selectedDate.AddDays(-GetMondayOffset(_selectedDate.DayOfWeek)).Date;
        var weekEnd = weekStart.AddDays(6);
        var currentWeekDays = Enumerable.Range(0, 7)
            .Select(offset => weekStart.AddDays(offset).Date)
            .ToList();

        var scopeLabel = _localizer.IsEnglish
            ? $"Scope: {_viewModel.CurrentCollectionScopeDisplayName}"
            : $"范围：{_viewModel.CurrentCollectionScopeDisplayName}";
        // Tells the user whether the view model is on the calendar-range API or the paged
        // fallback, combined with the collection scope into one summary line shared by both views.
        var apiModeLabel = _viewModel.IsUsingTimepageCalendarRangeApi
            ? (_localizer.IsEnglish ? "Data source: calendar-range API" : "数据源：calendar-range 日历接口")
            : (_localizer.IsEnglish ? "Data source: legacy paged fallback" : "数据源：旧分页接口回退");
        var scopeSummary = $"{scopeLabel} · {apiModeLabel}";

        // Forty-two cells are six rows of seven, enough for any month whatever weekday it starts
        // on.
        var days = Enumerable.Range(0, 42)
            .Select(index => gridStart.AddDays(index).Date)
            .Select(date =>
            {
                var summary = _viewModel.GetTimepageSummaryForDay(date);
                var taskCount = summary?.TotalCount ?? 0;
                var hasOverdue = summary?.HasOverdue ?? false;
                // Cells from neighbouring months keep isCurrentMonth false and get the outside and
                // muted colours unless they have tasks.
                var isCurrentMonth = date.Month == _displayMonth.Month && date.Year == _displayMonth.Year;
                var isSelected = date.Date == _selectedDate.Date;
                var isToday = date.Date == today;

                return new
                {
                    date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    day = date.Day,
                    taskCount = taskCount > 0 ? taskCount.ToString(CultureInfo.CurrentUICulture) : string.Empty,
                    isToday,
                    isCurrentMonth,
                    surfaceColor = GetSurfaceColor(taskCount, hasOverdue, isCurrentMonth, theme),
                    borderColor = isSelected ? theme.Accent : isToday ? theme.AccentSoft : "transparent",
                    textColor = GetDayTextColor(isCurrentMonth, hasOverdue, theme),
                    subTextColor = hasOverdue ? "#FFFFFF" : isCurrentMonth ? theme.Muted : theme.Border
                };
            })
            .ToList();

        // Overdue days are counted over the days of the displayed month only, not the padding
        // cells from neighbouring months.
        var overdueDays = currentMonthDays.Count(date => _viewModel.GetTimepageSummaryForDay(date)?.HasOverdue ?? false);
        var weekOverdueDays = currentWeekDays.Count(date => _viewModel.GetTimepageSummaryForDay(date)?.HasOverdue ?? false);
        var weekDays = currentWeekDays
            .Select((date, index) =>
            {
                var summary = _viewModel.GetTimepageSummaryForDay(date);
                var taskCount = summary?.TotalCount ?? 0;
                var hasOverdue = summary?.HasOverdue ?? false;
                var isSelected = date.Date == _selectedDate.Date;
                var isToday = date.Date == today;
                return new
                {
                    date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    weekday = BuildWeekdayLabel(date),
                    day = date.Day,
                    monthTag = index == 0 || date.Day == 1
                        ? date.ToString(_localizer.IsEnglish ? "MMM" : "M月", CultureInfo.CurrentUICulture)
                        : string.Empty,
                    taskCount = taskCount > 0 ? taskCount.ToString(CultureInfo.CurrentUICulture) : string.Empty,
                    summary = hasOverdue
                        ? (_localizer.IsEnglish ? "Overdue" : "过期")
                        : taskCount > 0
                            ? (_localizer.IsEnglish ? "Tasks" : "任务")
                            : (_localizer.IsEnglish ? "Clear" : "空闲"),
                    isToday,
                    isSelected,
                    hasOverdue,
                    surfaceColor = GetSurfaceColor(taskCount, hasOverdue, true, theme),
                    borderColor = isSelected ? theme.Accent : isToday ? theme.AccentSoft : theme.Border,
                    textColor = GetDayTextColor(true, hasOverdue, theme),
                    badgeColor = hasOverdue ? "rgba(0,0,0,0.18)" : taskCount > 0 ? "rgba(255,255,255,0.28)" : "rgba(255,255,255,0.14)",
                    subTextColor = hasOverdue ? "#FFFFFF" : theme.Muted
                };
            })
            .ToList();
        var weekTotal = currentWeekDays.Sum(date => _viewModel.GetTimepageSummaryForDay(date)?.TotalCount ?? 0);

        var selectedTodos = agendaGroups.TryGetValue(_selectedDate.Date, out var selected) ? selected : [];
        // Pending tasks are split into localized time-of-day buckets in remind-time order; the
        // group title is the localized bucket name, and completed tasks are appended as one
        // trailing group, newest first.
        var pendingGroups = selectedTodos
            .Where(todo => todo.IsPending)
            .OrderBy(todo => todo.RemindTime)
            .GroupBy(GetTimeBucket)
            .Select(group => new
            {
                title = group.Key,
                subtitle = _localizer.IsEnglish ? $"{group.Count()} items" : $"{group.Count()} 项",
                tasks = group.Select(ToTaskDto).ToList()
            })
            .ToList<object>();
        var completedTasks = selectedTodos
            .Where(todo => todo.IsCompleted)
            .OrderByDescending(todo => todo.RemindTime)
            .ToList();

        if (completedTasks.Count > 0)
        {
            pendingGroups.Add(new
            {
                title = _localizer.Get("Todo_StatusCompleted"),
                subtitle = _localizer.IsEnglish ? $"{completedTasks.Count} items" : $"{completedTasks.Count} 项",
                tasks = completedTasks.Select(ToTaskDto).ToList()
            });
        }

        var monthNames = BuildMonthNames();
        // Only the fields the theme picker needs are sent per option; the custom colour is passed
        // so the catalog can build the custom option's preview.
        var themes = TimepageThemeCatalog.GetOptions(_customThemeColor)
            .Select(item => new
            {
                key = item.Key,
                name = item.GetName(_localizer.IsEnglish),
                accent = item.Accent,
                previewStart = item.PreviewStart,
                previewEnd = item.PreviewEnd
            })
            .ToList();

        var labels = new
        {
            today = _localizer.IsEnglish ? "Today" : "今天",
            weekView = _localizer.IsEnglish ? "Week view" : "周视图",
            monthView = _localizer.IsEnglish ? "Month view" : "月视图",
            grouped = _localizer.IsEnglish ? "Grouped" : "分组",
            agenda = _localizer.IsEnglish ? "Agenda" : "日程",
            aiButton = "AI",
            aiButtonTitle = _localizer.IsEnglish ? "AI quick input" : "AI 快捷输入",
            themeButton = _localizer.IsEnglish ? "Backdrop" : "背景",
            themeSheetTitle = _localizer.IsEnglish ? "Choose backdrop" : "选择背景",
            themeSheetHint = _localizer.IsEnglish
                ? "Switch between full-spectrum presets, or pick any custom color to generate a matching Timepage background."
                : "可在全色谱预设之间切换，也可选择自定义颜色生成对应的 Timepage 背景。",
            customColor = _localizer.IsEnglish ? "Custom color" : "自定义颜色",
            customColorHint = _localizer.IsEnglish
                ? "Pick any hue. Timepage will build a matching background, cards, and chrome."
                : "选择任意颜色，Timepage 会自动生成配套背景、卡片和顶部样式。",
            customColorApply = _localizer.IsEnglish ? "Use custom" : "应用自定义",
            monthJump = _localizer.IsEnglish ? "Jump to month" : "跳转到月份",
            monthJumpHint = _localizer.IsEnglish
                ? "Inspired by ElegantCalendar: choose a year first, then jump straight to a month."
                : "借鉴 ElegantCalendar 的导航方式，先选年，再直接跳到月份。",
            close = _localizer.IsEnglish ? "Close" : "关闭",
            completedGroup = _localizer.Get("Todo_StatusCompleted"),
            monthNames
        };

        var themeState = new
        {
            key = theme.Key,
            name = theme.GetName(_localizer.IsEnglish),
            cssVariables = theme.ToMainCssVariables(),
            options = themes,
            customColor = _customThemeColor
        };

        // Carries the API base URL and authorization value so the page can call the API itself
        // when CanUseDirectRequests allows it.
        var clientContext = await BuildClientContextAsync();

        return new
        {
            labels,
            theme = themeState,
            client = clientContext,
            state = new
            {
                culture = CultureInfo.CurrentUICulture.Name,
                isEnglish = _localizer.IsEnglish,
                selectedDate = _selectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                displayMonth = _displayMonth.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                rangeStart = visibleGridStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                rangeEnd = visibleGridEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                palette = new
                {
                    border = theme.Border,
                    text = theme.Text,
                    muted = theme.Muted,
                    accent = theme.Accent,
                    accentSoft = theme.AccentSoft,
                    emptySurface = theme.EmptySurface,
                    outsideSurface = theme.OutsideSurface,
                    successSurface = theme.SuccessSurface,
                    warningSurface = theme.WarningSurface,
                    busySurface = theme.BusySurface,
                    danger = theme.Danger
                },
                allTodos = _viewModel.TimepageTodos.Select(todo => new
                {
                    id = todo.Id,
                    title = todo.Title,
                    description = todo.Description ?? string.Empty,
                    remindTime = todo.RemindTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                    createTime = todo.CreateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                    remindTimeText = todo.RemindTime.ToString("HH:mm", CultureInfo.CurrentUICulture),
                    priorityText = todo.PriorityText,
                    priorityValue = todo.PriorityValue,
                    priorityColor = ToHex(todo.PriorityColor),
                    groupName = todo.GroupName ?? string.Empty,
                    userName = todo.UserName ?? string.Empty,
                    isPending = todo.IsPending,
                    isCompleted = todo.IsCompleted,
                    timeBucket = GetTimeBucket(todo)
                }).ToList()
            },
            monthView = new
            {
                monthTitle = _displayMonth.ToString(_localizer.IsEnglish ? "MMMM yyyy" : "yyyy年M月", CultureInfo.CurrentUICulture),
                monthHint = _localizer.IsEnglish
                    ? "Tap the month title for year and month selection, then open Month Overview from the toolbar for the long-range vertical view."
                    : "点击月份标题可选择年月，如需纵向跨月总览，可从工具栏打开「月度总览」。",
                scopeSummary,
                weekdays = _localizer.IsEnglish
                    ? new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" }
                    : new[] { "一", "二", "三", "四", "五", "六", "日" },
                selectedYear = _displayMonth.Year,
                selectedMonth = _displayMonth.Month,
                days,
                overdueSummary = overdueDays > 0
                    ? (_localizer.IsEnglish ? $"{overdueDays} overdue days" : $"{overdueDays} 天有过期")
                    : (_localizer.IsEnglish ? "No overdue days" : "暂无过期日")
            },
            weekView = new
            {
                weekTitle = BuildWeekTitle(weekStart, weekEnd),
                weekHint = _localizer.IsEnglish
                    ? "Compact week view keeps the task list in focus while still letting you jump by date."
                    : "紧凑周视图会为下方待办列表留出更多空间。",
                scopeSummary,
                overdueSummary = weekOverdueDays > 0
                    ? (_localizer.IsEnglish ? $"{weekOverdueDays} overdue days this week" : $"{weekOverdueDays} 天有过期")
                    : (_localizer.IsEnglish ? $"{weekTotal} tasks this week" : $"本周 {weekTotal} 项"),
                days = weekDays
            },
            agenda = new
            {
                selectedDate = _selectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                selectedLabel = _selectedDate.ToString(_localizer.IsEnglish ? "dddd, MMM d" : "M月d日 dddd", CultureInfo.CurrentUICulture),
                summary = _localizer.IsEnglish ? $"{selectedTodos.Count} tasks" : $"{selectedTodos.Count} 项待办",
                groupedHint = _localizer.IsEnglish
                    ? "Grouped mode keeps the stack compact by time period."
                    : "分组模式按时间段保持紧凑。",
                agendaHint = _localizer.IsEnglish
                    ? "Agenda mode expands the selected day into a full vertical hour rail."
                    : "日程模式把当天展开为完整的纵向小时轴。",
                groupedDetail = _localizer.IsEnglish
                    ? "Grouped mode is better for scanning and batch actions."
                    : "分组模式更适合扫视和批量操作。",
                agendaDetail = _localizer.IsEnglish
                    ? "Agenda mode focuses on timing, especially useful for today and dense schedules."
                    : "日程模式更强调时间节奏，尤其适合今天或密集日程。",
                isEmpty = selectedTodos.Count == 0,
                currentHour = _selectedDate.Date == today ? DateTime.Now.Hour : -1,
                groups = pendingGroups,
                hours = BuildAgendaHours(selectedTodos)
            }
        };
    }

    private List<object> BuildAgendaHours(IReadOnlyList<Todo> selectedTodos)
    {
        var byHour = selectedTodos
            .OrderBy(todo => todo.RemindTime)
            .GroupBy(todo => todo.RemindTime.Hour)
            .ToDictionary(group => group.Key, group => group.ToList());

        var isToday = _selectedDate.Date == DateTime.Today;
        var now = DateTime.Now;
        var hours = new List<object>(24);

        for (var hour = 0; hour < 24; hour++)
        {
            byHour.TryGetValue(hour, out var todos);
            // Hours without tasks get an empty list, so every lane still has a task array and the
            // 36-unit empty height.
            todos ??= [];

            var isCurrentHour = isToday && now.Hour == hour;
            hours.Add(new
            {
                label = $"{hour:00}:00",
                isCurrentHour,
                timeText = isCurrentHour
                    ? (_localizer.IsEnglish ? $"Now {now:HH:mm}" : $"当前 {now:HH:mm}")
                    : string.Empty,
                countText = todos.Count > 1
                    ? (_localizer.IsEnglish ? $"{todos.Count} tasks" : $"{todos.Count} 项任务")
                    : string.Empty,
                headline = isCurrentHour
                    ? (_localizer.IsEnglish ? "Current hour" : "当前小时")
                    : (_localizer.IsEnglish ? "No tasks" : "暂无任务"),
                laneHeight = Math.Max(24, EstimateAgendaRowHeight(todos.Count, isCurrentHour)),
                tasks = todos.Select(ToTaskDto).ToList()
            });
        }

        return hours;
    }

    private object ToTaskDto(Todo todo)
    {
        var overdueColor = "#C0392B";
        var priorityColor = todo.IsPending && todo.RemindTime < DateTime.Now
            ? overdueColor
            : ToHex(todo.PriorityColor);

        return new
        {
            id = todo.Id,
            title = todo.Title,
            description = todo.Description ?? string.Empty,
            timeText = todo.RemindTime.ToString("HH:mm", CultureInfo.CurrentUICulture),
            priority = todo.PriorityText,
            priorityColor,
            isPending = todo.IsPending,
            isCompleted = todo.IsCompleted,
            isOverdue = todo.IsPending && todo.RemindTime < DateTime.Now,
            groupName = todo.GroupName ?? string.Empty,
            userName = todo.UserName ?? string.Empty,
            actionLabel = _localizer.IsEnglish ? "Done" : "完成",
            editLabel = _localizer.IsEnglish ? "Edit" : "编辑",
            deleteLabel = _localizer.IsEnglish ? "Delete" : "删除"
        };
    }

    /// <summary>
    /// The page sends commands by navigating to a bridge URL. Navigation is cancelled before any
    /// await so the WebView never leaves the page; the action then changes date state or calls the
    /// view model, optionally reloads the visible range and queues a render. Exceptions are logged
    /// and swallowed, since nothing awaits this async void handler.
    /// </summary>
    private async void OnTimepageWebViewNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.Url) || !e.Url.StartsWith(BridgeOrigin, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        e.Cancel = true;

        try
        {
            var uri = new Uri(e.Url);
            var query = HttpUtility.ParseQueryString(uri.Query);
            var action = query["action"] ?? string.Empty;
            // With optimistic=1 the page has already updated its own display, so date actions
            // still load the visible range but queue no render.
            var optimistic = string.Equals(query["optimistic"], "1", StringComparison.Ordinal);
            var shouldEnsureVisibleRange = false;
            var forceVisibleRangeRefresh = false;
            var shouldRenderAfterAction = false;

            switch (action)
            {
                case "prevPeriod":
                    // view=week moves the selection by seven days; any other value moves the
                    // displayed month.
                    if (IsWeekView(query["view"]))
                    {
                        NavigateWeek(-1);
                    }
                    else
                    {
                        NavigateMonth(-1);
                    }
                    shouldEnsureVisibleRange = true;
                    shouldRenderAfterAction = !optimistic;
                    break;
                case "nextPeriod":
                    if (IsWeekView(query["view"]))
                    {
                        NavigateWeek(1);
                    }
                    else
                    {
                        NavigateMonth(1);
                    }
                    shouldEnsureVisibleRange = true;
                    shouldRenderAfterAction = !optimistic;
                    break;
                case "prevMonth":
                    NavigateMonth(-1);
                    shouldEnsureVisibleRange = true;
                    shouldRenderAfterAction = !optimistic;
                    break;
                case "nextMonth":
                    NavigateMonth(1);
                    shouldEnsureVisibleRange = true;
                    shouldRenderAfterAction = !optimistic;
                    break;
                case "today":
                    _displayMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                    _selectedDate = DateTime.Today;
                    shouldEnsureVisibleRange = true;
                    shouldRenderAfterAction = !optimistic;
                    break;
                case "selectDate":
                    // An unparsable date is ignored and nothing is loaded or rendered.
                    if (DateTime.TryParse(query["date"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var selectedDate))
                    {
                        _selectedDate = selectedDate.Date;
                        _displayMonth = new DateTime(_selectedDate.Year, _selectedDate.Month, 1);
                        shouldEnsureVisibleRange = true;
                        shouldRenderAfterAction = !optimistic;
                    }
                    break;
                case "jumpMonth":
                    if (int.TryParse(query["year"], out var targetYear) &&
                        int.TryParse(query["month"], out var targetMonth) &&
                        targetMonth is >= 1 and <= 12)
                    {
                        // The year is clamped to 1970..2100 and the day to the target month's
                        // length, e.g. a selected 31st jumping to February 2023 becomes
                        // 2023-02-28.
                        var safeYear = Math.Max(1970, Math.Min(2100, targetYear));
                        _displayMonth = new DateTime(safeYear, targetMonth, 1);
                        var safeDay = Math.Min(_selectedDate.Day, DateTime.DaysInMonth(safeYear, targetMonth));
                        _selectedDate = new DateTime(safeYear, targetMonth, safeDay);
                        shouldEnsureVisibleRange = true;
                        shouldRenderAfterAction = !optimistic;
                    }
                    break;
                // The theme is saved only when the key or custom colour actually differs; no
                // render is queued from this case.
                case "setTheme":
                {
                    var nextThemeKey = NormalizeThemeKey(query["key"]);
                    // The colour from the query is only read for the custom theme; other keys keep
                    // the current custom colour so switching back restores it.
                    var nextCustomColor = string.Equals(nextThemeKey, "custom", StringComparison.OrdinalIgnoreCase)
                        ? TimepageThemeCatalog.NormalizeColor(query["color"])
                        : _customThemeColor;

                    if (!string.Equals(_themeKey, nextThemeKey, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(_customThemeColor, nextCustomColor, StringComparison.OrdinalIgnoreCase))
                    {
                        _themeKey = nextThemeKey;
                        _customThemeColor = nextCustomColor;
                        TimepageThemeCatalog.SaveThemeSelection(_themeKey, _customThemeColor);
                    }
                    break;
                }
                case "prevDay":
                    _selectedDate = _selectedDate.AddDays(-1).Date;
                    _displayMonth = new DateTime(_selectedDate.Year, _selectedDate.Month, 1);
                    shouldEnsureVisibleRange = true;
                    shouldRenderAfterAction = !optimistic;
                    break;
                case "nextDay":
                    _selectedDate = _selectedDate.AddDays(1).Date;
                    _displayMonth = new DateTime(_selectedDate.Year, _selectedDate.Month, 1);
                    shouldEnsureVisibleRange = true;
                    shouldRenderAfterAction = !optimistic;
                    break;
                // The date comes from the query or falls back to the selection; today gets a
                // reminder 30 minutes from now, any other day 09:00.
                case "add":
                    if (_viewModel is not null)
                    {
                        var targetDate = DateTime.TryParse(query["date"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var addDate) ? addDate : _selectedDate;
                        var reminderTime = targetDate.Date == DateTime.Today
                            ? DateTime.Now.AddMinutes(30)
                            : targetDate.Date.AddHours(9);

                        if (_viewModel.AddTodoForDateCommand.CanExecute(reminderTime))
                        {
                            await _viewModel.ExecuteAddTodoForDateAsync(reminderTime);
                        }
                    }
                    break;
                case "aiQuickInput":
                    // Opens AI quick input with fixed arguments; nothing is rendered afterwards
                    // from here.
                    await AiTodoQuickAddService.RunAsync(null, true, string.Empty, null);
                    break;
                case "refresh":
                    // A valid date moves the selection and the displayed month before the refresh.
                    if (DateTime.TryParse(query["date"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var refreshDate))
                    {
                        _selectedDate = refreshDate.Date;
                        _displayMonth = new DateTime(_selectedDate.Year, _selectedDate.Month, 1);
                    }

                    // With a view model its layout refresh does the work and no render is queued
                    // here; without one the visible range is force-reloaded and a render queued.
                    if (_viewModel is not null)
                    {
                        await _viewModel.RefreshCurrentLayoutAsync(false);
                        shouldRenderAfterAction = false;
                    }
                    else
                    {
                        shouldEnsureVisibleRange = true;
                        forceVisibleRangeRefresh = true;
                        shouldRenderAfterAction = true;
                    }
                    break;
                case "complete":
                    // The id must parse and the view model's command must allow it before the
                    // completion runs.
                    if (_viewModel is not null && int.TryParse(query["id"], out var completeId) && _viewModel.CompleteTodoCommand.CanExecute(completeId))
                    {
                        await _viewModel.ExecuteCompleteTodoAsync(completeId);
                    }
                    break;
                case "edit":
                    if (_viewModel is not null && TryGetTodo(query["id"], out var editTodo) && _viewModel.EditTodoCommand.CanExecute(editTodo))
                    {
                        await _viewModel.ExecuteEditTodoAsync(editTodo!);
                    }
                    break;
                case "delete":
                    if (_viewModel is not null && int.TryParse(query["id"], out var deleteId))
                    {
                        TryGetTodo(query["id"], out var deleteTodo);
                        deleteTodo ??= new Todo { Id = deleteId, Title = query["title"] ?? string.Empty };

                        var alertPage = Application.Current?.MainPage;
                        // Without a main page no dialog can be shown, so confirmed stays false and
                        // nothing is deleted.
                        var confirmed = alertPage is not null && await alertPage.DisplayAlert(
                            _localizer.Get("Common_Confirm"),
                            _localizer.Format("Todo_DeleteConfirmFormat", deleteTodo.Title),
                            _localizer.Get("Common_Delete"),
                            _localizer.Get("Common_Cancel"));

                        if (confirmed && _viewModel.DeleteTodoCommand.CanExecute(deleteTodo))
                        {
                            await _viewModel.DeleteTodoWithoutConfirmationAsync(deleteTodo);
                        }
                    }
                    break;
            }

            // Loading runs after the date state changed, so the next render finds data for the new
            // range.
            if (shouldEnsureVisibleRange)
            {
                await EnsureVisibleRangeAsync(forceVisibleRangeRefresh);
            }

            if (shouldRenderAfterAction)
            {
                QueueRenderAfterBridgeAction();
            }
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write("TimepageHtmlView.OnTimepageWebViewNavigating", ex);
        }
    }

    /// <summary>
    /// Bridge URLs are ignored because their navigation was cancelled, and a failed about:blank
    /// navigation is ignored so clearing the source during a reload does not mark the page as
    /// failed. Otherwise readiness follows the result: failures are logged, success requests a
    /// render.
    /// </summary>
    private void OnTimepageWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        if (IsBridgeUrl(e.Url))
        {
            return;
        }

        if (e.Result != WebNavigationResult.Success &&
            string.Equals(e.Url, "about:blank", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _isWebViewReady = e.Result == WebNavigationResult.Success;

        if (!_isWebViewReady)
        {
            const string source = nameof(TimepageHtmlView) + "." + nameof(OnTimepageWebViewNavigated);
            StartupDiagnostics.Write(source, $"WebView navigation failed. Result={e.Result}, Url={e.Url ?? "<null>"}");
            return;
        }

        RequestRender();
    }

    /// <summary>
    /// Renders for view model data changes when visible; while hidden the change is only
    /// remembered.
    /// </summary>
    private void OnTimepageDataChanged(object? sender, EventArgs e)
    {
        if (!_isHostActive)
        {
            _renderPending = true;
            return;
        }

        RequestRender();
    }

    /// <summary>
    /// On WinUI a view that was unloaded while the host stays active reloads its document here;
    /// otherwise a render runs if the host is visible or one was missed.
    /// </summary>
    private void OnLoaded(object? sender, EventArgs e)
    {
        _isLoaded = true;
        if (DeviceInfo.Platform == DevicePlatform.WinUI && _isHostActive && _isInitialized && _requiresDocumentReload)
        {
            _ = ReloadDocumentAsync();
            return;
        }

        if (_isHostActive || _renderPending)
        {
            RenderAsync();
        }
    }

    /// <summary>
    /// Unloading invalidates page readiness and cancels and drops any waiting retry; on WinUI the
    /// document is also flagged for a full reload.
    /// </summary>
    private void OnUnloaded(object? sender, EventArgs e)
    {
        _isLoaded = false;
        _isWebViewReady = false;
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            _requiresDocumentReload = true;
        }
        _renderPending = true;
        _renderRetryCts?.Cancel();
        _renderRetryCts?.Dispose();
        _renderRetryCts = null;
    }

    /// <summary>
    /// Labels and formats depend on the language, so a language change needs a full render.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        _renderPending = true;
        if (_isHostActive)
        {
            RenderAsync();
        }
    }

    /// <summary>
    /// Re-reads the saved theme key and colour rather than trusting local fields, then raises
    /// ThemeChanged and, when visible, applies the theme and renders on the main thread.
    /// </summary>
    private void OnThemeSelectionChanged(object? sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _themeKey = NormalizeThemeKey(Preferences.Get("timepage_html_theme", "classic-white"));
            _customThemeColor = TimepageThemeCatalog.GetSavedCustomColor();
            ThemeChanged?.Invoke(this, EventArgs.Empty);
            _renderPending = true;
            if (_isHostActive)
            {
                _ = ApplyThemeAsync();
                _ = RenderAsync();
            }
        });
    }

    private bool TryGetTodo(string? idText, out Todo? todo)
    {
        todo = null;

        if (_viewModel is null || !int.TryParse(idText, out var todoId))
        {
            return false;
        }

        todo = _viewModel.TimepageTodos.FirstOrDefault(item => item.Id == todoId)
               ?? _viewModel.Todos.FirstOrDefault(item => item.Id == todoId);

        return todo is not null;
    }

    /// <summary>
    /// Hours 0-4 are dawn, 5-11 morning, 12 noon, 13-17 afternoon and 18-23 evening, e.g. 12:30
    /// gives the noon label.
    /// </summary>
    private string GetTimeBucket(Todo todo)
    {
        var hour = todo.RemindTime.Hour;

        if (hour < 5)
        {
            return _localizer.Get("Period_Dawn");
        }

        if (hour < 12)
        {
            return _localizer.Get("Period_Morning");
        }

        if (hour < 13)
        {
            return _localizer.Get("Period_Noon");
        }

        if (hour < 18)
        {
            return _localizer.Get("Period_Afternoon");
        }

        return _localizer.Get("Period_Evening");
    }

    /// <summary>
    /// The catalog resolves the key together with the custom colour, so the custom theme is built
    /// from the saved colour.
    /// </summary>
    private TimepageThemeDefinition GetCurrentTheme() => TimepageThemeCatalog.Resolve(_themeKey, _customThemeColor);

    /// <summary>
    /// Requests the same padded month range that BuildStateAsync uses, optionally forcing the view
    /// model to refresh it.
    /// </summary>
    private Task EnsureVisibleRangeAsync(bool forceRefresh = false)
    {
        if (_viewModel is null)
        {
            return Task.CompletedTask;
        }

        var monthStart = new DateTime(_displayMonth.Year, _displayMonth.Month, 1);
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);

        return _viewModel.EnsureTimepageRangeAsync(
            monthStart.AddDays(-7),
            monthEnd.AddDays(7),
            forceRefresh);
    }

    /// <summary>
    /// Reads the API base URL from configuration (trimmed, trailing slashes removed in the result)
    /// and the authorization value from the token provider, and adds the view model's filters with
    /// defaults of the All scope, group 0 and "__all__".
    /// </summary>
    private async Task<object> BuildClientContextAsync()
    {
        var configuration = TodoReminderApp.Helpers.ServiceHelper.GetService<IConfiguration>();
        var tokenProvider = TodoReminderApp.Helpers.ServiceHelper.GetService<ITokenProvider>();
        var apiBaseUrl = (configuration["BaseUrlApi"] ?? string.Empty).Trim();
        var token = await tokenProvider.GetAuthorizationHeaderValueAsync() ?? string.Empty;
        return new
        {
            apiBaseUrl = apiBaseUrl.TrimEnd('/'),
            token,
            canUseDirectRequests = CanUseDirectRequests(apiBaseUrl, token),
            preferJsonPostBridge = DeviceInfo.Platform != DevicePlatform.WinUI,
            scopeType = _viewModel?.CurrentCollectionScope.ToString() ?? TodoCollectionScope.All.ToString(),
            groupId = _viewModel?.SelectedGroup?.Id ?? 0,
            selectedStatus = _viewModel?.SelectedStatusOption?.Code ?? "__all__",
            selectedPriority = _viewModel?.SelectedPriorityOption?.Code ?? "__all__"
        };
    }

    /// <summary>
    /// Polls the page until window.renderTimepage exists, up to timeoutMs; the defaults allow about
    /// 30 probes of 100 ms. A Navigated event setting the flag during a wait also ends it with
    /// true.
    /// </summary>
    private async Task<bool> WaitForTimepageReadyAsync(int timeoutMs = 3000, int pollIntervalMs = 100)
    {
        if (_isWebViewReady)
        {
            return true;
        }

        var remaining = timeoutMs;
        while (remaining > 0)
        {
            if (await ProbeTimepageReadyAsync())
            {
                _isWebViewReady = true;
                return true;
            }

            await Task.Delay(pollIntervalMs);
            if (_isWebViewReady)
            {
                return true;
            }

            remaining -= pollIntervalMs;
        }

        return _isWebViewReady;
    }

    /// <summary>
    /// Returns false without touching the WebView when the view is hidden, unloaded, handler-less
    /// or has no source; any script failure also counts as not ready.
    /// </summary>
    private async Task<bool> ProbeTimepageReadyAsync()
    {
        if (!_isHostActive || !_isLoaded || Handler is null || TimepageWebView.Handler is null || TimepageWebView.Source is null)
        {
            return false;
        }

        try
        {
            var result = await MainThread.InvokeOnMainThreadAsync(() =>
                TimepageWebView.EvaluateJavaScriptAsync("typeof window.renderTimepage === 'function'"));
            var decoded = DecodeJavaScriptString(result);
            return string.Equals(decoded, "true", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Script results may come back as a quoted JSON string; a quoted value is decoded as JSON,
    /// anything else (or a failed decode) is returned trimmed, and null or blank input is returned
    /// unchanged.
    /// </summary>
    private static string? DecodeJavaScriptString(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return rawValue;
        }

        var trimmed = rawValue.Trim();
        if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"')
        {
            try
            {
                return JsonSerializer.Deserialize<string>(trimmed);
            }
            catch
            {
            }
        }

        return trimmed;
    }

    /// <summary>
    /// Besides the immediate render, a delayed retry runs RenderAsync again 120 ms later, so the
    /// result still reaches the page if the first attempt returns early.
    /// </summary>
    private void QueueRenderAfterBridgeAction()
    {
        _renderPending = true;
        if (!_isHostActive)
        {
            return;
        }

        MainThread.BeginInvokeOnMainThread(() => RenderAsync());
        ScheduleRenderRetry();
    }

    /// <summary>
    /// Always marks the render pending; it is started on the main thread only while the host is
    /// visible.
    /// </summary>
    private void RequestRender()
    {
        _renderPending = true;
        if (!_isHostActive)
        {
            return;
        }

        MainThread.BeginInvokeOnMainThread(() => RenderAsync());
    }

    /// <summary>
    /// When the view gets a new handler while visible, WinUI reloads a document flagged by an
    /// unload, and otherwise a pending render is started.
    /// </summary>
    private void OnHandlerChanged(object? sender, EventArgs e)
    {
        if (!_isHostActive || Handler is null)
        {
            return;
        }

        if (DeviceInfo.Platform == DevicePlatform.WinUI && _isInitialized && _requiresDocumentReload)
        {
            MainThread.BeginInvokeOnMainThread(() => _ = ReloadDocumentAsync());
            return;
        }

        if (_renderPending)
        {
            MainThread.BeginInvokeOnMainThread(() => RenderAsync());
        }
    }

    /// <summary>
    /// The inner WebView receiving a handler while shown and loaded is the first moment scripts can
    /// run, so a pending render or an unready page triggers a render.
    /// </summary>
    private void OnTimepageWebViewHandlerChanged(object? sender, EventArgs e)
    {
        if (!_isHostActive || !_isLoaded || TimepageWebView.Handler is null)
        {
            return;
        }

        if (_renderPending || !_isWebViewReady)
        {
            MainThread.BeginInvokeOnMainThread(() => RenderAsync());
        }
    }

    /// <summary>
    /// Cancels and disposes any earlier retry before creating a new token, then waits delayMs on a
    /// pool thread and runs RenderAsync on the main thread; cancellation during the wait ends the
    /// retry quietly.
    /// </summary>
    private void ScheduleRenderRetry(int delayMs = 120)
    {
        _renderRetryCts?.Cancel();
        _renderRetryCts?.Dispose();
        _renderRetryCts = new CancellationTokenSource();
        var token = _renderRetryCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delayMs, token);
                if (token.IsCancellationRequested)
                {
                    return;
                }

                await MainThread.InvokeOnMainThreadAsync(async () => await RenderAsync());
            }
            catch (OperationCanceledException)
            {
            }
        }, token);
    }

    /// <summary>
    /// Moves the displayed month; if the selection falls outside it the selection jumps to the 1st,
    /// e.g. selected January 15 plus one month gives February 1.
    /// </summary>
    private void NavigateMonth(int monthOffset)
    {
        _displayMonth = _displayMonth.AddMonths(monthOffset);

        if (_selectedDate.Month != _displayMonth.Month || _selectedDate.Year != _displayMonth.Year)
        {
            _selectedDate = new DateTime(_displayMonth.Year, _displayMonth.Month, 1);
        }
    }

    /// <summary>
    /// Moves the selection by whole weeks and lets the displayed month follow it.
    /// </summary>
    private void NavigateWeek(int weekOffset)
    {
        _selectedDate = _selectedDate.AddDays(weekOffset * 7).Date;
        _displayMonth = new DateTime(_selectedDate.Year, _selectedDate.Month, 1);
    }

    private static bool IsWeekView(string? view) =>
        string.Equals(view, "week", StringComparison.OrdinalIgnoreCase);

    private static bool IsBridgeUrl(string? url) =>
        !string.IsNullOrWhiteSpace(url) && url.StartsWith(BridgeOrigin, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Direct requests need both a base URL and a token; on iOS a plain http base URL also disables
    /// them.
    /// </summary>
    private static bool CanUseDirectRequests(string apiBaseUrl, string token)
    {
        if (string.IsNullOrWhiteSpace(apiBaseUrl) || string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        // iOS 默认会阻止 https 页面直接请求 http API。
        if (DeviceInfo.Platform == DevicePlatform.iOS &&
            apiBaseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    private static string NormalizeThemeKey(string? themeKey) => TimepageThemeCatalog.NormalizeKey(themeKey);

    /// <summary>
    /// Days since the most recent Monday: Sunday (0) gives -1, wrapped to 6; Wednesday gives 2.
    /// </summary>
    private static int GetMondayOffset(DayOfWeek dayOfWeek)
    {
        var value = (int)dayOfWeek - (int)DayOfWeek.Monday;
        return value >= 0 ? value : value + 7;
    }

    /// <summary>
    /// An empty day outside the month uses the outside colour; otherwise overdue wins over counts,
    /// and 1-2 tasks map to success, 3-5 to warning and 6 or more to busy.
    /// </summary>
    private static string GetSurfaceColor(int taskCount, bool hasOverdue, bool isCurrentMonth, TimepageThemeDefinition theme)
    {
        if (!isCurrentMonth && taskCount == 0)
        {
            return theme.OutsideSurface;
        }

        if (hasOverdue)
        {
            return theme.Danger;
        }

        return taskCount switch
        {
            <= 0 => isCurrentMonth ? theme.EmptySurface : theme.OutsideSurface,
            <= 2 => theme.SuccessSurface,
            <= 5 => theme.WarningSurface,
            _ => theme.BusySurface
        };
    }

    /// <summary>
    /// White text on overdue days matches their danger background; other days use normal or muted
    /// text by month.
    /// </summary>
    private static string GetDayTextColor(bool isCurrentMonth, bool hasOverdue, TimepageThemeDefinition theme)
    {
        if (hasOverdue)
        {
            return "#FFFFFF";
        }

        return isCurrentMonth ? theme.Text : theme.Muted;
    }

    /// <summary>
    /// English titles repeat the start year only when the week spans two years, e.g. "Dec 30, 2024
    /// - Jan 5, 2025"; the Chinese form never shows a year.
    /// </summary>
    private string BuildWeekTitle(DateTime weekStart, DateTime weekEnd)
    {
        if (_localizer.IsEnglish)
        {
            if (weekStart.Year != weekEnd.Year)
            {
                return weekStart.ToString("MMM d, yyyy", CultureInfo.CurrentUICulture) + " - " + weekEnd.ToString("MMM d, yyyy", CultureInfo.CurrentUICulture);
            }

            return weekStart.ToString("MMM d", CultureInfo.CurrentUICulture) + " - " + weekEnd.ToString("MMM d, yyyy", CultureInfo.CurrentUICulture);
        }

        return weekStart.ToString("M月d日", CultureInfo.CurrentUICulture) + " - " + weekEnd.ToString("M月d日", CultureInfo.CurrentUICulture);
    }

    /// <summary>
    /// English weekday abbreviations are upper-cased; other languages keep the culture's form.
    /// </summary>
    private string BuildWeekdayLabel(DateTime date)
    {
        var weekday = date.ToString("ddd", CultureInfo.CurrentUICulture);
        return _localizer.IsEnglish ? weekday.ToUpper(CultureInfo.CurrentUICulture) : weekday;
    }

    /// <summary>
    /// Filters blank entries out of the culture's abbreviated month names and keeps twelve; if
    /// fewer remain, names are formatted from the months of year 2000.
    /// </summary>
    private string[] BuildMonthNames()
    {
        var monthNames = CultureInfo.CurrentUICulture.DateTimeFormat.AbbreviatedMonthNames
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Take(12)
            .ToArray();

        if (monthNames.Length == 12)
        {
            return monthNames;
        }

        return Enumerable.Range(1, 12)
            .Select(month =>
            {
                var date = new DateTime(2000, month, 1);
                return date.ToString(_localizer.IsEnglish ? "MMM" : "M月", CultureInfo.CurrentUICulture);
            })
            .ToArray();
    }

    /// <summary>
    /// Empty hours are 36 tall; otherwise 102 per card plus 12 padding, 18 for the count label when
    /// there are several tasks and 28 in the current hour, e.g. one task in the current hour gives
    /// 28 + 0 + 102 + 12 = 142.
    /// </summary>
    private static double EstimateAgendaRowHeight(int taskCount, bool isCurrentHour)
    {
        if (taskCount <= 0)
        {
            return 36;
        }

        var topPadding = isCurrentHour ? 28 : 0;
        var clusterLabelHeight = taskCount > 1 ? 18 : 0;
        const int perCardHeight = 102;
        return topPadding + clusterLabelHeight + (taskCount * perCardHeight) + 12;
    }

    /// <summary>
    /// Scales each 0-1 channel to 0-255 and rounds, dropping alpha, e.g. 0.5 becomes 128, written
    /// as 80.
    /// </summary>
    private static string ToHex(Microsoft.Maui.Graphics.Color color)
    {
        var red = (int)Math.Round(color.Red * 255);
        var green = (int)Math.Round(color.Green * 255);
        var blue = (int)Math.Round(color.Blue * 255);
        return $"#{red:X2}{green:X2}{blue:X2}";
    }
}
