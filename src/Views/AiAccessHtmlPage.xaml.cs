/*
 * Hosts a WebView-based editor for one AI provider entry and writes its edits back into the
 * account settings. Query parameters choose the provider id and scope. On appearing, the page
 * loads the current user and server settings, derives editable settings, serializes a state object
 * to JSON and assigns the built HTML to the WebView. The HTML page reports back by navigating to
 * URLs under a fixed bridge prefix; the Navigating handler cancels these and turns them into save
 * or delete calls. Both calls rebuild the editable settings, change the provider list of the
 * active scope, push the result to the server and navigate back on success, sharing _userSettings
 * and _settings with the render path.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using TodoReminderApp.Models;
using TodoReminderApp.Services;

namespace TodoReminderApp.Views;

public partial class AiAccessHtmlPage : ContentPage, IQueryAttributable
{
    /// <summary>
    /// Navigations whose URL starts with this prefix (compared case-insensitively) are cancelled
    /// and parsed as commands from the HTML page instead of being loaded.
    /// </summary>
    private const string BridgeOrigin = "https://app.aiaccess.local/bridge";
    /// <summary>
    /// ProviderId value meaning "create a new custom provider" rather than naming an existing one;
    /// BuildState compares it case-insensitively.
    /// </summary>
    private const string NewProviderKey = "__new__";
    private readonly AiAccessService _aiAccessService;
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    private readonly UserService _userService;
    private AiAccessSettings _settings = new();
    /// <summary>
    /// Together with _pendingRender this coalesces render requests: a request made while a render
    /// runs only sets the pending flag, and one more render follows afterward with the state
    /// current at that time.
    /// </summary>
    private bool _isRendering;
    private bool _pendingRender;
    /// <summary>
    /// Keeps the LanguageChanged handler from being added twice when OnAppearing runs again without
    /// an OnDisappearing in between.
    /// </summary>
    private bool _isSubscriptionsAttached;
    /// <summary>
    /// Null means no specific provider was requested, so ResolveProvider falls back to the scope's
    /// selected provider.
    /// </summary>
    private string? _providerId;
    private AiAccessScope _scope = AiAccessScope.Personal;
    private UserSettings? _userSettings;
    private User? _currentUser;

    public AiAccessHtmlPage(AiAccessService aiAccessService, UserService userService)
    {
        InitializeComponent();
        _aiAccessService = aiAccessService;
        _userService = userService;
        Title = _localizer.IsEnglish ? "AI Access" : "AI 接入";
        TopSaveButton.Text = _localizer.IsEnglish ? "Save" : "保存";
    }

    /// <summary>
    /// Both values are unescaped before use. A blank ProviderId clears any earlier id, while a
    /// missing key leaves the previous value. Scope is parsed case-insensitively, so
    /// "adminprousers" gives AdminProUsers, and any unparsable text falls back to Personal.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.TryGetValue("ProviderId", out var providerValue) && providerValue != null)
        {
            var decoded = Uri.UnescapeDataString(providerValue.ToString() ?? string.Empty);
            _providerId = string.IsNullOrWhiteSpace(decoded) ? null : decoded;
        }

        if (query.TryGetValue("Scope", out var scopeValue) && scopeValue != null)
        {
            var decoded = Uri.UnescapeDataString(scopeValue.ToString() ?? string.Empty);
            _scope = Enum.TryParse<AiAccessScope>(decoded, true, out var parsed)
                ? parsed
                : AiAccessScope.Personal;
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        AttachSubscriptions();
        // The load is not awaited, so OnAppearing returns at once; the overlay stays visible until
        // the WebView raises Navigated.
        _ = LoadAndRenderAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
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
        // The order matters: the user is loaded before the scope check because it needs IsAdmin,
        // and account settings are loaded before editable settings are derived from them.
        await SetBusyAsync(true);

        _currentUser = await CurrentUserStore.GetAsync();
        _userSettings = await TryGetUserSettingsAsync();
        _settings = _aiAccessService.GetEditableSettings(_userSettings);
        // A non-admin, or an unloaded user, is moved back to Personal scope even if the query
        // asked for an admin scope, so later renders and saves on this page use the personal list.
        if (_currentUser?.IsAdmin != true && _scope != AiAccessScope.Personal)
        {
            _scope = AiAccessScope.Personal;
        }

        // When the service reports that the local settings should reach the server, they are
        // uploaded before the first render; a failed upload is only logged and rendering
        // continues.
        if (_aiAccessService.ShouldUploadLocalSettings(_userSettings, _settings))
        {
            await TryUploadLocalSettingsAsync();
        }

        await RenderAsync();
    }

    private async Task RenderAsync()
    {
        // A call made while another render is running returns at once and leaves a pending flag,
        // so a burst of requests collapses into at most one follow-up render.
        if (_isRendering)
        {
            _pendingRender = true;
            return;
        }

        _isRendering = true;
        _pendingRender = false;

        try
        {
            // Default serializer options are used, so property names stay exactly as written in
            // the anonymous object built by BuildState.
            var html = await AiAccessHtmlDocumentBuilder.BuildAsync(JsonSerializer.Serialize(BuildState()));
            // Assigning Source makes the WebView navigate, and OnAiAccessWebViewNavigated then
            // hides the busy overlay.
            await MainThread.InvokeOnMainThreadAsync(() => AiAccessWebView.Source = html);
        }
        finally
        {
            _isRendering = false;
            if (_pendingRender)
            {
                _pendingRender = false;
                // The follow-up render reads state as it is now, including any scope, settings or
                // language change made during the previous render.
                await RenderAsync();
            }
        }
    }

    private object BuildState()
    {
        // Normalization runs before every read, so the page always shows catalog-normalized
        // settings, and the normalized result replaces _settings.
        _settings = AiProviderCatalog.Normalize(_settings, _localizer);
        var scopeSettings = GetScopeSettings();
        var isNewProvider = string.Equals(_providerId, NewProviderKey, StringComparison.OrdinalIgnoreCase);
        var provider = ResolveProvider(scopeSettings, isNewProvider);
        // A provider counts as current only when it is both the scope's selected id and enabled,
        // and a new provider never does; a selected provider with Enabled false gives false.
        var isCurrent = !isNewProvider
            && string.Equals(provider.Id, scopeSettings.SelectedProviderId, StringComparison.OrdinalIgnoreCase)
            && provider.Enabled;

        return new
        {
            page = new
            {
                title = Title,
                subtitle = _localizer.IsEnglish
                    ? "Configure the current AI channel with the same native shell + web container flow as notification channel settings."
                    : "使用与通知渠道设置一致的原生外壳加 Web 容器方式来配置当前 AI 渠道。"
            },
            provider = new
            {
                id = isNewProvider ? string.Empty : provider.Id,
                name = string.IsNullOrWhiteSpace(provider.DisplayName) ? provider.ProviderType : provider.DisplayName,
                description = provider.Description,
                iconUrl = AiProviderHtmlIconService.GetDataUrl(provider.ProviderType),
                scopeBadge = BuildScopeBadge(),
                scopeHint = BuildScopeHint(),
                isNewProvider,
                canDelete = !isNewProvider && !provider.IsBuiltIn,
                deleteConfirm = _localizer.IsEnglish ? "Delete this custom provider?" : "确定删除这个自定义供应商吗？",
                buttons = new
                {
                    save = _localizer.IsEnglish ? "Save Provider" : "保存供应商",
                    delete = _localizer.IsEnglish ? "Delete Custom Provider" : "删除自定义供应商"
                },
                labels = new
                {
                    heroTitle = _localizer.IsEnglish ? "Provider Overview" : "渠道概览",
                    name = _localizer.IsEnglish ? "Display Name" : "显示名称",
                    protocol = _localizer.IsEnglish ? "Protocol" : "协议",
                    baseUrl = _localizer.IsEnglish ? "Base URL" : "接口地址",
                    apiKey = "API Key",
                    model = _localizer.IsEnglish ? "Model" : "模型",
                    prompt = _localizer.IsEnglish ? "Custom Prompt" : "自定义提示词",
                    promptHint = _localizer.IsEnglish
                        ? "Add reminder parsing rules or scheduling constraints for this provider."
                        : "可补充提醒解析规则或调度约束。",
                    customConfig = _localizer.IsEnglish ? "Custom Provider Config" : "自定义供应商配置",
                    customConfigHint = _localizer.IsEnglish
                        ? "Only the current provider custom config is used."
                        : "当前仅使用该供应商自己的配置。",
                    currentChannel = _localizer.IsEnglish ? "Set as current channel" : "设为当前渠道"
                },
                placeholders = new
                {
                    name = "OpenAI / Claude / Custom Gateway",
                    baseUrl = "https://api.example.com/v1",
                    apiKey = "sk-...",
                    model = "gpt-4o-mini / claude-3-5-sonnet / gemini-2.0-flash",
                    prompt = _localizer.IsEnglish
                        ? "Example: Always prefer concise Chinese reminders."
                        : "例如：优先生成简洁的中文提醒。",
                    customConfig = "Example: { \"temperature\": 0.2 }"
                },
                values = new
                {
                    displayName = provider.DisplayName,
                    protocol = NormalizeProtocol(provider.Protocol),
                    baseUrl = provider.BaseUrl,
                    apiKey = provider.ApiKey,
                    model = provider.Model,
                    customPrompt = provider.CustomPrompt,
                    customConfigJson = provider.CustomConfigJson,
                    isCurrent
                },
                protocolOptions = BuildProtocolOptions().Select(item => new
                {
                    value = item.Code,
                    label = item.DisplayName
                }).ToList()
            }
        };
    }

    /// <summary>
    /// Picks, in order: a fresh custom template for a new provider, the provider matching the
    /// requested id, the scope's selected provider, then the first provider in the list.
    /// </summary>
    private AiProviderConfig ResolveProvider(AiAccessProviderSet scopeSettings, bool isNewProvider)
    {
        if (isNewProvider)
        {
            return CreateCustomTemplate();
        }

        if (!string.IsNullOrWhiteSpace(_providerId))
        {
            var matchedProvider = scopeSettings.Providers.FirstOrDefault(item =>
                string.Equals(item.Id, _providerId, StringComparison.OrdinalIgnoreCase));
            if (matchedProvider != null)
            {
                return matchedProvider;
            }
        }

        return scopeSettings.Providers.FirstOrDefault(item =>
                   string.Equals(item.Id, scopeSettings.SelectedProviderId, StringComparison.OrdinalIgnoreCase))
               ?? scopeSettings.Providers.First();
    }

    private AiAccessProviderSet GetScopeSettings()
    {
        return _aiAccessService.GetScopeSettings(_settings, _scope);
    }

    /// <summary>
    /// Any scope other than the two admin scopes is labelled Personal.
    /// </summary>
    private string? BuildScopeBadge()
    {
        return _scope switch
        {
            AiAccessScope.AdminAllUsers => _localizer.IsEnglish ? "All Users Default" : "全体用户默认",
            AiAccessScope.AdminProUsers => _localizer.IsEnglish ? "Pro Default" : "Pro 默认",
            _ => _localizer.IsEnglish ? "Personal" : "个人"
        };
    }

    private string? BuildScopeHint()
    {
        return _scope switch
        {
            AiAccessScope.AdminAllUsers => _localizer.IsEnglish
                ? "This provider list becomes the fallback AI entry for users who have not configured their own channel."
                : "这里保存的供应商列表会作为普通用户未单独配置时的默认 AI 渠道。",
            AiAccessScope.AdminProUsers => _localizer.IsEnglish
                ? "This provider list overrides the general default for Pro and admin accounts when their personal scope is empty."
                : "这里保存的供应商列表会在个人范围为空时优先提供给 Pro 与管理员账号。",
            _ => _localizer.IsEnglish
                ? "These providers belong only to your own account."
                : "这里的供应商仅属于你当前账号。"
        };
    }

    private async void OnAiAccessWebViewNavigating(object? sender, WebNavigatingEventArgs e)
    {
        // Any other URL, including the initial HTML load, is left to navigate normally.
        if (string.IsNullOrWhiteSpace(e.Url) || !e.Url.StartsWith(BridgeOrigin, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Cancel is set before the first await because the event source only sees what the handler
        // did before it yields.
        e.Cancel = true;
        try
        {
            var bridgeUri = new Uri(e.Url);
            // Unknown or missing actions are ignored, but the navigation stays cancelled.
            var query = HttpUtility.ParseQueryString(bridgeUri.Query);
            var action = query["action"] ?? string.Empty;

            switch (action)
            {
                case "save":
                    // The payload is a percent-escaped Base64 string of UTF-8 JSON; see
                    // DecodePayload.
                    await HandleSaveAsync(query["payload"]);
                    break;
                case "delete":
                    await HandleDeleteAsync(query["id"]);
                    break;
            }
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write("AiAccessHtmlPage.OnAiAccessWebViewNavigating", ex);
            await SetBusyAsync(false);
            // This handler is async void, so the exception is only logged and the overlay hidden;
            // rethrowing it would reach the synchronization context and end the app.
        }
    }

    private void OnAiAccessWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        // Runs after each completed navigation, so the overlay shown by a load, save or language
        // change is hidden once the page has rendered.
        _ = SetBusyAsync(false);
    }

    private async void OnTopSaveClicked(object? sender, EventArgs e)
    {
        try
        {
            // The expression checks that the script function exists first, so clicking before the
            // page has defined it does nothing; script errors are only logged.
            await AiAccessWebView.EvaluateJavaScriptAsync(
                "window.saveAiAccessProvider && window.saveAiAccessProvider();");
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write("AiAccessHtmlPage.OnTopSaveClicked", ex);
        }
    }

    private async Task HandleSaveAsync(string? encodedPayload)
    {
        // Empty payloads are ignored. Invalid Base64 or JSON throws, and the exception reaches the
        // Navigating handler, which logs it and hides the overlay.
        var json = DecodePayload(encodedPayload);
        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        // Case-insensitive names let camelCase keys from the page, such as displayName, bind to
        // the Pascal-case properties.
        var request = JsonSerializer.Deserialize<AiProviderSaveRequest>(
            json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (request == null)
        {
            return;
        }

        var providerName = request.DisplayName?.Trim() ?? string.Empty;
        var baseUrl = request.BaseUrl?.Trim() ?? string.Empty;
        var apiKey = request.ApiKey?.Trim() ?? string.Empty;
        var model = request.Model?.Trim() ?? string.Empty;

        // Name, base URL, API key and model are required after trimming; prompt and custom config
        // may stay empty.
        if (string.IsNullOrWhiteSpace(providerName)
            || string.IsNullOrWhiteSpace(baseUrl)
            || string.IsNullOrWhiteSpace(apiKey)
            || string.IsNullOrWhiteSpace(model))
        {
            await ShowAlertAsync(
                _localizer.Get("Common_Notice"),
                _localizer.IsEnglish
                    ? "Please fill in the provider name, base URL, API key, and model first."
                    : "请先填写供应商名称、接口地址、API Key 和模型。");
            return;
        }

        // The overlay appears only after validation passes, and the finally block hides it on
        // every exit, including a failed server save.
        await SetBusyAsync(true);
        try
        {
            _userSettings ??= await TryGetUserSettingsAsync();
            // Editable settings are derived again from the account settings (loaded here if still
            // missing), so the edit starts from them rather than from what the page last rendered.
            _settings = _aiAccessService.GetEditableSettings(_userSettings);
            var scopeSettings = GetScopeSettings();
            AiProviderConfig targetProvider;
            // An empty id adds a custom provider with a new Guid in "N" format, 32 hex digits
            // without hyphens.
            if (string.IsNullOrWhiteSpace(request.Id))
            {
                targetProvider = CreateCustomTemplate();
                targetProvider.Id = Guid.NewGuid().ToString("N");
                targetProvider.IsBuiltIn = false;
                scopeSettings.Providers.Add(targetProvider);
            }
            else
            {
                targetProvider = scopeSettings.Providers.First(item =>
                    string.Equals(item.Id, request.Id, StringComparison.OrdinalIgnoreCase));
            }

            targetProvider.DisplayName = providerName;
            targetProvider.BaseUrl = baseUrl;
            targetProvider.ApiKey = apiKey;
            targetProvider.Model = model;
            targetProvider.CustomPrompt = request.CustomPrompt?.Trim() ?? string.Empty;
            targetProvider.CustomConfigJson = request.CustomConfigJson?.Trim() ?? string.Empty;
            targetProvider.Protocol = NormalizeProtocol(request.Protocol);
            // Only per-provider config is used: UseCommonConfig is turned off here and the scope's
            // shared CommonConfigJson is cleared below.
            targetProvider.UseCommonConfig = false;
            // A default description is filled in only when the stored one is blank; otherwise the
            // existing text is trimmed.
            targetProvider.Description = string.IsNullOrWhiteSpace(targetProvider.Description)
                ? (_localizer.IsEnglish
                    ? "AI provider configured inside TodoReminder."
                    : "在应用内配置的 AI 供应商。")
                : targetProvider.Description.Trim();

            // Custom providers always get the custom_gateway type, while built-in ones keep their
            // own type.
            if (!targetProvider.IsBuiltIn)
            {
                targetProvider.ProviderType = "custom_gateway";
            }

            // Marking a provider current makes it the only enabled one. With providers A, B and C,
            // saving B as current enables B, disables A and C and selects B.
            if (request.IsCurrent)
            {
                targetProvider.Enabled = true;
                foreach (var provider in scopeSettings.Providers.Where(item => !string.Equals(item.Id, targetProvider.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    provider.Enabled = false;
                }

                scopeSettings.SelectedProviderId = targetProvider.Id;
            }
            else
            {
                // Unmarking disables the provider, and if it was selected the selection moves to
                // the first other enabled provider, or to an empty id when none is enabled.
                targetProvider.Enabled = false;
                if (string.Equals(scopeSettings.SelectedProviderId, targetProvider.Id, StringComparison.OrdinalIgnoreCase))
                {
                    scopeSettings.SelectedProviderId =
                        scopeSettings.Providers.FirstOrDefault(item => item.Enabled && !string.Equals(item.Id, targetProvider.Id, StringComparison.OrdinalIgnoreCase))?.Id
                        ?? string.Empty;
                }
            }

            scopeSettings.CommonConfigJson = string.Empty;

            // Normalized again before upload so the server receives the same shape the page
            // renders.
            _settings = AiProviderCatalog.Normalize(_settings, _localizer);
            var saved = await SaveSettingsToServerAsync();
            if (!saved)
            {
                return;
            }

            await ShowAlertAsync(
                _localizer.Get("Common_Notice"),
                _localizer.Get("Common_Success"));
            // ".." pops back one level in Shell navigation, so the page closes only after a
            // successful save.
            await Shell.Current.GoToAsync("..");
        }
        finally
        {
            await SetBusyAsync(false);
        }
    }

    private async Task HandleDeleteAsync(string? providerId)
    {
        // Blank ids and ids of unknown or built-in providers are ignored without a message; the
        // finally block still hides the overlay.
        if (string.IsNullOrWhiteSpace(providerId))
        {
            return;
        }

        await SetBusyAsync(true);
        try
        {
            _userSettings ??= await TryGetUserSettingsAsync();
            _settings = _aiAccessService.GetEditableSettings(_userSettings);
            var scopeSettings = GetScopeSettings();

            var existing = scopeSettings.Providers.FirstOrDefault(item => string.Equals(item.Id, providerId, StringComparison.OrdinalIgnoreCase));
            if (existing == null || existing.IsBuiltIn)
            {
                return;
            }

            // RemoveAll with a case-insensitive match also removes any duplicate entries that
            // share the id.
            scopeSettings.Providers.RemoveAll(item => string.Equals(item.Id, providerId, StringComparison.OrdinalIgnoreCase));
            if (string.Equals(scopeSettings.SelectedProviderId, providerId, StringComparison.OrdinalIgnoreCase))
            {
                // When the deleted provider was selected, the selection moves to the first
                // remaining enabled provider or becomes empty.
                scopeSettings.SelectedProviderId = scopeSettings.Providers.FirstOrDefault(item => item.Enabled)?.Id ?? string.Empty;
            }

            scopeSettings.CommonConfigJson = string.Empty;

            _settings = AiProviderCatalog.Normalize(_settings, _localizer);
            var saved = await SaveSettingsToServerAsync();
            if (!saved)
            {
                return;
            }

            await ShowAlertAsync(
                _localizer.Get("Common_Notice"),
                _localizer.Get("Common_Success"));
            await Shell.Current.GoToAsync("..");
        }
        finally
        {
            await SetBusyAsync(false);
        }
    }

    private IReadOnlyList<SelectableOption> BuildProtocolOptions()
    {
        // These codes are exactly the three values NormalizeProtocol can return, so each
        // normalized value matches one option.
        return new List<SelectableOption>
        {
            new()
            {
                Code = "openai_compatible",
                DisplayName = _localizer.IsEnglish ? "OpenAI-Compatible" : "OpenAI 兼容"
            },
            new()
            {
                Code = "anthropic",
                DisplayName = "Anthropic"
            },
            new()
            {
                Code = "gemini",
                DisplayName = "Gemini"
            }
        };
    }

    private static string NormalizeProtocol(string? protocol)
    {
        // Input is trimmed and lower-cased first: " Gemini " gives "gemini", while null, blank or
        // "claude" all give "openai_compatible".
        return protocol?.Trim().ToLowerInvariant() switch
        {
            "anthropic" => "anthropic",
            "gemini" => "gemini",
            _ => "openai_compatible"
        };
    }

    private AiProviderConfig CreateCustomTemplate()
    {
        // Builds a fresh config from the preset flagged as the custom template each time, so new
        // providers share no object with the preset list.
        var template = _aiAccessService.GetPresets().First(item => item.IsCustomTemplate);
        return AiProviderCatalog.CreateConfigFromPreset(template);
    }

    private Task SetBusyAsync(bool isBusy)
    {
        // Routed through the main thread because callers may resume on other threads after
        // awaiting service calls.
        return MainThread.InvokeOnMainThreadAsync(() => LoadingOverlay.IsVisible = isBusy);
    }

    private Task ShowAlertAsync(string title, string message)
    {
        return MainThread.InvokeOnMainThreadAsync(() => DisplayAlert(title, message, _localizer.Get("Common_Ok")));
    }

    private async Task<UserSettings?> TryGetUserSettingsAsync()
    {
        try
        {
            // A null result or an exception yields null, which callers treat as "account not
            // loaded", so empty settings are never uploaded over the account's.
            return await _userService.GetUserSettingsAsync();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write("AiAccessHtmlPage.TryGetUserSettingsAsync", ex);
            return null;
        }
    }

    private async Task TryUploadLocalSettingsAsync()
    {
        // Nothing is uploaded when the account settings could not be loaded; a failed upload is
        // only logged, and the page keeps its local values.
        if (_userSettings == null)
        {
            return;
        }

        try
        {
            _aiAccessService.ApplySettingsToUserSettings(_userSettings, _settings);
            await _userService.UpdateUserSettingsAsync(_userSettings);
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write("AiAccessHtmlPage.TryUploadLocalSettingsAsync", ex);
        }
    }

    private async Task<bool> SaveSettingsToServerAsync()
    {
        // Reloads the account settings if they are still missing; if that fails too, the user sees
        // an error and false is returned so the caller stays on the page.
        if (_userSettings == null)
        {
            _userSettings = await TryGetUserSettingsAsync();
        }

        if (_userSettings == null)
        {
            await ShowAlertAsync(
                _localizer.Get("Common_Error"),
                _localizer.IsEnglish
                    ? "Unable to load your account settings. Please try again later."
                    : "无法加载当前账号设置，请稍后重试。");
            return false;
        }

        _aiAccessService.ApplySettingsToUserSettings(_userSettings, _settings);
        // On failure the server message is shown when present, otherwise a generic one, and false
        // stops the caller from navigating away.
        var syncResult = await _userService.UpdateUserSettingsWithResultAsync(_userSettings);
        if (!syncResult.Success)
        {
            await ShowAlertAsync(
                _localizer.Get("Common_Error"),
                string.IsNullOrWhiteSpace(syncResult.Message)
                    ? (_localizer.IsEnglish ? "Failed to sync AI access settings." : "同步 AI 接入设置失败。")
                    : syncResult.Message);
            return false;
        }

        try
        {
            // After a successful sync the settings are read back from the server; a null result
            // keeps the settings that were just sent.
            var refreshedSettings = await _userService.GetUserSettingsAsync();
            _userSettings = refreshedSettings ?? _userSettings;
            _settings = _aiAccessService.GetEditableSettings(_userSettings);
        }
        catch (Exception refreshEx)
        {
            StartupDiagnostics.Write("AiAccessHtmlPage.SaveSettingsToServerAsync.Refresh", refreshEx);
            // The sync already succeeded, so a failed refresh still stores the edited settings
            // locally and reports success.
            _aiAccessService.SaveSettings(_settings);
            return true;
        }
        _aiAccessService.SaveSettings(_settings);
        return true;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // The body is posted to the main thread, where it updates the native title and button and
        // re-renders the HTML in the new language.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            Title = _localizer.IsEnglish ? "AI Access" : "AI 接入";
            TopSaveButton.Text = _localizer.IsEnglish ? "Save" : "保存";
            await SetBusyAsync(true);
            await RenderAsync();
        });
    }

    private static string DecodePayload(string? encodedPayload)
    {
        if (string.IsNullOrWhiteSpace(encodedPayload))
        {
            return string.Empty;
        }

        // The value is unescaped, then Base64-decoded, then read as UTF-8: "eyJhIjoxfQ%3D%3D"
        // becomes "eyJhIjoxfQ==" and then {"a":1}. Malformed Base64 throws FormatException.
        var bytes = Convert.FromBase64String(Uri.UnescapeDataString(encodedPayload));
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Target of the save payload JSON. Each string defaults to empty, and an empty Id asks
    /// HandleSaveAsync to add a new provider.
    /// </summary>
    private sealed class AiProviderSaveRequest
    {
        public bool IsCurrent { get; set; }

        public string Id { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public string Protocol { get; set; } = string.Empty;

        public string BaseUrl { get; set; } = string.Empty;

        public string ApiKey { get; set; } = string.Empty;

        public string Model { get; set; } = string.Empty;

        public string CustomPrompt { get; set; } = string.Empty;

        public string CustomConfigJson { get; set; } = string.Empty;
    }
}
