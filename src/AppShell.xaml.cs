/*
 * Acts as the app's navigation shell. The constructor registers the detail-page routes once per
 * process and subscribes to handler, load, navigation and language events. When the handler first
 * provides a service container, it resolves the services and builds the MainViewModel. After the
 * first load or navigation that has services, it preloads each tab page into its ShellContent one
 * at a time on the main thread, then warms up the WebView. Titles follow the current language, and
 * logout confirms with the user, stops services in order and hands control to App.
 */
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;
using TodoReminderApp.Views;

namespace TodoReminderApp;

public partial class AppShell : Shell
{
    /// <summary>
    /// The warmup waits this long before the first preload. Each later page then waits the step
    /// delay, so fixed waiting totals 350 + 6 × 120 = 1070 ms before WebView warmup, plus
    /// page-creation time.
    /// </summary>
    private static readonly TimeSpan NavigationWarmupInitialDelay = TimeSpan.FromMilliseconds(350);
    private static readonly TimeSpan NavigationWarmupStepDelay = TimeSpan.FromMilliseconds(120);
    /// <summary>
    /// Static, so a shell built again after logout or an account switch skips registering the same
    /// routes a second time.
    /// </summary>
    private static bool _routesRegistered;

    /// <summary>
    /// These stay null until OnHandlerChanged resolves them; OnLogoutClicked assumes that has
    /// already happened.
    /// </summary>
    private IAuthService _authService = null!;
    private SignalRService _signalRService = null!;
    private IReminderService _reminderService = null!;
    private ITokenProvider _tokenProvider = null!;
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    /// <summary>
    /// Per shell instance, so Loaded and every Navigated event together start the warmup at most
    /// once.
    /// </summary>
    private bool _navigationWarmupStarted;

    public AppShell()
    {
        try
        {
            InitializeComponent();
        }
        catch (Exception ex)
        {
            // The failure is recorded and then rethrown, so construction still fails.
            StartupDiagnostics.Write("AppShell.InitializeComponent", ex);
            throw;
        }

        RegisterRoutesOnce();
        HandlerChanged += OnHandlerChanged;
        Loaded += OnLoaded;
        Navigated += OnShellNavigated;

        _localizer.LanguageChanged += OnLanguageChanged;
        // Runs before any page is current; ApplyCurrentPageTitle simply returns in that case.
        ApplyNavigationLocalization();
    }

    private static void RegisterRoutesOnce()
    {
        if (_routesRegistered)
        {
            return;
        }

        Routing.RegisterRoute(nameof(AddEditTodoPage), typeof(AddEditTodoPage));
        Routing.RegisterRoute(nameof(StickyNoteDetailPage), typeof(StickyNoteDetailPage));
        Routing.RegisterRoute(nameof(PomodoroPortraitTimerPage), typeof(PomodoroPortraitTimerPage));
        Routing.RegisterRoute(nameof(PomodoroLandscapeTimerPage), typeof(PomodoroLandscapeTimerPage));
        // The community routes are literal paths rather than type names, so callers must navigate
        // with exactly these strings.
        Routing.RegisterRoute("community/post-detail", typeof(CommunityPostDetailPage));
        Routing.RegisterRoute("community/post-publish", typeof(CommunityPostPublishPage));
        Routing.RegisterRoute(nameof(NotificationChannelsPage), typeof(NotificationChannelsPage));
        Routing.RegisterRoute(nameof(NotificationChannelDetailPage), typeof(NotificationChannelDetailPage));
        Routing.RegisterRoute(nameof(NotificationChannelsHtmlPage), typeof(NotificationChannelsHtmlPage));
        Routing.RegisterRoute(nameof(AiAccessHtmlPage), typeof(AiAccessHtmlPage));
        Routing.RegisterRoute(nameof(RedemptionCenterPage), typeof(RedemptionCenterPage));
        _routesRegistered = true;
    }

    /// <summary>
    /// Services exist only once the handler carries a MauiContext. On a null container it returns
    /// still subscribed, so a later handler change can retry. After one success it unsubscribes, so
    /// the view model is built once.
    /// </summary>
    private void OnHandlerChanged(object? sender, EventArgs e)
    {
        var serviceProvider = Handler?.MauiContext?.Services;
        if (serviceProvider is null)
        {
            return;
        }

        _authService = serviceProvider.GetRequiredService<IAuthService>();
        _signalRService = serviceProvider.GetRequiredService<SignalRService>();
        _reminderService = serviceProvider.GetRequiredService<IReminderService>();
        _tokenProvider = serviceProvider.GetRequiredService<ITokenProvider>();

        BindingContext = new MainViewModel(_authService, _signalRService, _reminderService, _tokenProvider);
        // Runs again now that the handler is attached.
        ApplyNavigationLocalization();

        HandlerChanged -= OnHandlerChanged;
    }

