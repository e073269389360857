/*
 * Shows a web view where the user picks a notification channel and edits its settings, and carries
 * out the page's requests on the native side. On appearing, it loads the user's settings and
 * builds a JSON state object: the channels left visible after server policies and Pro status, the
 * selected channel's editor, localized strings, and the API base URL and token. That state goes
 * through NotificationChannelsHtmlDocumentBuilder and becomes the web view source. The page
 * answers by navigating to URLs under BridgeOrigin, and the Navigating handler cancels those and
 * dispatches on their action value. _selectedChannelType picks picker or detail mode on each
 * render. _launchedWithChannelType makes close, back and a finished save leave the page instead of
 * returning to the picker.
 */
using Microsoft.Maui.ApplicationModel;
using System.Text.Json;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;
using TodoReminderApp.Services;

namespace TodoReminderApp.Views;

public partial class NotificationChannelsHtmlPage : ContentPage, IQueryAttributable
{
    /// <summary>
    /// Navigations whose URL starts with this prefix are treated as messages from the HTML page and
    /// cancelled. Any other URL loads normally.
    /// </summary>
    private const string BridgeOrigin = "https://app.notification.local/bridge";

    private readonly UserService _userService;
    private readonly CommunityService _communityService;
    /// <summary>
    /// Shared instance. The page subscribes to its LanguageChanged event only while visible, so
    /// this instance does not keep calling a hidden page.
    /// </summary>
    private readonly LocalizationService _localizer = LocalizationService.Instance;

    /// <summary>
    /// _isRendering and _pendingRender merge overlapping render requests. A request made during a
    /// render runs once more afterwards instead of running in parallel.
    /// </summary>
    private bool _isRendering;
    private bool _pendingRender;
    private bool _isSubscriptionsAttached;
    /// <summary>
    /// False from the moment a new source is assigned until Navigated fires. Script calls into the
    /// page are only attempted while it is true.
    /// </summary>
    private bool _isWebViewReady;
    /// <summary>
    /// True when navigation passed a non-blank channel type. Close, back and a successful save then
    /// pop this page instead of showing the picker.
    /// </summary>
    private bool _launchedWithChannelType;

    private string? _selectedChannelType;
    /// <summary>
    /// Null until loaded, and stays null if loading returned nothing. BuildClientContextAsync then
    /// forbids direct requests, and HandleSaveAsync loads the settings again.
    /// </summary>
    private UserSettings? _settings;

    public NotificationChannelsHtmlPage(UserService userService, CommunityService communityService)
    {
        InitializeComponent();
        _userService = userService;
        _communityService = communityService;
        Title = _localizer.IsEnglish ? "Notification Channels" : "通知渠道";
    }

    public string ChannelType
    {
        get => _selectedChannelType ?? string.Empty;
        // The value arrives URL-encoded from the query, so "we%20chat" becomes "we chat". A blank
        // result clears both the selection and the launch flag.
        set
        {
            var decoded = Uri.UnescapeDataString(value ?? string.Empty);
            _selectedChannelType = string.IsNullOrWhiteSpace(decoded) ? null : decoded;
            _launchedWithChannelType = !string.IsNullOrWhiteSpace(_selectedChannelType);
        }
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // A missing key or a null value leaves any earlier selection as it was.
        if (!query.TryGetValue(nameof(ChannelType), out var selectedChannelTypeObj) || selectedChannelTypeObj == null)
        {
            return;
        }

        ChannelType = selectedChannelTypeObj.ToString() ?? string.Empty;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        AttachSubscriptions();
        // Not awaited. RenderAsync logs and rethrows its own failures, so they surface on this
        // discarded task.
        _ = LoadAndRenderAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Pairs with AttachSubscriptions in OnAppearing. The flag in both methods keeps repeated
        // appear and disappear calls from adding or removing the handler twice.
        DetachSubscriptions();
    }

    private void AttachSubscriptions()
    {
        if (_isSubscriptionsAttached)
        {
            return;
        }

        _isSubscriptionsAttached = true;
        _localizer.LanguageChanged += OnLanguageChanged;
    }

