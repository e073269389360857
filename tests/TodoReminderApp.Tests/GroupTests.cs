/*
 * Drives GroupsViewModel's commands on the UI thread against the test server and answers its
 * prompts through HeadlessDialogs. Answers are queued before each call in the order the view model
 * asks for them, and shown dialogs are read back from HeadlessDialogs.Shown. Several users sign in
 * one after another on the same services, so whoever signed in last is the user the view model
 * acts as. The tests then check both the view model's list and the server's store.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Dispatching;
using TodoReminderApp.HeadlessHost;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Tests;

public class GroupTests
{
    /// <summary>
    /// Shared localizer used to compare dialog titles in the active language.
    /// </summary>
    private static readonly LocalizationService L = LocalizationService.Instance;

    /// <summary>App services, a page shown for the dialogs, and the view model over them.</summary>
    private static async Task<(ServiceProvider Services, GroupsViewModel Vm)> StartAsync()
    {
        var services = await TestHost.CreateServicesAsync();
        // A page is shown so the view model's prompts have a page to appear on.
        await TestHost.ShowAsync(new ContentPage());
        // Built by hand from the API service rather than resolved from the container.
        return (services, new GroupsViewModel(services.GetRequiredService<IApiService>()));
    }

    /// <summary>Runs the action on the UI thread, as the page's buttons do.</summary>
    private static Task Ui(Func<Task> action) => HeadlessPlatform.Dispatcher!.DispatchAsync(action);

    /// <summary>
    /// Switches the signed-in user on the same services; every test user shares one password.
    /// </summary>
    private static Task SignInAsync(IServiceProvider services, StubServer.ServerUser user) =>
        services.GetRequiredService<IAuthService>().LoginAsync(user.UserName, "secret1");

    [Fact]
    public async Task Create_a_group_lists_it_as_mine_and_a_blank_name_sends_nothing()
    {
        var (services, vm) = await StartAsync();
        using var _ = services;
        var store = (await TestHost.ServerAsync()).Store;
        var user = await TestHost.SignInNewUserAsync(services);

        // Whitespace-only name: nothing may be sent, so the store holds no group for the user.
        HeadlessDialogs.Enqueue("   ");
        await Ui(vm.CreateGroupAsync);
        Assert.Empty(store.GroupsOf(user.Id));

        HeadlessDialogs.Enqueue("Family");
        await Ui(vm.CreateGroupAsync);
        // Single shows the create both posted the group and reloaded the list.
        var group = Assert.Single(vm.Groups);
        Assert.Equal("Family", group.GroupName);
        Assert.True(group.IsCreator);
        // The created group's description is expected to include the creator's name.
        Assert.Contains(user.UserName, group.Description);
    }

    [Fact]
    public async Task Join_by_id_lists_both_members_and_an_unknown_id_is_refused()
    {
        var (services, vm) = await StartAsync();
        using var _ = services;
        var store = (await TestHost.ServerAsync()).Store;
        // The owner signs in first and then the joiner, so from here the view model acts as the
        // joiner.
        var owner = await TestHost.SignInNewUserAsync(services);
        var group = store.CreateGroup(owner.Id, "Club", null);
        var joiner = await TestHost.SignInNewUserAsync(services);

        // An id the test expects no group to have.
        HeadlessDialogs.Enqueue("99999");
        await Ui(vm.JoinGroupAsync);
        // Shown[^1] is the latest dialog, here the failure alert.
        Assert.Equal(L.Get("Groups_JoinFailed"), HeadlessDialogs.Shown[^1].Title);
        Assert.Empty(store.GroupsOf(joiner.Id));

        HeadlessDialogs.Enqueue(group.Id.ToString());
        await Ui(vm.JoinGroupAsync);
        var joined = Assert.Single(vm.Groups);
        Assert.False(joined.IsCreator);

        await Ui(() => vm.ViewMembersAsync(joined));
        // Members come one per line, owner first and then the joiner, each written as the name
        // followed by a parenthesis.
        var lines = HeadlessDialogs.Shown[^1].Message!.Split('\n');
        Assert.Equal(2, lines.Length);
        Assert.StartsWith(owner.UserName + " (", lines[0]);
        Assert.StartsWith(joiner.UserName + " (", lines[1]);
    }

    [Fact]
    public async Task Edit_name_and_description_as_creator()
    {
        var (services, vm) = await StartAsync();
        using var _ = services;
        var user = await TestHost.SignInNewUserAsync(services);
        (await TestHost.ServerAsync()).Store.CreateGroup(user.Id, "Old", "old text");
        await Ui(vm.LoadGroupsAsync);

        // Answers for the two prompts in order: the name first, then the description.
        HeadlessDialogs.Enqueue("New name");
        HeadlessDialogs.Enqueue("New text");
        await Ui(() => vm.EditGroupAsync(vm.Groups[0]));

        // The list must show the edit, so the view model updates or reloads its groups after
        // saving.
        Assert.Equal("New name", vm.Groups[0].GroupName);
        Assert.Equal("New text", vm.Groups[0].Description);
    }

    [Fact]
    public async Task The_creator_removes_a_member_and_a_member_leaves()
    {
        var (services, vm) = await StartAsync();
        using var _ = services;
        var store = (await TestHost.ServerAsync()).Store;
        // The owner signs in last and is the acting user for the removal.
        var leaver = await TestHost.SignInNewUserAsync(services);
        var removed = await TestHost.SignInNewUserAsync(services);
        var owner = await TestHost.SignInNewUserAsync(services);
        var group = store.CreateGroup(owner.Id, "Team", null);
        store.JoinGroup(group.Id, leaver.Id);
        store.JoinGroup(group.Id, removed.Id);
        await Ui(vm.LoadGroupsAsync);

        // Two answers: the member to remove, picked by user name, then the confirmation.
        HeadlessDialogs.Enqueue(removed.UserName);
        HeadlessDialogs.Enqueue(true);
        await Ui(() => vm.ManageMembersAsync(vm.Groups[0]));
        Assert.Empty(store.GroupsOf(removed.Id));

        // Switches to the leaver and reloads so the list shows the group from that user's side.
        await SignInAsync(services, leaver);
        await Ui(vm.LoadGroupsAsync);
        HeadlessDialogs.Enqueue(true);
        await Ui(() => vm.LeaveGroupAsync(vm.Groups[0]));
        Assert.Empty(vm.Groups);
        // Only the owner is left once both members are gone.
        Assert.Equal([owner.Id], group.MemberIds);
    }

    [Fact]
    public async Task Delete_as_creator()
    {
        var (services, vm) = await StartAsync();
        using var _ = services;
        var store = (await TestHost.ServerAsync()).Store;
        var user = await TestHost.SignInNewUserAsync(services);
        var group = store.CreateGroup(user.Id, "Gone", null);
        await Ui(vm.LoadGroupsAsync);

        // Confirms the delete prompt.
        HeadlessDialogs.Enqueue(true);
        await Ui(() => vm.DeleteGroupAsync(vm.Groups[0]));

        Assert.Empty(vm.Groups);
        Assert.Null(store.FindGroup(group.Id));
    }

    [Fact]
    public async Task The_creator_cannot_leave_and_a_member_cannot_delete()
    {
        var (services, vm) = await StartAsync();
        using var _ = services;
        var store = (await TestHost.ServerAsync()).Store;
        var member = await TestHost.SignInNewUserAsync(services);
        var owner = await TestHost.SignInNewUserAsync(services);
        var group = store.CreateGroup(owner.Id, "Kept", null);
        store.JoinGroup(group.Id, member.Id);
        await Ui(vm.LoadGroupsAsync);

        HeadlessDialogs.Enqueue(true);
        // The owner signed in last, so this is the creator trying to leave, which must fail with
        // the leave-failed title.
        await Ui(() => vm.LeaveGroupAsync(vm.Groups[0]));
        Assert.Equal(L.Get("Groups_LeaveFailed"), HeadlessDialogs.Shown[^1].Title);

        // vm.Groups isn't reloaded after switching to the member, so the same group entry from the
        // owner's list is used.
        await SignInAsync(services, member);
        HeadlessDialogs.Enqueue(true);
        await Ui(() => vm.DeleteGroupAsync(vm.Groups[0]));
        Assert.Equal(L.Get("Groups_DeleteFailed"), HeadlessDialogs.Shown[^1].Title);
        // Both members remain and the group still exists.
        Assert.Equal(2, group.MemberIds.Count);
        Assert.NotNull(store.FindGroup(group.Id));
    }
}
