using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using TodoReminderApp.Helpers;
using TodoReminderApp.Platforms.Windows;
using TodoReminderApp.Services;
using TodoReminderApp.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using MauiApplication = Microsoft.Maui.Controls.Application;
using PlatformClipboard = Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard;

namespace TodoReminderApp.ViewModels
{
    /// <summary>
    /// The setters below use the boolean result of BaseViewModel.SetProperty as a change test.
    /// Dependent notifications, refreshes and persistence run only when a value actually changed,
    /// so assigning the same value again is a cheap no-op.
    /// </summary>
    public class PersonalViewModel : BaseViewModel
    {
        /// <summary>
        /// The editable AI settings that the provider editor changes and saves.
        /// _runtimeAiAccessSettings is the resolved set that the summary and the quick-add test
        /// read. InitializeAiAccessState points both fields at one instance. LoadAiAccessState and
        /// HandleManagedAiDefaultChangedAsync replace them with two separate results from the
        /// service.
        /// </summary>
        private TodoReminderApp.Models.AiAccessSettings _aiAccessSettings = new TodoReminderApp.Models.AiAccessSettings();
        private TodoReminderApp.Models.AiAccessSettings _runtimeAiAccessSettings = new TodoReminderApp.Models.AiAccessSettings();
        /// <summary>
        /// Sent as the ProviderId query value when the detail page is opened for a provider that
        /// does not exist yet. A real provider Id is passed instead when an existing entry is
        /// opened.
        /// </summary>
        private const string NewAiProviderRouteKey = "__new__";

        /// <summary>
        /// An empty Id means the editor is creating a new provider. AiProviderEditorTitle,
        /// CanDeleteCurrentAiProvider, SaveAiProviderAsync and DeleteCurrentAiProvider all branch
        /// on whether this is blank.
        /// </summary>
        private string _editingAiProviderId = string.Empty;
        private string _aiCommonConfigJson = string.Empty;
        private string _editingAiProviderDisplayName = string.Empty;
        private string _editingAiProviderDescription = string.Empty;
        private string _editingAiProviderBaseUrl = string.Empty;
        private string _editingAiProviderApiKey = string.Empty;
        private string _editingAiProviderModel = string.Empty;
        private string _editingAiProviderCustomPrompt = string.Empty;
        private string _editingAiProviderCustomConfigJson = string.Empty;
        private string _editingAiProviderEffectiveConfigPreview = string.Empty;
        /// <summary>
        /// PopulateAiProviderEditor sets this to false each time the editor is filled, so this
        /// initial value only matters before that first fill.
        /// </summary>
        private bool _editingAiProviderUseCommonConfig = true;
        private bool _isAiProviderPickerVisible;
        private bool _isAiProviderEditorVisible;
        private bool _isAiTestRunning;
        private bool _editingAiProviderIsBuiltIn;
        private bool _editingAiProviderEnabled;
        private bool _editingAiProviderSelected;
        /// <summary>
        /// Both managed-default flags are computed in RefreshAiAccessSourceState and written
        /// straight to their fields. That method therefore raises their PropertyChanged events by
        /// hand.
        /// </summary>
        private bool _isAiManagedToggleVisible;
        private bool _useManagedAiDefault;
        private TodoReminderApp.Models.SelectableOption _selectedAiProtocolOption;
        /// <summary>
        /// Starts at Personal. EnsureAiScopeAvailable and SelectAiAccessScope pull it back to
        /// Personal whenever the current user is not an admin, so only admins can view the two
        /// admin scopes.
        /// </summary>
        private TodoReminderApp.Models.AiAccessScope _currentAiAccessScope = TodoReminderApp.Models.AiAccessScope.Personal;

        private static readonly TimeSpan NotificationChannelTestDelay = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Services come from the constructor and are never reassigned. Every server call on this
        /// page goes through one of them.
        /// </summary>
        private readonly UserService _userService;
        private readonly IAuthService _authService;
        private readonly IApiService _apiService;
        private readonly UserQuotaClientService _userQuotaClientService;
        private readonly ExternalPaymentService _externalPaymentService;
        private readonly PaymentPlatformService _paymentPlatformService;
        private readonly CommunityService _communityService;
        private readonly AiAccessService _aiAccessService;
        private readonly AiTodoQuickAddService _aiTodoQuickAddService;
        /// <summary>
        /// Shared localizer instance. Inline two-language strings pick a branch with IsEnglish,
        /// while resource-keyed text goes through Get and Format. Its LanguageChanged event drives
        /// RefreshLocalizedState.
        /// </summary>
        private readonly LocalizationService _localizer = LocalizationService.Instance;

        private bool _isLoading;
        private bool _isCreatingPayment;
        private bool _isOpeningPayment;
        /// <summary>
        /// Guards RefreshPaymentStatusAsync against overlapping runs. The polling loop and the
        /// manual refresh command can both trigger a status check at the same moment.
        /// </summary>
        private bool _isCheckingPaymentStatus;
        private bool _isSendingNotificationChannelTest;
        private bool _isInstalledAppListLoading;
        private bool _isWindowAlwaysOnTop;
        private bool _isNotificationChannelPickerVisible;
        private bool _isNotificationChannelPrivilegePromptVisible;
        private bool _isInstalledApplicationPickerVisible;
        private bool _hasNotificationListenerAccess;
        /// <summary>
        /// Set once the installed-application list has been loaded.
        /// EnsureInstalledApplicationsLoadedAsync uses it to skip reloading unless a refresh is
        /// forced, and BuildSmsApplicationPackageStatus uses it to pick its message.
        /// </summary>
        private bool _hasLoadedInstalledApplications;
        private bool _showSystemInstalledApplications;
        private bool _showUserInstalledApplications = true;
        /// <summary>
        /// Caches whether the Pro-only channel types have been read, so later channel taps do not
        /// fetch the community bootstrap again.
        /// </summary>
        private bool _hasLoadedRestrictedNotificationChannelTypes;
        private TodoReminderApp.Models.User? _user;
        private TodoReminderApp.Models.UserSettings? _settings;
        private HtmlWebViewSource? _currentPaymentQrSource;
        private UrlWebViewSource? _inAppPaymentWebViewSource;
        private TodoReminderApp.Models.CurrentPaymentContext? _currentPayment;
        /// <summary>
        /// Owns the cancellation for the current polling loop. StartPaymentStatusPolling creates a
        /// new source and StopPaymentStatusPolling cancels, disposes and clears it, so at most one
        /// loop is tied to this field.
        /// </summary>
        private CancellationTokenSource? _paymentPollingCts;
        private TodoReminderApp.Models.SelectableOption? _selectedPaymentChannelOption;
        /// <summary>
        /// Both initializers read persisted values at construction: the saved layout mode and the
        /// stored app-forwarding settings.
        /// </summary>
        private TodoReminderApp.Models.TodoDisplayLayoutMode _selectedTodoDisplayLayoutMode = TodoDisplayLayoutSettings.GetLayoutMode();
        private TodoReminderApp.Models.AppForwardingSettings _appForwardingSettings = AppForwardingSettingsStore.Get();
        private string _appPackageSearchText = string.Empty;
        private string _appPackageCopyStatus = string.Empty;
        /// <summary>
        /// The payment channel code used when an order is created. The SelectedPaymentChannelOption
        /// setter keeps it in sync, and PaymentHintText and GetPaymentChannelDisplayName compare it
        /// with "wechat".
        /// </summary>
        private string _selectedPaymentChannelCode = "alipay";
        private string _membershipStatusTitle = string.Empty;
        private string _membershipStatusDescription = string.Empty;
        private string _membershipExpireText = string.Empty;
        private string _currentOrderStatusText = string.Empty;
        private string _currentOrderActionHint = string.Empty;
        private IReadOnlyList<TodoReminderApp.Models.SelectableOption> _paymentChannelOptions = Array.Empty<TodoReminderApp.Models.SelectableOption>();
        private IReadOnlyList<TodoReminderApp.Models.InstalledApplicationInfo> _installedApplications = Array.Empty<TodoReminderApp.Models.InstalledApplicationInfo>();
        private IReadOnlyCollection<string> _smsApplicationPackages = Array.Empty<string>();
        /// <summary>
        /// Package names checked in the open picker, compared without regard to case. Confirming
        /// copies them into the forwarding settings; closing replaces the set with an empty one,
        /// which throws the choices away.
        /// </summary>
        private HashSet<string> _pendingSelectedApplicationPackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Notification channel types that the community bootstrap marks as Pro-only. Tapping one
        /// of these as a non-Pro user shows the privilege prompt instead of opening the channel
        /// page.
        /// </summary>
        private HashSet<string> _restrictedNotificationChannelTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A quota built from the cached Pro flag until RefreshQuotaSummaryAsync fetches a real
        /// summary. The same default is used again if that fetch throws.
        /// </summary>
        private TodoReminderApp.Models.UserQuotaSummary _quotaSummary = TodoReminderApp.Models.UserQuotaSummary.CreateDefault(CurrentUserStore.GetIsPro());
        /// <summary>
        /// Display name of the channel that triggered the privilege prompt.
        /// NotificationChannelPrivilegePromptHelper.Build reads it each time a prompt text property
        /// is read.
        /// </summary>
        private string _notificationChannelPrivilegePromptChannelName = string.Empty;

        /// <summary>
        /// All dependencies are injected. The order of the body matters: commands are created
        /// first, then InitializeAiAccess loads local AI settings, then the language event and the
        /// always-on-top state are set up. RefreshLocalizedState runs last because it normalizes
        /// the AI settings and rebuilds the payment options and channel items.
        /// </summary>
        public PersonalViewModel(
            UserService userService,
            IAuthService authService,
            IApiService apiService,
            UserQuotaClientService userQuotaClientService,
            ExternalPaymentService externalPaymentService,
            PaymentPlatformService paymentPlatformService,
            CommunityService communityService,
            AiAccessService aiAccessService,
            AiTodoQuickAddService aiTodoQuickAddService)
        {
            _userService = userService;
            _authService = authService;
            _apiService = apiService;
            _userQuotaClientService = userQuotaClientService;
            _externalPaymentService = externalPaymentService;
            _paymentPlatformService = paymentPlatformService;
            _communityService = communityService;
            _aiAccessService = aiAccessService;
            _aiTodoQuickAddService = aiTodoQuickAddService;

            // The parameterless SaveSettingsAsync overload saves with a success alert.
            // SaveReminderSettingsSilentlyAsync is the silent variant.
            SaveCommand = new Command(async () => await SaveSettingsAsync());
            ManageNotificationChannelsCommand = new Command(OpenNotificationChannelPicker);
            SendNotificationChannelTestCommand = new Command(async () => await SendNotificationChannelTestAsync());
            CloseNotificationChannelPickerCommand = new Command(CloseNotificationChannelPicker);
            CloseNotificationChannelPrivilegePromptCommand = new Command(CloseNotificationChannelPrivilegePrompt);
            OpenNotificationChannelCommand = new Command<NotificationChannelListItem>(async item => await OpenNotificationChannelAsync(item));
            OpenNotificationChannelPrivilegePlansCommand = new Command(async () => await OpenNotificationChannelPrivilegePlansAsync());
            OpenInstalledApplicationPickerCommand = new Command(async () => await OpenInstalledApplicationPickerAsync());
            CloseInstalledApplicationPickerCommand = new Command(CloseInstalledApplicationPicker);
            ConfirmInstalledApplicationPickerCommand = new Command(ConfirmInstalledApplicationSelection);
            // Only changes the language. The refresh of every label happens in OnLanguageChanged,
            // which the localizer raises.
            ChangeLanguageCommand = new Command<string>(code => _localizer.SetLanguage(code));
            SetTodoDisplayLayoutCommand = new Command<string>(SetTodoDisplayLayout);
            PurchaseProCommand = new Command<string>(async planId => await CreateProOrderAsync(planId));
            RefreshPaymentStatusCommand = new Command(async () => await RefreshPaymentStatusAsync());
            ReopenPaymentLinkCommand = new Command(async () => await ReopenPaymentLinkAsync());
            OpenAppNotificationAccessCommand = new Command(OpenAppNotificationAccess);
            CopyInstalledAppPackageCommand = new Command<TodoReminderApp.Models.AppPackageListItem>(async item => await CopyInstalledAppPackageAsync(item));
            CopyInviteCodeCommand = new Command(async () => await CopyInviteCodeAsync());

            // Must run before RefreshLocalizedState. RefreshAiLocalizedState normalizes
            // _aiAccessSettings and re-selects the protocol option, and both are only loaded here.
            InitializeAiAccess();

            _localizer.LanguageChanged += OnLanguageChanged;
            _isWindowAlwaysOnTop = LoadWindowAlwaysOnTop();
            // The Windows window helper raises this when pinning changes outside this view model.
            // OnAlwaysOnTopChanged moves the update onto the main thread.
            TodoReminderApp.Platforms.Windows.WindowExtensions.AlwaysOnTopChanged += OnAlwaysOnTopChanged;
            RefreshLocalizedState();
        }

        /// <summary>
        /// Each read builds a new array with new option instances. Code that restores a selection
        /// (PopulateAiProviderEditor, RefreshAiLocalizedState) matches on Code rather than by
        /// reference.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<TodoReminderApp.Models.SelectableOption> AiProtocolOptions => new[]
        {
            new TodoReminderApp.Models.SelectableOption { Code = "openai_compatible", DisplayName = _localizer.IsEnglish ? "OpenAI-Compatible" : "OpenAI 兼容" },
            new TodoReminderApp.Models.SelectableOption { Code = "anthropic", DisplayName = "Anthropic" },
            new TodoReminderApp.Models.SelectableOption { Code = "gemini", DisplayName = "Gemini" }
        };

        /// <summary>
        /// These commands have private setters and the null-forgiving initializer because
        /// InitializeAiAccess assigns them, not the constructor body. They stay null until that
        /// call has run.
        /// </summary>
        public ICommand ManageAiAccessCommand { get; private set; } = null!;
        public ICommand CloseAiProviderPickerCommand { get; private set; } = null!;
        public ICommand OpenAiProviderCommand { get; private set; } = null!;
        public ICommand AddCustomAiProviderCommand { get; private set; } = null!;
        public ICommand SelectAiAccessScopeCommand { get; private set; } = null!;
        public ICommand CloseAiProviderEditorCommand { get; private set; } = null!;
        public ICommand SaveAiProviderCommand { get; private set; } = null!;
        public ICommand DeleteAiProviderCommand { get; private set; } = null!;
        public ICommand RunAiTodoTestCommand { get; private set; } = null!;

        public ICommand SaveCommand { get; }
        public ICommand ManageNotificationChannelsCommand { get; }
        public ICommand SendNotificationChannelTestCommand { get; }
        public ICommand CloseNotificationChannelPickerCommand { get; }
        public ICommand CloseNotificationChannelPrivilegePromptCommand { get; }
        public ICommand OpenNotificationChannelCommand { get; }
        public ICommand OpenNotificationChannelPrivilegePlansCommand { get; }
        public ICommand OpenInstalledApplicationPickerCommand { get; }
        public ICommand CloseInstalledApplicationPickerCommand { get; }
        public ICommand ConfirmInstalledApplicationPickerCommand { get; }
        public ICommand ChangeLanguageCommand { get; }
        public ICommand SetTodoDisplayLayoutCommand { get; }
        public ICommand PurchaseProCommand { get; }
        public ICommand RefreshPaymentStatusCommand { get; }
        public ICommand ReopenPaymentLinkCommand { get; }
        public ICommand OpenAppNotificationAccessCommand { get; }
        public ICommand CopyInstalledAppPackageCommand { get; }
        public ICommand CopyInviteCodeCommand { get; }

        /// <summary>
        /// Rebuilt by RefreshNotificationChannelPickerItems, which clears the collection and
        /// refills it from NotificationChannelCatalog on each language change.
        /// </summary>
        public ObservableCollection<NotificationChannelListItem> NotificationChannelPickerItems { get; } = new();

        /// <summary>
        /// The filtered rows shown in the app picker. RefreshInstalledApplicationItems clears and
        /// refills it whenever the search text, the filters or the selection source change.
        /// </summary>
        public ObservableCollection<TodoReminderApp.Models.AppPackageListItem> InstalledApplicationItems { get; } = new();

        public bool IsAiProviderPickerVisible
        {
            get => _isAiProviderPickerVisible;
            set => SetProperty(ref _isAiProviderPickerVisible, value);
        }

        public bool IsAiProviderEditorVisible
        {
            get => _isAiProviderEditorVisible;
            set => SetProperty(ref _isAiProviderEditorVisible, value);
        }

        public bool IsAiTestRunning
        {
            get => _isAiTestRunning;
            set => SetProperty(ref _isAiTestRunning, value);
        }

        public string AiAccessTitle
            => _localizer.IsEnglish ? "AI Access" : "AI 接入";

        public string AiAccessDescription
            => _localizer.IsEnglish
                ? "Configure an AI provider and turn natural-language descriptions into reminder todos."
                : "配置 AI 供应商，把自然语言描述解析成可提醒的待办事项。";

        public string AiAccessButtonText
            => _localizer.IsEnglish
                ? "Manage AI Access"
                : "管理 AI 接入设置";

        public string AiAccessTestButtonText
            => _localizer.IsEnglish
                ? "Add Test"
                : "添加测试";

        /// <summary>
        /// Built again on each read from the runtime settings. Code that changes those settings
        /// raises PropertyChanged for AiAccessSummary itself.
        /// </summary>
        public string AiAccessSummary => BuildAiAccessSummary();

        public System.Collections.ObjectModel.ObservableCollection<TodoReminderApp.Models.AiProviderListItem> AiProviderItems { get; } = new();

