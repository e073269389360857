using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;
using TodoReminderApp.Services;

namespace TodoReminderApp.ViewModels;

/// <summary>
/// The todo page's state for both layouts: the classic list (one server page at a time, filtered
/// by scope, search, status, priority and group) and the Timepage calendar (the days loaded so far
/// through the calendar-range query). Adding and editing open AddEditTodoPage; completing and
/// deleting reload what is shown.
/// </summary>
public class TodoListViewModel : BaseViewModel
{
    private const string AllCode = "__all__";
    private const int PageSize = 20;
    private static bool _appearanceRefreshRequested;
    private static WeakReference<TodoListViewModel>? _activeInstance;

    private readonly IApiService _apiService;
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    /// <summary>
    /// The loaded calendar days by date; a day missing here has not been asked for yet. Changed
    /// only under _timepageLock.
    /// </summary>
    private readonly Dictionary<DateTime, TodoCalendarRangeDay> _timepageDays = new();
    private readonly SemaphoreSlim _timepageLock = new(1, 1);
    private (DateTime Start, DateTime End)? _lastTimepageRange;
    /// <summary>
    /// What TimepageTodos held when TimepageDataChanged last fired, so an unchanged reload raises
    /// nothing and a view that reloads on the event cannot loop.
    /// </summary>
    private string _timepageSignature = string.Empty;
    /// <summary>
    /// Counts classic loads, so the answer of an older request that arrives late is dropped.
    /// </summary>
    private int _classicLoadVersion;
    private bool _isRebuildingGroups;
    private TodoDisplayLayoutMode _currentLayoutMode;
    private SelectableOption? _selectedCollectionScopeOption;
    private SelectableOption? _selectedStatusOption;
    private SelectableOption? _selectedPriorityOption;
    private Group? _selectedGroup;
    private string _searchText = string.Empty;
    private int _currentPage = 1;
    private int _totalPages = 1;
    private bool _isRefreshing;
    private bool _isAddTodoRequestRunning;
    private bool _isTodoMutationRequestRunning;

    public TodoListViewModel(IApiService apiService)
    {
        _apiService = apiService;
        _currentLayoutMode = TodoDisplayLayoutSettings.GetLayoutMode();
        RefreshLocalizedState();
        _localizer.LanguageChanged += (_, _) => RefreshLocalizedState();

        SearchCommand = new Command(async () => await ApplyFiltersAsync());
        SetSelectedStatusCommand = new Command<string>(code => SelectedStatusOption = StatusOptions.FirstOrDefault(option => option.Code == code) ?? StatusOptions[0]);
        PreviousPageCommand = new Command(async () => await GoToPageAsync(CurrentPage - 1), () => HasPreviousPage);
        NextPageCommand = new Command(async () => await GoToPageAsync(CurrentPage + 1), () => HasNextPage);
        RefreshCommand = new Command(async () => await RefreshCurrentLayoutAsync());
        AddTodoCommand = new Command(async () => await OpenEditorAsync("AddEditTodoPage"));
        AddTodoForDateCommand = new Command<DateTime>(async remindTime => await ExecuteAddTodoForDateAsync(remindTime));
        CompleteTodoCommand = new Command<int>(async id => await ExecuteCompleteTodoAsync(id), _ => !IsTodoMutationRequestRunning);
        EditTodoCommand = new Command<Todo>(async todo => await ExecuteEditTodoAsync(todo));
        DeleteTodoCommand = new Command<Todo>(async todo => await ExecuteDeleteTodoAsync(todo), _ => !IsTodoMutationRequestRunning);
    }

    /// <summary>
    /// Raised after each load of the classic page.
    /// </summary>
    public event EventHandler? ClassicDataChanged;

    /// <summary>
    /// Raised only when the calendar's todos really changed (a new range with todos, or a reload
    /// after a change); a reload that finds the same todos raises nothing.
    /// </summary>
    public event EventHandler? TimepageDataChanged;

    public ICommand SearchCommand { get; }
    public ICommand SetSelectedStatusCommand { get; }
    public ICommand PreviousPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand AddTodoCommand { get; }
    public ICommand AddTodoForDateCommand { get; }
    public ICommand CompleteTodoCommand { get; }
    public ICommand EditTodoCommand { get; }
    public ICommand DeleteTodoCommand { get; }

