/*
 * Creates the MAUI builder, adds the embedded JSON settings if they exist, and registers every
 * service, view model and page with its lifetime. It then lets an optional platform hook change
 * the builder before building the app.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TodoReminderApp.Platforms.Windows;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;
using TodoReminderApp.Views;

namespace TodoReminderApp;

/// <summary>
/// Builds the app: the embedded appsettings.json as configuration, and every service, view model
/// and page the app resolves. Services with state or events, and the view models pages share,
/// are one instance; pages and view models with per-visit state are new on each resolve.
/// </summary>
public static class MauiProgram
{
    /// <summary>
    /// configurePlatform runs last, just before Build, so a host can add its handlers or override
    /// configuration keys; the Android and Windows heads pass nothing.
    /// </summary>
    public static MauiApp CreateMauiApp(Action<MauiAppBuilder>? configurePlatform = null)
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        // The name must match the embedded resource's manifest name. If no such resource exists
        // the call returns null, and the app builds without JSON configuration instead of failing.
        using (var settings = typeof(MauiProgram).Assembly.GetManifestResourceStream("TodoReminderApp.appsettings.json"))
        {
            if (settings != null)
            {
                // ConfigurationManager loads a source as soon as it is added, so the stream can be
                // disposed when the using block ends.
                builder.Configuration.AddJsonStream(settings);
            }
        }

        var services = builder.Services;
        // Singletons are created on first resolve and live as long as the app, so every consumer
        // shares the same instance and its state. Registration order doesn't matter to the
        // container.
        services.AddSingleton<ITokenProvider, TokenProvider>();
        services.AddSingleton<IApiService, ApiService>();
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<INotificationChannelClientService, NotificationChannelClientService>();
        services.AddSingleton<IOverlayNotificationService, OverlayNotificationService>();
        services.AddSingleton<IDatabaseService, DatabaseService>();
        // These types are registered without an interface, so constructors must ask for the
        // concrete class.
        services.AddSingleton<SignalRService>();
        services.AddSingleton<IReminderService, ReminderService>();
        services.AddSingleton<AppNavigationService>();
        services.AddSingleton<WebViewWarmupService>();
        services.AddSingleton<UserService>();
        services.AddSingleton<UserQuotaClientService>();
        services.AddSingleton<AiAccessService>();
        services.AddSingleton<AiTodoQuickAddService>();
        services.AddSingleton<CommunityService>();
        services.AddSingleton<StickyNoteService>();
        services.AddSingleton<WeatherService>();
        services.AddSingleton<ExternalPaymentService>();
        services.AddSingleton<PaymentPlatformService>();
        services.AddSingleton<RedemptionClientService>();

        // Singleton view models keep their state across visits: a new transient page that binds
        // one sees what the last page left.
        services.AddSingleton<StickyNotesViewModel>();
        services.AddSingleton<PomodoroViewModel>();
        services.AddSingleton<CommunityViewModel>();
        services.AddSingleton<PersonalViewModel>();
        services.AddSingleton<WeatherForecastViewModel>();
        services.AddSingleton<NotificationChannelsViewModel>();
        // Transient view models are new on each resolve. A singleton that took one in its
        // constructor would keep that first instance for good.
        services.AddTransient<LoginViewModel>();
        services.AddTransient<AppChromeViewModel>();
        services.AddTransient<TodoListViewModel>();
        services.AddTransient<AddEditTodoViewModel>();
        services.AddTransient<StickyNoteDetailViewModel>();
        services.AddTransient<PomodoroTimerViewModel>();
        services.AddTransient<NotificationChannelDetailViewModel>();
        services.AddTransient<RedemptionCenterViewModel>();

        // Each resolve of a page gives a fresh instance along with fresh transient dependencies.
        services.AddTransient<LoginPage>();
        services.AddTransient<TodoListPage>();
        services.AddTransient<TimepageOverviewPage>();
        services.AddTransient<AddEditTodoPage>();
        services.AddTransient<StickyNotesPage>();
        services.AddTransient<StickyNoteDetailPage>();
        services.AddTransient<PomodoroPage>();
        services.AddTransient<PomodoroPortraitTimerPage>();
        services.AddTransient<PomodoroLandscapeTimerPage>();
        services.AddTransient<GroupsPage>();
        services.AddTransient<CommunityPage>();
        services.AddTransient<CommunityPostPublishPage>();
        services.AddTransient<CommunityPostDetailPage>();
        services.AddTransient<PersonalPage>();
        services.AddTransient<ProPersonalPage>();
        services.AddTransient<RedemptionCenterPage>();
        services.AddTransient<WeatherForecastPage>();
        services.AddTransient<NotificationChannelsPage>();
        services.AddTransient<NotificationChannelDetailPage>();
        services.AddTransient<NotificationChannelsHtmlPage>();
        services.AddTransient<AiAccessHtmlPage>();

        // The container resolves the last registration of a type, so a singleton added here for a
        // service type replaces the default above for constructor injection.
        configurePlatform?.Invoke(builder);
        // After Build the service collection is read-only, so any registration must happen before
        // this line.
        return builder.Build();
    }
}
