using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using StubServer;
using TodoReminderApp.HeadlessHost;
using TodoReminderApp.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TodoReminderApp.Tests;

/// <summary>
/// One stand-in server per test run, the headless platform, and the app's services joined as
/// the app joins them, pointed at that server.
/// </summary>
public static class TestHost
{
    private static readonly Lazy<Task<RunningStubServer>> ServerTask = new(StubServerApp.StartAsync);
    private static int _userCounter;

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void InitPlatform() => HeadlessPlatform.Init();

    public static Task<RunningStubServer> ServerAsync() => ServerTask.Value;

    public static async Task<ServiceProvider> CreateServicesAsync()
    {
        var server = await ServerAsync();
        Preferences.Clear();
        SecureStorage.RemoveAll();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(Settings(server)).Build());
        services.AddSingleton<ITokenProvider, TokenProvider>();
        services.AddSingleton<IApiService, ApiService>();
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<INotificationChannelClientService, NotificationChannelClientService>();
        services.AddSingleton<SignalRService>();
        services.AddSingleton<IReminderService, ReminderService>();
        services.AddSingleton<WeatherService>();
        services.AddSingleton<UserService>();
        services.AddSingleton<ExternalPaymentService>();
        services.AddSingleton<RedemptionClientService>();
        services.AddTransient<TodoReminderApp.ViewModels.RedemptionCenterViewModel>();
        services.AddSingleton<UserQuotaClientService>();
        services.AddSingleton<ViewModels.TodoListViewModel>();
        services.AddTransient<ViewModels.AddEditTodoViewModel>();
        services.AddSingleton<StickyNoteService>();
        services.AddTransient<ViewModels.StickyNotesViewModel>();
        services.AddTransient<ViewModels.StickyNoteDetailViewModel>();
        services.AddSingleton<CommunityService>();
        services.AddSingleton<TodoReminderApp.ViewModels.CommunityViewModel>();
        services.AddSingleton<AiAccessService>();
        services.AddSingleton<AiTodoQuickAddService>();
        services.AddTransient<ViewModels.NotificationChannelsViewModel>();
        services.AddTransient<ViewModels.NotificationChannelDetailViewModel>();
        services.AddSingleton<PaymentPlatformService>();
        services.AddSingleton<ViewModels.PersonalViewModel>();
        return services.BuildServiceProvider();
    }

    /// <summary>The app's settings pointed at the in-process server.</summary>
    public static Dictionary<string, string?> Settings(RunningStubServer server) => new()
    {
        ["BaseUrlApi"] = server.ApiBaseUrl,
        ["WeatherApiUrl"] = server.ApiBaseUrl + "weather",
        ["HubUrl"] = server.HubUrl,
        ["ExternalPayBaseUrl"] = server.BaseUrl + "pay/",
        ["ExternalPayApiKey"] = "test-merchant"
    };

    /// <summary>A new user on the server, signed in through AuthService.</summary>
    public static async Task<ServerUser> SignInNewUserAsync(IServiceProvider services, string password = "secret1")
    {
        var server = await ServerAsync();
        var user = server.Store.AddUser($"user{Interlocked.Increment(ref _userCounter)}", $"user{_userCounter}@example.test", password);
        var login = await services.GetRequiredService<IAuthService>().LoginAsync(user.UserName, password);
        Assert.True(login.Success, login.Message);
        return user;
    }

    /// <summary>
    /// Shows the page in a window of a new app on the headless host, as the platform head does, so
    /// alerts and navigation complete. With <paramref name="inShell"/> the page is a Shell's content.
    /// </summary>
    public static async Task<Page> ShowAsync(Page page, bool inShell = false)
    {
        HeadlessDialogs.Clear();
        Page root = inShell ? new Shell { Items = { new ShellContent { Content = page, Route = "root" } } } : page;
        var builder = MauiApp.CreateBuilder();
        // Pages of an app started earlier in the run still follow shared events (the language): the
        // app's styles they use stay loaded.
        var resources = Application.Current?.Resources;
        builder.UseMauiApp(_ => new TestApplication(root, resources)).UseHeadlessHost();
        var app = builder.Build();
        await HeadlessPlatform.Dispatcher!.DispatchAsync(() => HeadlessPlatform.Attach(app));
        return root;
    }

    private sealed class TestApplication : Application
    {
        private readonly Page root;

        public TestApplication(Page root, ResourceDictionary? resources)
        {
            this.root = root;
            if (resources != null)
            {
                Resources = resources;
            }
        }

        protected override Window CreateWindow(IActivationState? activationState) => new(root);
    }

    /// <summary>Points an app route at a page the test builds, in place of one registered before.</summary>
    public static void RegisterRoute(string route, Func<Page> create)
    {
        Routing.UnRegisterRoute(route);
        Routing.RegisterRoute(route, new PageRoute(create));
    }

    /// <summary>Waits until the condition holds (the UI thread, timers and the hub run on their own).</summary>
    public static async Task WaitUntilAsync(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(50);
        }
    }
}

/// <summary>A Shell route whose page the test builds.</summary>
internal sealed class PageRoute(Func<Page> create) : RouteFactory
{
    public override Element GetOrCreate() => create();
    public override Element GetOrCreate(IServiceProvider services) => create();
}
