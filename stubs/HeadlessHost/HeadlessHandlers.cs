// Stand-in for the platform part that the Android and Windows heads play: handlers whose platform
// element is a plain object. They draw nothing, but complete what waits on a platform: web view
// scripts (no script engine: they return nothing), stack navigation, and alerts (from HeadlessDialogs).
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;

namespace TodoReminderApp.HeadlessHost;

/// <summary>Handler of every view and page.</summary>
internal sealed class HeadlessViewHandler() : ViewHandler<IView, object>(ViewMapper, HeadlessCommandMapper)
{
    private static readonly CommandMapper<IView, IViewHandler> HeadlessCommandMapper = new(ViewCommandMapper)
    {
        [nameof(IWebView.EvaluateJavaScriptAsync)] = (_, _, arg) => ((EvaluateJavaScriptAsyncRequest)arg!).SetResult(null!),
        [nameof(IStackNavigation.RequestNavigation)] = (_, view, arg) => ((IStackNavigation)view).NavigationFinished(((NavigationRequest)arg!).NavigationStack),
    };

    protected override object CreatePlatformView() => new();
}

/// <summary>Handler of the elements that are not views (application, window, ...).</summary>
internal sealed class HeadlessElementHandler() : ElementHandler<IElement, object>(ElementMapper, ElementCommandMapper)
{
    protected override object CreatePlatformElement() => new();
}

/// <summary>Hooks the headless platform into a MauiAppBuilder.</summary>
public static class HeadlessHostBuilderExtensions
{
    /// <summary>
    /// Replaces every registered handler with a headless one and answers alerts from
    /// <see cref="HeadlessDialogs"/>. Call it after UseMauiApp (and after the app's own handlers).
    /// Also runs <see cref="HeadlessPlatform.Init"/> if that has not run yet.
    /// </summary>
    public static MauiAppBuilder UseHeadlessHost(this MauiAppBuilder builder)
    {
        HeadlessPlatform.Init();
        builder.ConfigureMauiHandlers(handlers =>
        {
            foreach (var type in handlers.Select(d => d.ServiceType).Distinct().ToList())
                handlers.AddHandler(type, typeof(IView).IsAssignableFrom(type) ? typeof(HeadlessViewHandler) : typeof(HeadlessElementHandler));
            handlers.AddHandler<Element, HeadlessElementHandler>();
            handlers.AddHandler<View, HeadlessViewHandler>();
            handlers.AddHandler<Page, HeadlessViewHandler>();
        });
        builder.Services.AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert", (_, a) => HeadlessDialogs.Alert(a));
        builder.Services.AddKeyedSingleton<Func<Page, ActionSheetArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayActionSheet", (_, a) => HeadlessDialogs.ActionSheet(a));
        builder.Services.AddKeyedSingleton<Func<Page, PromptArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayPrompt", (_, a) => HeadlessDialogs.Prompt(a));
        return builder;
    }
}
