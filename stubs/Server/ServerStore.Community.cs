// Stand-in for the app's backend (which can't be had): the community (categories, posts, comments,
// likes, favourites, members' community flags, uploaded images) and the notification-channel policy
// (each channel's order and whether it is Pro-only). Rights come from the users' own data here.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace StubServer;

public sealed class CommunityCategory
{
    public int Id { get; init; }
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    public string AccentColor { get; set; } = "#2563EB";
    public int SortOrder { get; set; }
    public bool IsEnabled { get; set; } = true;
}

public sealed class CommunityPost
{
    public int Id { get; init; }
    public int AuthorId { get; init; }
    public int CategoryId { get; set; }
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public bool IsPinned { get; set; }
    public bool IsPublished { get; set; } = true;
    public DateTime PublishedAtUtc { get; init; }
    public HashSet<int> LikedBy { get; } = [];
    public HashSet<int> FavoritedBy { get; } = [];
    public List<CommunityComment> Comments { get; } = [];
}

public sealed class CommunityComment
{
    public int Id { get; init; }
    public int UserId { get; init; }
    public string Content { get; set; } = "";
    public DateTime CreatedAtUtc { get; init; }
}

/// <summary>A user's community flags; a user who is not active may read but not take part.</summary>
public sealed class CommunityMember
{
    public string? DisplayName { get; set; }
    public string? AvatarUrl { get; set; }
    public bool IsActive { get; set; } = true;
}

public sealed record ChannelPolicy(string Type, int SortOrder, bool IsProOnly);

