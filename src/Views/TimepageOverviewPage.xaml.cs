using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using TodoReminderApp.Controls;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

public partial class TimepageOverviewPage : ContentPage
{
    /// <summary>
    /// Prefix of the URLs the embedded page navigates to when it sends an action; a navigation that
    /// starts with it is cancelled and handled in OnOverviewWebViewNavigating instead of being
    /// loaded.
    /// </summary>
    private const string BridgeOrigin = "https://app.timepage.local/overview-bridge";
    private const int OverviewPreviewTodoCount = 8;

    private readonly TodoListViewModel _viewModel;
    private readonly LocalizationService _localizer = LocalizationService.Instance;

    /// <summary>
    /// Set once the document source has been assigned to the WebView; it is never reset afterwards,
    /// so the document is loaded at most once per page instance.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Guards against two renders running at once; a request that arrives during a render sets
    /// _renderPending instead.
    /// </summary>
    private bool _isRendering;
    private bool _isWebViewReady;
    /// <summary>
    /// Records a render that was requested but could not run yet, so the finally block of
    /// RenderAsync or a scheduled retry runs it later.
    /// </summary>
    private bool _renderPending;
    private bool _subscriptionsAttached;
    /// <summary>
    /// Mirrors visibility between OnAppearing and OnDisappearing; async continuations and delayed
    /// retries check it so they stop once the page is hidden.
    /// </summary>
    private bool _isActive;
    /// <summary>
    /// Day the overview centres on; bridge actions and the Today button change it, and
    /// BuildStateAsync clamps it into the loaded data range.
    /// </summary>
    private DateTime _focusDate = DateTime.Today;
    private string _themeKey = "classic-white";
    private string _customThemeColor = TimepageThemeCatalog.GetSavedCustomColor();
    /// <summary>
    /// Started in the constructor so the HTML is built while the page is being set up;
    /// EnsureDocumentInitializedAsync awaits it when the page appears.
    /// </summary>
    private Task<HtmlWebViewSource>? _documentSourceTask;
    /// <summary>
    /// Owns the single pending delayed retry; each new schedule replaces it, and starting a render
    /// or hiding the page cancels it.
    /// </summary>
    private CancellationTokenSource? _renderRetryCts;

    public TimepageOverviewPage(TodoListViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = viewModel;
        // Building starts here rather than on appearing, so the document is usually ready by the
        // time the WebView needs a source.
        _documentSourceTask = TimepageHtmlDocumentBuilder.BuildAsync(
            "timepage_overview_embed.html",
            "timepage_overview_embed.js",
            "__TIMEPAGE_OVERVIEW_SCRIPT__");

        // The stored key is normalized through the theme catalog, so a missing or unknown
        // preference still resolves to a catalog theme.
        _themeKey = NormalizeThemeKey(Preferences.Get("timepage_html_theme", "classic-white"));
        _customThemeColor = TimepageThemeCatalog.GetSavedCustomColor();
        Title = _localizer.IsEnglish ? "Overview" : "月度总览";
        ApplyNativeActionTexts();
        ApplyChromeTheme();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _isActive = true;
        ApplyChromeTheme();
        AttachSubscriptions();
        // Neither call is awaited; a RenderAsync that runs before the source is assigned only
        // marks itself pending and schedules a retry, and the Navigated handler renders again once
        // the document has loaded.
        _ = EnsureDocumentInitializedAsync();
        _ = RenderAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _isActive = false;
        // Cancelling the retry token keeps a queued delayed render from firing while the page is
        // hidden.
        _renderRetryCts?.Cancel();
        DetachSubscriptions();
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true suppresses the default back handling; NavigateBackAsync decides which
        // stack to pop.
        _ = NavigateBackAsync();
        return true;
    }

    private void AttachSubscriptions()
    {
        // Makes attaching idempotent, so repeated OnAppearing calls do not add the handlers twice
        // and render twice per event.
        if (_subscriptionsAttached)
        {
            return;
        }

        _subscriptionsAttached = true;
        _localizer.LanguageChanged += OnLanguageChanged;
        _viewModel.TimepageDataChanged += OnTimepageDataChanged;
        TimepageThemeCatalog.ThemeSelectionChanged += OnThemeSelectionChanged;
    }

    private void DetachSubscriptions()
    {
        if (!_subscriptionsAttached)
        {
            return;
        }
        _subscriptionsAttached = false;
        _localizer.LanguageChanged -= OnLanguageChanged;
        _viewModel.TimepageDataChanged -= OnTimepageDataChanged;
        TimepageThemeCatalog.ThemeSelectionChanged -= OnThemeSelectionChanged;
    }