        /// <summary>
        /// Read-only for bindings. The value comes from RefreshAiAccessSourceState, which also
        /// raises this property's change.
        /// </summary>
        public bool IsAiManagedToggleVisible => _isAiManagedToggleVisible;

        /// <summary>
        /// The setter only stores the flag. Applying it to Settings, reloading the AI sets and
        /// uploading happen in HandleManagedAiDefaultChangedAsync.
        /// </summary>
        public bool UseManagedAiDefault
        {
            get => _useManagedAiDefault;
            set => SetProperty(ref _useManagedAiDefault, value);
        }

        public string AiManagedToggleTitle
            => _localizer.IsEnglish
                ? "Use admin default AI channel"
                : "使用管理员默认 AI 渠道";

        public string AiManagedToggleDescription
            => _localizer.IsEnglish
                ? "Turn this on to use the administrator's default AI channel. Turn it off to use only your own configuration."
                : "开启后使用管理员提供的默认 AI 渠道，关闭后仅使用你自己的配置。";

        public string AiProviderPickerTitle
            => _localizer.IsEnglish
                ? "Choose AI Provider"
                : "选择 AI 渠道";

        /// <summary>
        /// The subtitle follows the current scope. Any scope not listed, which in practice is
        /// Personal, gets the personal text. SelectAiAccessScope and EnsureAiScopeAvailable raise
        /// this property when the scope may have changed.
        /// </summary>
        public string AiProviderPickerSubtitle
            => _currentAiAccessScope switch
            {
                TodoReminderApp.Models.AiAccessScope.AdminAllUsers => _localizer.IsEnglish
                    ? "Default AI channels for every account that has not configured its own provider yet."
                    : "为所有尚未单独配置 AI 渠道的账号提供默认渠道。",
                TodoReminderApp.Models.AiAccessScope.AdminProUsers => _localizer.IsEnglish
                    ? "Additional default AI channels that only apply to Pro and admin accounts."
                    : "仅对 Pro 与管理员账号生效的默认 AI 渠道。",
                _ => _localizer.IsEnglish
                    ? "Manage your own AI providers and quick-add entry."
                    : "管理你自己的 AI 供应商与快捷添加入口。"
            };

        public string AiProviderPickerCloseText
            => _localizer.IsEnglish
                ? "Close"
                : "关闭";

        public string AddCustomAiProviderButtonText
            => _localizer.IsEnglish
                ? "Add Custom Provider"
                : "添加自定义供应商";

        /// <summary>
        /// Only admins see the scope selector. This matches the clamp to Personal that non-admins
        /// get in SelectAiAccessScope.
        /// </summary>
        public bool IsAiScopeSelectorVisible => IsAdminUser;

        public string AiScopePersonalText
            => _localizer.IsEnglish ? "My Channels" : "我的渠道";

        public string AiScopeAllUsersText
            => _localizer.IsEnglish ? "All Users Default" : "全体用户默认";

        public string AiScopeProUsersText
            => _localizer.IsEnglish ? "Pro Default" : "Pro 默认";

        public bool IsAiPersonalScopeSelected => _currentAiAccessScope == TodoReminderApp.Models.AiAccessScope.Personal;
        public bool IsAiAllUsersScopeSelected => _currentAiAccessScope == TodoReminderApp.Models.AiAccessScope.AdminAllUsers;
        public bool IsAiProUsersScopeSelected => _currentAiAccessScope == TodoReminderApp.Models.AiAccessScope.AdminProUsers;

        /// <summary>
        /// An existing provider Id gives the settings title; a blank Id (a new provider) gives the
        /// creation title.
        /// </summary>
        public string AiProviderEditorTitle
            => !string.IsNullOrWhiteSpace(_editingAiProviderId)
                ? _localizer.IsEnglish ? "Provider Settings" : "供应商设置"
                : _localizer.IsEnglish ? "New Provider" : "新增供应商";

        public string AiProviderEditorSaveText
            => _localizer.IsEnglish ? "Save Provider" : "保存供应商";

        public string AiProviderEditorDeleteText
            => _localizer.IsEnglish ? "Delete Custom Provider" : "删除自定义供应商";

        /// <summary>
        /// Deleting requires a custom provider that already has an Id. DeleteCurrentAiProvider
        /// repeats the same test, so the command does nothing even if the view calls it while this
        /// is false.
        /// </summary>
        public bool CanDeleteCurrentAiProvider => !_editingAiProviderIsBuiltIn && !string.IsNullOrWhiteSpace(_editingAiProviderId);
        public bool IsEditingCustomAiProvider => !_editingAiProviderIsBuiltIn;

        public string AiProviderNameLabel
            => _localizer.IsEnglish ? "Display Name" : "显示名称";

        public string AiProviderProtocolLabel
            => _localizer.IsEnglish ? "Protocol" : "协议";

        public string AiProviderBaseUrlLabel
            => _localizer.IsEnglish ? "Base URL" : "接口地址";

        public string AiProviderApiKeyLabel => "API Key";

        public string AiProviderModelLabel
            => _localizer.IsEnglish ? "Model" : "模型";

        public string AiProviderPromptLabel
            => _localizer.IsEnglish ? "Custom Prompt" : "自定义 Prompt";

        public string AiCommonConfigTitle
            => _localizer.IsEnglish ? "Common Config" : "通用配置";

        public string AiCommonConfigHint
            => _localizer.IsEnglish
                ? "Apply a shared config snippet to enabled providers. JSON, TOML, or raw text are all accepted."
                : "给启用的供应商应用共享配置片段，支持 JSON、TOML 或原始文本，再按供应商继续微调。";

        public string AiProviderCustomConfigTitle
            => _localizer.IsEnglish ? "Custom Provider Config" : "自定义供应商配置";

        public string AiProviderCustomConfigHint
            => _localizer.IsEnglish
                ? "Write provider-specific config here. JSON snippets can affect request overrides; TOML/raw text are kept for tuning and reference. Claude-compatible gateways also support api_format, api_key_field, is_full_url, preferred_auth_method, and optional custom headers."
                : "这里可填写供应商专属配置；JSON 片段会参与请求覆盖，TOML 或原始文本会保留用于记录、修改和微调。Claude / Anthropic 兼容网关还支持 api_format、api_key_field、is_full_url、preferred_auth_method，以及追加自定义请求头。";

        public string AiProviderEffectiveConfigTitle
            => _localizer.IsEnglish ? "Effective Config Preview" : "最终配置预览";

        public string AiProviderUseCommonConfigLabel
            => _localizer.IsEnglish ? "Apply common config" : "应用通用配置";

        public string AiProviderEnabledLabel
            => _localizer.IsEnglish ? "Enable this provider" : "启用当前供应商";

        public string AiProviderSelectedLabel
            => _localizer.IsEnglish ? "Use as current provider" : "设为当前渠道";

        public string EditingAiProviderDisplayName
        {
            get => _editingAiProviderDisplayName;
            set => SetProperty(ref _editingAiProviderDisplayName, value);
        }

        public string EditingAiProviderDescription
        {
            get => _editingAiProviderDescription;
            set => SetProperty(ref _editingAiProviderDescription, value);
        }

        public string EditingAiProviderBaseUrl
        {
            get => _editingAiProviderBaseUrl;
            set => SetProperty(ref _editingAiProviderBaseUrl, value);
        }

        public string EditingAiProviderApiKey
        {
            get => _editingAiProviderApiKey;
            set => SetProperty(ref _editingAiProviderApiKey, value);
        }

        public string EditingAiProviderModel
        {
            get => _editingAiProviderModel;
            set => SetProperty(ref _editingAiProviderModel, value);
        }

        public string EditingAiProviderCustomPrompt
        {
            get => _editingAiProviderCustomPrompt;
            set => SetProperty(ref _editingAiProviderCustomPrompt, value);
        }

        /// <summary>
        /// Both config text setters and the common-config toggle rebuild the effective preview, but
        /// only when the value actually changed.
        /// </summary>
        public string AiCommonConfigJson
        {
            get => _aiCommonConfigJson;
            set
            {
                if (!SetProperty(ref _aiCommonConfigJson, value))
                {
                    return;
                }

                RefreshAiEffectiveConfigPreview();
            }
        }

        public string EditingAiProviderCustomConfigJson
        {
            get => _editingAiProviderCustomConfigJson;
            set
            {
                if (!SetProperty(ref _editingAiProviderCustomConfigJson, value))
                {
                    return;
                }

                RefreshAiEffectiveConfigPreview();
            }
        }

        public string EditingAiProviderEffectiveConfigPreview
        {
            get => _editingAiProviderEffectiveConfigPreview;
            set => SetProperty(ref _editingAiProviderEffectiveConfigPreview, value);
        }

        public bool EditingAiProviderUseCommonConfig
        {
            get => _editingAiProviderUseCommonConfig;
            set
            {
                if (!SetProperty(ref _editingAiProviderUseCommonConfig, value))
                {
                    return;
                }

                RefreshAiEffectiveConfigPreview();
            }
        }

        public bool EditingAiProviderEnabled
        {
            get => _editingAiProviderEnabled;
            set => SetProperty(ref _editingAiProviderEnabled, value);
        }

        public bool EditingAiProviderSelected
        {
            get => _editingAiProviderSelected;
            set => SetProperty(ref _editingAiProviderSelected, value);
        }