    private void DetachSubscriptions()
    {
        if (!_isSubscriptionsAttached)
        {
            return;
        }

        _isSubscriptionsAttached = false;
        _localizer.LanguageChanged -= OnLanguageChanged;
    }

    private async Task LoadAndRenderAsync()
    {
        await SetBusyAsync(true);
        // A null result leaves _settings null, so a save loads the settings again instead of
        // uploading empty ones over the account's.
        _settings = await _userService.GetUserSettingsAsync();
        // Passes the loaded channels to the cache, or null when loading returned nothing.
        UserSettingsCache.SetNotificationChannels(_settings?.NotificationChannels);
        await RenderAsync();
    }

    private async Task RenderAsync()
    {
        // A render already in progress takes over this request. Its finally block sees
        // _pendingRender and renders again, so several requests during one render cause only one
        // extra pass.
        if (_isRendering)
        {
            _pendingRender = true;
            return;
        }

        _isRendering = true;
        _pendingRender = false;

        try
        {
            // The state is serialized after the awaits in BuildStateAsync finish, so it reflects
            // _selectedChannelType and _settings as they are at that moment.
            var webViewSource = await NotificationChannelsHtmlDocumentBuilder.BuildAsync(JsonSerializer.Serialize(await BuildStateAsync()));

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Reset before the new source loads. A prompt sent in between falls back to a
                // native alert instead of calling script in a page that is not loaded.
                _isWebViewReady = false;
                ChannelsWebView.Source = webViewSource;
            });
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write("NotificationChannelsHtmlPage.RenderAsync", ex);
            // On failure the overlay is hidden here, because no Navigated event will clear it, and
            // the exception is then rethrown to the caller.
            await SetBusyAsync(false);
            throw;
        }
        finally
        {
            _isRendering = false;
            if (_pendingRender)
            {
                _pendingRender = false;
                await RenderAsync();
            }
        }
    }

    private async Task<object> BuildStateAsync()
    {
        var clientContext = await BuildClientContextAsync();
        var definitions = await BuildVisibleChannelDefinitionsAsync(NotificationChannelCatalog.GetDefinitions());
        // A selected channel that the policy filter hid, such as a Pro-only one opened by link, is
        // still added so its editor can open. A definition that cannot be fetched is skipped
        // silently.
        if (!string.IsNullOrWhiteSpace(_selectedChannelType) && definitions.All(item => !string.Equals(item.Type, _selectedChannelType, StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                definitions.Add(NotificationChannelCatalog.GetDefinition(_selectedChannelType));
            }
            catch
            {
            }
        }

        // Channel types in the settings must be unique ignoring case, or ToDictionary throws.
        var existingConfigs = (_settings?.NotificationChannels ?? []).ToDictionary(item => item.Type, StringComparer.OrdinalIgnoreCase);
        var channelOptions = new List<object>();

        if (definitions.Count == 0)
        {
            // With no channels at all, the state falls back to picker mode with an empty options
            // list.
            _selectedChannelType = null;
        }

        object? editor = null;

        if (!string.IsNullOrWhiteSpace(_selectedChannelType))
        {
            // If the selected type matches no definition, the first definition is edited instead.
            // For example, a selection of "unknown" with definitions [email, sms] opens the email
            // editor.
            var definition = definitions.FirstOrDefault(item => string.Equals(item.Type, _selectedChannelType, StringComparison.OrdinalIgnoreCase)) ?? definitions.First();
            var visibleFields = GetVisibleFields(definition);
            existingConfigs.TryGetValue(definition.Type, out var existingConfig);
            // A channel the user never saved is shown with the catalog defaults, and its enabled
            // value comes from that default config.
            existingConfig ??= NotificationChannelCatalog.CreateDefaultConfig(definition.Type);
            var channelType = definition.Type;
            var displayName = definition.DisplayName;
            var description = definition.Description;
            var iconUrl = await NotificationChannelHtmlIconService.GetDataUrlAsync(definition.IconSource);
            var enabled = existingConfig.Enabled;
            var clientSideOnly = definition.ClientSideOnly;
            var clientSideOnlyNotice = _localizer.IsEnglish
                ? "This channel is handled on the current device only."
                : "该渠道仅在当前设备本地执行。";
            var enableLabel = _localizer.IsEnglish ? "Enable this channel" : "启用当前渠道";
            var saveCaption = _localizer.IsEnglish ? "Save Channel" : "保存渠道";

            editor = new
            {
                type = channelType,
                name = displayName,
                description,
                icon = iconUrl,
                enabled,
                clientSideOnly,
                clientSideOnlyNotice,
                enableLabel,
                saveCaption,
                fields = visibleFields.Select(field =>
                {
                    // Values are looked up by field key, and keys the config lacks give null,
                    // which NormalizeFieldValue turns into an empty string.
                    existingConfig.Settings.TryGetValue(field.Key, out var existingFieldValue);
                    return new
                    {
                        key = field.Key,
                        label = field.Label,
                        placeholder = field.Placeholder,
                        hint = field.Hint,
                        required = field.Required,
                        inputType = ToInputTypeToken(field.InputType),
                        value = NormalizeFieldValue(definition.Type, field.Key, existingFieldValue),
                        options = field.Options.Select(option => new
                        {
                            value = option.Code,
                            label = option.DisplayName
                        }).ToList()
                    };
                }).ToList()
            };
        }
        else
        {
            channelOptions.Capacity = definitions.Count;
            foreach (var definition in definitions)
            {
                existingConfigs.TryGetValue(definition.Type, out var existingConfig);
                // A channel counts as configured when any of its setting values is non-blank,
                // regardless of whether it is enabled.
                var hasConfiguredValue = existingConfig?.Settings.Any(entry => !string.IsNullOrWhiteSpace(entry.Value)) == true;
                var channelType = definition.Type;
                var channelName = definition.DisplayName;
                var iconUrl = await NotificationChannelHtmlIconService.GetDataUrlAsync(definition.IconSource);
                var enabled = existingConfig?.Enabled == true;
                channelOptions.Add(new
                {
                    type = channelType,
                    name = channelName,
                    icon = iconUrl,
                    enabled,
                    configured = hasConfiguredValue
                });
            }
        }

        // The web page reads mode to choose its view. "detail" is used whenever a channel is still
        // selected after the checks above, and it carries editor, while "picker" carries options.
        return new
        {
            mode = string.IsNullOrWhiteSpace(_selectedChannelType) ? "picker" : "detail",
            strings = new
            {
                proLabel = _localizer.IsEnglish ? "Required" : "必填",
                privilegeTitle = _localizer.IsEnglish ? "Pro-only notification channel" : "Pro用户专享通知渠道",
                privilegeEyebrow = _localizer.IsEnglish ? "Notification Channels" : "通知渠道",
                privilegeMessage = _localizer.IsEnglish
                    ? "The \"{channel}\" notification channel is reserved for Pro members. Upgrade to Pro to save and use this channel for reminder delivery."
                    : "当前选择的「{channel}」通知渠道仅限 Pro 用户保存和使用。升级为 Pro 后即可继续完成渠道配置，并在提醒与转发场景中正常使用。",
                privilegePrimary = _localizer.IsEnglish ? "View Pro Plans" : "查看 Pro 套餐",
                privilegeSecondary = _localizer.IsEnglish ? "Maybe Later" : "稍后再说"
            },
            header = new
            {
                title = Title,
                subtitle = _localizer.IsEnglish ? "Choose a channel, then configure how reminders should be delivered." : "先选择一个通知渠道，再配置提醒投递方式。"
            },
            picker = new
            {
                pickerTitle = _localizer.IsEnglish ? "Manage Channels" : "管理通知渠道",
                pickerSubtitle = _localizer.IsEnglish ? "Choose a notification channel" : "选择通知渠道",
                pickerHint = _localizer.IsEnglish ? "Tap any platform below. The picker keeps the 4-column launcher layout." : "点击下方任一平台进入设置，列表保持每行 4 个应用。",
                close = _localizer.IsEnglish ? "Close" : "关闭"
            },
            editor,
            options = channelOptions,
            clientContext
        };
    }

    /// <summary>
    /// Orders and filters catalog definitions by server policy. Policies are applied by SortOrder,
    /// then by type, and catalog entries with no policy are added after them in catalog order.
    /// Pro-only types are dropped unless the user is Pro or an admin. For example, with catalog
    /// [email, sms, telegram], policies telegram(sort 0, Pro-only) and sms(sort 1), and a non-Pro
    /// user, the result is [sms, email].
    /// </summary>
    private async Task<List<NotificationChannelDefinition>> BuildVisibleChannelDefinitionsAsync(IReadOnlyList<NotificationChannelDefinition>? definitions)
    {
        var availableDefinitions = definitions?.ToList() ?? [];
        if (availableDefinitions.Count == 0)
        {
            return availableDefinitions;
        }

        var policies = await GetNotificationChannelPoliciesAsync();
        // Without any policies, every catalog definition is shown in catalog order and none is
        // treated as Pro-only.
        if (policies.Count == 0)
        {
            return availableDefinitions;
        }

        var canUseRestrictedChannels = await CanUseRestrictedChannelsAsync();
        // Both dictionaries throw if two entries share a type ignoring case.
        var availableByType = availableDefinitions.ToDictionary(item => item.Type, StringComparer.OrdinalIgnoreCase);
        var policyByType = policies.ToDictionary(item => item.Type, StringComparer.OrdinalIgnoreCase);
        var visibleDefinitions = new List<NotificationChannelDefinition>(availableDefinitions.Count);
        var visibleTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var policy in policies.OrderBy(item => item.SortOrder).ThenBy(item => item.Type, StringComparer.OrdinalIgnoreCase))
        {
            // Policies for types this catalog does not define are ignored.
            if (!availableByType.TryGetValue(policy.Type, out var definition))
            {
                continue;
            }

            if (policy.IsProOnly && !canUseRestrictedChannels)
            {
                continue;
            }

            visibleDefinitions.Add(definition);
            visibleTypes.Add(definition.Type);
        }

        foreach (var definition in availableDefinitions)
        {
            // HashSet.Add returns false for types already placed by the policy loop. A type the
            // policy loop skipped is added to the set here and then checked against its policy
            // again.
            if (!visibleTypes.Add(definition.Type))
            {
                continue;
            }

            if (policyByType.TryGetValue(definition.Type, out var policy) && policy.IsProOnly && !canUseRestrictedChannels)
            {
                continue;
            }

            visibleDefinitions.Add(definition);
        }

        return visibleDefinitions;
    }

    private async Task<IReadOnlyList<CommunityNotificationChannelDto>> GetNotificationChannelPoliciesAsync()
    {
        // The cached bootstrap is used only when it lists at least one channel. Otherwise a fresh
        // fetch is tried, and if that returns null the cached value, possibly null, is kept.
        var bootstrap = _communityService.GetCachedBootstrap();
        if (bootstrap?.NotificationChannels?.Count > 0)
        {
            return bootstrap.NotificationChannels;
        }

        bootstrap = await _communityService.GetBootstrapAsync() ?? bootstrap;
        return bootstrap?.NotificationChannels ?? [];
    }

    private async Task<bool> CanUseRestrictedChannelsAsync()
    {
        var context = await _communityService.GetClientContextAsync();
        // Admins get the same access to restricted channels as Pro users.
        return context.IsAdmin || context.IsPro;
    }

    private async void OnChannelsWebViewNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.Url) || !e.Url.StartsWith(BridgeOrigin, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Cancelling keeps the web view on the current document. The action is then handled
        // natively from the query string.
        e.Cancel = true;

        try
        {
            var uri = new Uri(e.Url);
            var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
            var action = query["action"] ?? string.Empty;

            switch (action)
            {
                case "close":
                {
                    // From the picker, or when the page was opened for one channel, close leaves
                    // the page. From a detail view reached through the picker, it returns to the
                    // picker.
                    if (_launchedWithChannelType || string.IsNullOrWhiteSpace(_selectedChannelType))
                    {
                        await Shell.Current.GoToAsync("..");
                    }
                    else
                    {
                        _selectedChannelType = null;
                        await SetBusyAsync(true);
                        await RenderAsync();
                    }

                    break;
                }
                case "selectChannel":
                {
                    var selectedChannelType = query["type"] ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(selectedChannelType))
                    {
                        // The type is taken as sent. BuildStateAsync later falls back to the first
                        // definition if it matches none.
                        _selectedChannelType = selectedChannelType;
                        await SetBusyAsync(true);
                        await RenderAsync();
                    }
                    break;
                }
                case "back":
                {
                    // Unlike close, back never leaves the page from the picker unless it was
                    // opened for one channel.
                    if (_launchedWithChannelType)
                    {
                        await Shell.Current.GoToAsync("..");
                    }
                    else
                    {
                        _selectedChannelType = null;
                        await SetBusyAsync(true);
                        await RenderAsync();
                    }

                    break;
                }
                case "save":
                    // The payload is URL-escaped Base64 of UTF-8 JSON, decoded by DecodePayload.
                    await HandleSaveAsync(query["payload"]);
                    break;
                case "saveComplete":
                    await HandleSaveCompleteAsync(query["payload"]);
                    break;
                case "openPlans":
                    await OpenPlansAsync();
                    break;
            }
        }
        catch (Exception ex)
        {
            // This is an async void handler, so all failures, including bad Base64 or JSON in a
            // payload, are logged here and the overlay is hidden.
            StartupDiagnostics.Write("NotificationChannelsHtmlPage.OnChannelsWebViewNavigating", ex);
            await SetBusyAsync(false);
        }
    }

    private async Task HandleSaveAsync(string? encodedPayload)
    {
        var payloadJson = DecodePayload(encodedPayload);
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return;
        }

        var request = JsonSerializer.Deserialize<NotificationChannelSaveRequest>(payloadJson, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });
        if (request is null || string.IsNullOrWhiteSpace(request.Type))
        {
            return;
        }

        // Settings that failed to load during render are loaded again here. The save is abandoned
        // quietly if they are still missing.
        _settings ??= await _userService.GetUserSettingsAsync();
        if (_settings is null)
        {
            return;
        }

        var definition = NotificationChannelCatalog.GetDefinition(request.Type);
        var visibleFields = GetVisibleFields(definition);
        // Only fields currently visible are taken from the request. Keys the page sent for hidden
        // fields are dropped, and missing keys become empty strings before NormalizeFieldValue
        // runs.
        var normalizedSettings = visibleFields.ToDictionary(
            field => field.Key,
            field => NormalizeFieldValue(request.Type, field.Key, request.Settings.TryGetValue(field.Key, out var value) ? value : string.Empty),
            StringComparer.OrdinalIgnoreCase);

        // Required fields are checked only when enabling, so a disabled channel can be saved
        // partly filled.
        if (request.Enabled)
        {
            var missingRequiredField = visibleFields.FirstOrDefault(field => field.Required && (!normalizedSettings.TryGetValue(field.Key, out var value) || string.IsNullOrWhiteSpace(value)));
            if (missingRequiredField is not null)
            {
                await ShowAlertAsync(
                    _localizer.IsEnglish ? "Missing Field" : "缺少字段",
                    _localizer.IsEnglish ? $"{missingRequiredField.Label} is required." : $"请填写 {missingRequiredField.Label}。");
                return;
            }
        }

        // This match is case-sensitive, unlike the case-insensitive lookups used when rendering.
        var existingIndex = _settings.NotificationChannels.FindIndex(channel => channel.Type == request.Type);
        var existingConfig = existingIndex >= 0 ? _settings.NotificationChannels[existingIndex] : new NotificationChannelConfig();

        // Keys outside the visible fields, such as fields hidden while app forwarding is off, keep
        // their stored values. A new channel takes them from the catalog defaults instead, so the
        // saved config still holds every key.
        if (existingIndex >= 0)
        {
            foreach (var entry in _settings.NotificationChannels[existingIndex].Settings)
            {
                if (!normalizedSettings.ContainsKey(entry.Key))
                {
                    normalizedSettings[entry.Key] = entry.Value ?? string.Empty;
                }
            }
        }
        else
        {
            foreach (var entry in NotificationChannelCatalog.CreateDefaultConfig(request.Type).Settings)
            {
                if (!normalizedSettings.ContainsKey(entry.Key))
                {
                    normalizedSettings[entry.Key] = entry.Value ?? string.Empty;
                }
            }
        }

        existingConfig.Type = request.Type;
        existingConfig.Enabled = request.Enabled;
        existingConfig.Settings = normalizedSettings;

        if (existingIndex >= 0)
        {
            _settings.NotificationChannels[existingIndex] = existingConfig;
        }
        else
        {
            _settings.NotificationChannels.Add(existingConfig);
        }

        // _settings already holds the edited channel at this point. The whole settings object is
        // sent in a single update.
        await SetBusyAsync(true);

        try
        {
            var result = await _userService.UpdateUserSettingsWithResultAsync(_settings);
            if (!result.Success)
            {
                // A rejection for a restricted channel shows the Pro prompt instead of the generic
                // failure alert.
                if (NotificationChannelPrivilegePromptHelper.IsRestrictedChannelProError(result.RawMessage, result.Message))
                {
                    await ShowChannelPrivilegePromptAsync(request.Type);
                    return;
                }

                await ShowAlertAsync(
                    _localizer.IsEnglish ? "Save Failed" : "保存失败",
                    _localizer.IsEnglish ? "The channel configuration could not be saved." : "渠道配置保存失败。");
                return;
            }

            await CompleteSaveAsync(_settings);
        }
        finally
        {
            // Runs after CompleteSaveAsync may have started a new render, so the overlay is hidden
            // even while the new source loads.
            await SetBusyAsync(false);
        }
    }

    /// <summary>
    /// Here the page sends a whole settings object instead of one channel. It is normalized and
    /// replaces _settings without another upload.
    /// </summary>
    private async Task HandleSaveCompleteAsync(string? encodedPayload)
    {
        var payloadJson = DecodePayload(encodedPayload);
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return;
        }

        var settings = JsonSerializer.Deserialize<UserSettings>(payloadJson, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });
        if (settings is null)
        {
            return;
        }

        await SetBusyAsync(true);
        try
        {
            await CompleteSaveAsync(NormalizeUserSettings(settings));
        }
        finally
        {
            await SetBusyAsync(false);
        }
    }

    private void OnChannelsWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        // Any finished navigation, including the initial load of a new source, marks the page
        // ready and hides the overlay.
        _isWebViewReady = true;
        _ = SetBusyAsync(false);
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // The title is updated before rendering because the state's header reads Title. Errors are
        // logged because nothing awaits this lambda.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            Title = _localizer.IsEnglish ? "Notification Channels" : "通知渠道";
            try
            {
                await SetBusyAsync(true);
                await RenderAsync();
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Write("NotificationChannelsHtmlPage.OnLanguageChanged", ex);
            }
        });
    }

    private async Task<object> BuildClientContextAsync()
    {
        var configuration = Helpers.ServiceHelper.GetService<Microsoft.Extensions.Configuration.IConfiguration>();
        var tokenProvider = Helpers.ServiceHelper.GetService<ITokenProvider>();

        // The trailing slash is trimmed only in the returned apiBaseUrl. CanUseDirectRequests sees
        // the untrimmed value.
        var apiBaseUrl = (configuration["BaseUrlApi"] ?? string.Empty).Trim();
        var token = await tokenProvider.GetAuthorizationHeaderValueAsync() ?? string.Empty;
        // The page receives the base URL and token. It may call the API itself only when both are
        // present and the settings loaded; see CanUseDirectRequests.
        var canUseDirectRequests = _settings is not null && CanUseDirectRequests(apiBaseUrl, token);
        // Without loaded settings, the page receives a snapshot of an empty UserSettings object,
        // with canUseDirectRequests set to false.
        var settings = BuildClientSettingsSnapshot(_settings ?? new UserSettings());

        return new
        {
            apiBaseUrl = apiBaseUrl.TrimEnd('/'),
            token,
            canUseDirectRequests,
            settings
        };
    }

    private async Task CompleteSaveAsync(UserSettings settings)
    {
        // NormalizeUserSettings changes the passed object in place, and that same instance becomes
        // the page's settings.
        _settings = NormalizeUserSettings(settings);
        UserSettingsCache.SetNotificationChannels(_settings.NotificationChannels);

        await ShowAlertAsync(_localizer.Get("Common_Notice"), _localizer.Get("Common_Success"));

        // The success alert is awaited first, so the page leaves or returns to the picker only
        // after the user dismisses it.
        if (_launchedWithChannelType)
        {
            await Shell.Current.GoToAsync("..");
        }
        else
        {
            _selectedChannelType = null;
            await RenderAsync();
        }
    }

    private Task SetBusyAsync(bool isBusy)
    {
        return MainThread.InvokeOnMainThreadAsync(() =>
        {
            LoadingOverlay.IsVisible = isBusy;
        });
    }

    private Task ShowAlertAsync(string title, string message)
    {
        return MainThread.InvokeOnMainThreadAsync(() => DisplayAlert(title, message, _localizer.Get("Common_Ok")));
    }

    private async Task ShowChannelPrivilegePromptAsync(string channelType)
    {
        var prompt = NotificationChannelPrivilegePromptHelper.Build(_localizer, NotificationChannelPrivilegePromptHelper.ResolveChannelDisplayName(channelType));
        var payloadJson = JsonSerializer.Serialize(new
        {
            eyebrow = prompt.Eyebrow,
            title = prompt.Title,
            message = prompt.Message,
            primaryText = prompt.PrimaryText,
            secondaryText = prompt.SecondaryText
        });
        // Base64 contains no quotes or backslashes, so the JSON can be placed inside the
        // single-quoted script string without escaping. The page's script decodes it.
        var payloadBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payloadJson));

        try
        {
            if (_isWebViewReady)
            {
                // The && guard turns the call into a no-op when the page defines no such function.
                // That case still returns here without the native fallback.
                await MainThread.InvokeOnMainThreadAsync(() => ChannelsWebView.EvaluateJavaScriptAsync($"window.showNotificationChannelPrivilegePromptFromBase64 && window.showNotificationChannelPrivilegePromptFromBase64('{payloadBase64}');"));
                return;
            }
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write("NotificationChannelsHtmlPage.ShowChannelPrivilegePromptAsync", ex);
        }

        // Reached when the web view is not ready or the script call threw. Choosing the primary
        // button opens the plans page.
        var confirmed = await MainThread.InvokeOnMainThreadAsync(() => DisplayAlert(prompt.Title, prompt.Message, prompt.PrimaryText, prompt.SecondaryText));
        if (confirmed)
        {
            await OpenPlansAsync();
        }
    }

    private Task OpenPlansAsync()
    {
        // The leading // makes the route absolute, so Shell resets the navigation stack to the
        // plans page.
        return MainThread.InvokeOnMainThreadAsync(() => Shell.Current.GoToAsync("//ProSubscriptionPage"));
    }

    /// <summary>
    /// Returns true once the user confirms, even if opening the system settings then fails and is
    /// only logged.
    /// </summary>
    private async Task<bool> ShowConfirmAsync(string title, string message)
    {
        var confirmed = await MainThread.InvokeOnMainThreadAsync(() =>
            DisplayAlert(title, message, _localizer.IsEnglish ? "Open Settings" : "去设置", _localizer.Get("Common_Cancel")));

        if (!confirmed)
        {
            return false;
        }

        try
        {
            AppInfo.ShowSettingsUI();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write("NotificationChannelsHtmlPage.ShowConfirmAsync", ex);
        }

        return true;
    }

    private static IReadOnlyList<NotificationFieldDefinition> GetVisibleFields(NotificationChannelDefinition definition)
    {
        // The forwarding setting is read on every call, so a render or save picks up its current
        // value.
        var appForwardingEnabled = AppForwardingSettingsStore.Get().Enabled;
        return definition.Fields
            .Where(field => !field.RequiresAppForwardingEnabled || appForwardingEnabled)
            .ToList();
    }

    private static string ToInputTypeToken(NotificationFieldInputType inputType)
    {
        return inputType switch
        {
            NotificationFieldInputType.Text => "text",
            NotificationFieldInputType.Secret => "secret",
            NotificationFieldInputType.Number => "number",
            NotificationFieldInputType.Toggle => "toggle",
            NotificationFieldInputType.Multiline => "multiline",
            NotificationFieldInputType.Choice => "choice",
            _ => "text",
        };
    }

    private static string DecodePayload(string? encodedPayload)
    {
        if (string.IsNullOrWhiteSpace(encodedPayload))
        {
            return string.Empty;
        }

        // The value is URL-unescaped before decoding because Base64 '+' and '/' may arrive
        // percent-encoded. Malformed Base64 throws FormatException to the caller.
        var bytes = Convert.FromBase64String(Uri.UnescapeDataString(encodedPayload));
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    private static string NormalizeFieldValue(string channelType, string fieldKey, string? value)
    {
        // Only the SMS SIM slot is normalized, and the match is case-sensitive. Every other value
        // passes through, with null turned into an empty string.
        if (channelType == "sms" && fieldKey == "simSlot")
        {
            return NormalizeSmsSimSlot(value);
        }

        return value ?? string.Empty;
    }

    private static string NormalizeSmsSimSlot(string? value)
    {
        // Trimmed "1" or "2" is kept. Anything else becomes "0", so " 2 " gives "2", while "3",
        // blank and null give "0".
        return value?.Trim() switch
        {
            "1" => "1",
            "2" => "2",
            "0" => "0",
            "" => "0",
            null => "0",
            _ => "0"
        };
    }

    /// <summary>
    /// Builds the settings copy that the page receives. Null strings become empty, and each
    /// channel's settings become a case-insensitive dictionary with null values turned into "".
    /// </summary>
    private static object BuildClientSettingsSnapshot(UserSettings settings)
    {
        return new
        {
            id = settings.Id,
            userId = settings.UserId,
            defaultRemindInterval = settings.DefaultRemindInterval,
            enableEmailNotify = settings.EnableEmailNotify,
            enablePushNotify = settings.EnablePushNotify,
            notifySound = settings.NotifySound,
            appLight = settings.AppLight,
            theme = settings.Theme ?? string.Empty,
            wxWebhook = settings.WxWebhook ?? string.Empty,
            language = settings.Language ?? string.Empty,
            notificationChannels = settings.NotificationChannels.Select(channel => new
            {
                id = channel.Id,
                type = channel.Type,
                enabled = channel.Enabled,
                settings = channel.Settings.ToDictionary(entry => entry.Key, entry => entry.Value ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            }).ToList()
        };
    }

    private static UserSettings NormalizeUserSettings(UserSettings settings)
    {
        settings.Theme ??= string.Empty;
        settings.WxWebhook ??= string.Empty;
        settings.Language ??= string.Empty;
        settings.NotificationChannels ??= [];

        foreach (var channel in settings.NotificationChannels)
        {
            // Channels without an id get a new 32-character hex id, which the "N" format gives
            // with no hyphens.
            channel.Id = string.IsNullOrWhiteSpace(channel.Id) ? Guid.NewGuid().ToString("N") : channel.Id;
            channel.Type ??= string.Empty;
            channel.Settings ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The settings are rebuilt as a case-insensitive dictionary with normalized values.
            // Keys that differ only by case make ToDictionary throw.
            channel.Settings = channel.Settings.ToDictionary(entry => entry.Key, entry => NormalizeFieldValue(channel.Type, entry.Key, entry.Value), StringComparer.OrdinalIgnoreCase);
        }

        return settings;
    }

    private static bool CanUseDirectRequests(string apiBaseUrl, string? token)
    {
        if (string.IsNullOrWhiteSpace(apiBaseUrl) || string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        return DeviceInfo.Platform != DevicePlatform.iOS || !apiBaseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shape of the JSON the page sends with the save action. It is read with case-insensitive
    /// property names.
    /// </summary>
    private sealed class NotificationChannelSaveRequest
    {
        public string Type { get; set; } = string.Empty;

        public bool Enabled { get; set; }

        public Dictionary<string, string> Settings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
