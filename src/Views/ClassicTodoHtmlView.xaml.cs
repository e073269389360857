using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using WebViewSource = Microsoft.Maui.Controls.WebViewSource;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;
using TodoReminderApp.Services;

using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Views
{
    public partial class ClassicTodoHtmlView : ContentView
    {
        /// <summary>
        /// URL prefix the page navigates to when it sends an action. OnClassicWebViewNavigating
        /// cancels these navigations and reads the action from the query string, and
        /// OnClassicWebViewNavigated ignores them.
        /// </summary>
        private const string BridgeOrigin = "https://app.classic.local/bridge";
        private readonly LocalizationService _localizer = LocalizationService.Instance;
        /// <summary>
        /// Debounce token. Each RequestRender cancels the previous token, so only the last request
        /// within the 40 ms window reaches RenderAsync.
        /// </summary>
        private CancellationTokenSource? _renderDebounceCts;
        /// <summary>
        /// Token for the single pending retry. It is canceled when a render actually starts and
        /// when the view unloads, and each new retry replaces it.
        /// </summary>
        private CancellationTokenSource? _renderRetryCts;
        /// <summary>
        /// Set only after the HTML source has been assigned. Rendering, the loading overlay, theme
        /// calls and snapshot reads all stay inactive until it is true.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Reentrancy guard. A render that arrives while one is running only sets _renderPending,
        /// and the finally block in RenderAsync runs it again afterwards.
        /// </summary>
        private bool _isRendering;
        /// <summary>
        /// True once navigation succeeded or the probe found window.renderClassicTodo defined. It
        /// is cleared when the WebView handler changes, when navigation fails, and on Android when
        /// the view unloads.
        /// </summary>
        private bool _isWebViewReady;
        private bool _isLoaded;
        /// <summary>
        /// Records that a render was skipped or superseded and still has to happen. RenderAsync's
        /// finally block and OnHandlerChanged act on it.
        /// </summary>
        private bool _renderPending;
        /// <summary>
        /// When true, the next render ignores the page's own snapshot and sends view model state.
        /// It is set whenever the page may hold stale or no state: after navigation, a handler
        /// change, unload, or the end of a refresh.
        /// </summary>
        private bool _forceHostStateOnNextRender;
        /// <summary>
        /// Remembers that IsRefreshing went true, so that only the transition from true to false
        /// triggers the forced re-render.
        /// </summary>
        private bool _wasRefreshing;
        /// <summary>
        /// The exact JSON last pushed to the page. A render producing identical JSON is skipped;
        /// setting this to null forces the next render to push.
        /// </summary>
        private string? _lastRenderedJson;
        private TodoListViewModel? _viewModel;
        /// <summary>
        /// Case-insensitive matching lets property names in the page's JSON bind to the snapshot
        /// classes regardless of letter case.
        /// </summary>
        private static readonly JsonSerializerOptions SnapshotJsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Subscribes to language and theme events, which are raised outside this view, and to its
        /// own lifecycle and handler events. It then starts loading the document without waiting
        /// for it to finish.
        /// </summary>
        public ClassicTodoHtmlView()
        {
            InitializeComponent();
            _localizer.LanguageChanged += OnLanguageChanged;
            TimepageThemeCatalog.ThemeSelectionChanged += OnThemeSelectionChanged;

            HandlerChanged += OnHandlerChanged;
            ClassicWebView.HandlerChanged += OnClassicWebViewHandlerChanged;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            // Discarded on purpose. InitializeDocumentAsync catches and logs its own exceptions,
            // so the dropped task never faults unobserved.
            _ = InitializeDocumentAsync();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Detaches from the previous view model first. Otherwise its data and property events
            // would keep requesting renders for a context that is no longer shown.
            if (_viewModel != null)
            {
                _viewModel.ClassicDataChanged -= OnClassicDataChanged;
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            _viewModel = BindingContext as TodoListViewModel;

            if (_viewModel != null)
            {
                _viewModel.ClassicDataChanged += OnClassicDataChanged;
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            }

            RequestRender();
        }

        /// <summary>
        /// Assigns the built HTML source and only then sets _isInitialized. If building fails the
        /// flag stays false, and every later render attempt schedules another retry while the view
        /// is loaded.
        /// </summary>
        private async Task InitializeDocumentAsync()
        {
            try
            {
                ClassicWebView.Source = await ClassicTodoHtmlDocumentBuilder.BuildAsync();
                _isInitialized = true;
                RequestRender();
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Write($"{nameof(ClassicTodoHtmlView)}.{nameof(InitializeDocumentAsync)}", ex);
            }
        }

        /// <summary>
        /// The gates run in order and differ in how they recover. A missing view model or an
        /// unloaded view only marks the render as pending, because OnBindingContextChanged and
        /// OnLoaded request a render themselves. An unbuilt document, missing handlers or a page
        /// that is not ready also schedule a retry 120 ms later.
        /// </summary>
        private async Task RenderAsync()
        {
            if (_viewModel == null)
            {
                _renderPending = true;
                return;
            }

            if (!_isLoaded)
            {
                _renderPending = true;
                return;
            }

            if (!_isInitialized)
            {
                _renderPending = true;
                ScheduleRenderRetry();
                return;
            }

            if (Handler == null || ClassicWebView.Handler == null)
            {
                _renderPending = true;
                ScheduleRenderRetry();
                return;
            }

            // Waits up to 3 s for the page script. If it is still not there, the render is retried
            // instead of calling a function the page has not defined yet.
            if (!_isWebViewReady && !await WaitForClassicReadyAsync())
            {
                _renderPending = true;
                ScheduleRenderRetry();
                return;
            }

            // After navigation, a handler change, unload or a finished refresh, the page's own
            // state is ignored, so the view model's fresh data wins over whatever the page still
            // shows.
            var snapshot = _forceHostStateOnNextRender
                ? null
                : await TryGetClientSnapshotAsync();

            var hasValidSnapshot = IsSnapshotCompatible(snapshot);
            // When the view model has no data yet and the page offers no usable snapshot, only the
            // loading overlay is shown. The render stays pending until a later request, such as
            // ClassicDataChanged, arrives.
            if (!_viewModel.HasClassicDataLoaded && !hasValidSnapshot)
            {
                _renderPending = true;
                await SetLoadingAsync(true, _localizer.IsEnglish ? "Loading..." : "加载中...");
                return;
            }

            // This check comes after the awaits above, so a render started during them is folded
            // into the running one by setting _renderPending.
            if (_isRendering)
            {
                _renderPending = true;
                return;
            }

            _isRendering = true;
            _renderPending = false;
            // A render is now actually running, so any queued retry is no longer needed.
            _renderRetryCts?.Cancel();

            try
            {
                var state = await BuildStateAsync(hasValidSnapshot ? snapshot : null);
                var json = JsonSerializer.Serialize(state);

                // Identical JSON means the page already shows this state. The force flag is still
                // cleared, because the host state was just evaluated.
                if (string.Equals(_lastRenderedJson, json, StringComparison.Ordinal))
                {
                    _forceHostStateOnNextRender = false;
                    return;
                }

                // The overlay covers the page while it re-renders and is hidden right after the
                // push. The catch block below also hides it if the push throws.
                await SetLoadingAsync(true, _localizer.IsEnglish ? "Loading..." : "加载中...");
                _lastRenderedJson = json;
                _forceHostStateOnNextRender = false;

                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    // Serialized JSON is a valid JavaScript expression, so it is embedded directly
                    // as the object argument without extra quoting.
                    await ClassicWebView.EvaluateJavaScriptAsync($"window.renderClassicTodo({json});");
                });

                await SetLoadingAsync(false);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Write($"{nameof(ClassicTodoHtmlView)}.{nameof(RenderAsync)}", ex);
                await SetLoadingAsync(false);
            }
            finally
            {
                // Requests that arrived during this render are run immediately, not debounced, so
                // the latest state follows without another 40 ms delay.
                _isRendering = false;
                if (_renderPending)
                {
                    _renderPending = false;
                    _ = RenderAsync();
                }
            }
        }

        /// <summary>
        /// Builds the anonymous object that RenderAsync serializes for window.renderClassicTodo.
        /// Data comes from the page snapshot when one is supplied, otherwise from the view model.
        /// Display-ready item rows are built once and used for both the list and the item count
        /// chip, while data.items keeps the raw fields.
        /// </summary>
        private async Task<object> BuildStateAsync(ClassicClientSnapshot? snapshot)
        {
            var source = snapshot ?? BuildSnapshotFromViewModel();
            var context = await BuildClientContextAsync();
            var selectedTheme = TimepageThemeCatalog.GetPreferredTheme();
            var currentItems = source.Items
                .Select(todo => new
                {
                    id = todo.Id,
                    title = todo.Title,
                    description = todo.Description ?? string.Empty,
                    priority = GetPriorityText(todo.Priority),
                    priorityColor = GetPriorityColor(todo.Priority),
                    reminderText = todo.RemindTime.ToString("MM/dd HH:mm", CultureInfo.CurrentUICulture),
                    periodText = GetPeriodLabel(todo.RemindTime),
                    userNameText = !string.IsNullOrWhiteSpace(todo.GroupName) ? todo.UserName : string.Empty,
                    groupNameText = todo.GroupName ?? string.Empty,
                    isPending = string.Equals(todo.Status, "Pending", StringComparison.OrdinalIgnoreCase),
                    isCompleted = string.Equals(todo.Status, "Completed", StringComparison.OrdinalIgnoreCase),
                    completeText = GetCompleteActionText(),
                    editText = GetEditActionText(),
                    deleteText = GetDeleteActionText(),
                    completedOverlayText = _localizer.Get("Todo_CompletedOverlay")
                })
                .ToList();

            // Theme options are built with the saved custom color, so the custom entry shows the
            // color the user picked last.
            var themeOptions = TimepageThemeCatalog.GetOptions(TimepageThemeCatalog.GetSavedCustomColor());

            // With no view model the options lists are empty instead of null, so the serialized
            // JSON always contains arrays.
            var statusOptions = _viewModel?.StatusOptions
                .Select(option => new
                {
                    code = option.Code,
                    label = option.DisplayName
                })
                .ToList<object>() ?? new List<object>();

            var priorityOptions = _viewModel?.PriorityOptions
                .Select(option => new
                {
                    code = option.Code,
                    label = option.DisplayName
                })
                .ToList<object>() ?? new List<object>();

            // Group ids are formatted with the invariant culture, the same way
            // BuildSnapshotFromViewModel formats SelectedGroup, so the page can compare them as
            // plain strings.
            var groupOptions = _viewModel?.Groups
                .Select(group => new
                {
                    id = group.Id.ToString(CultureInfo.InvariantCulture),
                    label = group.GroupName
                })
                .ToList<object>() ?? new List<object>();

            var statusFilterLabel = _localizer.Get("Todo_FilterStatus");
            // Three chips are always present: scope, count on this page, and page position.
            // Example: page 2 of 5 gives the two localized formats filled with 2 and 5. Filter
            // chips are appended only for active filters.
            var filterChips = new List<object>
            {
                new
                {
                    text = _viewModel?.CurrentCollectionScopeDisplayName ?? _localizer.Get("Todo_ScopeAll"),
                    tone = "mode"
                },
                new
                {
                    text = _localizer.IsEnglish
                        ? $"{currentItems.Count} items on this page"
                        : $"当前页 {currentItems.Count} 项",
                    tone = "count"
                },
                new
                {
                    text = $"{_localizer.Format("Todo_CurrentPageFormat", source.CurrentPage)} / {_localizer.Format("Todo_TotalPagesFormat", source.TotalPages)}",
                    tone = "page"
                }
            };

            // "__all__" is the code for no status filter, so a chip appears only for a concrete
            // status. An unknown code falls back to the localized all-status label.
            if (!string.Equals(source.SelectedStatus, "__all__", StringComparison.Ordinal))
            {
                var displayStatus = StatusOptionsLabelFor(source.SelectedStatus);
                filterChips.Add(new
                {
                    text = $"{statusFilterLabel}: {displayStatus}",
                    tone = "filter"
                });
            }

            if (!string.Equals(source.SelectedPriority, "__all__", StringComparison.Ordinal))
            {
                var displayPriority = PriorityOptionsLabelFor(source.SelectedPriority);
                filterChips.Add(new
                {
                    text = $"{_localizer.Get("Todo_FilterPriority")}: {displayPriority}",
                    tone = "filter"
                });
            }

            // A group chip appears only outside personal mode, and only for a group id that parses
            // to a positive number. The default "0" means no group filter.
            if (_viewModel?.IsPersonalMode != true &&
                int.TryParse(source.SelectedGroup, out var snapshotGroupId) &&
                snapshotGroupId > 0)
            {
                var groupLabel = GroupLabelFor(snapshotGroupId);
                filterChips.Add(new
                {
                    text = $"{_localizer.Get("Todo_FilterGroup")}: {groupLabel}",
                    tone = "filter"
                });
            }

            // Sections: texts holds UI strings, some hard-coded per language and some taken from
            // the localizer; config carries the API base URL, the authorization header value and
            // paging size; data holds raw page state and items; theme, header, filterPanel and
            // pagination carry presentation state.
            return new
            {
                texts = new
                {
                    defaultMessage = _localizer.IsEnglish ? "Loading..." : "加载中...",
                    currentFilterText = _localizer.IsEnglish ? "Current filter" : "当前筛选",
                    filterHintText = _localizer.IsEnglish ? "Tap to filter" : "点击筛选",
                    modeText = _localizer.IsEnglish ? "Classic Mode" : "经典模式",
                    backdropText = _localizer.IsEnglish ? "Backdrop" : "背景",
                    paletteTitle = _localizer.IsEnglish ? "Choose backdrop" : "选择背景",
                    paletteSubtitle = _localizer.IsEnglish ? "Apply the same background across Classic and Timepage." : "将同一套背景同时应用到 Classic 和 Timepage。",
                    customColorTitle = _localizer.IsEnglish ? "Custom color" : "自定义颜色",
                    customColorHint = _localizer.IsEnglish ? "Pick any hue to generate a matching classic backdrop." : "选择任意颜色，生成匹配的 Classic 背景。",
                    customColorApplyText = _localizer.IsEnglish ? "Use custom" : "应用自定义",
                    closeText = _localizer.IsEnglish ? "Close" : "关闭",
                    completeText = GetCompleteActionText(),
                    editText = GetEditActionText(),
                    deleteText = GetDeleteActionText(),
                    completedOverlayText = _localizer.Get("Todo_CompletedOverlay"),
                    deleteConfirmFormat = _localizer.Get("Todo_DeleteConfirmFormat"),
                    deleteFailedText = _localizer.Get("Todo_DeleteFailed"),
                    actionFailedText = _localizer.Get("Todo_ActionFailed"),
                    pageFormat = _localizer.Get("Todo_CurrentPageFormat"),
                    totalPagesFormat = _localizer.Get("Todo_TotalPagesFormat"),
                    high = _localizer.Get("Priority_High"),
                    medium = _localizer.Get("Priority_Medium"),
                    low = _localizer.Get("Priority_Low"),
                    dawn = _localizer.Get("Period_Dawn"),
                    morning = _localizer.Get("Period_Morning"),
                    noon = _localizer.Get("Period_Noon"),
                    afternoon = _localizer.Get("Period_Afternoon"),
                    evening = _localizer.Get("Period_Evening")
                },
                config = new
                {
                    apiBaseUrl = context.ApiBaseUrl,
                    authorization = context.Authorization,
                    canDirectRequest = context.CanDirectRequest,
                    scope = context.CurrentScope,
                    scopeDisplayName = context.CurrentScopeDisplayName,
                    pageSize = context.PageSize,
                    locale = context.Locale,
                    isEnglish = context.IsEnglish
                },
                data = new
                {
                    scope = source.ScopeCode,
                    searchText = source.SearchText,
                    selectedStatus = source.SelectedStatus,
                    selectedPriority = source.SelectedPriority,
                    selectedGroup = source.SelectedGroup,
                    currentPage = source.CurrentPage,
                    totalPages = source.TotalPages,
                    hasPrevious = source.HasPrevious,
                    hasNext = source.HasNext,
                    totalCount = source.TotalCount,
                    pendingCount = source.PendingCount,
                    completedCount = source.CompletedCount,
                    items = source.Items.Select(todo => new
                    {
                        id = todo.Id,
                        title = todo.Title,
                        description = todo.Description,
                        remindTime = todo.RemindTime,
                        status = todo.Status,
                        priority = todo.Priority,
                        createTime = todo.CreateTime,
                        userName = todo.UserName,
                        groupName = todo.GroupName,
                        groupId = todo.GroupId
                    }).ToList()
                },
                theme = new
                {
                    key = selectedTheme.Key,
                    name = selectedTheme.GetName(_localizer.IsEnglish),
                    variables = selectedTheme.ToClassicCssVariables(),
                    options = themeOptions.Select(item => new
                    {
                        key = item.Key,
                        name = item.GetName(_localizer.IsEnglish),
                        start = item.PreviewStart,
                        end = item.PreviewEnd
                    }).ToList(),
                    customColor = TimepageThemeCatalog.GetSavedCustomColor()
                },
                header = new
                {
                    title = _viewModel?.Title ?? (_localizer.IsEnglish ? "Classic List" : "经典列表"),
                    subtitle = _viewModel?.CurrentCollectionScope switch
                    {
                        TodoCollectionScope.Personal => _localizer.IsEnglish ? "Your personal reminders in the original paged list." : "你的个人提醒，使用原始分页列表展示。",
                        TodoCollectionScope.Team => _localizer.IsEnglish ? "Team tasks with pagination, filters, and quick actions." : "团队待办，支持分页、筛选和快捷操作。",
                        _ => _localizer.IsEnglish ? "All personal and team tasks in the original paged list." : "个人与团队待办一起在经典分页列表中展示。"
                    },
                    stats = new[]
                    {
                        new
                        {
                            // Each stat carries the status code it stands for. Active is true only
                            // for the stat whose code equals the current selection; "__all__"
                            // marks the total.
                            label = _localizer.Get("Todo_StatsTotal"),
                            value = source.TotalCount.ToString(CultureInfo.CurrentUICulture),
                            status = "__all__",
                            tone = "total",
                            active = string.Equals(source.SelectedStatus, "__all__", StringComparison.Ordinal)
                        },
                        new
                        {
                            label = _localizer.Get("Todo_StatsPending"),
                            value = source.PendingCount.ToString(CultureInfo.CurrentUICulture),
                            status = "Pending",
                            tone = "pending",
                            active = string.Equals(source.SelectedStatus, "Pending", StringComparison.Ordinal)
                        },
                        new
                        {
                            label = _localizer.Get("Todo_StatsCompleted"),
                            value = source.CompletedCount.ToString(CultureInfo.CurrentUICulture),
                            status = "Completed",
                            tone = "completed",
                            active = string.Equals(source.SelectedStatus, "Completed", StringComparison.Ordinal)
                        }
                    }
                },
                emptyTitle = _localizer.Get("Todo_NoItems"),
                emptyDescription = _localizer.Get("Todo_NoItemsHint"),
                items = currentItems,
                filterChips,
                filterPanel = new
                {
                    searchText = source.SearchText,
                    placeholder = _localizer.Get("Todo_SearchPlaceholder"),
                    searchButtonText = _localizer.IsEnglish ? "Search" : "搜索",
                    subtitle = _localizer.IsEnglish ? "Classic list controls" : "经典列表筛选与分页",
                    statusLabel = _localizer.Get("Todo_FilterStatus"),
                    priorityLabel = _localizer.Get("Todo_FilterPriority"),
                    groupLabel = _localizer.Get("Todo_FilterGroup"),
                    selectedStatus = source.SelectedStatus,
                    selectedPriority = source.SelectedPriority,
                    selectedGroup = source.SelectedGroup,
                    showGroupFilter = _viewModel?.IsPersonalMode != true,
                    statusOptions,
                    priorityOptions,
                    groupOptions
                },
                pagination = new
                {
                    pageText = _localizer.Format("Todo_CurrentPageFormat", source.CurrentPage),
                    totalPagesText = _localizer.Format("Todo_TotalPagesFormat", source.TotalPages),
                    hasPrevious = source.HasPrevious,
                    hasNext = source.HasNext,
                    previousText = _localizer.Get("Common_Previous"),
                    nextText = _localizer.Get("Common_Next")
                }
            };
        }


        /// <summary>
        /// An async void event handler, so it catches everything itself. Navigations outside the
        /// bridge prefix pass through unchanged. The action name and its arguments come from the
        /// query string.
        /// </summary>
        private async void OnClassicWebViewNavigating(object? sender, WebNavigatingEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Url) || !e.Url.StartsWith(BridgeOrigin, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Must be set before the first await. The navigation is decided when the handler
            // returns synchronously, and a later assignment would let the WebView follow the
            // bridge URL.
            e.Cancel = true;

            try
            {
                var uri = new Uri(e.Url);
                var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                var action = query["action"] ?? string.Empty;

                // Set when an action leads to no view model operation. The overlay is then hidden
                // here, since nothing else will re-render or report the end of busy state.
                bool shouldReleaseLoading = false;

                switch (action)
                {
                    case "complete":
                        if (_viewModel != null && int.TryParse(query["id"], out var todoId) && _viewModel.CompleteTodoCommand.CanExecute(todoId))
                        {
                            // The completion is awaited, so the overlay stays up until the view
                            // model's data or busy-state events request a render or hide it.
                            await _viewModel.ExecuteCompleteTodoAsync(todoId);
                        }
                        else
                        {
                            shouldReleaseLoading = true;
                        }
                        break;

                    case "search":
                        if (_viewModel != null && _viewModel.SearchCommand.CanExecute(null))
                        {
                            // The search text from the page is copied onto the view model before
                            // the command runs, so the search uses the page's value.
                            _viewModel.SearchText = query["value"] ?? string.Empty;
                            _viewModel.SearchCommand.Execute(null);
                        }
                        else
                        {
                            shouldReleaseLoading = true;
                        }
                        break;

                    case "setStatus":
                        if (_viewModel != null)
                        {
                            // A missing value means "__all__". Selecting the status that is
                            // already active changes nothing, so the overlay is released right
                            // away.
                            var selectedStatus = query["value"] ?? "__all__";
                            if (string.Equals(_viewModel.SelectedStatusOption?.Code, selectedStatus, StringComparison.Ordinal))
                            {
                                shouldReleaseLoading = true;
                                break;
                            }

                            if (_viewModel.SetSelectedStatusCommand.CanExecute(selectedStatus))
                                _viewModel.SetSelectedStatusCommand.Execute(selectedStatus);
                            else
                                shouldReleaseLoading = true;
                        }
                        else
                        {
                            shouldReleaseLoading = true;
                        }
                        break;

                    case "setPriority":
                        if (_viewModel != null)
                        {
                            var priority = query["value"] ?? "__all__";
                            if (string.Equals(_viewModel.SelectedPriorityOption?.Code, priority, StringComparison.Ordinal))
                            {
                                shouldReleaseLoading = true;
                                break;
                            }

                            // An unknown priority code falls back to the first option. The
                            // selection is made by setting the property directly, not through a
                            // command.
                            var option = _viewModel.PriorityOptions.FirstOrDefault(item => item.Code == priority)
                                ?? _viewModel.PriorityOptions.FirstOrDefault();
                            if (option is not null)
                                _viewModel.SelectedPriorityOption = option;
                            else
                                shouldReleaseLoading = true;
                        }
                        else
                        {
                            shouldReleaseLoading = true;
                        }
                        break;

                    case "setGroup":
                        if (_viewModel != null && int.TryParse(query["value"], out var groupId))
                        {
                            // No selected group counts as id 0. Example: value "0" with no group
                            // selected matches, so nothing changes and the overlay is released.
                            if ((_viewModel.SelectedGroup?.Id ?? 0) == groupId)
                            {
                                shouldReleaseLoading = true;
                                break;
                            }

                            // An unknown group id falls back to the first group; an empty group
                            // list releases the overlay instead.
                            var group = _viewModel.Groups.FirstOrDefault(group => group.Id == groupId)
                                ?? _viewModel.Groups.FirstOrDefault();
                            if (group is not null)
                                _viewModel.SelectedGroup = group;
                            else
                                shouldReleaseLoading = true;
                        }
                        else
                        {
                            shouldReleaseLoading = true;
                        }
                        break;

                    case "setTheme":
                        var themeKey = TimepageThemeCatalog.NormalizeKey(query["key"]);
                        // Only the "custom" key takes a color from the query. Any other key keeps
                        // the saved custom color, so it is not lost when a preset is chosen.
                        // Saving raises ThemeSelectionChanged, which re-applies the theme and
                        // renders.
                        var themeColor = string.Equals(themeKey, "custom", StringComparison.OrdinalIgnoreCase)
                            ? TimepageThemeCatalog.NormalizeColor(query["color"])
                            : TimepageThemeCatalog.GetSavedCustomColor();
                        TimepageThemeCatalog.SaveThemeSelection(themeKey, themeColor);
                        break;

                    case "edit":
                        if (_viewModel != null && TryGetTodo(query["id"], out var editTodo) && _viewModel.EditTodoCommand.CanExecute(editTodo))
                        {
                            await _viewModel.ExecuteEditTodoAsync(editTodo!);
                        }
                        else
                        {
                            shouldReleaseLoading = true;
                        }
                        break;

                    case "delete":
                        if (_viewModel != null && TryGetTodo(query["id"], out var deleteTodo))
                        {
                            // The item is deleted without a confirmation step in this handler.
                            await _viewModel.DeleteTodoWithoutConfirmationAsync(deleteTodo!);
                        }
                        else
                        {
                            shouldReleaseLoading = true;
                        }
                        break;

                    case "prevPage":
                        // The paging commands run only when CanExecute allows it, for example not
                        // before page 1 for the previous page.
                        if (_viewModel != null && _viewModel.PreviousPageCommand.CanExecute(null))
                        {
                            _viewModel.PreviousPageCommand.Execute(null);
                        }
                        else
                        {
                            shouldReleaseLoading = true;
                        }
                        break;

                    case "nextPage":
                        if (_viewModel != null && _viewModel.NextPageCommand.CanExecute(null))
                        {
                            _viewModel.NextPageCommand.Execute(null);
                        }
                        else
                        {
                            shouldReleaseLoading = true;
                        }
                        break;

                    default:
                        // Unknown actions are ignored apart from hiding the overlay, so the page
                        // is not left stuck behind it.
                        shouldReleaseLoading = true;
                        break;
                }

                if (shouldReleaseLoading)
                {
                    await SetLoadingAsync(false);
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Write($"{nameof(ClassicTodoHtmlView)}.{nameof(OnClassicWebViewNavigating)}", ex);
                await SetLoadingAsync(false);
            }
        }

        /// <summary>
        /// Bridge navigations are canceled and carry no page load, so they must not change
        /// readiness. A real load resets the render state because the fresh page holds none of the
        /// earlier state.
        /// </summary>
        private void OnClassicWebViewNavigated(object? sender, WebNavigatedEventArgs e)
        {
            if (IsBridgeUrl(e.Url))
            {
                return;
            }

            _isWebViewReady = e.Result == WebNavigationResult.Success;

            if (!_isWebViewReady)
            {
                const string context = nameof(ClassicTodoHtmlView) + "." + nameof(OnClassicWebViewNavigated);
                StartupDiagnostics.Write(context, $"WebView navigation failed. Result={e.Result}, Url={e.Url ?? "<null>"}");
                // After a failed load the overlay is hidden and no render is requested.
                // SetLoadingAsync checks _isWebViewReady, which was just cleared, so the hide has
                // no effect in that state.
                _ = SetLoadingAsync(false);
                return;
            }

            _forceHostStateOnNextRender = true;
            _lastRenderedJson = null;

            // Until the view model has loaded data, the new page shows the loading overlay,
            // matching what RenderAsync would do.
            if (_viewModel is { HasClassicDataLoaded: false })
            {
                _ = SetLoadingAsync(true, _localizer.IsEnglish ? "Loading..." : "加载中...");
            }

            RequestRender();
        }

        private void OnClassicDataChanged(object? sender, EventArgs e)
        {
            RequestRender();
        }

        /// <summary>
        /// Reacts to only two properties. IsRefreshing going from true to false forces a fresh
        /// render from view model state. Any time both IsBusy and IsRefreshing are false, the
        /// overlay is hidden. Work that touches the WebView is posted to the main thread.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_viewModel == null)
            {
                return;
            }

            if (string.Equals(e.PropertyName, nameof(TodoListViewModel.IsRefreshing), StringComparison.Ordinal))
            {
                if (_viewModel.IsRefreshing)
                {
                    _wasRefreshing = true;
                    return;
                }

                // The refresh just ended, so the page's snapshot is out of date. The force flag
                // and the cleared JSON make the next render push view model state.
                if (_wasRefreshing)
                {
                    _wasRefreshing = false;
                    _forceHostStateOnNextRender = true;
                    _lastRenderedJson = null;
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        _ = SetLoadingAsync(false);
                        RequestRender();
                    });
                    return;
                }
            }

            if (!string.Equals(e.PropertyName, nameof(TodoListViewModel.IsBusy), StringComparison.Ordinal) &&
                !string.Equals(e.PropertyName, nameof(TodoListViewModel.IsRefreshing), StringComparison.Ordinal))
            {
                return;
            }

            // The overlay is hidden only once both flags are false. Example: IsBusy going false
            // while IsRefreshing is still true keeps it up.
            if (_viewModel.IsBusy || _viewModel.IsRefreshing)
            {
                return;
            }

            MainThread.BeginInvokeOnMainThread(() => _ = SetLoadingAsync(false));
        }

        private void OnLoaded(object? sender, EventArgs e)
        {
            _isLoaded = true;
            RequestRender();
        }

        /// <summary>
        /// Clears the rendered JSON so that, after the view is loaded again, the page is
        /// re-rendered from view model state. Only on Android is readiness cleared as well, which
        /// makes the next render probe the page again.
        /// </summary>
        private void OnUnloaded(object? sender, EventArgs e)
        {
            _isLoaded = false;
            _forceHostStateOnNextRender = true;
            _lastRenderedJson = null;

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                _isWebViewReady = false;
            }
            // Stops any pending retry, since RenderAsync would only mark itself pending while the
            // view is unloaded.
            _renderRetryCts?.Cancel();
            _renderRetryCts?.Dispose();
            _renderRetryCts = null;
        }

        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            // Texts inside the state change with the language, and clearing the JSON guarantees
            // the push even if nothing else changed.
            _lastRenderedJson = null;
            RequestRender();
        }

        private void OnThemeSelectionChanged(object? sender, EventArgs e)
        {
            // The theme event can be raised from any thread, so the WebView calls are made on the
            // main thread. The theme is applied at once and a full render follows.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _lastRenderedJson = null;
                _ = ApplyThemeAsync();
                RequestRender();
            });
        }

        /// <summary>
        /// Does nothing until the document is built and the page is ready. The JavaScript guard
        /// avoids an error if the page does not define the function.
        /// </summary>
        public Task OpenThemeSheetAsync()
        {
            if (!_isInitialized || !_isWebViewReady)
            {
                return Task.CompletedTask;
            }

            return MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await ClassicWebView.EvaluateJavaScriptAsync("window.openClassicThemeSheet && window.openClassicThemeSheet();");
            });
        }

        /// <summary>
        /// Applies only the theme's CSS variables through window.applyClassicTheme, without a full
        /// render.
        /// </summary>
        private Task ApplyThemeAsync()
        {
            if (!_isInitialized || !_isWebViewReady)
            {
                return Task.CompletedTask;
            }

            var theme = TimepageThemeCatalog.GetPreferredTheme();
            var payload = new
            {
                key = theme.Key,
                name = theme.GetName(_localizer.IsEnglish),
                variables = theme.ToClassicCssVariables(),
                customColor = TimepageThemeCatalog.GetSavedCustomColor()
            };

            return MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await ClassicWebView.EvaluateJavaScriptAsync(
                    $"window.applyClassicTheme && window.applyClassicTheme({JsonSerializer.Serialize(payload)});");
            });
        }

        private async Task<ClassicClientContext> BuildClientContextAsync()
        {
            var configuration = Helpers.ServiceHelper.GetService<Microsoft.Extensions.Configuration.IConfiguration>();
            var tokenProvider = Helpers.ServiceHelper.GetService<TodoReminderApp.Services.ITokenProvider>();
            var apiBaseUrl = (configuration["BaseUrlApi"] ?? string.Empty).Trim();
            var authorization = await tokenProvider.GetAuthorizationHeaderValueAsync() ?? string.Empty;

            return new ClassicClientContext
            {
                ApiBaseUrl = apiBaseUrl.TrimEnd('/'),
                Authorization = authorization,
                CanDirectRequest = CanUseDirectRequests(apiBaseUrl, authorization),
                CurrentScope = _viewModel?.CurrentCollectionScope.ToString() ?? TodoCollectionScope.All.ToString(),
                CurrentScopeDisplayName = _viewModel?.CurrentCollectionScopeDisplayName ?? _localizer.Get("Todo_ScopeAll"),
                PageSize = 20,
                Locale = CultureInfo.CurrentUICulture.Name,
                IsEnglish = _localizer.IsEnglish
            };
        }

        /// <summary>
        /// Debounce: each call cancels the previous delay. Example: three calls 10 ms apart run
        /// RenderAsync once, 40 ms after the last call. The delay runs on the thread pool, so
        /// RenderAsync starts off the main thread and reaches the WebView through MainThread.
        /// </summary>
        private void RequestRender()
        {
            _renderDebounceCts?.Cancel();
            _renderDebounceCts?.Dispose();
            _renderDebounceCts = new CancellationTokenSource();

            var token = _renderDebounceCts.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(40, token);
                    if (!token.IsCancellationRequested)
                    {
                        await RenderAsync();
                    }
                }
                catch (OperationCanceledException)
                {
                }
            }, token);
        }

        /// <summary>
        /// Polls the page for its render function. With the defaults this makes up to 30 probes
        /// about 100 ms apart, plus the time each probe takes. A successful probe also forces host
        /// state, since the page has just become usable.
        /// </summary>
        private async Task<bool> WaitForClassicReadyAsync(int timeoutMs = 3000, int pollIntervalMs = 100)
        {
            if (_isWebViewReady)
            {
                return true;
            }

            var remaining = timeoutMs;
            while (remaining > 0)
            {
                if (await ProbeClassicReadyAsync())
                {
                    _isWebViewReady = true;
                    _forceHostStateOnNextRender = true;
                    _lastRenderedJson = null;
                    return true;
                }

                await Task.Delay(pollIntervalMs);
                // Another path, such as OnClassicWebViewNavigated, may have set the flag during
                // the delay, so the loop stops early.
                if (_isWebViewReady)
                {
                    return true;
                }

                remaining -= pollIntervalMs;
            }

            return _isWebViewReady;
        }

        /// <summary>
        /// Asks the page whether window.renderClassicTodo exists. Both a bare true and a
        /// JSON-quoted "true" count as ready after decoding. Any exception, or a missing view or
        /// handler, means not ready.
        /// </summary>
        private async Task<bool> ProbeClassicReadyAsync()
        {
            if (!_isLoaded || Handler == null || ClassicWebView.Handler == null || ClassicWebView.Source == null)
            {
                return false;
            }

            try
            {
                var ready = await MainThread.InvokeOnMainThreadAsync(
                    () => ClassicWebView.EvaluateJavaScriptAsync("typeof window.renderClassicTodo === 'function'"));
                var normalized = DecodeJavaScriptString(ready);
                return string.Equals(normalized, "true", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// After a new handler on the view itself, a render is requested when one was left pending
        /// or the page is not yet ready.
        /// </summary>
        private void OnHandlerChanged(object? sender, EventArgs e)
        {
            if (!_isLoaded || Handler == null)
            {
                return;
            }

            if (_renderPending || !_isWebViewReady)
            {
                MainThread.BeginInvokeOnMainThread(RequestRender);
            }
        }

        /// <summary>
        /// A new native WebView means the page must be checked again and fully re-rendered.
        /// Readiness, the force flag and the last JSON are reset before requesting a render.
        /// </summary>
        private void OnClassicWebViewHandlerChanged(object? sender, EventArgs e)
        {
            if (!_isLoaded || ClassicWebView.Handler == null)
            {
                return;
            }

            _isWebViewReady = false;
            _forceHostStateOnNextRender = true;
            _lastRenderedJson = null;

            if (_renderPending || !_isWebViewReady)
            {
                MainThread.BeginInvokeOnMainThread(RequestRender);
            }
        }

        /// <summary>
        /// Keeps at most one retry queued, because each schedule cancels the previous one. Example:
        /// with the default, RequestRender runs 120 ms later on the main thread, and its own 40 ms
        /// debounce follows.
        /// </summary>
        private void ScheduleRenderRetry(int delayMs = 120)
        {
            _renderRetryCts?.Cancel();
            _renderRetryCts?.Dispose();
            _renderRetryCts = new CancellationTokenSource();
            var token = _renderRetryCts.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delayMs, token);
                    if (!token.IsCancellationRequested)
                    {
                        await MainThread.InvokeOnMainThreadAsync(RequestRender);
                    }
                }
                catch (OperationCanceledException)
                {
                }
            }, token);
        }

        /// <summary>
        /// Does nothing until the page is ready. Serializing the message turns it into a quoted,
        /// escaped JavaScript string literal; a null message becomes an empty string.
        /// </summary>
        private Task SetLoadingAsync(bool isVisible, string? message = null)
        {
            if (!_isInitialized || !_isWebViewReady)
            {
                return Task.CompletedTask;
            }

            return MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await ClassicWebView.EvaluateJavaScriptAsync(
                    $"window.setClassicLoading({(isVisible ? "true" : "false")}, {JsonSerializer.Serialize(message ?? string.Empty)});");
            });
        }

        private bool TryGetTodo(string? idText, out TodoReminderApp.Models.Todo? todo)
        {
            todo = null;
            if (!int.TryParse(idText, out var todoId))
            {
                return false;
            }

            if (_viewModel != null)
            {
                todo = _viewModel.Todos.FirstOrDefault(item => item.Id == todoId);
                if (todo != null)
                {
                    return true;
                }
            }

            todo = new TodoReminderApp.Models.Todo
            {
                Id = todoId
            };
            return true;
        }

        /// <summary>
        /// Hour ranges: 0 to 4 dawn, 5 to 11 morning, 12 noon, 13 to 17 afternoon, 18 to 23
        /// evening. Example: 12:45 is noon and 13:00 is afternoon.
        /// </summary>
        private string GetPeriodLabel(DateTime remindTime)
        {
            return remindTime.Hour switch
            {
                < 5 => _localizer.Get("Period_Dawn"),
                < 12 => _localizer.Get("Period_Morning"),
                < 13 => _localizer.Get("Period_Noon"),
                < 18 => _localizer.Get("Period_Afternoon"),
                _ => _localizer.Get("Period_Evening")
            };
        }

        /// <summary>
        /// Scales each 0 to 1 channel to 0 to 255 and writes two uppercase hex digits. Example: red
        /// 1, green 0.5, blue 0 gives 255, 128 (127.5 rounds to even), 0, which is "#FF8000".
        /// </summary>
        private static string ToHex(Microsoft.Maui.Graphics.Color color)
        {
            var r = (int)Math.Round((double)(color.Red * 255));
            var g = (int)Math.Round((double)(color.Green * 255));
            var b = (int)Math.Round((double)(color.Blue * 255));
            return $"#{r:X2}{g:X2}{b:X2}";
        }

        /// <summary>
        /// Same prefix test as in OnClassicWebViewNavigating, so both handlers agree on which URLs
        /// are bridge calls.
        /// </summary>
        private static bool IsBridgeUrl(string? url)
        {
            return !string.IsNullOrWhiteSpace(url) &&
                   url.StartsWith(BridgeOrigin, StringComparison.OrdinalIgnoreCase);
        }

        private static bool CanUseDirectRequests(string apiBaseUrl, string token)
        {
            if (string.IsNullOrWhiteSpace(apiBaseUrl) || string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            if (DeviceInfo.Platform == DevicePlatform.iOS &&
                apiBaseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Undoes JSON string quoting of results from EvaluateJavaScriptAsync. Example: "\"true\""
        /// decodes to true. A bare true is not a JSON string, so deserializing throws and the raw
        /// text is returned. A raw "null" deserializes to null and falls back to the text "null",
        /// which callers check for.
        /// </summary>
        private static string DecodeJavaScriptString(string? rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return string.Empty;
            }

            try
            {
                return JsonSerializer.Deserialize<string>(rawValue) ?? rawValue;
            }
            catch
            {
                return rawValue;
            }
        }

        /// <summary>
        /// Builds the same shape the page returns, so BuildStateAsync handles both sources alike.
        /// Missing values fall back to the snapshot defaults: "__all__" filters, group "0", page 1.
        /// TotalPages is at least 1; example: 0 pages becomes 1.
        /// </summary>
        private ClassicClientSnapshot BuildSnapshotFromViewModel()
        {
            var items = _viewModel?.Todos is null
                ? new List<ClassicClientSnapshotItem>()
                : _viewModel.Todos
                    .Select(todo => new ClassicClientSnapshotItem
                    {
                        Id = todo.Id,
                        Title = todo.Title,
                        Description = todo.Description ?? string.Empty,
                        RemindTime = todo.RemindTime,
                        Status = todo.Status,
                        Priority = todo.Priority.ToString(),
                        CreateTime = todo.CreateTime,
                        UserName = todo.UserName,
                        GroupName = todo.GroupName ?? string.Empty,
                        GroupId = todo.GroupId
                    })
                    .ToList();

            return new ClassicClientSnapshot
            {
                ScopeCode = _viewModel?.CurrentCollectionScope.ToString() ?? TodoCollectionScope.All.ToString(),
                SearchText = _viewModel?.SearchText ?? string.Empty,
                SelectedStatus = _viewModel?.SelectedStatusOption?.Code ?? "__all__",
                SelectedPriority = _viewModel?.SelectedPriorityOption?.Code ?? "__all__",
                SelectedGroup = _viewModel?.SelectedGroup?.Id.ToString(CultureInfo.InvariantCulture) ?? "0",
                CurrentPage = _viewModel?.CurrentPage ?? 1,
                TotalPages = Math.Max(1, _viewModel?.TotalPages ?? 1),
                HasPrevious = _viewModel?.HasPreviousPage ?? false,
                HasNext = _viewModel?.HasNextPage ?? false,
                TotalCount = _viewModel?.TotalCount ?? 0,
                PendingCount = _viewModel?.PendingCount ?? 0,
                CompletedCount = _viewModel?.CompletedCount ?? 0,
                Items = items
            };
        }

        /// <summary>
        /// Reads the page's current state as JSON. A missing function, empty or "null" result, or
        /// invalid JSON all give null, and RenderAsync then falls back to view model state.
        /// </summary>
        private async Task<ClassicClientSnapshot?> TryGetClientSnapshotAsync()
        {
            if (!_isInitialized || !_isWebViewReady)
            {
                return null;
            }

            try
            {
                var rawResult = await MainThread.InvokeOnMainThreadAsync(() =>
                    ClassicWebView.EvaluateJavaScriptAsync(
                        "window.getClassicClientSnapshotJson && window.getClassicClientSnapshotJson();"));

                var rawJson = DecodeJavaScriptString(rawResult);
                if (string.IsNullOrWhiteSpace(rawJson) ||
                    string.Equals(rawJson, "null", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                return JsonSerializer.Deserialize<ClassicClientSnapshot>(rawJson, SnapshotJsonOptions);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only the scope is compared. Example: a page snapshot for "Team" while the view model
        /// shows Personal is rejected, so the host state is sent instead.
        /// </summary>
        private bool IsSnapshotCompatible(ClassicClientSnapshot? snapshot)
        {
            if (snapshot == null)
            {
                return false;
            }

            var currentScope = _viewModel?.CurrentCollectionScope.ToString() ?? TodoCollectionScope.All.ToString();
            return string.Equals(snapshot.ScopeCode, currentScope, StringComparison.Ordinal);
        }

        /// <summary>
        /// An unknown status code shows the localized all-status label instead of failing.
        /// </summary>
        private string StatusOptionsLabelFor(string statusCode)
        {
            return _viewModel?.StatusOptions.FirstOrDefault(option => string.Equals(option.Code, statusCode, StringComparison.Ordinal))?.DisplayName
                ?? _localizer.Get("Todo_StatusAll");
        }

        private string PriorityOptionsLabelFor(string priorityCode)
        {
            return _viewModel?.PriorityOptions.FirstOrDefault(option => string.Equals(option.Code, priorityCode, StringComparison.Ordinal))?.DisplayName
                ?? _localizer.Get("Common_All");
        }

        private string GroupLabelFor(int groupId)
        {
            return _viewModel?.Groups.FirstOrDefault(group => group.Id == groupId)?.GroupName
                ?? _localizer.Get("Common_All");
        }

        /// <summary>
        /// Matching is case-sensitive. Anything other than "High" or "Low", including "Medium" and
        /// unexpected values, shows the medium label.
        /// </summary>
        private string GetPriorityText(string priorityCode)
        {
            return priorityCode switch
            {
                "High" => _localizer.Get("Priority_High"),
                "Low" => _localizer.Get("Priority_Low"),
                _ => _localizer.Get("Priority_Medium")
            };
        }

        /// <summary>
        /// Uses the same buckets as GetPriorityText, so the color always matches the label shown.
        /// </summary>
        private string GetPriorityColor(string priorityCode)
        {
            return priorityCode switch
            {
                "High" => "#FF0000",
                "Low" => "#008000",
                _ => "#FFA500"
            };
        }

        /// <summary>
        /// The three action labels are hard-coded per language instead of read from the localizer.
        /// </summary>
        private string GetCompleteActionText()
        {
            return _localizer.IsEnglish ? "Done" : "完成";
        }

        private string GetEditActionText()
        {
            return _localizer.IsEnglish ? "Edit" : "编辑";
        }

        private string GetDeleteActionText()
        {
            return _localizer.IsEnglish ? "Delete" : "删除";
        }

        /// <summary>
        /// Values sent to the page as the config section of the render state.
        /// </summary>
        private sealed class ClassicClientContext
        {
            public string ApiBaseUrl { get; set; } = string.Empty;
            public string Authorization { get; set; } = string.Empty;
            public bool CanDirectRequest { get; set; }
            public string CurrentScope { get; set; } = string.Empty;
            public string CurrentScopeDisplayName { get; set; } = string.Empty;
            public int PageSize { get; set; }
            public string Locale { get; set; } = string.Empty;
            public bool IsEnglish { get; set; }
        }

        /// <summary>
        /// Page state read back from JavaScript, or built from the view model. Properties the
        /// page's JSON omits keep these initial values when deserialized.
        /// </summary>
        private sealed class ClassicClientSnapshot
        {
            public string ScopeCode { get; set; } = string.Empty;
            public string SearchText { get; set; } = string.Empty;
            public string SelectedStatus { get; set; } = "__all__";
            public string SelectedPriority { get; set; } = "__all__";
            public string SelectedGroup { get; set; } = "0";
            public int CurrentPage { get; set; } = 1;
            public int TotalPages { get; set; } = 1;
            public bool HasPrevious { get; set; }
            public bool HasNext { get; set; }
            public int TotalCount { get; set; }
            public int PendingCount { get; set; }
            public int CompletedCount { get; set; }
            public List<ClassicClientSnapshotItem> Items { get; set; } = new();
        }

        private sealed class ClassicClientSnapshotItem
        {
            public int Id { get; set; }
            public string Title { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public DateTime RemindTime { get; set; }
            public string Status { get; set; } = "Pending";
            public string Priority { get; set; } = "Medium";
            public DateTime CreateTime { get; set; }
            public string UserName { get; set; } = string.Empty;
            public string GroupName { get; set; } = string.Empty;
            public int? GroupId { get; set; }
        }
    }
}
