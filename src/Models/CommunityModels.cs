namespace TodoReminderApp.Models;

/// <summary>
/// Everything the community pages show, as the server sends it for the signed-in user. Management
/// is filled only for admins.
/// </summary>
public class CommunityBootstrapResponse
{
    public string CommunityName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool CanInteract { get; set; }
    public bool CanManage { get; set; }
    public List<CommunityCategoryDto> Categories { get; set; } = [];
    public List<CommunityPostDto> Posts { get; set; } = [];
    public CommunityProfileDto Profile { get; set; } = new();
    public List<CommunityNotificationChannelDto> NotificationChannels { get; set; } = [];
    public CommunityManagementDto Management { get; set; } = new();
}

/// <summary>
/// The admin view: every category and post, hidden ones included, the users and the channel policy.
/// </summary>
public class CommunityManagementDto
{
    public List<CommunityCategoryDto> Categories { get; set; } = [];
    public List<CommunityPostDto> Posts { get; set; } = [];
    public List<CommunityManagedUserDto> Users { get; set; } = [];
    public List<CommunityNotificationChannelDto> NotificationChannels { get; set; } = [];
}

public class CommunityManagedUserDto
{
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public bool IsAdmin { get; set; }
    public bool IsPro { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreateTime { get; set; }
    public int PostCount { get; set; }
    public int CommentCount { get; set; }
    public int LikeCount { get; set; }
    public int FavoriteCount { get; set; }
}

/// <summary>
/// The signed-in user in the community; the counts are the user's own likes, comments, favourites
/// and posts.
/// </summary>
public class CommunityProfileDto
{
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string AvatarUrl { get; set; } = string.Empty;
    public bool IsPro { get; set; }
    public bool IsAdmin { get; set; }
    public bool CanCreatePost { get; set; }
    public int LikeCount { get; set; }
    public int CommentCount { get; set; }
    public int FavoriteCount { get; set; }
    public int PostCount { get; set; }
}

public class CommunityCategoryDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string AccentColor { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsEnabled { get; set; }
    public int PostCount { get; set; }
}

public class CommunityPostDto
{
    public int Id { get; set; }
    public int CategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string CoverImageUrl { get; set; } = string.Empty;
    public string AuthorName { get; set; } = string.Empty;
    public string AuthorAvatarUrl { get; set; } = string.Empty;
    public bool IsPinned { get; set; }
    public bool IsPublished { get; set; }
    public DateTime PublishedAt { get; set; }
    public int LikeCount { get; set; }
    public int CommentCount { get; set; }
    public int FavoriteCount { get; set; }
    public bool LikedByCurrentUser { get; set; }
    public bool FavoritedByCurrentUser { get; set; }
    public bool AuthoredByCurrentUser { get; set; }
    public bool CanEdit { get; set; }
    public bool CanDelete { get; set; }
    public List<CommunityCommentDto> Comments { get; set; } = [];
}

public class CommunityCommentDto
{
    public int Id { get; set; }
    public int PostId { get; set; }
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public bool IsCurrentUser { get; set; }
    public bool CanEdit { get; set; }
    public bool CanDelete { get; set; }
}

/// <summary>
/// One channel's place in the list and whether only Pro members may use it. The names come from
/// the local catalog, not the server.
/// </summary>
public class CommunityNotificationChannelDto
{
    public string Type { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsProOnly { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool ClientSideOnly { get; set; }
}

/// <summary>
/// The outcome of a community call; EntityId is the id of the post, comment, category or user it
/// touched (a new one's id after a create).
/// </summary>
public class CommunityActionResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int? EntityId { get; set; }
}

public class CommunityPostCreateRequest
{
    public int CategoryId { get; set; }
    public string? Title { get; set; }
    public string? Content { get; set; }
}

/// <summary>
/// Only the fields that are set change. Authors may change category, title and content; pinning
/// and hiding are for admins.
/// </summary>
public class CommunityPostAdminUpdateRequest
{
    public int? CategoryId { get; set; }
    public string? Title { get; set; }
    public string? Content { get; set; }
    public bool? IsPinned { get; set; }
    public bool? IsPublished { get; set; }
}

public class CommunityUserAdminUpdateRequest
{
    public string? DisplayName { get; set; }
    public string? AvatarUrl { get; set; }
    public bool? IsAdmin { get; set; }
    public bool? IsPro { get; set; }
    public bool? IsActive { get; set; }
}

/// <summary>
/// Id 0 creates a category; any other id updates that one.
/// </summary>
public class CommunityCategoryUpsertRequest
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string AccentColor { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsEnabled { get; set; }
}

/// <summary>
/// The whole channel policy as the admin saves it: each channel's type, order and Pro-only flag.
/// </summary>
public class CommunityNotificationChannelUpdateRequest
{
    public List<CommunityNotificationChannelDto> Channels { get; set; } = [];
}

public class CommunityPostImagePayload
{
    public string FileName { get; set; } = string.Empty;
    public string ImageUrl { get; set; } = string.Empty;
}

/// <summary>
/// What a community page gets as "client": the API address and authorization header for direct
/// calls, whether it may make them, and who the user is.
/// </summary>
public class CommunityClientContext
{
    public string ApiBaseUrl { get; set; } = string.Empty;
    public string AuthorizationHeaderValue { get; set; } = string.Empty;
    public bool UseDirectRequests { get; set; }
    public int UserId { get; set; }
    public bool IsAdmin { get; set; }
    public bool IsPro { get; set; }
}
