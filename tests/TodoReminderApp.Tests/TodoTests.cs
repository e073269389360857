using Microsoft.Extensions.DependencyInjection;
using StubServer;
using TodoReminderApp.HeadlessHost;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Tests;

public class TodoTests
{
    [Fact]
    public async Task Classic_list_loads_page_one_searches_filters_and_pages()
    {
        using var services = await TestHost.CreateServicesAsync();
        var store = (await TestHost.ServerAsync()).Store;
        var user = await TestHost.SignInNewUserAsync(services);
        var friend = store.AddUser($"friend{user.Id}", $"friend{user.Id}@example.test", "secret1");
        var family = store.CreateGroup(friend.Id, "Family", null);
        family.MemberIds.Add(user.Id);
        for (var i = 1; i <= 21; i++) store.AddTodo(user.Id, $"Chore {i}", DateTime.UtcNow.AddHours(i));
        store.AddTodo(friend.Id, "Buy milk", DateTime.UtcNow.AddDays(2), priority: 3, groupId: family.Id);
        store.CompleteTodo(store.AddTodo(user.Id, "Old task", DateTime.UtcNow.AddDays(-1)));
        // CreateServicesAsync cleared Preferences, so without this the list would start in the
        // Timepage layout, as the layout test shows.
        TodoDisplayLayoutSettings.SetLayoutMode(TodoDisplayLayoutMode.Classic);
        var vm = services.GetRequiredService<TodoListViewModel>();

        await vm.RefreshCurrentLayoutAsync(true);
        // Seeded are 21 chores, Buy milk and Old task, so TotalCount is 23. At 20 a page that
        // gives 2 pages, the second holding 3. Old task is the single completed one.
        Assert.Equal((20, 2, 23, 1), (vm.Todos.Count, vm.TotalPages, vm.TotalCount, vm.CompletedCount));
        await ClassicLoadAsync(vm, () => vm.NextPageCommand.Execute(null));
        Assert.Equal((2, 3), (vm.CurrentPage, vm.Todos.Count));
        await ClassicLoadAsync(vm, () => vm.PreviousPageCommand.Execute(null));
        Assert.Equal((1, 20), (vm.CurrentPage, vm.Todos.Count));

        // Upper-case MILK still finds Buy milk, so the search ignores case.
        vm.SearchText = "MILK";
        await ClassicLoadAsync(vm, () => vm.SearchCommand.Execute(null));
        Assert.Equal("Family", Assert.Single(vm.Todos).GroupName);
        vm.SearchText = "";
        await ClassicLoadAsync(vm, () => vm.SetSelectedStatusCommand.Execute("Completed"));
        Assert.Equal("Old task", Assert.Single(vm.Todos).Title);
        await ClassicLoadAsync(vm, () => vm.SetSelectedStatusCommand.Execute("__all__"));
        await ClassicLoadAsync(vm, () => vm.SelectedPriorityOption = vm.PriorityOptions.First(o => o.Code == "High"));
        Assert.Equal("Buy milk", Assert.Single(vm.Todos).Title);
        await ClassicLoadAsync(vm, () => vm.SelectedPriorityOption = vm.PriorityOptions[0]);
        // Groups holds the family group only after this load, so Single below would otherwise
        // throw.
        await vm.LoadGroupsAsync();
        await ClassicLoadAsync(vm, () => vm.SelectedGroup = vm.Groups.Single(g => g.Id == family.Id));
        Assert.Equal("Buy milk", Assert.Single(vm.Todos).Title);
    }

