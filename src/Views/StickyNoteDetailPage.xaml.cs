/*
 * Hosts a sticky-note editor that runs as HTML inside a WebView and moves note state between that
 * editor and the view model. Route or query values set the note id and date. OnAppearing has the
 * view model load them, and RenderAsync then pushes its state into the editor. On Android each
 * render rebuilds the whole HTML document with the state embedded; elsewhere one blank document
 * loads once and later states go through a JavaScript call as Base64 JSON. The editor talks back
 * by navigating to a bridge URL, and saving reads its state back through JavaScript before closing
 * the page.
 */
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using System.Collections.Generic;
using System.Text;
using TodoReminderApp.Helpers;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;
using Page = Microsoft.Maui.Controls.Page;
using Application = Microsoft.Maui.Controls.Application;
using ContentPage = Microsoft.Maui.Controls.ContentPage;

namespace TodoReminderApp.Views;

[QueryProperty(nameof(NoteIdParameter), "NoteId")]
[QueryProperty(nameof(NoteDateParameter), "NoteDate")]
public partial class StickyNoteDetailPage : ContentPage, IQueryAttributable
{
    /// <summary>
    /// Navigations from the editor that start with this prefix, compared case-insensitively, are
    /// treated as messages to the page rather than page loads.
    /// </summary>
    private const string BridgeOrigin = "https://app.stickynotedetail.local/bridge";
    private const string NoteIdQueryKey = "NoteId";
    private const string NoteDateQueryKey = "NoteDate";

    private readonly StickyNoteDetailViewModel _viewModel;
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    /// <summary>
    /// Zero-valued ids never end up here: every parser turns Guid.Empty into null, as it does for
    /// unreadable input.
    /// </summary>
    private Guid? _noteId;
    /// <summary>
    /// Every parser drops the time part, so this holds a bare date.
    /// </summary>
    private DateTime? _noteDate;
    /// <summary>
    /// Set synchronously when InitializeDocumentAsync starts, before its first await, so it is
    /// already true when the constructor returns.
    /// </summary>
    private bool _isInitialized;
    private bool _isActive;
    /// <summary>
    /// _isRendering blocks overlapping renders; a request made meanwhile sets _isRenderPending, and
    /// the running render replays once in its finally block, so many requests collapse into one
    /// extra pass.
    /// </summary>
    private bool _isRendering;
    private bool _isRenderPending;
    /// <summary>
    /// True once the editor document has loaded or a probe has found the editor's JavaScript API;
    /// non-Android renders and the editor calls wait on it.
    /// </summary>
    private bool _isWebViewReady;
    private bool _isSaving;
    /// <summary>
    /// Lets one OnAppearing skip its render; set around the image picker and cleared by
    /// OnNavigatedTo, an empty pick or a failed upload.
    /// </summary>
    private bool _skipNextAppearRender;
    /// <summary>
    /// Last state JSON sent to the editor outside Android, used to skip identical renders; cleared
    /// whenever Android discards the document so the next render resends.
    /// </summary>
    private string? _lastRenderedJson;

    /// <summary>
    /// Wires the language, theme and handler events and the chrome's cancel command, then starts
    /// the document load without awaiting it.
    /// </summary>
    public StickyNoteDetailPage(StickyNoteDetailViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        BindingContext = _viewModel;
        HandlerChanged += OnHandlerChanged;
        PageChrome.LeadingCommand = new Microsoft.Maui.Controls.Command(async () => await HandleCancelRequestedAsync());
        _localizer.LanguageChanged += OnLanguageChanged;
        TimepageThemeCatalog.ThemeSelectionChanged += OnThemeSelectionChanged;
        ApplyChromeTheme();
        ApplyLocalizedChrome();
        _ = InitializeDocumentAsync();
    }

    /// <summary>
    /// The setter URL-unescapes and parses route text, and the getter formats the stored value back
    /// as the dashed GUID form.
    /// </summary>
    public string? NoteIdParameter
    {
        get => _noteId?.ToString("D");
        set => _noteId = TryParseRouteGuid(value);
    }

    /// <summary>
    /// The getter formats the stored date as year-month-day with no time part.
    /// </summary>
    public string? NoteDateParameter
    {
        get => _noteDate?.ToString("yyyy-MM-dd");
        set => _noteDate = TryParseRouteDate(value);
    }

