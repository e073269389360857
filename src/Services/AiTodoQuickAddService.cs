using System.Collections.Generic;
using System.Linq;
using System.Text;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;
using TodoReminderApp.ViewModels;
using TodoReminderApp.Views;

namespace TodoReminderApp.Services;

public sealed class AiTodoQuickAddService
{
    private readonly IApiService _apiService;
    private readonly UserQuotaClientService _userQuotaClientService;
    private readonly AiAccessService _aiAccessService;
    private readonly UserService _userService;
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    /// <summary>
    /// Set before the first await in RunAsync and reset in its finally block, so a second call
    /// during a run returns at once, and an exception or early return still releases it.
    /// </summary>
    private bool _isRunning;

    public AiTodoQuickAddService(
        IApiService apiService,
        UserQuotaClientService userQuotaClientService,
        AiAccessService aiAccessService,
        UserService userService)
    {
        _apiService = apiService;
        _userQuotaClientService = userQuotaClientService;
        _aiAccessService = aiAccessService;
        _userService = userService;
    }

    /// <summary>
    /// An override is normalized and used without any server fallback. quickInput and initialInput
    /// only go to the input page. onMissingProvider runs only after the "no provider" alert.
    /// </summary>
    public async Task RunAsync(AiAccessSettings? settingsOverride = null, bool quickInput = false, string initialInput = "", Action? onMissingProvider = null)
    {
        if (_isRunning)
        {
            return;
        }

        _isRunning = true;

        try
        {
            var currentUser = await CurrentUserStore.GetAsync();
            AiAccessSettings settings;
            if (settingsOverride != null)
            {
                settings = AiProviderCatalog.Normalize(settingsOverride, _localizer);
            }
            else
            {
                var localSettings = _aiAccessService.LoadSettings();
                // Local settings win when they already have configured providers; otherwise the
                // server's settings are loaded.
                settings = _aiAccessService.HasConfiguredProviders(localSettings)
                    ? localSettings
                    : await TryLoadSettingsFromServerAsync(currentUser);
            }

            // A null current user counts as neither admin nor Pro.
            settings = _aiAccessService.BuildRunnableSettings(settings, currentUser?.IsAdmin == true, currentUser?.IsPro == true);
            var provider = GetSelectedAiProvider(settings);
            // This is a second chance taken only without an override and when the runnable
            // settings still have no configured providers: it reloads from the server and picks
            // the provider again.
            if (provider == null && settingsOverride == null && !_aiAccessService.HasConfiguredProviders(settings))
            {
                settings = _aiAccessService.BuildRunnableSettings(await TryLoadSettingsFromServerAsync(currentUser), currentUser?.IsAdmin == true, currentUser?.IsPro == true);
                provider = GetSelectedAiProvider(settings);
            }

            if (provider == null)
            {
                await ShowAlertAsync(_localizer.Get("Common_Notice"), _localizer.IsEnglish
                    ? "Enable and select an AI provider first."
                    : "请先启用并选择一个 AI 供应商。");
                onMissingProvider?.Invoke();
                return;
            }

            var testResult = await ShowAiTodoTestDialogAsync(settings, provider, quickInput, initialInput);
            // The run ends silently on a null result (no navigation available), an unconfirmed
            // dialog, or a missing suggestion.
            if (testResult?.Confirmed != true || testResult.Suggestion == null)
            {
                return;
            }

            var userInput = testResult.UserInput;
            var suggestion = testResult.Suggestion;
            var todos = testResult.PreviewTodos.ToList();

            while (todos.Count > 0)
            {
                var reviewResult = await ReviewAiTodoSuggestionsAsync(userInput, suggestion, todos);
                if (reviewResult == null || reviewResult.Action == AiTodoSuggestionReviewAction.Cancel)
                {
                    return;
                }

                var reviewedTodos = reviewResult.Todos.ToList();
                if (reviewedTodos.Count == 0)
                {
                    return;
                }

                // Quota is checked before every create, so reaching the limit partway through the
                // loop ends the run after the alert.
                if (!await EnsureCanCreateAiTodoAsync())
                {
                    return;
                }

                if (reviewResult.Action == AiTodoSuggestionReviewAction.AddAll)
                {
                    await CreateAiTodosAsync(reviewedTodos);
                    return;
                }

                var selectedTodo = reviewedTodos.FirstOrDefault(item => string.Equals(item.Id, reviewResult.SelectedTodoId, StringComparison.OrdinalIgnoreCase));
                if (selectedTodo == null)
                {
                    todos = reviewedTodos;
                    continue;
                }

                var isLastRemainingTodo = reviewedTodos.Count == 1;
                var createSucceeded = await CreateAiTodoAsync(selectedTodo, isLastRemainingTodo);
                todos = createSucceeded
                    ? reviewedTodos.Where(item => !string.Equals(item.Id, selectedTodo.Id, StringComparison.OrdinalIgnoreCase)).ToList()
                    : reviewedTodos;
            }
        }
        finally
        {
            _isRunning = false;
        }
    }

