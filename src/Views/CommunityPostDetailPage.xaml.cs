/*
 * Shows one post by serialising the view model's detail state to JSON, adding the client context
 * and passing that JSON to the HTML builder as the WebView source. Navigation sets the post id and
 * clears the cached JSON, so the next render rebuilds the document. While the page is visible,
 * each StateChanged re-renders through the dispatcher. Bridge links are cancelled and read as an
 * action with an optional commentId and content, and the page renders again afterwards unless it
 * navigated away.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using TodoReminderApp.Models;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views;

/// <summary>
/// One community post (route community/post-detail?PostId=N) in a WebView. The document embeds
/// the view model's detail state plus the client context and is rebuilt whenever that state
/// changes; the page's bridge URLs run like, favourite, comment and post actions through the
/// shared CommunityViewModel.
/// </summary>
public partial class CommunityPostDetailPage : ContentPage, IQueryAttributable
{
    /// <summary>
    /// Only URLs starting with this prefix, compared ignoring case, are handled as commands.
    /// </summary>
    private const string BridgeOrigin = "https://app.communitypostdetail.local/bridge";
    /// <summary>
    /// Web defaults write property names in camelCase, which the "strings" lookup in RenderAsync
    /// depends on.
    /// </summary>
    private static readonly JsonSerializerOptions StateJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly CommunityViewModel _viewModel;
    private readonly CommunityService _communityService;
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    private int _postId;
    /// <summary>
    /// JSON of the document now shown; null makes the next RenderAsync rebuild.
    /// </summary>
    private string? _lastRenderedJson;
    /// <summary>
    /// Strings node from the last render, read by Text; null before the first render.
    /// </summary>
    private JsonNode? _strings;

    public CommunityPostDetailPage(CommunityViewModel viewModel, CommunityService communityService)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _communityService = communityService;
        BindingContext = _viewModel;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // A missing or non-integer PostId gives 0, e.g. "12" gives 12 and "abc" gives 0.
        _postId = query.TryGetValue("PostId", out var value) && int.TryParse(value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var postId)
            ? postId
            : 0;
        _lastRenderedJson = null;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Subscribed before loading, so state changes raised during LoadAsync also re-render.
        _viewModel.StateChanged += OnStateChanged;
        // The refresh check comes first, so this post's refresh request is consumed on every
        // appearance; a full load also runs when the bootstrap was never loaded.
        if (_viewModel.ConsumePostDetailRefreshRequest(_postId) || !_viewModel.HasLoadedBootstrap)
        {
            await _viewModel.LoadAsync();
        }

        await RenderAsync();
    }

    protected override void OnDisappearing()
    {
        // The view model is shared, so a hidden page would otherwise keep rebuilding on changes
        // made elsewhere.
        _viewModel.StateChanged -= OnStateChanged;
        base.OnDisappearing();
    }

    private void OnStateChanged(object? sender, EventArgs e)
        => Dispatcher.Dispatch(async () => await RenderAsync());

    /// <summary>
    /// Builds a new document only when the state differs from the one shown.
    /// </summary>
    private async Task RenderAsync()
    {
        // A result that is not a JSON object falls back to an empty object, so the client entry
        // can still be added.
        var state = JsonSerializer.SerializeToNode(_viewModel.BuildPostDetailRenderState(_postId), StateJsonOptions) as JsonObject
            ?? new JsonObject();
        state["client"] = JsonSerializer.SerializeToNode(await _communityService.GetClientContextAsync(), StateJsonOptions);
        // Cached before the comparison, so Text sees the latest strings even when nothing is
        // rebuilt.
        _strings = state["strings"];
        var json = state.ToJsonString();
        // The whole string is compared, client context included, so any change in either rebuilds
        // the page.
        if (json == _lastRenderedJson)
        {
            return;
        }

        _lastRenderedJson = json;
        DetailWebView.Source = await CommunityPostDetailHtmlDocumentBuilder.BuildAsync(json);
    }

    /// <summary>
    /// Bridge URLs are commands, never loaded. A change that succeeded asks the community list to
    /// refresh when it shows again; a failure shows the server's message.
    /// </summary>
    private async void OnDetailWebViewNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (e.Url?.StartsWith(BridgeOrigin, StringComparison.OrdinalIgnoreCase) != true)
        {
            return;
        }

        // Cancelling keeps the WebView on the current document.
        e.Cancel = true;
        var query = HttpUtility.ParseQueryString(new Uri(e.Url).Query);
        // A missing or invalid commentId leaves 0.
        int.TryParse(query["commentId"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var commentId);
        var content = query["content"] ?? string.Empty;
        // Stays null for refresh, an unknown action or a declined comment deletion, so neither an
        // alert nor a list refresh follows.
        CommunityActionResult? result = null;

        switch (query["action"])
        {
            case "refresh":
                await _viewModel.LoadAsync();
                break;
            case "like":
                result = await _viewModel.ToggleLikeAsync(_postId);
                break;
            case "favorite":
                result = await _viewModel.ToggleFavoriteAsync(_postId);
                break;
            case "comment":
                result = await _viewModel.AddCommentAsync(_postId, content);
                break;
            case "updateComment":
                result = await _viewModel.UpdateCommentAsync(_postId, commentId, content);
                break;
            case "deleteComment":
                if (await ConfirmDeleteAsync(Text("deleteCommentConfirm")))
                {
                    result = await _viewModel.DeleteCommentAsync(_postId, commentId);
                }
                break;
            case "editPost":
                // Returns without rendering, because the page is being left.
                await Shell.Current.GoToAsync($"community/post-publish?EditPostId={_postId.ToString(CultureInfo.InvariantCulture)}");
                return;
            case "deletePost":
                if (!await ConfirmDeleteAsync(_localizer.IsEnglish ? "Delete this post?" : "确认删除这篇帖子吗？"))
                {
                    return;
                }

                result = await _viewModel.DeletePostAsync(_postId);
                // A failed deletion falls through to the alert below.
                if (result.Success)
                {
                    _viewModel.RequestCommunityPageRefreshOnNextAppear();
                    await Shell.Current.GoToAsync("..");
                    return;
                }
                break;
        }

        // A failure shows its message; a success marks the community list for refresh.
        if (result is { Success: false })
        {
            await DisplayAlert(Text("title"), result.Message, _localizer.Get("Common_Ok"));
        }
        else if (result is not null)
        {
            _viewModel.RequestCommunityPageRefreshOnNextAppear();
        }

        // Runs after alerts too; if the state did not change, RenderAsync returns early without
        // reloading the WebView.
        await RenderAsync();
    }

    private Task<bool> ConfirmDeleteAsync(string message)
        => DisplayAlert(Text("deleteConfirmTitle"), message, Text("delete"), _localizer.Get("Common_Cancel"));

    /// <summary>
    /// A text of the detail strings the view model gave with the last state.
    /// </summary>
    private string Text(string key) => _strings?[key]?.GetValue<string>() ?? string.Empty;
}
