/*
 * Backs the app's shared frame and menu: it tracks the signed-in user, the real-time hub's
 * connection status and whether the menu is open, and it exposes localized labels and commands for
 * toggling the menu, navigating and logging out. Hub status events and language changes both
 * arrive through events and are posted to the main thread. There they update state or re-raise
 * change notifications for the derived display texts. Logout asks for confirmation first, then
 * stops the services, clears the token and the user, and hands off to the app's login screen.
 */
using System.Windows.Input;
using TodoReminderApp.Services;

namespace TodoReminderApp.ViewModels
{
    public sealed class AppChromeViewModel : BaseViewModel
    {
        private readonly IAuthService _authService;
        private readonly SignalRService _signalRService;
        private readonly IReminderService _reminderService;
        private readonly ITokenProvider _tokenProvider;
        private readonly AppNavigationService _navigationService;
        /// <summary>
        /// Shared localizer instance; its LanguageChanged event is what drives
        /// RefreshLocalizedState.
        /// </summary>
        private readonly LocalizationService _localizer = LocalizationService.Instance;

        private Models.User? _currentUser;
        /// <summary>
        /// Starts as "connecting" so the status line shows the connecting text until the first
        /// status event arrives; a frame built after the hub connected starts as "connected".
        /// </summary>
        private string _connectionStatusCode = "connecting";
        private bool _isMenuOpen;
        /// <summary>
        /// Guards against overlapping navigations; it is set only while NavigateToAsync is awaited
        /// and is reset in a finally block even if navigation throws.
        /// </summary>
        private bool _isNavigating;

        public AppChromeViewModel(
            IAuthService authService,
            SignalRService signalRService,
            IReminderService reminderService,
            ITokenProvider tokenProvider,
            AppNavigationService navigationService)
        {
            _authService = authService;
            _signalRService = signalRService;
            _reminderService = reminderService;
            _tokenProvider = tokenProvider;
            _navigationService = navigationService;

            ToggleMenuCommand = new Command(() => IsMenuOpen = !IsMenuOpen);
            CloseMenuCommand = new Command(() => IsMenuOpen = false);
            // The command parameter is the navigation target string handed to NavigateAsync.
            NavigateCommand = new Command<string>(async target => await NavigateAsync(target));
            LogoutCommand = new Command(async () => await LogoutAsync());

            // Subscribing before reading the current state means a status change raised after the
            // check still reaches the handler. The check covers a hub that is already connected,
            // for which no further event may come.
            _signalRService.ConnectionStatusChanged += OnConnectionStatusChanged;
            if (_signalRService.GetConnectionState() == Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Connected)
            {
                _connectionStatusCode = "connected";
            }
            _localizer.LanguageChanged += OnLanguageChanged;

            RefreshLocalizedState();
            // Not awaited; RefreshUserAsync catches its own failures and falls back to a null
            // user.
            _ = RefreshUserAsync();
        }

        public Models.User? CurrentUser
        {
            get => _currentUser;
            private set
            {
                // The derived display text is re-announced only when the user reference actually
                // changes.
                if (SetProperty(ref _currentUser, value))
                {
                    OnPropertyChanged(nameof(CurrentUserDisplayText));
                }
            }
        }

        public string ConnectionStatusCode
        {
            get => _connectionStatusCode;
            private set
            {
                if (SetProperty(ref _connectionStatusCode, value))
                {
                    OnPropertyChanged(nameof(ConnectionStatusDisplayText));
                }
            }
        }

        public bool IsMenuOpen
        {
            get => _isMenuOpen;
            set => SetProperty(ref _isMenuOpen, value);
        }

        public string AppTitle => _localizer.Get("Shell_Title");
        /// <summary>
        /// Some labels choose between inline English and Chinese strings through IsEnglish instead
        /// of resource keys. They are still re-announced by RefreshLocalizedState.
        /// </summary>
        public string MenuText => _localizer.IsEnglish ? "Menu" : "菜单";
        public string MenuCloseText => _localizer.IsEnglish ? "Close" : "关闭";
        public string MenuSectionText => _localizer.IsEnglish ? "Navigate" : "导航";

        /// <summary>
        /// Yields an empty string when there is no user or the name is blank, so the view shows
        /// nothing instead of a format with an empty name.
        /// </summary>
        public string CurrentUserDisplayText =>
            !string.IsNullOrWhiteSpace(CurrentUser?.UserName)
                ? _localizer.Format("Shell_UserFormat", CurrentUser!.UserName)
                : string.Empty;

        public string ConnectionStatusDisplayText =>
            _localizer.Format("Shell_StatusFormat", LocalizeConnectionStatus(ConnectionStatusCode));

