/*
 * Hosts the community screen as a WebView-rendered HTML document and keeps it in step with the
 * CommunityViewModel state. Data flows one way as JSON: BuildStateJsonAsync merges the view
 * model's render state with the client context, and RenderAsync pushes that JSON into the page
 * through script calls, in chunks on WinUI. The page talks back by navigating to bridge URLs,
 * which OnCommunityWebViewNavigating cancels and turns into view model actions, Shell navigation
 * or confirmation dialogs. Shared flags (_isInitialized, _isActive, _isWebViewReady, _isRendering,
 * _isRenderPending, _lastRenderedJson) coordinate lifecycle events, handler changes and reloads so
 * that renders run one at a time and only into a document whose script is ready. On Android the
 * document is dropped on disappearing and rebuilt on the next appearance.
 */
using System.Collections.Specialized;
using System.Text.Json;
using System.Globalization;
using System.Text.Json.Nodes;
using TodoReminderApp.Services;
using TodoReminderApp.Models;
using TodoReminderApp.ViewModels;
using Microsoft.Maui.ApplicationModel;

namespace TodoReminderApp.Views;

public partial class CommunityPage : ContentPage
{
    /// <summary>
    /// Prefix that marks a navigation as a message from the page's script rather than a real page
    /// load; OnCommunityWebViewNavigating and IsBridgeUrl both match it case-insensitively.
    /// </summary>
    private const string BridgeOrigin = "https://app.community.local/bridge";
    /// <summary>
    /// Maximum characters of Base64 state per script call in the chunked WinUI transfer.
    /// </summary>
    private const int CommunityStateChunkSize = 24000;
    /// <summary>
    /// Web defaults give camelCase property names, shared by the render state JSON and the UI
    /// restore JSON sent to the page.
    /// </summary>
    private static readonly JsonSerializerOptions ShellStateJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly CommunityViewModel _viewModel;
    private readonly CommunityService _communityService;
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    /// <summary>
    /// Set once a document load has been scheduled, or right away on Android; until then
    /// RenderAsync only records a pending render.
    /// </summary>
    private bool _isInitialized;
    private bool _isActive;
    /// <summary>
    /// _isRendering lets one render run at a time, and _isRenderPending records a render requested
    /// while blocked so the finally block of RenderAsync runs one follow-up pass.
    /// </summary>
    private bool _isRendering;
    private bool _isRenderPending;
    /// <summary>
    /// True only after ProbeCommunityReadyAsync has seen the page's render function; cleared
    /// whenever the document or the WebView handler is replaced.
    /// </summary>
    private bool _isWebViewReady;
    private bool _hasAppearedOnce;
    /// <summary>
    /// Incremented by each ReloadDocumentAsync; a reload whose captured value no longer matches
    /// stops, so only the newest reload sets Source.
    /// </summary>
    private int _documentReloadVersion;
    /// <summary>
    /// Counts readiness timeouts since the last successful probe; while nonzero, chunked transfers
    /// are logged.
    /// </summary>
    private int _communityReadyTimeoutCount;
    /// <summary>
    /// Last JSON delivered to the page; an equal string skips the render, and null forces the next
    /// render through.
    /// </summary>
    private string? _lastRenderedJson;
    /// <summary>
    /// Tab, category, admin tab and scroll position captured from a bridge query, kept until
    /// RestorePendingUiStateAsync replays them after the next document load.
    /// </summary>
    private CommunityUiRestoreState? _pendingUiRestoreState;

    public CommunityPage(CommunityViewModel viewModel, CommunityService communityService)
    {
        InitializeComponent();

        _viewModel = viewModel;
        _communityService = communityService;
        BindingContext = _viewModel;
        HandlerChanged += OnHandlerChanged;
        CommunityWebView.HandlerChanged += OnCommunityWebViewHandlerChanged;
        _viewModel.StateChanged += OnStateChanged;
        // Fire-and-forget; the page is not active yet, so any RenderAsync reached here only marks
        // a render as pending for OnAppearing.
        _ = InitializeDocumentAsync();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _isActive = true;

        // OnDisappearing cleared Source on Android, so readiness and the last JSON no longer
        // describe a live document.
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            _isWebViewReady = false;
            _lastRenderedJson = null;
        }

