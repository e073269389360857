/*
 * Runs the whole app through MauiProgram.CreateMauiApp on the headless host and drives it from the
 * UI thread against the test server from TestHost. Processes share preferences, secure storage,
 * queued dialogs, Shell routes and AppShell's registration flag, so StartAsync resets all of them
 * before each build and every test starts from the same state. StartSignedInAsync then waits for
 * the login page, creates a fresh server user and logs in through the page's own controls. Each
 * test reads the live Shell, the chrome view model or services from the built container, and polls
 * with TestHost.WaitUntilAsync wherever the app works asynchronously.
 */
using System.Reflection;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using StubServer;
using TodoReminderApp.Controls;
using TodoReminderApp.HeadlessHost;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;
using TodoReminderApp.Views;

namespace TodoReminderApp.Tests;

/// <summary>The app as the heads start it (MauiProgram on the headless host), against the stand-in server.</summary>
public class AppTests
{
    /// <summary>
    /// Routes that StartAsync clears before each start and that the navigation test resolves
    /// afterwards; a route missing from this list is neither reset nor checked.
    /// </summary>
    private static readonly string[] AppRoutes =
    {
        "AddEditTodoPage", "StickyNoteDetailPage", "PomodoroPortraitTimerPage", "PomodoroLandscapeTimerPage",
        "community/post-detail", "community/post-publish", "NotificationChannelsPage", "NotificationChannelDetailPage",
        "NotificationChannelsHtmlPage", "AiAccessHtmlPage", "RedemptionCenterPage"
    };

    /// <summary>
    /// Marshals the action onto the headless dispatcher, where controls and Shell must be touched;
    /// the returned task completes once the action has run there.
    /// </summary>
    private static Task OnUi(Action action) => HeadlessPlatform.Dispatcher!.DispatchAsync(action);

    /// <summary>
    /// Order matters: state is cleared and the route flag reset before CreateMauiApp builds the
    /// app, so the new AppShell starts without an earlier test's routes or stored data.
    /// </summary>
    private static async Task<(MauiApp, App)> StartAsync()
    {
        // Awaited first so the server exists before TestHost.Settings(server) builds the
        // configuration that points at it.
        var server = await TestHost.ServerAsync();
        // Cleared so nothing an earlier test stored, such as tokens kept in secure storage,
        // carries into this app; the splash and login tests rely on starting signed out.
        Preferences.Clear();
        SecureStorage.RemoveAll();
        // Drops dialog answers left queued by an earlier test, so the next prompt doesn't consume
        // a stale one.
        HeadlessDialogs.Clear();
        // Other tests point some of the app's routes at their own pages: AppShell registers its own again.
        foreach (var route in AppRoutes)
        {
            Routing.UnRegisterRoute(route);
        }
        // Resets AppShell's private static flag by reflection so the new shell registers the
        // routes removed above again; if the field is renamed, GetField returns null and SetValue
        // throws a null-reference exception here.
        typeof(AppShell).GetField("_routesRegistered", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        var mauiApp = MauiProgram.CreateMauiApp(builder =>
        {
            // Points the app at the test server by adding in-memory settings on top of the app's
            // own configuration.
            builder.Configuration.AddInMemoryCollection(TestHost.Settings(server));
            builder.UseHeadlessHost();
        });
        // Attaching must run on the UI thread; once it has, Application.Current is the App the
        // host created, which the cast relies on.
        await OnUi(() => HeadlessPlatform.Attach(mauiApp));
        return (mauiApp, (App)Application.Current!);
    }

    /// <summary>
    /// Signs in through the real login page rather than the auth service, so the login flow itself
    /// is exercised; beforeLogin runs after the user exists but before login, for seeding data or
    /// settings the first page should see.
    /// </summary>
    private static async Task<(MauiApp, App, ServerUser)> StartSignedInAsync(Action<ServerUser>? beforeLogin = null)
    {
        var (mauiApp, app) = await StartAsync();
        // The splash screen comes first, so the login page is waited for rather than read at once.
        await TestHost.WaitUntilAsync(() => app.MainPage is LoginPage);
        // A random name cut to 12 characters, "app" plus nine hex digits, and a random e-mail keep
        // users unique on the shared server.
        var user = (await TestHost.ServerAsync()).Store.AddUser($"app{Guid.NewGuid():N}"[..12], $"{Guid.NewGuid():N}@example.test", "secret1");
        beforeLogin?.Invoke(user);
        var login = (LoginPage)app.MainPage!;
        await OnUi(() =>
        {
            login.FindByName<Entry>("UsernameEntry").Text = user.UserName;
            login.FindByName<Entry>("PasswordEntry").Text = "secret1";
            // SendClicked raises Clicked as a tap would, so the page's own login handler runs.
            login.FindByName<Button>("LoginButton").SendClicked();
        });
        // Signed in once the main page is the shell and the shell has a current page; Chrome()
        // would fail before that.
        await TestHost.WaitUntilAsync(() => app.MainPage is AppShell && Shell.Current?.CurrentPage is not null);
        return (mauiApp, app, user);
    }

    /// <summary>
    /// Casts the current page's content to AppChromeLayout, so it throws if the shown page is laid
    /// out any other way.
    /// </summary>
    private static AppChromeViewModel Chrome() =>
        ((AppChromeLayout)((ContentPage)Shell.Current.CurrentPage).Content).ChromeViewModel!;

    [Fact]
    public async Task Start_shows_the_splash_then_after_four_seconds_the_login_page()
    {
        // Taken before StartAsync so the delay is measured from start; the 3.5-second bound leaves
        // half a second of slack under the four seconds in the test name.
        var started = DateTime.UtcNow;
        var (_, app) = await StartAsync();
        // Checked straight after start, before the splash has had time to hand over.
        Assert.IsType<SplashScreen>(app.MainPage);
        await TestHost.WaitUntilAsync(() => app.MainPage is LoginPage);
        Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(3.5));
    }

