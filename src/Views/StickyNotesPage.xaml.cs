using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Web;
#if WINDOWS
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
#endif
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

public partial class StickyNotesPage : ContentPage
{
    private const string BridgeOrigin = "https://app.stickynotes.local/bridge";
    private const string NoteIdQueryKey = "NoteId";
    private const string NoteDateQueryKey = "NoteDate";
    private readonly StickyNotesViewModel _viewModel;
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    private readonly List<Microsoft.Maui.Controls.Window> _previewWindows = new();
    private readonly Dictionary<Microsoft.Maui.Controls.Window, int> _previewWindowCascadeIndexes = new();
    private bool _isInitialized;
    private bool _isActive;
    private bool _isRendering;
    private bool _isRenderPending;
    private bool _isWebViewReady;
    private string? _lastRenderedJson;
    private int _previewWindowSequence;
    private Task? _initializeTask;

    public StickyNotesPage(StickyNotesViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        BindingContext = _viewModel;
        HandlerChanged += OnHandlerChanged;
        _viewModel.StateChanged += OnStateChanged;
        _localizer.LanguageChanged += OnLanguageChanged;
        TimepageThemeCatalog.ThemeSelectionChanged += OnThemeSelectionChanged;
        ApplyLocalizedText();
        ApplyChromeTheme();
        _initializeTask = InitializeDocumentAsync();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _isActive = true;
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            _isWebViewReady = false;
        }
        ApplyChromeTheme();
        if (!_isInitialized && _initializeTask is { IsCompleted: true })
        {
            _initializeTask = InitializeDocumentAsync();
        }
        await _viewModel.LoadAsync();
        await RenderAsync();
    }

    protected override void OnDisappearing()
    {
        _isActive = false;
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            _isWebViewReady = false;
        }

        base.OnDisappearing();
    }

    private async Task InitializeDocumentAsync()
    {
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            _isInitialized = true;
            await RenderAsync();
            return;
        }

        try
        {
            var statePayloadJson = await BuildStateJsonAsync();
            var source = await StickyNotesHtmlDocumentBuilder.BuildAsync(statePayloadJson);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                NotesWebView.Source = source;
            });
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"{nameof(StickyNotesPage)}.{nameof(InitializeDocumentAsync)}", ex);
            return;
        }

        _isInitialized = true;
        await RenderAsync();
    }

    private async Task RenderAsync()
    {
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            // On Android a render asked for before initialization, while the page is hidden or
            // without a handler is only recorded as pending; OnHandlerChanged or the next
            // OnAppearing replays it.
            if (!_isInitialized || !_isActive || Handler is null)
            {
                _isRenderPending = true;
                return;
            }

            if (_isRendering)
            {
                _isRenderPending = true;
                return;
            }

            _isRendering = true;
            _isRenderPending = false;

            try
            {
                string json;
                try
                {
                    json = await BuildStateJsonAsync();

                    // A null Source means the page has not loaded yet, so the whole HTML document
                    // is built with the state embedded instead of pushing the state through
                    // script.
                    if (NotesWebView.Source is null)
                    {
                        // 首次渲染：通过 HTML 字符串加载页面
                        var source = await StickyNotesHtmlDocumentBuilder.BuildAsync(json);
                        await MainThread.InvokeOnMainThreadAsync(() =>
                        {
                            if (!_isActive || Handler is null)
                            {
                                return;
                            }

                            _isWebViewReady = false;
                            LoadingOverlay.IsVisible = true;
                            NotesWebView.Source = source;
                        });
                        // The JSON is recorded as rendered even though it was embedded in the
                        // HTML, so an identical state right after load does not trigger a second
                        // script call.
                        _lastRenderedJson = json;
                        return;
                    }

                    // 增量渲染：通过 JS 直接下发状态更新，不重载页面
                    if (!await WaitForNotesReadyAsync(timeoutMs: 3000, pollIntervalMs: 100))
                    {
                        _isRenderPending = true;
                        return;
                    }

                    // Ordinal comparison against the last pushed JSON skips the script call when
                    // nothing changed, but still hides the loading overlay.
                    if (string.Equals(_lastRenderedJson, json, StringComparison.Ordinal))
                    {
                        await MainThread.InvokeOnMainThreadAsync(() => LoadingOverlay.IsVisible = false);
                        return;
                    }

                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        if (!_isActive || Handler is null)
                        {
                            return;
                        }

                        await NotesWebView.EvaluateJavaScriptAsync($"window.renderStickyNotes({json});");
                        _lastRenderedJson = json;
                        LoadingOverlay.IsVisible = false;
                    });
                    return;
                }
                catch (ObjectDisposedException)
                {
                    // 页面已销毁，静默退出
                    return;
                }
                catch (Exception ex)
                {
                    StartupDiagnostics.Write($"{nameof(StickyNotesPage)}.{nameof(RenderAsync)}", ex);
                    return;
                }
            }
            finally
            {
                // Clearing the flag before the pending check lets the recursive render pass its
                // own _isRendering guard; any request that arrived during this pass was recorded
                // in _isRenderPending and is replayed once here.
                _isRendering = false;
                if (_isRenderPending)
                {
                    _isRenderPending = false;
                    await RenderAsync();
                }
            }
        }

        // Outside Android nothing is pushed until Navigated has reported a successful load,
        // because renderStickyNotes is defined by the loaded document.
        if (!_isInitialized || !_isActive || Handler is null || !_isWebViewReady)
        {
            _isRenderPending = true;
            return;
        }

        if (_isRendering)
        {
            _isRenderPending = true;
            return;
        }

        _isRendering = true;
        _isRenderPending = false;

        try
        {
            var statePayloadJson = await BuildStateJsonAsync();
            if (string.Equals(_lastRenderedJson, statePayloadJson, StringComparison.Ordinal))
            {
                await MainThread.InvokeOnMainThreadAsync(() => LoadingOverlay.IsVisible = false);
                return;
            }

            // The page may have been hidden while the state was being built; checking again here
            // avoids hopping to the main thread for nothing.
            if (!_isActive || Handler is null)
            {
                return;
            }

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Checked again on the main thread because the page can disappear between queuing
                // this delegate and running it.
                if (!_isActive || Handler is null)
                {
                    return;
                }

                await NotesWebView.EvaluateJavaScriptAsync($"window.renderStickyNotes({statePayloadJson});");
                _lastRenderedJson = statePayloadJson;
                LoadingOverlay.IsVisible = false;
            });
        }
        catch (ObjectDisposedException)
        {
            // 页面已销毁，静默退出
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"{nameof(StickyNotesPage)}.{nameof(RenderAsync)}", ex);
        }
        finally
        {
            _isRendering = false;
            if (_isRenderPending)
            {
                _isRenderPending = false;
                await RenderAsync();
            }
        }
    }

    private async void OnNotesWebViewNavigating(object? sender, WebNavigatingEventArgs e)
    {
        // Only URLs under BridgeOrigin are page-to-host messages; every other navigation is left
        // for the WebView to perform normally.
        if (string.IsNullOrWhiteSpace(e.Url) || !e.Url.StartsWith(BridgeOrigin, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Bridge URLs are cancelled so the WebView never tries to load the made-up host.
        e.Cancel = true;
        var uri = new Uri(e.Url);
        var query = HttpUtility.ParseQueryString(uri.Query);
        var action = query["action"] ?? string.Empty;
        // With optimistic=1 the web page has already updated itself, so the host only records the
        // change and skips re-rendering.
        var isOptimisticSync = string.Equals(query["optimistic"], "1", StringComparison.Ordinal);
        var shouldRenderAfterAction = false;

        switch (action)
        {
            case "setCalendarView":
                await _viewModel.SetCalendarViewAsync(query["view"]);
                shouldRenderAfterAction = !isOptimisticSync;
                break;
            case "prevPeriod":
                await _viewModel.NavigatePeriodAsync(-1, query["view"]);
                shouldRenderAfterAction = !isOptimisticSync;
                break;
            case "nextPeriod":
                await _viewModel.NavigatePeriodAsync(1, query["view"]);
                shouldRenderAfterAction = !isOptimisticSync;
                break;
            case "prevWeek":
                await _viewModel.NavigateWeekAsync(-1);
                // Week steps always re-render, whatever the optimistic flag says.
                shouldRenderAfterAction = true;
                break;
            case "nextWeek":
                await _viewModel.NavigateWeekAsync(1);
                shouldRenderAfterAction = true;
                break;
            case "today":
                await _viewModel.SetSelectedDateAsync(DateTime.Today);
                shouldRenderAfterAction = !isOptimisticSync;
                break;
            case "selectDate":
                // Dates are parsed with the invariant culture so the bridge format does not depend
                // on the device language; an unparsable date does nothing.
                if (DateTime.TryParse(query["date"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var selectedDate))
                {
                    await _viewModel.SetSelectedDateAsync(selectedDate);
                    shouldRenderAfterAction = !isOptimisticSync;
                }
                break;
            case "jumpMonth":
                if (int.TryParse(query["year"], out var year) && int.TryParse(query["month"], out var month))
                {
                    await _viewModel.JumpMonthAsync(year, month);
                    shouldRenderAfterAction = !isOptimisticSync;
                }
                break;
            case "open":
                if (Guid.TryParse(query["id"], out var noteId))
                {
                    await OpenDetailAsync(noteId);
                }
                // Open, preview and delete handle their own UI and return straight away without a
                // render.
                return;
            case "preview":
                if (Guid.TryParse(query["id"], out var previewNoteId))
                {
                    await ShowPreviewAsync(previewNoteId);
                }
                return;
            case "delete":
                if (Guid.TryParse(query["id"], out var deleteNoteId))
                {
                    await DeleteNoteAsync(deleteNoteId);
                }
                return;
            case "syncDelete":
                if (Guid.TryParse(query["id"], out var syncDeleteId))
                {
                    // syncDelete only updates the view model; the web page has already removed the
                    // note itself.
                    _viewModel.ApplyDeletedNote(syncDeleteId);
                }
                return;
        }

        if (shouldRenderAfterAction)
        {
            await RenderAsync();
        }
    }

    private async void OnNotesWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        // Cancelled bridge URLs still raise Navigated; they must not change the ready flag.
        if (IsBridgeUrl(e.Url))
        {
            return;
        }

        _isWebViewReady = e.Result == WebNavigationResult.Success;
        if (!_isWebViewReady)
        {
            var context = $"{nameof(StickyNotesPage)}.{nameof(OnNotesWebViewNavigated)}";
            StartupDiagnostics.Write(context, $"WebView navigation failed. Result={e.Result}, Url={e.Url ?? "<null>"}");
            // After a failed load the last rendered JSON is forgotten so the next successful
            // render pushes the full state again.
            _lastRenderedJson = null;
        }
        LoadingOverlay.IsVisible = false;

        if (_isWebViewReady && _isRenderPending)
        {
            await RenderAsync();
        }
    }

    private async void OnAddNoteClicked(object? sender, EventArgs e)
    {
        // The date is formatted invariantly as yyyy-MM-dd and escaped so the detail page can read
        // it back the same way on any culture.
        var dateParam = Uri.EscapeDataString(_viewModel.SelectedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        await Shell.Current.GoToAsync($"{nameof(StickyNoteDetailPage)}?{NoteDateQueryKey}={dateParam}");
    }

    private async Task OpenDetailAsync(Guid noteId)
    {
        var loadedNote = _viewModel.GetLoadedNoteById(noteId);
        if (loadedNote is not null)
        {
            _viewModel.RememberSelection(loadedNote);
        }

        var idParam = Uri.EscapeDataString(noteId.ToString("D"));
        await Shell.Current.GoToAsync($"{nameof(StickyNoteDetailPage)}?{NoteIdQueryKey}={idParam}");
    }

    private async Task ShowPreviewAsync(Guid noteId)
    {
        if (!_isActive || Handler is null)
        {
            return;
        }

        var note = _viewModel.GetLoadedNoteById(noteId) ?? await _viewModel.GetNoteByIdAsync(noteId);
        if (note is null)
        {
            return;
        }

        _viewModel.RememberSelection(note);
        var payload = await _viewModel.BuildPreviewRenderStateAsync(note);
        var payloadJson = JsonSerializer.Serialize(payload);

        // On non-phone idioms previews open in their own window; phones show the preview inside
        // the notes WebView.
        if (DeviceInfo.Idiom != DeviceIdiom.Phone)
        {
            await ShowPreviewWindowAsync(note, payloadJson);
            return;
        }

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (!_isActive || Handler is null)
            {
                return;
            }

            // The guard on openStickyNotePreview keeps the call from throwing in script when the
            // loaded page does not define it.
            await NotesWebView.EvaluateJavaScriptAsync($"window.openStickyNotePreview && window.openStickyNotePreview({payloadJson});");
        });
    }

    private async Task DeleteNoteAsync(Guid noteId)
    {
        var confirmed = await ShowDeleteConfirmationAsync();
        if (!confirmed)
        {
            return;
        }

        var deleted = await _viewModel.DeleteNoteAsync(noteId);
        if (!deleted)
        {
            await DisplayAlert(
                _localizer.IsEnglish ? "Delete Failed" : "删除失败",
                _localizer.IsEnglish ? "The note could not be deleted right now." : "当前无法删除该便签。",
                _localizer.Get("Common_Ok"));
        }
    }

    private async Task ShowPreviewWindowAsync(StickyNote note, string payloadJson)
    {
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            var previewPage = new StickyNotePreviewPage(payloadJson);
            var previewWindow = new Microsoft.Maui.Controls.Window(previewPage)
            {
                Title = StickyNoteService.GetDisplayTitle(note, _localizer),
                Width = 420,
                Height = 560
            };

            previewWindow.Created += OnPreviewWindowCreated;
            previewWindow.Destroying += OnPreviewWindowDestroying;
            _previewWindows.Add(previewWindow);
            // Each window gets a rising sequence number that sets its cascade offset; the number
            // keeps growing even after windows close.
            _previewWindowCascadeIndexes[previewWindow] = _previewWindowSequence++;

            Microsoft.Maui.Controls.Application.Current?.OpenWindow(previewWindow);
        });
    }

    private void OnPreviewWindowCreated(object? sender, EventArgs e)
    {
#if WINDOWS
        if (sender is not Microsoft.Maui.Controls.Window mauiWindow
            || mauiWindow.Handler?.PlatformView is not Microsoft.UI.Xaml.Window winUiWindow)
        {
            return;
        }

        var appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(
            WinRT.Interop.WindowNative.GetWindowHandle(winUiWindow)));
        // A window not found in the map is placed at offset 0.
        var cascadeIndex = _previewWindowCascadeIndexes.TryGetValue(mauiWindow, out var index) ? index : 0;
        const int offsetStep = 28;
        // The offset cycles every 6 windows, in steps of 28: index 7 gives (7 % 6) * 28 = 28
        // pixels right and down from centre.
        var offset = (cascadeIndex % 6) * offsetStep;
        const int width = 420;
        const int height = 560;

        // 窗口定位使用系统主工作区。
        var display = DisplayArea.Primary;
        // Centred in the primary work area: for a 1920 by 1040 area this gives left 750 and top
        // 240 for a 420 by 560 window.
        var centeredLeft = (display.WorkArea.Width - width) / 2;
        var centeredTop = (display.WorkArea.Height - height) / 2;

        appWindow.MoveAndResize(new Windows.Graphics.RectInt32(
            centeredLeft + offset,
            centeredTop + offset,
            width,
            height));

        // Preview windows stay out of the task switcher and remain always on top, resizable but
        // not maximizable.
        appWindow.IsShownInSwitchers = false;
        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.SetBorderAndTitleBar(true, true);
            presenter.IsMaximizable = false;
            presenter.IsResizable = true;
            presenter.IsAlwaysOnTop = true;
        }

        winUiWindow.Activate();