    /// <summary>
    /// Prefers the enabled provider whose Id matches SelectedProviderId, ignoring case, then falls
    /// back to the first enabled provider. Example: if the selected provider is disabled and
    /// another is enabled, the other one is returned. With none enabled, the result is null.
    /// </summary>
    private AiProviderConfig? GetSelectedAiProvider(AiAccessSettings settings)
    {
        return settings.Providers.FirstOrDefault(item => item.Enabled && string.Equals(item.Id, settings.SelectedProviderId, StringComparison.OrdinalIgnoreCase))
               ?? settings.Providers.FirstOrDefault(item => item.Enabled);
    }

    private async Task<AiAccessSettings> TryLoadSettingsFromServerAsync(User? currentUser)
    {
        try
        {
            var settings = await _userService.GetUserSettingsAsync();
            var resolved = _aiAccessService.ResolveSettings(settings);
            return _aiAccessService.BuildRunnableSettings(resolved, currentUser?.IsAdmin == true, currentUser?.IsPro == true);
        }
        catch
        {
            // Any exception while fetching or resolving server settings falls back to locally
            // stored settings, so callers always receive a settings object.
            return _aiAccessService.BuildRunnableSettings(_aiAccessService.LoadSettings(), currentUser?.IsAdmin == true, currentUser?.IsPro == true);
        }
    }

    private async Task<AiTodoTestInputPage.Result?> ShowAiTodoTestDialogAsync(
        AiAccessSettings settings,
        AiProviderConfig provider,
        bool quickInput,
        string initialInput)
    {
        var page = new AiTodoTestInputPage(
            provider.DisplayName,
            _localizer.IsEnglish,
            (userInput, cancellationToken) => _aiAccessService.SuggestTodoAsync(settings, provider, userInput, DateTime.Now, cancellationToken),
            initialInput,
            quickInput);

        // Without any navigation stack this returns null, and RunAsync then ends without an alert.
        var navigation = Shell.Current?.Navigation ?? Application.Current?.MainPage?.Navigation;
        if (navigation == null)
        {
            return null;
        }

        await navigation.PushModalAsync(page);
        // The page is pushed and then awaited for its result; this method does not pop it.
        return await page.WaitForResultAsync();
    }

    private async Task<AiTodoSuggestionReviewResult?> ReviewAiTodoSuggestionsAsync(
        string userInput,
        AiTodoSuggestionResult suggestion,
        IReadOnlyList<AiTodoSuggestionItem> todos)
    {
        var page = new AiTodoSuggestionReviewPage(todos, userInput, suggestion.Message, _localizer.IsEnglish);
        var navigation = Shell.Current?.Navigation ?? Application.Current?.MainPage?.Navigation;
        if (navigation == null)
        {
            return null;
        }

        await navigation.PushModalAsync(page);
        return await page.WaitForResultAsync();
    }

    private async Task<bool> EnsureCanCreateAiTodoAsync()
    {
        var quotaSummary = await _userQuotaClientService.GetSummaryAsync(forceRefresh: true);
        // Pro accounts always pass. Free accounts pass only while the count is below the limit:
        // with a limit of 10, 9 passes and 10 shows the alert and returns false.
        if (quotaSummary.IsPro || quotaSummary.PendingTodoCount < quotaSummary.PendingTodoLimit)
        {
            return true;
        }

        await ShowAlertAsync(_localizer.Get("Common_Notice"), _localizer.IsEnglish
            ? $"Free accounts can keep up to {quotaSummary.PendingTodoLimit} pending todos. Complete or delete some items first, or upgrade to Pro before creating new AI todos."
            : $"当前待办数量已达 {quotaSummary.PendingTodoCount} / {quotaSummary.PendingTodoLimit}。请先完成或删除部分待办，或升级到 Pro 后再创建新的 AI 待办。");
        return false;
    }