    [Fact]
    public async Task Timepage_range_gives_each_days_todos_and_counts_and_the_overview_its_days()
    {
        using var services = await TestHost.CreateServicesAsync();
        var store = (await TestHost.ServerAsync()).Store;
        var user = await TestHost.SignInNewUserAsync(services);
        var today = DateTime.Today;
        store.AddTodo(user.Id, "Standup", today.AddHours(9).ToUniversalTime());
        store.CompleteTodo(store.AddTodo(user.Id, "Report", today.AddHours(10).ToUniversalTime()));
        // Missed is yesterday and still pending, which makes yesterday's summary report
        // HasOverdue.
        store.AddTodo(user.Id, "Missed", today.AddDays(-1).AddHours(8).ToUniversalTime());
        var vm = services.GetRequiredService<TodoListViewModel>();
        var changes = 0;
        vm.TimepageDataChanged += (_, _) => changes++;

        await vm.EnsureTimepageRangeAsync(today.AddDays(-7), today.AddDays(7));
        // A second request for the same range and a refresh raise TimepageDataChanged no further,
        // so changes stays at 1.
        await vm.EnsureTimepageRangeAsync(today.AddDays(-7), today.AddDays(7));
        await vm.RefreshCurrentLayoutAsync();
        Assert.Equal(1, changes);
        Assert.Equal(["Standup", "Report"], vm.GetTimepageTodosForDay(today).Select(t => t.Title));
        var summary = vm.GetTimepageSummaryForDay(today)!;
        Assert.Equal((2, 1, 1), (summary.TotalCount, summary.PendingCount, summary.CompletedCount));
        Assert.True(vm.GetTimepageSummaryForDay(today.AddDays(-1))!.HasOverdue);

        var overview = await vm.GetTimepageCalendarRangeSnapshotAsync(today.AddDays(-180), today.AddDays(180), 1);
        Assert.Equal(361, overview.Count);
        var day = overview.Single(d => d.Date == today);
        Assert.Equal((2, "Standup"), (day.TotalCount, Assert.Single(day.Todos!.Values!).Title));
        // Building the overview snapshot raises no TimepageDataChanged.
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task Add_refuses_an_empty_title_saves_a_todo_and_a_free_user_at_the_limit_gets_the_upgrade_prompt()
    {
        using var services = await TestHost.CreateServicesAsync();
        var store = (await TestHost.ServerAsync()).Store;
        var user = await TestHost.SignInNewUserAsync(services);
        // The list must be shown inside a Shell first, because the commands navigate through
        // Shell.Current.
        var (vm, root) = await ShowTodoListAsync(services);

        var editor = await OpenEditorAsync(() => vm.AddTodoCommand.Execute(null));
        editor.SaveCommand.Execute(null);
        // Saving with an empty title shows the localized enter-title alert instead of saving.
        await TestHost.WaitUntilAsync(() => HeadlessDialogs.Shown.Any(d => d.Message == LocalizationService.Instance.Get("AddEdit_EnterTitle")));
        editor.TodoTitle = "Pay rent";
        editor.SaveCommand.Execute(null);
        await TestHost.WaitUntilAsync(() => Shell.Current.CurrentPage == root && store.PendingTodoCount(user.Id) == 1);

        for (var i = 0; i < ServerStore.FreePendingTodoLimit - 1; i++) store.AddTodo(user.Id, $"Chore {i}", DateTime.UtcNow.AddDays(1));
        editor = await OpenEditorAsync(() => vm.AddTodoCommand.Execute(null));
        editor.TodoTitle = "One too many";
        // The dialog count is recorded so the wait below catches only the alert raised by this
        // save.
        var shown = HeadlessDialogs.Shown.Count;
        editor.SaveCommand.Execute(null);
        await TestHost.WaitUntilAsync(() => HeadlessDialogs.Shown.Count > shown);
        Assert.True(ProUpgradePromptHelper.ShouldSuggestUpgrade(HeadlessDialogs.Shown[^1].Message));
        // The refused save leaves the pending count at the limit.
        Assert.Equal(ServerStore.FreePendingTodoLimit, store.PendingTodoCount(user.Id));
    }

    [Fact]
    public async Task Edit_loads_and_saves_complete_marks_done_and_delete_asks_once()
    {
        using var services = await TestHost.CreateServicesAsync();
        var store = (await TestHost.ServerAsync()).Store;
        var user = await TestHost.SignInNewUserAsync(services);
        var call = store.AddTodo(user.Id, "Call mom", DateTime.Today.AddHours(20).ToUniversalTime());
        store.AddTodo(user.Id, "Water plants", DateTime.Today.AddHours(21).ToUniversalTime());
        var (vm, root) = await ShowTodoListAsync(services);
        // Loading today's range fills TimepageTodos, which the editor is opened from.
        await vm.EnsureTimepageRangeAsync(DateTime.Today, DateTime.Today);

        var editor = await OpenEditorAsync(() => vm.EditTodoCommand.Execute(vm.TimepageTodos.Single(t => t.Id == call.Id)));
        await TestHost.WaitUntilAsync(() => editor.TodoTitle == "Call mom" && !editor.IsBusy);
        editor.TodoTitle = "Call dad";
        editor.SaveCommand.Execute(null);
        await TestHost.WaitUntilAsync(() => Shell.Current.CurrentPage == root && vm.TimepageTodos.Any(t => t.Title == "Call dad"));

        await vm.ExecuteCompleteTodoAsync(call.Id);
        Assert.True(vm.GetTimepageTodosForDay(DateTime.Today).Single(t => t.Id == call.Id).IsCompleted);

        var plants = vm.TimepageTodos.Single(t => t.Title == "Water plants");
        HeadlessDialogs.Clear();
        HeadlessDialogs.Enqueue(false);
        // Delete shows a confirm dialog, so it runs on the headless UI dispatcher.
        await HeadlessPlatform.Dispatcher!.DispatchAsync(() => vm.ExecuteDeleteTodoAsync(plants));
        Assert.NotNull(store.FindVisibleTodo(user.Id, plants.Id));
        HeadlessDialogs.Enqueue(true);
        await HeadlessPlatform.Dispatcher!.DispatchAsync(() => vm.ExecuteDeleteTodoAsync(plants));
        Assert.Null(store.FindVisibleTodo(user.Id, plants.Id));
        // One confirm per delete call, two in all, so neither call asked twice.
        Assert.Equal(2, HeadlessDialogs.Shown.Count);
        Assert.DoesNotContain(vm.TimepageTodos, t => t.Id == plants.Id);
    }

    [Fact]
    public async Task The_saved_layout_mode_and_theme_selection_read_back()
    {
        using var services = await TestHost.CreateServicesAsync();
        var vm = services.GetRequiredService<TodoListViewModel>();
        // With Preferences cleared, the default layout is Timepage.
        Assert.True(vm.IsTimepageLayout);
        TodoDisplayLayoutSettings.SetLayoutMode(TodoDisplayLayoutMode.Classic);
        vm.ApplySavedLayoutMode();
        Assert.True(vm.IsClassicLayout);

        var raised = 0;
        EventHandler onChanged = (_, _) => raised++;
        TimepageThemeCatalog.ThemeSelectionChanged += onChanged;
        TimepageThemeCatalog.SaveThemeSelection("custom", "#ff8800");
        Assert.Equal("custom", Preferences.Get("timepage_html_theme", ""));
        // The custom color is read back in upper case.
        Assert.Equal(("custom", "#FF8800"), (TimepageThemeCatalog.GetPreferredTheme().Key, TimepageThemeCatalog.GetSavedCustomColor()));
        TimepageThemeCatalog.SaveThemeSelection("graphite-night", null);
        TimepageThemeCatalog.ThemeSelectionChanged -= onChanged;
        // Saving a named theme with a null color keeps the saved custom color. Each save raised
        // the event once, two in all, and the handler is removed before the count is checked.
        Assert.Equal(("graphite-night", "#FF8800", 2), (TimepageChromeThemeCatalog.GetPreferredTheme().Key, TimepageThemeCatalog.GetSavedCustomColor(), raised));
    }

    [Fact]
    public async Task Past_the_free_limit_the_server_refuses_a_new_todo_with_an_upgrade_message_and_Pro_has_no_limit()
    {
        using var services = await TestHost.CreateServicesAsync();
        var store = (await TestHost.ServerAsync()).Store;
        var user = await TestHost.SignInNewUserAsync(services);
        for (var i = 0; i < ServerStore.FreePendingTodoLimit; i++) store.AddTodo(user.Id, $"Chore {i}", DateTime.UtcNow.AddDays(1));
        var api = services.GetRequiredService<IApiService>();
        var request = new TodoCreateRequest { Title = "One more", RemindTime = DateTime.Now.AddHours(1), TimeZoneId = TimeZoneHelper.GetLocalTimeZoneId() };

        // The server answers the create request itself with a message that counts as an upgrade
        // suggestion.
        Assert.True(ProUpgradePromptHelper.ShouldSuggestUpgrade(await api.PostAsync<ApiResponse<object>>("Todo", request)));
        // An expiry 30 days ahead makes the same user Pro, and the same request then succeeds.
        store.FindUser(user.Id)!.ProExpireAtUtc = DateTime.UtcNow.AddDays(30);
        Assert.True((await api.PostAsync<ApiResponse<object>>("Todo", request)).Success);
    }

    /// <summary>The list view model on a shown Shell page, with the editor route the app registers.</summary>
    private static async Task<(TodoListViewModel, Page)> ShowTodoListAsync(IServiceProvider services)
    {
        var vm = services.GetRequiredService<TodoListViewModel>();
        // The route is replaced so that navigation builds a bare page bound to a new transient
        // editor view model.
        TestHost.RegisterRoute("AddEditTodoPage", () => new ContentPage { BindingContext = services.GetRequiredService<AddEditTodoViewModel>() });
        // The page is created on the headless dispatcher.
        var root = await HeadlessPlatform.Dispatcher!.DispatchAsync(() => new ContentPage { BindingContext = vm });
        await TestHost.ShowAsync(root, inShell: true);
        vm.RegisterAsActiveInstance();
        return (vm, root);
    }

    private static async Task<AddEditTodoViewModel> OpenEditorAsync(Action open)
    {
        // The command runs on the dispatcher because it navigates. The wait ends when the current
        // Shell page is bound to an editor view model.
        await HeadlessPlatform.Dispatcher!.DispatchAsync(open);
        await TestHost.WaitUntilAsync(() => Shell.Current.CurrentPage.BindingContext is AddEditTodoViewModel);
        return (AddEditTodoViewModel)Shell.Current.CurrentPage.BindingContext;
    }

    private static async Task ClassicLoadAsync(TodoListViewModel vm, Action change)
    {
        // The handler is attached before the change runs, so a load that completes at once is not
        // missed. TrySetResult tolerates the event firing more than once, and WaitAsync fails the
        // test after 10 seconds.
        var loaded = new TaskCompletionSource();
        EventHandler onLoaded = (_, _) => loaded.TrySetResult();
        vm.ClassicDataChanged += onLoaded;
        change();
        await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        vm.ClassicDataChanged -= onLoaded;
    }
}
