// Stand-in for the app's backend (which can't be had): the community feed, interactions, posts,
// administration, the notification-channel policy and image upload.
namespace StubServer.Endpoints;

public sealed record CommentBody(string? Content);
public sealed record PostBody(int? CategoryId, string? Title, string? Content, bool? IsPinned, bool? IsPublished);
public sealed record CategoryBody(string? Name, string? Slug, string? AccentColor, int SortOrder, bool IsEnabled);
public sealed record CommunityUserBody(string? DisplayName, string? AvatarUrl, bool? IsAdmin, bool? IsPro, bool? IsActive);
public sealed record ChannelPolicyBody(List<ChannelPolicy>? Channels);
public sealed record ImageBody(string? FileName, string? ContentBase64);

public static class CommunityEndpoints
{
    public static void MapCommunityEndpoints(this WebApplication app)
    {
        // Images are read by the WebView's img tags, which send no token.
        app.MapGet("/api/Community/images/{name}", (string name, ServerStore store) =>
            store.FindImage(name) is { } image ? Results.File(image.Bytes, image.ContentType) : Results.NotFound());

        // Every call answers the id it touched; a refusal becomes its status and message.
        var community = app.MapGroup("/api/Community").RequireUser().AddEndpointFilter(async (context, next) =>
        {
            try
            {
                return await next(context);
            }
            catch (CommunityRefusal refusal)
            {
                return ApiResults.Fail(refusal.Status, refusal.Message);
            }
        });

        community.MapGet("bootstrap", (HttpContext c, ServerStore store) => ApiResults.Ok(store.CommunityBootstrap(c.CurrentUser())));
        community.MapPost("posts/{id:int}/like", (int id, HttpContext c, ServerStore store) => ApiResults.Ok(store.ToggleReaction(c.CurrentUser(), id, favorite: false)));
        community.MapPost("posts/{id:int}/favorite", (int id, HttpContext c, ServerStore store) => ApiResults.Ok(store.ToggleReaction(c.CurrentUser(), id, favorite: true)));
        community.MapPost("posts/{id:int}/comments", (int id, CommentBody body, HttpContext c, ServerStore store) =>
            ApiResults.Ok(store.AddComment(c.CurrentUser(), id, body.Content)));
        community.MapPut("posts/{id:int}/comments/{commentId:int}", (int id, int commentId, CommentBody body, HttpContext c, ServerStore store) =>
            ApiResults.Ok(store.ChangeComment(c.CurrentUser(), id, commentId, body.Content, delete: false)));
        community.MapDelete("posts/{id:int}/comments/{commentId:int}", (int id, int commentId, HttpContext c, ServerStore store) =>
            ApiResults.Ok(store.ChangeComment(c.CurrentUser(), id, commentId, null, delete: true)));

        community.MapPost("posts", (PostBody body, HttpContext c, ServerStore store) =>
            ApiResults.Ok(store.CreatePost(c.CurrentUser(), body.CategoryId ?? 0, body.Title, body.Content)));
        community.MapPut("posts/{id:int}", (int id, PostBody body, HttpContext c, ServerStore store) =>
            ApiResults.Ok(store.UpdatePost(c.CurrentUser(), id, body.CategoryId, body.Title, body.Content, body.IsPinned, body.IsPublished)));
        community.MapDelete("posts/{id:int}", (int id, HttpContext c, ServerStore store) => ApiResults.Ok(store.DeletePost(c.CurrentUser(), id)));

        community.MapPost("categories", (CategoryBody b, HttpContext c, ServerStore store) =>
            ApiResults.Ok(store.SaveCategory(c.CurrentUser(), 0, b.Name, b.Slug, b.AccentColor, b.SortOrder, b.IsEnabled)));
        community.MapPut("categories/{id:int}", (int id, CategoryBody b, HttpContext c, ServerStore store) =>
            ApiResults.Ok(store.SaveCategory(c.CurrentUser(), id, b.Name, b.Slug, b.AccentColor, b.SortOrder, b.IsEnabled)));
        community.MapDelete("categories/{id:int}", (int id, HttpContext c, ServerStore store) => ApiResults.Ok(store.DeleteCategory(c.CurrentUser(), id)));

        community.MapPut("users/{userId:int}", (int userId, CommunityUserBody b, HttpContext c, ServerStore store) =>
            ApiResults.Ok(store.UpdateCommunityUser(c.CurrentUser(), userId, b.DisplayName, b.AvatarUrl, b.IsAdmin, b.IsPro, b.IsActive)));
        community.MapPut("notification-channels", (ChannelPolicyBody body, HttpContext c, ServerStore store) =>
        {
            store.SaveChannelPolicy(c.CurrentUser(), body.Channels);
            return ApiResults.Ok(null);
        });
        community.MapPost("images", (ImageBody body, HttpContext c, ServerStore store) =>
            ApiResults.Ok(new { fileName = body.FileName, imageUrl = store.SaveImage(c.CurrentUser(), body.FileName, body.ContentBase64) }));
    }
}
