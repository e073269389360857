/*
 * Lists every channel from NotificationChannelCatalog with a status taken from the user's saved
 * settings, and opens the detail page for a chosen channel. LoadAsync fetches the settings, using
 * a new UserSettings when none come back, and stores their channel list in UserSettingsCache. It
 * builds one NotificationChannelListItem per definition, then on the main thread refills Channels,
 * sets each StatusText and refreshes the localized labels. Choosing an item navigates with its
 * type escaped into the query string, which the detail view model unescapes. A language change
 * reruns LoadAsync so that status texts and labels are rebuilt.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using TodoReminderApp.Models;
using TodoReminderApp.Services;

namespace TodoReminderApp.ViewModels
{
    public sealed class NotificationChannelsViewModel : BaseViewModel
    {
        private readonly UserService _userService;
        private readonly LocalizationService _localizer = LocalizationService.Instance;

        public ObservableCollection<NotificationChannelListItem> Channels { get; } = new();

        public NotificationChannelsViewModel(UserService userService)
        {
            _userService = userService;
            OpenChannelCommand = new Command<NotificationChannelListItem>(async item => await OpenChannelAsync(item));
            // Reloading is how the status texts, which are fixed strings, pick up the new
            // language.
            _localizer.LanguageChanged += (_, _) => LoadAsync();
        }

        public Command<NotificationChannelListItem> OpenChannelCommand { get; }
        public string PageTitle => _localizer.IsEnglish ? "Notification Channels" : "通知渠道";
        public string PageDescription => _localizer.IsEnglish
            ? "Choose a channel, configure its parameters, and save it back to your profile."
            : "选择一个渠道，填写对应参数后保存到个人配置。";
        public string EmptyHint => _localizer.IsEnglish ? "No channels were found." : "暂无可用通知渠道。";

        public async Task LoadAsync()
        {
            await ExecuteAsync(async () =>
            {
                var settings = await _userService.GetUserSettingsAsync();
                // A null fetch is treated as empty settings. Every channel then shows as disabled
                // and unconfigured, and the cache is set from the new UserSettings.
                var resolvedSettings = settings ?? new UserSettings();
                UserSettingsCache.SetNotificationChannels(resolvedSettings.NotificationChannels);

                var items = NotificationChannelCatalog.GetDefinitions().Select(definition =>
                {
                    // Saved channels with no catalog definition are not listed. Definitions with
                    // no saved channel appear disabled and unconfigured.
                    var channel = resolvedSettings.NotificationChannels.FirstOrDefault(item => item.Type == definition.Type);
                    // A channel counts as configured if any stored value is non-blank. For
                    // example, {"simSlot": "0"} counts, because "0" is not whitespace.
                    var hasConfiguredValues = channel?.Settings.Any(entry => !string.IsNullOrWhiteSpace(entry.Value)) == true;

                    return new NotificationChannelListItem
                    {
                        Type = definition.Type,
                        DisplayName = definition.DisplayName,
                        Description = definition.Description,
                        IconSource = definition.IconSource,
                        ClientSideOnly = definition.ClientSideOnly,
                        IsEnabled = channel?.Enabled == true,
                        IsConfigured = hasConfiguredValues
                    };
                }).ToList();

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    Channels.Clear();
                    foreach (var item in items)
                    {
                        // StatusText is set here rather than in the builder above because it
                        // depends on the current language.
                        item.StatusText = BuildStatusText(item);
                        Channels.Add(item);
                    }

                    OnPropertyChanged(nameof(PageTitle));
                    OnPropertyChanged(nameof(PageDescription));
                    OnPropertyChanged(nameof(EmptyHint));
                });
            }, true);
        }

        /// <summary>
        /// Enabled takes priority: an enabled channel with no values still shows "Enabled", and
        /// "Configured" only appears for disabled channels.
        /// </summary>
        private string BuildStatusText(NotificationChannelListItem item)
        {
            if (item.IsEnabled)
                return _localizer.IsEnglish ? "Enabled" : "已启用";

            if (item.IsConfigured)
                return _localizer.IsEnglish ? "Configured" : "已配置";

            return _localizer.IsEnglish ? "Not configured" : "未配置";
        }

        private static Task OpenChannelAsync(NotificationChannelListItem? item)
        {
            // A null parameter from the command does nothing.
            if (item == null)
                return Task.CompletedTask;

            // Escaping keeps a type containing reserved characters from breaking the query string.
            return Shell.Current.GoToAsync($"NotificationChannelDetailPage?ChannelType={Uri.EscapeDataString(item.Type)}");
        }
    }

    /// <summary>
    /// The init-only values come from the channel definition. Status and flags go through
    /// SetProperty so that bound views update when they change.
    /// </summary>
    public sealed class NotificationChannelListItem : BaseViewModel
    {
        private string _statusText = string.Empty;
        private bool _isEnabled;
        private bool _isConfigured;

        public string Type { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public string IconSource { get; init; } = string.Empty;
        public bool ClientSideOnly { get; init; }

        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetProperty(ref _isEnabled, value);
        }

        public bool IsConfigured
        {
            get => _isConfigured;
            set => SetProperty(ref _isConfigured, value);
        }
    }
}