    /// <summary>
    /// Reads both keys, each with a lowercase fallback name tried second, and overwrites both
    /// fields, so a key missing from the query resets its field to null.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        _noteId = TryReadGuid(query, NoteIdQueryKey, "noteId");
        _noteDate = TryReadDate(query, NoteDateQueryKey, "date");
    }

    /// <summary>
    /// Android resets readiness and the render cache because OnDisappearing cleared the WebView.
    /// The view model loads the current id and date before any render, and the chrome title is
    /// refreshed from it afterwards.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _isActive = true;
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            _isWebViewReady = false;
            _lastRenderedJson = null;
        }
        ApplyChromeTheme();
        await _viewModel.InitializeAsync(_noteId, _noteDate);
        ApplyLocalizedChrome();
        if (_skipNextAppearRender)
        {
            _skipNextAppearRender = false;
            return;
        }
        await RenderAsync();
    }

    /// <summary>
    /// On Android the WebView source is dropped on leaving, so the next OnAppearing must rebuild
    /// the document; other platforms keep the loaded editor and its cached state.
    /// </summary>
    protected override void OnDisappearing()
    {
        _isActive = false;
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            _isWebViewReady = false;
            _lastRenderedJson = null;
            SetLoadingState(false);
            EditorWebView.Source = null!;
        }
        base.OnDisappearing();
    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        // Clears any skip flag left over from the image picker, so it cannot suppress the render
        // for this navigation.
        _skipNextAppearRender = false;
    }

    /// <summary>
    /// Hardware back takes the same close path as Cancel, without saving; returning true stops the
    /// default back handling.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _ = HandleCancelRequestedAsync();
        return true;
    }

    /// <summary>
    /// Outside Android one document is built from an empty state, and real state arrives through
    /// JavaScript once its navigation succeeds. Android builds its document on each render instead.
    /// </summary>
    private async Task InitializeDocumentAsync()
    {
        _isInitialized = true;
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            return;
        }

        EditorWebView.Source = await StickyNoteDetailHtmlDocumentBuilder.BuildAsync("{}");
    }

    /// <summary>
    /// Both branches leave the request pending when the page can't render yet or a render is
    /// running; OnHandlerChanged, a successful navigation or the finally block replays it.
    /// </summary>
    private async Task RenderAsync()
    {
        // Android serializes the state into a freshly built HTML document each time, with no
        // readiness wait and no duplicate check.
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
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
                Title = _viewModel.Title;
                var renderState = await _viewModel.BuildRenderStateAsync();
                var renderStateJson = JsonSerializer.Serialize(renderState);
                var source = await StickyNoteDetailHtmlDocumentBuilder.BuildAsync(renderStateJson);

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // Checked again on the main thread because the page may have left while the
                    // state was being built.
                    if (!_isActive || Handler is null)
                    {
                        return;
                    }

                    // Readiness is cleared until OnEditorWebViewNavigated reports that the new
                    // document has loaded.
                    _isWebViewReady = false;
                    SetLoadingState(true);
                    EditorWebView.Source = source;
                    SetLoadingState(false);
                });
            }
            catch (ObjectDisposedException)
            {
                // 页面在导航运行中被销毁，底层 WebView handler 已释放，安静退出即可。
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

            return;
        }

        // Non-Android also needs a loaded editor; a request made before that stays pending, and
        // the successful navigation starts a fresh render.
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
            Title = _viewModel.Title;
            var renderState = await _viewModel.BuildRenderStateAsync();
            var renderStateJson = JsonSerializer.Serialize(renderState);

            // A request whose state text matches the last one sent, compared exactly, only clears
            // the overlay.
            if (string.Equals(_lastRenderedJson, renderStateJson, StringComparison.Ordinal))
            {
                SetLoadingState(false);
                return;
            }

            // Cached before the script runs, so the same state is not sent again until Android
            // discards the document.
            _lastRenderedJson = renderStateJson;
            // Base64 keeps quotes, backslashes and line breaks in the JSON from breaking the
            // single-quoted script literal. The global function is checked first, so a missing
            // editor API is a no-op.
            var stateBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(renderStateJson));
            SetLoadingState(true);
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (!_isActive || Handler is null)
                {
                    return;
                }

                await EditorWebView.EvaluateJavaScriptAsync($"window.renderStickyNoteEditorFromBase64 && window.renderStickyNoteEditorFromBase64('{stateBase64}');");
                SetLoadingState(false);
            });
        }
        catch (ObjectDisposedException)
        {
            // 页面在导航运行中被销毁，底层 WebView handler 已释放，安静退出即可。
            return;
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

    /// <summary>
    /// Bridge messages are cancelled so the WebView stays on the editor. Only action=pickImage is
    /// acted on; other actions are cancelled and dropped.
    /// </summary>
    private async void OnEditorWebViewNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.Url) || !e.Url.StartsWith(BridgeOrigin, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        e.Cancel = true;
        var uri = new Uri(e.Url);
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        var action = query["action"] ?? string.Empty;
        if (!string.Equals(action, "pickImage", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        await PickImageAsync();
    }

    /// <summary>
    /// Bridge navigations are ignored. A successful load marks the editor ready and, off Android,
    /// pushes the current state that RenderAsync held back until now; any other result clears
    /// readiness.
    /// </summary>
    private void OnEditorWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        if (IsBridgeUrl(e.Url))
        {
            return;
        }

        if (e.Result == WebNavigationResult.Success)
        {
            _isWebViewReady = true;
            SetLoadingState(false);
            if (DeviceInfo.Platform != DevicePlatform.Android)
            {
                _ = RenderAsync();
            }
            return;
        }

        _isWebViewReady = false;
    }

    /// <summary>
    /// A second call while a save runs does nothing. If the editor stays unready through the probe
    /// timeout, this throws, and HandleSaveRequestedAsync shows the message. The page closes only
    /// after SaveAsync completes without throwing.
    /// </summary>
    private async Task SaveAndCloseAsync()
    {
        if (_isSaving)
        {
            return;
        }

        var isReady = await WaitForEditorReadyAsync();
        if (!isReady)
        {
            throw new InvalidOperationException(_localizer.IsEnglish ? "The editor is not ready yet." : "编辑器尚未就绪。");
        }
        await SaveAsync();
        await ClosePageAsync();
    }

    private async Task SaveAsync()
    {
        // _isSaving and the overlay are reset in finally, so a failed save still allows another
        // attempt.
        _isSaving = true;
        SetLoadingState(true, _localizer.IsEnglish ? "Saving note..." : "正在保存便签...");
        try
        {
            var editorStateJson = await GetEditorStateJsonAsync();
            await _viewModel.SaveFromJsonAsync(editorStateJson);
        }
        finally
        {
            _isSaving = false;
            SetLoadingState(false);
        }
    }

    /// <summary>
    /// Uploads through the view model, then inserts the result into the editor via JavaScript. The
    /// file name and URL are serialized as a JSON object literal, so their text can't break the
    /// script.
    /// </summary>
    private async Task PickImageAsync()
    {
        var canInteract = await WaitForEditorReadyAsync();
        if (!canInteract)
        {
            return;
        }

        try
        {
            // Opening the picker makes the page disappear and reappear. Outside Android this flag
            // makes that OnAppearing skip its render so the editor content isn't replaced by
            // view-model state; Android must reload its cleared document on that appear. It is
            // cleared again when no image arrives or the upload fails.
            _skipNextAppearRender = DeviceInfo.Platform != DevicePlatform.Android;
            SetLoadingState(true, _localizer.IsEnglish ? "Uploading image..." : "正在上传图片...");
            var image = await _viewModel.PickImageAsync();
            if (image is null)
            {
                _skipNextAppearRender = false;
                SetLoadingState(false);
                return;
            }

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Readiness is checked again because the picker may have taken the page away and,
                // on Android, cleared its document.
                var readyNow = await WaitForEditorReadyAsync();
                if (!readyNow)
                {
                    return;
                }

                await EditorWebView.EvaluateJavaScriptAsync($"window.insertStickyNoteImage && window.insertStickyNoteImage({JsonSerializer.Serialize(new { fileName = image.FileName, imageUrl = image.ImageUrl })});");
                SetLoadingState(false);
            });
        }
        catch (Exception ex)
        {
            // Any failure clears the flag and overlay, logs the exception and shows a localized
            // alert instead of rethrowing.
            _skipNextAppearRender = false;
            SetLoadingState(false);
            StartupDiagnostics.Write($"{nameof(StickyNoteDetailPage)}.{nameof(PickImageAsync)}", ex);
            await ShowAlertAsync(
                _localizer.IsEnglish ? "Unable to upload image" : "无法上传图片",
                _localizer.IsEnglish ? "The image could not be uploaded right now. Please try again." : "当前无法上传图片，请稍后再试。");
        }
    }

    /// <summary>
    /// The WebView returns the script's string result JSON-quoted; it is unquoted first, then
    /// decoded from Base64 where possible. An unready editor yields an empty string, which is
    /// returned as is.
    /// </summary>
    private async Task<string> GetEditorStateJsonAsync()
    {
        var ready = await WaitForEditorReadyAsync();
        if (!ready)
        {
            return string.Empty;
        }

        var result = await MainThread.InvokeOnMainThreadAsync(() => EditorWebView.EvaluateJavaScriptAsync("window.getStickyNoteEditorStateJson && window.getStickyNoteEditorStateJson();"));
        var rawValue = DecodeJavaScriptString(result);
        return DecodeEditorPayload(rawValue ?? string.Empty);
    }

    /// <summary>
    /// Polls ProbeEditorReadyAsync every pollIntervalMs until timeoutMs runs out, returning early
    /// if a navigation sets _isWebViewReady meanwhile. With the defaults that is at most 30 probes,
    /// about three seconds plus probe time. A timeout of zero or less skips polling and returns the
    /// current flag.
    /// </summary>
    private async Task<bool> WaitForEditorReadyAsync(int timeoutMs = 3000, int pollIntervalMs = 100)
    {
        if (_isWebViewReady)
        {
            return true;
        }

        var remaining = timeoutMs;
        while (remaining > 0)
        {
            var ready = await ProbeEditorReadyAsync();
            if (ready)
            {
                _isWebViewReady = true;
                SetLoadingState(false);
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
    /// The editor counts as ready when its state-reading function exists. An inactive page, missing
    /// handler or null source answers false without touching the WebView, and any script error also
    /// reads as not ready.
    /// </summary>
    private async Task<bool> ProbeEditorReadyAsync()
    {
        if (!_isActive || Handler is null || EditorWebView.Source is null)
        {
            return false;
        }

        try
        {
            var result = await MainThread.InvokeOnMainThreadAsync(() => EditorWebView.EvaluateJavaScriptAsync("typeof window.getStickyNoteEditorStateJson === 'function'"));
            var decoded = DecodeJavaScriptString(result);
            return string.Equals(decoded, "true", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Unquotes a JSON string literal, so "\"true\"" becomes true. Text that isn't a JSON string
    /// falls back to trimming whitespace and then surrounding quotes. Blank input gives an empty
    /// string.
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
            return rawValue.Trim().Trim('"');
        }
    }

    /// <summary>
    /// Valid Base64 is decoded as UTF-8. Anything else is taken as JSON text, with escaped quotes
    /// unescaped when present, so {\"a\":1} becomes {"a":1}. Each result then has its leading
    /// marker characters stripped.
    /// </summary>
    private static string DecodeEditorPayload(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return string.Empty;
        }

        try
        {
            var bytes = Convert.FromBase64String(payload);
            return SanitizeJsonPayload(Encoding.UTF8.GetString(bytes));
        }
        catch
        {
            if (payload.Contains("\\\"", StringComparison.Ordinal))
            {
                return SanitizeJsonPayload(payload.Replace("\\\"", "\""));
            }

            return SanitizeJsonPayload(payload);
        }
    }

    /// <summary>
    /// Strips only leading byte order marks, zero-width spaces, NULs and whitespace, which would
    /// stop a JSON parser at the first character; trailing text is kept.
    /// </summary>
    private static string SanitizeJsonPayload(string payload)
    {
        return (payload ?? string.Empty)
            .TrimStart('\uFEFF', '\u200B', '\0', ' ', '\t', '\r', '\n');
    }

    private async Task HandleSaveRequestedAsync()
    {
        try
        {
            await SaveAndCloseAsync();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"{nameof(StickyNoteDetailPage)}.{nameof(HandleSaveRequestedAsync)}", ex);
            await ShowAlertAsync(_localizer.IsEnglish ? "Save Failed" : "保存失败", ex.Message);
        }
    }

    private Task HandleCancelRequestedAsync()
    {
        return ClosePageAsync();
    }

    /// <summary>
    /// Tries the page's own navigation stack, then the Shell's, popping when more than the root
    /// page is present. Otherwise it falls back to relative Shell navigation to the parent route,
    /// and does nothing without a Shell.
    /// </summary>
    private async Task ClosePageAsync()
    {
        var navigation = Navigation;
        if (navigation is not null && navigation.NavigationStack?.Count > 1)
        {
            await navigation.PopAsync();
            return;
        }

        if (Shell.Current?.Navigation?.NavigationStack?.Count > 1)
        {
            await Shell.Current.Navigation.PopAsync();
            return;
        }

        if (Shell.Current is not null)
        {
            await Shell.Current.GoToAsync("..");
        }
    }

    private Task ShowAlertAsync(string title, string message)
    {
        // Alerts go through the current Shell page or else the app's main page. With neither, the
        // message is dropped and a completed task is returned.
        var page = Shell.Current?.CurrentPage ?? Application.Current?.MainPage;
        return page?.DisplayAlert(title, message, _localizer.Get("Common_Ok")) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Route text is URL-unescaped before parsing; empty GUIDs and unparsable text both give null.
    /// </summary>
    private static Guid? TryParseRouteGuid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return Guid.TryParse(Uri.UnescapeDataString(value), out var parsed) && parsed != Guid.Empty
            ? parsed
            : null;
    }

    private static DateTime? TryParseRouteDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var decoded = Uri.UnescapeDataString(value);
        // Parses with the current culture and keeps only the date part.
        return DateTime.TryParse(decoded, out var parsed)
            ? parsed.Date
            : null;
    }

    /// <summary>
    /// Keys are tried in order, and the first one present with a non-null, parsable value decides.
    /// A value that parses to an empty GUID returns null at once rather than falling through to
    /// later keys.
    /// </summary>
    private static Guid? TryReadGuid(IDictionary<string, object> query, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (!query.TryGetValue(key, out var raw) || raw is null)
            {
                continue;
            }

            if (raw is Guid guid)
            {
                return guid == Guid.Empty ? null : guid;
            }

            if (Guid.TryParse(raw.ToString(), out var parsed))
            {
                return parsed == Guid.Empty ? null : parsed;
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the same key order as TryReadGuid. A DateTimeOffset keeps its date as it stands in its
    /// own offset, and strings are unescaped before a culture-sensitive parse.
    /// </summary>
    private static DateTime? TryReadDate(IDictionary<string, object> query, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (!query.TryGetValue(key, out var raw) || raw is null)
            {
                continue;
            }

            if (raw is DateTime dateTime)
            {
                return dateTime.Date;
            }

            if (raw is DateTimeOffset dateTimeOffset)
            {
                return dateTimeOffset.Date.Date;
            }

            if (DateTime.TryParse(Uri.UnescapeDataString(raw.ToString() ?? string.Empty), out var parsed))
            {
                return parsed.Date;
            }
        }

        return null;
    }

    private static bool IsBridgeUrl(string? url)
    {
        return !string.IsNullOrWhiteSpace(url) && url.StartsWith(BridgeOrigin, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Hiding the overlay also clears its text; showing it without a message uses the localized
    /// loading text.
    /// </summary>
    private void SetLoadingState(bool isVisible, string? message = null)
    {
        LoadingOverlay.IsVisible = isVisible;
        LoadingMessageLabel.Text = isVisible
            ? message ?? (_localizer.IsEnglish ? "Loading..." : "正在加载，请稍候...")
            : string.Empty;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // A visible overlay is reset to the default loading text in the new language, dropping any
        // custom message such as the saving text, and then the editor re-renders.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApplyLocalizedChrome();
            if (LoadingOverlay.IsVisible)
            {
                SetLoadingState(true);
            }
            _ = RenderAsync();
        });
    }

    private void OnHandlerChanged(object? sender, EventArgs e)
    {
        // Replays a render that was deferred for lack of a handler, but only while the page is
        // active.
        if (!_isRenderPending || !_isActive || Handler is null)
        {
            return;
        }

        MainThread.BeginInvokeOnMainThread(() => _ = RenderAsync());
    }

    private void OnThemeSelectionChanged(object? sender, EventArgs e)
    {
        // Recolors the chrome and re-renders the editor on the main thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApplyChromeTheme();
            _ = RenderAsync();
        });
    }

    private void ApplyLocalizedChrome()
    {
        // The title comes from the view model, so it is current only after InitializeAsync has
        // run.
        Title = _viewModel.Title;
        PageChrome.LeadingText = _localizer.IsEnglish ? "Cancel" : "取消";
        SaveActionButton.Text = _localizer.IsEnglish ? "Save" : "保存";
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
        => await HandleSaveRequestedAsync();

    /// <summary>
    /// Copies the preferred chrome theme's colors and brushes onto the page and its chrome; runs at
    /// construction, on each appearance and on theme changes.
    /// </summary>
    private void ApplyChromeTheme()
    {
        var theme = TimepageChromeThemeCatalog.GetPreferredTheme();

        BackgroundColor = theme.Background;
        PageChrome.PageBackgroundBrush = theme.CreatePageBrush();
        PageChrome.TopBarBackgroundBrush = theme.CreateTopBarBrush();
        PageChrome.TopBarStrokeBrush = theme.CreateTopBarStrokeBrush();
        PageChrome.TopBarTitleColor = theme.Text;
        PageChrome.TopBarSubtitleColor = theme.Muted;
        PageChrome.TopBarButtonBackgroundColor = theme.CardAlt;
        PageChrome.TopBarButtonTextColor = theme.Text;
    }
}