    private async Task<bool> CreateAiTodoAsync(AiTodoSuggestionItem item, bool showSuccessMessage)
    {
        // A non-empty message means the item is invalid; it is shown as a notice and no request is
        // sent.
        var validationMessage = ValidateAiTodoSuggestionItem(item);
        if (!string.IsNullOrWhiteSpace(validationMessage))
        {
            await ShowAlertAsync(_localizer.Get("Common_Notice"), validationMessage);
            return false;
        }

        var request = AiTodoSuggestionHelper.BuildCreateRequest(item);
        var response = await _apiService.PostAsync<ApiResponse<object>>("Todo", request);
        if (response?.Success != true)
        {
            await ShowAlertAsync(
                _localizer.Get("Common_Error"),
                string.IsNullOrWhiteSpace(response?.Message) ? (_localizer.IsEnglish ? "Failed to create the todo item." : "创建待办失败。") : response.Message);
            return false;
        }

        _userQuotaClientService.Clear();
        await RefreshTodoListAfterCreateAsync();
        if (showSuccessMessage)
        {
            await ShowAlertAsync(_localizer.Get("Common_Notice"), _localizer.IsEnglish ? "The AI todo has been added successfully." : "AI 解析待办已成功添加。");
        }

        return true;
    }

    private async Task CreateAiTodosAsync(IReadOnlyList<AiTodoSuggestionItem> selectedTodos)
    {
        // Validation failures and post failures are both counted as failures without stopping the
        // batch. All failed titles are collected, but only the first failure message is kept.
        var successCount = 0;
        var failedTitles = new List<string>();
        var firstFailureMessage = string.Empty;

        foreach (var item in selectedTodos)
        {
            var validationMessage = ValidateAiTodoSuggestionItem(item);
            if (!string.IsNullOrWhiteSpace(validationMessage))
            {
                failedTitles.Add(item.Title);
                if (string.IsNullOrWhiteSpace(firstFailureMessage))
                {
                    firstFailureMessage = validationMessage;
                }

                continue;
            }

            var request = AiTodoSuggestionHelper.BuildCreateRequest(item);
            var response = await _apiService.PostAsync<ApiResponse<object>>("Todo", request);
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
                    : response.Message;
            }
        }

        // The quota is cleared and the list refreshed once after the batch, and only when at least
        // one item was created.
        if (successCount > 0)
        {
            _userQuotaClientService.Clear();
            await RefreshTodoListAfterCreateAsync();
        }

        if (failedTitles.Count == 0)
        {
            await ShowAlertAsync(_localizer.Get("Common_Notice"), _localizer.IsEnglish
                ? $"Added {successCount} AI todo item(s) successfully."
                : $"已成功添加 {successCount} 个 AI 解析待办。");
            return;
        }

        var title = successCount > 0 ? _localizer.Get("Common_Notice") : _localizer.Get("Common_Error");
        var builder = new StringBuilder();
        if (_localizer.IsEnglish)
        {
            if (successCount > 0)
            {
                builder.AppendLine($"Added {successCount} todo item(s).");
                builder.AppendLine();
            }

            builder.AppendLine(firstFailureMessage);
            builder.AppendLine();
            builder.Append("Failed items: ");
            builder.Append(string.Join(", ", failedTitles));
        }
        else
        {
            if (successCount > 0)
            {
                builder.AppendLine($"已成功添加 {successCount} 个待办事项。");
                builder.AppendLine();
            }

            builder.AppendLine(firstFailureMessage);
            builder.AppendLine();
            builder.Append("失败条目：");
            builder.Append(string.Join("、", failedTitles));
        }

        await ShowAlertAsync(title, builder.ToString().Trim());
    }

    private string ValidateAiTodoSuggestionItem(AiTodoSuggestionItem item)
    {
        return AiTodoSuggestionHelper.Validate(item, _localizer.IsEnglish, DateTime.Now);
    }

    private static async Task RefreshTodoListAfterCreateAsync()
    {
        TodoListViewModel.RequestAppearanceRefresh();

        var activeViewModel = TodoListViewModel.GetActiveInstance();
        if (activeViewModel != null)
        {
            await activeViewModel.RefreshCurrentLayoutAsync(forceRebuildList: true);
        }
    }

    private Task ShowAlertAsync(string title, string message)
    {
        var page = Shell.Current?.CurrentPage ?? Application.Current?.MainPage;
        // When neither a current page nor a main page exists, this completes without showing
        // anything.
        return page?.DisplayAlert(title, message, _localizer.Get("Common_Ok")) ?? Task.CompletedTask;
    }
}