    private void OnLoaded(object? sender, EventArgs e)
    {
        BeginNavigationWarmup();
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Queues the update on the main thread because it writes UI properties; it runs after this
        // handler returns.
        MainThread.BeginInvokeOnMainThread(ApplyNavigationLocalization);
    }

    private void OnShellNavigated(object? sender, ShellNavigatedEventArgs e)
    {
        ApplyCurrentPageTitle();
        // Also tried here because Loaded can fire before the handler has a service container.
        BeginNavigationWarmup();
    }

    private void BeginNavigationWarmup()
    {
        // The flag is set before the task starts, and the task is discarded; its exceptions are
        // caught inside PreloadNavigationPagesAsync.
        if (_navigationWarmupStarted || Handler?.MauiContext?.Services is not { } serviceProvider)
        {
            return;
        }

        _navigationWarmupStarted = true;
        _ = PreloadNavigationPagesAsync(serviceProvider);
    }

    private async Task PreloadNavigationPagesAsync(IServiceProvider serviceProvider)
    {
        try
        {
            if (Handler?.MauiContext is null)
            {
                return;
            }

            // Pages are loaded in flyout order. Each await finishes one main-thread assignment
            // before the pause that gives the UI room between page creations.
            await Task.Delay(NavigationWarmupInitialDelay);

            await PreloadShellContentAsync<StickyNotesPage>(StickyNotesShellContent, serviceProvider);
            await Task.Delay(NavigationWarmupStepDelay);

            await PreloadShellContentAsync<PomodoroPage>(PomodoroShellContent, serviceProvider);
            await Task.Delay(NavigationWarmupStepDelay);

            await PreloadShellContentAsync<GroupsPage>(GroupsShellContent, serviceProvider);
            await Task.Delay(NavigationWarmupStepDelay);

            await PreloadShellContentAsync<CommunityPage>(CommunityShellContent, serviceProvider);
            await Task.Delay(NavigationWarmupStepDelay);

            await PreloadShellContentAsync<PersonalPage>(ProfileShellContent, serviceProvider);
            await Task.Delay(NavigationWarmupStepDelay);

            await PreloadShellContentAsync<ProPersonalPage>(PlansShellContent, serviceProvider);
            await Task.Delay(NavigationWarmupStepDelay);

            await PreloadShellContentAsync<WeatherForecastPage>(WeatherShellContent, serviceProvider);

            // Resolved only after all pages, so WebView warmup comes last.
            await serviceProvider.GetRequiredService<WebViewWarmupService>().WarmupAsync();
        }
        catch (Exception ex)
        {
            // Logged and swallowed. Pages after the failing one are not preloaded, and because the
            // flag stays set, no retry happens.
            StartupDiagnostics.Write("AppShell.PreloadNavigationPagesAsync", ex);
        }
    }

