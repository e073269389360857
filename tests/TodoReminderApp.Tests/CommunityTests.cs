/*
 * Drives CommunityViewModel from a signed-in user's services and checks each action against the
 * test server's store. The tests also seed and change that store directly: posts, comments, admin
 * rights and Pro expiry. Most checks call LoadAsync after an action and read the result through
 * GetBootstrapSnapshot or GetPostById, so they test what the server kept rather than local state.
 * The admin test keeps the original channel policy and writes it back at the end, because the
 * store is shared with other tests.
 */
using Microsoft.Extensions.DependencyInjection;
using TodoReminderApp.Models;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Tests;

public class CommunityTests
{
    /// <summary>
    /// Returns the provider undisposed; each caller disposes it with a using declaration.
    /// </summary>
    private static async Task<(ServiceProvider Services, CommunityViewModel Vm, StubServer.ServerUser User, StubServer.ServerStore Store)> SignInAsync()
    {
        var services = await TestHost.CreateServicesAsync();
        var user = await TestHost.SignInNewUserAsync(services);
        return (services, services.GetRequiredService<CommunityViewModel>(), user, (await TestHost.ServerAsync()).Store);
    }

    /// <summary>A published post by a new Pro user, made on the server in-process.</summary>
    private static (StubServer.ServerUser Author, int PostId) SeedPost(StubServer.ServerStore store, string title)
    {
        // Random names and e-mails keep authors unique in the shared store.
        var author = store.AddUser($"author{Guid.NewGuid():N}", $"{Guid.NewGuid():N}@example.test", "secret1");
        // Gives the author Pro status for a day, matching the rule the publish test checks that
        // only Pro users may publish.
        author.ProExpireAtUtc = DateTime.UtcNow.AddDays(1);
        // Category 1 is the one the feed test expects to be named General.
        return (author, store.CreatePost(author, 1, title, "<p>Plan the day before it starts.</p>"));
    }

    [Fact]
    public async Task The_feed_loads_with_categories_posts_and_the_profile()
    {
        var (services, vm, user, store) = await SignInAsync();
        using var _ = services;
        var postId = SeedPost(store, "Morning routine").PostId;

        await vm.LoadAsync();

        var state = vm.GetBootstrapSnapshot();
        Assert.True(state.CanInteract);
        Assert.Contains(state.Categories, c => c.Name == "General");
        Assert.Contains(state.Posts, p => p.Id == postId && p.Title == "Morning routine" && p.CategoryName == "General");
        Assert.Equal(user.Id, state.Profile.UserId);
        // A plain new user has no Pro expiry, so interaction is allowed but creating posts isn't.
        Assert.False(state.Profile.CanCreatePost);
        // Channels are expected in the snapshot even for a non-admin.
        Assert.NotEmpty(state.NotificationChannels);
    }

    [Fact]
    public async Task Like_favourite_and_undo_then_comment_edit_and_delete_it()
    {
        var (services, vm, _, store) = await SignInAsync();
        using var _s = services;
        var postId = SeedPost(store, "Inbox zero").PostId;
        await vm.LoadAsync();

        // Each toggle flips the state, so a second call undoes it; counts of 1 and then 0 hold
        // because the post is fresh and nobody else touches it.
        Assert.True((await vm.ToggleLikeAsync(postId)).Success);
        Assert.True((await vm.ToggleFavoriteAsync(postId)).Success);
        await vm.LoadAsync();
        var post = vm.GetPostById(postId)!;
        Assert.True(post is { LikedByCurrentUser: true, LikeCount: 1, FavoritedByCurrentUser: true, FavoriteCount: 1 });

        Assert.True((await vm.ToggleLikeAsync(postId)).Success);
        Assert.True((await vm.ToggleFavoriteAsync(postId)).Success);
        await vm.LoadAsync();
        post = vm.GetPostById(postId)!;
        Assert.True(post is { LikedByCurrentUser: false, LikeCount: 0, FavoritedByCurrentUser: false, FavoriteCount: 0 });

        // refreshAfterSuccess: false skips the reload, so the next check sees the comment the view
        // model added locally.
        var added = await vm.AddCommentAsync(postId, "Works for me", refreshAfterSuccess: false);
        Assert.True(added.Success, added.Message);
        // The comment shown at once takes the server's id, so it can be edited before a reload.
        Assert.Contains(vm.GetPostById(postId)!.Comments, c => c.Id == added.EntityId);
        // EntityId is the new comment's server id, returned by AddCommentAsync.
        Assert.True((await vm.UpdateCommentAsync(postId, added.EntityId!.Value, "Works for me too")).Success);
        await vm.LoadAsync();
        // Single also proves the edit replaced the comment rather than adding a second one.
        Assert.Equal("Works for me too", Assert.Single(vm.GetPostById(postId)!.Comments, c => c.Id == added.EntityId).Content);

        Assert.True((await vm.DeleteCommentAsync(postId, added.EntityId.Value)).Success);
        await vm.LoadAsync();
        Assert.Empty(vm.GetPostById(postId)!.Comments);
    }

