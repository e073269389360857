using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;
using TodoReminderApp.Services;

namespace TodoReminderApp.ViewModels
{
    [QueryProperty(nameof(TodoIdString), "TodoId")]
    [QueryProperty(nameof(WeatherReminderFlag), "WeatherReminder")]
    [QueryProperty(nameof(WeatherLocation), "WeatherLocation")]
    [QueryProperty(nameof(InitialRemindTimeString), "InitialRemindTime")]
    public class AddEditTodoViewModel : BaseViewModel
    {
        /// <summary>
        /// Weekday bit flags, from Monday in bit 0 to Sunday in bit 6. Monday plus Friday gives the
        /// mask 1 | 16 = 17. This mask is the value stored as RepeatWeekDays and passed to
        /// AiTodoSuggestionHelper.
        /// </summary>
        private const int MondayMask = 1 << 0;
        private const int TuesdayMask = 1 << 1;
        private const int WednesdayMask = 1 << 2;
        private const int ThursdayMask = 1 << 3;
        private const int FridayMask = 1 << 4;
        private const int SaturdayMask = 1 << 5;
        private const int SundayMask = 1 << 6;

        private readonly IApiService _apiService;
        private readonly UserQuotaClientService _userQuotaClientService;
        /// <summary>
        /// Shared localizer. The constructor subscribes to its LanguageChanged event so that option
        /// lists and labels are rebuilt when the language switches.
        /// </summary>
        private readonly LocalizationService _localizer = LocalizationService.Instance;
        /// <summary>
        /// Groups as returned by the server, without the "None" placeholder. RebuildGroups copies
        /// them into the bound Groups collection, after the placeholder.
        /// </summary>
        private readonly List<Group> _loadedGroups = new List<Group>();
        /// <summary>
        /// Kept as Command rather than ICommand so that UpdateCommandStates can call
        /// ChangeCanExecute on it.
        /// </summary>
        private readonly Command _saveCommand;
        private readonly Command _cancelCommand;

        private int? _todoId;
        private string _todoTitle = string.Empty;
        private string _description = string.Empty;
        /// <summary>
        /// In add mode the reminder defaults to one minute after the view model is created, unless
        /// InitialRemindTimeString replaces it.
        /// </summary>
        private DateTime _remindTime = DateTime.Now.AddMinutes(1);
        private int _priority = Constants.Priorities.Medium;
        private SelectableOption? _selectedPriorityOption;
        private IReadOnlyList<SelectableOption> _priorityOptions = Array.Empty<SelectableOption>();
        private Group? _selectedGroup;
        private int? _pendingGroupId;
        private bool _isRepeated;
        private RepeatMode _repeatMode;
        private SelectableOption? _selectedRepeatModeOption;
        private IReadOnlyList<SelectableOption> _repeatModeOptions = Array.Empty<SelectableOption>();
        private int _repeatInterval = 10;
        /// <summary>
        /// Text mirror of _repeatInterval for the entry field. Both start at 10 and are kept in
        /// step by the RepeatInterval and RepeatIntervalText setters.
        /// </summary>
        private string _repeatIntervalText = "10";
        private bool _repeatOnMonday;
        private bool _repeatOnTuesday;
        private bool _repeatOnWednesday;
        private bool _repeatOnThursday;
        private bool _repeatOnFriday;
        private bool _repeatOnSaturday;
        private bool _repeatOnSunday;
        private int _repeatMonthDay = Math.Clamp(DateTime.Now.Day, 1, 31);
        private bool _isRandomReminder;
        private int _randomMinMinutes;
        private int _randomMaxMinutes = 60;
        private bool _isWeatherReminder;
        private string _weatherLocation = string.Empty;
        private bool _rainReminderEnabled;
        private int _rainCheckInterval = 120;
        private bool _isEditMode;
        private bool _isLoading;
        /// <summary>
        /// True while SaveAsync runs. It blocks a second save and, through CanExecuteSave and
        /// CanExecuteCancel, disables both commands.
        /// </summary>
        private bool _isSaveRequestRunning;
        /// <summary>
        /// Set while SyncSelectedPriorityOption writes the picker selection, so
        /// SelectedPriorityOption does not write Priority back.
        /// </summary>
        private bool _suppressSelectionUpdates;
        /// <summary>
        /// Same guard for the repeat-mode picker, checked in SelectedRepeatModeOption.
        /// </summary>
        private bool _suppressRepeatModeSelectionUpdates;
        /// <summary>
        /// Set during SetRepeatWeekDaysFromMask so that seven day setters do not each realign the
        /// remind time.
        /// </summary>
        private bool _suppressRepeatDayUpdates;
        private string _periodText = string.Empty;
        /// <summary>
        /// Starts from a default summary built from the cached Pro flag. RefreshQuotaSummaryAsync
        /// replaces it from the quota service.
        /// </summary>
        private UserQuotaSummary _quotaSummary = UserQuotaSummary.CreateDefault(CurrentUserStore.GetIsPro());

        public IReadOnlyList<int> RepeatMonthDayOptions { get; } = AiTodoSuggestionHelper.GetRepeatMonthDayOptions();

        /// <summary>
        /// Bound group list. Its first entry is always a placeholder with Id 0, which SelectedGroup
        /// turns into null.
        /// </summary>
        public ObservableCollection<Group> Groups { get; } = new ObservableCollection<Group>();

        public AddEditTodoViewModel(IApiService apiService, UserQuotaClientService userQuotaClientService)
        {
            _apiService = apiService;
            _userQuotaClientService = userQuotaClientService;
            // Each command awaits its task inside a lambda. The second argument is the CanExecute
            // check, which is re-evaluated through UpdateCommandStates.
            _saveCommand = new Command(async () => await SaveAsync(), CanExecuteSave);
            _cancelCommand = new Command(async () => await CancelAsync(), CanExecuteCancel);
            SaveCommand = _saveCommand;
            CancelCommand = _cancelCommand;

            _localizer.LanguageChanged += OnLanguageChanged;
            // Builds the picker options, the title and the placeholder-only group list before any
            // data arrives, so the page has something to bind to at once.
            RefreshLocalizedState();
            // Not awaited. The constructor returns before the groups arrive, and RebuildGroups
            // later fills Groups on the main thread.
            LoadGroupsAsync();
        }

        /// <summary>
        /// The period label (dawn, morning and so on) is only produced on phones. UpdatePeriodText
        /// clears it on every other idiom.
        /// </summary>
        public bool IsMobilePlatform => DeviceInfo.Idiom == DeviceIdiom.Phone;

        public ICommand SaveCommand { get; }

        public ICommand CancelCommand { get; }

        public string? TodoIdString
        {
            set => TodoId = int.TryParse(value, out var id) ? id : null;
        }

