using System.Collections.ObjectModel;
using System.Windows.Input;
using TodoReminderApp.Models;
using TodoReminderApp.Services;

namespace TodoReminderApp.ViewModels;

/// <summary>
/// The groups page: the user's groups and the create, join, members, edit, delete and leave
/// actions. Every question and outcome is a dialog on the current page; after a change the list
/// is loaded again from the server.
/// </summary>
public class GroupsViewModel : BaseViewModel
{
    private readonly IApiService _apiService;
    private readonly LocalizationService _localizer = LocalizationService.Instance;

    /// <summary>
    /// The page builds this without DI, so the API client comes from the running app's services.
    /// </summary>
    public GroupsViewModel() : this(Helpers.ServiceHelper.GetService<IApiService>())
    {
    }

    public GroupsViewModel(IApiService apiService)
    {
        _apiService = apiService;
        Title = _localizer.Get("Groups_Title");
        OnCreateGroupCommand = new Command(async () => await CreateGroupAsync());
        OnJoinGroupCommand = new Command(async () => await JoinGroupAsync());
    }

    public ObservableCollection<Group> Groups { get; } = new();

    public ICommand OnCreateGroupCommand { get; }

    public ICommand OnJoinGroupCommand { get; }

    /// <summary>
    /// On failure the shown list is kept and the reason is shown.
    /// </summary>
    public async Task LoadGroupsAsync()
    {
        var response = await _apiService.GetAsync<ApiResponse<Wrapper<Group>>>("Group/my-groups");
        if (response?.Success != true)
        {
            await AlertAsync(_localizer.Get("Common_Error"), string.Format(_localizer.Get("Groups_LoadFailedFormat"), response?.Message));
            return;
        }

        Groups.Clear();
        foreach (var group in response.Data?.Values ?? [])
            Groups.Add(group);
    }

    /// <summary>
    /// A cancelled or blank name sends nothing. The description names the creator.
    /// </summary>
    public async Task CreateGroupAsync()
    {
        var name = await PromptAsync("Groups_CreatePromptTitle", "Groups_CreatePromptMessage", "Groups_GroupNamePlaceholder");
        if (string.IsNullOrWhiteSpace(name))
            return;

        var user = await CurrentUserStore.GetAsync();
        if (user is null)
        {
            await AlertAsync(_localizer.Get("Common_Error"), _localizer.Get("Groups_MissingUser"));
            return;
        }

        var description = string.Format(_localizer.Get("Groups_DescriptionFormat"), user.UserName, user.Id);
        var response = await _apiService.PostAsync<ApiResponse<Group>>("Group", new { groupName = name.Trim(), description });
        await ReportAsync(response, "Groups_CreateSuccess", "Groups_CreateFailed");
    }

    /// <summary>
    /// The ID must be a positive number; the server refuses an unknown one.
    /// </summary>
    public async Task JoinGroupAsync()
    {
        var text = await PromptAsync("Groups_JoinPromptTitle", "Groups_JoinPromptMessage", "Groups_GroupIdPlaceholder", keyboard: Keyboard.Numeric);
        if (text is null)
            return;

        if (!int.TryParse(text.Trim(), out var groupId) || groupId <= 0)
        {
            await AlertAsync(_localizer.Get("Common_Error"), _localizer.Get("Groups_InvalidGroupId"));
            return;
        }

        var response = await _apiService.PostAsync<ApiResponse<Group>>($"Group/{groupId}/join", new { });
        await ReportAsync(response, "Groups_JoinSuccess", "Groups_JoinFailed");
    }

    /// <summary>
    /// Lists the members one a line, marking the creator and the current user.
    /// </summary>
    public async Task ViewMembersAsync(Group group)
    {
        var members = await GetMembersAsync(group);
        if (members is null)
            return;

        var currentUserId = (await CurrentUserStore.GetAsync())?.Id;
        var lines = members.Select(m => m.UserName
            + (m.IsCreator ? $" ({_localizer.Get("Groups_CreatorBadge")})" : string.Empty)
            + (m.UserId == currentUserId ? $" ({_localizer.Get("Groups_CurrentUserBadge")})" : string.Empty));
        await AlertAsync(string.Format(_localizer.Get("Groups_MembersTitleFormat"), group.Id),
            members.Count == 0 ? _localizer.Get("Groups_NoMembers") : string.Join("\n", lines));
    }