    [Fact]
    public async Task Publish_refuses_non_Pro_and_empty_posts_then_edit_and_delete()
    {
        var (services, vm, user, _) = await SignInAsync();
        using var _s = services;
        var request = new CommunityPostCreateRequest { CategoryId = 1, Title = "Weekly review", Content = "<p>Every Friday.</p>" };
        // Refused first because the user isn't Pro yet.
        Assert.False((await vm.PublishPostAsync(request)).Success);

        // The expiry is set on the store's own user object; LoadAsync then refreshes the profile
        // so CanCreatePost turns true.
        user.ProExpireAtUtc = DateTime.UtcNow.AddDays(1);
        await vm.LoadAsync();
        Assert.True(vm.GetBootstrapSnapshot().Profile.CanCreatePost);
        // A blank title, and content that is only an empty paragraph, are each refused.
        Assert.False((await vm.PublishPostAsync(new() { CategoryId = 1, Title = " ", Content = "<p>Text</p>" })).Success);
        Assert.False((await vm.PublishPostAsync(new() { CategoryId = 1, Title = "Title", Content = "<p> </p>" })).Success);
        var published = await vm.PublishPostAsync(request);
        Assert.True(published.Success, published.Message);
        var postId = published.EntityId!.Value;

        // Moving to category 2 must show as Tips, and the writer must be marked as the author.
        Assert.True((await vm.UpdatePostAsync(postId, new() { CategoryId = 2, Title = "Weekly review, revised", Content = "<p>Fridays at five.</p>" })).Success);
        await vm.LoadAsync();
        Assert.True(vm.GetPostById(postId) is { Title: "Weekly review, revised", CategoryName: "Tips", AuthoredByCurrentUser: true });

        Assert.True((await vm.DeletePostAsync(postId)).Success);
        await vm.LoadAsync();
        // GetPostById gives null once the post is gone from the feed.
        Assert.Null(vm.GetPostById(postId));
    }