    [Fact]
    public async Task Login_shows_the_shell_with_user_and_connection_and_starts_the_reminders()
    {
        var (mauiApp, _, user) = await StartSignedInAsync();
        var signalR = mauiApp.Services.GetRequiredService<SignalRService>();
        // The shell appearing doesn't mean the hub is connected yet, so the connection state is
        // polled.
        await TestHost.WaitUntilAsync(() => signalR.GetConnectionState() == HubConnectionState.Connected);

        var chrome = Chrome();
        Assert.Contains(user.UserName, chrome.CurrentUserDisplayText);
        // The expected text is built from the localization keys, so the check holds in whichever
        // language is active.
        await TestHost.WaitUntilAsync(() => chrome.ConnectionStatusDisplayText == LocalizationService.Instance.Format("Shell_StatusFormat", LocalizationService.Instance.Get("Connection_Connected")));
        var reminders = mauiApp.Services.GetRequiredService<IReminderService>();
        // Reads the reminder service's private _isRunning field by reflection; if the concrete
        // service lacks it, GetField returns null and the test fails with a null-reference
        // exception.
        var isRunning = reminders.GetType().GetField("_isRunning", BindingFlags.NonPublic | BindingFlags.Instance)!;
        await TestHost.WaitUntilAsync(() => (bool)isRunning.GetValue(reminders)!);
    }

    [Fact]
    public async Task Every_drawer_section_opens_its_page_and_every_route_resolves()
    {
        var (mauiApp, _, _) = await StartSignedInAsync();
        // Each drawer target paired with the page it must show and the view model bound to it; the
        // profile and plans targets share PersonalViewModel.
        var sections = new (string Target, Type Page, Type ViewModel)[]
        {
            (AppNavigationService.StickyNotesTarget, typeof(StickyNotesPage), typeof(StickyNotesViewModel)),
            (AppNavigationService.PomodoroTarget, typeof(PomodoroPage), typeof(PomodoroViewModel)),
            (AppNavigationService.GroupsTarget, typeof(GroupsPage), typeof(GroupsViewModel)),
            (AppNavigationService.CommunityTarget, typeof(CommunityPage), typeof(CommunityViewModel)),
            (AppNavigationService.ProfileTarget, typeof(PersonalPage), typeof(PersonalViewModel)),
            (AppNavigationService.PlansTarget, typeof(ProPersonalPage), typeof(PersonalViewModel)),
            (AppNavigationService.WeatherTarget, typeof(WeatherForecastPage), typeof(WeatherForecastViewModel)),
            (AppNavigationService.TodoListTarget, typeof(TodoListPage), typeof(TodoListViewModel))
        };
        foreach (var (target, pageType, viewModelType) in sections)
        {
            // Navigates as the drawer does, through NavigateCommand; Chrome() is read again on
            // each pass because each navigation replaces the current page.
            await OnUi(() => Chrome().NavigateCommand.Execute(target));
            await TestHost.WaitUntilAsync(() => Shell.Current.CurrentPage?.GetType() == pageType);
            Assert.IsType(viewModelType, Shell.Current.CurrentPage.BindingContext);
        }

        foreach (var route in AppRoutes)
        {
            // Resolves each route through the app's service provider, so a route whose page or
            // dependencies aren't registered fails here.
            Assert.IsAssignableFrom<Page>(Routing.GetOrCreateContent(route, mauiApp.Services));
        }
    }