    /// <summary>
    /// Runs on the main thread because it assigns ShellContent.Content. It does nothing if the slot
    /// already holds a TPage or if the container has no TPage registration (GetService returns
    /// null).
    /// </summary>
    private static Task PreloadShellContentAsync<TPage>(ShellContent shellContent, IServiceProvider serviceProvider)
        where TPage : Page
    {
        return MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (shellContent.Content is TPage)
            {
                return;
            }

            var page = serviceProvider.GetService<TPage>();
            if (page is null)
            {
                return;
            }

            // 只在 Shell 页面已经进入主界面后做一次“首框预热”，把首个内容页提前带进缓存。
            // 不在 Shell 刚构建时强塞内容页，避免账号切换 / Logout / 重建 Shell 后把旧页面带回来。
            shellContent.Content = page;
        });
    }

    /// <summary>
    /// Some titles come from resource keys and others from inline English/Chinese pairs chosen by
    /// IsEnglish; both must change together if a label changes.
    /// </summary>
    private void ApplyNavigationLocalization()
    {
        Title = _localizer.Get("Shell_Title");
        FlyoutHeaderTitleLabel.Text = _localizer.Get("Shell_HeaderTitle");

        TodoListFlyoutItem.Title = _localizer.Get("Nav_TodoList");
        StickyNotesFlyoutItem.Title = _localizer.IsEnglish ? "Notes" : "便签笔记";
        PomodoroFlyoutItem.Title = _localizer.Get("Nav_Pomodoro");
        GroupsFlyoutItem.Title = _localizer.Get("Nav_Groups");
        CommunityFlyoutItem.Title = _localizer.IsEnglish ? "Community" : "社区交流";
        ProfileFlyoutItem.Title = _localizer.Get("Nav_Profile");
        PlansFlyoutItem.Title = _localizer.Get("Nav_Plans");
        WeatherFlyoutItem.Title = _localizer.Get("Nav_Weather");
        LogoutMenuItem.Text = _localizer.Get("Common_Logout");

        ApplyCurrentPageTitle();
    }

    /// <summary>
    /// The first matching arm wins. An AddEditTodoPage takes its title from its view model, for
    /// example an add or edit caption. If its BindingContext is not that view model, the guard
    /// fails and the default arm keeps the existing title.
    /// </summary>
    private void ApplyCurrentPageTitle()
    {
        if (CurrentPage is not { } currentPage)
        {
            return;
        }

        currentPage.Title = currentPage switch
        {
            TodoListPage => _localizer.Get("Todo_Title"),
            StickyNotesPage => _localizer.IsEnglish ? "Notes" : "便签笔记",
            StickyNoteDetailPage => _localizer.IsEnglish ? "Note Editor" : "便签编辑",
            PomodoroPage => _localizer.Get("Pomodoro_Title"),
            PomodoroPortraitTimerPage => _localizer.Get("Pomodoro_PortraitTimerTitle"),
            PomodoroLandscapeTimerPage => _localizer.Get("Pomodoro_LandscapeTimerTitle"),
            GroupsPage => _localizer.Get("Groups_Title"),
            CommunityPostDetailPage => _localizer.IsEnglish ? "Post Detail" : "帖子详情",
            CommunityPostPublishPage => _localizer.IsEnglish ? "Publish Post" : "发布帖子",
            CommunityPage => _localizer.IsEnglish ? "Community" : "社区交流",
            PersonalPage => _localizer.Get("Profile_Title"),
            ProPersonalPage => _localizer.Get("Plans_Title"),
            RedemptionCenterPage => _localizer.IsEnglish ? "Redemption Center" : "兑换中心",
            WeatherForecastPage => _localizer.Get("Weather_Title"),
            NotificationChannelsPage => _localizer.IsEnglish ? "Notification Channels" : "通知渠道",
            NotificationChannelDetailPage => _localizer.IsEnglish ? "Channel Settings" : "渠道设置",
            NotificationChannelsHtmlPage => _localizer.IsEnglish ? "Notification Channels" : "通知渠道",
            AiAccessHtmlPage => _localizer.IsEnglish ? "AI Access" : "AI 接入",
            AddEditTodoPage addEditTodoPage when addEditTodoPage.BindingContext is AddEditTodoViewModel viewModel => viewModel.Title,
            _ => currentPage.Title
        };
    }

    private async void OnTodoListClicked(object? sender, EventArgs e)
    {
        // Passes NeedRefresh=true as a query parameter, so the list page can reload on arrival.
        await Shell.Current.GoToAsync($"{nameof(TodoListPage)}?NeedRefresh=true");
    }

    private async void OnGroupsClicked(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync(nameof(GroupsPage));
    }

    /// <summary>
    /// Each step awaits the previous one, so auth logout finishes before the SignalR and reminder
    /// services stop. An exception stops the remaining steps, including navigation.
    /// </summary>
    private async void OnLogoutClicked(object? sender, EventArgs e)
    {
        var confirm = await DisplayAlert(
            _localizer.Get("Main_LogoutConfirmTitle"),
            _localizer.Get("Main_LogoutConfirmMessage"),
            _localizer.Get("Common_Ok"),
            _localizer.Get("Common_Cancel"));

        if (!confirm)
        {
            return;
        }

        await _authService.LogoutAsync();
        await _signalRService.StopAsync();
        await _reminderService.StopAsync();

        // Login navigation is left to App; it is skipped if the current application is not App.
        if (Application.Current is App app)
        {
            app.NavigateToLogin();
        }
    }
}
