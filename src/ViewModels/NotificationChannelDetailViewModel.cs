/*
 * Shows and edits one notification channel's settings, chosen by the channel type passed in as a
 * Shell query value. Setting ChannelType unescapes the value and starts LoadAsync. LoadAsync reads
 * the channel definition and the user's settings, builds one NotificationFieldEntry per visible
 * field from the stored values or a default config, then on the main thread refills Fields and
 * raises change notices for the derived labels. SaveAsync checks required fields when the channel
 * is enabled and merges the entries into a copy of the stored settings. It then puts the channel
 * into the shared _settings object, uploads it, updates UserSettingsCache and navigates back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using TodoReminderApp.Models;
using TodoReminderApp.Services;

namespace TodoReminderApp.ViewModels
{
    /// <summary>
    /// Copies the "ChannelType" value of the navigation query, for example from
    /// NotificationChannelDetailPage?ChannelType=sms, into ChannelType.
    /// </summary>
    [QueryProperty(nameof(ChannelType), "ChannelType")]
    public sealed class NotificationChannelDetailViewModel : BaseViewModel
    {
        private readonly UserService _userService;
        private readonly LocalizationService _localizer = LocalizationService.Instance;
        private string _channelType = string.Empty;
        /// <summary>
        /// LoadAsync fills _definition and _settings. SaveAsync edits _settings in place and
        /// uploads that same object.
        /// </summary>
        private NotificationChannelDefinition? _definition;
        private UserSettings? _settings;
        private bool _isEnabled;

        public ObservableCollection<NotificationFieldEntry> Fields { get; } = new();

        public NotificationChannelDetailViewModel(UserService userService)
        {
            _userService = userService;
            SaveCommand = new Command(async () => await SaveAsync());
            // A language switch reloads everything: Fields is rebuilt from the fetched settings,
            // so values typed but not yet saved are replaced.
            _localizer.LanguageChanged += (_, _) => LoadAsync();
        }

        public string ChannelType
        {
            get => _channelType;
            set
            {
                // Unescaping undoes the Uri.EscapeDataString applied when the list page builds the
                // route. A load starts only when the value actually changes, and null becomes
                // empty, which LoadAsync ignores.
                if (SetProperty(ref _channelType, Uri.UnescapeDataString(value ?? string.Empty)))
                    _ = LoadAsync();
            }
        }

        public Command SaveCommand { get; }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetProperty(ref _isEnabled, value);
        }

        /// <summary>
        /// Until a definition has loaded, a fixed localized title is shown.
        /// </summary>
        public string PageTitle => _definition?.DisplayName ?? (_localizer.IsEnglish ? "Channel Settings" : "渠道设置");

        public string DescriptionText => _definition?.Description ?? string.Empty;
        public string IconSource => _definition?.IconSource ?? string.Empty;

        /// <summary>
        /// A blank path gives no image, so no file load is attempted for an empty name.
        /// </summary>
        public ImageSource? IconImageSource => string.IsNullOrWhiteSpace(IconSource)
            ? null
            : ImageSource.FromFile(IconSource);
        public bool IsClientSideOnly => _definition?.ClientSideOnly == true;
        public string ClientSideNote => _localizer.IsEnglish
            ? "This channel is handled on the current device only."
            : "该渠道仅在当前设备本地执行。";
        public string EnableLabel => _localizer.IsEnglish ? "Enable this channel" : "启用当前渠道";
        public string SaveLabel => _localizer.IsEnglish ? "Save Channel" : "保存渠道";
        public string RequiredHint => _localizer.IsEnglish ? "Required" : "必填";

        private async Task LoadAsync()
        {
            // A blank type returns before any state changes, so _definition and _settings keep
            // their earlier values, which are null on the first run.
            if (string.IsNullOrWhiteSpace(ChannelType))
                return;

            await ExecuteAsync(async () =>
            {
                _definition = NotificationChannelCatalog.GetDefinition(ChannelType);
                // Settings that failed to load stay null, so a save loads them again instead of
                // uploading empty ones over the account's.
                _settings = await _userService.GetUserSettingsAsync();
                var visibleFields = GetVisibleFields(_definition);

                // When the settings are null or hold no channel of this type, the catalog's
                // default config supplies Enabled and the starting values.
                var existing = _settings?.NotificationChannels.FirstOrDefault(channel => channel.Type == ChannelType)
                               ?? NotificationChannelCatalog.CreateDefaultConfig(ChannelType);

                var entries = visibleFields.Select(field =>
                {
                    // A missing key leaves currentValue null, and NormalizeFieldValue turns that
                    // into an empty string, or "0" for the sms simSlot field.
                    existing.Settings.TryGetValue(field.Key, out var currentValue);

                    var entry = new NotificationFieldEntry
                    {
                        Key = field.Key,
                        Label = field.Label,
                        Placeholder = field.Placeholder,
                        Hint = field.Hint,
                        Required = field.Required,
                        InputType = field.InputType,
                        Options = field.Options,
                        Value = NormalizeFieldValue(ChannelType, field.Key, currentValue)
                    };
                    // For choice fields this can change Value: a stored code that matches no
                    // option is replaced by the first option's code.
                    entry.RefreshSelectedOption();
                    return entry;
                }).ToList();

                // Entries are built first and then swapped in on the main thread, because Fields
                // and IsEnabled are bound to the page.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    IsEnabled = existing.Enabled;
                    Fields.Clear();
                    foreach (var entry in entries)
                        Fields.Add(entry);

                    // These properties are computed with no backing field, so their notices must
                    // be raised by hand after _definition or the language changes.
                    OnPropertyChanged(nameof(PageTitle));
                    OnPropertyChanged(nameof(DescriptionText));
                    OnPropertyChanged(nameof(IconSource));
                    OnPropertyChanged(nameof(IconImageSource));
                    OnPropertyChanged(nameof(IsClientSideOnly));
                    OnPropertyChanged(nameof(ClientSideNote));
                    OnPropertyChanged(nameof(EnableLabel));
                    OnPropertyChanged(nameof(SaveLabel));
                    OnPropertyChanged(nameof(RequiredHint));
                });
            }, true);
        }

        private async Task SaveAsync()
        {
            // Saving can start before the query-triggered load finishes, so the load runs once
            // inline. If it still gives nothing, for example when the channel type is blank or the
            // settings can't be loaded, the save is dropped without a message.
            if (_settings == null || _definition == null)
                await LoadAsync();

            if (_settings == null || _definition == null)
                return;

            // Visibility is recomputed here, so a change to the app forwarding setting after
            // loading affects what is saved.
            var visibleFields = GetVisibleFields(_definition);

            if (IsEnabled)
            {
                // Only enabled channels are checked, so a disabled channel can be saved with blank
                // required fields. Only the first blank field is reported.
                var missingField = Fields.FirstOrDefault(field => field.Required && string.IsNullOrWhiteSpace(field.Value));
                if (missingField != null)
                {
                    await ShowAlertAsync(
                        _localizer.IsEnglish ? "Missing Field" : "缺少字段",
                        _localizer.IsEnglish ? $"{missingField.Label} is required." : $"请填写 {missingField.Label}。");
                    return;
                }
            }

            var channel = _settings.NotificationChannels.FirstOrDefault(item => item.Type == ChannelType)
                         ?? NotificationChannelCatalog.CreateDefaultConfig(ChannelType);

            // Keys are matched ignoring case. Two entries whose keys differ only by case would
            // make ToDictionary throw.
            var fieldMap = Fields.ToDictionary(field => field.Key, StringComparer.OrdinalIgnoreCase);
            // Starting from the stored values keeps settings of hidden fields. For example, a
            // field that needs app forwarding keeps its saved value while forwarding is off,
            // instead of being erased.
            var updatedSettings = new Dictionary<string, string>(channel.Settings, StringComparer.OrdinalIgnoreCase);
            foreach (var field in visibleFields)
            {
                if (fieldMap.TryGetValue(field.Key, out var entry))
                    updatedSettings[field.Key] = NormalizeFieldValue(ChannelType, field.Key, entry.Value);
            }

            var updatedChannel = new NotificationChannelConfig
            {
                Type = ChannelType,
                Enabled = IsEnabled,
                Settings = updatedSettings
            };

            // An existing entry is replaced at the same position, and a new one is appended. The
            // change is made to _settings before the upload, so it stays in memory even if the
            // upload fails.
            var index = _settings.NotificationChannels.FindIndex(item => item.Type == ChannelType);
            if (index >= 0)
                _settings.NotificationChannels[index] = updatedChannel;
            else
                _settings.NotificationChannels.Add(updatedChannel);

            var success = await _userService.UpdateUserSettingsAsync(_settings);
            if (!success)
            {
                await ShowAlertAsync(_localizer.IsEnglish ? "Save Failed" : "保存失败",
                    _localizer.IsEnglish ? "The channel configuration could not be saved." : "渠道配置保存失败。");
                return;
            }

            // The cache is updated only after a successful upload, and then ".." returns to the
            // previous page.
            UserSettingsCache.SetNotificationChannels(_settings.NotificationChannels);
            await Shell.Current.GoToAsync("..");
        }

        private Task ShowAlertAsync(string title, string message)
        {
            // Prefers the Shell's current page and falls back to MainPage. With neither, the task
            // completes without showing anything.
            var page = Shell.Current?.CurrentPage ?? Application.Current?.MainPage;
            return page?.DisplayAlert(title, message, _localizer.Get("Common_Ok")) ?? Task.CompletedTask;
        }

        private Task<bool> ShowConfirmAsync(string title, string message, string accept, string cancel)
        {
            var page = Shell.Current?.CurrentPage ?? Application.Current?.MainPage;
            // With no page to show on, the result is false, the same as a cancel.
            return page?.DisplayAlert(title, message, accept, cancel) ?? Task.FromResult(false);
        }

        private void OpenAppSettings()
        {
            try
            {
                // Opens the system settings page for this app. A failure is only written to the
                // console.
                AppInfo.ShowSettingsUI();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Open app settings failed: {ex.Message}");
            }
        }

        private static IReadOnlyList<NotificationFieldDefinition> GetVisibleFields(NotificationChannelDefinition definition)
        {
            // Read on every call, so the visible field set follows the current app forwarding
            // setting.
            var appForwardingEnabled = AppForwardingSettingsStore.Get().Enabled;
            return definition.Fields
                .Where(field => !field.RequiresAppForwardingEnabled || appForwardingEnabled)
                .ToList();
        }

        private static string NormalizeFieldValue(string channelType, string fieldKey, string? value)
        {
            // Only the sms simSlot field is normalized. Every other value passes through
            // unchanged, with null turned into an empty string.
            if (channelType == "sms" && fieldKey == "simSlot")
                return NormalizeSmsSimSlot(value);

            return value ?? string.Empty;
        }

        private static string NormalizeSmsSimSlot(string? value)
        {
            // Trims, then keeps "1" and "2" and maps everything else to "0". For example " 1"
            // gives "1", "3" gives "0", and null gives "0".
            return value?.Trim() switch
            {
                "1" => "1",
                "2" => "2",
                _ => "0"
            };
        }
    }
}