    [Fact]
    public async Task An_admin_manages_categories_posts_users_and_channels_and_a_non_admin_is_refused()
    {
        // The plain user's provider is disposed in the block below before the admin signs in on a
        // new one.
        var (plainServices, plain, _, store) = await SignInAsync();
        var postId = SeedPost(store, "Pin me").PostId;
        var member = store.AddUser($"member{Guid.NewGuid():N}", $"{Guid.NewGuid():N}@example.test", "secret1");
        // A one-channel policy that makes email Pro-only, used for both the refused and the
        // allowed update.
        var channels = new CommunityNotificationChannelUpdateRequest { Channels = [new() { Type = "email", SortOrder = 1, IsProOnly = true }] };
        using (plainServices)
        {
            await plain.LoadAsync();
            // A non-admin sees no management users, and every admin action below is refused.
            Assert.Empty(plain.GetBootstrapSnapshot().Management.Users);
            Assert.False((await plain.SaveCategoryAsync(new() { Name = "Mine" })).Success);
            Assert.False((await plain.DeleteCategoryAsync(2)).Success);
            Assert.False((await plain.UpdatePostAsync(postId, new() { IsPinned = true })).Success);
            Assert.False((await plain.UpdateUserAsync(member.Id, new() { IsAdmin = true })).Success);
            Assert.False((await plain.UpdateNotificationChannelsAsync(channels)).Success);
        }

        var (services, vm, admin, _) = await SignInAsync();
        using var _s = services;
        // Made admin after sign-in; the following LoadAsync picks up the new rights.
        store.MakeAdmin(admin.Id);
        await vm.LoadAsync();
        // Kept so the channel policy can be put back for later tests.
        var original = new CommunityNotificationChannelUpdateRequest { Channels = vm.GetBootstrapSnapshot().Management.NotificationChannels };

        // A category with no Id is created; passing the returned id on the next call updates it
        // instead.
        var created = await vm.SaveCategoryAsync(new() { Name = "Reviews", Slug = "reviews", SortOrder = 3, IsEnabled = true });
        Assert.True(created.Success, created.Message);
        Assert.True((await vm.SaveCategoryAsync(new() { Id = created.EntityId!.Value, Name = "Weekly reviews", SortOrder = 3, IsEnabled = false })).Success);
        // Read without a reload, so SaveCategoryAsync must refresh the management categories
        // itself.
        Assert.Contains(vm.GetBootstrapSnapshot().Management.Categories, c => c.Id == created.EntityId && c is { Name: "Weekly reviews", IsEnabled: false });
        Assert.True((await vm.DeleteCategoryAsync(created.EntityId.Value)).Success);
        // Pinned and unpublished: the post must stay in the management list but drop out of the
        // feed.
        Assert.True((await vm.UpdatePostAsync(postId, new() { IsPinned = true, IsPublished = false })).Success);
        Assert.True((await vm.UpdateUserAsync(member.Id, new() { DisplayName = "Maya", IsPro = true, IsActive = false })).Success);
        Assert.True((await vm.UpdateNotificationChannelsAsync(channels)).Success);
        // Checked on the store directly rather than through the view model.
        Assert.True(store.IsChannelProOnly("email"));

        await vm.LoadAsync();
        var state = vm.GetBootstrapSnapshot();
        Assert.DoesNotContain(state.Management.Categories, c => c.Id == created.EntityId);
        Assert.Contains(state.Management.Posts, p => p.Id == postId && p is { IsPinned: true, IsPublished: false });
        Assert.DoesNotContain(state.Posts, p => p.Id == postId);
        Assert.Contains(state.Management.Users, u => u.UserId == member.Id && u is { DisplayName: "Maya", IsPro: true, IsActive: false });
        // Puts back the policy read before the changes.
        Assert.True((await vm.UpdateNotificationChannelsAsync(original)).Success);
    }

    [Fact]
    public async Task Only_the_writer_or_an_admin_may_change_a_comment_or_delete_a_post()
    {
        var (services, vm, user, store) = await SignInAsync();
        using var _s = services;
        var (author, postId) = SeedPost(store, "Not yours");
        // The comment belongs to the author, not to the signed-in user.
        var commentId = store.AddComment(author, postId, "Mine");
        await vm.LoadAsync();

        Assert.False((await vm.UpdateCommentAsync(postId, commentId, "Changed")).Success);
        Assert.False((await vm.DeleteCommentAsync(postId, commentId)).Success);
        Assert.False((await vm.DeletePostAsync(postId)).Success);

        // Granted without a reload; the deletes that follow succeed, so the rights are checked on
        // each request.
        store.MakeAdmin(user.Id);
        Assert.True((await vm.DeleteCommentAsync(postId, commentId)).Success);
        Assert.True((await vm.DeletePostAsync(postId)).Success);
    }
}