    public ObservableCollection<Todo> Todos { get; } = new();
    public ObservableCollection<Todo> TimepageTodos { get; } = new();

    /// <summary>
    /// The user's groups, after an "All" entry with Id 0 that means no group filter.
    /// </summary>
    public ObservableCollection<Group> Groups { get; } = new();

    public IReadOnlyList<SelectableOption> CollectionScopeOptions { get; private set; } = [];
    public IReadOnlyList<SelectableOption> StatusOptions { get; private set; } = [];
    public IReadOnlyList<SelectableOption> PriorityOptions { get; private set; } = [];

    public TodoDisplayLayoutMode CurrentLayoutMode
    {
        get => _currentLayoutMode;
        private set
        {
            if (SetProperty(ref _currentLayoutMode, value))
            {
                OnPropertyChanged(nameof(IsClassicLayout));
                OnPropertyChanged(nameof(IsTimepageLayout));
                OnPropertyChanged(nameof(ShowTimepageGroupFilter));
            }
        }
    }

    public bool IsClassicLayout => CurrentLayoutMode == TodoDisplayLayoutMode.Classic;
    public bool IsTimepageLayout => CurrentLayoutMode == TodoDisplayLayoutMode.Timepage;
    public bool IsPhoneDevice => DeviceInfo.Idiom == DeviceIdiom.Phone;

    public TodoCollectionScope CurrentCollectionScope { get; private set; }
    public string CurrentCollectionScopeDisplayName => _localizer.Get("Todo_Scope" + CurrentCollectionScope);
    public bool IsPersonalMode => CurrentCollectionScope == TodoCollectionScope.Personal;

    /// <summary>
    /// The classic page has its own group filter; the header one serves the calendar, and a
    /// personal scope has no groups to pick.
    /// </summary>
    public bool ShowTimepageGroupFilter => IsTimepageLayout && !IsPersonalMode;

    /// <summary>
    /// Choosing a scope goes back to page 1 and reloads.
    /// </summary>
    public SelectableOption? SelectedCollectionScopeOption
    {
        get => _selectedCollectionScopeOption;
        set
        {
            if (value is null || !SetProperty(ref _selectedCollectionScopeOption, value))
            {
                return;
            }

            CurrentCollectionScope = Enum.Parse<TodoCollectionScope>(value.Code);
            OnPropertyChanged(nameof(CurrentCollectionScope));
            OnPropertyChanged(nameof(CurrentCollectionScopeDisplayName));
            OnPropertyChanged(nameof(IsPersonalMode));
            OnPropertyChanged(nameof(ShowTimepageGroupFilter));
            _ = ApplyFiltersAsync();
        }
    }

    public SelectableOption? SelectedStatusOption
    {
        get => _selectedStatusOption;
        set
        {
            if (value is not null && SetProperty(ref _selectedStatusOption, value))
            {
                _ = ApplyFiltersAsync();
            }
        }
    }

    public SelectableOption? SelectedPriorityOption
    {
        get => _selectedPriorityOption;
        set
        {
            if (value is not null && SetProperty(ref _selectedPriorityOption, value))
            {
                _ = ApplyFiltersAsync();
            }
        }
    }

    /// <summary>
    /// Null or the "All" entry means no group filter; rebuilding the list keeps the choice without
    /// a reload.
    /// </summary>
    public Group? SelectedGroup
    {
        get => _selectedGroup;
        set
        {
            if (SetProperty(ref _selectedGroup, value) && !_isRebuildingGroups)
            {
                _ = ApplyFiltersAsync();
            }
        }
    }

    public string SearchText
    {
        get => _searchText;
        set => SetProperty(ref _searchText, value ?? string.Empty);
    }

    public int CurrentPage
    {
        get => _currentPage;
        private set
        {
            if (SetProperty(ref _currentPage, value))
            {
                OnPropertyChanged(nameof(CurrentPageText));
                OnPropertyChanged(nameof(HasPreviousPage));
                OnPropertyChanged(nameof(HasNextPage));
            }
        }
    }