    private async Task EnsureDocumentInitializedAsync()
    {
        if (_isInitialized)
        {
            return;
        }

        try
        {
            // The ??= only rebuilds when the field is null; otherwise the task started in the
            // constructor is reused and awaited again at no extra cost.
            _documentSourceTask ??= TimepageHtmlDocumentBuilder.BuildAsync(
                "timepage_overview_embed.html",
                "timepage_overview_embed.js",
                "__TIMEPAGE_OVERVIEW_SCRIPT__");

            var source = await _documentSourceTask;
            // If the page was hidden while the build was awaited, the source is not assigned and
            // _isInitialized stays false, so the next OnAppearing tries again.
            if (!_isActive)
            {
                return;
            }

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Checked again on the main thread because two concurrent calls can both pass the
                // first check before either assigns the source.
                if (_isInitialized)
                {
                    return;
                }

                // Readiness is cleared because assigning a source reloads the page, so the render
                // function must be probed again before the next render.
                _isWebViewReady = false;
                OverviewWebView.Source = source;
                _isInitialized = true;
            });
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"{nameof(TimepageOverviewPage)}.{nameof(EnsureDocumentInitializedAsync)}", ex);
            // The failure is written to the diagnostics log first and then rethrown to whoever
            // awaits this task.
            throw;
        }
    }

    /// <summary>
    /// Renders only when the source is assigned, the page's render function is present and no
    /// render is running; any other case sets _renderPending so the request is not lost.
    /// </summary>
    private async Task RenderAsync()
    {
        if (!_isInitialized)
        {
            _renderPending = true;
            ScheduleRenderRetry();
            return;
        }

        if (!_isWebViewReady)
        {
            // Polls the page for up to about three seconds before giving up for this attempt.
            _isWebViewReady = await WaitForOverviewReadyAsync();
        }

        if (!_isWebViewReady)
        {
            _renderPending = true;
            // Not ready after the wait, so a short delayed retry is queued and the request stays
            // pending.
            ScheduleRenderRetry();
            return;
        }

        if (_isRendering)
        {
            // The running render's finally block starts one more render, so a burst of requests
            // collapses into a single extra render that sees the latest state.
            _renderPending = true;
            return;
        }

        _isRendering = true;
        _renderPending = false;
        // Any queued retry is cancelled because this render already covers the request it was
        // waiting to make.
        _renderRetryCts?.Cancel();

        try
        {
            var state = await BuildStateAsync();
            // The anonymous state object is serialized to JSON, which is a valid JavaScript
            // literal, and embedded directly as the argument of the render call.
            var json = JsonSerializer.Serialize(state);
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await OverviewWebView.EvaluateJavaScriptAsync($"window.renderTimepageOverview({json});");
            });
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"{nameof(TimepageOverviewPage)}.{nameof(RenderAsync)}", ex);
            throw;
        }
        finally
        {
            _isRendering = false;
            // A request that arrived during this render is honoured here with one follow-up
            // render.
            if (_renderPending)
            {
                _renderPending = false;
                _ = RenderAsync();
            }
        }
    }

    /// <summary>
    /// With the defaults this makes at most 30 probes (3000 ms / 100 ms), each followed by a 100 ms
    /// pause; the flag is checked again after each pause because another render may have set it in
    /// the meantime.
    /// </summary>
    private async Task<bool> WaitForOverviewReadyAsync(int timeoutMs = 3000, int pollIntervalMs = 100)
    {
        if (_isWebViewReady)
        {
            return true;
        }

        var remaining = timeoutMs;
        while (remaining > 0)
        {
            if (await ProbeOverviewReadyAsync())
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

    private async Task<bool> ProbeOverviewReadyAsync()
    {
        // Without a platform handler or a source there is no page to query, so the probe reports
        // not ready without calling into JavaScript.
        if (!_isActive || Handler == null || OverviewWebView.Source == null)
        {
            return false;
        }

        try
        {
            var rawValue = await MainThread.InvokeOnMainThreadAsync(
                () => OverviewWebView.EvaluateJavaScriptAsync("typeof window.renderTimepageOverview === 'function'"));
            // The script result may arrive as a JSON string literal; DecodeJavaScriptString
            // unwraps that form and otherwise keeps the raw text, so both shapes of "true" are
            // matched.
            return string.Equals(DecodeJavaScriptString(rawValue), "true", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tries to read the value as a JSON string, so a quoted "abc" becomes abc; a bare value such
    /// as true is not a JSON string, so the deserializer throws and the raw text is returned, and a
    /// JSON null also falls back to the raw text.
    /// </summary>
    private static string DecodeJavaScriptString(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return string.Empty;
        }

        try
        {
            return JsonSerializer.Deserialize<string>(rawValue) ?? rawValue;
        }
        catch
        {
            return rawValue;
        }
    }

    private async Task<object> BuildStateAsync()
    {
        var today = DateTime.Today;
        // Requests a window of 180 days on either side of today, regardless of the focus date.
        var rangeStart = today.AddDays(-180);
        var rangeEnd = today.AddDays(180);
        var snapshot = await _viewModel.GetTimepageCalendarRangeSnapshotAsync(rangeStart, rangeEnd, OverviewPreviewTodoCount);
        // Days are sorted by date so the indexes sent to the page, the month markers and the
        // month-header flags all follow calendar order.
        var orderedDays = snapshot.OrderBy(item => item.Date).ToList();

        // A focus date outside the loaded data is clamped to the nearest end; for example, a focus
        // two years back becomes the first loaded day. A focus that lies inside the range but on a
        // day missing from the snapshot is left as is.
        if (orderedDays.Count > 0 && !orderedDays.Any(item => item.Date.Date == _focusDate.Date))
        {
            var minDate = orderedDays[0].Date.Date;
            var maxDate = orderedDays[^1].Date.Date;
            _focusDate = _focusDate < minDate ? minDate : _focusDate > maxDate ? maxDate : _focusDate;
        }

        // Falls back to today's index, then to 0, so the page always receives a valid index,
        // including for an empty snapshot.
        var focusIndex = orderedDays.FindIndex(item => item.Date.Date == _focusDate.Date);
        if (focusIndex < 0)
        {
            focusIndex = orderedDays.FindIndex(item => item.Date.Date == today);
        }
        if (focusIndex < 0)
        {
            focusIndex = 0;
        }

        var theme = GetCurrentTheme();
        var monthNames = BuildMonthNames();
        // The distinct years and the months present in each year feed the month picker, so it
        // offers only months that actually have day entries.
        var availableYears = orderedDays.Select(item => item.Date.Year).Distinct().OrderBy(item => item).ToList();
        var monthHints = orderedDays
            .GroupBy(item => item.Date.Year)
            .Select(group => new
            {
                year = group.Key,
                months = group.Select(item => item.Date.Month).Distinct().OrderBy(item => item).ToList()
            })
            .OrderBy(item => item.year)
            .ToList();

        // Stays -1 when today is not in the snapshot; it is sent unchanged.
        var todayIndex = orderedDays.FindIndex(item => item.Date.Date == today);
        var collectionLine = _localizer.IsEnglish
            ? "Scope: " + _viewModel.CurrentCollectionScopeDisplayName
            : "范围：" + _viewModel.CurrentCollectionScopeDisplayName;
        var sourceLine = _viewModel.IsUsingTimepageCalendarRangeApi
            ? (_localizer.IsEnglish ? "Source: calendar-range API" : "数据源：calendar-range 接口")
            : (_localizer.IsEnglish ? "Source: fallback todo query" : "数据源：分页 todo 回退");

        // Marks the first day of each run of one month; for example, days Jan 30, Jan 31 and Feb 1
        // give markers at indexes 0 and 2. The value uses the invariant culture and a fixed format
        // so it can be parsed back, while the labels follow the UI culture.
        var monthMarkers = orderedDays
            .Select((day, index) => new { day, index })
            .Where(item =>
                item.index == 0 ||
                item.day.Date.Month != orderedDays[item.index - 1].Date.Month ||
                item.day.Date.Year != orderedDays[item.index - 1].Date.Year)
            .Select(item => new
            {
                value = item.day.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                label = item.day.Date.ToString(_localizer.IsEnglish ? "MMM" : "M月", CultureInfo.CurrentUICulture),
                caption = item.day.Date.ToString(_localizer.IsEnglish ? "MMMM yyyy" : "yyyy年M月", CultureInfo.CurrentUICulture),
                dayIndex = item.index
            })
            .ToList();

        // The title is recomputed here so a language change reaches both the native page title and
        // text.title below.
        Title = _localizer.IsEnglish ? "Overview" : "月度总览";
        var text = new
        {
            title = Title,
            subtitle = _localizer.IsEnglish
                ? "A vertical Timepage-style month overview with sidebar tracking, fast scroll, and month jumping."
                : "使用 Timepage 风格的纵向月度总览，支持侧边栏跟踪、快速滚动与月份跳转。",
            focusTitle = _localizer.IsEnglish ? "Today" : "今天",
            focusHint = _localizer.IsEnglish ? "Fast Scroll" : "快速滚动",
            focusHintDetail = _localizer.IsEnglish ? "Drag the rail to jump through days, weeks, and months." : "拖动左侧轨道，可快速跳转到任意天、几周前后或几个月前后。",
            statusLine = collectionLine + " · " + sourceLine,
            done = _localizer.IsEnglish ? "Done" : "完成",
            edit = _localizer.IsEnglish ? "Edit" : "编辑",
            delete = _localizer.IsEnglish ? "Delete" : "删除",
            requestFailed = _localizer.IsEnglish ? "Request failed." : "请求失败。",
            backdropPicker = _localizer.IsEnglish ? "Backdrop" : "背景",
            themePickerTitle = _localizer.IsEnglish ? "Choose backdrop" : "选择背景",
            themePickerSubtitle = _localizer.IsEnglish
                ? "Keep the overview aligned with the main Timepage theme, or generate one from any custom color."
                : "让总览页与主 Timepage 使用同一套主题，也可由自定义颜色生成。",
            customColorLabel = _localizer.IsEnglish ? "Custom color" : "自定义颜色",
            customColorHint = _localizer.IsEnglish ? "Pick any hue. Month Overview will generate a matching background and cards." : "选择任意颜色，月度总览会自动生成对应的背景与卡片。",
            applyCustomColor = _localizer.IsEnglish ? "Use custom" : "应用自定义",
            monthPickerTitle = _localizer.IsEnglish ? "Jump to month" : "跳转到月份",
            monthPickerHint = _localizer.IsEnglish ? "Choose a year first, then jump the focus rail straight to that month." : "先选择年份，再把焦点一步跳转到该月份。",
            backToToday = _localizer.IsEnglish ? "Back To Today" : "回到今天",
            close = _localizer.IsEnglish ? "Close" : "关闭"
        };

        // The options list is built with the saved custom colour, so the custom entry's preview
        // matches what applying it would produce.
        var themePalette = new
        {
            key = theme.Key,
            name = theme.GetName(_localizer.IsEnglish),
            cssVariables = theme.ToOverviewCssVariables(),
            options = TimepageThemeCatalog.GetOptions(_customThemeColor)
                .Select(item => new
                {
                    key = item.Key,
                    name = item.GetName(_localizer.IsEnglish),
                    accent = item.Accent,
                    previewStart = item.PreviewStart,
                    previewEnd = item.PreviewEnd
                })
                .ToList(),
            customColor = _customThemeColor
        };

        // The anonymous property names become the JSON keys passed to
        // window.renderTimepageOverview, so renaming any of them changes the data the page
        // receives.
        return new
        {
            text,
            theme = themePalette,
            dateQuery = new
            {
                years = availableYears,
                focusYear = _focusDate.Year,
                focusMonth = _focusDate.Month,
                monthNames,
                hints = monthHints
            },
            emptyTitle = _localizer.IsEnglish ? "No overview data yet" : "暂无总览数据",
            emptySubtitle = _localizer.IsEnglish
                ? "The month overview is waiting for calendar data. Pull to refresh or return later."
                : "月度总览正在等待日历数据，可下拉刷新或稍后再试。",
            focusDate = _focusDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            focusIndex,
            todayIndex,
            monthMarkers,
            context = await BuildClientContextAsync(),
            days = orderedDays.Select((day, index) => ToDayDto(
                day,
                index,
                index == 0 || day.Date.Month != orderedDays[index - 1].Date.Month || day.Date.Year != orderedDays[index - 1].Date.Year,
                theme)).ToList()
        };
    }

    private object ToDayDto(TodoCalendarRangeDay day, int index, bool showMonthHeader, TimepageThemeDefinition theme)
    {
        var todos = (day.Todos?.Values ?? new List<Todo>())
            .OrderBy(item => item.RemindTime)
            .ThenByDescending(item => item.PriorityValue)
            .ToList();
        var date = day.Date.Date;
        var isToday = date == DateTime.Today;
        // Based on TotalCount rather than the loaded list, since only three tasks are previewed;
        // TotalCount 5 gives "+ 2 more", and 2 gives 0, so hasMore is false and the label is
        // empty.
        var remainingCount = Math.Max(0, day.TotalCount - 3);

        return new
        {
            index,
            dateValue = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            showMonthHeader,
            monthLabel = date.ToString(_localizer.IsEnglish ? "MMMM yyyy" : "yyyy年M月", CultureInfo.CurrentUICulture),
            weekday = FormatWeekday(date),
            dayNumber = date.Day.ToString("00", CultureInfo.CurrentUICulture),
            dateLabel = date.ToString(_localizer.IsEnglish ? "MMMM d, yyyy" : "yyyy年M月d日", CultureInfo.CurrentUICulture),
            relativeDistance = FormatRelativeDistance(date),
            summary = FormatSummary(date, day.TotalCount),
            statLine = FormatStatLine(day.PendingCount, day.CompletedCount),
            moreLabel = remainingCount <= 0
                ? string.Empty
                : (_localizer.IsEnglish ? $"+ {remainingCount} more tasks" : $"还有 {remainingCount} 项"),
            hasMore = remainingCount > 0,
            isToday,
            surfaceColor = ToHex(GetSurfaceColor(day, todos, theme)),
            accentColor = ToHex(GetAccentColor(day, todos, theme)),
            dayMarkerColor = ToHex(day.HasOverdue ? Color.FromArgb(theme.Danger) : GetAccentColor(day, todos, theme)),
            previewSegments = todos.Take(OverviewPreviewTodoCount).Select(todo => new
            {
                weight = Math.Round(GetTimeProgress(todo.RemindTime) * 100, 2),
                color = ToHex(todo.IsPending && todo.RemindTime < DateTime.Now ? Color.FromArgb(theme.Danger) : todo.PriorityColor),
                opacity = todo.IsCompleted ? 0.45 : 0.95
            }).ToList(),
            previewTodos = todos.Take(3).Select(todo => new
            {
                id = todo.Id,
                title = todo.Title,
                timeText = todo.RemindTime.ToString("HH:mm", CultureInfo.CurrentUICulture),
                meta = BuildTaskMeta(todo),
                dotColor = ToHex(todo.IsPending && todo.RemindTime < DateTime.Now ? Color.FromArgb(theme.Danger) : todo.PriorityColor),
                isCompleted = todo.IsCompleted,
                isPending = todo.IsPending,
                doneText = _localizer.IsEnglish ? "Done" : "完成",
                editText = _localizer.IsEnglish ? "Edit" : "编辑",
                deleteText = _localizer.IsEnglish ? "Delete" : "删除"
            }).ToList()
        };
    }

    /// <summary>
    /// Handles the page's outgoing actions; other URLs are left to navigate normally.
    /// </summary>
    private async void OnOverviewWebViewNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.Url) || !e.Url.StartsWith(BridgeOrigin, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Cancelling keeps the WebView on the overview document; the URL only carries the action
        // and its parameters.
        e.Cancel = true;
        try
        {
            var query = HttpUtility.ParseQueryString(new Uri(e.Url).Query);
            var action = query["action"] ?? string.Empty;
            var dateText = query["date"];
            // Any action that carries a parseable date moves the focus before the switch runs, so
            // the next render centres on that day.
            if (DateTime.TryParse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var focusDate))
            {
                _focusDate = focusDate.Date;
            }

            switch (action)
            {
                case "jumpMonth":
                    if (int.TryParse(query["year"], out var jumpYear) &&
                        int.TryParse(query["month"], out var jumpMonth) &&
                        jumpMonth >= 1 &&
                        jumpMonth <= 12)
                    {
                        // The month is range-checked, but the year is not; a year the constructor
                        // rejects throws here and is logged by the catch below.
                        _focusDate = new DateTime(jumpYear, jumpMonth, 1);
                        await RenderAsync();
                    }
                    break;
                case "setTheme":
                    var nextThemeKey = NormalizeThemeKey(query["key"]);
                    // The colour from the query is used only for the custom key; other keys keep
                    // the saved custom colour, so switching back to custom restores it.
                    var nextCustomColor = string.Equals(nextThemeKey, "custom", StringComparison.OrdinalIgnoreCase)
                        ? TimepageThemeCatalog.NormalizeColor(query["color"])
                        : _customThemeColor;

                    // An unchanged key and colour end the case early, so nothing is saved again.
                    if (string.Equals(_themeKey, nextThemeKey, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(_customThemeColor, nextCustomColor, StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    _themeKey = nextThemeKey;
                    _customThemeColor = nextCustomColor;
                    // After saving, this case neither re-themes nor renders the page directly.
                    TimepageThemeCatalog.SaveThemeSelection(_themeKey, _customThemeColor);
                    break;
                case "refresh":
                    await RenderAsync();
                    break;
                case "add":
                    if (DateTime.TryParse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var createDate))
                    {
                        // Adding for today presets the reminder to 30 minutes from now; any other
                        // day gets 09:00 on that day.
                        var initialDate = createDate.Date == DateTime.Today
                            ? DateTime.Now.AddMinutes(30)
                            : createDate.Date.AddHours(9);
                        await OpenAddTodoPageAsync(initialDate);
                    }
                    break;
                case "complete":
                    if (int.TryParse(query["id"], out var completeId))
                    {
                        await _viewModel.ExecuteCompleteTodoAsync(completeId);
                    }
                    break;
                case "edit":
                    var editTodo = await GetTodoAsync(query["id"]);
                    if (editTodo != null)
                    {
                        await OpenEditTodoPageAsync(editTodo);
                    }
                    break;
                case "delete":
                    var deleteTodo = await GetTodoAsync(query["id"]);
                    if (deleteTodo != null)
                    {
                        await _viewModel.ExecuteDeleteTodoAsync(deleteTodo);
                    }
                    break;
                case "today":
                    _focusDate = DateTime.Today;
                    await RenderAsync();
                    break;
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, because an exception leaving an async void
            // handler would surface on the UI context.
            StartupDiagnostics.Write($"{nameof(TimepageOverviewPage)}.{nameof(OnOverviewWebViewNavigating)}", ex);
        }
    }

    /// <summary>
    /// Runs after the document finishes loading; a failed load is logged, and a successful one
    /// triggers a render, which probes the page for readiness itself.
    /// </summary>
    private async void OnOverviewWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        if (e.Result != WebNavigationResult.Success)
        {
            StartupDiagnostics.Write(
                $"{nameof(TimepageOverviewPage)}.{nameof(OnOverviewWebViewNavigated)}",
                new InvalidOperationException($"Overview WebView navigation failed: {e.Result}"));
            return;
        }

        try
        {
            await RenderAsync();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"{nameof(TimepageOverviewPage)}.{nameof(OnOverviewWebViewNavigated)}", ex);
        }
    }

    /// <summary>
    /// Each call cancels and disposes the previous token, so only the latest retry survives; a page
    /// that stays uninitialized is retried every 120 ms until it loads or the page is hidden.
    /// </summary>
    private void ScheduleRenderRetry(int delayMs = 120)
    {
        if (!_isActive)
        {
            return;
        }

        _renderRetryCts?.Cancel();
        _renderRetryCts?.Dispose();
        _renderRetryCts = new CancellationTokenSource();
        var token = _renderRetryCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delayMs, token);
                // The token and visibility are checked again after the delay, since either may
                // have changed while waiting.
                if (!token.IsCancellationRequested && _isActive)
                {
                    // The render is marshalled back to the main thread because it reads and writes
                    // the render flags and drives the WebView.
                    await MainThread.InvokeOnMainThreadAsync(() => RenderAsync());
                }
            }
            catch (OperationCanceledException)
            {
            }
        }, token);
    }

    private async void OnBackdropActionClicked(object? sender, EventArgs e)
    {
        await OpenThemeSheetAsync();
    }

    private async void OnMonthPickerActionClicked(object? sender, EventArgs e)
    {
        await OpenMonthPickerAsync();
    }

    private async void OnTodayActionClicked(object? sender, EventArgs e)
    {
        _focusDate = DateTime.Today;
        await RenderAsync();
    }

    private async Task<Todo?> GetTodoAsync(string? idText)
    {
        if (!int.TryParse(idText, out var todoId))
        {
            return null;
        }

        var local = _viewModel.TimepageTodos.FirstOrDefault(item => item.Id == todoId) ??
                    _viewModel.Todos.FirstOrDefault(item => item.Id == todoId);
        if (local != null)
        {
            return local;
        }

        return await _viewModel.GetTodoByIdAsync(todoId);
    }

    private async Task OpenAddTodoPageAsync(DateTime initialDate)
    {
        // The edit page comes from the service container; the reminder time is preset only when
        // its binding context is the expected view model.
        var page = Helpers.ServiceHelper.GetService<AddEditTodoPage>();
        if (page.BindingContext is AddEditTodoViewModel vm)
        {
            vm.RemindTime = initialDate;
        }

        await Navigation.PushAsync(page);
    }

    private async Task OpenEditTodoPageAsync(Todo todo)
    {
        var page = Helpers.ServiceHelper.GetService<AddEditTodoPage>();
        if (page.BindingContext is AddEditTodoViewModel vm)
        {
            vm.TodoId = todo.Id;
        }

        await Navigation.PushAsync(page);
    }

    /// <summary>
    /// Tries, in order: this page's stack, its modal stack, the shell's modal stack, the shell's
    /// stack, and finally the shell's relative ".." route.
    /// </summary>
    private async Task NavigateBackAsync()
    {
        if (Navigation?.NavigationStack?.Count > 1)
        {
            await Navigation.PopAsync();
            return;
        }

        if (Navigation?.ModalStack?.Count > 0)
        {
            await Navigation.PopModalAsync();
            return;
        }

        if (Shell.Current?.Navigation?.ModalStack?.Count > 0)
        {
            await Shell.Current.Navigation.PopModalAsync();
            return;
        }

        if (Shell.Current?.Navigation?.NavigationStack?.Count > 1)
        {
            await Shell.Current.Navigation.PopAsync();
            return;
        }

        if (Shell.Current != null)
        {
            await Shell.Current.GoToAsync("..");
        }
    }

    /// <summary>
    /// The native buttons and title change here, while the web content is localized through a fresh
    /// render.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        Title = _localizer.IsEnglish ? "Overview" : "月度总览";
        ApplyNativeActionTexts();
        _ = RenderAsync();
    }

    private void OnTimepageDataChanged(object? sender, EventArgs e)
    {
        _ = RenderAsync();
    }

    private void OnThemeSelectionChanged(object? sender, EventArgs e)
    {
        // Runs on the main thread because ApplyChromeTheme sets UI properties; the key and colour
        // are reread from saved preferences rather than taken from the event.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _themeKey = NormalizeThemeKey(Preferences.Get("timepage_html_theme", "classic-white"));
            _customThemeColor = TimepageThemeCatalog.GetSavedCustomColor();
            ApplyChromeTheme();
            // The quick theme call recolours the page immediately, and the full render that
            // follows also refreshes the per-day colours computed in C#.
            _ = ApplyThemeAsync();
            _ = RenderAsync();
        });
    }

    /// <summary>
    /// Does nothing until the document is loaded and ready; the &amp;&amp; in the script makes the
    /// call harmless if the page lacks the function.
    /// </summary>
    private Task ApplyThemeAsync()
    {
        if (!_isInitialized)
        {
            return Task.CompletedTask;
        }

        if (!_isWebViewReady)
        {
            return Task.CompletedTask;
        }

        var theme = GetCurrentTheme();
        var payload = new
        {
            key = theme.Key,
            name = theme.GetName(_localizer.IsEnglish),
            cssVariables = theme.ToOverviewCssVariables(),
            customColor = _customThemeColor
        };

        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await OverviewWebView.EvaluateJavaScriptAsync(
                $"window.applyTimepageOverviewTheme && window.applyTimepageOverviewTheme({JsonSerializer.Serialize(payload)});");
        });
    }

    /// <summary>
    /// Opens the page's own theme sheet; it is a no-op before the document is ready, like
    /// ApplyThemeAsync.
    /// </summary>
    private Task OpenThemeSheetAsync()
    {
        if (!_isInitialized)
        {
            return Task.CompletedTask;
        }

        if (!_isWebViewReady)
        {
            return Task.CompletedTask;
        }

        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await OverviewWebView.EvaluateJavaScriptAsync(
                "window.openTimepageOverviewThemeSheet && window.openTimepageOverviewThemeSheet();");
        });
    }

    /// <summary>
    /// Opens the page's month picker under the same readiness rules as the theme sheet.
    /// </summary>
    private Task OpenMonthPickerAsync()
    {
        if (!_isInitialized)
        {
            return Task.CompletedTask;
        }

        if (!_isWebViewReady)
        {
            return Task.CompletedTask;
        }

        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await OverviewWebView.EvaluateJavaScriptAsync(
                "window.openTimepageOverviewMonthPicker && window.openTimepageOverviewMonthPicker();");
        });
    }

    /// <summary>
    /// Hands the page an API base URL without a trailing slash and the current authorization value,
    /// so it can issue requests itself when directRequestsEnabled is true.
    /// </summary>
    private async Task<object> BuildClientContextAsync()
    {
        var configuration = Helpers.ServiceHelper.GetService<IConfiguration>();
        var tokenProvider = Helpers.ServiceHelper.GetService<ITokenProvider>();
        var apiBaseUrl = (configuration["BaseUrlApi"] ?? string.Empty).Trim();
        var bearerToken = await tokenProvider.GetAuthorizationHeaderValueAsync() ?? string.Empty;

        return new
        {
            apiBaseUrl = apiBaseUrl.TrimEnd('/'),
            bearerToken,
            directRequestsEnabled = CanUseDirectRequests(apiBaseUrl, bearerToken)
        };
    }

    private void ApplyNativeActionTexts()
    {
        BackdropActionButton.Text = _localizer.IsEnglish ? "Backdrop" : "背景";
        MonthPickerActionButton.Text = _localizer.IsEnglish ? "Month" : "月份";
        TodayActionButton.Text = _localizer.IsEnglish ? "Today" : "今天";
    }

    /// <summary>
    /// Today gets its own wording; any other day reports the count as queued tasks, or a no-tasks
    /// message when the count is 0.
    /// </summary>
    private string FormatSummary(DateTime date, int totalCount)
    {
        var isToday = date.Date == DateTime.Today;
        if (isToday)
        {
            return _localizer.IsEnglish
                ? (totalCount > 0 ? $"{totalCount} tasks on today" : "Today is clear")
                : (totalCount > 0 ? $"今天共 {totalCount} 项" : "今天暂无任务");
        }

        return _localizer.IsEnglish
            ? (totalCount > 0 ? $"{totalCount} tasks queued" : "No tasks queued")
            : (totalCount > 0 ? $"已排 {totalCount} 项" : "暂无排期");
    }

    private string FormatStatLine(int pendingCount, int completedCount)
    {
        return _localizer.IsEnglish
            ? $"{pendingCount} pending · {completedCount} completed"
            : $"{pendingCount} 待办 · {completedCount} 完成";
    }

    /// <summary>
    /// English abbreviations are upper-cased, while other languages keep the culture's form
    /// unchanged.
    /// </summary>
    private string FormatWeekday(DateTime date)
    {
        var value = date.ToString("ddd", CultureInfo.CurrentUICulture);
        return _localizer.IsEnglish ? value.ToUpper(CultureInfo.CurrentUICulture) : value;
    }

    /// <summary>
    /// Uses days under 7, weeks under 60 and months beyond that, with the sign choosing future or
    /// past wording; 3 days gives "in 3 days", and 10 days gives 10/7 = 1.43, which rounds to 1
    /// week.
    /// </summary>
    private string FormatRelativeDistance(DateTime date)
    {
        var todayDistance = (date.Date - DateTime.Today).Days;
        if (todayDistance == 0)
        {
            return _localizer.IsEnglish ? "Today" : "今天";
        }

        var absolute = Math.Abs(todayDistance);
        if (absolute < 7)
        {
            return _localizer.IsEnglish
                ? (todayDistance >= 0 ? $"in {absolute} days" : $"{absolute} days ago")
                : (todayDistance >= 0 ? $"{absolute} 天后" : $"{absolute} 天前");
        }

        if (absolute < 60)
        {
            // For example, 11 days gives 1.57, which rounds to 2 weeks, and 59 days gives 8.43,
            // which rounds to 8 weeks; Max keeps the value at least 1.
            var weeks = Math.Max(1, (int)Math.Round(absolute / 7.0, MidpointRounding.AwayFromZero));
            return _localizer.IsEnglish
                ? (todayDistance >= 0 ? $"in {weeks} weeks" : $"{weeks} weeks ago")
                : (todayDistance >= 0 ? $"{weeks} 周后" : $"{weeks} 周前");
        }

        // 30.4375 is 365.25 / 12, the average month length; 60 days gives 1.97, which rounds to 2
        // months.
        var months = Math.Max(1, (int)Math.Round(absolute / 30.4375, MidpointRounding.AwayFromZero));
        return _localizer.IsEnglish
            ? (todayDistance >= 0 ? $"in {months} months" : $"{months} months ago")
            : (todayDistance >= 0 ? $"{months} 个月后" : $"{months} 个月前");
    }

    /// <summary>
    /// The priority text always comes first; the user name is added only when a group name is also
    /// present, giving "priority · group · user".
    /// </summary>
    private string BuildTaskMeta(Todo todo)
    {
        var parts = new List<string> { todo.PriorityText };
        if (!string.IsNullOrWhiteSpace(todo.GroupName))
        {
            parts.Add(todo.GroupName);
        }

        if (!string.IsNullOrWhiteSpace(todo.UserName) && !string.IsNullOrWhiteSpace(todo.GroupName))
        {
            parts.Add(todo.UserName);
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Returns the fraction of the day elapsed at the given time; for example, 06:30 gives 390 /
    /// 1440 ≈ 0.271.
    /// </summary>
    private static double GetTimeProgress(DateTime dateTime)
    {
        return (dateTime.Hour * 60d + dateTime.Minute) / (24d * 60d);
    }

    private TimepageThemeDefinition GetCurrentTheme()
    {
        return TimepageThemeCatalog.Resolve(_themeKey, _customThemeColor);
    }

    /// <summary>
    /// Colours the native chrome around the WebView from the same key and custom colour as the HTML
    /// theme, so both stay in step.
    /// </summary>
    private void ApplyChromeTheme()
    {
        var chromeTheme = TimepageChromeThemeCatalog.Resolve(_themeKey, _customThemeColor);
        BackgroundColor = chromeTheme.Background;
        OverviewRootGrid.BackgroundColor = chromeTheme.Background;
        PageChrome.PageBackgroundBrush = chromeTheme.CreatePageBrush();
        PageChrome.TopBarBackgroundBrush = chromeTheme.CreateTopBarBrush();
        PageChrome.TopBarStrokeBrush = chromeTheme.CreateTopBarStrokeBrush();
        PageChrome.TopBarTitleColor = chromeTheme.Text;
        PageChrome.TopBarSubtitleColor = chromeTheme.Muted;
        PageChrome.TopBarButtonBackgroundColor = chromeTheme.CardAlt;
        PageChrome.TopBarButtonTextColor = chromeTheme.Text;
    }

    private static string NormalizeThemeKey(string? themeKey)
    {
        return TimepageThemeCatalog.NormalizeKey(themeKey);
    }

    /// <summary>
    /// AbbreviatedMonthNames can hold a 13th blank entry, so blanks are dropped and 12 names are
    /// taken; if 12 are not found, names are formatted from the first day of each month instead.
    /// </summary>
    private string[] BuildMonthNames()
    {
        var names = CultureInfo.CurrentUICulture.DateTimeFormat.AbbreviatedMonthNames
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Take(12)
            .ToArray();
        return names.Length == 12 ? names : Enumerable.Range(1, 12).Select(month => new DateTime(2000, month, 1).ToString(_localizer.IsEnglish ? "MMM" : "M月", CultureInfo.CurrentUICulture)).ToArray();
    }

    private static Color GetSurfaceColor(TodoCalendarRangeDay day, IReadOnlyList<Todo> todos, TimepageThemeDefinition theme)
    {
        if (day.Date.Date == DateTime.Today)
        {
            return Color.FromArgb(theme.Card);
        }

        if (day.HasOverdue)
        {
            return Color.FromArgb(theme.OverdueSurface);
        }

        return todos.Count switch
        {
            <= 0 => Color.FromArgb(theme.CardAlt),
            <= 2 => Color.FromArgb(theme.Card),
            <= 5 => Color.FromArgb(theme.PanelStart),
            _ => Color.FromArgb(theme.BackgroundAlt)
        };
    }

    private static Color GetAccentColor(TodoCalendarRangeDay day, IReadOnlyList<Todo> todos, TimepageThemeDefinition theme)
    {
        if (day.HasOverdue)
        {
            return Color.FromArgb(theme.Danger);
        }

        if (day.Date.Date == DateTime.Today)
        {
            return Color.FromArgb(theme.Accent);
        }

        if (todos.Count == 0)
        {
            return Color.FromArgb(theme.Muted);
        }

        return todos.Count switch
        {
            <= 2 => Color.FromArgb(theme.Success),
            <= 5 => Color.FromArgb(theme.Warning),
            _ => Color.FromArgb(theme.Accent)
        };
    }

    /// <summary>
    /// Alpha is dropped; for example, components 1, 0.5 and 0 give #FF8000, since 127.5 rounds to
    /// 128.
    /// </summary>
    private static string ToHex(Color color)
    {
        var red = (int)Math.Round(color.Red * 255f);
        var green = (int)Math.Round(color.Green * 255f);
        var blue = (int)Math.Round(color.Blue * 255f);
        return $"#{red:X2}{green:X2}{blue:X2}";
    }

    /// <summary>
    /// Direct requests need both a URL and a token, and are refused on iOS for plain http base
    /// URLs; the same http URL on other platforms still returns true.
    /// </summary>
    private static bool CanUseDirectRequests(string? apiBaseUrl, string? token)
    {
        if (string.IsNullOrWhiteSpace(apiBaseUrl) || string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        if (DeviceInfo.Platform == DevicePlatform.iOS &&
            apiBaseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }
}