/// <summary>A refused community call: the HTTP status and the message the client shows.</summary>
public sealed class CommunityRefusal(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public partial class ServerStore
{
    /// <summary>The channel types of the app's catalog; the policy starts with all of them free, in this order.</summary>
    private static readonly string[] ChannelTypes =
    [
        "dingtalk_group", "dingtalk_inner", "wework_robot", "wework_agent", "gotify", "feishu", "feishu_app", "email", "bark",
        "socket", "webhook", "telegram", "serverchan", "pushplus", "qmsg", "discord_bot", "sms"
    ];
    private static readonly Dictionary<string, string> ImageTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif", [".webp"] = "image/webp"
    };

    private readonly List<CommunityCategory> _categories =
    [
        new() { Id = 1, Name = "General", Slug = "general", SortOrder = 1 },
        new() { Id = 2, Name = "Tips", Slug = "tips", AccentColor = "#16A34A", SortOrder = 2 }
    ];
    private readonly List<CommunityPost> _posts = [];
    private readonly Dictionary<int, CommunityMember> _members = [];
    private readonly Dictionary<string, byte[]> _images = [];
    private List<ChannelPolicy> _channelPolicy = [.. ChannelTypes.Select((type, i) => new ChannelPolicy(type, i + 1, false))];
    private int _lastCommunityId = 100;

    /// <summary>Whether only Pro members (and admins) may use the notification channel of this type.</summary>
    public bool IsChannelProOnly(string type)
    {
        lock (_gate) return _channelPolicy.Any(p => p.IsProOnly && string.Equals(p.Type, type, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The community as the caller sees it: feed, profile, channel policy, and the management view for admins.</summary>
    public JsonElement CommunityBootstrap(ServerUser caller)
    {
        lock (_gate)
        {
            var feed = _posts.Where(p => p.IsPublished).ToList();
            // Serialized under the lock, so no list changes while it is read.
            return JsonSerializer.SerializeToElement(new
            {
                communityName = "Task Community",
                description = "Share how you plan, remind and get things done.",
                canInteract = Member(caller.Id).IsActive,
                canManage = caller.IsAdmin,
                categories = _categories.Where(c => c.IsEnabled).OrderBy(c => c.SortOrder).ThenBy(c => c.Id).Select(c => CategoryToClient(c, feed)),
                posts = SortedPosts(feed).Select(p => PostToClient(p, caller)),
                profile = new
                {
                    userId = caller.Id, userName = caller.UserName, displayName = DisplayName(caller.Id), avatarUrl = Member(caller.Id).AvatarUrl ?? "",
                    isPro = caller.IsPro, isAdmin = caller.IsAdmin, canCreatePost = CanCreatePost(caller),
                    likeCount = _posts.Count(p => p.LikedBy.Contains(caller.Id)), commentCount = _posts.Sum(p => p.Comments.Count(c => c.UserId == caller.Id)),
                    favoriteCount = _posts.Count(p => p.FavoritedBy.Contains(caller.Id)), postCount = _posts.Count(p => p.AuthorId == caller.Id)
                },
                notificationChannels = _channelPolicy,
                management = !caller.IsAdmin ? null : new
                {
                    categories = _categories.OrderBy(c => c.SortOrder).ThenBy(c => c.Id).Select(c => CategoryToClient(c, _posts)),
                    posts = SortedPosts(_posts).Select(p => PostToClient(p, caller)),
                    users = _users.Select(u => new
                    {
                        userId = u.Id, userName = u.UserName, displayName = DisplayName(u.Id), email = u.Email, isAdmin = u.IsAdmin, isPro = u.IsPro,
                        isActive = Member(u.Id).IsActive, createTime = u.CreatedAt, postCount = _posts.Count(p => p.AuthorId == u.Id),
                        commentCount = _posts.Sum(p => p.Comments.Count(c => c.UserId == u.Id)),
                        likeCount = _posts.Count(p => p.LikedBy.Contains(u.Id)), favoriteCount = _posts.Count(p => p.FavoritedBy.Contains(u.Id))
                    }),
                    notificationChannels = _channelPolicy
                }
            }, JsonSerializerOptions.Web);
        }
    }

    /// <summary>Likes the post, or takes the like back; returns the post id. <paramref name="favorite"/> does the same for favourites.</summary>
    public int ToggleReaction(ServerUser user, int postId, bool favorite)
    {
        lock (_gate)
        {
            RequireActive(user);
            var post = VisiblePost(user, postId);
            var set = favorite ? post.FavoritedBy : post.LikedBy;
            if (!set.Add(user.Id)) set.Remove(user.Id);
            return postId;
        }
    }

    public int AddComment(ServerUser user, int postId, string? content)
    {
        lock (_gate)
        {
            RequireActive(user);
            var post = VisiblePost(user, postId);
            var comment = new CommunityComment { Id = ++_lastCommunityId, UserId = user.Id, Content = Required(content, "Comment"), CreatedAtUtc = DateTime.UtcNow };
            post.Comments.Add(comment);
            return comment.Id;
        }
    }

    /// <summary>Edits or deletes a comment: the writer's own, or any for admins.</summary>
    public int ChangeComment(ServerUser user, int postId, int commentId, string? content, bool delete)
    {
        lock (_gate)
        {
            RequireActive(user);
            var post = VisiblePost(user, postId);
            var comment = post.Comments.FirstOrDefault(c => c.Id == commentId) ?? throw new CommunityRefusal(404, "Comment not found.");
            RequireOwnerOrAdmin(user, comment.UserId);
            if (delete) post.Comments.Remove(comment);
            else comment.Content = Required(content, "Comment");
            return commentId;
        }
    }

    public int CreatePost(ServerUser user, int categoryId, string? title, string? content)
    {
        lock (_gate)
        {
            if (!CanCreatePost(user)) throw new CommunityRefusal(403, "Publishing posts is for Pro users only.");
            var post = new CommunityPost
            {
                Id = ++_lastCommunityId, AuthorId = user.Id, CategoryId = UsableCategory(categoryId).Id, Title = Required(title, "Title"),
                Content = RequiredHtml(content), PublishedAtUtc = DateTime.UtcNow
            };
            _posts.Add(post);
            return post.Id;
        }
    }

    /// <summary>The author (or an admin) may change category, title and content; only admins pin and hide.</summary>
    public int UpdatePost(ServerUser user, int postId, int? categoryId, string? title, string? content, bool? isPinned, bool? isPublished)
    {
        lock (_gate)
        {
            RequireActive(user);
            var post = VisiblePost(user, postId);
            RequireOwnerOrAdmin(user, post.AuthorId);
            if (isPinned is not null || isPublished is not null) RequireAdmin(user);
            post.CategoryId = categoryId is { } id && id != post.CategoryId ? UsableCategory(id).Id : post.CategoryId;
            post.Title = title is null ? post.Title : Required(title, "Title");
            post.Content = content is null ? post.Content : RequiredHtml(content);
            post.IsPinned = isPinned ?? post.IsPinned;
            post.IsPublished = isPublished ?? post.IsPublished;
            return postId;
        }
    }

    public int DeletePost(ServerUser user, int postId)
    {
        lock (_gate)
        {
            RequireActive(user);
            RequireOwnerOrAdmin(user, VisiblePost(user, postId).AuthorId);
            _posts.RemoveAll(p => p.Id == postId);
            return postId;
        }
    }

    /// <summary>Creates the category when <paramref name="id"/> is 0, else updates it; admins only.</summary>
    public int SaveCategory(ServerUser user, int id, string? name, string? slug, string? accentColor, int sortOrder, bool isEnabled)
    {
        lock (_gate)
        {
            RequireAdmin(user);
            var category = id == 0 ? new CommunityCategory { Id = ++_lastCommunityId } : _categories.FirstOrDefault(c => c.Id == id) ?? throw new CommunityRefusal(404, "Category not found.");
            category.Name = Required(name, "Category name");
            category.Slug = slug?.Trim() ?? "";
            category.AccentColor = string.IsNullOrWhiteSpace(accentColor) ? category.AccentColor : accentColor.Trim();
            category.SortOrder = sortOrder;
            category.IsEnabled = isEnabled;
            if (id == 0) _categories.Add(category);
            return category.Id;
        }
    }

    /// <summary>Admins only; a category that still holds posts is kept.</summary>
    public int DeleteCategory(ServerUser user, int id)
    {
        lock (_gate)
        {
            RequireAdmin(user);
            if (_posts.Any(p => p.CategoryId == id)) throw new CommunityRefusal(400, "Move or delete the category's posts first.");
            if (_categories.RemoveAll(c => c.Id == id) == 0) throw new CommunityRefusal(404, "Category not found.");
            return id;
        }
    }

    /// <summary>Admins change a user's display name, avatar, admin and Pro rights and whether the user may take part.</summary>
    public int UpdateCommunityUser(ServerUser admin, int userId, string? displayName, string? avatarUrl, bool? isAdmin, bool? isPro, bool? isActive)
    {
        lock (_gate)
        {
            RequireAdmin(admin);
            var user = FindUser(userId) ?? throw new CommunityRefusal(404, "User not found.");
            var member = Member(userId);
            member.DisplayName = displayName is null ? member.DisplayName : displayName.Trim();
            member.AvatarUrl = avatarUrl is null ? member.AvatarUrl : avatarUrl.Trim();
            member.IsActive = isActive ?? member.IsActive;
            user.IsAdmin = isAdmin ?? user.IsAdmin;
            if (isPro is { } pro && pro != user.IsPro) user.ProExpireAtUtc = pro ? DateTime.UtcNow.AddYears(1) : null;
            return userId;
        }
    }

    /// <summary>Replaces the channel policy; admins only.</summary>
    public void SaveChannelPolicy(ServerUser user, IReadOnlyList<ChannelPolicy>? channels)
    {
        lock (_gate)
        {
            RequireAdmin(user);
            if (channels is null || channels.Any(c => string.IsNullOrWhiteSpace(c.Type))) throw new CommunityRefusal(400, "Every channel needs its type.");
            _channelPolicy = [.. channels.OrderBy(c => c.SortOrder)];
        }
    }

    /// <summary>Keeps an uploaded image and returns the address it is served at.</summary>
    public string SaveImage(ServerUser user, string? fileName, string? contentBase64)
    {
        var extension = Path.GetExtension(fileName ?? "");
        if (!ImageTypes.ContainsKey(extension)) throw new CommunityRefusal(400, "Only PNG, JPEG, GIF and WebP images can be uploaded.");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(contentBase64 ?? ""); }
        catch (FormatException) { throw new CommunityRefusal(400, "The image could not be read."); }
        if (bytes.Length == 0) throw new CommunityRefusal(400, "The image is empty.");

        var name = Guid.NewGuid().ToString("N") + extension.ToLowerInvariant();
        lock (_gate)
        {
            RequireActive(user);
            _images[name] = bytes;
        }

        return "/api/Community/images/" + name;
    }

    /// <summary>An uploaded image and its content type, or null.</summary>
    public (byte[] Bytes, string ContentType)? FindImage(string name)
    {
        lock (_gate) return _images.TryGetValue(name, out var bytes) ? (bytes, ImageTypes[Path.GetExtension(name)]) : null;
    }

    private CommunityMember Member(int userId) => _members.TryGetValue(userId, out var member) ? member : _members[userId] = new CommunityMember();

    private string DisplayName(int userId) => Member(userId).DisplayName is { Length: > 0 } name ? name : FindUser(userId)?.UserName ?? "";

    private bool CanCreatePost(ServerUser user) => Member(user.Id).IsActive && (user.IsPro || user.IsAdmin);

    private void RequireActive(ServerUser user)
    {
        if (!Member(user.Id).IsActive) throw new CommunityRefusal(403, "This account can't take part in the community.");
    }

    private static void RequireAdmin(ServerUser user)
    {
        if (!user.IsAdmin) throw new CommunityRefusal(403, "Only community admins can do this.");
    }

    private static void RequireOwnerOrAdmin(ServerUser user, int ownerId)
    {
        if (user.Id != ownerId && !user.IsAdmin) throw new CommunityRefusal(403, "You can only change your own posts and comments.");
    }

    /// <summary>A post the user may see: published, or the user's own, or any for admins.</summary>
    private CommunityPost VisiblePost(ServerUser user, int postId) =>
        _posts.FirstOrDefault(p => p.Id == postId && (p.IsPublished || p.AuthorId == user.Id || user.IsAdmin)) ?? throw new CommunityRefusal(404, "Post not found.");

    private CommunityCategory UsableCategory(int id) =>
        _categories.FirstOrDefault(c => c.Id == id && c.IsEnabled) ?? throw new CommunityRefusal(400, "Choose an available category.");

    private static string Required(string? value, string field) =>
        string.IsNullOrWhiteSpace(value) ? throw new CommunityRefusal(400, $"{field} is required.") : value.Trim();

    /// <summary>Content counts as empty when it has neither text nor an image once the markup is taken out.</summary>
    private static string RequiredHtml(string? html) =>
        Regex.IsMatch(html ?? "", "<img\\b", RegexOptions.IgnoreCase) || !string.IsNullOrWhiteSpace(System.Net.WebUtility.HtmlDecode(Regex.Replace(html ?? "", "<[^>]*>", "")))
            ? html!.Trim()
            : throw new CommunityRefusal(400, "Content is required.");

    private static IEnumerable<CommunityPost> SortedPosts(IEnumerable<CommunityPost> posts) =>
        posts.OrderByDescending(p => p.IsPinned).ThenByDescending(p => p.PublishedAtUtc).ThenByDescending(p => p.Id);

    private object CategoryToClient(CommunityCategory c, IEnumerable<CommunityPost> counted) => new
    {
        id = c.Id, name = c.Name, slug = c.Slug, accentColor = c.AccentColor, sortOrder = c.SortOrder, isEnabled = c.IsEnabled,
        postCount = counted.Count(p => p.CategoryId == c.Id)
    };

    private object PostToClient(CommunityPost p, ServerUser caller)
    {
        var mayChange = p.AuthorId == caller.Id || caller.IsAdmin;
        return new
        {
            id = p.Id, categoryId = p.CategoryId, categoryName = _categories.FirstOrDefault(c => c.Id == p.CategoryId)?.Name ?? "",
            title = p.Title, summary = "", content = p.Content, coverImageUrl = "", authorName = DisplayName(p.AuthorId),
            authorAvatarUrl = Member(p.AuthorId).AvatarUrl ?? "", isPinned = p.IsPinned, isPublished = p.IsPublished, publishedAt = p.PublishedAtUtc,
            likeCount = p.LikedBy.Count, commentCount = p.Comments.Count, favoriteCount = p.FavoritedBy.Count,
            likedByCurrentUser = p.LikedBy.Contains(caller.Id), favoritedByCurrentUser = p.FavoritedBy.Contains(caller.Id),
            authoredByCurrentUser = p.AuthorId == caller.Id, canEdit = mayChange, canDelete = mayChange,
            comments = p.Comments.Select(c => new
            {
                id = c.Id, postId = p.Id, userId = c.UserId, userName = DisplayName(c.UserId), content = c.Content, createdAt = c.CreatedAtUtc,
                isCurrentUser = c.UserId == caller.Id, canEdit = c.UserId == caller.Id || caller.IsAdmin, canDelete = c.UserId == caller.Id || caller.IsAdmin
            })
        };
    }
}