        public string TodoListText => _localizer.Get("Nav_TodoList");
        public string StickyNotesText => _localizer.IsEnglish ? "Notes" : "便签笔记";
        public string PomodoroText => _localizer.Get("Nav_Pomodoro");
        public string GroupsText => _localizer.Get("Nav_Groups");
        public string CommunityText => _localizer.IsEnglish ? "Community" : "社区交流";
        public string ProfileText => _localizer.Get("Nav_Profile");
        public string PlansText => _localizer.Get("Nav_Plans");
        public string WeatherText => _localizer.Get("Nav_Weather");
        public string LogoutText => _localizer.Get("Common_Logout");

        public ICommand ToggleMenuCommand { get; }
        public ICommand CloseMenuCommand { get; }
        public ICommand NavigateCommand { get; }
        public ICommand LogoutCommand { get; }

        /// <summary>
        /// Public so a view can refresh the user again later. The result is assigned on the main
        /// thread because the setter raises notifications for bound text.
        /// </summary>
        public async Task RefreshUserAsync()
        {
            try
            {
                var user = await _authService.GetCurrentUserAsync();
                await MainThread.InvokeOnMainThreadAsync(() => CurrentUser = user);
            }
            catch
            {
                await MainThread.InvokeOnMainThreadAsync(() => CurrentUser = null);
            }
        }

        private async Task NavigateAsync(string? target)
        {
            // Blank targets, and taps made while a navigation is still pending, are dropped rather
            // than queued.
            if (string.IsNullOrWhiteSpace(target) || _isNavigating)
            {
                return;
            }

            // The menu closes before the await, so it hides immediately even if navigation is
            // slow.
            IsMenuOpen = false;
            _isNavigating = true;

            try
            {
                await _navigationService.NavigateToAsync(target);
            }
            finally
            {
                _isNavigating = false;
            }
        }

        private async Task LogoutAsync()
        {
            // With an accept and a cancel button, DisplayAlert returns true only for the accept
            // choice.
            var confirmed = await Application.Current?.MainPage?.DisplayAlert(
                _localizer.Get("Main_LogoutConfirmTitle"),
                _localizer.Get("Main_LogoutConfirmMessage"),
                _localizer.Get("Common_Ok"),
                _localizer.Get("Common_Cancel"))!;

            if (!confirmed)
            {
                return;
            }

            // Logout runs in order: the server-side logout, then stopping the hub and the reminder
            // service, then clearing the stored token, and finally clearing the user.
            IsMenuOpen = false;
            await _authService.LogoutAsync();
            await _signalRService.StopAsync();
            await _reminderService.StopAsync();
            await _tokenProvider.SetTokenAsync(null);
            await MainThread.InvokeOnMainThreadAsync(() => CurrentUser = null);

            // The switch to the login screen happens only when the current application is this
            // app's App type.
            if (Application.Current is App app)
            {
                app.NavigateToLogin();
            }
        }

        private void OnConnectionStatusChanged(object? sender, string status)
        {
            // Posted to the main thread because the setter raises change notifications for bound
            // status text.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                ConnectionStatusCode = status;
            });
        }

        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            MainThread.BeginInvokeOnMainThread(RefreshLocalizedState);
        }

        /// <summary>
        /// Raises a change notification for every localized text, including the two formatted ones,
        /// so that bindings re-read them in the new language. Any new label property needs a line
        /// here.
        /// </summary>
        private void RefreshLocalizedState()
        {
            OnPropertyChanged(nameof(AppTitle));
            OnPropertyChanged(nameof(MenuText));
            OnPropertyChanged(nameof(MenuCloseText));
            OnPropertyChanged(nameof(MenuSectionText));
            OnPropertyChanged(nameof(CurrentUserDisplayText));
            OnPropertyChanged(nameof(ConnectionStatusDisplayText));
            OnPropertyChanged(nameof(TodoListText));
            OnPropertyChanged(nameof(StickyNotesText));
            OnPropertyChanged(nameof(PomodoroText));
            OnPropertyChanged(nameof(GroupsText));
            OnPropertyChanged(nameof(CommunityText));
            OnPropertyChanged(nameof(ProfileText));
            OnPropertyChanged(nameof(PlansText));
            OnPropertyChanged(nameof(WeatherText));
            OnPropertyChanged(nameof(LogoutText));
        }

        /// <summary>
        /// The code is trimmed and lowercased, so " Connected " maps to Connection_Connected. Null
        /// or unknown codes, including the initial "connecting", fall back to the connecting text.
        /// </summary>
        private string LocalizeConnectionStatus(string? statusCode)
        {
            return statusCode?.Trim().ToLowerInvariant() switch
            {
                "connected" => _localizer.Get("Connection_Connected"),
                "failed" => _localizer.Get("Connection_ConnectFailed"),
                "reconnecting" => _localizer.Get("Connection_Reconnecting"),
                "disconnected" => _localizer.Get("Connection_Disconnected"),
                _ => _localizer.Get("Connection_Connecting")
            };
        }
    }
}