        public TodoReminderApp.Models.SelectableOption SelectedAiProtocolOption
        {
            get => _selectedAiProtocolOption;
            set => SetProperty(ref _selectedAiProtocolOption, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public bool IsCreatingPayment
        {
            get => _isCreatingPayment;
            set => SetProperty(ref _isCreatingPayment, value);
        }

        public bool IsSendingNotificationChannelTest
        {
            get => _isSendingNotificationChannelTest;
            set => SetProperty(ref _isSendingNotificationChannelTest, value);
        }

        /// <summary>
        /// CanReopenPaymentLink depends on this flag, so its change is raised together with it.
        /// </summary>
        public bool IsOpeningPayment
        {
            get => _isOpeningPayment;
            set
            {
                if (SetProperty(ref _isOpeningPayment, value))
                {
                    OnPropertyChanged(nameof(CanReopenPaymentLink));
                }
            }
        }

        /// <summary>
        /// Assigning a new user pushes it to the quota service, raises every property derived from
        /// the user, and recomputes the membership texts. It also forces the AI scope back to
        /// Personal if the new user is not an admin.
        /// </summary>
        public TodoReminderApp.Models.User? User
        {
            get => _user;
            set
            {
                if (!SetProperty(ref _user, value))
                {
                    return;
                }

                _userQuotaClientService.UpdateFromUser(value);
                OnPropertyChanged(nameof(IsAdminUser));
                OnPropertyChanged(nameof(IsProUser));
                OnPropertyChanged(nameof(WelcomeUserText));
                OnPropertyChanged(nameof(InviteCodeLineText));
                OnPropertyChanged(nameof(InvitePointHintText));
                RefreshMembershipState();
                EnsureAiScopeAvailable();
            }
        }

        public TodoReminderApp.Models.UserSettings? Settings
        {
            get => _settings;
            set => SetProperty(ref _settings, value);
        }

        public IReadOnlyList<TodoReminderApp.Models.SelectableOption> PaymentChannelOptions
        {
            get => _paymentChannelOptions;
            private set => SetProperty(ref _paymentChannelOptions, value);
        }

        /// <summary>
        /// Only a real, non-null option updates _selectedPaymentChannelCode and the payment hint.
        /// Assigning null keeps the previous channel code.
        /// </summary>
        public TodoReminderApp.Models.SelectableOption? SelectedPaymentChannelOption
        {
            get => _selectedPaymentChannelOption;
            set
            {
                if (SetProperty(ref _selectedPaymentChannelOption, value) && value != null)
                {
                    _selectedPaymentChannelCode = value.Code;
                    OnPropertyChanged(nameof(PaymentHintText));
                }
            }
        }

        /// <summary>
        /// Empty when no user name is known, so the welcome line can collapse.
        /// </summary>
        public string WelcomeUserText
            => !string.IsNullOrWhiteSpace(User?.UserName)
                ? _localizer.Format("Profile_WelcomeFormat", User!.UserName)
                : string.Empty;

        public string InviteCodeLineText
        {
            get
            {
                // Shows "--" while the user or the invite code is missing, so the line keeps its
                // shape before LoadData finishes.
                var inviteCode = !string.IsNullOrWhiteSpace(User?.InviteCode) ? User!.InviteCode : "--";
                return _localizer.IsEnglish ? "My invite code: " + inviteCode : "我的邀请码：" + inviteCode;
            }
        }

        public string CopyInviteCodeButtonText
            => _localizer.IsEnglish ? "Copy" : "复制";

        public string RedeemCenterButtonText
            => _localizer.IsEnglish ? "Redemption Center" : "兑换中心";

        public string InvitePointHintText
            => _localizer.IsEnglish
                ? $"Current balance: {User?.ProExchangePointBalance ?? 0} day points"
                : $"当前兑换点：{User?.ProExchangePointBalance ?? 0} 天";

        public bool IsChineseSelected => _localizer.IsChinese;

        public bool IsEnglishSelected => _localizer.IsEnglish;

        public string ChineseLanguageLabel => "中文";

        public string EnglishLanguageLabel => "English";

        /// <summary>
        /// Desktop window options are shown only on WinUI. The always-on-top calls go through the
        /// Windows window helper.
        /// </summary>
        public bool IsDesktopWindowSettingsVisible => DeviceInfo.Current.Platform == DevicePlatform.WinUI;

        public string DesktopWindowSettingsTitle
            => _localizer.IsEnglish ? "Desktop Window" : "桌面窗口";

        public string WindowAlwaysOnTopLabel
            => _localizer.IsEnglish ? "Keep window on top" : "窗口置顶";

        public string WindowAlwaysOnTopHint
            => _localizer.IsEnglish
                ? "Keep the main window above other windows on this device."
                : "让主窗口始终显示在其他窗口上方。";

        public string NotificationChannelsTitle
            => _localizer.IsEnglish ? "Notification Channels" : "通知渠道";

        public string NotificationChannelsDescription
            => _localizer.IsEnglish
                ? "Choose where reminders should go after the built-in app notification."
                : "选择提醒在应用内通知之外，还要转发到哪些渠道。";

        public string NotificationChannelsButtonText
            => _localizer.IsEnglish ? "Manage Channels" : "管理通知渠道";

        public string NotificationChannelsTestButtonText => _localizer.Get("Test_Send");

        public string NotificationChannelsSummary => BuildNotificationChannelsSummary();

        public string NotificationChannelPickerTitle
            => _localizer.IsEnglish ? "Select A Channel" : "选择通知渠道";

        public string NotificationChannelPickerCloseText
            => _localizer.IsEnglish ? "Close" : "关闭";

        public bool IsNotificationChannelPrivilegePromptVisible
        {
            get => _isNotificationChannelPrivilegePromptVisible;
            set => SetProperty(ref _isNotificationChannelPrivilegePromptVisible, value);
        }

        /// <summary>
        /// Each prompt property builds the full prompt content again through the helper and takes
        /// one field of it. RaiseNotificationChannelPrivilegePromptPropertyChanges refreshes all
        /// five together.
        /// </summary>
        public string NotificationChannelPrivilegePromptEyebrow => BuildNotificationChannelPrivilegePrompt().Eyebrow;

        public string NotificationChannelPrivilegePromptTitle => BuildNotificationChannelPrivilegePrompt().Title;

        public string NotificationChannelPrivilegePromptMessage => BuildNotificationChannelPrivilegePrompt().Message;

        public string NotificationChannelPrivilegePromptPrimaryText => BuildNotificationChannelPrivilegePrompt().PrimaryText;

        public string NotificationChannelPrivilegePromptSecondaryText => BuildNotificationChannelPrivilegePrompt().SecondaryText;

        public bool IsInstalledApplicationPickerVisible
        {
            get => _isInstalledApplicationPickerVisible;
            set => SetProperty(ref _isInstalledApplicationPickerVisible, value);
        }

        public string InstalledApplicationPickerTitle
            => _localizer.IsEnglish ? "Choose Apps" : "选择应用";

        public string InstalledApplicationPickerCloseText
            => _localizer.IsEnglish ? "Cancel" : "取消";

        public string InstalledApplicationPickerConfirmText
            => _localizer.IsEnglish ? "Confirm" : "确定";

        public bool IsAdminUser => User?.IsAdmin ?? false;

        /// <summary>
        /// Pro is granted by the user's own flag, by admin status, or by the flag cached in
        /// CurrentUserStore. The cached flag can grant Pro before User has loaded.
        /// </summary>
        public bool IsProUser => (User?.IsPro ?? false) || (User?.IsAdmin ?? false) || CurrentUserStore.GetIsPro();

        /// <summary>
        /// App notification forwarding is shown only on Android and only to Pro (or admin) users.
        /// </summary>
        public bool IsAppForwardingSectionVisible => IsAndroidPlatform() && IsProUser;

        /// <summary>
        /// The permission status text is derived from this flag, so its change is raised alongside.
        /// </summary>
        public bool HasNotificationListenerAccess
        {
            get => _hasNotificationListenerAccess;
            private set
            {
                if (SetProperty(ref _hasNotificationListenerAccess, value))
                {
                    OnPropertyChanged(nameof(AppForwardingPermissionStatus));
                }
            }
        }

        /// <summary>
        /// The loading flag changes the empty-list text and the SMS package status, so both are
        /// raised when it flips.
        /// </summary>
        public bool IsInstalledAppListLoading
        {
            get => _isInstalledAppListLoading;
            private set
            {
                if (SetProperty(ref _isInstalledAppListLoading, value))
                {
                    OnPropertyChanged(nameof(InstalledAppListEmptyText));
                    OnPropertyChanged(nameof(SmsApplicationPackageStatus));
                }
            }
        }

        /// <summary>
        /// These read-through properties expose flags of the stored forwarding settings.
        /// RaiseAppForwardingPropertyChanges refreshes them after each change.
        /// </summary>
        public bool IsAppForwardingEnabled => _appForwardingSettings.Enabled;

        public bool IsAppForwardingAutoDismissEnabled => _appForwardingSettings.AutoDismissNotifications;

        public bool IsAppForwardingOnlyWhenLocked => _appForwardingSettings.OnlyWhenLocked;

        public bool IsOnlyForwardSmsApplicationsEnabled => _appForwardingSettings.OnlyForwardSmsApplications;

        public bool IsForwardSelectedApplicationsEnabled => _appForwardingSettings.ForwardSelectedApplicationsOnly;

        public string AppForwardingTitle => _localizer.Get("Profile_AppForwardingTitle");

        public string AppForwardingDescription
            => _localizer.IsEnglish
                ? "Reuse the configured notification channels above to forward app notifications. You can keep forwarding all apps, only SMS apps, or a selected package whitelist."
                : "复用上方已配置的通知渠道转发应用通知。可按全部应用、仅短信应用，或指定包名白名单进行筛选。";

        public string AppForwardingEnableLabel => _localizer.Get("Profile_AppForwardingEnable");

        public string AppForwardingPermissionButtonText => _localizer.Get("Profile_AppForwardingPermissionButton");

        public string AppForwardingPermissionStatus
            => HasNotificationListenerAccess
                ? _localizer.Get("Profile_AppForwardingPermissionGranted")
                : _localizer.Get("Profile_AppForwardingPermissionMissing");

        public string AppForwardingAutoDismissLabel => _localizer.Get("Profile_AppForwardingAutoDismiss");

        public string AppForwardingOnlyLockedLabel => _localizer.Get("Profile_AppForwardingOnlyLocked");

        public string OnlyForwardSmsApplicationsLabel
            => _localizer.IsEnglish ? "Only Forward SMS Apps" : "仅转发短信广播";

        public string OnlyForwardSmsApplicationsDescription
            => _localizer.IsEnglish
                ? "When enabled, the app forwards SMS broadcasts and only keeps notifications from the default SMS application package."
                : "开启后，应用通知转发将只保留短信应用包名对应的消息通知。";

        public string SmsApplicationPackageStatus => BuildSmsApplicationPackageStatus();

        public string ForwardSelectedApplicationsLabel
            => _localizer.IsEnglish ? "Forward Specific Apps" : "转发指定应用";

        public string ForwardSelectedApplicationsDescription
            => _localizer.IsEnglish
                ? "Enable a whitelist and forward only the checked user apps or system apps below."
                : "开启后，将只转发下方勾选的用户应用或系统应用通知。";

        public string ManageSelectedApplicationsButtonText
            => _localizer.IsEnglish ? "Choose Apps" : "选择应用";

        public string AppForwardingChannelReuseHint
            => _localizer.IsEnglish
                ? "All forwarding modes reuse the existing notification channels. The specific-app mode matches by package name."
                : "所有应用转发模式都会复用现有通知渠道；“转发指定应用”会按包名白名单进行匹配。";

        public string AppPackageQueryTitle
            => _localizer.IsEnglish ? "Installed App List" : "应用列表";

        public string AppPackageQueryDescription
            => _localizer.IsEnglish
                ? "Search installed apps by name or package. Tap an app row to copy its package name, and check items to add them into the forwarding whitelist."
                : "支持按应用名或包名查询本机应用，点按应用条目可复制包名，勾选后会加入指定应用转发白名单。";

        public string AppPackageSearchPlaceholder
            => _localizer.IsEnglish ? "Search app name or package" : "搜索应用名或包名";

        public string UserApplicationsFilterLabel
            => _localizer.IsEnglish ? "User Apps" : "用户应用";

        public string SystemApplicationsFilterLabel
            => _localizer.IsEnglish ? "System Apps" : "系统应用";

        public string SelectedApplicationSummary => BuildSelectedApplicationSummary();

        public string InstalledAppListEmptyText => BuildInstalledAppListEmptyText();

        public bool HasAppPackageCopyStatus => !string.IsNullOrWhiteSpace(AppPackageCopyStatus);

        public string AppPackageCopyStatus
        {
            get => _appPackageCopyStatus;
            private set
            {
                if (SetProperty(ref _appPackageCopyStatus, value))
                {
                    OnPropertyChanged(nameof(HasAppPackageCopyStatus));
                }
            }
        }

        /// <summary>
        /// Typing in the search box refilters the list immediately through
        /// RefreshInstalledApplicationItems.
        /// </summary>
        public string AppPackageSearchText
        {
            get => _appPackageSearchText;
            set
            {
                if (SetProperty(ref _appPackageSearchText, value))
                {
                    RefreshInstalledApplicationItems();
                }
            }
        }

        /// <summary>
        /// Toggling either type filter refilters the list. With both off, no row matches and
        /// BuildInstalledAppListEmptyText explains why.
        /// </summary>
        public bool ShowUserInstalledApplications
        {
            get => _showUserInstalledApplications;
            set
            {
                if (SetProperty(ref _showUserInstalledApplications, value))
                {
                    RefreshInstalledApplicationItems();
                }
            }
        }

        public bool ShowSystemInstalledApplications
        {
            get => _showSystemInstalledApplications;
            set
            {
                if (SetProperty(ref _showSystemInstalledApplications, value))
                {
                    RefreshInstalledApplicationItems();
                }
            }
        }

        public bool IsNotificationChannelPickerVisible
        {
            get => _isNotificationChannelPickerVisible;
            set => SetProperty(ref _isNotificationChannelPickerVisible, value);
        }

        public TodoReminderApp.Models.TodoDisplayLayoutMode SelectedTodoDisplayLayoutMode
        {
            get => _selectedTodoDisplayLayoutMode;
            set
            {
                if (!SetProperty(ref _selectedTodoDisplayLayoutMode, value))
                {
                    return;
                }

                TodoDisplayLayoutSettings.SetLayoutMode(value);
                OnPropertyChanged(nameof(IsClassicTodoLayout));
                OnPropertyChanged(nameof(IsTimepageTodoLayout));
                OnPropertyChanged(nameof(ClassicTodoLayoutStatusText));
                OnPropertyChanged(nameof(TimepageTodoLayoutStatusText));
            }
        }

        public bool IsClassicTodoLayout => SelectedTodoDisplayLayoutMode == TodoReminderApp.Models.TodoDisplayLayoutMode.Classic;

        public bool IsTimepageTodoLayout => SelectedTodoDisplayLayoutMode == TodoReminderApp.Models.TodoDisplayLayoutMode.Timepage;

        public string TodoLayoutEnabledText
            => _localizer.IsEnglish ? "Enabled" : "已启用";

        public string TodoLayoutDisabledText
            => _localizer.IsEnglish ? "Disabled" : "未启用";

        public string ClassicTodoLayoutStatusText => IsClassicTodoLayout ? TodoLayoutEnabledText : TodoLayoutDisabledText;

        public string TimepageTodoLayoutStatusText => IsTimepageTodoLayout ? TodoLayoutEnabledText : TodoLayoutDisabledText;

        public string TodoDisplayLayoutTitle
            => _localizer.IsEnglish ? "Todo layout display" : "待办事项布局显示";

        public string TodoDisplayLayoutDescription
            => _localizer.IsEnglish
                ? "Choose between the paged list and the new Timepage-inspired calendar layout."
                : "在分页列表和新版Timepage日历布局之间切换。";

        public string TodoLayoutClassicLabel
            => _localizer.IsEnglish ? "Classic list" : "经典列表";

        public string TodoLayoutClassicHint
            => _localizer.IsEnglish
                ? "Keep the existing card list, filters, and pagination behavior."
                : "保留现有卡片列表、筛选和分页逻辑。";

        public string TodoLayoutTimepageLabel
            => _localizer.IsEnglish ? "Timepage" : "Timepage 新版";

        public string TodoLayoutTimepageHint
            => _localizer.IsEnglish
                ? "Use a heat map, timeline, and day view inspired by Timepage."
                : "使用参考 Timepage 的热力图、时间轴和日视图布局。";

        /// <summary>
        /// A changed value is applied to the window straight away. OnAlwaysOnTopChanged writes the
        /// field directly instead, so changes that come from the window are not applied back to it.
        /// </summary>
        public bool IsWindowAlwaysOnTop
        {
            get => _isWindowAlwaysOnTop;
            set
            {
                if (SetProperty(ref _isWindowAlwaysOnTop, value))
                {
                    ApplyWindowAlwaysOnTop(value);
                }
            }
        }

        /// <summary>
        /// Picks the hint in a fixed order. Desktop gets the QR hint whatever the channel. On other
        /// platforms the "wechat" code gets its own hint, and any other channel gets the in-app or
        /// the browser hint depending on where the payment page opens.
        /// </summary>
        public string PaymentHintText
        {
            get
            {
                if (_paymentPlatformService.IsDesktopPlatform)
                {
                    return _localizer.Get("Plans_PCQrHint");
                }

                if (_selectedPaymentChannelCode == "wechat")
                {
                    return _localizer.Get("Plans_WeChatHint");
                }

                return _paymentPlatformService.ShouldOpenPaymentInAppWebView(_selectedPaymentChannelCode)
                    ? _localizer.Get("Plans_AlipayInAppHint")
                    : _localizer.Get("Plans_AlipayHint");
            }
        }

        public string MembershipStatusTitle
        {
            get => _membershipStatusTitle;
            set => SetProperty(ref _membershipStatusTitle, value);
        }

        /// <summary>
        /// The Has* flags let the view hide empty lines, so each text setter raises its flag when
        /// it changes.
        /// </summary>
        public string MembershipStatusDescription
        {
            get => _membershipStatusDescription;
            set
            {
                if (SetProperty(ref _membershipStatusDescription, value))
                {
                    OnPropertyChanged(nameof(HasMembershipStatusDescription));
                }
            }
        }

        public bool HasMembershipStatusDescription => !string.IsNullOrWhiteSpace(MembershipStatusDescription);

        public string MembershipExpireText
        {
            get => _membershipExpireText;
            set
            {
                if (SetProperty(ref _membershipExpireText, value))
                {
                    OnPropertyChanged(nameof(HasMembershipExpireText));
                }
            }
        }

        public bool HasMembershipExpireText => !string.IsNullOrWhiteSpace(MembershipExpireText);

        /// <summary>
        /// Three visibility and availability properties depend on the QR source, so they are raised
        /// whenever it changes.
        /// </summary>
        public HtmlWebViewSource? CurrentPaymentQrSource
        {
            get => _currentPaymentQrSource;
            set
            {
                if (!SetProperty(ref _currentPaymentQrSource, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(IsPaymentQrVisible));
                OnPropertyChanged(nameof(CanSavePaymentQr));
                OnPropertyChanged(nameof(CanOpenWeChatScanner));
            }
        }

        public UrlWebViewSource? InAppPaymentWebViewSource
        {
            get => _inAppPaymentWebViewSource;
            set => SetProperty(ref _inAppPaymentWebViewSource, value);
        }

        public bool HasCurrentPayment => _currentPayment != null;

        /// <summary>
        /// The QR code is shown only for an order that is neither paid nor closed and that actually
        /// has a QR source. Saving the QR image has the same condition.
        /// </summary>
        public bool IsPaymentQrVisible
            => _currentPayment != null
                && !_currentPayment.IsPaid
                && !_currentPayment.IsClosed
                && CurrentPaymentQrSource is not null;

        public bool CanSavePaymentQr => IsPaymentQrVisible;

        public bool CanOpenWeChatScanner
            => _currentPayment != null
                && IsPaymentQrVisible
                && _paymentPlatformService.CanOpenWeChatScanner(_currentPayment.ChannelCode);

        /// <summary>
        /// Reopening applies to link-based orders only: an unpaid, unclosed order whose channel
        /// does not use a QR code, while no link is being opened.
        /// </summary>
        public bool CanReopenPaymentLink
            => _currentPayment != null
                && !_currentPayment.IsPaid
                && !_currentPayment.IsClosed
                && !IsOpeningPayment
                && !_paymentPlatformService.ShouldDisplayPaymentQr(_currentPayment.ChannelCode);

        /// <summary>
        /// Empty with no order. Otherwise the resource format takes three values in order: plan
        /// title, channel name and order Id.
        /// </summary>
        public string CurrentOrderSummary
            => _currentPayment == null
                ? string.Empty
                : _localizer.Format(
                    "Plans_OrderSummaryFormat",
                    GetPlanTitle(_currentPayment.Plan),
                    GetPaymentChannelDisplayName(_currentPayment.ChannelCode),
                    _currentPayment.Payment.OrderId);

        public string CurrentOrderStatusText
        {
            get => _currentOrderStatusText;
            set => SetProperty(ref _currentOrderStatusText, value);
        }

        public string CurrentOrderActionHint
        {
            get => _currentOrderActionHint;
            set => SetProperty(ref _currentOrderActionHint, value);
        }

        /// <summary>
        /// The page's load entry. It sets IsLoading, fetches the user and then the settings, and
        /// refreshes the forwarding and AI state from them. Any exception is only logged, and
        /// IsLoading is cleared in finally either way.
        /// </summary>
        public async Task LoadData()
        {
            IsLoading = true;
            try
            {
                // If the user-info call returns null, the auth service's current user is used
                // instead. The User setter then refreshes everything that depends on the user.
                var user = await _userService.GetUserInfoAsync() ?? await _authService.GetCurrentUserAsync();
                User = user;

                // A missing settings response leaves Settings null, so saving and syncing skip
                // instead of uploading default values.
                Settings = await _userService.GetUserSettingsAsync();
                // Only a loaded settings object updates the shared cache of the light flag and the
                // notification channels.
                if (Settings != null)
                {
                    UserSettingsCache.SetAppLight(Settings.AppLight);
                    UserSettingsCache.SetNotificationChannels(Settings.NotificationChannels);
                }

                RefreshMembershipState();
                // Reloads the forwarding settings from the local store before the SMS check below,
                // so that check reads the current flag.
                await RefreshAppForwardingStateAsync();
                // The installed-app list is loaded here only in SMS-only mode, where the SMS
                // package status depends on it.
                if (_appForwardingSettings.OnlyForwardSmsApplications)
                {
                    await EnsureInstalledApplicationsLoadedAsync();
                }

                // Must come after Settings is assigned. The editable and resolved AI sets are both
                // built from these settings, and TrySyncAiAccessSettingsToServerAsync compares
                // against them next.
                LoadAiAccessState(Settings);
                await TrySyncAiAccessSettingsToServerAsync();
                OnPropertyChanged(nameof(NotificationChannelsSummary));
            }
            catch (Exception ex)
            {
                await Console.Out.WriteLineAsync($"Personal page load failed: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Returns null when there is no current order. Otherwise the file name is the plan Id
        /// followed by a yyyyMMddHHmmss local timestamp, and saving is handed to the payment
        /// platform service.
        /// </summary>
        public async Task<string?> SaveCurrentQrImageAsync(byte[] imageBytes)
        {
            if (_currentPayment == null)
            {
                return null;
            }

            var fileName = $"todoreminder-pro-{_currentPayment.Plan.Id}-{DateTime.Now:yyyyMMddHHmmss}";
            return await _paymentPlatformService.SaveQrImageAsync(imageBytes, fileName);
        }

        public Task<bool> OpenWeChatScannerAsync()
            => _paymentPlatformService.OpenWeChatScannerAsync();

        /// <summary>
        /// Can be called when no loop is running: the null-conditional calls do nothing then.
        /// Clearing the field afterwards means a later start always creates a new source.
        /// </summary>
        public void StopPaymentStatusPolling()
        {
            _paymentPollingCts?.Cancel();
            _paymentPollingCts?.Dispose();
            _paymentPollingCts = null;
        }

        /// <summary>
        /// Saves without the success alert. A failed save still shows the error alert in
        /// SaveSettingsAsync(bool).
        /// </summary>
        public Task SaveReminderSettingsSilentlyAsync()
            => SaveSettingsAsync(false);

        public async Task HandleAppForwardingEnabledChangedAsync(bool enabled)
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Changes one flag in the forwarding settings, writes them to the store, and raises the
        /// derived properties. The only-when-locked handler below follows the same steps.
        /// </summary>
        public Task HandleAppForwardingAutoDismissChangedAsync(bool enabled)
        {
            _appForwardingSettings.AutoDismissNotifications = enabled;
            PersistAppForwardingSettings();
            RaiseAppForwardingPropertyChanges();
            return Task.CompletedTask;
        }

        public Task HandleAppForwardingOnlyWhenLockedChangedAsync(bool enabled)
        {
            _appForwardingSettings.OnlyWhenLocked = enabled;
            PersistAppForwardingSettings();
            RaiseAppForwardingPropertyChanges();
            return Task.CompletedTask;
        }

        public async Task HandleOnlyForwardSmsApplicationsChangedAsync(bool enabled)
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Turning on the selected-apps whitelist turns off SMS-only mode, so the two filters are
        /// not both on. The change is stored before the picker opens; turning the whitelist off
        /// closes the picker and discards any pending choices.
        /// </summary>
        public async Task HandleForwardSelectedApplicationsChangedAsync(bool enabled)
        {
            _appForwardingSettings.ForwardSelectedApplicationsOnly = enabled;
            if (enabled)
            {
                _appForwardingSettings.OnlyForwardSmsApplications = false;
            }

            PersistAppForwardingSettings();
            RaiseAppForwardingPropertyChanges();

            if (enabled)
            {
                await OpenInstalledApplicationPickerAsync();
                return;
            }

            CloseInstalledApplicationPicker();
        }

        /// <summary>
        /// Changes only the pending set. The stored settings change only when
        /// ConfirmInstalledApplicationSelection runs, so cancelling the picker leaves them as they
        /// were.
        /// </summary>
        public void UpdateSelectedForwardedApplication(TodoReminderApp.Models.AppPackageListItem item, bool isSelected)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.PackageName))
            {
                return;
            }

            if (isSelected)
            {
                _pendingSelectedApplicationPackages.Add(item.PackageName);
                return;
            }

            _pendingSelectedApplicationPackages.Remove(item.PackageName);
        }

        /// <summary>
        /// Copies the package name to the clipboard and sets a status line, which also makes
        /// HasAppPackageCopyStatus true. Rows without a package name are ignored.
        /// </summary>
        public async Task CopyInstalledAppPackageAsync(TodoReminderApp.Models.AppPackageListItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.PackageName))
            {
                return;
            }

            await PlatformClipboard.Default.SetTextAsync(item.PackageName);
            AppPackageCopyStatus = _localizer.IsEnglish
                ? "Package name copied: " + item.PackageName
                : "已复制包名：" + item.PackageName;
        }

        /// <summary>
        /// Copies the trimmed invite code and confirms it with an alert. A missing or blank code
        /// does nothing.
        /// </summary>
        public async Task CopyInviteCodeAsync()
        {
            var inviteCode = User?.InviteCode?.Trim();
            if (string.IsNullOrWhiteSpace(inviteCode))
            {
                return;
            }

            await PlatformClipboard.Default.SetTextAsync(inviteCode);
            await ShowAlertAsync(
                _localizer.IsEnglish ? "Copied" : "已复制",
                _localizer.IsEnglish ? "Invite code copied: " + inviteCode : "邀请码已复制：" + inviteCode);
        }

        /// <summary>
        /// Reloads the forwarding settings from the store and normalizes the selected applications:
        /// blank packages are dropped, entries are grouped by trimmed package name ignoring case,
        /// and a named entry is preferred. For example, {"com.a ", no name} and {"COM.A", "Alpha"}
        /// become one entry {"Alpha", "com.a"}, because the first trimmed key wins. The result is
        /// sorted by name and then by package.
        /// </summary>
        public async Task RefreshAppForwardingStateAsync()
        {
            _appForwardingSettings = AppForwardingSettingsStore.Get();
            _appForwardingSettings.SelectedApplicationPackages ??= new List<string>();
            _appForwardingSettings.SelectedApplications ??= new List<TodoReminderApp.Models.SelectedApplicationInfo>();

            var settingsChanged = false;
            HasNotificationListenerAccess = false;

            var normalizedApplications = _appForwardingSettings.SelectedApplications
                .Where(application => application != null && !string.IsNullOrWhiteSpace(application.PackageName))
                .GroupBy(application => application.PackageName.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    var preferred = group.FirstOrDefault(application => !string.IsNullOrWhiteSpace(application.AppName)) ?? group.First();
                    return new TodoReminderApp.Models.SelectedApplicationInfo
                    {
                        AppName = string.IsNullOrWhiteSpace(preferred.AppName) ? group.Key : preferred.AppName.Trim(),
                        PackageName = group.Key
                    };
                })
                .OrderBy(application => application.AppName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(application => application.PackageName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // When any application entries exist, the package list is taken from them. Otherwise
            // the stored package list is trimmed, deduplicated ignoring case and sorted on its
            // own.
            var normalizedPackages = normalizedApplications.Count > 0
                ? normalizedApplications.Select(application => application.PackageName).ToList()
                : _appForwardingSettings.SelectedApplicationPackages
                    .Where(packageName => !string.IsNullOrWhiteSpace(packageName))
                    .Select(packageName => packageName.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(packageName => packageName, StringComparer.OrdinalIgnoreCase)
                    .ToList();

            // The two lists are written back only when normalization changed them, so a plain
            // reload does not write to the store.
            if (!AreSelectedApplicationsEquivalent(_appForwardingSettings.SelectedApplications, normalizedApplications))
            {
                _appForwardingSettings.SelectedApplications = normalizedApplications;
                settingsChanged = true;
            }

            if (!_appForwardingSettings.SelectedApplicationPackages.SequenceEqual(normalizedPackages, StringComparer.OrdinalIgnoreCase))
            {
                _appForwardingSettings.SelectedApplicationPackages = normalizedPackages;
                settingsChanged = true;
            }

            if (settingsChanged)
            {
                PersistAppForwardingSettings();
            }

            // Raises the forwarding properties and rebuilds the rows, so the checkboxes match the
            // selection that was just normalized.
            RaiseAppForwardingPropertyChanges();
            RefreshInstalledApplicationItems();
        }

        /// <summary>
        /// Creates the AI commands here, which is why those properties have private setters. It
        /// then loads the locally saved AI settings before any server data is available.
        /// </summary>
        private void InitializeAiAccess()
        {
            ManageAiAccessCommand = new Command(OpenAiProviderPicker);
            CloseAiProviderPickerCommand = new Command(CloseAiProviderPicker);
            OpenAiProviderCommand = new Command<TodoReminderApp.Models.AiProviderListItem>(async item => await OpenAiProviderDetailAsync(item));
            AddCustomAiProviderCommand = new Command(async () => await OpenCustomAiProviderDetailAsync());
            SelectAiAccessScopeCommand = new Command<string>(SelectAiAccessScope);
            CloseAiProviderEditorCommand = new Command(CloseAiProviderEditor);
            SaveAiProviderCommand = new Command(async () => await SaveAiProviderAsync());
            DeleteAiProviderCommand = new Command(DeleteCurrentAiProvider);
            RunAiTodoTestCommand = new Command(async () => await RunAiTodoTestAsync());

            InitializeAiAccessState();
        }

        /// <summary>
        /// Provider details open on a separate page through Shell navigation. The Id and the scope
        /// enum name, such as "AdminAllUsers", are escaped into the query. Items whose
        /// CanOpenDetail is false are ignored.
        /// </summary>
        private async Task OpenAiProviderDetailAsync(TodoReminderApp.Models.AiProviderListItem item)
        {
            if (item is null || !item.CanOpenDetail)
            {
                return;
            }

            CloseAiProviderPicker();
            await Shell.Current.GoToAsync($"AiAccessHtmlPage?ProviderId={Uri.EscapeDataString(item.Id)}&Scope={Uri.EscapeDataString(_currentAiAccessScope.ToString())}");
        }

        /// <summary>
        /// Uses the same route as an existing provider, but the reserved route key takes the place
        /// of a provider Id.
        /// </summary>
        private async Task OpenCustomAiProviderDetailAsync()
        {
            CloseAiProviderPicker();
            await Shell.Current.GoToAsync($"AiAccessHtmlPage?ProviderId={Uri.EscapeDataString(NewAiProviderRouteKey)}&Scope={Uri.EscapeDataString(_currentAiAccessScope.ToString())}");
        }

        /// <summary>
        /// Both AI fields point at one locally loaded instance until server settings arrive. The
        /// common config box starts empty and the first protocol option is preselected.
        /// </summary>
        private void InitializeAiAccessState()
        {
            _aiAccessSettings = _aiAccessService.LoadSettings();
            _runtimeAiAccessSettings = _aiAccessSettings;
            EnsureAiScopeAvailable();
            AiCommonConfigJson = string.Empty;
            SelectedAiProtocolOption = AiProtocolOptions.FirstOrDefault();
            RefreshAiProviderItems();
        }

        /// <summary>
        /// Builds the editable and the resolved sets from the server settings.
        /// _runtimeAiAccessSettings is assigned before RefreshAiAccessSourceState because that
        /// method reads it to decide whether managed providers are in use.
        /// </summary>
        private void LoadAiAccessState(TodoReminderApp.Models.UserSettings? settings = null)
        {
            _aiAccessSettings = _aiAccessService.GetEditableSettings(settings);
            _runtimeAiAccessSettings = _aiAccessService.ResolveSettings(settings);
            RefreshAiAccessSourceState(settings);
            EnsureAiScopeAvailable();
            AiCommonConfigJson = string.Empty;
            RefreshAiProviderItems();
            OnPropertyChanged(nameof(AiAccessSummary));
        }

        /// <summary>
        /// Uploads only when Settings exists and the service reports that the local AI settings
        /// should be uploaded. The settings are applied to Settings in place before the snapshot is
        /// sent, and a failed upload is only logged.
        /// </summary>
        private async Task TrySyncAiAccessSettingsToServerAsync()
        {
            if (Settings == null || !_aiAccessService.ShouldUploadLocalSettings(Settings, _aiAccessSettings))
            {
                return;
            }

            try
            {
                _aiAccessService.ApplySettingsToUserSettings(Settings, _aiAccessSettings);
                await _userService.UpdateUserSettingsAsync(CreateSettingsSnapshot());
            }
            catch (Exception ex)
            {
                await Console.Out.WriteLineAsync($"Sync AI access settings failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Normalizes both AI sets against the current localizer, rebuilds the list items and
        /// raises every AI label and flag, so all AI text follows a language switch.
        /// </summary>
        private void RefreshAiLocalizedState()
        {
            _aiAccessSettings = TodoReminderApp.Services.AiProviderCatalog.Normalize(_aiAccessSettings, _localizer);
            _runtimeAiAccessSettings = TodoReminderApp.Services.AiProviderCatalog.Normalize(_runtimeAiAccessSettings, _localizer);
            RefreshAiProviderItems();
            OnPropertyChanged(nameof(AiAccessTitle));
            OnPropertyChanged(nameof(AiAccessDescription));
            OnPropertyChanged(nameof(AiAccessButtonText));
            OnPropertyChanged(nameof(AiAccessTestButtonText));
            OnPropertyChanged(nameof(AiAccessSummary));
            OnPropertyChanged(nameof(IsAiManagedToggleVisible));
            OnPropertyChanged(nameof(UseManagedAiDefault));
            OnPropertyChanged(nameof(AiManagedToggleTitle));
            OnPropertyChanged(nameof(AiManagedToggleDescription));
            OnPropertyChanged(nameof(AiProviderPickerTitle));
            OnPropertyChanged(nameof(AiProviderPickerSubtitle));
            OnPropertyChanged(nameof(AiProviderPickerCloseText));
            OnPropertyChanged(nameof(AddCustomAiProviderButtonText));
            OnPropertyChanged(nameof(IsAiScopeSelectorVisible));
            OnPropertyChanged(nameof(AiScopePersonalText));
            OnPropertyChanged(nameof(AiScopeAllUsersText));
            OnPropertyChanged(nameof(AiScopeProUsersText));
            OnPropertyChanged(nameof(IsAiPersonalScopeSelected));
            OnPropertyChanged(nameof(IsAiAllUsersScopeSelected));
            OnPropertyChanged(nameof(IsAiProUsersScopeSelected));
            OnPropertyChanged(nameof(AiProviderEditorTitle));
            OnPropertyChanged(nameof(AiProviderEditorSaveText));
            OnPropertyChanged(nameof(AiProviderEditorDeleteText));
            OnPropertyChanged(nameof(CanDeleteCurrentAiProvider));
            OnPropertyChanged(nameof(IsEditingCustomAiProvider));
            OnPropertyChanged(nameof(AiProviderNameLabel));
            OnPropertyChanged(nameof(AiProviderProtocolLabel));
            OnPropertyChanged(nameof(AiProviderBaseUrlLabel));
            OnPropertyChanged(nameof(AiProviderApiKeyLabel));
            OnPropertyChanged(nameof(AiProviderModelLabel));
            OnPropertyChanged(nameof(AiProviderPromptLabel));
            OnPropertyChanged(nameof(AiCommonConfigTitle));
            OnPropertyChanged(nameof(AiCommonConfigHint));
            OnPropertyChanged(nameof(AiProviderCustomConfigTitle));
            OnPropertyChanged(nameof(AiProviderCustomConfigHint));
            OnPropertyChanged(nameof(AiProviderEffectiveConfigTitle));
            OnPropertyChanged(nameof(AiProviderUseCommonConfigLabel));
            OnPropertyChanged(nameof(AiProviderEnabledLabel));
            OnPropertyChanged(nameof(AiProviderSelectedLabel));
            OnPropertyChanged(nameof(AiProtocolOptions));

            // AiProtocolOptions returns new instances with relabelled names, so the current choice
            // is found again by Code. The first option is used if that code no longer exists.
            if (SelectedAiProtocolOption != null)
            {
                SelectedAiProtocolOption = AiProtocolOptions.FirstOrDefault(item => item.Code == SelectedAiProtocolOption.Code) ?? AiProtocolOptions.FirstOrDefault();
            }
        }

        private void OpenAiProviderPicker()
        {
            RefreshAiProviderItems();
            IsAiProviderPickerVisible = true;
        }

        private void CloseAiProviderPicker()
        {
            IsAiProviderPickerVisible = false;
        }

        /// <summary>
        /// Parses the requested scope, then forces non-admins to Personal. Nothing is raised or
        /// rebuilt when the resulting scope equals the current one.
        /// </summary>
        private void SelectAiAccessScope(string? scopeValue)
        {
            var selectedScope = ParseAiAccessScope(scopeValue);
            if (!IsAdminUser && selectedScope != TodoReminderApp.Models.AiAccessScope.Personal)
            {
                selectedScope = TodoReminderApp.Models.AiAccessScope.Personal;
            }

            if (_currentAiAccessScope == selectedScope)
            {
                return;
            }

            _currentAiAccessScope = selectedScope;
            OnPropertyChanged(nameof(AiProviderPickerSubtitle));
            OnPropertyChanged(nameof(IsAiPersonalScopeSelected));
            OnPropertyChanged(nameof(IsAiAllUsersScopeSelected));
            OnPropertyChanged(nameof(IsAiProUsersScopeSelected));
            RefreshAiProviderItems();
        }

        /// <summary>
        /// Forces the Personal scope for non-admins and raises every scope-dependent property. It
        /// is called whenever the user or the AI state changes, because admin status may have
        /// changed.
        /// </summary>
        private void EnsureAiScopeAvailable()
        {
            if (!IsAdminUser)
            {
                _currentAiAccessScope = TodoReminderApp.Models.AiAccessScope.Personal;
            }

            OnPropertyChanged(nameof(IsAiScopeSelectorVisible));
            OnPropertyChanged(nameof(IsAiPersonalScopeSelected));
            OnPropertyChanged(nameof(IsAiAllUsersScopeSelected));
            OnPropertyChanged(nameof(IsAiProUsersScopeSelected));
            OnPropertyChanged(nameof(AiProviderPickerSubtitle));
        }

        /// <summary>
        /// Decides whether the managed-default toggle is shown and its value. For a non-admin
        /// without personal or managed settings whose effective settings JSON holds a configured
        /// provider, the toggle is shown and on. For an admin the toggle is hidden, and the flag is
        /// forced false.
        /// </summary>
        private void RefreshAiAccessSourceState(TodoReminderApp.Models.UserSettings? settings)
        {
            var hasPersonalSettings = _aiAccessService.HasPersonalSettings(settings);
            var hasManagedSettings = _aiAccessService.HasManagedSettings(settings);
            var usingManagedSettings = !hasPersonalSettings && _aiAccessService.HasConfiguredProviders(_runtimeAiAccessSettings);
            var effectiveSettings = settings == null || string.IsNullOrWhiteSpace(settings.EffectiveAiAccessSettingsJson)
                ? null
                : _aiAccessService.DeserializeSettings(settings.EffectiveAiAccessSettingsJson);
            var usingManagedEffectiveDefault = effectiveSettings != null
                && _aiAccessService.HasConfiguredProviders(effectiveSettings);

            _isAiManagedToggleVisible = !IsAdminUser
                && (hasManagedSettings || usingManagedSettings || (!hasPersonalSettings && usingManagedEffectiveDefault) || (IsProUser && usingManagedEffectiveDefault));
            _useManagedAiDefault = hasManagedSettings
                ? _aiAccessService.IsUsingManagedSettings(settings)
                : usingManagedSettings || (!hasPersonalSettings && usingManagedEffectiveDefault);

            if (!_isAiManagedToggleVisible)
            {
                _useManagedAiDefault = false;
            }

            OnPropertyChanged(nameof(IsAiManagedToggleVisible));
            OnPropertyChanged(nameof(UseManagedAiDefault));
        }

        private TodoReminderApp.Models.AiAccessProviderSet GetCurrentAiScopeSettings()
            => _aiAccessService.GetScopeSettings(_aiAccessSettings, _currentAiAccessScope);

        /// <summary>
        /// Parsing ignores case, so "adminprousers" gives AdminProUsers. A null or unrecognized
        /// value gives Personal.
        /// </summary>
        private static TodoReminderApp.Models.AiAccessScope ParseAiAccessScope(string? scopeValue)
            => Enum.TryParse<TodoReminderApp.Models.AiAccessScope>(scopeValue ?? string.Empty, true, out var parsed)
                ? parsed
                : TodoReminderApp.Models.AiAccessScope.Personal;

        private void OpenAiProviderEditor(TodoReminderApp.Models.AiProviderListItem item)
        {
            if (item is null)
            {
                return;
            }

            var provider = _aiAccessSettings.Providers.FirstOrDefault(entry => entry.Id == item.Id);
            if (provider is null)
            {
                return;
            }

            PopulateAiProviderEditor(provider);
            IsAiProviderEditorVisible = true;
        }

        private void OpenCustomAiProviderEditor()
        {
            var customPreset = _aiAccessService.GetPresets().First(item => item.IsCustomTemplate);
            PopulateAiProviderEditor(TodoReminderApp.Services.AiProviderCatalog.CreateConfigFromPreset(customPreset), isNewProvider: true);
            IsAiProviderEditorVisible = true;
        }

        private void CloseAiProviderEditor()
        {
            IsAiProviderEditorVisible = false;
            RefreshAiProviderItems();
        }

        /// <summary>
        /// Filling the editor for a new provider clears _editingAiProviderId, so
        /// SaveAiProviderAsync creates a new entry rather than overwriting the template it was
        /// built from. The effective preview is rebuilt and the title-dependent flags are raised at
        /// the end.
        /// </summary>
        private void PopulateAiProviderEditor(TodoReminderApp.Models.AiProviderConfig provider, bool isNewProvider = false)
        {
            _editingAiProviderId = isNewProvider ? string.Empty : provider.Id;
            _editingAiProviderIsBuiltIn = provider.IsBuiltIn;
            EditingAiProviderDisplayName = provider.DisplayName;
            EditingAiProviderDescription = provider.Description;
            EditingAiProviderBaseUrl = provider.BaseUrl;
            EditingAiProviderApiKey = provider.ApiKey;
            EditingAiProviderModel = provider.Model;
            EditingAiProviderCustomPrompt = provider.CustomPrompt;
            EditingAiProviderCustomConfigJson = provider.CustomConfigJson;
            EditingAiProviderUseCommonConfig = false;
            EditingAiProviderSelected = string.Equals(_aiAccessSettings.SelectedProviderId, provider.Id, StringComparison.OrdinalIgnoreCase) && provider.Enabled;
            EditingAiProviderEnabled = EditingAiProviderSelected;
            SelectedAiProtocolOption = AiProtocolOptions.FirstOrDefault(item => item.Code == provider.Protocol) ?? AiProtocolOptions.FirstOrDefault();
            RefreshAiEffectiveConfigPreview();
            OnPropertyChanged(nameof(AiProviderEditorTitle));
            OnPropertyChanged(nameof(CanDeleteCurrentAiProvider));
            OnPropertyChanged(nameof(IsEditingCustomAiProvider));
        }

        /// <summary>
        /// Saves the editor into _aiAccessSettings. Name, base URL, API key and model must be
        /// non-blank after trimming, or a notice is shown and nothing changes. The common config is
        /// cleared, the settings are normalized and written through the AI access service, and then
        /// the editor and the picker close. This method does not upload anything to the server.
        /// </summary>
        private async Task SaveAiProviderAsync()
        {
            var displayName = EditingAiProviderDisplayName?.Trim() ?? string.Empty;
            var baseUrl = EditingAiProviderBaseUrl?.Trim() ?? string.Empty;
            var apiKey = EditingAiProviderApiKey?.Trim() ?? string.Empty;
            var model = EditingAiProviderModel?.Trim() ?? string.Empty;
            var protocol = SelectedAiProtocolOption?.Code ?? "openai_compatible";

            if (string.IsNullOrWhiteSpace(displayName)
                || string.IsNullOrWhiteSpace(baseUrl)
                || string.IsNullOrWhiteSpace(apiKey)
                || string.IsNullOrWhiteSpace(model))
            {
                await ShowAlertAsync(_localizer.Get("Common_Notice"), _localizer.IsEnglish ? "Please fill in the provider name, base URL, API key, and model first." : "请先填写供应商名称、接口地址、API Key 和模型。");
                return;
            }

            TodoReminderApp.Models.AiProviderConfig provider;
            // A blank editing Id creates a custom gateway entry with a fresh 32-hex-digit Id ("N"
            // format, no hyphens) and a fixed accent colour, and adds it to the list before its
            // fields are filled.
            if (string.IsNullOrWhiteSpace(_editingAiProviderId))
            {
                provider = new TodoReminderApp.Models.AiProviderConfig
                {
                    Id = Guid.NewGuid().ToString("N"),
                    ProviderType = "custom_gateway",
                    IsBuiltIn = false,
                    AccentColor = "#2563EB"
                };
                _aiAccessSettings.Providers.Add(provider);
            }
            else
            {
                provider = _aiAccessSettings.Providers.First(item => item.Id == _editingAiProviderId);
            }

            provider.DisplayName = displayName;
            // A blank description is replaced with a default sentence in the current language.
            // Otherwise the trimmed text is kept.
            provider.Description = string.IsNullOrWhiteSpace(EditingAiProviderDescription)
                ? (_localizer.IsEnglish ? "AI provider configured inside TodoReminder." : "在叮办中配置的 AI 供应商。")
                : EditingAiProviderDescription.Trim();
            provider.BaseUrl = baseUrl;
            provider.ApiKey = apiKey;
            provider.Model = model;
            provider.CustomPrompt = EditingAiProviderCustomPrompt?.Trim() ?? string.Empty;
            provider.CustomConfigJson = EditingAiProviderCustomConfigJson?.Trim() ?? string.Empty;
            provider.UseCommonConfig = false;
            provider.Protocol = protocol;
            if (!provider.IsBuiltIn)
            {
                provider.ProviderType = "custom_gateway";
            }

            // Marking this provider as current enables it and disables every other provider, so it
            // becomes the only enabled one. Unmarking disables it, and if it was the selected one,
            // selection moves to the first other enabled provider or becomes empty.
            if (EditingAiProviderSelected)
            {
                provider.Enabled = true;
                foreach (var item in _aiAccessSettings.Providers.Where(item => item.Id != provider.Id))
                {
                    item.Enabled = false;
                }

                _aiAccessSettings.SelectedProviderId = provider.Id;
            }
            else
            {
                provider.Enabled = false;
                if (string.Equals(_aiAccessSettings.SelectedProviderId, provider.Id, StringComparison.OrdinalIgnoreCase))
                {
                    _aiAccessSettings.SelectedProviderId = _aiAccessSettings.Providers.FirstOrDefault(item => item.Enabled && item.Id != provider.Id)?.Id ?? string.Empty;
                }
            }

            _aiAccessSettings.CommonConfigJson = string.Empty;

            _aiAccessSettings = TodoReminderApp.Services.AiProviderCatalog.Normalize(_aiAccessSettings, _localizer);
            AiCommonConfigJson = string.Empty;
            _aiAccessService.SaveSettings(_aiAccessSettings);
            RefreshAiProviderItems();
            CloseAiProviderEditor();
            CloseAiProviderPicker();
            OnPropertyChanged(nameof(AiAccessSummary));
        }

        /// <summary>
        /// Removes the custom provider being edited. If it was selected, selection falls to the
        /// first remaining enabled provider or becomes empty. The settings are then normalized,
        /// saved and the list rebuilt. Built-in or unsaved providers are left alone.
        /// </summary>
        private void DeleteCurrentAiProvider()
        {
            if (_editingAiProviderIsBuiltIn || string.IsNullOrWhiteSpace(_editingAiProviderId))
            {
                return;
            }

            _aiAccessSettings.Providers.RemoveAll(item => item.Id == _editingAiProviderId);
            if (string.Equals(_aiAccessSettings.SelectedProviderId, _editingAiProviderId, StringComparison.OrdinalIgnoreCase))
            {
                _aiAccessSettings.SelectedProviderId = _aiAccessSettings.Providers.FirstOrDefault(item => item.Enabled)?.Id ?? string.Empty;
            }

            _aiAccessSettings = TodoReminderApp.Services.AiProviderCatalog.Normalize(_aiAccessSettings, _localizer);
            _aiAccessService.SaveSettings(_aiAccessSettings);
            RefreshAiProviderItems();
            CloseAiProviderEditor();
            OnPropertyChanged(nameof(AiAccessSummary));
        }

        /// <summary>
        /// Rebuilds the picker rows for the current scope. Enabled providers come first, then
        /// built-in before custom, then by display name. A row is marked selected only when its Id
        /// matches the scope's selected Id and it is enabled.
        /// </summary>
        private void RefreshAiProviderItems()
        {
            var currentScopeSettings = GetCurrentAiScopeSettings();
            var isEditingCurrentScope = IsAdminUser || _currentAiAccessScope == TodoReminderApp.Models.AiAccessScope.Personal;
            AiProviderItems.Clear();

            foreach (var provider in currentScopeSettings.Providers
                         .OrderByDescending(item => item.Enabled)
                         .ThenBy(item => item.IsBuiltIn ? 0 : 1)
                         .ThenBy(item => item.DisplayName))
            {
                var isSelected = string.Equals(provider.Id, currentScopeSettings.SelectedProviderId, StringComparison.OrdinalIgnoreCase) && provider.Enabled;
                AiProviderItems.Add(new TodoReminderApp.Models.AiProviderListItem
                {
                    Id = provider.Id,
                    DisplayName = string.IsNullOrWhiteSpace(provider.DisplayName) ? provider.ProviderType : provider.DisplayName,
                    Description = provider.Description,
                    IconSource = TodoReminderApp.Services.AiProviderNativeIconService.GetImageSource(provider.ProviderType),
                    AccentColor = provider.AccentColor,
                    IsSelected = isSelected,
                    IsEnabled = provider.Enabled,
                    Protocol = provider.Protocol,
                    StatusText = BuildAiProviderStatusText(provider, isSelected),
                    CanOpenDetail = isEditingCurrentScope
                });
            }
        }

        /// <summary>
        /// A selected provider shows the current label. A provider with base URL, API key and model
        /// all filled shows as configured. Any other provider shows as not configured.
        /// </summary>
        private string BuildAiProviderStatusText(TodoReminderApp.Models.AiProviderConfig provider, bool isSelected)
        {
            if (isSelected)
            {
                return _localizer.IsEnglish ? "Current" : "当前渠道";
            }

            if (!string.IsNullOrWhiteSpace(provider.BaseUrl)
                && !string.IsNullOrWhiteSpace(provider.ApiKey)
                && !string.IsNullOrWhiteSpace(provider.Model))
            {
                return _localizer.IsEnglish ? "Configured" : "已配置";
            }

            return _localizer.IsEnglish ? "Not Configured" : "未配置";
        }

        /// <summary>
        /// Summarizes the normalized runtime settings, prefixed with the source (managed default or
        /// own config) taken from _useManagedAiDefault. With no enabled provider it says none are
        /// configured. Otherwise it names the chosen provider and the count, for example "Current
        /// provider: X · 2 enabled".
        /// </summary>
        private string BuildAiAccessSummary()
        {
            var settings = TodoReminderApp.Services.AiProviderCatalog.Normalize(_runtimeAiAccessSettings, _localizer);
            var enabledProviders = settings.Providers.Where(item => item.Enabled).ToList();
            var sourcePrefix = _useManagedAiDefault
                ? (_localizer.IsEnglish ? "Source: admin default · " : "来源：管理默认 · ")
                : (_localizer.IsEnglish ? "Source: my config · " : "来源：我的配置 · ");

            if (enabledProviders.Count == 0)
            {
                return sourcePrefix + (_localizer.IsEnglish
                    ? "No AI providers configured yet."
                    : "暂未配置可用的 AI 供应商。");
            }

            var selectedProvider = GetSelectedAiProvider(settings);
            if (selectedProvider is null)
            {
                return sourcePrefix + (_localizer.IsEnglish
                    ? $"{enabledProviders.Count} providers are enabled."
                    : $"已启用 {enabledProviders.Count} 个供应商。");
            }

            return sourcePrefix + (_localizer.IsEnglish
                ? $"Current provider: {selectedProvider.DisplayName} · {enabledProviders.Count} enabled"
                : $"当前渠道：{selectedProvider.DisplayName} · 已启用 {enabledProviders.Count} 个供应商");
        }

        /// <summary>
        /// Prefers the enabled provider whose Id matches SelectedProviderId, ignoring case. When
        /// none matches, it falls back to the first enabled provider, or null when none is enabled.
        /// </summary>
        private static TodoReminderApp.Models.AiProviderConfig? GetSelectedAiProvider(TodoReminderApp.Models.AiAccessProviderSet settings)
        {
            var selectedProvider = settings.Providers.FirstOrDefault(item => item.Enabled && string.Equals(item.Id, settings.SelectedProviderId, StringComparison.OrdinalIgnoreCase));
            if (selectedProvider is not null)
            {
                return selectedProvider;
            }

            return settings.Providers.FirstOrDefault(item => item.Enabled);
        }

        /// <summary>
        /// Writes the toggle into Settings and rebuilds both AI sets, the source state and the rows
        /// from it before uploading. A failed upload is only logged, so the page keeps showing the
        /// new choice. Without loaded settings nothing happens.
        /// </summary>
        public async Task HandleManagedAiDefaultChangedAsync(bool value)
        {
            if (Settings == null)
            {
                return;
            }

            _aiAccessService.ApplyManagedDefaultUsage(Settings, value);
            _aiAccessSettings = _aiAccessService.GetEditableSettings(Settings);
            _runtimeAiAccessSettings = _aiAccessService.ResolveSettings(Settings);
            RefreshAiAccessSourceState(Settings);
            RefreshAiProviderItems();
            OnPropertyChanged(nameof(AiAccessSummary));

            try
            {
                await _userService.UpdateUserSettingsAsync(CreateSettingsSnapshot());
            }
            catch (Exception ex)
            {
                await Console.Out.WriteLineAsync($"Toggle managed AI default failed: {ex.Message}");
            }
        }

        /// <summary>
        /// The running flag keeps taps from starting a second test while one is in progress. The
        /// quick-add service gets the runtime settings and a callback that opens the provider
        /// picker, and the flag is cleared in finally even if the run throws.
        /// </summary>
        private async Task RunAiTodoTestAsync()
        {
            if (IsAiTestRunning)
            {
                return;
            }

            IsAiTestRunning = true;
            try
            {
                await _aiTodoQuickAddService.RunAsync(_runtimeAiAccessSettings, false, string.Empty, () => OpenAiProviderPicker());
            }
            finally
            {
                IsAiTestRunning = false;
            }
        }

        private async Task<TodoReminderApp.Views.AiTodoTestInputPage.Result?> ShowAiTodoTestDialogAsync(TodoReminderApp.Models.AiProviderConfig provider)
        {
            var page = new TodoReminderApp.Views.AiTodoTestInputPage(
                provider.DisplayName,
                _localizer.IsEnglish,
                (userInput, cancellationToken) => _aiAccessService.SuggestTodoAsync(_aiAccessSettings, provider, userInput, DateTime.Now, cancellationToken),
                initialInput: string.Empty);

            var navigation = Shell.Current?.Navigation ?? Microsoft.Maui.Controls.Application.Current?.MainPage?.Navigation;
            if (navigation is null)
            {
                return null;
            }

            await navigation.PushModalAsync(page);
            return await page.WaitForResultAsync();
        }

        private async Task<TodoReminderApp.Models.AiTodoSuggestionReviewResult?> ReviewAiTodoSuggestionsAsync(
            string userInput,
            TodoReminderApp.Models.AiTodoSuggestionResult suggestion,
            IReadOnlyList<TodoReminderApp.Models.AiTodoSuggestionItem> todos)
        {
            var reviewPage = new TodoReminderApp.Views.AiTodoSuggestionReviewPage(
                todos,
                userInput,
                suggestion.Message,
                _localizer.IsEnglish);
            var navigation = Shell.Current?.Navigation ?? Microsoft.Maui.Controls.Application.Current?.MainPage?.Navigation;
            if (navigation is null)
            {
                return null;
            }

            await navigation.PushModalAsync(reviewPage);
            return await reviewPage.WaitForResultAsync();
        }

        private async Task<bool> CreateAiTodoAsync(
            string userInput,
            TodoReminderApp.Models.AiProviderConfig provider,
            TodoReminderApp.Models.AiTodoSuggestionResult suggestion,
            TodoReminderApp.Models.AiTodoSuggestionItem item,
            bool showSuccessMessage)
        {
            var validationError = ValidateAiTodoSuggestionItem(item);
            if (!string.IsNullOrWhiteSpace(validationError))
            {
                await ShowAlertAsync(_localizer.Get("Common_Notice"), validationError);
                return false;
            }

            var createRequest = TodoReminderApp.Helpers.AiTodoSuggestionHelper.BuildCreateRequest(item);
            var response = await _apiService.PostAsync<TodoReminderApp.Models.ApiResponse<object>>("Todo", createRequest);
            if (response?.Success != true)
            {
                await ShowAlertAsync(
                    _localizer.Get("Common_Error"),
                    string.IsNullOrWhiteSpace(response?.Message)
                        ? (_localizer.IsEnglish ? "Failed to create the todo item." : "创建待办失败。")
                        : response.Message!);
                return false;
            }

            _userQuotaClientService.Clear();
            TodoListViewModel.RequestAppearanceRefresh();

            if (showSuccessMessage)
            {
                await ShowAlertAsync(
                    _localizer.Get("Common_Notice"),
                    _localizer.IsEnglish
                        ? "The AI todo has been added successfully."
                        : "AI 解析待办已成功添加。");
            }

            return true;
        }

        private async Task CreateAiTodosAsync(
            string userInput,
            TodoReminderApp.Models.AiProviderConfig provider,
            TodoReminderApp.Models.AiTodoSuggestionResult suggestion,
            IReadOnlyList<TodoReminderApp.Models.AiTodoSuggestionItem> selectedTodos)
        {
            var successCount = 0;
            var failedTitles = new List<string>();
            var firstFailureMessage = string.Empty;

            foreach (var item in selectedTodos)
            {
                var validationError = ValidateAiTodoSuggestionItem(item);
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    failedTitles.Add(item.Title);
                    if (string.IsNullOrWhiteSpace(firstFailureMessage))
                    {
                        firstFailureMessage = validationError;
                    }

                    continue;
                }

                var createRequest = TodoReminderApp.Helpers.AiTodoSuggestionHelper.BuildCreateRequest(item);
                var response = await _apiService.PostAsync<TodoReminderApp.Models.ApiResponse<object>>(
                    "Todo",
                    createRequest);

                if (response?.Success == true)
                {
                    successCount++;
                    continue;
                }

                failedTitles.Add(item.Title);
                if (string.IsNullOrWhiteSpace(firstFailureMessage))
                {
                    firstFailureMessage = string.IsNullOrWhiteSpace(response?.Message)
                        ? (_localizer.IsEnglish ? "Failed to create one of the todo items." : "有待办创建失败。")
                        : response!.Message!;
                }
            }

            if (successCount > 0)
            {
                _userQuotaClientService.Clear();
                TodoListViewModel.RequestAppearanceRefresh();
            }

            if (failedTitles.Count == 0)
            {
                await ShowAlertAsync(
                    _localizer.Get("Common_Notice"),
                    _localizer.IsEnglish
                        ? $"Added {successCount} AI todo item(s) successfully."
                        : $"已成功添加 {successCount} 个 AI 解析待办。");
                return;
            }

            var title = successCount > 0 ? _localizer.Get("Common_Notice") : _localizer.Get("Common_Error");
            var message = new System.Text.StringBuilder();
            if (_localizer.IsEnglish)
            {
                if (successCount > 0)
                {
                    message.AppendLine($"Added {successCount} todo item(s).");
                    message.AppendLine();
                }

                message.AppendLine(firstFailureMessage);
                message.AppendLine();
                message.Append("Failed items: ");
                message.Append(string.Join(", ", failedTitles));
            }
            else
            {
                if (successCount > 0)
                {
                    message.AppendLine($"已成功添加 {successCount} 个待办事项。");
                    message.AppendLine();
                }

                message.AppendLine(firstFailureMessage);
                message.AppendLine();
                message.Append("失败条目：");
                message.Append(string.Join("、", failedTitles));
            }

            await ShowAlertAsync(title, message.ToString().Trim());
        }

        private string ValidateAiTodoSuggestionItem(TodoReminderApp.Models.AiTodoSuggestionItem item)
            => TodoReminderApp.Helpers.AiTodoSuggestionHelper.Validate(item, _localizer.IsEnglish, DateTime.Now);

        /// <summary>
        /// Builds a throwaway provider from the editor fields and a settings object that contains
        /// only that provider with no common config. The service renders the preview from these. An
        /// unsaved provider gets a new random Id on each rebuild, and any exception's message
        /// becomes the preview text.
        /// </summary>
        private void RefreshAiEffectiveConfigPreview()
        {
            var previewProvider = new TodoReminderApp.Models.AiProviderConfig
            {
                Id = string.IsNullOrWhiteSpace(_editingAiProviderId) ? Guid.NewGuid().ToString("N") : _editingAiProviderId,
                ProviderType = "custom_gateway",
                DisplayName = EditingAiProviderDisplayName,
                Description = EditingAiProviderDescription,
                BaseUrl = EditingAiProviderBaseUrl,
                ApiKey = EditingAiProviderApiKey,
                Model = EditingAiProviderModel,
                CustomPrompt = EditingAiProviderCustomPrompt,
                CustomConfigJson = EditingAiProviderCustomConfigJson,
                UseCommonConfig = false,
                Protocol = SelectedAiProtocolOption?.Code ?? "openai_compatible"
            };

            var previewSettings = new TodoReminderApp.Models.AiAccessSettings
            {
                SelectedProviderId = _aiAccessSettings.SelectedProviderId,
                CommonConfigJson = string.Empty,
                Providers = new List<TodoReminderApp.Models.AiProviderConfig> { previewProvider }
            };

            try
            {
                EditingAiProviderEffectiveConfigPreview = _aiAccessService.BuildEffectiveConfigPreview(previewSettings, previewProvider);
            }
            catch (Exception ex)
            {
                EditingAiProviderEffectiveConfigPreview = ex.Message;
            }
        }

        /// <summary>
        /// Does nothing while a load is running, or when the list is already loaded and no refresh
        /// is forced. This keeps LoadData and the picker from loading twice.
        /// </summary>
        private async Task EnsureInstalledApplicationsLoadedAsync(bool forceRefresh = false)
        {
            if (IsInstalledAppListLoading)
            {
                return;
            }

            if (!forceRefresh && _hasLoadedInstalledApplications)
            {
                return;
            }

            await LoadInstalledApplicationsAsync();
        }

        /// <summary>
        /// Resets the filters and seeds the pending set from the stored selection. The load is
        /// started without being awaited so the picker appears at once. The picker is made visible
        /// before the rows are rebuilt so their checkboxes read the pending set, and the load is
        /// awaited last.
        /// </summary>
        private async Task OpenInstalledApplicationPickerAsync()
        {
            ResetInstalledApplicationPickerState();
            PreparePendingSelectedApplications();
            AppPackageCopyStatus = string.Empty;
            var loadTask = EnsureInstalledApplicationsLoadedAsync();
            IsInstalledApplicationPickerVisible = true;
            RefreshInstalledApplicationItems();
            await loadTask;
        }

        /// <summary>
        /// Hides the picker and replaces the pending set with an empty one. Choices that were not
        /// confirmed are lost, and the rows return to showing the stored selection.
        /// </summary>
        private void CloseInstalledApplicationPicker()
        {
            IsInstalledApplicationPickerVisible = false;
            AppPackageCopyStatus = string.Empty;
            _pendingSelectedApplicationPackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns the pending packages into the stored selection. Each app name comes from the
        /// installed list first, then from the previously stored selection, then from the package
        /// name itself. For example, pending {"com.x", "com.y"} with com.x installed as "X" and
        /// com.y stored earlier as "Y" gives X and Y; an unknown package is named after itself.
        /// </summary>
        private void ConfirmInstalledApplicationSelection()
        {
            var selectedPackages = _pendingSelectedApplicationPackages
                .Where(packageName => !string.IsNullOrWhiteSpace(packageName))
                .OrderBy(packageName => packageName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var selectedApplications = _installedApplications
                .Where(application => selectedPackages.Contains(application.PackageName, StringComparer.OrdinalIgnoreCase))
                .Select(application => new TodoReminderApp.Models.SelectedApplicationInfo
                {
                    AppName = application.AppName,
                    PackageName = application.PackageName
                })
                .ToDictionary(application => application.PackageName, StringComparer.OrdinalIgnoreCase);

            foreach (var application in _appForwardingSettings.SelectedApplications ?? new List<TodoReminderApp.Models.SelectedApplicationInfo>())
            {
                if (!string.IsNullOrWhiteSpace(application.PackageName)
                    && selectedPackages.Contains(application.PackageName, StringComparer.OrdinalIgnoreCase)
                    && !selectedApplications.ContainsKey(application.PackageName))
                {
                    selectedApplications[application.PackageName] = new TodoReminderApp.Models.SelectedApplicationInfo
                    {
                        AppName = string.IsNullOrWhiteSpace(application.AppName) ? application.PackageName : application.AppName,
                        PackageName = application.PackageName
                    };
                }
            }

            foreach (var packageName in selectedPackages)
            {
                if (!selectedApplications.ContainsKey(packageName))
                {
                    selectedApplications[packageName] = new TodoReminderApp.Models.SelectedApplicationInfo
                    {
                        AppName = packageName,
                        PackageName = packageName
                    };
                }
            }

            // Both stored lists are sorted ignoring case: applications by name and then by
            // package, packages alphabetically. They are then persisted, the properties raised and
            // the picker closed.
            _appForwardingSettings.SelectedApplications = selectedApplications.Values
                .OrderBy(application => application.AppName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(application => application.PackageName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            _appForwardingSettings.SelectedApplicationPackages = selectedPackages;
            PersistAppForwardingSettings();
            RaiseAppForwardingPropertyChanges();
            CloseInstalledApplicationPicker();
        }

        /// <summary>
        /// Each assignment here goes through a property setter that refilters the list. The picker
        /// therefore opens with an empty search and user apps only.
        /// </summary>
        private void ResetInstalledApplicationPickerState()
        {
            AppPackageSearchText = string.Empty;
            ShowUserInstalledApplications = true;
            ShowSystemInstalledApplications = false;
        }

        /// <summary>
        /// Copies the stored package list into a new case-insensitive set, so checking boxes in the
        /// picker does not change the stored list.
        /// </summary>
        private void PreparePendingSelectedApplications()
        {
            _pendingSelectedApplicationPackages = new HashSet<string>(
                _appForwardingSettings.SelectedApplicationPackages ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares two selections position by position. Package names are compared ignoring case
        /// and app names exactly. ["A","B"] against ["B","A"] is therefore not equivalent, which
        /// lets RefreshAppForwardingStateAsync write back the sorted form.
        /// </summary>
        private bool AreSelectedApplicationsEquivalent(
            IReadOnlyList<TodoReminderApp.Models.SelectedApplicationInfo>? left,
            IReadOnlyList<TodoReminderApp.Models.SelectedApplicationInfo>? right)
        {
            var leftItems = left ?? Array.Empty<TodoReminderApp.Models.SelectedApplicationInfo>();
            var rightItems = right ?? Array.Empty<TodoReminderApp.Models.SelectedApplicationInfo>();
            if (leftItems.Count != rightItems.Count)
            {
                return false;
            }

            for (var index = 0; index < leftItems.Count; index++)
            {
                if (!string.Equals(leftItems[index].PackageName, rightItems[index].PackageName, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(leftItems[index].AppName, rightItems[index].AppName, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        private async Task LoadInstalledApplicationsAsync()
        {
            await Task.CompletedTask;
            _installedApplications = Array.Empty<TodoReminderApp.Models.InstalledApplicationInfo>();
            _smsApplicationPackages = Array.Empty<string>();
            _hasLoadedInstalledApplications = true;
            RefreshInstalledApplicationItems();
            OnPropertyChanged(nameof(SmsApplicationPackageStatus));
        }

        /// <summary>
        /// Rebuilds the rows from the installed list. Checkbox state comes from the pending set
        /// while the picker is open and from the stored package list otherwise. The summary and the
        /// empty text are raised afterwards.
        /// </summary>
        private void RefreshInstalledApplicationItems()
        {
            InstalledApplicationItems.Clear();
            var searchText = AppPackageSearchText?.Trim();
            IEnumerable<string> sourcePackages = IsInstalledApplicationPickerVisible
                ? _pendingSelectedApplicationPackages
                : _appForwardingSettings.SelectedApplicationPackages ?? new List<string>();
            var selectedPackages = new HashSet<string>(sourcePackages, StringComparer.OrdinalIgnoreCase);

            foreach (var application in _installedApplications.Where(application => MatchesInstalledApplicationFilter(application, searchText)))
            {
                InstalledApplicationItems.Add(new TodoReminderApp.Models.AppPackageListItem
                {
                    AppName = application.AppName,
                    PackageName = application.PackageName,
                    IsSystemApp = application.IsSystemApp,
                    AppTypeText = application.IsSystemApp ? SystemApplicationsFilterLabel : UserApplicationsFilterLabel,
                    IsSelected = selectedPackages.Contains(application.PackageName)
                });
            }

            OnPropertyChanged(nameof(SelectedApplicationSummary));
            OnPropertyChanged(nameof(InstalledAppListEmptyText));
        }

        /// <summary>
        /// Hides system or user apps whose filter is off. A blank search matches everything;
        /// otherwise the app name or the package must contain the text, ignoring case.
        /// </summary>
        private bool MatchesInstalledApplicationFilter(TodoReminderApp.Models.InstalledApplicationInfo application, string? searchText)
        {
            if (application.IsSystemApp && !ShowSystemInstalledApplications)
            {
                return false;
            }

            if (!application.IsSystemApp && !ShowUserInstalledApplications)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(searchText))
            {
                return true;
            }

            return application.AppName.Contains(searchText, StringComparison.OrdinalIgnoreCase)
                || application.PackageName.Contains(searchText, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks in order: a load in progress, then nothing loaded while SMS-only mode is off,
        /// then no SMS package found. Only after those does it list the detected packages, sorted
        /// and joined with commas.
        /// </summary>
        private string BuildSmsApplicationPackageStatus()
        {
            if (IsInstalledAppListLoading)
            {
                return _localizer.IsEnglish
                    ? "Detecting default SMS application package..."
                    : "正在识别短信应用包名...";
            }

            if (!_hasLoadedInstalledApplications && !_appForwardingSettings.OnlyForwardSmsApplications)
            {
                return _localizer.IsEnglish
                    ? "Enable this mode to detect the default SMS application package."
                    : "开启此模式后识别短信应用包名。";
            }

            if (_smsApplicationPackages.Count == 0)
            {
                return _localizer.IsEnglish
                    ? "No default SMS application package has been detected yet."
                    : "暂未识别到短信应用包名。";
            }

            var packages = string.Join(", ", _smsApplicationPackages.OrderBy(packageName => packageName, StringComparer.OrdinalIgnoreCase));
            return _localizer.IsEnglish
                ? "Default SMS package: " + packages
                : "短信应用包名：" + packages;
        }

        /// <summary>
        /// Lists app names, or the package name when a name is blank, deduplicated ignoring case.
        /// If no application entries give a name, the plain package list is used instead. Names are
        /// joined with " · ".
        /// </summary>
        private string BuildSelectedApplicationSummary()
        {
            var names = (_appForwardingSettings.SelectedApplications ?? new List<TodoReminderApp.Models.SelectedApplicationInfo>())
                .Where(application => !string.IsNullOrWhiteSpace(application.PackageName))
                .Select(application => string.IsNullOrWhiteSpace(application.AppName) ? application.PackageName.Trim() : application.AppName.Trim())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (names.Count == 0)
            {
                names = (_appForwardingSettings.SelectedApplicationPackages ?? new List<string>())
                    .Where(packageName => !string.IsNullOrWhiteSpace(packageName))
                    .Select(packageName => packageName.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            if (names.Count == 0)
            {
                return _localizer.IsEnglish ? "No app is selected yet." : "暂未选择任何应用。";
            }

            return string.Join(" · ", names);
        }

        /// <summary>
        /// The loading text comes first. Next it checks whether both filters are off. Any other
        /// case means nothing matched the search.
        /// </summary>
        private string BuildInstalledAppListEmptyText()
        {
            if (IsInstalledAppListLoading)
            {
                return _localizer.IsEnglish ? "Loading installed apps..." : "正在加载应用列表...";
            }

            if (!ShowUserInstalledApplications && !ShowSystemInstalledApplications)
            {
                return _localizer.IsEnglish
                    ? "Select at least one filter: user apps or system apps."
                    : "请至少勾选“用户应用”或“系统应用”中的一项。";
            }

            return _localizer.IsEnglish
                ? "No installed app matched the current search."
                : "当前筛选条件下没有匹配的应用。";
        }

        private async Task SaveSettingsAsync()
        {
            await SaveSettingsAsync(true);
        }

        /// <summary>
        /// Uploads a snapshot of Settings; with no settings loaded nothing happens. An exception
        /// counts as failure and is logged. After a successful save the shared cache is updated
        /// from the local Settings and a silent save returns. Otherwise the success alert shows
        /// when requested, and the error alert shows on any failure.
        /// </summary>
        private async Task SaveSettingsAsync(bool showSuccessAlert)
        {
            var snapshot = CreateSettingsSnapshot();
            if (snapshot == null)
            {
                return;
            }

            var settingsUpdated = true;
            try
            {
                settingsUpdated = await _userService.UpdateUserSettingsAsync(snapshot);
            }
            catch (Exception ex)
            {
                settingsUpdated = false;
                await Console.Out.WriteLineAsync($"Save user settings failed: {ex.Message}");
            }

            if (settingsUpdated && Settings != null)
            {
                UserSettingsCache.SetAppLight(Settings.AppLight);
                UserSettingsCache.SetNotificationChannels(Settings.NotificationChannels);
                if (!showSuccessAlert)
                {
                    return;
                }
            }

            if (!settingsUpdated || showSuccessAlert)
            {
                await ShowAlertAsync(
                    settingsUpdated ? _localizer.Get("Common_Notice") : _localizer.Get("Common_Error"),
                    settingsUpdated ? _localizer.Get("Common_Success") : _localizer.Get("Plans_SaveFailed"));
            }
        }

        /// <summary>
        /// Checks in order: a known plan, a loaded user (LoadData runs once if User is null), and
        /// no payment configuration issue. Each failed check ends with a notice. Existing polling
        /// is stopped before the new order is created.
        /// </summary>
        private async Task CreateProOrderAsync(string planId)
        {
            var plan = TodoReminderApp.Models.ProSubscriptionPlans.FromId(planId);
            if (plan == null)
            {
                await ShowAlertAsync(_localizer.Get("Common_Notice"), _localizer.Get("Plans_InvalidPlan"));
                return;
            }

            if (User == null)
            {
                await LoadData();
            }

            var currentUser = User;
            if (currentUser == null)
            {
                await ShowAlertAsync(_localizer.Get("Common_Notice"), _localizer.Get("Plans_LoginFirst"));
                return;
            }

            var configurationIssue = _externalPaymentService.GetConfigurationIssue();
            if (!string.IsNullOrWhiteSpace(configurationIssue))
            {
                await ShowAlertAsync(_localizer.Get("Plans_ConfigIncomplete"), configurationIssue);
                return;
            }

            IsCreatingPayment = true;
            StopPaymentStatusPolling();
            try
            {
                // The external user Id joins the user's Id and name, so Id 42 and name "demo" give
                // "u_42_demo". The same value is stored in the payment context.
                var externalUserId = $"u_{currentUser.Id}_{currentUser.UserName}";
                var payment = await _externalPaymentService.CreateOrderAsync(externalUserId, plan, _selectedPaymentChannelCode, CancellationToken.None);
                _currentPayment = new TodoReminderApp.Models.CurrentPaymentContext
                {
                    Plan = plan,
                    Payment = payment,
                    ExternalUserId = externalUserId,
                    ChannelCode = _selectedPaymentChannelCode
                };

                // QR channels get a rendered QR page and any in-app web view is cleared. Other
                // channels open the payment link, which shows it in the in-app web view or the
                // browser. Polling starts in both cases after the order properties are raised.
                var shouldDisplayQr = _paymentPlatformService.ShouldDisplayPaymentQr(_selectedPaymentChannelCode);
                CurrentOrderStatusText = _localizer.Get("Plans_Pending");
                CurrentOrderActionHint = BuildPendingPaymentHint(_selectedPaymentChannelCode, shouldDisplayQr);

                if (shouldDisplayQr)
                {
                    IsOpeningPayment = false;
                    InAppPaymentWebViewSource = null;
                    CurrentPaymentQrSource = await QrCodeHtmlBuilder.BuildAsync(payment.PayUrl, BuildQrCaption(plan, _selectedPaymentChannelCode));
                }
                else
                {
                    CurrentPaymentQrSource = null;
                    await OpenPaymentLinkAsync(payment.PayUrl, _selectedPaymentChannelCode);
                }

                NotifyCurrentPaymentChanged();
                StartPaymentStatusPolling();
            }
            catch (Exception ex)
            {
                // A failed order clears every payment field and raises the changes, so no
                // half-built order stays on screen. The exception message is then shown in an
                // alert.
                _currentPayment = null;
                IsOpeningPayment = false;
                CurrentPaymentQrSource = null;
                InAppPaymentWebViewSource = null;
                CurrentOrderStatusText = string.Empty;
                CurrentOrderActionHint = string.Empty;
                NotifyCurrentPaymentChanged();
                await ShowAlertAsync(_localizer.Get("Plans_CreateOrderFailed"), ex.Message);
            }
            finally
            {
                IsCreatingPayment = false;
            }
        }

        /// <summary>
        /// Checks the order status and records paid and closed on the context. It returns at once
        /// with no order or while another check is running. Exceptions are only logged, so a later
        /// poll can try again.
        /// </summary>
        private async Task RefreshPaymentStatusAsync()
        {
            if (_currentPayment == null || _isCheckingPaymentStatus)
            {
                return;
            }

            _isCheckingPaymentStatus = true;
            try
            {
                var status = await _externalPaymentService.CheckOrderAsync(_currentPayment.Payment.OrderId, CancellationToken.None);
                _currentPayment.IsPaid = status.IsPaid;
                _currentPayment.IsClosed = status.IsClosed;

                if (status.IsPaid)
                {
                    StopPaymentStatusPolling();
                    // A paid order is synced to the membership using the order Id and the plan's
                    // months and days. If the sync returns nothing, the user info is fetched
                    // again. A returned user goes through the User setter; otherwise only the
                    // membership texts are recomputed and the hint says the refresh is pending.
                    var updatedUser = await _userService.SyncProMembershipAsync(_currentPayment.Payment.OrderId, _currentPayment.Plan.MonthsToAdd, _currentPayment.Plan.PurchasedDays)
                        ?? await _userService.GetUserInfoAsync();
                    if (updatedUser != null)
                    {
                        User = updatedUser;
                    }
                    else
                    {
                        RefreshMembershipState();
                    }

                    IsOpeningPayment = false;
                    CurrentPaymentQrSource = null;
                    InAppPaymentWebViewSource = null;
                    CurrentOrderStatusText = _localizer.Format("Plans_PaidFormat", GetPlanTitle(_currentPayment.Plan));
                    CurrentOrderActionHint = updatedUser != null ? GetMembershipActionHint() : _localizer.Get("Plans_MembershipRefreshPending");
                    NotifyCurrentPaymentChanged();
                    return;
                }

                if (status.IsClosed)
                {
                    StopPaymentStatusPolling();
                    IsOpeningPayment = false;
                    CurrentPaymentQrSource = null;
                    InAppPaymentWebViewSource = null;
                    CurrentOrderStatusText = _localizer.Get("Plans_OrderClosed");
                    CurrentOrderActionHint = _localizer.Get("Plans_OrderClosed");
                    NotifyCurrentPaymentChanged();
                    return;
                }

                // Still pending: the hint is rebuilt from whether a QR source is currently shown,
                // not from the channel setting.
                CurrentOrderStatusText = _localizer.Get("Plans_Pending");
                CurrentOrderActionHint = BuildPendingPaymentHint(_currentPayment.ChannelCode, CurrentPaymentQrSource is not null);
                NotifyCurrentPaymentChanged();
            }
            catch (Exception ex)
            {
                await Console.Out.WriteLineAsync($"Payment status refresh failed: {ex.Message}");
            }
            finally
            {
                _isCheckingPaymentStatus = false;
            }
        }

        /// <summary>
        /// Opens the current order's link again through the same in-app or browser route it first
        /// used.
        /// </summary>
        private async Task ReopenPaymentLinkAsync()
        {
            if (_currentPayment == null)
            {
                return;
            }

            await OpenPaymentLinkAsync(_currentPayment.Payment.PayUrl, _currentPayment.ChannelCode);
        }

        /// <summary>
        /// Hides any privilege prompt before showing the picker, so the two overlays are not shown
        /// together.
        /// </summary>
        private void OpenNotificationChannelPicker()
        {
            CloseNotificationChannelPrivilegePrompt();
            IsNotificationChannelPickerVisible = true;
        }

        private void CloseNotificationChannelPicker()
        {
            IsNotificationChannelPickerVisible = false;
        }

        private void CloseNotificationChannelPrivilegePrompt()
        {
            IsNotificationChannelPrivilegePromptVisible = false;
        }

        private async Task OpenNotificationChannelPrivilegePlansAsync()
        {
            CloseNotificationChannelPrivilegePrompt();
            // The route starts with "//", so Shell treats it as an absolute route to the
            // subscription page.
            await Shell.Current.GoToAsync("//ProSubscriptionPage");
        }

        private async Task SendNotificationChannelTestAsync()
        {
            if (IsSendingNotificationChannelTest)
            {
                return;
            }

            if (!await EnsureCanCreateNotificationTestAsync())
            {
                return;
            }

            IsSendingNotificationChannelTest = true;
            try
            {
                var createdAt = DateTime.Now;
                var request = new TodoReminderApp.Models.TodoCreateRequest
                {
                    Title = _localizer.IsEnglish
                        ? $"Notification channel test {createdAt:HH:mm:ss}"
                        : $"{_localizer.GetSystemLanguageBrandName()}通知渠道测试 {createdAt:HH:mm:ss}",
                    Description = BuildNotificationChannelTestTodoDescription(createdAt),
                    RemindTime = createdAt.Add(NotificationChannelTestDelay),
                    Priority = Constants.Priorities.Medium,
                    GroupId = null,
                    IsRepeated = false,
                    RepeatInterval = 0,
                    IsRandomReminder = false,
                    RandomMinMinutes = 0,
                    RandomMaxMinutes = 0,
                    IsWeatherReminder = false,
                    WeatherLocation = null,
                    WeatherRainEnabled = false,
                    WeatherRainCheckInterval = 0
                };

                var response = await _apiService.PostAsync<TodoReminderApp.Models.ApiResponse<object>>("Todo", request);
                if (response?.Success == true)
                {
                    _userQuotaClientService.Clear();
                    TodoListViewModel.RequestAppearanceRefresh();
                    await ShowAlertAsync(_localizer.Get("Common_Notice"), BuildNotificationChannelTestSuccessMessage());
                    return;
                }

                var failureMessage = string.IsNullOrWhiteSpace(response?.Message)
                    ? GetNotificationChannelTestCreateFailedMessage()
                    : response!.Message!;
                await ShowAlertAsync(_localizer.Get("Common_Error"), _localizer.Format("Test_SendFailedFormat", failureMessage));
            }
            catch (Exception ex)
            {
                await ShowAlertAsync(_localizer.Get("Common_Error"), _localizer.Format("Test_SendFailedFormat", ex.Message));
            }
            finally
            {
                IsSendingNotificationChannelTest = false;
            }
        }

        /// <summary>
        /// A channel restricted to Pro closes the picker and shows the privilege prompt. Any other
        /// channel navigates to the channels page, with the channel type passed as a navigation
        /// parameter.
        /// </summary>
        private async Task OpenNotificationChannelAsync(NotificationChannelListItem item)
        {
            if (item == null)
            {
                return;
            }

            if (await ShouldShowNotificationChannelPrivilegePromptAsync(item))
            {
                CloseNotificationChannelPicker();
                ShowNotificationChannelPrivilegePrompt(item);
                return;
            }

            CloseNotificationChannelPicker();
            await Shell.Current.GoToAsync("NotificationChannelsHtmlPage", new Dictionary<string, object>
            {
                ["ChannelType"] = item.Type
            });
        }

        private TodoReminderApp.Helpers.NotificationChannelPrivilegePromptContent BuildNotificationChannelPrivilegePrompt()
            => TodoReminderApp.Helpers.NotificationChannelPrivilegePromptHelper.Build(_localizer, _notificationChannelPrivilegePromptChannelName);

        private void RaiseNotificationChannelPrivilegePromptPropertyChanges()
        {
            OnPropertyChanged(nameof(NotificationChannelPrivilegePromptEyebrow));
            OnPropertyChanged(nameof(NotificationChannelPrivilegePromptTitle));
            OnPropertyChanged(nameof(NotificationChannelPrivilegePromptMessage));
            OnPropertyChanged(nameof(NotificationChannelPrivilegePromptPrimaryText));
            OnPropertyChanged(nameof(NotificationChannelPrivilegePromptSecondaryText));
        }

        private void ShowNotificationChannelPrivilegePrompt(NotificationChannelListItem item)
        {
            _notificationChannelPrivilegePromptChannelName = item.DisplayName;
            RaiseNotificationChannelPrivilegePromptPropertyChanges();
            IsNotificationChannelPrivilegePromptVisible = true;
        }

        /// <summary>
        /// Pro users and items without a type never see the prompt. For them the bootstrap is not
        /// fetched at all.
        /// </summary>
        private async Task<bool> ShouldShowNotificationChannelPrivilegePromptAsync(NotificationChannelListItem item)
        {
            if (IsProUser || string.IsNullOrWhiteSpace(item.Type))
            {
                return false;
            }

            await EnsureRestrictedNotificationChannelTypesLoadedAsync();
            return _restrictedNotificationChannelTypes.Contains(item.Type);
        }

        /// <summary>
        /// Uses the cached bootstrap and fetches from the network only when the cache has no
        /// channels. A null fetch keeps the cached value. The flag is set even when the result is
        /// empty, so there is no retry unless forceRefresh is passed.
        /// </summary>
        private async Task EnsureRestrictedNotificationChannelTypesLoadedAsync(bool forceRefresh = false)
        {
            if (_hasLoadedRestrictedNotificationChannelTypes && !forceRefresh)
            {
                return;
            }

            var bootstrap = _communityService.GetCachedBootstrap();
            if ((bootstrap?.NotificationChannels?.Count ?? 0) == 0)
            {
                bootstrap = await _communityService.GetBootstrapAsync() ?? bootstrap;
            }

            _restrictedNotificationChannelTypes = (bootstrap?.NotificationChannels ?? new List<TodoReminderApp.Models.CommunityNotificationChannelDto>())
                .Where(channel => channel.IsProOnly && !string.IsNullOrWhiteSpace(channel.Type))
                .Select(channel => channel.Type)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            _hasLoadedRestrictedNotificationChannelTypes = true;
        }

        /// <summary>
        /// Fetches a fresh quota first. Pro accounts pass, and free accounts pass while the pending
        /// count is below the limit: with a limit of 10, a count of 9 passes and a count of 10 gets
        /// the notice instead.
        /// </summary>
        private async Task<bool> EnsureCanCreateNotificationTestAsync()
        {
            var quota = await RefreshQuotaSummaryAsync(true);
            if (quota.IsPro || quota.PendingTodoCount < quota.PendingTodoLimit)
            {
                return true;
            }

            await ShowAlertAsync(
                _localizer.Get("Common_Notice"),
                _localizer.IsEnglish
                    ? $"Free accounts can keep up to {quota.PendingTodoLimit} pending todos. Complete or delete some items first, or upgrade to Pro before sending a notification-channel test."
                    : $"当前已使用 {quota.PendingTodoCount} / {quota.PendingTodoLimit} 个待完成事项，免费用户暂时无法创建测试待办。请先完成或删除部分待办，或前往“订阅套餐”开通 Pro。");
            return false;
        }

        /// <summary>
        /// Membership counts as active when the server grants Pro or the expiry lies in the future.
        /// The Pro flag comes from User, or from the cached store while User is null. The
        /// description stays empty when an expiry exists and membership is active; otherwise it
        /// shows the server-granted text if Pro is granted. For example, IsPro with no expiry gives
        /// that text, and a future expiry without IsPro gives none.
        /// </summary>
        private void RefreshMembershipState()
        {
            var expireAt = GetEffectiveMembershipExpireAtLocal(User);
            var serverGrantedPro = User?.IsPro ?? CurrentUserStore.GetIsPro();
            var isActive = serverGrantedPro || (expireAt.HasValue && expireAt.Value > DateTime.Now);

            MembershipStatusTitle = _localizer.Get(isActive ? "Membership_ActiveTitle" : "Membership_InactiveTitle");
            MembershipExpireText = expireAt.HasValue
                ? (_localizer.IsEnglish
                    ? $"Membership expiry: {expireAt.Value:yyyy-MM-dd HH:mm}"
                    : $"会员到期时间：{expireAt.Value:yyyy-MM-dd HH:mm}")
                : string.Empty;
            MembershipStatusDescription = expireAt.HasValue && isActive
                ? string.Empty
                : serverGrantedPro ? _localizer.Get("Membership_ServerGrantedDescription") : string.Empty;
            OnPropertyChanged(nameof(IsProUser));
            OnPropertyChanged(nameof(IsAppForwardingSectionVisible));
        }

        private string GetMembershipActionHint()
            => string.IsNullOrWhiteSpace(MembershipStatusDescription) ? MembershipExpireText : MembershipStatusDescription;

        /// <summary>
        /// Turns the stored expiry into local time. UTC values are kept, local values are converted
        /// to UTC first, and values of unspecified kind are treated as already UTC.
        /// </summary>
        private static DateTime? GetEffectiveMembershipExpireAtLocal(TodoReminderApp.Models.User? user)
        {
            if (user?.ProExpireAtUtc is not DateTime expireAt)
            {
                return null;
            }

            var utcExpireAt = expireAt.Kind switch
            {
                DateTimeKind.Utc => expireAt,
                DateTimeKind.Local => expireAt.ToUniversalTime(),
                _ => DateTime.SpecifyKind(expireAt, DateTimeKind.Utc)
            };

            return utcExpireAt.ToLocalTime();
        }

        /// <summary>
        /// Any failure while fetching the quota falls back to a default built from the cached Pro
        /// flag, so callers always get a summary back.
        /// </summary>
        private async Task<TodoReminderApp.Models.UserQuotaSummary> RefreshQuotaSummaryAsync(bool forceRefresh = false)
        {
            try
            {
                _quotaSummary = await _userQuotaClientService.GetSummaryAsync(forceRefresh);
            }
            catch
            {
                _quotaSummary = TodoReminderApp.Models.UserQuotaSummary.CreateDefault(CurrentUserStore.GetIsPro());
            }

            return _quotaSummary;
        }

        /// <summary>
        /// Rebuilds everything that depends on language. The payment options are new instances, so
        /// the selection is found again by code. Afterwards the status and hint of an open order
        /// are relocalized, and its QR caption is rebuilt without waiting for it.
        /// </summary>
        private void RefreshLocalizedState()
        {
            SelectedTodoDisplayLayoutMode = TodoDisplayLayoutSettings.GetLayoutMode();
            PaymentChannelOptions = BuildPaymentChannelOptions();
            RefreshNotificationChannelPickerItems();
            RefreshAiLocalizedState();
            SelectedPaymentChannelOption = PaymentChannelOptions.FirstOrDefault(option => option.Code == _selectedPaymentChannelCode) ?? PaymentChannelOptions.FirstOrDefault();
            RefreshMembershipState();
            OnPropertyChanged(nameof(WelcomeUserText));
            OnPropertyChanged(nameof(InviteCodeLineText));
            OnPropertyChanged(nameof(CopyInviteCodeButtonText));
            OnPropertyChanged(nameof(RedeemCenterButtonText));
            OnPropertyChanged(nameof(InvitePointHintText));
            OnPropertyChanged(nameof(IsChineseSelected));
            OnPropertyChanged(nameof(IsEnglishSelected));
            OnPropertyChanged(nameof(DesktopWindowSettingsTitle));
            OnPropertyChanged(nameof(WindowAlwaysOnTopLabel));
            OnPropertyChanged(nameof(WindowAlwaysOnTopHint));
            OnPropertyChanged(nameof(NotificationChannelsTitle));
            OnPropertyChanged(nameof(NotificationChannelsDescription));
            OnPropertyChanged(nameof(NotificationChannelsButtonText));
            OnPropertyChanged(nameof(NotificationChannelsTestButtonText));
            OnPropertyChanged(nameof(NotificationChannelsSummary));
            OnPropertyChanged(nameof(NotificationChannelPickerTitle));
            OnPropertyChanged(nameof(NotificationChannelPickerCloseText));
            OnPropertyChanged(nameof(NotificationChannelPrivilegePromptEyebrow));
            OnPropertyChanged(nameof(NotificationChannelPrivilegePromptTitle));
            OnPropertyChanged(nameof(NotificationChannelPrivilegePromptMessage));
            OnPropertyChanged(nameof(NotificationChannelPrivilegePromptPrimaryText));
            OnPropertyChanged(nameof(NotificationChannelPrivilegePromptSecondaryText));
            OnPropertyChanged(nameof(InstalledApplicationPickerTitle));
            OnPropertyChanged(nameof(InstalledApplicationPickerCloseText));
            OnPropertyChanged(nameof(InstalledApplicationPickerConfirmText));
            OnPropertyChanged(nameof(IsProUser));
            OnPropertyChanged(nameof(IsAppForwardingSectionVisible));
            OnPropertyChanged(nameof(AppForwardingTitle));
            OnPropertyChanged(nameof(AppForwardingDescription));
            OnPropertyChanged(nameof(AppForwardingEnableLabel));
            OnPropertyChanged(nameof(AppForwardingPermissionButtonText));
            OnPropertyChanged(nameof(AppForwardingPermissionStatus));
            OnPropertyChanged(nameof(AppForwardingAutoDismissLabel));
            OnPropertyChanged(nameof(AppForwardingOnlyLockedLabel));
            OnPropertyChanged(nameof(OnlyForwardSmsApplicationsLabel));
            OnPropertyChanged(nameof(OnlyForwardSmsApplicationsDescription));
            OnPropertyChanged(nameof(SmsApplicationPackageStatus));
            OnPropertyChanged(nameof(ForwardSelectedApplicationsLabel));
            OnPropertyChanged(nameof(ForwardSelectedApplicationsDescription));
            OnPropertyChanged(nameof(ManageSelectedApplicationsButtonText));
            OnPropertyChanged(nameof(AppForwardingChannelReuseHint));
            OnPropertyChanged(nameof(AppPackageQueryTitle));
            OnPropertyChanged(nameof(AppPackageQueryDescription));
            OnPropertyChanged(nameof(AppPackageSearchPlaceholder));
            OnPropertyChanged(nameof(UserApplicationsFilterLabel));
            OnPropertyChanged(nameof(SystemApplicationsFilterLabel));
            OnPropertyChanged(nameof(SelectedApplicationSummary));
            OnPropertyChanged(nameof(InstalledAppListEmptyText));
            OnPropertyChanged(nameof(TodoDisplayLayoutTitle));
            OnPropertyChanged(nameof(TodoDisplayLayoutDescription));
            OnPropertyChanged(nameof(TodoLayoutClassicLabel));
            OnPropertyChanged(nameof(TodoLayoutClassicHint));
            OnPropertyChanged(nameof(TodoLayoutTimepageLabel));
            OnPropertyChanged(nameof(TodoLayoutTimepageHint));
            OnPropertyChanged(nameof(TodoLayoutEnabledText));
            OnPropertyChanged(nameof(TodoLayoutDisabledText));
            OnPropertyChanged(nameof(IsClassicTodoLayout));
            OnPropertyChanged(nameof(IsTimepageTodoLayout));
            OnPropertyChanged(nameof(ClassicTodoLayoutStatusText));
            OnPropertyChanged(nameof(TimepageTodoLayoutStatusText));
            OnPropertyChanged(nameof(PaymentHintText));
            OnPropertyChanged(nameof(CurrentOrderSummary));
            RefreshInstalledApplicationItems();

            if (_currentPayment == null)
            {
                return;
            }

            if (_currentPayment.IsPaid)
            {
                CurrentOrderStatusText = _localizer.Format("Plans_PaidFormat", GetPlanTitle(_currentPayment.Plan));
                CurrentOrderActionHint = GetMembershipActionHint();
                return;
            }

            if (_currentPayment.IsClosed)
            {
                CurrentOrderStatusText = _localizer.Get("Plans_OrderClosed");
                CurrentOrderActionHint = _localizer.Get("Plans_OrderClosed");
                return;
            }

            CurrentOrderStatusText = _localizer.Get("Plans_Pending");
            CurrentOrderActionHint = BuildPendingPaymentHint(_currentPayment.ChannelCode, CurrentPaymentQrSource is not null);
            _ = RefreshQrCaptionAsync();
        }

        /// <summary>
        /// Two payment channels, identified by the codes "alipay" and "wechat". Their labels come
        /// from resources.
        /// </summary>
        private IReadOnlyList<TodoReminderApp.Models.SelectableOption> BuildPaymentChannelOptions()
            => new List<TodoReminderApp.Models.SelectableOption>
            {
                new TodoReminderApp.Models.SelectableOption { Code = "alipay", DisplayName = _localizer.Get("Payment_Alipay") },
                new TodoReminderApp.Models.SelectableOption { Code = "wechat", DisplayName = _localizer.Get("Payment_WeChat") }
            };

        /// <summary>
        /// Builds the rows from NotificationChannelCatalog first and then swaps the collection
        /// contents, so the catalog is read before the visible list is cleared.
        /// </summary>
        private void RefreshNotificationChannelPickerItems()
        {
            var items = NotificationChannelCatalog.GetDefinitions()
                .Select(definition => new NotificationChannelListItem
                {
                    Type = definition.Type,
                    DisplayName = definition.DisplayName,
                    Description = definition.Description,
                    IconSource = definition.IconSource,
                    ClientSideOnly = definition.ClientSideOnly
                })
                .ToList();

            NotificationChannelPickerItems.Clear();
            foreach (var item in items)
            {
                NotificationChannelPickerItems.Add(item);
            }
        }

        private void OpenAppNotificationAccess()
        {
        }

        private string BuildNotificationChannelTestTodoTitle(DateTime createdAt)
            => _localizer.IsEnglish
                ? $"Notification channel test {createdAt:HH:mm:ss}"
                : $"叮办通知渠道测试 {createdAt:HH:mm:ss}";

        /// <summary>
        /// The English description includes the creation timestamp, while the Chinese one is a
        /// fixed sentence.
        /// </summary>
        private string BuildNotificationChannelTestTodoDescription(DateTime createdAt)
            => _localizer.IsEnglish
                ? $"Created from Profile at {createdAt:yyyy-MM-dd HH:mm:ss} to verify reminder delivery."
                : "用于验证通知渠道是否可用的测试提醒。";

        private string BuildNotificationChannelTestSuccessMessage()
            => _localizer.IsEnglish
                ? "A test todo has been created. The reminder should arrive in a few seconds."
                : "已创建测试待办，测试提醒会在几秒内送达。";

        private string GetNotificationChannelTestCreateFailedMessage()
            => _localizer.IsEnglish
                ? "Unable to create the test todo."
                : "创建测试待办失败。";

        /// <summary>
        /// Only "wechat" gets its own label. Every other code is shown with the Payment_Alipay
        /// label.
        /// </summary>
        private string GetPaymentChannelDisplayName(string channelCode)
            => channelCode == "wechat" ? _localizer.Get("Payment_WeChat") : _localizer.Get("Payment_Alipay");

        /// <summary>
        /// The plan Id "yearly" gets the yearly title; every other plan gets the monthly title.
        /// </summary>
        private string GetPlanTitle(TodoReminderApp.Models.ProSubscriptionPlan plan)
            => plan.Id == "yearly" ? _localizer.Get("Plans_YearlyTitle") : _localizer.Get("Plans_MonthlyTitle");

        /// <summary>
        /// For link-based channels the hint depends on where the link opens. For QR channels it
        /// uses a desktop or a mobile format with the channel name filled in.
        /// </summary>
        private string BuildPendingPaymentHint(string channelCode, bool shouldDisplayQr)
        {
            if (!shouldDisplayQr)
            {
                return _paymentPlatformService.ShouldOpenPaymentInAppWebView(channelCode)
                    ? _localizer.Get("Plans_OpenInAppBrowserHint")
                    : _localizer.Get("Plans_OpenBrowserHint");
            }

            var channelName = GetPaymentChannelDisplayName(channelCode);
            return _paymentPlatformService.IsDesktopPlatform
                ? _localizer.Format("Plans_PendingQrHintDesktopFormat", channelName)
                : _localizer.Format("Plans_PendingQrHintMobileFormat", channelName);
        }

        /// <summary>
        /// Copies the settings fields into a new object for upload. Each notification channel gets
        /// a new case-insensitive dictionary, so the upload does not share those dictionaries with
        /// Settings. Properties not listed here, such as EffectiveAiAccessSettingsJson, are not set
        /// on the snapshot. Returns null when no settings are loaded.
        /// </summary>
        private TodoReminderApp.Models.UserSettings? CreateSettingsSnapshot()
        {
            if (Settings == null)
            {
                return null;
            }

            return new TodoReminderApp.Models.UserSettings
            {
                Id = Settings.Id,
                UserId = Settings.UserId,
                DefaultRemindInterval = Settings.DefaultRemindInterval,
                EnableEmailNotify = Settings.EnableEmailNotify,
                EnablePushNotify = Settings.EnablePushNotify,
                NotifySound = Settings.NotifySound,
                AppLight = Settings.AppLight,
                Theme = Settings.Theme,
                WxWebhook = Settings.WxWebhook,
                Language = Settings.Language,
                AiAccessSettingsJson = Settings.AiAccessSettingsJson,
                NotificationChannels = Settings.NotificationChannels
                    .Select(channel => new TodoReminderApp.Models.NotificationChannelConfig
                    {
                        Id = channel.Id,
                        Type = channel.Type,
                        Enabled = channel.Enabled,
                        Settings = new Dictionary<string, string>(channel.Settings, StringComparer.OrdinalIgnoreCase)
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// In-app channels set the web view source and return with IsOpeningPayment still true,
        /// which keeps CanReopenPaymentLink false. Browser channels clear the web view and reset
        /// the flag in finally, even when opening throws.
        /// </summary>
        private async Task OpenPaymentLinkAsync(string payUrl, string channelCode)
        {
            IsOpeningPayment = true;
            if (_paymentPlatformService.ShouldOpenPaymentInAppWebView(channelCode))
            {
                InAppPaymentWebViewSource = new UrlWebViewSource { Url = payUrl };
                return;
            }

            try
            {
                InAppPaymentWebViewSource = null;
                await _paymentPlatformService.OpenInBrowserAsync(payUrl);
            }
            finally
            {
                IsOpeningPayment = false;
            }
        }

        /// <summary>
        /// The resource format receives the plan title, the plan amount and the channel name, in
        /// that order.
        /// </summary>
        private string BuildQrCaption(TodoReminderApp.Models.ProSubscriptionPlan plan, string channelCode)
            => _localizer.Format("Plans_QrCaptionFormat", GetPlanTitle(plan), plan.Amount, GetPaymentChannelDisplayName(channelCode));

        /// <summary>
        /// Renders the QR page again so its caption uses the current language. Orders that have no
        /// QR code are skipped.
        /// </summary>
        private async Task RefreshQrCaptionAsync()
        {
            if (_currentPayment == null || !_paymentPlatformService.ShouldDisplayPaymentQr(_currentPayment.ChannelCode))
            {
                return;
            }

            CurrentPaymentQrSource = await QrCodeHtmlBuilder.BuildAsync(
                _currentPayment.Payment.PayUrl,
                BuildQrCaption(_currentPayment.Plan, _currentPayment.ChannelCode));
        }

        /// <summary>
        /// Raises every property derived from _currentPayment. Code that replaces or updates the
        /// order calls this afterwards.
        /// </summary>
        private void NotifyCurrentPaymentChanged()
        {
            OnPropertyChanged(nameof(HasCurrentPayment));
            OnPropertyChanged(nameof(IsPaymentQrVisible));
            OnPropertyChanged(nameof(CanSavePaymentQr));
            OnPropertyChanged(nameof(CanOpenWeChatScanner));
            OnPropertyChanged(nameof(CanReopenPaymentLink));
            OnPropertyChanged(nameof(CurrentOrderSummary));
        }

        /// <summary>
        /// Lists the distinct display names of enabled channels. Types for which the catalog gives
        /// no name are left out. With no settings or nothing enabled, a fixed line is returned.
        /// </summary>
        private string BuildNotificationChannelsSummary()
        {
            var channelNames = Settings?.NotificationChannels?
                .Where(channel => channel.Enabled)
                .Select(channel => NotificationChannelCatalog.GetDisplayName(channel.Type))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct()
                .ToList();

            if (channelNames == null || channelNames.Count == 0)
            {
                return _localizer.IsEnglish
                    ? "No third-party channels configured."
                    : "暂未配置第三方通知渠道。";
            }

            return string.Join(" · ", channelNames);
        }

        /// <summary>
        /// Normalizes both selection lists the same way RefreshAppForwardingStateAsync does before
        /// writing them to the store. When any application entries exist, the package list is
        /// replaced by their packages so the two lists agree.
        /// </summary>
        private void PersistAppForwardingSettings()
        {
            _appForwardingSettings.SelectedApplications = (_appForwardingSettings.SelectedApplications ?? new List<TodoReminderApp.Models.SelectedApplicationInfo>())
                .Where(application => application != null && !string.IsNullOrWhiteSpace(application.PackageName))
                .GroupBy(application => application.PackageName.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    var preferred = group.FirstOrDefault(application => !string.IsNullOrWhiteSpace(application.AppName)) ?? group.First();
                    return new TodoReminderApp.Models.SelectedApplicationInfo
                    {
                        AppName = string.IsNullOrWhiteSpace(preferred.AppName) ? group.Key : preferred.AppName.Trim(),
                        PackageName = group.Key
                    };
                })
                .OrderBy(application => application.AppName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(application => application.PackageName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            _appForwardingSettings.SelectedApplicationPackages = (_appForwardingSettings.SelectedApplicationPackages ?? new List<string>())
                .Where(packageName => !string.IsNullOrWhiteSpace(packageName))
                .Select(packageName => packageName.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(packageName => packageName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (_appForwardingSettings.SelectedApplications.Count > 0)
            {
                _appForwardingSettings.SelectedApplicationPackages = _appForwardingSettings.SelectedApplications
                    .Select(application => application.PackageName)
                    .ToList();
            }

            AppForwardingSettingsStore.Set(_appForwardingSettings);
        }

        private void RaiseAppForwardingPropertyChanges()
        {
            OnPropertyChanged(nameof(IsAppForwardingEnabled));
            OnPropertyChanged(nameof(IsAppForwardingAutoDismissEnabled));
            OnPropertyChanged(nameof(IsAppForwardingOnlyWhenLocked));
            OnPropertyChanged(nameof(IsOnlyForwardSmsApplicationsEnabled));
            OnPropertyChanged(nameof(IsForwardSelectedApplicationsEnabled));
            OnPropertyChanged(nameof(SelectedApplicationSummary));
            OnPropertyChanged(nameof(SmsApplicationPackageStatus));
        }

        /// <summary>
        /// Polls at most 60 times, five seconds apart (about five minutes), on a background task.
        /// Each check runs on the main thread because it updates bound properties. The loop ends
        /// early once the order is paid or closed, and cancellation from StopPaymentStatusPolling
        /// is swallowed.
        /// </summary>
        private void StartPaymentStatusPolling()
        {
            if (_currentPayment == null)
            {
                return;
            }

            StopPaymentStatusPolling();
            _paymentPollingCts = new CancellationTokenSource();
            var token = _paymentPollingCts.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    for (var attempt = 0; attempt < 60 && !token.IsCancellationRequested; attempt++)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(5), token);
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        await MainThread.InvokeOnMainThreadAsync(RefreshPaymentStatusAsync);
                        if ((_currentPayment?.IsPaid ?? false) || (_currentPayment?.IsClosed ?? false))
                        {
                            return;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
            }, token);
        }

        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            RefreshLocalizedState();
        }

        /// <summary>
        /// Layout names are parsed ignoring case, and unknown names are ignored. The theme check
        /// runs before the mode is stored.
        /// </summary>
        private void SetTodoDisplayLayout(string layoutMode)
        {
            if (Enum.TryParse<TodoReminderApp.Models.TodoDisplayLayoutMode>(layoutMode, true, out var mode))
            {
                EnsureLightTodoTheme();
                SelectedTodoDisplayLayoutMode = mode;
            }
        }

        /// <summary>
        /// Only the "graphite-night" preference is replaced, with "classic-white". Any other theme
        /// is left as it is.
        /// </summary>
        private static void EnsureLightTodoTheme()
        {
            if (!string.Equals(TimepageThemeCatalog.GetPreferredTheme().Key, "graphite-night", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            TimepageThemeCatalog.SaveThemeSelection("classic-white", null);
        }

        private static bool IsAndroidPlatform()
            => OperatingSystem.IsAndroid();

        private static bool LoadWindowAlwaysOnTop()
            => TodoReminderApp.Platforms.Windows.WindowExtensions.GetSavedAlwaysOnTop();

        private static void ApplyWindowAlwaysOnTop(bool isAlwaysOnTop)
        {
            TodoReminderApp.Platforms.Windows.WindowExtensions.SetAlwaysOnTop(isAlwaysOnTop);
        }

        /// <summary>
        /// The event can arrive off the UI thread, so the update is moved onto the main thread. The
        /// field is written directly so that ApplyWindowAlwaysOnTop is not called again for a
        /// change that came from the window.
        /// </summary>
        private void OnAlwaysOnTopChanged(bool isAlwaysOnTop)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_isWindowAlwaysOnTop == isAlwaysOnTop)
                {
                    return;
                }

                _isWindowAlwaysOnTop = isAlwaysOnTop;
                OnPropertyChanged(nameof(IsWindowAlwaysOnTop));
            });
        }

        /// <summary>
        /// Uses the current Shell page or the main page. If neither exists, the alert is skipped
        /// and a completed task is returned.
        /// </summary>
        private Task ShowAlertAsync(string title, string message)
        {
            var page = Shell.Current?.CurrentPage ?? MauiApplication.Current?.MainPage;
            return page?.DisplayAlert(title, message, _localizer.Get("Common_Ok")) ?? Task.CompletedTask;
        }

        private Task<bool> ShowConfirmAsync(string title, string message, string accept, string cancel)
        {
            var page = Shell.Current?.CurrentPage ?? MauiApplication.Current?.MainPage;
            return page?.DisplayAlert(title, message, accept, cancel) ?? Task.FromResult(false);
        }

        private void OpenAppSettings()
        {
            try
            {
                AppInfo.ShowSettingsUI();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Open app settings failed: {ex.Message}");
            }
        }
    }
}