    [Fact]
    public async Task On_the_profile_the_webhook_field_follows_the_push_switch_as_it_is_flipped()
    {
        await StartSignedInAsync();
        await OnUi(() => Chrome().NavigateCommand.Execute(AppNavigationService.ProfileTarget));
        // Waits until settings are loaded and loading has finished, so the switch and the field
        // start from the stored values.
        await TestHost.WaitUntilAsync(() => Shell.Current.CurrentPage is PersonalPage { BindingContext: PersonalViewModel { Settings: not null, IsLoading: false } });
        var page = Shell.Current.CurrentPage;
        var pushSwitch = page.FindByName<Switch>("PushNotifySwitch");
        // Located by its placeholder in the current language; Single fails if no entry or more
        // than one carries that placeholder.
        var webhook = page.GetVisualTreeDescendants().OfType<Entry>().Single(e => e.Placeholder == LocalizationService.Instance.Get("Profile_WebhookPlaceholder"));
        Assert.False(webhook.IsVisible);

        // Visibility is checked right after the dispatched toggle with no wait, so the binding
        // must update synchronously.
        await OnUi(() => pushSwitch.IsToggled = true);
        Assert.True(webhook.IsVisible);
        await OnUi(() => pushSwitch.IsToggled = false);
        Assert.False(webhook.IsVisible);
    }

    [Fact]
    public async Task A_complete_sent_by_the_classic_view_reaches_the_view_model_and_the_server()
    {
        var store = (await TestHost.ServerAsync()).Store;
        ServerTodo? todo = null;
        await StartSignedInAsync(user =>
        {
            TodoDisplayLayoutSettings.SetLayoutMode(Models.TodoDisplayLayoutMode.Classic);
            todo = store.AddTodo(user.Id, "Renew passport", DateTime.UtcNow.AddDays(2));
        });
        await TestHost.WaitUntilAsync(() => Shell.Current.CurrentPage is TodoListPage page && page.GetVisualTreeDescendants().OfType<ClassicTodoHtmlView>().Any());
        var webView = Shell.Current.CurrentPage.GetVisualTreeDescendants().OfType<ClassicTodoHtmlView>().Single().FindByName<WebView>("ClassicWebView");

        await OnUi(() => ((IWebViewController)webView).SendNavigating(
            new WebNavigatingEventArgs(WebNavigationEvent.NewPage, null, $"https://app.classic.local/bridge?action=complete&id={todo!.Id}")));
        await TestHost.WaitUntilAsync(() => todo.IsCompleted);
    }

    [Fact]
    public async Task Log_out_returns_to_the_login_page_and_clears_tokens_and_user()
    {
        var (mauiApp, app, _) = await StartSignedInAsync();
        // Queues a confirming answer before the log-out command shows its prompt.
        HeadlessDialogs.Enqueue(true);
        await OnUi(() => Chrome().LogoutCommand.Execute(null));

        await TestHost.WaitUntilAsync(() => app.MainPage is LoginPage);
        // Both the token provider and CurrentUserStore are checked, since log-out must clear the
        // stored tokens and the cached user.
        Assert.Null(await mauiApp.Services.GetRequiredService<ITokenProvider>().GetTokenAsync());
        Assert.Null(await CurrentUserStore.GetAsync());
    }
}
