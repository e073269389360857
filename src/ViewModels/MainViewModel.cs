/*
 * Backs the main shell: it shows the signed-in user and a localized connection status, and it
 * performs logout. The constructor subscribes to status events from SignalRService and to
 * LanguageChanged, then starts loading the current user without awaiting it. The display texts are
 * computed on each read from CurrentUser and ConnectionStatusCode, and are re-raised when those
 * values or the language change. Logout asks for confirmation, stops the services and clears the
 * token before returning to the login page.
 */
using TodoReminderApp.Models;
using TodoReminderApp.Services;
using System.Windows.Input;

namespace TodoReminderApp.ViewModels;

/// <summary>
/// 主界面 ViewModel
/// </summary>
public class MainViewModel : BaseViewModel
{
    private readonly IAuthService _authService;
    private readonly SignalRService _signalRService;
    private readonly IReminderService _reminderService;
    private readonly ITokenProvider _tokenProvider;
    private User? _currentUser;
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    /// <summary>
    /// Raw status string from SignalRService; it starts as "connecting", so the status reads as
    /// connecting until the first event arrives.
    /// </summary>
    private string _connectionStatusCode = "connecting";

    public MainViewModel(
        IAuthService authService,
        SignalRService signalRService,
        IReminderService reminderService,
        ITokenProvider tokenProvider)
    {
        _authService = authService;
        _signalRService = signalRService;
        _reminderService = reminderService;
        _tokenProvider = tokenProvider;
        Title = _localizer.Get("Shell_Title");

        LogoutCommand = new Command(async () => await LogoutAsync());

        // 订阅连接状态变化
        _signalRService.ConnectionStatusChanged += OnConnectionStatusChanged;
        _localizer.LanguageChanged += OnLanguageChanged;

        // 加载用户信息
        LoadUserAsync();
    }

    public User? CurrentUser
    {
        get => _currentUser;
        set
        {
            if (SetProperty(ref _currentUser, value))
            {
                OnPropertyChanged(nameof(CurrentUserDisplayText));
            }
        }
    }

    public string ConnectionStatusCode
    {
        get => _connectionStatusCode;
        set
        {
            if (SetProperty(ref _connectionStatusCode, value))
            {
                OnPropertyChanged(nameof(ConnectionStatusDisplayText));
            }
        }
    }

    /// <summary>
    /// Empty when there is no user or the name is blank, so the view shows nothing instead of a
    /// format with an empty name.
    /// </summary>
    public string CurrentUserDisplayText => !string.IsNullOrWhiteSpace(CurrentUser?.UserName)
        ? _localizer.Format("Shell_UserFormat", CurrentUser.UserName)
        : string.Empty;

    public string ConnectionStatusDisplayText => _localizer.Format("Shell_StatusFormat", LocalizeConnectionStatus(ConnectionStatusCode));

    public ICommand LogoutCommand { get; }

    /// <summary>
    /// Started from the constructor without awaiting; CurrentUser stays null until the call
    /// returns, and its setter then re-raises CurrentUserDisplayText.
    /// </summary>
    private async void LoadUserAsync()
    {
        CurrentUser = await _authService.GetCurrentUserAsync();
    }

    private async Task LogoutAsync()
    {
        // 确认对话框
        var confirm = await Application.Current?.MainPage?.DisplayAlert(
            _localizer.Get("Main_LogoutConfirmTitle"),
            _localizer.Get("Main_LogoutConfirmMessage"),
            _localizer.Get("Common_Ok"),
            _localizer.Get("Common_Cancel"));

        // Cancel returns false and leaves the session untouched.
        if (!confirm)
            return;

        // Runs in order: server logout, stop both services, clear the stored token with nulls,
        // then navigate to login.
        await _authService.LogoutAsync();
        await _signalRService.StopAsync();
        await _reminderService.StopAsync();
        await _tokenProvider.SetTokenAsync(null, null);
        if (Application.Current is App app)
        {
            app.NavigateToLogin();
        }
    }

    private void OnConnectionStatusChanged(object? sender, string status)
    {
        ConnectionStatusCode = status;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        Title = _localizer.Get("Shell_Title");
        OnPropertyChanged(nameof(CurrentUserDisplayText));
        OnPropertyChanged(nameof(ConnectionStatusDisplayText));
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " Connected " shows the connected text;
    /// null or any unknown code shows the connecting text.
    /// </summary>
    private string LocalizeConnectionStatus(string? statusCode) => statusCode?.Trim().ToLowerInvariant() switch
    {
        "connected" => _localizer.Get("Connection_Connected"),
        "failed" => _localizer.Get("Connection_ConnectFailed"),
        "reconnecting" => _localizer.Get("Connection_Reconnecting"),
        "disconnected" => _localizer.Get("Connection_Disconnected"),
        _ => _localizer.Get("Connection_Connecting")
    };

    /// <summary>
    /// Shows an action sheet titled with the reminder's title on the main thread; the chosen option
    /// is identified by comparing the returned button text with the same localized strings used to
    /// build the sheet.
    /// </summary>
    private async void OnReminderReceived(object? sender, ReminderMessage reminder)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // 显示通知
            var result = await Application.Current?.MainPage?.DisplayActionSheet(
                $"⏰ {reminder.Title}",
                _localizer.Get("Common_Cancel"),
                null,
                _localizer.Get("Todo_ReminderComplete"),
                _localizer.Get("Todo_ReminderSnooze"),
                _localizer.Get("Todo_ReminderIgnore"));

            if (result == _localizer.Get("Todo_ReminderComplete"))
            {
            }
            else if (result == _localizer.Get("Todo_ReminderSnooze"))
            {
            }
            else if (result == _localizer.Get("Todo_ReminderIgnore"))
            {
            }
        });
    }
}
