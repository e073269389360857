// Stand-in for the platform part that the Android and Windows heads play: it installs the Essentials
// services and the UI thread, and attaches a built MauiApp to a window as a platform head does.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Storage;

namespace TodoReminderApp.HeadlessHost;

/// <summary>The headless platform: one per process.</summary>
public static class HeadlessPlatform
{
    private static readonly object Gate = new();
    private static readonly List<Uri> Opened = new();
    private static HeadlessDispatcher? _dispatcher;

    /// <summary>The UI thread's dispatcher (null before <see cref="Init"/>).</summary>
    public static IDispatcher? Dispatcher => _dispatcher;

    /// <summary>The folder holding preferences, secure storage, app data and cache (null before <see cref="Init"/>).</summary>
    public static string? DataDirectory { get; private set; }

    /// <summary>Every URI the app opened through Launcher or Browser, oldest first (a copy).</summary>
    public static IReadOnlyList<Uri> OpenedUris
    {
        get { lock (Opened) return Opened.ToArray(); }
    }

    internal static void RecordOpened(Uri uri)
    {
        lock (Opened) Opened.Add(uri);
    }

    /// <summary>
    /// Installs the Essentials stand-ins and the UI thread; only the first call does anything.
    /// The data folder defaults to a fresh temporary folder of this process.
    /// </summary>
    public static void Init(string? dataDirectory = null)
    {
        lock (Gate)
        {
            if (_dispatcher != null)
                return;
            DataDirectory = Directory.CreateDirectory(dataDirectory ?? Directory.CreateTempSubdirectory("TodoReminderApp.HeadlessHost.").FullName).FullName;
            var dispatcher = new HeadlessDispatcher();
            DispatcherProvider.SetCurrent(dispatcher);
            Hook(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => !dispatcher.IsDispatchRequired), (Action<Action>)(a => dispatcher.Dispatch(a)));
            Hook(typeof(Preferences), "SetDefault", new HeadlessPreferences(Path.Combine(DataDirectory, "preferences.json")));
            Hook(typeof(SecureStorage), "SetDefault", new HeadlessSecureStorage(Path.Combine(DataDirectory, "securestorage.json")));
            Hook(typeof(FileSystem), "SetCurrent", new HeadlessFileSystem(DataDirectory));
            Hook(typeof(DeviceInfo), "SetCurrent", new HeadlessDeviceInfo());
            Hook(typeof(AppInfo), "SetCurrent", new HeadlessAppInfo());
            Hook(typeof(Clipboard), "SetDefault", new HeadlessClipboard());
            Hook(typeof(FilePicker), "SetDefault", new HeadlessFilePicker());
            var launcher = new HeadlessLauncher();
            Hook(typeof(Launcher), "SetDefault", launcher);
            Hook(typeof(Browser), "SetDefault", launcher);
            _dispatcher = dispatcher;
        }
    }

    // The platforms install their implementations through these internal static methods.
    private static void Hook(Type type, string method, params object[] args)
        => type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, args);

    /// <summary>
    /// Starts the app as a platform head does, on the UI thread: the application gets a handler,
    /// creates its window, every element (now and later) gets a handler, and the window is created
    /// and activated. Returns the window.
    /// </summary>
    public static Window Attach(MauiApp app)
    {
        Init();
        return _dispatcher!.IsDispatchRequired
            ? _dispatcher.DispatchAsync(() => AttachOnUiThread(app)).GetAwaiter().GetResult()
            : AttachOnUiThread(app);
    }

    private static Window AttachOnUiThread(MauiApp app)
    {
        var context = new MauiContext(app.Services);
        var application = app.Services.GetRequiredService<IApplication>();
        application.Handler ??= application.ToHandler(context);
        var window = (Window)application.CreateWindow(new ActivationState(context));
        // Pages set later (MainPage, Window.Page, pushed or Shell pages) arrive through DescendantAdded.
        window.DescendantAdded += (_, e) => GiveHandler(e.Element, context);
        GiveHandlers(window, context);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        return window;
    }

    private static void GiveHandlers(Element element, IMauiContext context)
    {
        GiveHandler(element, context);
        foreach (var child in ((IElementController)element).LogicalChildren.ToArray())
            GiveHandlers(child, context);
    }

    private static void GiveHandler(Element element, IMauiContext context)
    {
        if (element.Handler != null)
            return;
        element.Handler = ((IElement)element).ToHandler(context);
        if (element is Shell shell)
        {
            // A platform's Shell renderer builds the shown section's page from its template; here
            // that is done when the Shell first gets its handler and whenever its current place changes.
            ShowCurrentContent(shell);
            shell.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Shell.CurrentState))
                    ShowCurrentContent(shell);
            };
        }
    }

    private static void ShowCurrentContent(Shell shell)
        => (shell.CurrentItem?.CurrentItem?.CurrentItem as IShellContentController)?.GetOrCreateContent();
}