        /// <summary>
        /// Accepts "true" or "false" in any letter case, or "1" for true. Blank input and any other
        /// value, including "0", leave IsWeatherReminder as it is.
        /// </summary>
        public string? WeatherReminderFlag
        {
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return;
                }

                if (bool.TryParse(value, out var parsedFlag))
                {
                    IsWeatherReminder = parsedFlag;
                    return;
                }

                if (value == "1")
                {
                    IsWeatherReminder = true;
                }
            }
        }

        public string? InitialRemindTimeString
        {
            set
            {
                if (IsEditMode || string.IsNullOrWhiteSpace(value))
                {
                    return;
                }

                // The value is unescaped because it can arrive URL-encoded. RoundtripKind keeps a
                // trailing Z or offset, and ToLocalTime then shifts the time into the device zone.
                // A value with no zone parses as Unspecified, and ToLocalTime treats that as UTC.
                if (DateTime.TryParse(Uri.UnescapeDataString(value), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedTime))
                {
                    RemindTime = parsedTime.ToLocalTime();
                    if (!IsWeatherReminder)
                    {
                        // The RemindTime setter only copies the day when monthly repeat is already
                        // on, so the month day is seeded here for non-weather items.
                        RepeatMonthDay = RemindTime.Day;
                    }
                }
            }
        }

        public int? TodoId
        {
            get => _todoId;
            set
            {
                if (SetProperty(ref _todoId, value))
                {
                    IsEditMode = value.HasValue;
                    if (IsEditMode)
                    {
                        _ = LoadTodoAsync();
                    }
                }
            }
        }

        public string TodoTitle
        {
            get => _todoTitle;
            set => SetProperty(ref _todoTitle, value);
        }

        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        public DateTime RemindTime
        {
            get => _remindTime;
            set
            {
                // Raises the split date and time properties so both pickers refresh. For an active
                // monthly repeat it then copies the day into RepeatMonthDay. That setter realigns
                // only weekly repeats, so this does not loop back here.
                if (SetProperty(ref _remindTime, value))
                {
                    OnPropertyChanged(nameof(RemindDate));
                    OnPropertyChanged(nameof(RemindTimeOfDay));
                    UpdatePeriodText();

                    if (!IsWeatherReminder && IsRepeated && RepeatMode == RepeatMode.Monthly && _repeatMonthDay != _remindTime.Day)
                    {
                        RepeatMonthDay = _remindTime.Day;
                    }
                }
            }
        }

        public DateTime RemindDate
        {
            get => _remindTime.Date;
            set
            {
                if (_isLoading)
                {
                    return;
                }

                // Keeps the hour and minute, and drops the seconds. For a weekly repeat the
                // following align step may move the date onto a selected weekday.
                RemindTime = new DateTime(value.Year, value.Month, value.Day, _remindTime.Hour, _remindTime.Minute, 0);
                AlignRemindTimeToRepeatMode();
            }
        }

        public TimeSpan RemindTimeOfDay
        {
            get => _remindTime.TimeOfDay;
            set
            {
                if (_isLoading)
                {
                    return;
                }

                // Only the hours and minutes come from the picker, and the seconds are reset to
                // zero. The date is left unchanged.
                RemindTime = new DateTime(_remindTime.Year, _remindTime.Month, _remindTime.Day, value.Hours, value.Minutes, 0);
            }
        }

        public int Priority
        {
            get => _priority;
            set
            {
                if (SetProperty(ref _priority, value))
                {
                    SyncSelectedPriorityOption();
                }
            }
        }

        public IReadOnlyList<SelectableOption> PriorityOptions
        {
            get => _priorityOptions;
            private set => SetProperty(ref _priorityOptions, value);
        }

        public SelectableOption? SelectedPriorityOption
        {
            get => _selectedPriorityOption;
            set
            {
                // Option codes are "1" to "3". An unparsable code falls back to Medium. The
                // write-back is skipped while SyncSelectedPriorityOption is setting the selection,
                // which prevents a feedback loop.
                if (SetProperty(ref _selectedPriorityOption, value) && !_suppressSelectionUpdates && value != null)
                {
                    Priority = int.TryParse(value.Code, out var parsedPriority) ? parsedPriority : Constants.Priorities.Medium;
                }
            }
        }

        public Group? SelectedGroup
        {
            get => _selectedGroup;
            set
            {
                // The "None" placeholder has Id 0 and maps to no group. The saved GroupId is then
                // null.
                if (value?.Id == 0)
                {
                    value = null;
                }

                SetProperty(ref _selectedGroup, value);
            }
        }

        public bool IsRepeated
        {
            get => _isRepeated;
            set
            {
                // Turning repeat off also turns off random reminders. Defaults for the current
                // mode are filled in when repeat is turned on, and the visibility flags are
                // refreshed either way.
                if (!SetProperty(ref _isRepeated, value))
                {
                    return;
                }

                if (!_isRepeated)
                {
                    IsRandomReminder = false;
                }

                EnsureRepeatDefaults();
                RefreshRepeatUiState();
                OnPropertyChanged(nameof(RepeatSummary));
            }
        }

        public RepeatMode RepeatMode
        {
            get => _repeatMode;
            set
            {
                if (!SetProperty(ref _repeatMode, value))
                {
                    return;
                }

                // Order matters here. The picker is synced first, then the defaults are filled in
                // (for example a weekday for Weekly), and only then is the time aligned, so that
                // weekly alignment has a non-empty mask.
                SyncSelectedRepeatModeOption();
                EnsureRepeatDefaults();

                // Random reminders exist only for CustomInterval repeats, so every other mode
                // clears the flag.
                if (_repeatMode != RepeatMode.CustomInterval)
                {
                    IsRandomReminder = false;
                }

                RefreshRepeatUiState();
                AlignRemindTimeToRepeatMode();
                OnPropertyChanged(nameof(RepeatSummary));
            }
        }

        public IReadOnlyList<SelectableOption> RepeatModeOptions
        {
            get => _repeatModeOptions;
            private set => SetProperty(ref _repeatModeOptions, value);
        }

        public SelectableOption? SelectedRepeatModeOption
        {
            get => _selectedRepeatModeOption;
            set
            {
                if (SetProperty(ref _selectedRepeatModeOption, value) && !_suppressRepeatModeSelectionUpdates && value != null)
                {
                    // Codes are enum names, which matches how SyncSelectedRepeatModeOption finds
                    // the option by RepeatMode.ToString(). An unknown code leaves the mode
                    // unchanged.
                    if (Enum.TryParse<RepeatMode>(value.Code, out var parsedRepeatMode))
                    {
                        RepeatMode = parsedRepeatMode;
                    }
                }
            }
        }

        public int RepeatInterval
        {
            get => _repeatInterval;
            set
            {
                // Negative values become 0, and 0 is shown as an empty entry rather than "0". For
                // example, setting -5 stores 0 with the text "". Setting 15 stores 15 with the
                // text "15".
                var normalizedValue = Math.Max(0, value);
                if (!SetProperty(ref _repeatInterval, normalizedValue))
                {
                    return;
                }

                var normalizedText = normalizedValue > 0 ? normalizedValue.ToString() : string.Empty;
                if (_repeatIntervalText != normalizedText)
                {
                    _repeatIntervalText = normalizedText;
                    OnPropertyChanged(nameof(RepeatIntervalText));
                }

                OnPropertyChanged(nameof(RepeatSummary));
            }
        }

        public string RepeatIntervalText
        {
            get => _repeatIntervalText;
            set
            {
                if (_repeatIntervalText == value)
                {
                    return;
                }

                // The typed text is kept exactly as entered. The backing number is written
                // directly, so the RepeatInterval setter does not reformat the text while the user
                // types.
                _repeatIntervalText = value;
                OnPropertyChanged(nameof(RepeatIntervalText));

                // Text that does not parse, or is negative, gives 0. Typing "-3" keeps the text
                // "-3" but sets the interval to 0.
                var normalizedValue = int.TryParse(value, out var parsed) ? Math.Max(0, parsed) : 0;
                if (_repeatInterval != normalizedValue)
                {
                    _repeatInterval = normalizedValue;
                    OnPropertyChanged(nameof(RepeatInterval));
                }

                OnPropertyChanged(nameof(RepeatSummary));
            }
        }

        public bool RepeatOnMonday
        {
            get => _repeatOnMonday;
            set
            {
                if (SetProperty(ref _repeatOnMonday, value))
                {
                    // Each weekday toggle realigns the remind time through
                    // OnRepeatWeekDaysChanged, unless a whole mask is being applied at once.
                    OnRepeatWeekDaysChanged();
                }
            }
        }

        public bool RepeatOnTuesday
        {
            get => _repeatOnTuesday;
            set
            {
                if (SetProperty(ref _repeatOnTuesday, value))
                {
                    OnRepeatWeekDaysChanged();
                }
            }
        }

        public bool RepeatOnWednesday
        {
            get => _repeatOnWednesday;
            set
            {
                if (SetProperty(ref _repeatOnWednesday, value))
                {
                    OnRepeatWeekDaysChanged();
                }
            }
        }

        public bool RepeatOnThursday
        {
            get => _repeatOnThursday;
            set
            {
                if (SetProperty(ref _repeatOnThursday, value))
                {
                    OnRepeatWeekDaysChanged();
                }
            }
        }

        public bool RepeatOnFriday
        {
            get => _repeatOnFriday;
            set
            {
                if (SetProperty(ref _repeatOnFriday, value))
                {
                    OnRepeatWeekDaysChanged();
                }
            }
        }

        public bool RepeatOnSaturday
        {
            get => _repeatOnSaturday;
            set
            {
                if (SetProperty(ref _repeatOnSaturday, value))
                {
                    OnRepeatWeekDaysChanged();
                }
            }
        }

        public bool RepeatOnSunday
        {
            get => _repeatOnSunday;
            set
            {
                if (SetProperty(ref _repeatOnSunday, value))
                {
                    OnRepeatWeekDaysChanged();
                }
            }
        }

        public int RepeatMonthDay
        {
            get => _repeatMonthDay;
            set
            {
                // Days are clamped to 1..31: 0 becomes 1 and 40 becomes 31. The clamp does not
                // adjust for shorter months.
                var normalizedValue = Math.Clamp(value, 1, 31);
                if (!SetProperty(ref _repeatMonthDay, normalizedValue))
                {
                    return;
                }

                AlignRemindTimeToRepeatMode();
                OnPropertyChanged(nameof(RepeatSummary));
            }
        }

        public bool IsRandomReminder
        {
            get => _isRandomReminder;
            set
            {
                // Turning random on repairs bounds that are unusable on their own: a negative
                // minimum becomes 0 and a maximum of 0 or less becomes 60. A maximum below the
                // minimum is left for SaveAsync to reject.
                if (SetProperty(ref _isRandomReminder, value) && _isRandomReminder)
                {
                    if (_randomMinMinutes < 0)
                    {
                        RandomMinMinutes = 0;
                    }

                    if (_randomMaxMinutes <= 0)
                    {
                        RandomMaxMinutes = 60;
                    }
                }
            }
        }

        public int RandomMinMinutes
        {
            get => _randomMinMinutes;
            set => SetProperty(ref _randomMinMinutes, value);
        }

        public int RandomMaxMinutes
        {
            get => _randomMaxMinutes;
            set => SetProperty(ref _randomMaxMinutes, value);
        }

        public bool IsWeatherReminder
        {
            get => _isWeatherReminder;
            set
            {
                if (SetProperty(ref _isWeatherReminder, value))
                {
                    ApplyWeatherDefaults();
                    OnPropertyChanged(nameof(ShowStandardFields));
                    OnPropertyChanged(nameof(ShowGroupSelector));
                    OnPropertyChanged(nameof(ShowRepeatOptions));
                    RefreshRepeatUiState();
                    UpdatePageTitle();
                }
            }
        }

        public string WeatherLocation
        {
            get => _weatherLocation;
            set => SetProperty(ref _weatherLocation, value);
        }

        public bool RainReminderEnabled
        {
            get => _rainReminderEnabled;
            set
            {
                if (SetProperty(ref _rainReminderEnabled, value))
                {
                    if (_rainReminderEnabled && RainCheckInterval <= 0)
                    {
                        RainCheckInterval = 120;
                    }
                    else if (!_rainReminderEnabled)
                    {
                        RainCheckInterval = 0;
                    }
                }
            }
        }

        public int RainCheckInterval
        {
            get => _rainCheckInterval;
            set => SetProperty(ref _rainCheckInterval, value);
        }

        /// <summary>
        /// Visibility is chained: each Show flag requires the one above it. Weather reminders hide
        /// the standard fields, the group selector and all repeat options. Random options appear
        /// exactly when the custom-interval options do.
        /// </summary>
        public bool ShowStandardFields => !IsWeatherReminder;

        public bool ShowGroupSelector => !IsWeatherReminder && !IsEditMode;

        public bool ShowRepeatOptions => !IsWeatherReminder;

        public bool ShowRepeatModeSelector => ShowRepeatOptions && IsRepeated;

        public bool ShowCustomRepeatOptions => ShowRepeatModeSelector && RepeatMode == RepeatMode.CustomInterval;

        public bool ShowWeeklyRepeatOptions => ShowRepeatModeSelector && RepeatMode == RepeatMode.Weekly;

        public bool ShowMonthlyRepeatOptions => ShowRepeatModeSelector && RepeatMode == RepeatMode.Monthly;

        public bool ShowRandomReminderOptions => ShowCustomRepeatOptions;

        public bool IsEditMode
        {
            get => _isEditMode;
            set
            {
                if (SetProperty(ref _isEditMode, value))
                {
                    OnPropertyChanged(nameof(ShowGroupSelector));
                    UpdatePageTitle();
                }
            }
        }

        public string PeriodText
        {
            get => _periodText;
            set => SetProperty(ref _periodText, value);
        }

        public string RepeatModeLabelText => _localizer.Get("AddEdit_RepeatMode");

        public string RepeatWeekDaysLabelText => _localizer.Get("AddEdit_RepeatWeekDays");

        public string RepeatMonthDayLabelText => _localizer.Get("AddEdit_RepeatMonthDay");

        /// <summary>
        /// The weekday labels are switched between English and Chinese inline, not looked up
        /// through localizer keys.
        /// </summary>
        public string RepeatOnMondayText => _localizer.IsEnglish ? "Mon" : "周一";

        public string RepeatOnTuesdayText => _localizer.IsEnglish ? "Tue" : "周二";

        public string RepeatOnWednesdayText => _localizer.IsEnglish ? "Wed" : "周三";

        public string RepeatOnThursdayText => _localizer.IsEnglish ? "Thu" : "周四";

        public string RepeatOnFridayText => _localizer.IsEnglish ? "Fri" : "周五";

        public string RepeatOnSaturdayText => _localizer.IsEnglish ? "Sat" : "周六";

        public string RepeatOnSundayText => _localizer.IsEnglish ? "Sun" : "周日";

        /// <summary>
        /// Recomputed from a fresh snapshot on every read. That is why so many setters raise a
        /// change for RepeatSummary.
        /// </summary>
        public string RepeatSummary => AiTodoSuggestionHelper.BuildRepeatSummary(BuildRepeatSuggestionItem(), _localizer.IsEnglish);

        public string ReminderDateFormat => _localizer.IsEnglish ? "MMM dd, yyyy" : "yyyy/MM/dd";

        /// <summary>
        /// "hh:mm tt" is a 12-hour clock with AM/PM, and "HH:mm" is a 24-hour clock.
        /// </summary>
        public string ReminderTimeFormat => _localizer.IsEnglish ? "hh:mm tt" : "HH:mm";

        /// <summary>
        /// Watches IsBusy notifications so that both commands re-evaluate CanExecute whenever the
        /// busy state changes.
        /// </summary>
        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (string.Equals(propertyName, nameof(IsBusy), StringComparison.Ordinal))
            {
                UpdateCommandStates();
            }
        }

        private void UpdatePageTitle()
        {
            // Picks one of four title keys from the combination of weather or standard, and add or
            // edit.
            Title = _localizer.Get(
                IsWeatherReminder
                    ? IsEditMode ? "AddEdit_EditWeatherTitle" : "AddEdit_AddWeatherTitle"
                    : IsEditMode ? "AddEdit_EditTodoTitle" : "AddEdit_AddTodoTitle");
        }

        private void UpdatePeriodText()
        {
            if (!IsMobilePlatform)
            {
                PeriodText = string.Empty;
                return;
            }

            // Hour bands: 0-4 dawn, 5-11 morning, 12 noon, 13-17 afternoon, 18-23 evening. A time
            // of 12:40 gives Noon and 17:59 gives Afternoon.
            PeriodText = RemindTime.Hour switch
            {
                < 5 => _localizer.Get("Period_Dawn"),
                < 12 => _localizer.Get("Period_Morning"),
                < 13 => _localizer.Get("Period_Noon"),
                < 18 => _localizer.Get("Period_Afternoon"),
                _ => _localizer.Get("Period_Evening")
            };
        }

        /// <summary>
        /// Forces the fixed weather shape: a daily repeat of 1440 minutes (one day), no weekdays,
        /// no random reminder and no group. Setting IsRepeated and RepeatMode runs their setters,
        /// but time alignment returns early because IsWeatherReminder is already true.
        /// </summary>
        private void ApplyWeatherDefaults()
        {
            if (!IsWeatherReminder)
            {
                return;
            }

            // Switching to weather mode replaces any typed title and clears the description.
            TodoTitle = _localizer.Get("AddEdit_WeatherTodoTitle");
            Description = string.Empty;
            SelectedGroup = null;
            IsRepeated = true;
            RepeatMode = RepeatMode.Daily;
            RepeatInterval = 1440;
            SetRepeatWeekDaysFromMask(0);
            RepeatMonthDay = RemindTime.Day;
            IsRandomReminder = false;
            RandomMinMinutes = 0;
            RandomMaxMinutes = 60;

            if (RainReminderEnabled && RainCheckInterval <= 0)
            {
                RainCheckInterval = 120;
            }
        }

        public async Task LoadGroupsAsync()
        {
            await ExecuteAsync(async () =>
            {
                // On failure, or when no data comes back, the list stays empty and Groups ends up
                // holding only the "None" placeholder.
                var response = await _apiService.GetAsync<ApiResponse<Wrapper<Group>>>("Group/my-groups");
                _loadedGroups.Clear();
                if (response?.Success == true && response.Data != null)
                {
                    _loadedGroups.AddRange(response.Data.Values ?? Enumerable.Empty<Group>());
                }

                // Groups is bound to the UI, so it is rebuilt on the main thread.
                await MainThread.InvokeOnMainThreadAsync(RebuildGroups);
            }, false);
        }

        private void RebuildGroups()
        {
            var selectedGroupId = _pendingGroupId ?? SelectedGroup?.Id;
            Groups.Clear();
            Groups.Add(new Group { Id = 0, GroupName = _localizer.Get("Common_None"), Description = string.Empty });

            foreach (var group in _loadedGroups)
            {
                Groups.Add(group);
            }

            // When the remembered id is not in the new list, the selection becomes null, which
            // means no group.
            SelectedGroup = selectedGroupId.HasValue
                ? Groups.FirstOrDefault(group => group.Id == selectedGroupId.Value)
                : null;
        }

        private void RefreshLocalizedState()
        {
            // The codes "1", "2" and "3" are what SelectedPriorityOption parses back into
            // Priority.
            PriorityOptions = new[]
            {
                new SelectableOption { Code = "1", DisplayName = _localizer.Get("Priority_Low") },
                new SelectableOption { Code = "2", DisplayName = _localizer.Get("Priority_Medium") },
                new SelectableOption { Code = "3", DisplayName = _localizer.Get("Priority_High") }
            };

            RepeatModeOptions = AiTodoSuggestionHelper.CreateRepeatModeOptions(_localizer.IsEnglish);
            // The option lists have just been replaced, so the selections are re-pointed at
            // objects in the new lists.
            SyncSelectedPriorityOption();
            SyncSelectedRepeatModeOption();
            RebuildGroups();
            UpdatePeriodText();
            UpdatePageTitle();
            OnPropertyChanged(nameof(ReminderDateFormat));
            OnPropertyChanged(nameof(ReminderTimeFormat));
            OnPropertyChanged(nameof(RepeatModeLabelText));
            OnPropertyChanged(nameof(RepeatWeekDaysLabelText));
            OnPropertyChanged(nameof(RepeatMonthDayLabelText));
            OnPropertyChanged(nameof(RepeatOnMondayText));
            OnPropertyChanged(nameof(RepeatOnTuesdayText));
            OnPropertyChanged(nameof(RepeatOnWednesdayText));
            OnPropertyChanged(nameof(RepeatOnThursdayText));
            OnPropertyChanged(nameof(RepeatOnFridayText));
            OnPropertyChanged(nameof(RepeatOnSaturdayText));
            OnPropertyChanged(nameof(RepeatOnSundayText));
            RefreshRepeatUiState();
            OnPropertyChanged(nameof(RepeatSummary));

            // The weather title is a localized fixed string, so it is reapplied in the new
            // language.
            if (IsWeatherReminder)
            {
                TodoTitle = _localizer.Get("AddEdit_WeatherTodoTitle");
            }
        }

        private void SyncSelectedPriorityOption()
        {
            _suppressSelectionUpdates = true;
            // When no code matches Priority, the first option is shown. A priority of 5, for
            // example, displays Low while Priority itself stays 5.
            SelectedPriorityOption = PriorityOptions.FirstOrDefault(option => option.Code == Priority.ToString())
                                     ?? PriorityOptions.FirstOrDefault();
            _suppressSelectionUpdates = false;
        }

        private void SyncSelectedRepeatModeOption()
        {
            _suppressRepeatModeSelectionUpdates = true;
            // Same matching for the repeat mode, by enum name, with the first option as fallback.
            SelectedRepeatModeOption = RepeatModeOptions.FirstOrDefault(option => option.Code == RepeatMode.ToString())
                                      ?? RepeatModeOptions.FirstOrDefault();
            _suppressRepeatModeSelectionUpdates = false;
        }

        private void RefreshRepeatUiState()
        {
            OnPropertyChanged(nameof(ShowRepeatModeSelector));
            OnPropertyChanged(nameof(ShowCustomRepeatOptions));
            OnPropertyChanged(nameof(ShowWeeklyRepeatOptions));
            OnPropertyChanged(nameof(ShowMonthlyRepeatOptions));
            OnPropertyChanged(nameof(ShowRandomReminderOptions));
            OnPropertyChanged(nameof(RepeatSummary));
        }

        private void OnRepeatWeekDaysChanged()
        {
            if (_suppressRepeatDayUpdates)
            {
                return;
            }

            AlignRemindTimeToRepeatMode();
            OnPropertyChanged(nameof(RepeatSummary));
        }

        /// <summary>
        /// All seven days are written under the suppression flag, so alignment does not run on a
        /// half-applied mask. The flag is reset in finally, and a single summary notification
        /// follows.
        /// </summary>
        private void SetRepeatWeekDaysFromMask(int mask)
        {
            _suppressRepeatDayUpdates = true;
            try
            {
                RepeatOnMonday = (mask & MondayMask) == MondayMask;
                RepeatOnTuesday = (mask & TuesdayMask) == TuesdayMask;
                RepeatOnWednesday = (mask & WednesdayMask) == WednesdayMask;
                RepeatOnThursday = (mask & ThursdayMask) == ThursdayMask;
                RepeatOnFriday = (mask & FridayMask) == FridayMask;
                RepeatOnSaturday = (mask & SaturdayMask) == SaturdayMask;
                RepeatOnSunday = (mask & SundayMask) == SundayMask;
            }
            finally
            {
                _suppressRepeatDayUpdates = false;
            }

            OnPropertyChanged(nameof(RepeatSummary));
        }

        /// <summary>
        /// Combines the day flags into the weekday bit mask. For example, Tuesday plus Sunday gives
        /// 2 | 64 = 66, and no days selected gives 0.
        /// </summary>
        private int GetRepeatWeekDaysMask()
        {
            var mask = 0;
            if (RepeatOnMonday) mask |= MondayMask;
            if (RepeatOnTuesday) mask |= TuesdayMask;
            if (RepeatOnWednesday) mask |= WednesdayMask;
            if (RepeatOnThursday) mask |= ThursdayMask;
            if (RepeatOnFriday) mask |= FridayMask;
            if (RepeatOnSaturday) mask |= SaturdayMask;
            if (RepeatOnSunday) mask |= SundayMask;
            return mask;
        }

        private void AlignRemindTimeToRepeatMode()
        {
            if (_isLoading || !IsRepeated || IsWeatherReminder)
            {
                return;
            }

            var desiredTime = RepeatMode == RepeatMode.Weekly && GetRepeatWeekDaysMask() != 0
                ? AiTodoSuggestionHelper.AlignToRepeatWeekDay(RemindTime, GetRepeatWeekDaysMask())
                : (DateTime?)null;

            // Writes only on a real difference. The RemindTime setter calls back into this method
            // only through RepeatMonthDay in monthly mode, so weekly alignment does not recurse.
            if (desiredTime.HasValue && desiredTime.Value != RemindTime)
            {
                RemindTime = desiredTime.Value;
            }
        }

        private void EnsureRepeatDefaults()
        {
            if (!IsRepeated)
            {
                return;
            }

            // A weekly repeat with no day picked gets the weekday of the current remind time,
            // through the helper's mask conversion.
            if (RepeatMode == RepeatMode.Weekly && GetRepeatWeekDaysMask() == 0)
            {
                SetRepeatWeekDaysFromMask(AiTodoSuggestionHelper.ToWeekDayMask(RemindTime.DayOfWeek));
            }

            if (RepeatMode == RepeatMode.Monthly && _repeatMonthDay <= 0)
            {
                RepeatMonthDay = RemindTime.Day;
            }

            // A custom interval with a blank entry gets back the "10" default, which also sets
            // RepeatInterval to 10.
            if (RepeatMode == RepeatMode.CustomInterval && string.IsNullOrWhiteSpace(RepeatIntervalText))
            {
                RepeatIntervalText = "10";
            }
        }

        /// <summary>
        /// Reads the interval from the entry text: invalid or negative text gives 0.
        /// </summary>
        private int TryParseRepeatInterval()
        {
            return int.TryParse(RepeatIntervalText, out var parsedValue) ? Math.Max(0, parsedValue) : 0;
        }

        /// <summary>
        /// Snapshot of the current form used only to build RepeatSummary. The titles are trimmed
        /// and null strings become empty.
        /// </summary>
        private AiTodoSuggestionItem BuildRepeatSuggestionItem()
        {
            return new AiTodoSuggestionItem
            {
                Title = TodoTitle?.Trim() ?? string.Empty,
                RemindTime = RemindTime,
                Description = Description?.Trim() ?? string.Empty,
                IsRepeated = IsRepeated,
                RepeatMode = RepeatMode,
                RepeatInterval = TryParseRepeatInterval(),
                RepeatWeekDays = GetRepeatWeekDaysMask(),
                RepeatMonthDay = RepeatMonthDay
            };
        }

        private async Task LoadTodoAsync()
        {
            if (!TodoId.HasValue)
            {
                return;
            }

            await ExecuteAsync(async () =>
            {
                try
                {
                    // _isLoading makes the date and time picker setters, and time alignment,
                    // ignore changes while fields are filled. The finally block clears it even
                    // after an early return or an exception.
                    _isLoading = true;
                    var response = await _apiService.GetAsync<ApiResponse<Todo>>($"Todo/{TodoId}");
                    // A failed or empty response returns early and leaves the form at its
                    // defaults. The page stays in edit mode.
                    if (response?.Success != true || response.Data == null)
                    {
                        return;
                    }

                    var todo = response.Data;
                    var isWeatherTodo = todo.IsWeatherReminder || IsWeatherTitle(todo.Title);

                    // Set before the other fields because this setter applies weather defaults
                    // that overwrite the title and the repeat settings. The loaded values written
                    // afterwards then win.
                    IsWeatherReminder = isWeatherTodo;
                    if (isWeatherTodo)
                    {
                        WeatherLocation = todo.WeatherLocation ?? string.Empty;
                        RainReminderEnabled = todo.WeatherRainEnabled;
                        // A stored interval of 0 does not replace the current interval.
                        if (todo.WeatherRainCheckInterval > 0)
                        {
                            RainCheckInterval = todo.WeatherRainCheckInterval;
                        }

                        TodoTitle = _localizer.Get("AddEdit_WeatherTodoTitle");
                        Description = string.Empty;
                        SelectedGroup = null;
                    }
                    else
                    {
                        TodoTitle = todo.Title;
                        Description = todo.Description ?? string.Empty;
                    }

                    _pendingGroupId = todo.GroupId;
                    RemindTime = todo.RemindTime;
                    Priority = todo.PriorityValue;

                    if (isWeatherTodo)
                    {
                        IsRepeated = true;
                        RepeatMode = RepeatMode.Daily;
                        RepeatInterval = 1440;
                        SetRepeatWeekDaysFromMask(0);
                        RepeatMonthDay = todo.RepeatMonthDay > 0 ? todo.RepeatMonthDay : todo.RemindTime.Day;
                        IsRandomReminder = false;
                        RandomMinMinutes = 0;
                        RandomMaxMinutes = 60;
                        return;
                    }

                    // Repeat fields are applied in this order so the stored values win. The
                    // RepeatMode setter may pick a default weekday, but SetRepeatWeekDaysFromMask
                    // then overwrites it with the stored mask.
                    IsRepeated = todo.IsRepeated;
                    RepeatMode = todo.RepeatMode;
                    RepeatInterval = todo.RepeatInterval;
                    SetRepeatWeekDaysFromMask(todo.RepeatWeekDays);
                    // A stored month day of 0 or less falls back to the day of the remind time.
                    RepeatMonthDay = todo.RepeatMonthDay > 0 ? todo.RepeatMonthDay : todo.RemindTime.Day;
                    IsRandomReminder = todo.IsRepeated && todo.RepeatMode == RepeatMode.CustomInterval && todo.IsRandomReminder;
                    RandomMinMinutes = todo.RandomMinMinutes;
                    RandomMaxMinutes = todo.RandomMaxMinutes;
                    // Selects directly from the current Groups. If the groups have not loaded yet
                    // this gives null, and _pendingGroupId restores the group later.
                    SelectedGroup = Groups.FirstOrDefault(group => group.Id == todo.GroupId);

                    // A stored custom interval of 0 would fail validation on save, so the entry is
                    // reset to "10", which also sets RepeatInterval.
                    if (IsRepeated && RepeatMode == RepeatMode.CustomInterval && RepeatInterval <= 0)
                    {
                        RepeatIntervalText = "10";
                    }
                }
                finally
                {
                    _isLoading = false;
                }
            }, true);
        }

        private async Task SaveAsync()
        {
            // Ignores a second tap while a save is in flight. The command is also disabled during
            // that time.
            if (_isSaveRequestRunning)
            {
                return;
            }

            SetSaveRequestRunning(true);
            try
            {
                // Weather reminders always use the fixed localized title, so the empty-title check
                // below cannot fail for them.
                if (IsWeatherReminder)
                {
                    TodoTitle = _localizer.Get("AddEdit_WeatherTodoTitle");
                }

                if (string.IsNullOrWhiteSpace(TodoTitle))
                {
                    await ShowAlertAsync("Common_Notice", "AddEdit_EnterTitle");
                    return;
                }

                if (IsWeatherReminder && string.IsNullOrWhiteSpace(WeatherLocation))
                {
                    await ShowAlertAsync("Common_Notice", "AddEdit_EnterWeatherLocation");
                    return;
                }

                if (IsRepeated)
                {
                    // A positive interval is required only for non-random custom repeats. A weekly
                    // repeat needs at least one day selected.
                    if (RepeatMode == RepeatMode.CustomInterval && !IsRandomReminder && RepeatInterval <= 0)
                    {
                        await ShowCustomAlertAsync("自定义重复间隔必须大于 0 分钟", "The custom repeat interval must be greater than 0 minutes.");
                        return;
                    }

                    if (RepeatMode == RepeatMode.Weekly && GetRepeatWeekDaysMask() == 0)
                    {
                        await ShowCustomAlertAsync("每周重复至少选择一天", "Select at least one weekday for weekly repeat.");
                        return;
                    }
                }

                // Random bounds must satisfy min >= 0, max > 0 and max >= min. For example min 30
                // with max 10 is rejected, while min 0 with max 60 passes.
                if (IsRepeated && RepeatMode == RepeatMode.CustomInterval && IsRandomReminder
                    && (RandomMinMinutes < 0 || RandomMaxMinutes <= 0 || RandomMaxMinutes < RandomMinMinutes))
                {
                    await ShowAlertAsync("Common_Notice", "AddEdit_InvalidRandomRange");
                    return;
                }

                var canCreate = IsEditMode || await EnsureCanCreateTodoAsync();
                if (!canCreate)
                {
                    return;
                }

                await ExecuteAsync(async () =>
                {
                    // Weather reminders are always sent as daily. The weekday mask and month day
                    // are sent only for their own modes and are otherwise 0.
                    var effectiveRepeatMode = IsWeatherReminder ? RepeatMode.Daily : RepeatMode;
                    var repeatWeekDays = !IsWeatherReminder && IsRepeated && effectiveRepeatMode == RepeatMode.Weekly
                        ? GetRepeatWeekDaysMask()
                        : 0;
                    var repeatMonthDay = !IsWeatherReminder && IsRepeated && effectiveRepeatMode == RepeatMode.Monthly
                        ? RepeatMonthDay
                        : 0;
                    var effectiveIsRandomReminder = !IsWeatherReminder && IsRepeated && effectiveRepeatMode == RepeatMode.CustomInterval && IsRandomReminder;
                    var resolvedRepeatInterval = IsWeatherReminder
                        ? 1440
                        : !IsRepeated
                            ? 0
                            : effectiveRepeatMode switch
                            {
                                RepeatMode.Daily => 1440,
                                RepeatMode.CustomInterval => TryParseRepeatInterval(),
                                _ => 0
                            };
                    // A weekly remind time is realigned here too, so the saved time falls on a
                    // selected weekday even if it was never aligned while editing.
                    var remindTimeForSave = effectiveRepeatMode == RepeatMode.Weekly && repeatWeekDays != 0
                        ? AiTodoSuggestionHelper.AlignToRepeatWeekDay(RemindTime, repeatWeekDays)
                        : RemindTime;

                    var todoData = new TodoCreateRequest
                    {
                        Title = IsWeatherReminder ? _localizer.Get("AddEdit_WeatherTodoTitle") : TodoTitle,
                        Description = IsWeatherReminder ? null : string.IsNullOrWhiteSpace(Description) ? null : Description,
                        RemindTime = remindTimeForSave,
                        TimeZoneId = TimeZoneHelper.GetLocalTimeZoneId(),
                        Priority = Priority,
                        GroupId = IsWeatherReminder ? null : SelectedGroup?.Id,
                        IsRepeated = IsWeatherReminder || IsRepeated,
                        RepeatMode = effectiveRepeatMode,
                        RepeatInterval = resolvedRepeatInterval,
                        RepeatWeekDays = repeatWeekDays,
                        RepeatMonthDay = repeatMonthDay,
                        IsRandomReminder = effectiveIsRandomReminder,
                        RandomMinMinutes = effectiveIsRandomReminder ? RandomMinMinutes : 0,
                        RandomMaxMinutes = effectiveIsRandomReminder ? RandomMaxMinutes : 0,
                        IsWeatherReminder = IsWeatherReminder,
                        WeatherLocation = IsWeatherReminder ? WeatherLocation?.Trim() : null,
                        WeatherRainEnabled = IsWeatherReminder && RainReminderEnabled,
                        WeatherRainCheckInterval = IsWeatherReminder && RainReminderEnabled
                            ? RainCheckInterval > 0 ? RainCheckInterval : 120
                            : 0
                    };

                    var response = IsEditMode && TodoId.HasValue
                        ? await _apiService.PutAsync<ApiResponse<object>>($"Todo/{TodoId}", todoData)
                        : await _apiService.PostAsync<ApiResponse<object>>("Todo", todoData);

                    if (response?.Success == true)
                    {
                        // The cached quota is cleared so the next check sees the new pending
                        // count. The list is then flagged for refresh and the page navigates back
                        // with refresh requested.
                        _userQuotaClientService.Clear();
                        TodoListViewModel.RequestAppearanceRefresh();
                        await NavigateBackAsync(true);
                    }
                    else
                    {
                        // Shows the error on the Shell's current page, or on the main page
                        // otherwise. It passes the server message (or a localized fallback) and
                        // the response code (0 when there is no response).
                        var currentPage = Shell.Current?.CurrentPage ?? Application.Current?.MainPage;
                        await ProUpgradePromptHelper.ShowErrorOrUpgradeAsync(
                            currentPage,
                            _localizer.Get("Common_Error"),
                            response?.Message ?? _localizer.Get("AddEdit_SaveFailed"),
                            response?.Code ?? 0);
                    }
                }, true);
            }
            finally
            {
                // Runs after validation failures too, so the commands are always re-enabled.
                SetSaveRequestRunning(false);
            }
        }

        private async Task CancelAsync()
        {
            await NavigateBackAsync(false);
        }

        private async Task NavigateBackAsync(bool refreshPreviousPage)
        {
            var shell = Shell.Current;
            var shellNavigation = shell?.Navigation;

            // Picks the navigation of the top modal page, but only when that page is a
            // NavigationPage.
            var navFromModal = (shellNavigation?.ModalStack?.LastOrDefault() as NavigationPage)?.Navigation;
            var currentNavigation = navFromModal ?? shellNavigation;
            if (navFromModal != null &&
                currentNavigation != null &&
                currentNavigation.NavigationStack?.Count > 1)
            {
                await currentNavigation.PopAsync();
                if (refreshPreviousPage)
                {
                    await RefreshTodoListPageAsync(shellNavigation);
                }

                return;
            }

            if (shell != null)
            {
                Task? navigationCompletedTask = null;
                EventHandler<ShellNavigatedEventArgs>? navigatedHandler = null;

                if (refreshPreviousPage)
                {
                    // RunContinuationsAsynchronously keeps TrySetResult, called from the Navigated
                    // handler, from running the awaiting code inline.
                    var navigationCompleted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    navigatedHandler = (_, _) => navigationCompleted.TrySetResult(true);
                    shell.Navigated += navigatedHandler;
                    navigationCompletedTask = navigationCompleted.Task;
                }

                // Passes NeedRefresh as lowercase "true" or "false" to the previous page.
                await shell.GoToAsync($"..?NeedRefresh={refreshPreviousPage.ToString().ToLowerInvariant()}");

                if (refreshPreviousPage)
                {
                    try
                    {
                        if (navigationCompletedTask != null)
                        {
                            // Waits for the Navigated event for at most 600 ms on WinUI and 250 ms
                            // elsewhere, then refreshes whether or not the event arrived.
                            var delayMs = Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI ? 600 : 250;
                            await Task.WhenAny(navigationCompletedTask, Task.Delay(delayMs));
                        }
                    }
                    finally
                    {
                        if (navigatedHandler != null)
                        {
                            // The handler is removed in finally so it does not stay attached to
                            // the shared Shell.
                            shell.Navigated -= navigatedHandler;
                        }
                    }

                    await RefreshTodoListPageAsync(shellNavigation);
                }

                return;
            }

            // Without a Shell, this falls back to a normal stack pop and then to popping a modal.
            if (currentNavigation != null && currentNavigation.NavigationStack?.Count > 1)
            {
                await currentNavigation.PopAsync();
                if (refreshPreviousPage)
                {
                    await RefreshTodoListPageAsync(shellNavigation);
                }

                return;
            }

            if (shellNavigation?.ModalStack?.Count > 0)
            {
                await shellNavigation.PopModalAsync();
                if (refreshPreviousPage)
                {
                    await RefreshTodoListPageAsync(shellNavigation);
                }
            }
        }

        private static async Task RefreshTodoListPageAsync(INavigation? shellNavigation)
        {
            var activeViewModel = TodoListViewModel.GetActiveInstance();
            if (activeViewModel != null)
            {
                await activeViewModel.RefreshCurrentLayoutAsync(false);
                return;
            }

            var viewModel = FindTodoListViewModel(shellNavigation);
            if (viewModel != null)
            {
                await viewModel.RefreshCurrentLayoutAsync(false);
            }
        }

        /// <summary>
        /// Search order: the modal and navigation stacks (most recent page first), then each Shell
        /// content page, then the Shell's current page.
        /// </summary>
        private static TodoListViewModel? FindTodoListViewModel(INavigation? shellNavigation)
        {
            foreach (var page in EnumerateCandidatePages(shellNavigation))
            {
                if (page.BindingContext is TodoListViewModel viewModel)
                {
                    return viewModel;
                }
            }

            if (Shell.Current is { } shell)
            {
                foreach (var shellItem in shell.Items.OfType<ShellItem>())
                {
                    foreach (var section in shellItem.Items.OfType<ShellSection>())
                    {
                        foreach (var content in section.Items.OfType<ShellContent>())
                        {
                            if (content.Content is Page page && page.BindingContext is TodoListViewModel viewModel)
                            {
                                return viewModel;
                            }
                        }
                    }
                }
            }

            return Shell.Current?.CurrentPage?.BindingContext as TodoListViewModel;
        }

        private static IEnumerable<Page> EnumerateCandidatePages(INavigation? navigation)
        {
            if (navigation == null)
            {
                yield break;
            }

            // Modal pages are searched before the navigation stack, each from the top down, with
            // NavigationPages expanded into their own stacks.
            foreach (var modalPage in navigation.ModalStack.Reverse())
            {
                foreach (var page in FlattenPage(modalPage))
                {
                    yield return page;
                }
            }

            foreach (var stackPage in navigation.NavigationStack.Reverse())
            {
                foreach (var page in FlattenPage(stackPage))
                {
                    yield return page;
                }
            }
        }

        /// <summary>
        /// Expands a NavigationPage into its stacked pages, top first and recursively. The
        /// NavigationPage itself is never yielded.
        /// </summary>
        private static IEnumerable<Page> FlattenPage(Page? page)
        {
            if (page == null)
            {
                yield break;
            }

            if (page is NavigationPage navigationPage)
            {
                foreach (var nestedPage in navigationPage.Navigation.NavigationStack.Reverse())
                {
                    foreach (var flattenedPage in FlattenPage(nestedPage))
                    {
                        yield return flattenedPage;
                    }
                }

                yield break;
            }

            yield return page;
        }

        private bool IsWeatherTitle(string? title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return false;
            }

            return string.Equals(title, _localizer.Get("AddEdit_WeatherTodoTitle"), StringComparison.OrdinalIgnoreCase)
                || string.Equals(title, "Weather Forecast", StringComparison.OrdinalIgnoreCase);
        }

        private async Task<bool> EnsureCanCreateTodoAsync()
        {
            var quota = await RefreshQuotaSummaryAsync(forceRefresh: true);
            // Pro users always pass, and free users pass while below the limit. With a limit of
            // 10, a count of 9 passes and a count of 10 is refused with an alert.
            if (quota.IsPro || quota.PendingTodoCount < quota.PendingTodoLimit)
            {
                return true;
            }

            await ShowCustomAlertAsync(
                $"当前已使用 {quota.PendingTodoCount} / {quota.PendingTodoLimit} 个待完成事项，免费用户暂时无法继续创建待办。请先完成或删除部分待办，或前往“订阅套餐”开通 Pro。",
                $"Free accounts can keep up to {quota.PendingTodoLimit} pending todos. Complete or delete some items first, or upgrade to Pro.");
            return false;
        }

        private async Task<UserQuotaSummary> RefreshQuotaSummaryAsync(bool forceRefresh = false)
        {
            try
            {
                // forceRefresh is passed through to the quota service.
                _quotaSummary = await _userQuotaClientService.GetSummaryAsync(forceRefresh);
            }
            catch
            {
                // Any error falls back to the default summary from the cached Pro flag, so the
                // create check still has values to compare.
                _quotaSummary = UserQuotaSummary.CreateDefault(CurrentUserStore.GetIsPro());
            }

            return _quotaSummary;
        }

        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            RefreshLocalizedState();
        }

        private Task ShowAlertAsync(string titleKey, string messageKey)
        {
            // Returns a completed task when no main page exists, so callers can always await it.
            return Application.Current?.MainPage?.DisplayAlert(
                _localizer.Get(titleKey),
                _localizer.Get(messageKey),
                _localizer.Get("Common_Ok")) ?? Task.CompletedTask;
        }

        private Task ShowCustomAlertAsync(string zhMessage, string enMessage)
        {
            return Application.Current?.MainPage?.DisplayAlert(
                _localizer.Get("Common_Notice"),
                _localizer.IsEnglish ? enMessage : zhMessage,
                _localizer.Get("Common_Ok")) ?? Task.CompletedTask;
        }

        private bool CanExecuteSave()
        {
            // Save and cancel share the same condition: neither runs while busy or while a save
            // request is running.
            return !IsBusy && !_isSaveRequestRunning;
        }

        private bool CanExecuteCancel()
        {
            return !IsBusy && !_isSaveRequestRunning;
        }

        private void UpdateCommandStates()
        {
            _saveCommand.ChangeCanExecute();
            _cancelCommand.ChangeCanExecute();
        }

        private void SetSaveRequestRunning(bool isRunning)
        {
            // Notifies the commands only when the state actually changes.
            if (_isSaveRequestRunning == isRunning)
            {
                return;
            }

            _isSaveRequestRunning = isRunning;
            UpdateCommandStates();
        }
    }
}
