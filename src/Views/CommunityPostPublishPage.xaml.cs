/*
 * Hosts a post editor inside a WebView and keeps it in step with the community view model. The
 * page serializes the view model's shell state plus the client context to JSON. On Android it
 * rebuilds the whole HTML document with that state embedded; elsewhere it loads one document and
 * pushes each new state into it by script. The document replies by navigating to URLs under a
 * bridge prefix, which the Navigating handler cancels and dispatches as refresh, close, publish or
 * pickImage actions. Lifecycle events, view-model events and RenderAsync share flags (_isActive,
 * _isWebViewReady, _isRendering, _isRenderPending) so early or overlapping renders are deferred
 * and replayed once.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Web;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using TodoReminderApp.Controls;
using TodoReminderApp.Models;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

public partial class CommunityPostPublishPage : ContentPage, IQueryAttributable
{
    /// <summary>
    /// Navigations whose URL starts with this prefix, compared case-insensitively, are treated as
    /// messages from the editor and are never really loaded.
    /// </summary>
    private const string BridgeOrigin = "https://app.communitypublish.local/bridge";
    private const string EditPostIdQueryKey = "EditPostId";
    private readonly CommunityViewModel _viewModel;
    private readonly CommunityService _communityService;
    private readonly LocalizationService _localizer = LocalizationService.Instance;

    /// <summary>
    /// When set, the page edits that post instead of creating one. This changes the title, the
    /// loading text, which view-model call saves, and the fallback route in ClosePageAsync.
    /// </summary>
    private int? _editPostId;
    private bool _isInitialized;
    private bool _isActive;
    private bool _isRendering;
    /// <summary>
    /// Set whenever a render is refused because the page is not ready or another render is running.
    /// The finally blocks of RenderAsync and OnHandlerChanged replay it.
    /// </summary>
    private bool _isRenderPending;
    private bool _isWebViewReady;
    private bool _handlersAttached;
    private bool _isClosing;
    /// <summary>
    /// Set while the native image picker is open, so the disappear/appear pair it can cause neither
    /// tears down the Android document nor reloads state. The next OnAppearing or a failure path in
    /// PickImageAsync clears it.
    /// </summary>
    private bool _skipNextAppearRefresh;
    /// <summary>
    /// Incremented for each Android document reload. A reload whose captured number no longer
    /// matches has been superseded and stops before touching the WebView.
    /// </summary>
    private int _documentReloadVersion;
    private static readonly TimeSpan ReturnMutationRefreshDelay = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// Web defaults give camelCase property names in the state JSON sent to the document.
    /// </summary>
    private static readonly JsonSerializerOptions ShellStateJsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    /// <summary>
    /// JSON of the last state delivered to the document; an identical JSON skips the render.
    /// Setting it to null forces the next render through.
    /// </summary>
    private string? _lastRenderedJson;

    public CommunityPostPublishPage(CommunityViewModel viewModel, CommunityService communityService)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _communityService = communityService;
        // Binding to the page itself exposes IsLoading, whose change notification is raised from
        // OnViewModelPropertyChanged.
        BindingContext = this;
        HandlerChanged += OnHandlerChanged;

        PageChrome.LeadingCommand = new Command(async () =>
        {
            await ClosePageAsync();
        });

        ApplyLocalizedChrome();
        // Fire-and-forget: _isActive is still false here, so the render call only records a
        // pending render until the page appears.
        _ = InitializeDocumentAsync();
    }

    public bool IsLoading => _viewModel.IsBusy;

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // The first key whose value is an int or parses as one wins, e.g. {"postId":"12"} with no
        // EditPostId gives 12. If no key matches, the page is in create mode.
        _editPostId = TryReadInt(query, EditPostIdQueryKey, "editPostId", "postId", "id");
        // The shell state depends on the edit id, so the cached JSON is dropped to force a render.
        _lastRenderedJson = null;
        ApplyLocalizedChrome();
        _ = RenderAsync();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _isActive = true;
        _isClosing = false;
        // On Android, OnDisappearing drops the document, so a normal return must rebuild it. A
        // return from the image picker keeps the existing document and its unsaved edits.
        if (DeviceInfo.Platform == DevicePlatform.Android && !_skipNextAppearRefresh)
        {
            _isWebViewReady = false;
            _lastRenderedJson = null;
        }
        AttachHandlers();
        ApplyLocalizedChrome();
        // Coming back from the picker skips reloading, so the editor content with the
        // just-inserted image is not replaced.
        if (_skipNextAppearRefresh)
        {
            _skipNextAppearRefresh = false;
            return;
        }
        // Data is loaded before rendering so the first state pushed reflects fresh view-model
        // data.
        await _viewModel.LoadAsync();
        await RenderAsync();
    }

    protected override void OnDisappearing()
    {
        _isActive = false;
        if (DeviceInfo.Platform == DevicePlatform.Android && !_skipNextAppearRefresh)
        {
            _isWebViewReady = false;
            _lastRenderedJson = null;
            // Clearing Source on Android releases the document; the next OnAppearing resets
            // readiness, and RenderAsync rebuilds it.
            PublishWebView.Source = null;
        }
        // Once detached, state and language events no longer trigger renders while the page is
        // hidden.
        DetachHandlers();
        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        _ = ClosePageAsync();
        // Returning true consumes the hardware back press; ClosePageAsync performs the navigation
        // itself.
        return true;
    }

    /// <summary>
    /// Outside Android, a state-less document is loaded once and state is pushed later by script.
    /// On Android, Source stays null until RenderAsync builds a document with the state embedded.
    /// </summary>
    private async Task InitializeDocumentAsync()
    {
        _isInitialized = true;
        if (DeviceInfo.Platform != DevicePlatform.Android)
        {
            PublishWebView.Source = await CommunityPostPublishHtmlDocumentBuilder.BuildAsync();
        }
        await RenderAsync();
    }

    /// <summary>
    /// Android path: each render with new state reloads the whole document through
    /// ReloadDocumentAsync. Other platforms: the state goes to the loaded document's render
    /// function as Base64. Both paths coalesce overlapping calls into one replay.
    /// </summary>
    private async Task RenderAsync()
    {
        if (_isClosing)
        {
            return;
        }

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

            // A document is loading but has not reported Navigated yet. No pending flag is needed
            // because a successful Navigated calls RenderAsync.
            if (PublishWebView.Source is not null && !_isWebViewReady)
            {
                return;
            }

            _isRendering = true;
            _isRenderPending = false;

            // Disposal errors during teardown are swallowed. Other exceptions are logged and
            // rethrown, and the finally block still replays a pending render.
            try
            {
                var stateJson = await BuildStateJsonAsync();
                // The skip applies only while a document exists, so after OnDisappearing cleared
                // Source, even identical JSON rebuilds the document.
                if (PublishWebView.Source is not null && string.Equals(_lastRenderedJson, stateJson, StringComparison.Ordinal))
                {
                    return;
                }

                await ReloadDocumentAsync(stateJson);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Write($"{nameof(CommunityPostPublishPage)}.{nameof(RenderAsync)}", ex);
                throw;
            }
            finally
            {
                _isRendering = false;

                // However many requests arrived during the render, they collapse into this single
                // replay.
                if (_isRenderPending)
                {
                    _isRenderPending = false;
                    await RenderAsync();
                }
            }

            return;
        }

        // The render function lives inside the loaded document, so the page waits for a successful
        // Navigated before pushing state.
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
            var stateJson = await BuildStateJsonAsync();
            if (string.Equals(_lastRenderedJson, stateJson, StringComparison.Ordinal))
            {
                return;
            }

            _lastRenderedJson = stateJson;
            // Base64 keeps quotes, backslashes and line breaks in the JSON from breaking the
            // single-quoted script literal; e.g. a title containing an apostrophe would otherwise
            // end the string early.
            var stateBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(stateJson));

            // The && guard makes the call do nothing if the document has not defined the function.
            await MainThread.InvokeOnMainThreadAsync(() => PublishWebView.EvaluateJavaScriptAsync(
                $"window.renderCommunityPostPublishFromBase64 && window.renderCommunityPostPublishFromBase64('{stateBase64}');"));
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"{nameof(CommunityPostPublishPage)}.{nameof(RenderAsync)}", ex);
            throw;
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

    private async Task<string> BuildStateJsonAsync()
    {
        // If the state does not serialize to an object, an empty object is used so the "client"
        // property can still be added.
        var root = JsonSerializer.SerializeToNode(_viewModel.BuildPostPublishShellState(_editPostId), ShellStateJsonOptions) as System.Text.Json.Nodes.JsonObject
                   ?? new System.Text.Json.Nodes.JsonObject();
        // The client context is stored under "client", replacing any property of that name from
        // the shell state.
        root["client"] = JsonSerializer.SerializeToNode(await _communityService.GetClientContextAsync(), ShellStateJsonOptions);
        return root.ToJsonString();
    }

    /// <summary>
    /// The source is first cleared and then reassigned in separate main-thread steps, 40 ms apart.
    /// Each step rechecks activity, the handler and the version, so leaving the page or a newer
    /// reload abandons this one. _lastRenderedJson is recorded in the first step, so later
    /// identical renders are skipped.
    /// </summary>
    private async Task ReloadDocumentAsync(string stateJson)
    {
        var reloadVersion = Interlocked.Increment(ref _documentReloadVersion);
        var source = await CommunityPostPublishHtmlDocumentBuilder.BuildAsync(stateJson);

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (!_isActive || Handler is null || reloadVersion != _documentReloadVersion)
            {
                return;
            }

            _isInitialized = true;
            // Renders now wait until the Navigated event of the new document arrives.
            _isWebViewReady = false;
            _lastRenderedJson = stateJson;
            PublishWebView.Source = null;
        });

        await Task.Delay(40);

        // A newer reload may have started during the pause.
        if (reloadVersion != _documentReloadVersion)
        {
            return;
        }

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (!_isActive || Handler is null || reloadVersion != _documentReloadVersion)
            {
                return;
            }

            PublishWebView.Source = source;
        });
    }

    /// <summary>
    /// Only bridge URLs are handled; every other navigation proceeds untouched.
    /// </summary>
    private async void OnPublishWebViewNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.Url) || !e.Url.StartsWith(BridgeOrigin, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Cancel must be set before the first await, because the async void handler returns to the
        // WebView at that point and a later assignment would not stop the navigation.
        e.Cancel = true;
        var uri = new Uri(e.Url);
        var query = HttpUtility.ParseQueryString(uri.Query);
        // A missing or unknown action matches no case and does nothing.
        var action = query["action"] ?? string.Empty;
        var shouldRender = false;

        try
        {
            switch (action)
            {
                case "refresh":
                    shouldRender = false;
                    await _viewModel.LoadAsync();
                    break;
                case "close":
                    // refresh must parse as a bool "true" (any case). The editor contents are then
                    // applied locally before closing. entityId becomes null unless it is a
                    // positive integer.
                    if (ParseBool(query["refresh"]))
                    {
                        await ApplyConfirmedReturnStateAsync(ParseNullableInt(query["entityId"]));
                        RequestReturnRefreshTargets();
                    }

                    // Set before closing so RenderAsync calls and the finally block do not render
                    // into a page being torn down.
                    _isClosing = true;
                    await ClosePageAsync();
                    break;
                case "publish":
                    await HandlePublishAsync();
                    break;
                case "pickImage":
                    await PickImageAsync();
                    break;
            }
        }
        finally
        {
            if (shouldRender && !_isClosing)
            {
                await RenderAsync();
            }
        }
    }

    /// <summary>
    /// Checks run in order: editor ready, state readable, category above zero, title not blank.
    /// Each failure shows a notice and leaves the page open. A successful save requests a refresh
    /// of the community page and closes.
    /// </summary>
    private async Task HandlePublishAsync()
    {
        var isReady = await WaitForEditorReadyAsync();
        if (!isReady)
        {
            await ShowNoticeAsync(_localizer.IsEnglish ? "The editor is not ready yet." : "编辑器尚未就绪。");
            return;
        }

        var stateJson = await GetEditorStateJsonAsync();
        if (string.IsNullOrWhiteSpace(stateJson))
        {
            await ShowNoticeAsync(_localizer.IsEnglish ? "Unable to read the editor content." : "无法读取编辑器内容。");
            return;
        }

        var payload = JsonSerializer.Deserialize<CommunityPostEditorPayload>(stateJson, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });

        if (payload is null)
        {
            await ShowNoticeAsync(_localizer.IsEnglish ? "Unable to parse the post content." : "无法解析帖子内容。");
            return;
        }

        if (payload.CategoryId <= 0)
        {
            await ShowNoticeAsync(_localizer.IsEnglish ? "Category is required." : "请选择帖子分类。");
            return;
        }

        if (string.IsNullOrWhiteSpace(payload.Title))
        {
            await ShowNoticeAsync(_localizer.IsEnglish ? "Title is required." : "请输入标题。");
            return;
        }

        // The overlay text reflects whether an existing post is being saved or a new one
        // published.
        await SetEditorLoadingAsync(true, _editPostId.HasValue
            ? (_localizer.IsEnglish ? "Saving post..." : "正在保存帖子...")
            : (_localizer.IsEnglish ? "Publishing post..." : "正在发布帖子..."));
        try
        {
            CommunityActionResult result;
            if (_editPostId.HasValue)
            {
                result = await _viewModel.UpdatePostAsync(_editPostId.Value, new CommunityPostAdminUpdateRequest
                {
                    CategoryId = payload.CategoryId,
                    Title = payload.Title,
                    Content = payload.ContentHtml
                });
            }
            else
            {
                result = await _viewModel.PublishPostAsync(new CommunityPostCreateRequest
                {
                    CategoryId = payload.CategoryId,
                    Title = payload.Title,
                    Content = payload.ContentHtml
                });
            }

            // A failed save keeps the page open; a blank message means no notice is shown, but the
            // finally block still hides the overlay.
            if (!result.Success)
            {
                if (!string.IsNullOrWhiteSpace(result.Message))
                {
                    await ShowNoticeAsync(result.Message);
                }

                return;
            }

            RequestReturnRefreshTargets();
            _isClosing = true;
            await ClosePageAsync();
        }
        finally
        {
            // On success the page is closing, so the overlay is left alone. On every other path,
            // including exceptions, it is hidden.
            if (!_isClosing)
            {
                await SetEditorLoadingAsync(false);
            }
        }
    }

    /// <summary>
    /// Bridge navigations were cancelled, so their Navigated events are ignored. After a successful
    /// load on Android, RenderAsync finds the embedded JSON already recorded and skips unless the
    /// state changed meanwhile.
    /// </summary>
    private async void OnPublishWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        if (IsBridgeUrl(e.Url))
        {
            return;
        }

        if (e.Result == WebNavigationResult.Success)
        {
            _isWebViewReady = true;
            await RenderAsync();
            return;
        }

        _isWebViewReady = false;
    }

    private void AttachHandlers()
    {
        // OnAppearing can run many times, and this flag keeps each event from being subscribed
        // twice.
        if (_handlersAttached)
        {
            return;
        }

        _viewModel.StateChanged += OnCommunityStateChanged;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _localizer.LanguageChanged += OnLanguageChanged;
        _handlersAttached = true;
    }

    private void DetachHandlers()
    {
        if (!_handlersAttached)
        {
            return;
        }

        _viewModel.StateChanged -= OnCommunityStateChanged;
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _localizer.LanguageChanged -= OnLanguageChanged;
        _handlersAttached = false;
    }

    private void OnCommunityStateChanged(object? sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Clearing the cache forces a render even if the rebuilt JSON turns out identical.
            _lastRenderedJson = null;
            _ = RenderAsync();
        });
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so IsLoading is raised for
        // it as well as for IsBusy.
        if (!string.IsNullOrWhiteSpace(e.PropertyName) &&
            !string.Equals(e.PropertyName, nameof(CommunityViewModel.IsBusy), StringComparison.Ordinal))
        {
            return;
        }

        MainThread.BeginInvokeOnMainThread(() => OnPropertyChanged(nameof(IsLoading)));
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApplyLocalizedChrome();
            _lastRenderedJson = null;
            _ = RenderAsync();
        });
    }

    private void OnHandlerChanged(object? sender, EventArgs e)
    {
        // Replays a render that was deferred only because the handler was missing.
        if (!_isRenderPending || !_isActive || Handler is null)
        {
            return;
        }

        MainThread.BeginInvokeOnMainThread(() => _ = RenderAsync());
    }

    private Task ShowNoticeAsync(string message)
    {
        return DisplayAlert(_localizer.IsEnglish ? "Community" : "社区交流", message, _localizer.Get("Common_Ok"));
    }

    private void ApplyLocalizedChrome()
    {
        Title = _editPostId.HasValue
            ? (_localizer.IsEnglish ? "Edit Post" : "编辑帖子")
            : (_localizer.IsEnglish ? "Publish Post" : "发布帖子");

        PageChrome.LeadingText = _localizer.IsEnglish ? "Back" : "返回";
    }

    /// <summary>
    /// The editor must be ready before the picker opens. Cancelled picks and failed uploads reset
    /// the appear-skip flag and the overlay. Exceptions are logged and shown as a notice instead of
    /// propagating.
    /// </summary>
    private async Task PickImageAsync()
    {
        var isReady = await WaitForEditorReadyAsync();
        if (!isReady)
        {
            return;
        }

        try
        {
            // Set before the picker opens, because the picker can make the page disappear and
            // reappear.
            _skipNextAppearRefresh = true;

            var fileResult = await PickImageFileAsync();
            if (fileResult is null)
            {
                _skipNextAppearRefresh = false;
                return;
            }

            await SetEditorLoadingAsync(true, _localizer.IsEnglish ? "Uploading image..." : "正在上传图片...");
            var image = await _viewModel.UploadPostImageAsync(fileResult);
            if (image is null)
            {
                _skipNextAppearRefresh = false;
                await SetEditorLoadingAsync(false);
                return;
            }

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Readiness is rechecked after the upload, which may take a while.
                var insertReady = await WaitForEditorReadyAsync();
                if (!insertReady)
                {
                    return;
                }

                await PublishWebView.EvaluateJavaScriptAsync(
                    $"window.insertCommunityPostImage && window.insertCommunityPostImage({JsonSerializer.Serialize(new
                    {
                        fileName = image.FileName,
                        src = image.ImageUrl
                    })});");
                await SetEditorLoadingAsync(false);
            });
        }
        catch (Exception ex)
        {
            _skipNextAppearRefresh = false;
            await SetEditorLoadingAsync(false);
            StartupDiagnostics.Write($"{nameof(CommunityPostPublishPage)}.{nameof(PickImageAsync)}", ex);
            await ShowNoticeAsync(_localizer.IsEnglish ? "Unable to upload image right now." : "当前无法上传图片。");
        }
    }

    private void RequestReturnRefreshTargets()
    {
        _viewModel.RequestCommunityPageRefreshOnNextAppear();
    }

    /// <summary>
    /// Updates the view model from the editor contents rather than waiting for a server reload.
    /// When the contents cannot be read, it only logs and leaves the view model unchanged.
    /// </summary>
    private async Task ApplyConfirmedReturnStateAsync(int? entityId)
    {
        var payload = await TryReadEditorPayloadAsync();
        if (payload is null)
        {
            StartupDiagnostics.Write(
                $"{nameof(CommunityPostPublishPage)}.{nameof(ApplyConfirmedReturnStateAsync)}",
                $"Skipped local return state. EditPostId={_editPostId?.ToString(CultureInfo.InvariantCulture) ?? "<new>"}, EntityId={entityId?.ToString(CultureInfo.InvariantCulture) ?? "<null>"}");
            return;
        }

        // An edit updates the known post; a new post uses the entityId reported by the document,
        // which may be null.
        if (_editPostId.HasValue)
        {
            _viewModel.ApplyConfirmedUpdatedPost(
                _editPostId.Value,
                new CommunityPostAdminUpdateRequest
                {
                    CategoryId = payload.CategoryId,
                    Title = payload.Title,
                    Content = payload.ContentHtml
                },
                ReturnMutationRefreshDelay);
            return;
        }

        _viewModel.ApplyConfirmedPublishedPost(
            entityId,
            new CommunityPostCreateRequest
            {
                CategoryId = payload.CategoryId,
                Title = payload.Title,
                Content = payload.ContentHtml
            },
            ReturnMutationRefreshDelay);
    }

    /// <summary>
    /// Returns null for an empty or unparsable state, a category of zero or less, a blank title, or
    /// any exception. Otherwise the title is trimmed and null content becomes empty.
    /// </summary>
    private async Task<CommunityPostEditorPayload?> TryReadEditorPayloadAsync()
    {
        try
        {
            var stateJson = await GetEditorStateJsonAsync();
            if (string.IsNullOrWhiteSpace(stateJson))
            {
                return null;
            }

            var payload = JsonSerializer.Deserialize<CommunityPostEditorPayload>(stateJson, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (payload is null || payload.CategoryId <= 0 || string.IsNullOrWhiteSpace(payload.Title))
            {
                return null;
            }

            payload.Title = payload.Title.Trim();
            payload.ContentHtml ??= string.Empty;
            return payload;
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"{nameof(CommunityPostPublishPage)}.{nameof(TryReadEditorPayloadAsync)}", ex);
            return null;
        }
    }

    private async Task<FileResult?> PickImageFileAsync()
    {
        // On some Windows builds, the photo picker needs a tiny delay after a WebView bridge navigation.
        // Without it, the native picker can return a catchable pick cancellation even though the user selected a file.
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            await Task.Delay(80);
        }

        return await MainThread.InvokeOnMainThreadAsync(() => _viewModel.PickPostImageFileAsync());
    }

    /// <summary>
    /// Returns an empty string when the editor never becomes ready. The script result is first
    /// unwrapped as a JavaScript string, then decoded from Base64.
    /// </summary>
    private async Task<string> GetEditorStateJsonAsync()
    {
        var isReady = await WaitForEditorReadyAsync();
        if (!isReady)
        {
            return string.Empty;
        }

        var rawValue = DecodeJavaScriptString(
            await MainThread.InvokeOnMainThreadAsync(() =>
                PublishWebView.EvaluateJavaScriptAsync("window.getCommunityPostPublishStateJson && window.getCommunityPostPublishStateJson();"))
            ?? string.Empty);

        return DecodeEditorPayload(rawValue);
    }

    /// <summary>
    /// Polls ProbeEditorReadyAsync every pollIntervalMs until timeoutMs is used up, at most 30
    /// probes with the defaults. It also stops early if the Navigated handler sets the flag
    /// meanwhile. Probe time is not counted, so real waiting can exceed three seconds.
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
            var isReady = await ProbeEditorReadyAsync();
            if (isReady)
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

    private async Task<bool> ProbeEditorReadyAsync()
    {
        // Without an active page, a handler and a document, there is nothing to evaluate, so it
        // reports not ready.
        if (!_isActive || Handler is null || PublishWebView.Source is null)
        {
            return false;
        }

        try
        {
            var ready = DecodeJavaScriptString(
                await MainThread.InvokeOnMainThreadAsync(() =>
                    PublishWebView.EvaluateJavaScriptAsync("typeof window.getCommunityPostPublishStateJson === 'function'")) ?? string.Empty);
            // The result may come back quoted; after decoding, only "true" in any case counts as
            // ready.
            return string.Equals(ready, "true", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private async Task SetEditorLoadingAsync(bool visible, string? text = null)
    {
        // Without a document there is no overlay to toggle. Script errors are swallowed so overlay
        // failures never interrupt publishing or uploading.
        if (PublishWebView.Source is null)
        {
            return;
        }

        try
        {
            var loadingText = text ?? (_localizer.IsEnglish ? "Loading..." : "正在加载...");
            var visibleScript = visible ? "true" : "false";
            await MainThread.InvokeOnMainThreadAsync(() =>
                PublishWebView.EvaluateJavaScriptAsync($"window.setCommunityPostPublishLoading && window.setCommunityPostPublishLoading({visibleScript}, {JsonSerializer.Serialize(loadingText)});"));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tries the page's own navigation stack, then Shell's, then routes by mode: post detail for an
    /// edit, the community root for a new post. If both pops fail and there is no Shell, nothing
    /// happens.
    /// </summary>
    private async Task ClosePageAsync()
    {
        if (await TryPopNavigationAsync(Navigation, nameof(Navigation)))
        {
            return;
        }

        if (await TryPopNavigationAsync(Shell.Current?.Navigation, "ShellNavigation"))
        {
            return;
        }

        if (Shell.Current is not null)
        {
            if (_editPostId.HasValue)
            {
                await Shell.Current.GoToAsync($"community/post-detail?PostId={Uri.EscapeDataString(_editPostId.Value.ToString(CultureInfo.InvariantCulture))}");
            }
            else
            {
                await Shell.Current.GoToAsync("///CommunityPage");
            }
        }
    }

    private async Task<bool> TryPopNavigationAsync(INavigation? navigation, string source)
    {
        // A stack of one page has nothing to pop. A null stack makes the lifted comparison false,
        // so PopAsync is still attempted.
        if (navigation is null || navigation.NavigationStack?.Count <= 1)
        {
            return false;
        }

        try
        {
            await navigation.PopAsync();
            return true;
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"{nameof(CommunityPostPublishPage)}.{nameof(ClosePageAsync)}.{source}", ex);
            return false;
        }
    }

    private static bool IsBridgeUrl(string? url)
        => !string.IsNullOrWhiteSpace(url) && url.StartsWith(BridgeOrigin, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// bool.TryParse accepts "true"/"false" in any case; values such as "1" or "yes" yield the
    /// fallback.
    /// </summary>
    private static bool ParseBool(string? value, bool fallback = false)
        => bool.TryParse(value, out var parsed) ? parsed : fallback;

    /// <summary>
    /// Non-positive values count as absent, e.g. "0" gives null and "42" gives 42.
    /// </summary>
    private static int? ParseNullableInt(string? value)
        => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed > 0
            ? parsed
            : null;

    private static int? TryReadInt(IDictionary<string, object> query, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (!query.TryGetValue(key, out var value) || value is null)
            {
                continue;
            }

            if (value is int intValue)
            {
                return intValue;
            }

            // Non-int values are converted with ToString and URL-unescaped first, so a long 5 or
            // the string "12" parse to 5 and 12.
            if (int.TryParse(Uri.UnescapeDataString(value.ToString() ?? string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                return parsed;
            }
        }

        return null;
    }

    /// <summary>
    /// WebView script results may arrive as JSON-quoted strings. "\"abc\"" becomes abc, unquoted
    /// text is returned trimmed, and invalid JSON has its outer quotes stripped instead.
    /// </summary>
    private static string DecodeJavaScriptString(string rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return string.Empty;
        }

        var trimmed = rawValue.Trim();
        if (trimmed.Length < 2 || trimmed[0] != '"' || trimmed[^1] != '"')
        {
            return trimmed;
        }

        try
        {
            return JsonSerializer.Deserialize<string>(trimmed) ?? trimmed;
        }
        catch
        {
            return trimmed.Trim('"');
        }
    }

    /// <summary>
    /// Expects Base64-encoded UTF-8 JSON. Input that is not Base64 is treated as raw JSON, with \"
    /// sequences unescaped when the text came back escaped.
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
            return SanitizeJsonPayload(System.Text.Encoding.UTF8.GetString(bytes));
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
    /// Removes leading BOM, zero-width space, NUL and whitespace characters; trailing characters
    /// are kept.
    /// </summary>
    private static string SanitizeJsonPayload(string payload)
        => (payload ?? string.Empty).TrimStart('\uFEFF', '\u200B', '\0', ' ', '\t', '\r', '\n');

    /// <summary>
    /// Filled case-insensitively from the editor JSON. Missing fields leave CategoryId at 0 and
    /// Title empty, and both are rejected by the validation.
    /// </summary>
    private sealed class CommunityPostEditorPayload
    {
        public int CategoryId { get; set; }
        public string Title { get; set; } = string.Empty;
        public string ContentHtml { get; set; } = string.Empty;
    }
}