    public int TotalPages
    {
        get => _totalPages;
        private set
        {
            if (SetProperty(ref _totalPages, value))
            {
                OnPropertyChanged(nameof(TotalPagesText));
                OnPropertyChanged(nameof(HasNextPage));
            }
        }
    }

    /// <summary>
    /// Pending plus completed under every filter but the status one, as the stat chips show it.
    /// </summary>
    public int TotalCount { get; private set; }
    public int PendingCount { get; private set; }
    public int CompletedCount { get; private set; }

    public bool HasPreviousPage => CurrentPage > 1;
    public bool HasNextPage => CurrentPage < TotalPages;
    public string CurrentPageText => _localizer.Format("Todo_CurrentPageFormat", CurrentPage);
    public string TotalPagesText => _localizer.Format("Todo_TotalPagesFormat", TotalPages);

    public bool HasClassicDataLoaded { get; private set; }

    public bool IsRefreshing
    {
        get => _isRefreshing;
        set => SetProperty(ref _isRefreshing, value);
    }

    /// <summary>
    /// True while the todo editor is being opened, so a double tap opens it once.
    /// </summary>
    public bool IsAddTodoRequestRunning
    {
        get => _isAddTodoRequestRunning;
        private set => SetProperty(ref _isAddTodoRequestRunning, value);
    }

    /// <summary>
    /// True from a complete or delete request until the list has reloaded.
    /// </summary>
    public bool IsTodoMutationRequestRunning
    {
        get => _isTodoMutationRequestRunning;
        private set => SetProperty(ref _isTodoMutationRequestRunning, value);
    }

    /// <summary>
    /// False when the last calendar-range query failed.
    /// </summary>
    public bool IsUsingTimepageCalendarRangeApi { get; private set; } = true;

    /// <summary>
    /// Asks the todo page to reload the next time it appears.
    /// </summary>
    public static void RequestAppearanceRefresh() => _appearanceRefreshRequested = true;

    /// <summary>
    /// Returns the pending request and clears it.
    /// </summary>
    public static bool ConsumeAppearanceRefreshRequest()
    {
        var requested = _appearanceRefreshRequested;
        _appearanceRefreshRequested = false;
        return requested;
    }

    /// <summary>
    /// The instance on screen, held weakly.
    /// </summary>
    public static TodoListViewModel? GetActiveInstance() =>
        _activeInstance is not null && _activeInstance.TryGetTarget(out var viewModel) ? viewModel : null;

    public void RegisterAsActiveInstance() => _activeInstance = new WeakReference<TodoListViewModel>(this);

    public void ApplySavedLayoutMode() => CurrentLayoutMode = TodoDisplayLayoutSettings.GetLayoutMode();

    public async Task ApplySavedLayoutModeAsync(bool refresh)
    {
        ApplySavedLayoutMode();
        if (refresh)
        {
            await RefreshCurrentLayoutAsync();
        }
    }

