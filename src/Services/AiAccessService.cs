using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

/// <summary>
/// The AI provider settings: the user's own (kept on the account as UserSettings.AiAccessSettingsJson
/// and on the device by AiAccessSettingsStore), the managed defaults the server resolves for the
/// user, which of them a run uses, and the todo suggestion call to the chosen provider in its own
/// protocol.
/// </summary>
public class AiAccessService
{
    private const string ManagedSource = "managed";
    private const string PersonalSource = "personal";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly LocalizationService _localizer = LocalizationService.Instance;

    public AiAccessSettings LoadSettings() => AiAccessSettingsStore.Get(_localizer);

    public void SaveSettings(AiAccessSettings settings) => AiAccessSettingsStore.SetPersonal(settings, _localizer);

    public IEnumerable<AiProviderPreset> GetPresets() => AiProviderCatalog.GetPresets(_localizer);

    public bool HasConfiguredProviders(AiAccessSettings settings) => AiAccessSettingsStore.HasConfiguredProviders(settings);

    /// <summary>
    /// Null for blank or unreadable JSON; otherwise the settings, normalized.
    /// </summary>
    public AiAccessSettings? DeserializeSettings(string json)
    {
        try
        {
            return string.IsNullOrWhiteSpace(json)
                ? null
                : AiProviderCatalog.Normalize(JsonSerializer.Deserialize<AiAccessSettings>(json, ReadOptions), _localizer);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The settings the account holds, or those on this device while the account holds none.
    /// </summary>
    public AiAccessSettings GetEditableSettings(UserSettings? userSettings)
        => DeserializeSettings(userSettings?.AiAccessSettingsJson ?? string.Empty) ?? LoadSettings();

    /// <summary>
    /// The device's settings go up once: when the account holds none and the device has some.
    /// </summary>
    public bool ShouldUploadLocalSettings(UserSettings? userSettings, AiAccessSettings settings)
        => userSettings != null && string.IsNullOrWhiteSpace(userSettings.AiAccessSettingsJson) && HasConfiguredProviders(settings);

    public void ApplySettingsToUserSettings(UserSettings userSettings, AiAccessSettings settings)
        => userSettings.AiAccessSettingsJson = JsonSerializer.Serialize(AiProviderCatalog.Normalize(settings, _localizer));

    public bool HasPersonalSettings(UserSettings? userSettings)
        => DeserializeSettings(userSettings?.AiAccessSettingsJson ?? string.Empty) is { } settings && HasConfiguredProviders(settings);

    public bool HasManagedSettings(UserSettings? userSettings) => GetManagedSettings(userSettings) != null;

    /// <summary>
    /// Managed settings are used when the user has none of their own, or chose them on this device.
    /// </summary>
    public bool IsUsingManagedSettings(UserSettings? userSettings)
        => HasManagedSettings(userSettings)
           && (!HasPersonalSettings(userSettings) || AiAccessSettingsStore.GetPreferredSource() == ManagedSource);

    /// <summary>
    /// The choice between managed and own settings is kept on this device.
    /// </summary>
    public void ApplyManagedDefaultUsage(UserSettings userSettings, bool useManaged)
        => AiAccessSettingsStore.SetPreferredSource(useManaged ? ManagedSource : PersonalSource);

    /// <summary>
    /// The settings a run starts from: the managed ones when in use, else the editable ones.
    /// </summary>
    public AiAccessSettings ResolveSettings(UserSettings? userSettings)
        => (IsUsingManagedSettings(userSettings) ? GetManagedSettings(userSettings) : null) ?? GetEditableSettings(userSettings);

    public AiAccessProviderSet GetScopeSettings(AiAccessSettings settings, AiAccessScope scope)
    {
        settings.AdminDefaults ??= new AiAccessAdminDefaults();
        return scope switch
        {
            AiAccessScope.AdminAllUsers => settings.AdminDefaults.AllUsers,
            AiAccessScope.AdminProUsers => settings.AdminDefaults.ProUsers,
            _ => settings
        };
    }

    /// <summary>
    /// The user's own providers when one is enabled; otherwise the admin defaults this account may
    /// use: the Pro list for Pro and admin accounts when it has an enabled provider, else the list
    /// for all users.
    /// </summary>
    public AiAccessSettings BuildRunnableSettings(AiAccessSettings settings, bool isAdmin, bool isPro)
    {
        var normalized = AiProviderCatalog.Normalize(settings, _localizer);
        if (normalized.Providers.Any(item => item.Enabled))
        {
            return normalized;
        }

        var defaults = normalized.AdminDefaults!;
        var fallback = (isAdmin || isPro) && defaults.ProUsers.Providers.Any(item => item.Enabled) ? defaults.ProUsers : defaults.AllUsers;
        return new AiAccessSettings { Providers = fallback.Providers, SelectedProviderId = fallback.SelectedProviderId };
    }

    /// <summary>
    /// The provider's own options (its custom config JSON object) with its model, as sent in each
    /// request. Throws when the custom config is not a JSON object.
    /// </summary>
    public string BuildEffectiveConfigPreview(AiAccessSettings settings, AiProviderConfig provider)
        => BuildOptions(provider).ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// Sends the user's text to the provider at its BaseUrl in its protocol (OpenAI-compatible
    /// chat/completions, Anthropic messages, Gemini models/{model}:generateContent), with a prompt
    /// that gives the current time and asks for a JSON answer, and reads the todos from that answer.
    /// Failures come back as an unsuccessful result; only the caller's cancellation throws.
    /// </summary>
    public async Task<AiTodoSuggestionResult> SuggestTodoAsync(AiAccessSettings settings, AiProviderConfig provider, string userInput, DateTime now, CancellationToken cancellationToken)
    {
        var isEnglish = _localizer.IsEnglish;
        if (string.IsNullOrWhiteSpace(provider.BaseUrl) || string.IsNullOrWhiteSpace(provider.ApiKey) || string.IsNullOrWhiteSpace(provider.Model))
        {
            return Fail(isEnglish ? "Fill in the provider's base URL, API key and model first." : "请先填写供应商的接口地址、API Key 和模型。");
        }

        string? answer;
        var body = string.Empty;
        try
        {
            using var request = BuildRequest(provider, BuildSystemPrompt(provider, now), userInput.Trim());
            using var response = await Http.SendAsync(request, cancellationToken);
            body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return Fail((isEnglish ? "The AI provider answered HTTP " : "AI 供应商返回 HTTP ") + (int)response.StatusCode, body);
            }

            answer = ReadAnswer(provider.Protocol, JsonNode.Parse(body));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return Fail((isEnglish ? "The AI request failed: " : "AI 请求失败：") + ex.Message, body);
        }

        return ParseAnswer(answer ?? string.Empty, isEnglish);
    }

    private static string BuildSystemPrompt(AiProviderConfig provider, DateTime now)
    {
        var prompt = $$"""
            You turn the user's reminder text into todo items. The current local time is {{now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)}} ({{now.ToString("dddd", CultureInfo.InvariantCulture)}}).
            Answer with one JSON object only, no other text:
            {"matched": true, "message": "a short note for the user", "todos": [{"title": "...", "description": "...", "remindTime": "yyyy-MM-ddTHH:mm:ss (local time)", "isRepeated": false, "repeatMode": "Daily|Weekly|Monthly|CustomInterval", "repeatInterval": 0, "repeatWeekDays": 0, "repeatMonthDay": 0}]}
            repeatInterval is in minutes (CustomInterval); repeatWeekDays is a bit mask, Monday 1, Tuesday 2, Wednesday 4, Thursday 8, Friday 16, Saturday 32, Sunday 64 (Weekly); repeatMonthDay is 1-31 (Monthly).
            When the text holds no reminder, answer matched false with an empty todos list.
            """;
        return string.IsNullOrWhiteSpace(provider.CustomPrompt) ? prompt : prompt + "\n" + provider.CustomPrompt;
    }

    private static JsonObject BuildOptions(AiProviderConfig provider)
    {
        var options = string.IsNullOrWhiteSpace(provider.CustomConfigJson)
            ? new JsonObject()
            : JsonNode.Parse(provider.CustomConfigJson)!.AsObject();
        options["model"] = provider.Model;
        return options;
    }

    private static HttpRequestMessage BuildRequest(AiProviderConfig provider, string systemPrompt, string userInput)
    {
        var baseUrl = provider.BaseUrl.TrimEnd('/');
        var body = BuildOptions(provider);
        HttpRequestMessage request;
        switch (NormalizeProtocol(provider.Protocol))
        {
            case "anthropic":
                body["system"] = systemPrompt;
                body["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = userInput });
                body["max_tokens"] ??= 2048;
                request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/messages");
                request.Headers.Add("x-api-key", provider.ApiKey);
                request.Headers.Add("anthropic-version", "2023-06-01");
                break;
            case "gemini":
                // Gemini takes the model in the path.
                body.Remove("model");
                body["systemInstruction"] = new JsonObject { ["parts"] = new JsonArray(new JsonObject { ["text"] = systemPrompt }) };
                body["contents"] = new JsonArray(new JsonObject
                {
                    ["role"] = "user",
                    ["parts"] = new JsonArray(new JsonObject { ["text"] = userInput })
                });
                request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/models/{Uri.EscapeDataString(provider.Model)}:generateContent");
                request.Headers.Add("x-goog-api-key", provider.ApiKey);
                break;
            default:
                body["messages"] = new JsonArray(
                    new JsonObject { ["role"] = "system", ["content"] = systemPrompt },
                    new JsonObject { ["role"] = "user", ["content"] = userInput });
                request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/chat/completions");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", provider.ApiKey);
                break;
        }

        request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return request;
    }

    private static string? ReadAnswer(string protocol, JsonNode? body) => NormalizeProtocol(protocol) switch
    {
        "anthropic" => body?["content"]?[0]?["text"]?.GetValue<string>(),
        "gemini" => body?["candidates"]?[0]?["content"]?["parts"]?[0]?["text"]?.GetValue<string>(),
        _ => body?["choices"]?[0]?["message"]?["content"]?.GetValue<string>()
    };

    /// <summary>
    /// Reads the JSON object in the answer (models may wrap it in a code fence or a sentence);
    /// items without a title are dropped and the rest tidied by AiTodoSuggestionHelper.
    /// </summary>
    private static AiTodoSuggestionResult ParseAnswer(string answer, bool isEnglish)
    {
        var start = answer.IndexOf('{');
        var end = answer.LastIndexOf('}');
        try
        {
            var reply = start < 0 || end < start ? null : JsonSerializer.Deserialize<SuggestionReply>(answer[start..(end + 1)], ReadOptions);
            if (reply != null)
            {
                var todos = (reply.Todos ?? new List<AiTodoSuggestionItem>())
                    .Where(item => !string.IsNullOrWhiteSpace(item.Title))
                    .Select(AiTodoSuggestionHelper.Normalize)
                    .ToList();
                return new AiTodoSuggestionResult
                {
                    Success = true,
                    Matched = reply.Matched && todos.Count > 0,
                    Message = reply.Message ?? string.Empty,
                    RawResponse = answer,
                    Todos = todos
                };
            }
        }
        catch (JsonException)
        {
        }

        return Fail(isEnglish ? "The AI answer could not be read as todo items." : "无法把 AI 的回答解析为待办。", answer);
    }

    private static string NormalizeProtocol(string? protocol) => protocol?.Trim().ToLowerInvariant() switch
    {
        "anthropic" => "anthropic",
        "gemini" => "gemini",
        _ => "openai_compatible"
    };

    /// <summary>
    /// The user's managed defaults: the effective settings the server sent, when they have a
    /// configured provider and are not the user's own.
    /// </summary>
    private AiAccessSettings? GetManagedSettings(UserSettings? userSettings)
    {
        var effectiveJson = userSettings?.EffectiveAiAccessSettingsJson ?? string.Empty;
        var managed = effectiveJson == userSettings?.AiAccessSettingsJson ? null : DeserializeSettings(effectiveJson);
        return managed != null && HasConfiguredProviders(managed) ? managed : null;
    }

    private static AiTodoSuggestionResult Fail(string message, string? rawResponse = null)
        => new() { Message = message, RawResponse = rawResponse };

    private sealed class SuggestionReply
    {
        public bool Matched { get; set; }
        public string? Message { get; set; }
        public List<AiTodoSuggestionItem>? Todos { get; set; }
    }
}
