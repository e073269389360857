/*
 * Holds one community state object (categories, posts, profile, notification channels, and an
 * admin copy of categories, posts and users) for the community pages. That object is seeded from
 * the service's cache, replaced by fresh fetches, and patched locally between fetches. Likes,
 * favorites and comment edits change the local state first and then call the service. On success
 * they queue a background refetch; on failure they restore a JSON-cloned snapshot. Post and admin
 * mutations wait for the service, then either patch locally and refetch later or reload outright.
 * The Build*State methods turn the current state into anonymous objects with localized strings for
 * the shell and render layers.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using TodoReminderApp.Models;
using TodoReminderApp.Services;

namespace TodoReminderApp.ViewModels;

/// <summary>
/// The same post can sit in two lists: _bootstrap.Posts, which holds published posts only, and
/// _bootstrap.Management.Posts, which holds all posts. These are separate objects sharing an id, so
/// post and comment patches look up both copies and change each one.
/// </summary>
public sealed class CommunityViewModel : BaseViewModel
{
    /// <summary>
    /// Matches any tag from "&lt;" to the next "&gt;". ExtractPlainText uses it after the block
    /// pass to blank out every remaining tag.
    /// </summary>
    private static readonly Regex HtmlTagRegex = new("<[^>]+>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches &lt;br&gt; and the closing tags of paragraphs, divs, list items, headings h1–h6,
    /// sections and articles. The \b stops at a word boundary, so &lt;/pre&gt; does not match as
    /// /p, while &lt;br/&gt; and &lt;br class="x"&gt; both match.
    /// </summary>
    private static readonly Regex BlockTagRegex = new("<(br|/p|/div|/li|/h[1-6]|/section|/article)\\b[^>]*>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex WhitespaceRegex = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Captures the src value of an img tag only when that value is wrapped in single or double
    /// quotes; an unquoted src is not matched. The captured value ends at the first quote of either
    /// kind.
    /// </summary>
    private static readonly Regex ImageSourceRegex = new("<img\\b[^>]*\\bsrc\\s*=\\s*[\"'](?<src>[^\"']+)[\"']", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Wait of 1500 ms before the background refetch that follows publishing or editing a post;
    /// deletes and toggles refetch without waiting.
    /// </summary>
    private static readonly TimeSpan PostMutationRefreshDelay = TimeSpan.FromMilliseconds(1500);

    private readonly CommunityService _communityService;
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    /// <summary>
    /// True once real state exists, whether from the cache, a fetch or a local patch. The fallback
    /// state leaves it false, so a later failed load rebuilds the fallback instead of keeping it as
    /// data.
    /// </summary>
    private bool _hasLoadedBootstrap;
    /// <summary>
    /// Set while a background refetch is in flight; a refetch that starts while it is set returns
    /// at once instead of waiting its turn.
    /// </summary>
    private bool _isSilentRefreshRunning;
    /// <summary>
    /// Both counters start at 0 and are decremented before use, so temporary ids run -1, -2, -3 and
    /// never collide with the positive ids the server returns.
    /// </summary>
    private int _temporaryPostIdSeed;
    private int _temporaryCommentIdSeed;
    /// <summary>
    /// One-shot requests that a page reads and clears when it next appears. Only one post id is
    /// remembered, so a later detail request replaces an earlier one.
    /// </summary>
    private bool _refreshCommunityPageOnNextAppear;
    private bool _fetchCommunityPageOnNextAppear;
    private int? _refreshPostDetailOnNextAppearId;

    /// <summary>
    /// The single live state that every query and Build method reads. Fetches and snapshot restores
    /// replace it wholesale, so a list taken from it before such a replacement belongs to the old
    /// state.
    /// </summary>
    private CommunityBootstrapResponse _bootstrap = new();

    public CommunityViewModel(CommunityService communityService)
    {
        _communityService = communityService;
        // Cached state lets the pages render before any fetch. It is normalized in place so later
        // code can rely on non-null lists and profile.
        var preloadedState = _communityService.GetCachedBootstrap();
        if (preloadedState is not null)
        {
            _bootstrap = NormalizeBootstrap(preloadedState);
            _hasLoadedBootstrap = true;
        }

        // On a language switch, channel names and descriptions are re-read from the catalog, and
        // PageTitle plus StateChanged are raised so bound text and rendered pages pick up the new
        // language.
        _localizer.LanguageChanged += (_, _) =>
        {
            RefreshNotificationChannelMetadata();
            OnPropertyChanged(nameof(PageTitle));
            StateChanged?.Invoke(this, EventArgs.Empty);
        };
    }

    public event EventHandler? StateChanged;

    public bool CanInteract => _bootstrap.CanInteract;

    public bool HasLoadedBootstrap => _hasLoadedBootstrap;

    public string PageTitle => _localizer.IsEnglish ? "Community" : "社区交流";

    public async Task LoadAsync()
    {
        // Runs inside the base class's ExecuteAsync wrapper. A null fetch keeps the existing state
        // if anything has loaded before; otherwise the localized fallback is used, which is
        // neither cached nor marked as loaded. StateChanged is raised in every branch.
        await ExecuteAsync(async () =>
        {
            var state = await _communityService.GetBootstrapAsync();
            if (state is not null)
            {
                _bootstrap = NormalizeBootstrap(state);
                _hasLoadedBootstrap = true;
                SyncBootstrapCache();
            }
            else if (!_hasLoadedBootstrap)
            {
                _bootstrap = NormalizeBootstrap(BuildFallbackState());
            }

            NotifyStateChanged();
        });
    }

    public async Task<CommunityActionResult> ToggleLikeAsync(int postId)
    {
        // JSON deep copy taken before the local change. If cloning fails it is null, and a failed
        // service call then leaves the optimistic change in place.
        var snapshot = CaptureBootstrapSnapshot();
        // The local toggle runs only when the post is already known, but the service call is made
        // either way.
        if (GetPostById(postId) != null)
        {
            ApplyPostLikeToggled(postId);
        }

        var result = await _communityService.ToggleLikeAsync(postId);
        if (result.Success)
        {
            // The server copy is refetched in the background and replaces the locally guessed flag
            // and count.
            QueueSilentRefresh();
        }
        else
        {
            RestoreBootstrapSnapshot(snapshot);
        }

        return result;
    }

    /// <summary>
    /// Same optimistic flow as ToggleLikeAsync, applied to the favorite flag and favorite count.
    /// </summary>
    public async Task<CommunityActionResult> ToggleFavoriteAsync(int postId)
    {
        var snapshot = CaptureBootstrapSnapshot();
        if (GetPostById(postId) != null)
        {
            ApplyPostFavoriteToggled(postId);
        }

        var result = await _communityService.ToggleFavoriteAsync(postId);
        if (result.Success)
        {
            QueueSilentRefresh();
        }
        else
        {
            RestoreBootstrapSnapshot(snapshot);
        }

        return result;
    }

    /// <summary>
    /// notifyStateChanged lets a caller patch without raising StateChanged.
    /// refreshAfterSuccess=false skips the background refetch, but only when the comment was added
    /// locally. The restore on failure honours notifyStateChanged too.
    /// </summary>
    public async Task<CommunityActionResult> AddCommentAsync(int postId, string content, bool notifyStateChanged = true, bool refreshAfterSuccess = true)
    {
        var snapshot = CaptureBootstrapSnapshot();
        var tempCommentId = 0;
        if (GetPostById(postId) != null)
        {
            // The id is drawn here so it can be matched later; it is negative, which
            // ReplaceCommentId requires before it will swap in the server id.
            tempCommentId = NextTemporaryCommentId();
            ApplyCommentCreated(postId, tempCommentId, content, notifyStateChanged);
        }

        var result = await _communityService.AddCommentAsync(postId, content);
        if (result.Success)
        {
            // The server id is adopted only if it is positive. Otherwise the comment keeps its
            // temporary id until a later fetch replaces the state.
            if (tempCommentId != 0 && result.EntityId is > 0)
            {
                ReplaceCommentId(postId, tempCommentId, result.EntityId.Value, notifyStateChanged);
            }

            // When the post was not held locally nothing was patched, so the whole state is
            // reloaded and awaited, regardless of refreshAfterSuccess.
            if (tempCommentId == 0)
            {
                await LoadAsync();
            }
            else if (refreshAfterSuccess)
            {
                QueueSilentRefresh();
            }
        }
        else
        {
            RestoreBootstrapSnapshot(snapshot, notifyStateChanged);
        }

        return result;
    }

    public async Task<CommunityActionResult> UpdateCommentAsync(int postId, int commentId, string content, bool notifyStateChanged = true, bool refreshAfterSuccess = true)
    {
        var snapshot = CaptureBootstrapSnapshot();
        // The optimistic edit runs only if one of the post's copies already holds this comment id;
        // the service is called in any case.
        if (GetPostById(postId)?.Comments?.Any(item => item.Id == commentId) == true)
        {
            ApplyCommentUpdated(postId, commentId, content, notifyStateChanged);
        }

        var result = await _communityService.UpdateCommentAsync(postId, commentId, content);
        if (result.Success)
        {
            if (refreshAfterSuccess)
            {
                QueueSilentRefresh();
            }
        }
        else
        {
            RestoreBootstrapSnapshot(snapshot, notifyStateChanged);
        }

        return result;
    }

    public async Task<CommunityActionResult> DeleteCommentAsync(int postId, int commentId, bool notifyStateChanged = true, bool refreshAfterSuccess = true)
    {
        var snapshot = CaptureBootstrapSnapshot();
        // As in UpdateCommentAsync, the local removal needs the comment to be present; on failure
        // the snapshot brings it back along with its counts.
        if (GetPostById(postId)?.Comments?.Any(item => item.Id == commentId) == true)
        {
            ApplyCommentDeleted(postId, commentId, notifyStateChanged);
        }

        var result = await _communityService.DeleteCommentAsync(postId, commentId);
        if (result.Success)
        {
            if (refreshAfterSuccess)
            {
                QueueSilentRefresh();
            }
        }
        else
        {
            RestoreBootstrapSnapshot(snapshot, notifyStateChanged);
        }

        return result;
    }

    /// <summary>
    /// Not optimistic: the post is added locally only after the service confirms it. The returned
    /// id is used, or a temporary negative id if none came back, and a refetch follows after
    /// PostMutationRefreshDelay.
    /// </summary>
    public async Task<CommunityActionResult> PublishPostAsync(CommunityPostCreateRequest request)
    {
        var result = await _communityService.CreatePostAsync(request);
        if (result.Success)
        {
            ApplyPostCreated(result.EntityId, request);
            ScheduleSilentRefresh(PostMutationRefreshDelay);
        }

        return result;
    }

    /// <summary>
    /// For a publish confirmed outside this class. A null request is ignored, and no refetch
    /// happens unless refreshDelay is given.
    /// </summary>
    public void ApplyConfirmedPublishedPost(int? entityId, CommunityPostCreateRequest request, TimeSpan? refreshDelay = null)
    {
        if (request is null)
        {
            return;
        }

        ApplyPostCreated(entityId, request);
        if (refreshDelay.HasValue)
        {
            ScheduleSilentRefresh(refreshDelay.Value);
        }
    }

    public void ApplyConfirmedUpdatedPost(int postId, CommunityPostAdminUpdateRequest request, TimeSpan? refreshDelay = null)
    {
        // Needs a positive id and a request; an unknown post is ignored inside ApplyPostUpdated.
        if (postId <= 0 || request is null)
        {
            return;
        }

        ApplyPostUpdated(postId, request);
        if (refreshDelay.HasValue)
        {
            ScheduleSilentRefresh(refreshDelay.Value);
        }
    }

    public void ScheduleSilentRefresh(TimeSpan? delay = null)
    {
        // The refresh task is discarded, so the caller returns at once and never sees its result;
        // a null delay means refetch now.
        _ = RefreshBootstrapSilentlyAsync(delay ?? TimeSpan.Zero);
    }

    public void RequestCommunityPageRefreshOnNextAppear(bool fetchLatest = false)
    {
        _refreshCommunityPageOnNextAppear = true;
        // fetchLatest is OR-ed in, so one request with true survives later requests with false
        // until it is consumed.
        _fetchCommunityPageOnNextAppear |= fetchLatest;
    }

    /// <summary>
    /// Returns and clears both flags together, so each request is acted on at most once. Example:
    /// Request(true), Request(false), then Consume gives true with fetchLatest true; a second
    /// Consume gives false and false.
    /// </summary>
    public bool ConsumeCommunityPageRefreshRequest(out bool fetchLatest)
    {
        var shouldRefresh = _refreshCommunityPageOnNextAppear;
        fetchLatest = _fetchCommunityPageOnNextAppear;
        _refreshCommunityPageOnNextAppear = false;
        _fetchCommunityPageOnNextAppear = false;
        return shouldRefresh;
    }

    public void RequestPostDetailRefreshOnNextAppear(int postId)
    {
        // Id 0 is ignored, but a negative temporary id is stored like any other.
        if (postId == 0)
        {
            return;
        }

        _refreshPostDetailOnNextAppearId = postId;
    }

    public bool ConsumePostDetailRefreshRequest(int postId)
    {
        // Only the same id clears the request; asking with a different id returns false and leaves
        // the pending request in place.
        if (postId == 0 || _refreshPostDetailOnNextAppearId != postId)
        {
            return false;
        }

        _refreshPostDetailOnNextAppearId = null;
        return true;
    }

    public Task<CommunityPostImagePayload?> PickPostImageAsync()
    {
        // Image picking and uploading are passed straight to the service and do not touch the
        // community state.
        return _communityService.PickPostImageAsync();
    }

    public Task<FileResult?> PickPostImageFileAsync()
    {
        return _communityService.PickPostImageFileAsync();
    }

    public Task<CommunityPostImagePayload> UploadPostImageAsync(FileResult fileResult)
    {
        return _communityService.UploadPostImageAsync(fileResult);
    }

    public async Task<CommunityActionResult> SaveCategoryAsync(CommunityCategoryUpsertRequest request)
    {
        // Category, user and channel changes are not patched locally. On success the whole state
        // is reloaded and awaited, as in the three admin methods below, so the result returns only
        // after the new state is in place.
        var result = await _communityService.SaveCategoryAsync(request);
        if (result.Success)
        {
            await LoadAsync();
        }

        return result;
    }

    public async Task<CommunityActionResult> DeleteCategoryAsync(int categoryId)
    {
        var result = await _communityService.DeleteCategoryAsync(categoryId);
        if (result.Success)
        {
            await LoadAsync();
        }

        return result;
    }

    public async Task<CommunityActionResult> UpdatePostAsync(int postId, CommunityPostAdminUpdateRequest request)
    {
        // Patched locally only after the service succeeds, then refetched after
        // PostMutationRefreshDelay so the derived fields can settle on the server's values.
        var result = await _communityService.UpdatePostAsync(postId, request);
        if (result.Success)
        {
            ApplyPostUpdated(postId, request);
            ScheduleSilentRefresh(PostMutationRefreshDelay);
        }

        return result;
    }

    public async Task<CommunityActionResult> DeletePostAsync(int postId)
    {
        // Removed locally after success and refetched at once, without the delay used after
        // publishing and editing.
        var result = await _communityService.DeletePostAsync(postId);
        if (result.Success)
        {
            ApplyPostDeleted(postId);
            QueueSilentRefresh();
        }

        return result;
    }

    public async Task<CommunityActionResult> UpdateUserAsync(int userId, CommunityUserAdminUpdateRequest request)
    {
        var result = await _communityService.UpdateUserAsync(userId, request);
        if (result.Success)
        {
            await LoadAsync();
        }

        return result;
    }

    public async Task<CommunityActionResult> UpdateNotificationChannelsAsync(CommunityNotificationChannelUpdateRequest request)
    {
        var result = await _communityService.UpdateNotificationChannelsAsync(request);
        if (result.Success)
        {
            await LoadAsync();
        }

        return result;
    }

    /// <summary>
    /// Searches the visible list before the admin list, so for a post in both the visible copy is
    /// returned. Id 0 returns null without searching, but negative temporary ids are found.
    /// </summary>
    public CommunityPostDto? GetPostById(int postId)
    {
        if (postId == 0)
        {
            return null;
        }

        return (_bootstrap.Posts ?? [])
            .Concat(_bootstrap.Management?.Posts ?? [])
            .FirstOrDefault(item => item.Id == postId);
    }

    /// <summary>
    /// Writes each supplied value onto every copy of the post and leaves omitted fields unchanged.
    /// Counts are clamped at 0, so likeCount -2 becomes 0. Id 0 or an unknown post does nothing,
    /// not even a cache write.
    /// </summary>
    public void ApplyClientPostState(
        int postId,
        bool? likedByCurrentUser = null,
        int? likeCount = null,
        bool? favoritedByCurrentUser = null,
        int? favoriteCount = null,
        int? commentCount = null,
        bool notifyStateChanged = true)
    {
        if (postId == 0)
        {
            return;
        }

        var targets = GetPostTargets(postId);
        if (targets.Count == 0)
        {
            return;
        }

        foreach (var target in targets)
        {
            if (likedByCurrentUser.HasValue)
            {
                target.LikedByCurrentUser = likedByCurrentUser.Value;
            }

            if (likeCount.HasValue)
            {
                target.LikeCount = Math.Max(0, likeCount.Value);
            }

            if (favoritedByCurrentUser.HasValue)
            {
                target.FavoritedByCurrentUser = favoritedByCurrentUser.Value;
            }

            if (favoriteCount.HasValue)
            {
                target.FavoriteCount = Math.Max(0, favoriteCount.Value);
            }

            if (commentCount.HasValue)
            {
                target.CommentCount = Math.Max(0, commentCount.Value);
            }
        }

        SyncBootstrapCache();
        if (notifyStateChanged)
        {
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// Both ids must be positive. If a copy already holds this comment id, for example an
    /// optimistic comment whose temporary id was already replaced, only its content is set, so the
    /// comment is not added twice and no counts move.
    /// </summary>
    public void ApplyConfirmedCommentCreated(int postId, int commentId, string content, bool notifyStateChanged = true)
    {
        if (postId <= 0 || commentId <= 0)
        {
            return;
        }

        var targets = GetPostTargets(postId);
        var alreadyExists = targets.Any(target => target.Comments?.Any(item => item.Id == commentId) == true);
        if (alreadyExists)
        {
            ApplyCommentUpdated(postId, commentId, content, notifyStateChanged);
            return;
        }

        ApplyCommentCreated(postId, commentId, content, notifyStateChanged);
    }

    /// <summary>
    /// Thin entry points for changes confirmed outside this class. An unknown post or comment id
    /// changes nothing and raises no event.
    /// </summary>
    public void ApplyConfirmedCommentUpdated(int postId, int commentId, string content, bool notifyStateChanged = true)
    {
        ApplyCommentUpdated(postId, commentId, content, notifyStateChanged);
    }

    public void ApplyConfirmedCommentDeleted(int postId, int commentId, bool notifyStateChanged = true)
    {
        ApplyCommentDeleted(postId, commentId, notifyStateChanged);
    }

    private void ApplyPostCreated(int? entityId, CommunityPostCreateRequest request)
    {
        // A positive entity id is used as given. Otherwise a temporary negative id keeps the post
        // addressable until a refetch brings the real one.
        var newPostId = entityId is > 0 ? entityId.Value : NextTemporaryPostId();
        // The category name comes from whichever category list knows the id; an unknown id leaves
        // it empty.
        var category = FindCategoryById(request.CategoryId);
        var publishedAt = DateTime.Now;
        var content = request.Content ?? string.Empty;
        // Summary and cover are derived from the content HTML, just as ApplyPostUpdated does when
        // content changes. Counts start at zero, the current user's name and avatar are used, and
        // edit and delete rights are granted.
        var postDto = new CommunityPostDto
        {
            Id = newPostId,
            CategoryId = request.CategoryId,
            CategoryName = category?.Name ?? string.Empty,
            Title = (request.Title ?? string.Empty).Trim(),
            Summary = ResolvePostSummary(string.Empty, content),
            Content = content,
            CoverImageUrl = ResolvePostCoverImageUrl(string.Empty, content),
            AuthorName = ResolveCurrentDisplayName(),
            AuthorAvatarUrl = _bootstrap.Profile?.AvatarUrl ?? string.Empty,
            IsPinned = false,
            IsPublished = true,
            PublishedAt = publishedAt,
            LikeCount = 0,
            CommentCount = 0,
            FavoriteCount = 0,
            LikedByCurrentUser = false,
            FavoritedByCurrentUser = false,
            AuthoredByCurrentUser = true,
            CanEdit = true,
            CanDelete = true,
            Comments = new List<CommunityCommentDto>()
        };

        // The visible list receives the object itself, and only because IsPublished is true. The
        // admin list receives a clone so the two can later be changed separately. Both category
        // counts and the profile's post count then go up by one.
        UpsertPost(_bootstrap.Posts, postDto, keepVisibleOnly: true);
        UpsertPost(_bootstrap.Management?.Posts, ClonePost(postDto), keepVisibleOnly: false);
        AdjustCategoryCount(_bootstrap.Categories, postDto.CategoryId, 1);
        AdjustCategoryCount(_bootstrap.Management?.Categories, postDto.CategoryId, 1);

        _bootstrap.Profile.PostCount += 1;
        // UpsertPost put a new post at index 0; sorting moves it below any pinned posts.
        SortPosts(_bootstrap.Posts);
        SortPosts(_bootstrap.Management?.Posts);
        _hasLoadedBootstrap = true;
        SyncBootstrapCache();
        NotifyStateChanged();
    }

    /// <summary>
    /// The new state is taken from the first copy found and applied to every copy. Example: liked
    /// false with count 4 becomes liked true with count 5 in both lists. Unliking at count 0 stays
    /// at 0.
    /// </summary>
    private void ApplyPostLikeToggled(int postId)
    {
        var post = GetPostById(postId);
        if (post == null)
        {
            return;
        }

        var newLiked = !post.LikedByCurrentUser;
        var delta = newLiked ? 1 : -1;

        foreach (var target in GetPostTargets(postId))
        {
            target.LikedByCurrentUser = newLiked;
            target.LikeCount = Math.Max(0, target.LikeCount + delta);
        }

        SyncBootstrapCache();
        NotifyStateChanged();
    }

    /// <summary>
    /// Mirror of ApplyPostLikeToggled for the favorite flag and favorite count.
    /// </summary>
    private void ApplyPostFavoriteToggled(int postId)
    {
        var post = GetPostById(postId);
        if (post == null)
        {
            return;
        }

        var newFavorited = !post.FavoritedByCurrentUser;
        var delta = newFavorited ? 1 : -1;

        foreach (var target in GetPostTargets(postId))
        {
            target.FavoritedByCurrentUser = newFavorited;
            target.FavoriteCount = Math.Max(0, target.FavoriteCount + delta);
        }

        SyncBootstrapCache();
        NotifyStateChanged();
    }

    /// <summary>
    /// Each copy of the post gets its own new comment object, so ReplaceCommentId and the update
    /// and delete patches must visit both copies. The profile's comment count rises once, however
    /// many copies exist. Unknown posts change nothing.
    /// </summary>
    private void ApplyCommentCreated(int postId, int? entityId, string content, bool notifyStateChanged = true)
    {
        var targets = GetPostTargets(postId);
        if (targets.Count == 0)
        {
            return;
        }

        // A null or 0 entityId draws a fresh temporary id; a negative id passed in from
        // AddCommentAsync is kept as it is.
        var commentId = entityId is not null and not 0 ? entityId.Value : NextTemporaryCommentId();
        var normalizedContent = (content ?? string.Empty).Trim();
        var now = DateTime.Now;
        var profile = _bootstrap.Profile ?? new CommunityProfileDto();
        var displayName = ResolveCurrentDisplayName();

        foreach (var post in targets)
        {
            // A post whose comment list is missing gets an empty one before the add.
            post.Comments ??= new List<CommunityCommentDto>();
            post.Comments.Add(new CommunityCommentDto
            {
                Id = commentId,
                PostId = postId,
                UserId = profile.UserId,
                UserName = displayName,
                Content = normalizedContent,
                CreatedAt = now,
                IsCurrentUser = true,
                CanEdit = true,
                CanDelete = true
            });
            post.CommentCount = Math.Max(0, post.CommentCount + 1);
        }

        _bootstrap.Profile.CommentCount += 1;
        SyncBootstrapCache();
        if (notifyStateChanged) NotifyStateChanged();
    }

    private void ApplyCommentUpdated(int postId, int commentId, string content, bool notifyStateChanged = true)
    {
        // Content is trimmed, as on creation; no other field of the comment changes.
        var normalizedContent = (content ?? string.Empty).Trim();
        var updated = false;

        foreach (var post in GetPostTargets(postId))
        {
            var comment = (post.Comments ?? []).FirstOrDefault(item => item.Id == commentId);
            if (comment == null)
            {
                continue;
            }

            comment.Content = normalizedContent;
            updated = true;
        }

        // When no copy held the comment, the cache is not written and no event is raised.
        if (!updated)
        {
            return;
        }

        SyncBootstrapCache();
        if (notifyStateChanged) NotifyStateChanged();
    }

    /// <summary>
    /// Removes the comment from each copy and lowers each copy's comment count. The profile count
    /// drops at most once, and only when the removed comment belonged to the current user and the
    /// count is above 0.
    /// </summary>
    private void ApplyCommentDeleted(int postId, int commentId, bool notifyStateChanged = true)
    {
        var deleted = false;
        var deletedBySelf = false;

        foreach (var post in GetPostTargets(postId))
        {
            if (post.Comments == null)
            {
                continue;
            }

            var comment = post.Comments.FirstOrDefault(item => item.Id == commentId);
            if (comment == null)
            {
                continue;
            }

            deletedBySelf |= comment.IsCurrentUser;
            post.Comments.Remove(comment);
            post.CommentCount = Math.Max(0, post.CommentCount - 1);
            deleted = true;
        }

        if (!deleted)
        {
            return;
        }

        if (deletedBySelf && _bootstrap.Profile.CommentCount > 0)
        {
            _bootstrap.Profile.CommentCount -= 1;
        }

        SyncBootstrapCache();
        if (notifyStateChanged) NotifyStateChanged();
    }

    private void ApplyPostUpdated(int postId, CommunityPostAdminUpdateRequest request)
    {
        var existing = GetPostById(postId);
        if (existing == null)
        {
            return;
        }

        var oldCategoryId = existing.CategoryId;
        var oldVisible = IsVisiblePost(existing);
        // A null request field means keep the current value, so a request with only IsPinned set
        // changes pinning alone.
        var newCategoryId = request.CategoryId ?? existing.CategoryId;
        var newCategory = FindCategoryById(newCategoryId);
        var title = request.Title ?? existing.Title;
        var content = request.Content ?? existing.Content;
        var isPinned = request.IsPinned ?? existing.IsPinned;
        var isPublished = request.IsPublished ?? existing.IsPublished;
        // Summary and cover are re-derived only when new content is supplied. Passing string.Empty
        // as the existing summary or cover forces the value to be taken from the content.
        var summary = request.Content is null ? existing.Summary : ResolvePostSummary(string.Empty, content);
        var coverImageUrl = request.Content is null ? existing.CoverImageUrl : ResolvePostCoverImageUrl(string.Empty, content);

        // Both copies are patched in place. The category name is replaced only when the new
        // category is found with a non-blank name; otherwise the old name stays.
        ApplyPostValues(_bootstrap.Posts?.FirstOrDefault(item => item.Id == postId), newCategoryId, newCategory?.Name, title, content, summary, coverImageUrl, isPinned, isPublished);
        ApplyPostValues(_bootstrap.Management?.Posts?.FirstOrDefault(item => item.Id == postId), newCategoryId, newCategory?.Name, title, content, summary, coverImageUrl, isPinned, isPublished);

        var visibleList = _bootstrap.Posts ?? [];
        // The post as it looks after patching: the visible copy if present, else the admin copy,
        // else the object found at the start.
        var updatedPost = visibleList.FirstOrDefault(item => item.Id == postId)
                          ?? _bootstrap.Management?.Posts?.FirstOrDefault(item => item.Id == postId)
                          ?? existing;
        var newVisible = IsVisiblePost(updatedPost);

        // A visibility change moves the post in or out of the visible list and adjusts only the
        // public category counts. Example: a published post moved from category 3 to category 5
        // and still published gives 3 one fewer and 5 one more.
        if (oldVisible && !newVisible)
        {
            RemovePost(visibleList, postId);
            AdjustCategoryCount(_bootstrap.Categories, oldCategoryId, -1);
        }
        else if (!oldVisible && newVisible)
        {
            // A clone is inserted so the visible copy and the admin copy stay separate objects.
            UpsertPost(visibleList, ClonePost(updatedPost), keepVisibleOnly: true);
            AdjustCategoryCount(_bootstrap.Categories, newCategoryId, 1);
        }
        else if (oldVisible && newVisible && oldCategoryId != newCategoryId)
        {
            AdjustCategoryCount(_bootstrap.Categories, oldCategoryId, -1);
            AdjustCategoryCount(_bootstrap.Categories, newCategoryId, 1);
        }

        // The admin list holds every post whatever its visibility, so its category counts follow
        // only category changes.
        if (oldCategoryId != newCategoryId)
        {
            AdjustCategoryCount(_bootstrap.Management?.Categories, oldCategoryId, -1);
            AdjustCategoryCount(_bootstrap.Management?.Categories, newCategoryId, 1);
        }

        SortPosts(_bootstrap.Posts);
        SortPosts(_bootstrap.Management?.Posts);
        _hasLoadedBootstrap = true;
        SyncBootstrapCache();
        NotifyStateChanged();
    }

    /// <summary>
    /// The public category count drops only if the post was visible, while the admin category count
    /// always drops. The profile's post count drops only for the user's own post and never below 0.
    /// </summary>
    private void ApplyPostDeleted(int postId)
    {
        var existing = GetPostById(postId);
        if (existing == null)
        {
            return;
        }

        if (IsVisiblePost(existing))
        {
            AdjustCategoryCount(_bootstrap.Categories, existing.CategoryId, -1);
        }

        AdjustCategoryCount(_bootstrap.Management?.Categories, existing.CategoryId, -1);

        if (existing.AuthoredByCurrentUser && _bootstrap.Profile.PostCount > 0)
        {
            _bootstrap.Profile.PostCount -= 1;
        }

        RemovePost(_bootstrap.Posts, postId);
        RemovePost(_bootstrap.Management?.Posts, postId);
        _hasLoadedBootstrap = true;
        SyncBootstrapCache();
        NotifyStateChanged();
    }

    private void QueueSilentRefresh()
    {
        ScheduleSilentRefresh();
    }

    /// <summary>
    /// The delay runs before the guard is checked, so a delayed refresh that lands during another
    /// one is dropped. A null fetch leaves the state and the event alone. The finally block clears
    /// the flag even if the fetch throws.
    /// </summary>
    private async Task RefreshBootstrapSilentlyAsync(TimeSpan delay)
    {
        if (delay > TimeSpan.Zero)
        {
            await Task.Delay(delay);
        }

        if (_isSilentRefreshRunning)
        {
            return;
        }

        _isSilentRefreshRunning = true;
        try
        {
            var state = await _communityService.GetBootstrapAsync();
            if (state is null)
            {
                return;
            }

            _bootstrap = NormalizeBootstrap(state);
            _hasLoadedBootstrap = true;
            SyncBootstrapCache();
            NotifyStateChanged();
        }
        finally
        {
            _isSilentRefreshRunning = false;
        }
    }

    private void SyncBootstrapCache()
    {
        // Passes the live state to the service's cache after each patch, restore or fetch; the
        // constructor reads the same cache through GetCachedBootstrap.
        _communityService.SetCachedBootstrap(_bootstrap);
    }

    private CommunityBootstrapResponse? CaptureBootstrapSnapshot()
    {
        return CloneBootstrapState(_bootstrap);
    }

    private void RestoreBootstrapSnapshot(CommunityBootstrapResponse? snapshot, bool notifyStateChanged = true)
    {
        // A null snapshot, from a failed clone, leaves the optimistic change in place. Otherwise
        // the normalized copy becomes the live state.
        if (snapshot is null)
        {
            return;
        }

        _bootstrap = NormalizeBootstrap(snapshot);
        _hasLoadedBootstrap = true;
        SyncBootstrapCache();
        if (notifyStateChanged)
        {
            NotifyStateChanged();
        }
    }

    private void ReplaceCommentId(int postId, int temporaryCommentId, int actualCommentId, bool notifyStateChanged = true)
    {
        // Acts only on a positive post id, a negative temporary comment id and a positive server
        // id, and renames the comment in every copy. Any other combination is ignored.
        if (postId <= 0 || temporaryCommentId >= 0 || actualCommentId <= 0)
        {
            return;
        }

        var replaced = false;
        foreach (var post in GetPostTargets(postId))
        {
            var comment = (post.Comments ?? []).FirstOrDefault(item => item.Id == temporaryCommentId);
            if (comment == null)
            {
                continue;
            }

            comment.Id = actualCommentId;
            replaced = true;
        }

        if (!replaced)
        {
            return;
        }

        SyncBootstrapCache();
        if (notifyStateChanged)
        {
            NotifyStateChanged();
        }
    }

    private void NotifyStateChanged()
    {
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private string ResolveCurrentDisplayName()
    {
        var profile = _bootstrap.Profile ?? new CommunityProfileDto();
        // Uses the display name when it is not blank and falls back to the user name, which may
        // itself be empty.
        if (!string.IsNullOrWhiteSpace(profile.DisplayName))
        {
            return profile.DisplayName;
        }

        return profile.UserName;
    }

    private CommunityCategoryDto? FindCategoryById(int categoryId)
    {
        // The public category list is searched before the admin list, so a category in both
        // resolves to the public copy.
        return (_bootstrap.Categories ?? [])
            .Concat(_bootstrap.Management?.Categories ?? [])
            .FirstOrDefault(item => item.Id == categoryId);
    }

    private int NextTemporaryPostId()
    {
        // Interlocked makes each decrement atomic, so two callers never receive the same temporary
        // id.
        return Interlocked.Decrement(ref _temporaryPostIdSeed);
    }

    private int NextTemporaryCommentId()
    {
        return Interlocked.Decrement(ref _temporaryCommentIdSeed);
    }

    /// <summary>
    /// Collects the visible and admin copies of a post and skips missing ones. The reference check
    /// means an object present in both lists is returned once, so each distinct object is updated
    /// once.
    /// </summary>
    private List<CommunityPostDto> GetPostTargets(int postId)
    {
        var targets = new List<CommunityPostDto>();
        AddPostTarget(targets, (_bootstrap.Posts ?? []).FirstOrDefault(item => item.Id == postId));
        AddPostTarget(targets, _bootstrap.Management?.Posts?.FirstOrDefault(item => item.Id == postId));
        return targets;
    }

    private static void AddPostTarget(ICollection<CommunityPostDto> targets, CommunityPostDto? post)
    {
        if (post == null || targets.Any(item => ReferenceEquals(item, post)))
        {
            return;
        }

        targets.Add(post);
    }

    private static void ApplyPostValues(
        CommunityPostDto? target,
        int categoryId,
        string? categoryName,
        string title,
        string content,
        string summary,
        string coverImageUrl,
        bool isPinned,
        bool isPublished)
    {
        if (target == null)
        {
            return;
        }

        target.CategoryId = categoryId;
        target.CategoryName = string.IsNullOrWhiteSpace(categoryName) ? target.CategoryName : categoryName;
        target.Title = title;
        target.Content = content;
        target.Summary = summary;
        target.CoverImageUrl = coverImageUrl;
        target.IsPinned = isPinned;
        target.IsPublished = isPublished;
    }

    /// <summary>
    /// With keepVisibleOnly, an unpublished post is removed if present and never inserted.
    /// Otherwise an existing entry with the same id is replaced in place, and a new one goes to
    /// index 0. A null list is ignored.
    /// </summary>
    private static void UpsertPost(List<CommunityPostDto>? posts, CommunityPostDto post, bool keepVisibleOnly)
    {
        if (posts == null)
        {
            return;
        }

        var index = posts.FindIndex(item => item.Id == post.Id);
        if (keepVisibleOnly && !IsVisiblePost(post))
        {
            if (index >= 0)
            {
                posts.RemoveAt(index);
            }
            return;
        }

        if (index >= 0)
        {
            posts[index] = post;
        }
        else
        {
            posts.Insert(0, post);
        }
    }

    private static void RemovePost(List<CommunityPostDto>? posts, int postId)
    {
        posts?.RemoveAll(item => item.Id == postId);
    }

    /// <summary>
    /// Orders pinned posts first, then newest PublishedAt, then higher Id. Because temporary ids
    /// are negative, a local post ties after server posts with the same timestamp. The list is
    /// refilled in place so references held in the state stay valid.
    /// </summary>
    private static void SortPosts(List<CommunityPostDto>? posts)
    {
        if (posts == null || posts.Count <= 1)
        {
            return;
        }

        var sorted = posts
            .OrderByDescending(item => item.IsPinned)
            .ThenByDescending(item => item.PublishedAt)
            .ThenByDescending(item => item.Id)
            .ToList();

        posts.Clear();
        posts.AddRange(sorted);
    }

    /// <summary>
    /// Ignores a null list, a non-positive category id, a zero delta and an unknown category, and
    /// clamps the result at 0, so decrementing a count of 0 leaves 0.
    /// </summary>
    private static void AdjustCategoryCount(List<CommunityCategoryDto>? categories, int categoryId, int delta)
    {
        if (categories == null || categoryId <= 0 || delta == 0)
        {
            return;
        }

        var category = categories.FirstOrDefault(item => item.Id == categoryId);
        if (category == null)
        {
            return;
        }

        category.PostCount = Math.Max(0, category.PostCount + delta);
    }

    /// <summary>
    /// Visibility depends only on IsPublished; pinning plays no part, and a null post counts as not
    /// visible.
    /// </summary>
    private static bool IsVisiblePost(CommunityPostDto? post)
    {
        return post?.IsPublished == true;
    }

    /// <summary>
    /// Copies every field and builds new comment objects, so a change to the clone's comments does
    /// not reach the original.
    /// </summary>
    private static CommunityPostDto ClonePost(CommunityPostDto post)
    {
        return new CommunityPostDto
        {
            Id = post.Id,
            CategoryId = post.CategoryId,
            CategoryName = post.CategoryName,
            Title = post.Title,
            Summary = post.Summary,
            Content = post.Content,
            CoverImageUrl = post.CoverImageUrl,
            AuthorName = post.AuthorName,
            AuthorAvatarUrl = post.AuthorAvatarUrl,
            IsPinned = post.IsPinned,
            IsPublished = post.IsPublished,
            PublishedAt = post.PublishedAt,
            LikeCount = post.LikeCount,
            CommentCount = post.CommentCount,
            FavoriteCount = post.FavoriteCount,
            LikedByCurrentUser = post.LikedByCurrentUser,
            FavoritedByCurrentUser = post.FavoritedByCurrentUser,
            AuthoredByCurrentUser = post.AuthoredByCurrentUser,
            CanEdit = post.CanEdit,
            CanDelete = post.CanDelete,
            Comments = post.Comments.Select(comment => new CommunityCommentDto
            {
                Id = comment.Id,
                PostId = comment.PostId,
                UserId = comment.UserId,
                UserName = comment.UserName,
                Content = comment.Content,
                CreatedAt = comment.CreatedAt,
                IsCurrentUser = comment.IsCurrentUser,
                CanEdit = comment.CanEdit,
                CanDelete = comment.CanDelete
            }).ToList()
        };
    }

    /// <summary>
    /// Fills every missing list, profile and management object with an empty one, then gives each
    /// post an empty comment list if it lacks one. It mutates the object passed in and returns that
    /// same object. Later code, such as the Profile count updates, relies on these being non-null.
    /// </summary>
    private static CommunityBootstrapResponse NormalizeBootstrap(CommunityBootstrapResponse response)
    {
        response ??= new CommunityBootstrapResponse();
        response.Categories ??= [];
        response.Posts ??= [];
        response.Profile ??= new CommunityProfileDto();
        response.NotificationChannels ??= [];
        response.Management ??= new CommunityManagementDto();
        response.Management.Categories ??= [];
        response.Management.Posts ??= [];
        response.Management.Users ??= [];
        response.Management.NotificationChannels ??= [];

        foreach (var post in response.Posts)
        {
            post.Comments ??= [];
        }

        foreach (var post in response.Management.Posts)
        {
            post.Comments ??= [];
        }

        DecorateNotificationChannels(response.NotificationChannels);
        DecorateNotificationChannels(response.Management.NotificationChannels);

        return response;
    }

    private void RefreshNotificationChannelMetadata()
    {
        DecorateNotificationChannels(_bootstrap.NotificationChannels);
        DecorateNotificationChannels(_bootstrap.Management?.NotificationChannels);
    }

    /// <summary>
    /// Fills display name, description and client-only flag from the catalog by channel type.
    /// Channels with no type are skipped. If the lookup throws, the channel keeps its own display
    /// name or falls back to its type string.
    /// </summary>
    private static void DecorateNotificationChannels(IList<CommunityNotificationChannelDto>? channels)
    {
        if (channels is null || channels.Count == 0)
        {
            return;
        }

        foreach (var channel in channels)
        {
            if (channel is null || string.IsNullOrWhiteSpace(channel.Type))
            {
                continue;
            }

            try
            {
                var definition = NotificationChannelCatalog.GetDefinition(channel.Type);
                channel.DisplayName = definition.DisplayName;
                channel.Description = definition.Description;
                channel.ClientSideOnly = definition.ClientSideOnly;
            }
            catch
            {
                channel.DisplayName = string.IsNullOrWhiteSpace(channel.DisplayName) ? channel.Type : channel.DisplayName;
            }
        }
    }

    /// <summary>
    /// A JSON round trip gives a deep copy that shares no lists with the live state. Any
    /// serialization error yields null, which callers read as "no snapshot".
    /// </summary>
    private static CommunityBootstrapResponse? CloneBootstrapState(CommunityBootstrapResponse? response)
    {
        if (response is null)
        {
            return null;
        }

        try
        {
            var json = JsonSerializer.Serialize(response);
            return JsonSerializer.Deserialize<CommunityBootstrapResponse>(json);
        }
        catch
        {
            return null;
        }
    }

    public CommunityBootstrapResponse GetBootstrapSnapshot()
    {
        // Consumers receive a normalized copy, so their changes cannot reach _bootstrap; a failed
        // clone gives an empty normalized state instead of null.
        return NormalizeBootstrap(CloneBootstrapState(_bootstrap) ?? new CommunityBootstrapResponse());
    }

    public object BuildCommunityShellState()
    {
        // Shell states pair the localized strings with a state copy; the detail and publish
        // variants also carry the post id, where 0 means no post is being edited.
        return new
        {
            Strings = BuildStrings(),
            Bootstrap = GetBootstrapSnapshot()
        };
    }

    public object BuildPostDetailShellState(int postId)
    {
        return new
        {
            Strings = BuildPostDetailStrings(),
            PostId = postId,
            Bootstrap = GetBootstrapSnapshot()
        };
    }

    public object BuildPostPublishShellState(int? editPostId = null)
    {
        return new
        {
            Strings = BuildPostPublishStrings(editPostId.HasValue),
            EditPostId = editPostId ?? 0,
            Bootstrap = GetBootstrapSnapshot()
        };
    }

    public object BuildPostDetailRenderState(int postId)
    {
        // The post's HTML goes through the service's display normalization, and the summary is
        // then derived from that normalized HTML. An unknown id yields Post null alongside the
        // strings.
        var post = GetPostById(postId);
        var normalizedContentHtml = post is null ? string.Empty : _communityService.NormalizeContentHtmlForDisplay(post.Content);
        return new
        {
            Strings = BuildPostDetailStrings(),
            CanInteract = _bootstrap.CanInteract,
            Post = post is null ? null : MapPostDetailRender(post, normalizedContentHtml)
        };
    }

    public object BuildPostPublishRenderState(int? editPostId = null)
    {
        var profile = _bootstrap.Profile ?? new CommunityProfileDto();
        // Edit mode depends only on whether an id was passed. An id whose post is not found gives
        // edit mode with EditPostId 0, EditPost null and CanPublish false.
        var isEditMode = editPostId.HasValue;
        var editPost = isEditMode ? GetPostById(editPostId!.Value) : null;
        var categories = BuildPostPublishCategories(editPost);
        var normalizedContentHtml = editPost is null ? string.Empty : _communityService.NormalizeContentHtmlForDisplay(editPost.Content);

        return new
        {
            Strings = BuildPostPublishStrings(isEditMode),
            CanPublish = isEditMode ? editPost?.CanEdit == true : profile.CanCreatePost,
            IsEditMode = isEditMode,
            EditPostId = editPost?.Id ?? 0,
            EditPost = editPost == null ? null : new
            {
                editPost.CategoryId,
                editPost.Title,
                Content = normalizedContentHtml
            },
            Categories = categories.Select(MapCategory)
        };
    }

    public object BuildRenderState()
    {
        var profile = _bootstrap.Profile ?? new CommunityProfileDto();
        var posts = _bootstrap.Posts ?? [];
        var categories = _bootstrap.Categories ?? [];
        var management = _bootstrap.Management ?? new CommunityManagementDto();

        // The Library lists are filtered from the visible posts only, so hidden posts never appear
        // there. A blank user name shows as "guest". A blank display name falls back to the raw
        // user name. Dates are converted to local time and formatted in the current UI culture.
        return new
        {
            Strings = BuildStrings(),
            CanInteract = _bootstrap.CanInteract,
            CanManage = _bootstrap.CanManage,
            Profile = new
            {
                profile.UserId,
                UserName = string.IsNullOrWhiteSpace(profile.UserName) ? "guest" : profile.UserName,
                DisplayName = string.IsNullOrWhiteSpace(profile.DisplayName) ? profile.UserName : profile.DisplayName,
                AvatarUrl = profile.AvatarUrl,
                profile.IsPro,
                profile.IsAdmin,
                profile.CanCreatePost,
                profile.LikeCount,
                profile.CommentCount,
                profile.FavoriteCount,
                profile.PostCount
            },
            Categories = categories.Select(MapCategory),
            Posts = posts.Select(MapPostPreviewForRender),
            Library = new
            {
                LikedPosts = posts.Where(item => item.LikedByCurrentUser).Select(ToMiniPost),
                FavoritePosts = posts.Where(item => item.FavoritedByCurrentUser).Select(ToMiniPost),
                CommentedPosts = posts.Where(item => item.Comments.Any(comment => comment.IsCurrentUser)).Select(ToMiniPost),
                OwnPosts = posts.Where(item => item.AuthoredByCurrentUser).Select(ToMiniPost)
            },
            Management = new
            {
                Categories = (management.Categories ?? []).Select(MapCategory),
                Posts = (management.Posts ?? []).Select(MapPostPreviewForRender),
                Users = (management.Users ?? []).Select(item => new
                {
                    item.UserId,
                    item.UserName,
                    DisplayName = string.IsNullOrWhiteSpace(item.DisplayName) ? item.UserName : item.DisplayName,
                    item.Email,
                    item.IsAdmin,
                    item.IsPro,
                    item.IsActive,
                    CreateTime = item.CreateTime.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.CurrentUICulture),
                    item.PostCount,
                    item.CommentCount,
                    item.LikeCount,
                    item.FavoriteCount
                }),
                NotificationChannels = (management.NotificationChannels ?? []).Select(item => new
                {
                    item.Type,
                    item.SortOrder,
                    item.IsProOnly,
                    item.DisplayName,
                    item.Description,
                    item.ClientSideOnly
                })
            }
        };
    }

    /// <summary>
    /// English or Chinese labels for the community page. BrandTitle uses the server's community
    /// name when one is given and a localized default otherwise.
    /// </summary>
    private object BuildStrings()
    {
        if (_localizer.IsEnglish)
        {
            return new
            {
                BrandTitle = string.IsNullOrWhiteSpace(_bootstrap.CommunityName) ? "Task Community" : _bootstrap.CommunityName,
                TabHome = "Home",
                TabMe = "Me",
                TabManage = "Admin",
                TabCategories = "Categories",
                TabPosts = "Posts",
                EmptyTitle = "No posts yet",
                EmptySubtitle = "Switch categories or publish the first useful topic.",
                Like = "Like",
                Comment = "Comment",
                Favorite = "Favorite",
                Pinned = "Pinned",
                Hidden = "Hidden",
                Refresh = "Refresh",
                Publish = "Publish Post",
                DetailTitle = "Post Detail",
                Comments = "Comments",
                WriteComment = "Write a comment...",
                Submit = "Submit",
                Cancel = "Cancel",
                FilterAll = "All",
                LibraryLiked = "My Likes",
                LibraryFavorites = "My Favorites",
                LibraryComments = "My Comments",
                LibraryPosts = "My Posts",
                LibraryEmpty = "Nothing here yet.",
                ManageTitle = "Create a post",
                ManageHint = "Pro members can publish new community topics.",
                ManageTitleField = "Title",
                ManageSummary = "Summary",
                ManageContent = "Content",
                ManageCategory = "Category",
                ManageCover = "Cover URL",
                HintTitle = "A title worth opening",
                HintSummary = "Two short lines to explain the value",
                HintContent = "Share your process, tips, and examples.",
                HintCover = "https://...",
                TagPro = "Pro Creator",
                TagMember = "Community Member",
                TagAdmin = "Community Admin",
                StatLike = "Likes",
                StatComment = "Comments",
                StatFavorite = "Favorites",
                StatPost = "Posts",
                ManageHeaderTitle = "Community Management",
                ManageHeaderHint = "Manage categories, posts, and users from one place.",
                ManageCategoriesTitle = "Manage Categories",
                ManagePostsTitle = "Manage Posts",
                ManageUsersTitle = "Manage Users",
                ManageNotificationChannelsTitle = "Notification Channels",
                ManageNotificationChannelsHint = "Reorder channels and mark which ones require Pro.",
                ManageMoveUp = "Move Up",
                ManageMoveDown = "Move Down",
                ManageProOnly = "Pro Only",
                ManageClientOnly = "Client Only",
                OrderPrefix = "Order",
                CategoryName = "Category Name",
                Slug = "Slug",
                AccentColor = "Accent Color",
                Sort = "Sort",
                Enabled = "Enabled",
                Create = "Create",
                Save = "Update",
                Edit = "Edit",
                Delete = "Delete",
                Pin = "Pin",
                Unpin = "Unpin",
                Show = "Show",
                HideAction = "Hide",
                AdminGrant = "Make Admin",
                AdminRevoke = "Remove Admin",
                ProGrant = "Grant Pro",
                ProRevoke = "Remove Pro",
                Enable = "Enable",
                Disable = "Disable",
                DisplayName = "Display Name",
                Email = "Email",
                Joined = "Joined",
                Published = "Published",
                HiddenLabel = "Hidden",
                AdminLabel = "Admin",
                ProLabel = "Pro",
                MemberLabel = "User",
                ActiveLabel = "Active",
                DisabledLabel = "Disabled",
                ComposerUpgradeTitle = "Community Posting",
                ComposerUpgradeHint = "Pro members can publish posts",
                ComposerUpgradeText = "Posting in the community is a Pro-only privilege. Upgrade to Pro to publish new posts and share your progress.",
                ComposerUpgradeOpenPlans = "View Pro Plans",
                ComposerUpgradeLater = "Maybe Later"
            };
        }

        return new
        {
            BrandTitle = string.IsNullOrWhiteSpace(_bootstrap.CommunityName) ? "任务社区" : _bootstrap.CommunityName,
            TabHome = "社区主页",
            TabMe = "个人中心",
            TabManage = "管理",
            TabCategories = "帖子分类",
            TabPosts = "帖子列表",
            EmptyTitle = "还没有帖子",
            EmptySubtitle = "换个分类试试，或者先发第一篇有价值的帖子。",
            Like = "点赞",
            Comment = "评论",
            Favorite = "收藏",
            Pinned = "置顶",
            Hidden = "隐藏",
            Refresh = "刷新",
            Publish = "发布帖子",
            DetailTitle = "帖子详情",
            Comments = "评论区",
            WriteComment = "写下你的评论...",
            Submit = "提交",
            Cancel = "取消",
            FilterAll = "全部",
            LibraryLiked = "我的点赞",
            LibraryFavorites = "我的收藏",
            LibraryComments = "我的评论",
            LibraryPosts = "我的帖子",
            LibraryEmpty = "这里还没有内容。",
            ManageTitle = "发布帖子",
            ManageHint = "Pro 用户可以在社区发布新的帖子。",
            ManageTitleField = "标题",
            ManageSummary = "摘要",
            ManageContent = "正文",
            ManageCategory = "分类",
            ManageCover = "封面地址",
            HintTitle = "写一个让人愿意点开的标题",
            HintSummary = "用两三句话说明这个帖子值不值得看",
            HintContent = "把你的流程、经验和例子写清楚。",
            HintCover = "https://...",
            TagPro = "Pro 创作者",
            TagMember = "社区成员",
            TagAdmin = "社区管理员",
            StatLike = "点赞",
            StatComment = "评论",
            StatFavorite = "收藏",
            StatPost = "发帖",
            ManageHeaderTitle = "社区管理",
            ManageHeaderHint = "统一管理分类、帖子和用户。",
            ManageCategoriesTitle = "分类管理",
            ManagePostsTitle = "帖子管理",
            ManageUsersTitle = "用户管理",
            ManageNotificationChannelsTitle = "通知渠道",
            ManageNotificationChannelsHint = "调整渠道顺序，并标记哪些渠道需要 Pro。",
            ManageMoveUp = "上移",
            ManageMoveDown = "下移",
            ManageProOnly = "仅限 Pro",
            ManageClientOnly = "仅客户端",
            OrderPrefix = "顺序",
            CategoryName = "分类名称",
            Slug = "标识",
            AccentColor = "强调色",
            Sort = "排序",
            Enabled = "启用",
            Create = "新增",
            Save = "保存",
            Edit = "编辑",
            Delete = "删除",
            Pin = "置顶",
            Unpin = "取消置顶",
            Show = "显示",
            HideAction = "隐藏",
            AdminGrant = "设为管理员",
            AdminRevoke = "取消管理员",
            ProGrant = "授予 Pro",
            ProRevoke = "取消 Pro",
            Enable = "启用",
            Disable = "禁用",
            DisplayName = "显示名",
            Email = "邮箱",
            Joined = "注册时间",
            Published = "已发布",
            HiddenLabel = "已隐藏",
            AdminLabel = "管理员",
            ProLabel = "Pro",
            MemberLabel = "普通用户",
            ActiveLabel = "启用中",
            DisabledLabel = "已禁用",
            ComposerUpgradeTitle = "社区发帖",
            ComposerUpgradeHint = "Pro用户专享发帖特权",
            ComposerUpgradeText = "Pro用户专享发帖特权。升级为 Pro 后即可在社区发布帖子、分享经验与进展。当前仍可继续浏览帖子流和互动内容。",
            ComposerUpgradeOpenPlans = "查看 Pro 套餐",
            ComposerUpgradeLater = "稍后再说"
        };
    }

    private object BuildPostDetailStrings()
    {
        // Labels for the post detail page in the current language.
        if (_localizer.IsEnglish)
        {
            return new
            {
                Title = "Post Detail",
                Loading = "Loading post...",
                Body = "Content",
                Comments = "Comments",
                Engagement = "Engagement",
                Like = "Like",
                Liked = "Liked",
                Favorite = "Favorite",
                Favorited = "Saved",
                Likes = "Likes",
                CommentCount = "Comments",
                Favorites = "Favorites",
                Pinned = "Pinned",
                Hidden = "Hidden",
                Submit = "Submit",
                Save = "Save",
                Refresh = "Refresh",
                Edit = "Edit",
                Delete = "Delete",
                DeleteConfirmTitle = "Confirm Delete",
                CommentPlaceholder = "Write a comment...",
                CommentHint = "Share a practical follow-up or a useful answer.",
                DeleteCommentConfirm = "Delete this comment permanently? This action cannot be undone.",
                EmptyComments = "No comments yet.",
                SignInRequired = "Sign in and join the community to interact.",
                NotFoundTitle = "Post not found",
                NotFoundMessage = "This post may have been removed or is no longer available."
            };
        }

        return new
        {
            Title = "帖子详情",
            Loading = "正在加载帖子...",
            Body = "正文",
            Comments = "评论",
            Engagement = "互动",
            Like = "点赞",
            Liked = "已点赞",
            Favorite = "收藏",
            Favorited = "已收藏",
            Likes = "点赞",
            CommentCount = "评论",
            Favorites = "收藏",
            Pinned = "置顶",
            Hidden = "隐藏",
            Submit = "提交",
            Save = "确定",
            Refresh = "刷新",
            Edit = "编辑",
            Delete = "删除",
            DeleteConfirmTitle = "确认删除",
            CommentPlaceholder = "写下你的评论...",
            CommentHint = "补充你的解决方案、经验或建议。",
            DeleteCommentConfirm = "确认删除这条评论后将无法恢复。",
            EmptyComments = "暂无评论",
            SignInRequired = "登录后才能点赞、收藏和评论。",
            NotFoundTitle = "帖子不存在",
            NotFoundMessage = "这篇帖子可能已被删除或暂时不可用。"
        };
    }

    /// <summary>
    /// Labels for the publish page; isEditMode switches the title, hints, button text and
    /// permission messages between creating and editing.
    /// </summary>
    private object BuildPostPublishStrings(bool isEditMode)
    {
        if (_localizer.IsEnglish)
        {
            return new
            {
                Title = isEditMode ? "Edit Post" : "Publish Post",
                Loading = "Loading editor...",
                PageTitle = isEditMode ? "Edit post" : "Create a post",
                PageHint = isEditMode
                    ? "Update the title, category, and content without changing the rest of the community flow."
                    : "Share a reproducible flow, useful details, and practical examples.",
                TitleField = "Title",
                PlaceholderTitle = "A title worth opening",
                Category = "Category",
                Content = "Content",
                PlaceholderContent = "Describe your method, context, and key steps clearly.",
                UploadImage = "Upload image",
                ContentHint = "The first image in the content will be used as the cover automatically.",
                Save = isEditMode ? "Save" : "Publish",
                Refresh = "Refresh",
                Validation = "Title, category, and content are required.",
                NoPermissionTitle = isEditMode ? "Editing is unavailable" : "Posting is unavailable",
                NoPermissionMessage = isEditMode
                    ? "You can only edit your own posts unless you're an admin."
                    : "Upgrade your account or contact an admin to publish community posts.",
                NoCategoryDesc = "No available category. Please wait for admin configuration."
            };
        }

        return new
        {
            Title = isEditMode ? "编辑帖子" : "发布帖子",
            Loading = "正在加载编辑器...",
            PageTitle = isEditMode ? "编辑帖子" : "发布帖子",
            PageHint = isEditMode
                ? "仅修改当前帖子的标题、分类和正文，其他社区流程保持不变。"
                : "分享你的流程、经验和可复现的做法。",
            TitleField = "标题",
            PlaceholderTitle = "写一个让人愿意点开的标题",
            Category = "分类",
            Content = "正文",
            PlaceholderContent = "把你的场景、方法和关键步骤写清楚。",
            UploadImage = "上传图片",
            ContentHint = "正文中的第一张图片会自动作为封面。",
            Save = isEditMode ? "保存" : "发布",
            Refresh = "刷新",
            Validation = "标题、分类和正文为必填项。",
            NoPermissionTitle = isEditMode ? "暂时无法编辑" : "暂时无法发布",
            NoPermissionMessage = isEditMode
                ? "只有帖子作者或管理员可以编辑这篇帖子。"
                : "请升级账号权限或联系管理员开通发帖能力。",
            NoCategoryDesc = "当前没有可用分类，请等待管理员配置。"
        };
    }

    private List<CommunityCategoryDto> BuildPostPublishCategories(CommunityPostDto? editPost)
    {
        // Only enabled categories are offered, ordered by SortOrder then Id.
        var categories = (_bootstrap.Categories ?? [])
            .Where(item => item.IsEnabled)
            .OrderBy(item => item.SortOrder)
            .ThenBy(item => item.Id)
            .ToList();

        // An edited post whose category is disabled or missing still needs its category
        // selectable. The admin copy is used if it exists, otherwise a disabled placeholder. The
        // placeholder's int.MinValue sort order puts it first, while an admin copy is placed by
        // its own SortOrder.
        if (editPost is not null && categories.All(item => item.Id != editPost.CategoryId))
        {
            var managementCategory = _bootstrap.Management?.Categories?.FirstOrDefault(item => item.Id == editPost.CategoryId);
            categories.Insert(0, managementCategory ?? new CommunityCategoryDto
            {
                Id = editPost.CategoryId,
                Name = string.IsNullOrWhiteSpace(editPost.CategoryName)
                    ? (_localizer.IsEnglish ? "Current Category" : "当前分类")
                    : editPost.CategoryName,
                Slug = string.Empty,
                AccentColor = "#2563EB",
                SortOrder = int.MinValue,
                IsEnabled = false,
                PostCount = 0
            });
        }

        return categories
            .OrderBy(item => item.SortOrder)
            .ThenBy(item => item.Id)
            .ToList();
    }

    private static object MapCategory(CommunityCategoryDto item)
    {
        // A blank accent color falls back to the same default used for the placeholder category.
        return new
        {
            item.Id,
            item.Name,
            item.Slug,
            AccentColor = string.IsNullOrWhiteSpace(item.AccentColor) ? "#2563EB" : item.AccentColor,
            item.SortOrder,
            item.IsEnabled,
            item.PostCount
        };
    }

    private object MapPostPreviewForRender(CommunityPostDto item)
    {
        // Summary and cover are filled from the content when the stored values are blank, and the
        // cover then goes through the service's display normalization.
        return new
        {
            item.Id,
            item.CategoryId,
            item.CategoryName,
            item.Title,
            Summary = ResolvePostSummary(item.Summary, item.Content),
            CoverImageUrl = _communityService.NormalizeImageUrlForDisplay(ResolvePostCoverImageUrl(item.CoverImageUrl, item.Content)),
            item.AuthorName,
            item.IsPinned,
            item.IsPublished,
            PublishedAt = item.PublishedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentUICulture),
            item.LikeCount,
            item.CommentCount,
            item.FavoriteCount,
            item.LikedByCurrentUser,
            item.FavoritedByCurrentUser,
            item.AuthoredByCurrentUser
        };
    }

    private static object MapPostDetailRender(CommunityPostDto item, string normalizedContentHtml)
    {
        // Both the summary and the content come from the normalized HTML, and comment times are
        // shown in local time.
        return new
        {
            item.Id,
            item.CategoryName,
            item.Title,
            Summary = ResolvePostSummary(item.Summary, normalizedContentHtml),
            Content = normalizedContentHtml,
            item.AuthorName,
            item.IsPinned,
            item.IsPublished,
            PublishedAt = item.PublishedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentUICulture),
            item.LikeCount,
            item.CommentCount,
            item.FavoriteCount,
            item.LikedByCurrentUser,
            item.FavoritedByCurrentUser,
            item.CanEdit,
            item.CanDelete,
            Comments = item.Comments.Select(comment => new
            {
                comment.Id,
                comment.UserName,
                comment.Content,
                CreatedAt = comment.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentUICulture),
                comment.IsCurrentUser,
                comment.CanEdit,
                comment.CanDelete
            })
        };
    }

    private static object ToMiniPost(CommunityPostDto item)
    {
        // Small card for the Library lists: id, title, summary and category name.
        return new
        {
            item.Id,
            item.Title,
            Summary = ResolvePostSummary(item.Summary, item.Content),
            item.CategoryName
        };
    }

    /// <summary>
    /// A non-blank stored summary wins once trimmed. Otherwise plain text from the HTML is used,
    /// returned whole up to 180 characters.
    /// </summary>
    private static string ResolvePostSummary(string? summary, string? contentHtml)
    {
        var normalized = (summary ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            return normalized;
        }

        var plainText = ExtractPlainText(contentHtml);
        if (string.IsNullOrWhiteSpace(plainText))
        {
            return string.Empty;
        }

        if (plainText.Length <= 180)
        {
            return plainText;
        }

        // Longer text keeps 179 characters, drops trailing spaces and adds "...". A 250-character
        // text therefore becomes at most 182 characters.
        return $"{plainText[..179].TrimEnd()}...";
    }

    /// <summary>
    /// A non-blank stored cover wins. Otherwise the first quoted img src in the HTML is used, so
    /// &lt;p&gt;&lt;img class="a" src='x.png'&gt;&lt;/p&gt; gives "x.png". No match gives an empty
    /// string.
    /// </summary>
    private static string ResolvePostCoverImageUrl(string? coverImageUrl, string? contentHtml)
    {
        var normalizedCover = (coverImageUrl ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(normalizedCover))
        {
            return normalizedCover;
        }

        var match = ImageSourceRegex.Match(contentHtml ?? string.Empty);
        if (!match.Success)
        {
            return string.Empty;
        }

        return match.Groups["src"].Value.Trim();
    }

    private static string ExtractPlainText(string? contentHtml)
    {
        if (string.IsNullOrWhiteSpace(contentHtml))
        {
            return string.Empty;
        }

        // Block breaks become spaces before the other tags are blanked, so "<p>One</p><p>Two</p>"
        // comes out as "One Two" rather than "OneTwo".
        var value = BlockTagRegex.Replace(contentHtml, " ");
        value = HtmlTagRegex.Replace(value, " ");
        // Decoding happens after tags are removed, so escaped markup such as &lt;b&gt; ends up as
        // text and is not stripped. Non-breaking spaces are made plain so the next step can
        // collapse them.
        value = System.Net.WebUtility.HtmlDecode(value).Replace('\u00A0', ' ');
        // Runs of whitespace, including the spaces left by removed tags, collapse to one space
        // before the final trim.
        value = WhitespaceRegex.Replace(value, " ");
        return value.Trim();
    }

    /// <summary>
    /// Used only when nothing has ever loaded and a fetch returns nothing. Interaction and
    /// management are off, and the profile is a localized guest.
    /// </summary>
    private CommunityBootstrapResponse BuildFallbackState()
    {
        return new CommunityBootstrapResponse
        {
            CommunityName = _localizer.IsEnglish ? "Task Community" : "任务社区",
            Description = _localizer.IsEnglish ? "Community service is not available right now." : "社区服务当前不可用。",
            CanInteract = false,
            CanManage = false,
            Profile = new CommunityProfileDto
            {
                UserName = "guest",
                DisplayName = _localizer.IsEnglish ? "Guest" : "访客"
            },
            Management = new CommunityManagementDto()
        };
    }
}