    /// <summary>
    /// Reloads the layout on screen from the server and drops the other layout's data, so it
    /// reloads when shown. With forceRebuildList the classic list starts again from page 1.
    /// </summary>
    public async Task RefreshCurrentLayoutAsync(bool forceRebuildList = false)
    {
        IsRefreshing = true;
        try
        {
            if (forceRebuildList)
            {
                CurrentPage = 1;
            }

            if (IsClassicLayout)
            {
                await LoadClassicPageAsync();
            }
            else
            {
                Todos.Clear();
                HasClassicDataLoaded = false;
            }

            await UpdateTimepageAsync(IsTimepageLayout ? _lastTimepageRange : null, dropCached: true);
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    /// <summary>
    /// GET Group/my-groups; the selection is kept by id, and a group that is gone falls back to
    /// "All" and reloads.
    /// </summary>
    public async Task LoadGroupsAsync()
    {
        var response = await _apiService.GetAsync<ApiResponse<Wrapper<Group>>>("Group/my-groups");
        if (response?.Success != true)
        {
            return;
        }

        var selectedId = SelectedGroup?.Id ?? 0;
        _isRebuildingGroups = true;
        try
        {
            Groups.Clear();
            Groups.Add(new Group { Id = 0, GroupName = _localizer.Get("Common_All") });
            foreach (var group in response.Data?.Values ?? [])
            {
                Groups.Add(group);
            }

            SelectedGroup = Groups.FirstOrDefault(group => group.Id == selectedId) ?? Groups[0];
        }
        finally
        {
            _isRebuildingGroups = false;
        }

        if (SelectedGroup!.Id != selectedId)
        {
            await ApplyFiltersAsync();
        }
    }

    /// <summary>
    /// Loads the calendar days of the range that are not loaded yet (all of them with
    /// forceRefresh, which also drops the other cached days).
    /// </summary>
    public Task EnsureTimepageRangeAsync(DateTime start, DateTime end, bool forceRefresh = false)
    {
        _lastTimepageRange = (start.Date, end.Date);
        return UpdateTimepageAsync(_lastTimepageRange, forceRefresh);
    }

    public IReadOnlyList<Todo> GetTimepageTodosForDay(DateTime date) =>
        _timepageDays.TryGetValue(date.Date, out var day) ? day.Todos?.Values ?? [] : [];

    /// <summary>
    /// Null for a day that is not loaded.
    /// </summary>
    public TodoCalendarRangeDay? GetTimepageSummaryForDay(DateTime date) => _timepageDays.GetValueOrDefault(date.Date);

    /// <summary>
    /// Asks the server for every day of the range with at most previewTodoCount todos each; the
    /// calendar's own days are left as they are. Empty when the query fails.
    /// </summary>
    public async Task<IReadOnlyList<TodoCalendarRangeDay>> GetTimepageCalendarRangeSnapshotAsync(DateTime start, DateTime end, int previewTodoCount) =>
        await FetchCalendarRangeAsync(start.Date, end.Date, previewTodoCount) ?? [];

    public async Task<Todo?> GetTodoByIdAsync(int todoId)
    {
        var response = await _apiService.GetAsync<ApiResponse<Todo>>($"Todo/{todoId}?timeZoneId={Uri.EscapeDataString(TimeZoneHelper.GetLocalTimeZoneId())}");
        return response?.Success == true ? response.Data : null;
    }

    /// <summary>
    /// Opens the editor for a new todo at that time (sent as UTC round-trip text).
    /// </summary>
    public Task ExecuteAddTodoForDateAsync(DateTime remindTime) =>
        OpenEditorAsync("AddEditTodoPage?InitialRemindTime=" + Uri.EscapeDataString(remindTime.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)));

    public Task ExecuteEditTodoAsync(Todo todo) => OpenEditorAsync($"AddEditTodoPage?TodoId={todo.Id}");

    public Task ExecuteCompleteTodoAsync(int todoId) =>
        RunMutationAsync(() => _apiService.PatchAsync<ApiResponse<object>>($"Todo/{todoId}/complete"), "Todo_ActionFailed");

    /// <summary>
    /// Asks the user once, then deletes. Callers that have already asked (the classic page, the
    /// Timepage page) use DeleteTodoWithoutConfirmationAsync.
    /// </summary>
    public async Task ExecuteDeleteTodoAsync(Todo todo)
    {
        var page = GetAlertPage();
        if (page is null || !await page.DisplayAlert(
                _localizer.Get("Common_Confirm"),
                _localizer.Format("Todo_DeleteConfirmFormat", todo.Title),
                _localizer.Get("Common_Delete"),
                _localizer.Get("Common_Cancel")))
        {
            return;
        }

        await DeleteTodoWithoutConfirmationAsync(todo);
    }

    public Task DeleteTodoWithoutConfirmationAsync(Todo todo) =>
        RunMutationAsync(() => _apiService.DeleteAsync<ApiResponse<object>>($"Todo/{todo.Id}"), "Todo_DeleteFailed");

    private static Page? GetAlertPage() => Shell.Current?.CurrentPage ?? Application.Current?.MainPage;

    private async Task OpenEditorAsync(string route)
    {
        if (IsAddTodoRequestRunning || Shell.Current is null)
        {
            return;
        }

        IsAddTodoRequestRunning = true;
        try
        {
            await Shell.Current.GoToAsync(route);
        }
        finally
        {
            IsAddTodoRequestRunning = false;
        }
    }

    /// <summary>
    /// One complete or delete at a time; a refusal is shown with the server's message, a success
    /// reloads.
    /// </summary>
    private async Task RunMutationAsync(Func<Task<ApiResponse<object>>> request, string failedKey)
    {
        if (IsTodoMutationRequestRunning)
        {
            return;
        }

        IsTodoMutationRequestRunning = true;
        try
        {
            var response = await request();
            if (response?.Success == true)
            {
                await RefreshCurrentLayoutAsync();
                return;
            }

            var page = GetAlertPage();
            if (page is not null)
            {
                await page.DisplayAlert(
                    _localizer.Get("Common_Error"),
                    string.IsNullOrWhiteSpace(response?.Message) ? _localizer.Get(failedKey) : response.Message,
                    _localizer.Get("Common_Ok"));
            }
        }
        finally
        {
            IsTodoMutationRequestRunning = false;
        }
    }

    private Task ApplyFiltersAsync()
    {
        CurrentPage = 1;
        return RefreshCurrentLayoutAsync();
    }

    private Task GoToPageAsync(int page)
    {
        CurrentPage = Math.Clamp(page, 1, Math.Max(1, TotalPages));
        return LoadClassicPageAsync();
    }

    /// <summary>
    /// The scope, group and time zone both layouts send.
    /// </summary>
    private string BuildScopeQuery()
    {
        var query = $"scope={CurrentCollectionScope}&timeZoneId={Uri.EscapeDataString(TimeZoneHelper.GetLocalTimeZoneId())}";
        var groupId = IsPersonalMode ? 0 : SelectedGroup?.Id ?? 0;
        return groupId > 0 ? $"{query}&groupId={groupId}" : query;
    }

    /// <summary>
    /// GET Todo with the page, the scope and every filter. A page past the end (after deleting
    /// its last item) moves to the last page.
    /// </summary>
    private async Task LoadClassicPageAsync()
    {
        var version = ++_classicLoadVersion;
        var url = $"Todo?page={CurrentPage}&pageSize={PageSize}&{BuildScopeQuery()}";
        if (SelectedStatusOption?.Code is { } status && status != AllCode)
        {
            url += "&status=" + status;
        }

        if (SelectedPriorityOption?.Code is { } priority && priority != AllCode)
        {
            url += "&priority=" + priority;
        }

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            url += "&search=" + Uri.EscapeDataString(SearchText.Trim());
        }

        IsBusy = true;
        try
        {
            var response = await _apiService.GetAsync<ApiResponse<TodoPage>>(url);
            if (version != _classicLoadVersion || response?.Success != true || response.Data is null)
            {
                return;
            }

            var page = response.Data;
            if (CurrentPage > Math.Max(1, page.TotalPages))
            {
                CurrentPage = Math.Max(1, page.TotalPages);
                await LoadClassicPageAsync();
                return;
            }

            Todos.Clear();
            foreach (var todo in page.Items?.Values ?? [])
            {
                Todos.Add(todo);
            }

            TotalPages = Math.Max(1, page.TotalPages);
            PendingCount = page.PendingCount;
            CompletedCount = page.CompletedCount;
            TotalCount = page.PendingCount + page.CompletedCount;
            HasClassicDataLoaded = true;
            ((Command)PreviousPageCommand).ChangeCanExecute();
            ((Command)NextPageCommand).ChangeCanExecute();
            ClassicDataChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            if (version == _classicLoadVersion)
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Fetches the range's days that are missing (all of them after dropCached) and raises
    /// TimepageDataChanged when that changed TimepageTodos. A null range only drops the cache.
    /// </summary>
    private async Task UpdateTimepageAsync((DateTime Start, DateTime End)? range, bool dropCached)
    {
        bool changed;
        await _timepageLock.WaitAsync();
        try
        {
            if (dropCached)
            {
                _timepageDays.Clear();
            }

            var missing = range is { } r
                ? Enumerable.Range(0, Math.Max(0, (r.End - r.Start).Days + 1)).Select(offset => r.Start.AddDays(offset)).Where(day => !_timepageDays.ContainsKey(day)).ToList()
                : [];
            if (missing.Count > 0 && await FetchCalendarRangeAsync(missing[0], missing[^1], null) is { } days)
            {
                foreach (var day in days)
                {
                    _timepageDays[day.Date.Date] = day;
                }
            }

            var todos = _timepageDays.Values.SelectMany(day => day.Todos?.Values ?? []).OrderBy(todo => todo.RemindTime).ToList();
            var signature = string.Join("|", todos.Select(todo =>
                $"{todo.Id}:{todo.Status}:{todo.RemindTime:O}:{todo.Title}:{todo.Description}:{todo.Priority}:{todo.GroupName}"));
            changed = signature != _timepageSignature;
            if (changed)
            {
                _timepageSignature = signature;
                TimepageTodos.Clear();
                foreach (var todo in todos)
                {
                    TimepageTodos.Add(todo);
                }
            }
        }
        finally
        {
            _timepageLock.Release();
        }

        if (changed)
        {
            TimepageDataChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// GET Todo/calendar-range: every day from start to end with its counts and todos (the first
    /// previewCount of them when given). Null when the query fails.
    /// </summary>
    private async Task<List<TodoCalendarRangeDay>?> FetchCalendarRangeAsync(DateTime start, DateTime end, int? previewCount)
    {
        var url = $"Todo/calendar-range?start={start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}&end={end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}&{BuildScopeQuery()}";
        if (previewCount is { } count)
        {
            url += $"&previewCount={count}";
        }

        var response = await _apiService.GetAsync<ApiResponse<Wrapper<TodoCalendarRangeDay>>>(url);
        IsUsingTimepageCalendarRangeApi = response?.Success == true;
        return IsUsingTimepageCalendarRangeApi ? response!.Data?.Values ?? [] : null;
    }

    /// <summary>
    /// Rebuilds the option labels in the current language and keeps each selection by code.
    /// </summary>
    private void RefreshLocalizedState()
    {
        Title = _localizer.Get("Todo_Title");
        CollectionScopeOptions = Enum.GetValues<TodoCollectionScope>()
            .Select(scope => new SelectableOption { Code = scope.ToString(), DisplayName = _localizer.Get("Todo_Scope" + scope) })
            .ToList();
        StatusOptions =
        [
            new SelectableOption { Code = AllCode, DisplayName = _localizer.Get("Todo_StatusAll") },
            new SelectableOption { Code = Constants.TodoStatus.Pending, DisplayName = _localizer.Get("Todo_StatusPending") },
            new SelectableOption { Code = Constants.TodoStatus.Completed, DisplayName = _localizer.Get("Todo_StatusCompleted") }
        ];
        PriorityOptions =
        [
            new SelectableOption { Code = AllCode, DisplayName = _localizer.Get("Common_All") },
            new SelectableOption { Code = "High", DisplayName = _localizer.Get("Priority_High") },
            new SelectableOption { Code = "Medium", DisplayName = _localizer.Get("Priority_Medium") },
            new SelectableOption { Code = "Low", DisplayName = _localizer.Get("Priority_Low") }
        ];
        _selectedCollectionScopeOption = CollectionScopeOptions.First(option => option.Code == CurrentCollectionScope.ToString());
        _selectedStatusOption = StatusOptions.FirstOrDefault(option => option.Code == _selectedStatusOption?.Code) ?? StatusOptions[0];
        _selectedPriorityOption = PriorityOptions.FirstOrDefault(option => option.Code == _selectedPriorityOption?.Code) ?? PriorityOptions[0];
        foreach (var name in new[]
                 {
                     nameof(CollectionScopeOptions), nameof(StatusOptions), nameof(PriorityOptions),
                     nameof(SelectedCollectionScopeOption), nameof(SelectedStatusOption), nameof(SelectedPriorityOption),
                     nameof(CurrentCollectionScopeDisplayName), nameof(CurrentPageText), nameof(TotalPagesText)
                 })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// A classic page with the pending and completed counts of all its statuses.
    /// </summary>
    private sealed class TodoPage : PagedResult<Todo>
    {
        public int PendingCount { get; set; }
        public int CompletedCount { get; set; }
    }
}
