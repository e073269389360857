// Stand-in for the platform part that the Android and Windows heads play: the Essentials services
// (preferences, secure storage, files, device, app, clipboard, launcher, browser, file picker) on a
// data folder.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace TodoReminderApp.HeadlessHost;

/// <summary>A JSON file holding a dictionary, read and written whole under a lock.</summary>
internal sealed class JsonFile<T>(string path) where T : new()
{
    public T Read()
    {
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T() : new T();
    }

    public void Write(T value) => File.WriteAllText(path, JsonSerializer.Serialize(value));
}

/// <summary>Preferences kept as invariant text in preferences.json, grouped by shared name ("" for none).</summary>
internal sealed class HeadlessPreferences(string path) : IPreferences
{
    private readonly JsonFile<Dictionary<string, Dictionary<string, string>>> _file = new(path);

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_file)
            return _file.Read().TryGetValue(sharedName ?? "", out var group) && group.ContainsKey(key);
    }

    public void Remove(string key, string? sharedName = null) => Update(sharedName, group => group.Remove(key));

    public void Clear(string? sharedName = null) => Update(sharedName, group => group.Clear());

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        if (value is null)
        {
            Remove(key, sharedName);
            return;
        }
        var text = value switch
        {
            DateTime d => d.ToBinary().ToString(CultureInfo.InvariantCulture),
            DateTimeOffset o => o.ToString("O", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };
        Update(sharedName, group => group[key] = text);
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        string? text;
        lock (_file)
        {
            if (!_file.Read().TryGetValue(sharedName ?? "", out var group) || !group.TryGetValue(key, out text))
                return defaultValue;
        }
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        try
        {
            object value = type == typeof(string) ? text
                : type == typeof(DateTime) ? DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture))
                : type == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            return (T)value;
        }
        catch (FormatException)
        {
            // Like the platforms: a value stored as another type reads as the default.
            return defaultValue;
        }
    }

    private void Update(string? sharedName, Action<Dictionary<string, string>> change)
    {
        lock (_file)
        {
            var all = _file.Read();
            if (!all.TryGetValue(sharedName ?? "", out var group))
                all[sharedName ?? ""] = group = new Dictionary<string, string>();
            change(group);
            _file.Write(all);
        }
    }
}

/// <summary>Secure storage kept in securestorage.json (nothing is encrypted here).</summary>
internal sealed class HeadlessSecureStorage(string path) : ISecureStorage
{
    private readonly JsonFile<Dictionary<string, string>> _file = new(path);

    public Task<string?> GetAsync(string key)
    {
        lock (_file)
            return Task.FromResult(_file.Read().TryGetValue(key, out var value) ? value : null);
    }

    public Task SetAsync(string key, string value)
    {
        lock (_file)
        {
            var all = _file.Read();
            all[key] = value;
            _file.Write(all);
        }
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        lock (_file)
        {
            var all = _file.Read();
            var removed = all.Remove(key);
            _file.Write(all);
            return removed;
        }
    }

    public void RemoveAll()
    {
        lock (_file)
            _file.Write(new Dictionary<string, string>());
    }
}

/// <summary>App data and cache folders under the data folder; package files from Resources/Raw beside the app.</summary>
internal sealed class HeadlessFileSystem(string dataDirectory) : IFileSystem
{
    private static string PackageFile(string filename)
        => Path.Combine(AppContext.BaseDirectory, "Resources", "Raw", filename.Replace('\\', '/'));

    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataDirectory, "Cache")).FullName;

    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataDirectory, "AppData")).FullName;

    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(PackageFile(filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackageFile(filename)));
}

/// <summary>A desktop on the Windows head's platform, so the app takes its desktop paths.</summary>
internal sealed class HeadlessDeviceInfo : IDeviceInfo
{
    public string Model => "Headless";
    public string Manufacturer => "TodoReminderApp.HeadlessHost";
    public string Name => Environment.MachineName;
    public string VersionString => Version.ToString();
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => DevicePlatform.WinUI;
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Virtual;
}

/// <summary>Name and version of the entry assembly.</summary>
internal sealed class HeadlessAppInfo : IAppInfo
{
    private static readonly AssemblyName Entry = (Assembly.GetEntryAssembly() ?? typeof(HeadlessAppInfo).Assembly).GetName();

    public string PackageName => Entry.Name ?? "";
    public string Name => Entry.Name ?? "";
    public string VersionString => Version.ToString();
    public Version Version => Entry.Version ?? new Version(1, 0);
    public string BuildString => Version.Build.ToString(CultureInfo.InvariantCulture);
    public void ShowSettingsUI() => Console.WriteLine("[HeadlessHost] app settings opened");
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

/// <summary>A clipboard that keeps the last text set.</summary>
internal sealed class HeadlessClipboard : IClipboard
{
    private volatile string? _text;

    public bool HasText => !string.IsNullOrEmpty(_text);

    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public Task SetTextAsync(string? text)
    {
        _text = text;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(_text);
}

/// <summary>Launcher and browser: every URI opened is written out and added to HeadlessPlatform.OpenedUris.</summary>
internal sealed class HeadlessLauncher : ILauncher, IBrowser
{
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri) => Open(uri);

    public Task<bool> OpenAsync(OpenFileRequest request) => Open(new Uri(Path.GetFullPath(request.File!.FullPath)));

    public Task<bool> TryOpenAsync(Uri uri) => Open(uri);

    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Open(uri);

    private static Task<bool> Open(Uri uri)
    {
        HeadlessPlatform.RecordOpened(uri);
        Console.WriteLine($"[HeadlessHost] opened {uri}");
        return Task.FromResult(true);
    }
}

/// <summary>The file picker: each pick returns the next file a test queued; an empty queue means the user cancelled.</summary>
public sealed class HeadlessFilePicker : IFilePicker
{
    private static readonly System.Collections.Concurrent.ConcurrentQueue<string> Files = new();

    /// <summary>Queues the full path of the file the next pick returns.</summary>
    public static void Enqueue(string fullPath) => Files.Enqueue(fullPath);

    public Task<FileResult?> PickAsync(PickOptions? options = null)
        => Task.FromResult(Files.TryDequeue(out var path) ? new FileResult(path) : null);

    public async Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null)
        => await PickAsync(options) is { } file ? [file] : [];
}