#endif
    }

    private void OnPreviewWindowDestroying(object? sender, EventArgs e)
    {
        if (sender is Microsoft.Maui.Controls.Window mauiWindow)
        {
            // Handlers are detached and both collections cleaned up so a closed window is not kept
            // alive by this page.
            mauiWindow.Created -= OnPreviewWindowCreated;
            mauiWindow.Destroying -= OnPreviewWindowDestroying;
            _previewWindows.Remove(mauiWindow);
            _previewWindowCascadeIndexes.Remove(mauiWindow);
        }
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // View model events may arrive off the UI thread, so the render is started on the main
        // thread and not awaited.
        MainThread.BeginInvokeOnMainThread(() => _ = RenderAsync());
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApplyLocalizedText();
            _ = RenderAsync();
        });
    }

    private void OnThemeSelectionChanged(object? sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApplyChromeTheme();
            _ = RenderAsync();
        });
    }

    private void ApplyLocalizedText()
    {
        Title = _viewModel.PageTitle;
        AddNoteActionButton.Text = _localizer.IsEnglish ? "Add Note" : "添加便签";
    }

    private Task<bool> ShowDeleteConfirmationAsync()
    {
        return DisplayAlert(
            _localizer.IsEnglish ? "Delete note" : "删除便签",
            _localizer.IsEnglish ? "This note will be permanently deleted." : "这条便签将被永久删除。",
            _localizer.Get("Common_Ok"),
            _localizer.Get("Common_Cancel"));
    }

    private void ApplyChromeTheme()
    {
        var timepageTheme = TimepageChromeThemeCatalog.GetPreferredTheme();
        var background = timepageTheme.Background;

        BackgroundColor = background;
        PageChrome.PageBackgroundBrush = timepageTheme.CreatePageBrush();
        PageChrome.TopBarBackgroundBrush = timepageTheme.CreateTopBarBrush();
        PageChrome.TopBarStrokeBrush = timepageTheme.CreateTopBarStrokeBrush();
        PageChrome.TopBarTitleColor = timepageTheme.Text;
        PageChrome.TopBarSubtitleColor = timepageTheme.Muted;
        PageChrome.TopBarButtonBackgroundColor = timepageTheme.CardAlt;
        PageChrome.TopBarButtonTextColor = timepageTheme.Text;
        PageChrome.DrawerBackgroundBrush = timepageTheme.CreatePageBrush();
        PageChrome.DrawerStrokeBrush = timepageTheme.CreateTopBarStrokeBrush();
        PageChrome.DrawerTitleColor = timepageTheme.Text;
        PageChrome.DrawerSubtitleColor = timepageTheme.Muted;
        PageChrome.DrawerMutedColor = timepageTheme.Muted;
        PageChrome.DrawerButtonBackgroundColor = timepageTheme.CardAlt;
        PageChrome.DrawerButtonTextColor = timepageTheme.Text;
        PageChrome.DrawerDividerColor = timepageTheme.Border;
    }

    private async Task<bool> WaitForNotesReadyAsync(int timeoutMs = 3000, int pollIntervalMs = 100)
    {
        // A page already marked ready skips probing entirely.
        if (_isWebViewReady)
        {
            return true;
        }

        var remaining = timeoutMs;
        while (remaining > 0)
        {
            var ready = await ProbeNotesReadyAsync();
            if (ready)
            {
                _isWebViewReady = true;
                return true;
            }

            await Task.Delay(pollIntervalMs);
            // Navigated can set the flag while this loop waits, so it is checked after each delay.
            if (_isWebViewReady)
            {
                return true;
            }

            remaining -= pollIntervalMs;
        }

        return _isWebViewReady;
    }

    private async Task<bool> ProbeNotesReadyAsync()
    {
        // Without an active page, handler and loaded source the script call cannot succeed, so it
        // reports not ready.
        if (!_isActive || Handler is null || NotesWebView.Source is null)
        {
            return false;
        }

        try
        {
            var probe = await MainThread.InvokeOnMainThreadAsync(() =>
                NotesWebView.EvaluateJavaScriptAsync("typeof window.renderStickyNotes === 'function'"));
            // Some platforms return the script result as a JSON string literal, so it is unquoted
            // before comparing with true.
            var normalized = DecodeJavaScriptString(probe);
            return string.Equals(normalized, "true", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private async Task<string> BuildStateJsonAsync()
    {
        var node = JsonSerializer.SerializeToNode(_viewModel.BuildRenderState())
            as System.Text.Json.Nodes.JsonObject
            ?? new System.Text.Json.Nodes.JsonObject();

        // 将 API base URL 和 Bearer token 注入状态 JSON，供 WebView JS 直接发 fetch 请求
        node["client"] = JsonSerializer.SerializeToNode(await BuildClientContextAsync());
        return node.ToJsonString();
    }

    private async Task<object> BuildClientContextAsync()
    {
        var config = Helpers.ServiceHelper.GetService<Microsoft.Extensions.Configuration.IConfiguration>();
        var tokenProvider = Helpers.ServiceHelper.GetService<ITokenProvider>();
        var apiBaseUrl = (config["BaseUrlApi"] ?? string.Empty).Trim();
        var authorizationHeaderValue = await tokenProvider.GetAuthorizationHeaderValueAsync() ?? string.Empty;
        return new
        {
            apiBaseUrl = apiBaseUrl.TrimEnd('/'),
            authorizationHeaderValue,
            useDirectRequests = CanUseDirectRequests(apiBaseUrl, authorizationHeaderValue)
        };
    }

    private static string? DecodeJavaScriptString(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return rawValue;
        }

        var trimmed = rawValue.Trim();
        // Only a value wrapped in double quotes is treated as a JSON string; if it fails to parse,
        // the trimmed raw text is returned.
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

    private static bool CanUseDirectRequests(string apiBaseUrl, string token)
    {
        // Direct requests need both a base URL and a token; either one empty turns them off.
        if (string.IsNullOrWhiteSpace(apiBaseUrl) || string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        // On iOS a plain http base URL turns direct requests off; https is allowed on every
        // platform.
        return DeviceInfo.Platform != DevicePlatform.iOS
            || !apiBaseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
    }

    private void OnHandlerChanged(object? sender, EventArgs e)
    {
        // Only reacts when a render was deferred earlier and the page can render now.
        if (!_isRenderPending || !_isActive || Handler is null)
        {
            return;
        }

        MainThread.BeginInvokeOnMainThread(() => _ = RenderAsync());
    }

    private static bool IsBridgeUrl(string? url)
    {
        return !string.IsNullOrWhiteSpace(url)
            && url.StartsWith(BridgeOrigin, StringComparison.OrdinalIgnoreCase);
    }
}