    /// <summary>
    /// The creator picks a member other than themself and confirms, and the member is removed.
    /// </summary>
    public async Task ManageMembersAsync(Group group)
    {
        var members = await GetMembersAsync(group);
        if (members is null)
            return;

        var title = string.Format(_localizer.Get("Groups_ManageMembersTitleFormat"), group.GroupName);
        var removable = members.Where(m => !m.IsCreator).ToList();
        if (removable.Count == 0)
        {
            await AlertAsync(title, _localizer.Get("Groups_NoRemovableMembers"));
            return;
        }

        var choice = CurrentPage is { } page
            ? await page.DisplayActionSheet(title, _localizer.Get("Common_Cancel"), null, removable.Select(m => m.UserName).ToArray())
            : null;
        var member = removable.FirstOrDefault(m => m.UserName == choice);
        if (member is null
            || !await ConfirmAsync("Groups_RemoveMemberConfirmTitle", string.Format(_localizer.Get("Groups_RemoveMemberConfirmFormat"), member.UserName, group.GroupName), "Common_Confirm"))
            return;

        var response = await _apiService.DeleteAsync<ApiResponse<object>>($"Group/{group.Id}/members/{member.UserId}");
        await ReportAsync(response, "Groups_RemoveMemberSuccess", "Groups_RemoveMemberFailed");
    }

    /// <summary>
    /// Asks for the new name (blank or cancel stops) and then the optional description.
    /// </summary>
    public async Task EditGroupAsync(Group group)
    {
        var name = await PromptAsync("Groups_EditPromptTitle", "Groups_EditNamePrompt", "Groups_GroupNamePlaceholder", group.GroupName);
        if (string.IsNullOrWhiteSpace(name))
            return;

        var description = await PromptAsync("Groups_EditPromptTitle", "Groups_EditDescriptionPrompt", "Groups_DescriptionPlaceholder", group.Description ?? string.Empty);
        if (description is null)
            return;

        var response = await _apiService.PutAsync<ApiResponse<Group>>($"Group/{group.Id}", new { groupName = name.Trim(), description });
        await ReportAsync(response, "Groups_UpdateSuccess", "Groups_UpdateFailed");
    }

    public async Task DeleteGroupAsync(Group group)
    {
        if (!await ConfirmAsync("Groups_DeleteConfirmTitle", string.Format(_localizer.Get("Groups_DeleteConfirmFormat"), group.GroupName), "Common_Delete"))
            return;

        var response = await _apiService.DeleteAsync<ApiResponse<object>>($"Group/{group.Id}");
        await ReportAsync(response, "Groups_DeleteSuccess", "Groups_DeleteFailed");
    }

    public async Task LeaveGroupAsync(Group group)
    {
        if (!await ConfirmAsync("Groups_LeaveConfirmTitle", string.Format(_localizer.Get("Groups_LeaveConfirmFormat"), group.GroupName), "Common_Leave"))
            return;

        var response = await _apiService.PostAsync<ApiResponse<object>>($"Group/{group.Id}/leave", new { });
        await ReportAsync(response, "Groups_LeaveSuccess", "Groups_LeaveFailed");
    }

    /// <summary>
    /// Null, after an alert, when the members could not be loaded.
    /// </summary>
    private async Task<List<GroupMember>?> GetMembersAsync(Group group)
    {
        var response = await _apiService.GetAsync<ApiResponse<Wrapper<GroupMember>>>($"Group/{group.Id}/members");
        if (response?.Success == true)
            return response.Data?.Values ?? [];

        await AlertAsync(_localizer.Get("Groups_GetMembersFailed"), response?.Message ?? string.Empty);
        return null;
    }

    /// <summary>
    /// Shows the outcome of a change; after a success the list is loaded again.
    /// </summary>
    private async Task ReportAsync<T>(ApiResponse<T>? response, string successKey, string failedKey)
    {
        if (response?.Success != true)
        {
            await AlertAsync(_localizer.Get(failedKey), response?.Message ?? string.Empty);
            return;
        }

        await AlertAsync(_localizer.Get("Common_Success"), _localizer.Get(successKey));
        await LoadGroupsAsync();
    }

    private static Page? CurrentPage => Shell.Current?.CurrentPage ?? Application.Current?.MainPage;

    private Task AlertAsync(string title, string message)
    {
        // With no page to host the alert, the call completes without showing anything.
        return CurrentPage?.DisplayAlert(title, message, _localizer.Get("Common_Ok")) ?? Task.CompletedTask;
    }

    private Task<bool> ConfirmAsync(string titleKey, string message, string acceptKey)
    {
        return CurrentPage?.DisplayAlert(_localizer.Get(titleKey), message, _localizer.Get(acceptKey), _localizer.Get("Common_Cancel"))
            ?? Task.FromResult(false);
    }

    private Task<string?> PromptAsync(string titleKey, string messageKey, string placeholderKey, string initialValue = "", Keyboard? keyboard = null)
    {
        return CurrentPage?.DisplayPromptAsync(_localizer.Get(titleKey), _localizer.Get(messageKey), _localizer.Get("Common_Ok"),
            _localizer.Get("Common_Cancel"), _localizer.Get(placeholderKey), keyboard: keyboard, initialValue: initialValue)
            ?? Task.FromResult<string?>(null);
    }
}