        // Reads and clears a refresh request set elsewhere; fetchLatestOnReturn says whether fresh
        // data should be loaded first.
        var shouldRefreshOnReturn = _viewModel.ConsumeCommunityPageRefreshRequest(out var fetchLatestOnReturn);
        // && binds tighter than ||: true on a first appearance that has no pending refresh, or any
        // time the bootstrap data has not loaded yet.
        var shouldFetchOnFirstAppear = !_hasAppearedOnce && !shouldRefreshOnReturn || !_viewModel.HasLoadedBootstrap;
        _hasAppearedOnce = true;

        if (shouldRefreshOnReturn)
        {
            // The refresh path handles fetching and rendering itself and keeps any pending UI
            // restore state, so the steps below are skipped.
            await RefreshOnReturnAsync(fetchLatestOnReturn);
            return;
        }

        // A plain appearance has nothing to restore, so stale restore state from an earlier action
        // is dropped.
        _pendingUiRestoreState = null;

        if (shouldFetchOnFirstAppear)
        {
            await _viewModel.LoadAsync();
        }

        await RenderAsync();
    }

    protected override void OnDisappearing()
    {
        _isActive = false;
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            // Release the WebView; OnAppearing will rebuild the document next time.
            _isWebViewReady = false;
            _lastRenderedJson = null;
            CommunityWebView.Source = null;
        }
        base.OnDisappearing();
    }

    private async Task InitializeDocumentAsync()
    {
        // Android loads no document here; RenderAsync builds one through ReloadDocumentAsync once
        // the page is active.
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            _isInitialized = true;
            await RenderAsync();
            return;
        }

        await ReloadDocumentAsync();
        await RenderAsync();
    }

    private async Task HardReloadPageAsync(bool fetchLatest)
    {
        if (fetchLatest)
        {
            await _viewModel.LoadAsync();
        }

        await ReloadDocumentAsync();
    }

    private async Task RefreshOnReturnAsync(bool fetchLatest)
    {
        if (fetchLatest)
        {
            await _viewModel.LoadAsync();
        }

        // Fast path only when a live, ready document exists: clearing _lastRenderedJson forces a
        // render even if the JSON is unchanged, and the restore state is then discarded. Otherwise
        // a full reload runs and OnCommunityWebViewNavigated applies the restore state after the
        // new page loads.
        if (_isInitialized && _isActive && Handler is not null && _isWebViewReady && CommunityWebView.Source is not null)
        {
            _lastRenderedJson = null;
            await RenderAsync();
            _pendingUiRestoreState = null;
            return;
        }

        await ReloadDocumentAsync();
    }

    private async Task ReloadDocumentAsync(string? stateJson = null)
    {
        // Interlocked gives each overlapping reload its own version; every later step compares
        // against the field to see whether a newer reload has started.
        var reloadVersion = Interlocked.Increment(ref _documentReloadVersion);
        // Only the non-WinUI path embeds the initial state in the HTML; on WinUI the state arrives
        // through the chunked script transfer after load, so no state is built here.
        var embedInitialState = !ShouldUseStaticCommunityShell();
        var initialStateJson = embedInitialState
            ? stateJson ?? await BuildStateJsonAsync()
            : stateJson;
        var source = await CommunityHtmlDocumentBuilder.BuildAsync(initialStateJson, embedInitialState);
        // WinUI assigns the new source directly after the version check, logging the sizes
        // involved.
        if (ShouldUseStaticCommunityShell())
        {
            StartupDiagnostics.Write($"{nameof(CommunityPage)}.{nameof(ReloadDocumentAsync)}",
                $"ReloadVersion={reloadVersion}, EmbedInitialState={embedInitialState}, RequestedStateJsonLength={stateJson?.Length ?? -1}, HtmlLength={source.Html?.Length ?? 0}");
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (reloadVersion != _documentReloadVersion)
                {
                    return;
                }

                _isInitialized = true;
                _isWebViewReady = false;
                _lastRenderedJson = null;
                CommunityWebView.Source = source;
            });
            return;
        }

        // Other platforms first clear Source and wait 40 ms before assigning the new document,
        // with the version checked again after each await so an overtaken reload never sets
        // Source.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (reloadVersion != _documentReloadVersion)
            {
                return;
            }

            _isInitialized = true;
            _isWebViewReady = false;
            _lastRenderedJson = null;
            CommunityWebView.Source = null;
        });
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

            CommunityWebView.Source = source;
        });
    }

    /// <summary>
    /// Android branch: checks _isRendering before waiting for readiness, and treats a null Source
    /// as a request to rebuild the document with the JSON embedded.
    /// </summary>
    private async Task RenderAsync()
    {
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            if (!_isInitialized || !_isActive || Handler is null || CommunityWebView.Handler is null)
            {
                _isRenderPending = true;
                return;
            }

            if (_isRendering)
            {
                _isRenderPending = true;
                return;
            }

            // With a null Source there is no page to probe, so the wait is skipped and the reload
            // below runs.
            if (CommunityWebView.Source is not null && !await WaitForCommunityReadyAsync())
            {
                _isRenderPending = true;
                return;
            }

            _isRendering = true;
            _isRenderPending = false;

            try
            {
                var json = await BuildStateJsonAsync();
                // Skip when the live page already shows this exact JSON.
                if (CommunityWebView.Source is not null && string.Equals(_lastRenderedJson, json, StringComparison.Ordinal))
                {
                    return;
                }

                if (CommunityWebView.Source is not null)
                {
                    // Recorded before the script call, so a concurrent render with the same JSON
                    // skips even if this call later fails.
                    _lastRenderedJson = json;
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        if (!_isActive || Handler is null)
                        {
                            return;
                        }

                        await RenderCommunityStateAsync(json);
                    });
                }
                else
                {
                    // No document loaded (after OnDisappearing, say), so the JSON is embedded in a
                    // fresh document instead of sent by script.
                    await ReloadDocumentAsync(json);
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Write($"{nameof(CommunityPage)}.{nameof(RenderAsync)}", ex);
            }
            finally
            {
                _isRendering = false;
                // A render requested while this one ran is replayed once, so the page ends on the
                // newest state.
                if (_isRenderPending)
                {
                    _isRenderPending = false;
                    await RenderAsync();
                }
            }

            return;
        }

        // Non-Android branch: readiness is awaited before the _isRendering check, and
        // _lastRenderedJson is updated only after the script call completes.
        if (!_isInitialized || !_isActive || Handler is null || CommunityWebView.Handler is null)
        {
            _isRenderPending = true;
            return;
        }

        // A timeout leaves the render pending; OnCommunityWebViewNavigated or a handler change
        // retries it later.
        if (!_isWebViewReady && !await WaitForCommunityReadyAsync())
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
            var json = await BuildStateJsonAsync();
            if (string.Equals(_lastRenderedJson, json, StringComparison.Ordinal))
            {
                return;
            }

            // The page may have been hidden while the JSON was built.
            if (!_isActive || Handler is null)
            {
                return;
            }

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (!_isActive || Handler is null)
                {
                    return;
                }

                await RenderCommunityStateAsync(json);
                _lastRenderedJson = json;
            });
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"{nameof(CommunityPage)}.{nameof(RenderAsync)}", ex);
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
    /// Handles every navigation; only URLs starting with BridgeOrigin are treated as commands,
    /// anything else loads normally.
    /// </summary>
    private async void OnCommunityWebViewNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.Url) || !e.Url.StartsWith(BridgeOrigin, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Cancelling keeps the WebView on the current document; the URL only carries the command
        // and its arguments in the query string.
        e.Cancel = true;

        var uri = new Uri(e.Url);
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        var action = query["action"] ?? string.Empty;
        // Actions that leave the page or run their own refresh set this to false; every other
        // action, unknown ones included, re-renders in the finally block, even when the action
        // throws.
        var shouldRender = true;

        try
        {
            switch (action)
            {
                case "refresh":
                    await _viewModel.LoadAsync();
                    break;

                case "openPost":
                    shouldRender = false;
                    if (TryParseInt(query["id"], out var postId) && Shell.Current is not null)
                    {
                        // UI state and the client's like and favorite values are recorded before
                        // navigating, so this page can restore itself and the detail view starts
                        // from the values the page showed.
                        ApplyUiRestoreState(query);
                        ApplyClientPostState(query, postId);
                        var destination = $"community/post-detail?PostId={Uri.EscapeDataString(postId.ToString(CultureInfo.InvariantCulture))}";
                        await Shell.Current.GoToAsync(destination);
                    }
                    break;

                case "openPublish":
                    shouldRender = false;
                    if (Shell.Current is not null)
                    {
                        // Prefers editPostId, then id; a missing or unparseable value gives 0,
                        // which opens the publish page in create mode.
                        var editPostId = TryParseInt(query["editPostId"], out var parsedEditPostId)
                            ? parsedEditPostId
                            : TryParseInt(query["id"], out var parsedId)
                                ? parsedId
                                : 0;
                        var publishDestination = editPostId > 0
                            ? $"community/post-publish?EditPostId={Uri.EscapeDataString(editPostId.ToString(CultureInfo.InvariantCulture))}"
                            : "community/post-publish";
                        await Shell.Current.GoToAsync(publishDestination);
                    }
                    break;

                case "openPlans":
                    shouldRender = false;
                    if (Shell.Current is not null)
                    {
                        await Shell.Current.GoToAsync("///ProSubscriptionPage");
                    }
                    break;

                case "like":
                    if (TryParseInt(query["id"], out var likePostId))
                    {
                        var result = await _viewModel.ToggleLikeAsync(likePostId);
                        await HandleResultAsync(result);
                    }
                    break;

                case "favorite":
                    if (TryParseInt(query["id"], out var favoritePostId))
                    {
                        var result = await _viewModel.ToggleFavoriteAsync(favoritePostId);
                        await HandleResultAsync(result);
                    }
                    break;

                // The comment text arrives already URL-decoded by ParseQueryString; an empty value
                // is passed through to the view model as is.
                case "comment":
                    if (TryParseInt(query["id"], out var commentPostId))
                    {
                        var content = query["content"] ?? string.Empty;
                        var result = await _viewModel.AddCommentAsync(commentPostId, content);
                        await HandleResultAsync(result);
                    }
                    break;

                case "publish":
                    await HandlePublishAsync(query);
                    break;

                case "saveCategory":
                    await HandleSaveCategoryAsync(query);
                    break;

                case "deleteCategory":
                    if (TryParseInt(query["id"], out var deleteCategoryId))
                    {
                        var result = await _viewModel.DeleteCategoryAsync(deleteCategoryId);
                        await HandleResultAsync(result);
                    }
                    break;

                case "updatePost":
                    await HandleUpdatePostAsync(query);
                    break;

                case "deletePost":
                    // The delete flow re-renders through RefreshOnReturnAsync, or not at all on
                    // failure or cancel.
                    shouldRender = false;
                    await HandleDeletePostAsync(query);
                    break;

                case "updateUser":
                    await HandleUpdateUserAsync(query);
                    break;

                case "saveNotificationChannels":
                    await HandleSaveNotificationChannelsAsync(query);
                    break;
            }
        }
        finally
        {
            if (shouldRender)
            {
                await RenderAsync();
            }
        }
    }

    private async Task HandlePublishAsync(NameValueCollection query)
    {
        // Without a numeric categoryId the user gets a localized notice and nothing is sent.
        if (!TryParseInt(query["categoryId"], out var categoryId))
        {
            await ShowNoticeAsync(_localizer.IsEnglish ? "Category is required." : "请选择帖子分类。");
            return;
        }

        var result = await _viewModel.PublishPostAsync(new CommunityPostCreateRequest
        {
            CategoryId = categoryId,
            Title = query["title"] ?? string.Empty,
            Content = query["content"] ?? string.Empty
        });

        await HandleResultAsync(result);
    }

    private async Task HandleSaveCategoryAsync(NameValueCollection query)
    {
        // Missing fields get defaults: id and sortOrder 0, empty name and slug, a fixed accent
        // color, and enabled unless isEnabled parses to false.
        var result = await _viewModel.SaveCategoryAsync(new CommunityCategoryUpsertRequest
        {
            Id = ParseInt(query["id"]),
            Name = query["name"] ?? string.Empty,
            Slug = query["slug"] ?? string.Empty,
            AccentColor = query["accentColor"] ?? "#2563EB",
            SortOrder = ParseInt(query["sortOrder"]),
            IsEnabled = ParseBool(query["isEnabled"], true)
        });

        await HandleResultAsync(result);
    }

    private async Task HandleUpdatePostAsync(NameValueCollection query)
    {
        if (!TryParseInt(query["id"], out var postId))
        {
            return;
        }

        // Only fields that parse are set on the request, so absent or malformed values leave those
        // properties unset.
        var request = new CommunityPostAdminUpdateRequest();

        if (TryParseInt(query["categoryId"], out var categoryId))
        {
            request.CategoryId = categoryId;
        }

        if (TryParseNullableBool(query["isPinned"], out var isPinned))
        {
            request.IsPinned = isPinned;
        }

        if (TryParseNullableBool(query["isPublished"], out var isPublished))
        {
            request.IsPublished = isPublished;
        }

        var result = await _viewModel.UpdatePostAsync(postId, request);
        await HandleResultAsync(result);
    }

    private async Task HandleUpdateUserAsync(NameValueCollection query)
    {
        if (!TryParseInt(query["id"], out var userId))
        {
            return;
        }

        // DisplayName and AvatarUrl are passed as given, so a missing key leaves them null.
        var request = new CommunityUserAdminUpdateRequest
        {
            DisplayName = query["displayName"],
            AvatarUrl = query["avatarUrl"]
        };

        if (TryParseNullableBool(query["isAdmin"], out var isAdmin))
        {
            request.IsAdmin = isAdmin;
        }

        if (TryParseNullableBool(query["isPro"], out var isPro))
        {
            request.IsPro = isPro;
        }

        if (TryParseNullableBool(query["isActive"], out var isActive))
        {
            request.IsActive = isActive;
        }

        var result = await _viewModel.UpdateUserAsync(userId, request);
        await HandleResultAsync(result);
    }

    private async Task HandleSaveNotificationChannelsAsync(NameValueCollection query)
    {
        // The payload is URL-escaped Base64 of UTF-8 JSON; undecodable or blank input ends the
        // action quietly.
        var decoded = DecodeBase64JsonPayload(query["payload"]);
        if (string.IsNullOrWhiteSpace(decoded))
        {
            return;
        }

        CommunityNotificationChannelUpdateRequest? request;
        try
        {
            // Case-insensitive names let the page send camelCase keys; malformed JSON or a JSON
            // null ends the action without a notice.
            request = JsonSerializer.Deserialize<CommunityNotificationChannelUpdateRequest>(
                decoded,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
        }
        catch (JsonException)
        {
            return;
        }

        if (request is null)
        {
            return;
        }

        var result = await _viewModel.UpdateNotificationChannelsAsync(request);
        await HandleResultAsync(result);
    }

    private async Task HandleDeletePostAsync(NameValueCollection query)
    {
        if (!TryParseInt(query["id"], out var postId))
        {
            return;
        }

        // Localized confirmation; cancelling returns before any state is touched.
        var confirmed = await DisplayAlert(
            _localizer.IsEnglish ? "Community" : "社区交流",
            _localizer.IsEnglish ? "Delete this post?" : "确认删除这篇帖子吗？",
            _localizer.IsEnglish ? "Delete" : "删除",
            _localizer.IsEnglish ? "Cancel" : "取消");

        if (!confirmed)
        {
            return;
        }

        // Captured before the delete so the reloaded page can reopen the same tab and scroll
        // position.
        ApplyUiRestoreState(query);

        var result = await _viewModel.DeletePostAsync(postId);
        await HandleResultAsync(result);
        // HandleResultAsync has shown any failure message; the restore state is dropped since no
        // reload follows.
        if (!result.Success)
        {
            _pendingUiRestoreState = null;
            return;
        }

        // Sets the refresh request and reads it back at once, so fetchLatestOnReturn comes from
        // the view model's own setting and the flag is not left for the next OnAppearing.
        _viewModel.RequestCommunityPageRefreshOnNextAppear();
        if (!_viewModel.ConsumeCommunityPageRefreshRequest(out var fetchLatestOnReturn))
        {
            _pendingUiRestoreState = null;
            return;
        }

        await RefreshOnReturnAsync(fetchLatestOnReturn);
    }

    private async Task HandleResultAsync(CommunityActionResult result)
    {
        // Successful actions stay silent, and failures without a message show nothing.
        if (!result.Success && !string.IsNullOrWhiteSpace(result.Message))
        {
            await ShowNoticeAsync(result.Message);
        }
    }

    private Task ShowNoticeAsync(string message)
        => DisplayAlert(_localizer.IsEnglish ? "Community" : "社区交流", message, _localizer.Get("Common_Ok"));

    private async void OnCommunityWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        // Bridge navigations were cancelled in OnCommunityWebViewNavigating and never change the
        // document.
        if (IsBridgeUrl(e.Url))
        {
            return;
        }

        // A failed load leaves no usable script, so readiness is cleared and the failure logged.
        if (e.Result != WebNavigationResult.Success)
        {
            _isWebViewReady = false;
            _lastRenderedJson = null;
            StartupDiagnostics.Write(
                $"{nameof(CommunityPage)}.{nameof(OnCommunityWebViewNavigated)}",
                $"WebView navigation failed. Result={e.Result}, Url={e.Url ?? "<null>"}");
            return;
        }

        // If the script never becomes ready the render stays pending for the next handler change
        // or appearance.
        if (!await WaitForCommunityReadyAsync())
        {
            _isRenderPending = true;
            return;
        }

        // Rendering runs before the restore, so the restored tab and scroll apply to a page that
        // has the current state.
        await RenderAsync();
        await RestorePendingUiStateAsync();
    }

    private async Task<string> BuildStateJsonAsync()
    {
        // A render state that does not serialize to a JSON object falls back to an empty object,
        // so the "client" property can always be added.
        var state = JsonSerializer.SerializeToNode(_viewModel.BuildRenderState(), ShellStateJsonOptions) as JsonObject
            ?? new JsonObject();
        var client = await _communityService.GetClientContextAsync();
        state["client"] = JsonSerializer.SerializeToNode(client, ShellStateJsonOptions);
        return state.ToJsonString();
    }

    private async Task RenderCommunityStateAsync(string json)
    {
        // Base64 holds only letters, digits, '+', '/' and '=', so the string can sit inside a
        // single-quoted script literal with no escaping.
        var stateBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));
        if (ShouldUseStaticCommunityShell())
        {
            await RenderCommunityStateChunkedAsync(stateBase64, json.Length);
            return;
        }

        // The "window.fn &&" guard turns the call into a no-op if the page has not defined the
        // function.
        await CommunityWebView.EvaluateJavaScriptAsync($"window.renderCommunityFromBase64 && window.renderCommunityFromBase64('{stateBase64}');");
    }

    private async Task RenderCommunityStateChunkedAsync(string stateBase64, int jsonLength)
    {
        // Ceiling division: a Base64 length of 50000 gives (50000 + 23999) / 24000 = 3 chunks of
        // 24000, 24000 and 2000; Math.Max keeps the count at least 1 for an empty string.
        var totalChunks = Math.Max(1, (stateBase64.Length + CommunityStateChunkSize - 1) / CommunityStateChunkSize);
        // Sizes are logged for large payloads (120000 Base64 characters or more) or after any
        // readiness timeout since the last success.
        if (stateBase64.Length >= 120_000 || _communityReadyTimeoutCount > 0)
        {
            StartupDiagnostics.Write(
                $"{nameof(CommunityPage)}.{nameof(RenderCommunityStateChunkedAsync)}",
                $"JsonLength={jsonLength}, Base64Length={stateBase64.Length}, ChunkSize={CommunityStateChunkSize}, ChunkCount={totalChunks}");
        }

        // Begin, append and commit must run in this order; each call is awaited so chunks arrive
        // in sequence.
        await CommunityWebView.EvaluateJavaScriptAsync("window.beginCommunityStateTransfer && window.beginCommunityStateTransfer();");
        for (var offset = 0; offset < stateBase64.Length; offset += CommunityStateChunkSize)
        {
            var length = Math.Min(CommunityStateChunkSize, stateBase64.Length - offset);
            var chunk = stateBase64.Substring(offset, length);
            await CommunityWebView.EvaluateJavaScriptAsync($"window.appendCommunityStateChunk && window.appendCommunityStateChunk('{chunk}');");
        }

        await CommunityWebView.EvaluateJavaScriptAsync("window.commitCommunityStateTransfer && window.commitCommunityStateTransfer();");
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // The event may be raised off the UI thread; clearing the last JSON makes the render go
        // through even when the JSON is unchanged.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _lastRenderedJson = null;
            _ = RenderAsync();
        });
    }

    private void OnHandlerChanged(object? sender, EventArgs e)
    {
        if (!_isActive || Handler is null)
        {
            return;
        }

        // Re-render only when something is outstanding: a pending render or a document not yet
        // confirmed ready.
        if (_isRenderPending || !_isWebViewReady)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _ = RenderAsync();
            });
        }
    }

    private void OnCommunityWebViewHandlerChanged(object? sender, EventArgs e)
    {
        if (!_isActive || CommunityWebView.Handler is null)
        {
            return;
        }

        // A new native WebView cannot be assumed to hold the old document's script or content.
        _isWebViewReady = false;
        _lastRenderedJson = null;

        // Renders again if a render was waiting or a document was already set up.
        if (_isRenderPending || _isInitialized)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _ = RenderAsync();
            });
        }
    }

    /// <summary>
    /// Polls every pollIntervalMs until timeoutMs runs out: the defaults give up to 30 probes over
    /// about 3 seconds plus probe time. Returns true as soon as a probe succeeds or another caller
    /// has marked the view ready.
    /// </summary>
    private async Task<bool> WaitForCommunityReadyAsync(int timeoutMs = 3000, int pollIntervalMs = 100)
    {
        if (_isWebViewReady)
        {
            return true;
        }

        var remaining = timeoutMs;
        while (remaining > 0)
        {
            if (await ProbeCommunityReadyAsync())
            {
                _isWebViewReady = true;
                _communityReadyTimeoutCount = 0;
                return true;
            }

            await Task.Delay(pollIntervalMs);
            // Another concurrent wait may have confirmed readiness during the delay.
            if (_isWebViewReady)
            {
                return true;
            }

            remaining -= pollIntervalMs;
        }

        // A timeout raises the counter and logs a DOM snapshot for diagnosis.
        if (!_isWebViewReady)
        {
            _communityReadyTimeoutCount++;
            await LogCommunityWebViewDiagnosticAsync($"WaitForCommunityReadyAsync.Timeout#{_communityReadyTimeoutCount}");
        }

        return _isWebViewReady;
    }

    private async Task<bool> ProbeCommunityReadyAsync()
    {
        // No probe without an active page, both handlers and a loaded Source; false makes the
        // caller keep polling.
        if (!_isActive || Handler is null || CommunityWebView.Handler is null || CommunityWebView.Source is null)
        {
            return false;
        }

        try
        {
            // The script result is a string; DecodeJavaScriptString strips JSON quoting so "true"
            // compares equal whether or not it arrived quoted.
            var raw = await MainThread.InvokeOnMainThreadAsync(() =>
                CommunityWebView.EvaluateJavaScriptAsync("typeof window.renderCommunityFromBase64 === 'function'"));
            var decoded = DecodeJavaScriptString(raw);
            return string.Equals(decoded, "true", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private async Task LogCommunityWebViewDiagnosticAsync(string scope)
    {
        // Logs which precondition failed instead of running script on a missing page.
        if (!_isActive || Handler is null || CommunityWebView.Handler is null || CommunityWebView.Source is null)
        {
            StartupDiagnostics.Write(
                $"{nameof(CommunityPage)}.{scope}",
                $"Skipped diagnostic capture. Active={_isActive}, Handler={Handler is not null}, WebViewHandler={CommunityWebView.Handler is not null}, Source={CommunityWebView.Source is not null}");
            return;
        }

        try
        {
            var debugState = await MainThread.InvokeOnMainThreadAsync(() =>
                CommunityWebView.EvaluateJavaScriptAsync("window.getCommunityDebugStateJson && window.getCommunityDebugStateJson();"));
            // Page structure, element counts and the types of the render and debug functions are
            // collected in one JSON string.
            var snapshot = await MainThread.InvokeOnMainThreadAsync(() =>
                CommunityWebView.EvaluateJavaScriptAsync(
                    "JSON.stringify({ readyState: document.readyState, bodyChildCount: document.body ? document.body.childElementCount : -1, bodyHtmlLength: document.body && document.body.innerHTML ? document.body.innerHTML.length : 0, appHtmlLength: document.getElementById('app') && document.getElementById('app').innerHTML ? document.getElementById('app').innerHTML.length : 0, fabExists: !!document.getElementById('fab'), loadingLayerExists: !!document.getElementById('loadingLayer'), renderFunctionType: typeof window.renderCommunityFromBase64, debugFunctionType: typeof window.getCommunityDebugStateJson });"));
            StartupDiagnostics.Write(
                $"{nameof(CommunityPage)}.{scope}",
                $"DebugState={DecodeJavaScriptString(debugState) ?? "<null>"}{Environment.NewLine}DomSnapshot={DecodeJavaScriptString(snapshot) ?? "<null>"}");
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"{nameof(CommunityPage)}.{scope}", ex);
        }
    }

    /// <summary>
    /// A quoted result is read as a JSON string literal, so "\"true\"" becomes true and escaped
    /// characters are unescaped; anything else is returned trimmed, and null or blank input comes
    /// back unchanged.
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
                // Fall through to return the raw script result when the platform
                // does not expose a JSON-encoded string payload.
            }
        }

        return trimmed;
    }

    /// <summary>
    /// WinUI is the only platform that gets the static shell: state is not embedded in the HTML and
    /// is sent in chunks.
    /// </summary>
    private static bool ShouldUseStaticCommunityShell()
        => DeviceInfo.Platform == DevicePlatform.WinUI;

    /// <summary>
    /// Current-culture int parse; null, blank or non-numeric input returns false with result 0.
    /// </summary>
    private static bool TryParseInt(string? value, out int result)
    {
        return int.TryParse(value, out result);
    }

    /// <summary>
    /// Missing or malformed values become 0, such as a category with no id.
    /// </summary>
    private static int ParseInt(string? value)
    {
        return int.TryParse(value, out var result) ? result : 0;
    }

    /// <summary>
    /// Accepts "true" or "false" in any case; anything else gives the fallback.
    /// </summary>
    private static bool ParseBool(string? value, bool fallback)
    {
        return bool.TryParse(value, out var result) ? result : fallback;
    }

    private static bool TryParseNullableBool(string? value, out bool result)
    {
        return bool.TryParse(value, out result);
    }

    /// <summary>
    /// The value is percent-decoded before Base64 decoding, since characters like '+' and '/' may
    /// arrive escaped; any decoding failure yields null.
    /// </summary>
    private static string? DecodeBase64JsonPayload(string? encodedPayload)
    {
        if (string.IsNullOrWhiteSpace(encodedPayload))
        {
            return null;
        }

        try
        {
            var unescaped = Uri.UnescapeDataString(encodedPayload);
            var bytes = Convert.FromBase64String(unescaped);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Each value is passed only if it parsed; otherwise null is passed for it.
    /// </summary>
    private void ApplyClientPostState(NameValueCollection query, int postId)
    {
        bool? likedByCurrentUser = null;
        if (TryParseNullableBool(query["likedByCurrentUser"], out var parsedLiked))
        {
            likedByCurrentUser = parsedLiked;
        }

        bool? favoritedByCurrentUser = null;
        if (TryParseNullableBool(query["favoritedByCurrentUser"], out var parsedFavorited))
        {
            favoritedByCurrentUser = parsedFavorited;
        }

        int? likeCount = TryParseInt(query["likeCount"], out var parsedLikeCount) ? parsedLikeCount : null;
        int? favoriteCount = TryParseInt(query["favoriteCount"], out var parsedFavoriteCount) ? parsedFavoriteCount : null;

        _viewModel.ApplyClientPostState(
            postId,
            likedByCurrentUser: likedByCurrentUser,
            likeCount: likeCount,
            favoritedByCurrentUser: favoritedByCurrentUser,
            favoriteCount: favoriteCount);
    }

    private void ApplyUiRestoreState(NameValueCollection query)
    {
        var tab = query["tab"];
        var categoryId = query["categoryId"];
        var adminTab = query["adminTab"];
        // An unparseable scroll value becomes 0, and a negative one is clamped to 0.
        var scrollY = TryParseDouble(query["scrollY"], out var parsedScrollY) ? parsedScrollY : 0d;

        _pendingUiRestoreState = new CommunityUiRestoreState
        {
            Tab = tab,
            CategoryId = categoryId,
            AdminTab = adminTab,
            ScrollY = Math.Max(0, scrollY)
        };
    }

    /// <summary>
    /// Needs a pending state and a ready, loaded document; otherwise the state is kept for the next
    /// successful navigation.
    /// </summary>
    private async Task RestorePendingUiStateAsync()
    {
        if (_pendingUiRestoreState is null || !_isWebViewReady || CommunityWebView.Source is null)
        {
            return;
        }

        var state = _pendingUiRestoreState;
        try
        {
            // Sent in camelCase through the same Base64 script pattern as the render state.
            var stateJson = JsonSerializer.Serialize(state, ShellStateJsonOptions);
            var stateBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(stateJson));
            await MainThread.InvokeOnMainThreadAsync(() =>
                CommunityWebView.EvaluateJavaScriptAsync($"window.restoreCommunityUiStateFromBase64 && window.restoreCommunityUiStateFromBase64('{stateBase64}');"));
            // Cleared only after the script call succeeds; on an exception the state stays for a
            // later attempt.
            _pendingUiRestoreState = null;
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write($"{nameof(CommunityPage)}.{nameof(RestorePendingUiStateAsync)}", ex);
        }
    }

    private static bool IsBridgeUrl(string? url)
    {
        return !string.IsNullOrWhiteSpace(url) && url.StartsWith(BridgeOrigin, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Invariant culture, so "1234.5" parses the same in every locale, and thousands separators are
    /// allowed: "1,234.5" gives 1234.5.
    /// </summary>
    private static bool TryParseDouble(string? value, out double result)
    {
        return double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Serialized with ShellStateJsonOptions, so the page receives tab, categoryId, adminTab and
    /// scrollY; categoryId stays the raw query string.
    /// </summary>
    private sealed class CommunityUiRestoreState
    {
        public string? Tab { get; set; }
        public string? CategoryId { get; set; }
        public string? AdminTab { get; set; }
        public double ScrollY { get; set; }
    }
}
