/*
 * Tests the client's AI features against the in-process server: saving and deleting a custom
 * provider, quick add through three provider protocols, quick add with no provider, and a failing
 * provider. SaveNewProviderAsync and SaveAsync repeat the access page's save through the same
 * service calls. They edit the personal scope, normalize it, push it to the account settings and,
 * on success, read it back and keep it on the device. ModalAsync waits for a page on the first
 * window's modal stack, and ButtonOf finds a button by any of its texts.
 */
using System.Collections;
using Microsoft.Extensions.DependencyInjection;
using TodoReminderApp.HeadlessHost;
using TodoReminderApp.Models;
using TodoReminderApp.Services;
using TodoReminderApp.Views;

namespace TodoReminderApp.Tests;

public class AiTests
{
    [Fact]
    public async Task A_custom_provider_saved_as_the_access_page_saves_it_reads_back_from_the_account_and_the_device_and_deletes()
    {
        using var services = await TestHost.CreateServicesAsync();
        var store = (await TestHost.ServerAsync()).Store;
        var user = await TestHost.SignInNewUserAsync(services);
        var ai = services.GetRequiredService<AiAccessService>();
        var users = services.GetRequiredService<UserService>();

        // A blank API key is refused, and the account's AI settings JSON stays null afterwards.
        Assert.False((await SaveNewProviderAsync(services, "Gateway", "http://127.0.0.1:9/v1", " ", "m1")).Success);
        Assert.Null(store.SettingsOf(user.Id).AiAccessSettingsJson);
        Assert.True((await SaveNewProviderAsync(services, "Gateway", "http://127.0.0.1:9/v1", "sk-test", "m1", "anthropic")).Success);
        var account = ai.GetEditableSettings(await users.GetUserSettingsAsync());
        var saved = account.Providers.Single(p => !p.IsBuiltIn);
        // The saved provider is also the selected one, because SaveNewProviderAsync sets
        // SelectedProviderId to its id.
        Assert.Equal(("Gateway", "sk-test", "m1", "anthropic", saved.Id), (saved.DisplayName, saved.ApiKey, saved.Model, saved.Protocol, account.SelectedProviderId));
        // LoadSettings reads the device copy, which has exactly one enabled provider because the
        // helper disabled all others before adding.
        Assert.Equal(saved.Id, ai.LoadSettings().Providers.Single(p => p.Enabled).Id);

        // As the page's delete does: remove it, and save the same way.
        var userSettings = await users.GetUserSettingsAsync();
        var settings = ai.GetEditableSettings(userSettings);
        // The provider is removed from the personal scope, the scope it was added to.
        ai.GetScopeSettings(settings, AiAccessScope.Personal).Providers.RemoveAll(p => p.Id == saved.Id);
        Assert.True((await SaveAsync(services, userSettings!, settings)).Success);
        // Both the account copy and the device copy must have lost it, since SaveAsync writes the
        // device copy from the account only after a successful save.
        Assert.DoesNotContain(ai.GetEditableSettings(await users.GetUserSettingsAsync()).Providers, p => !p.IsBuiltIn);
        Assert.DoesNotContain(ai.LoadSettings().Providers, p => !p.IsBuiltIn);
    }

    [Theory]
    [InlineData("openai_compatible", "ai/openai/v1")]
    [InlineData("anthropic", "ai/anthropic/v1")]
    [InlineData("gemini", "ai/gemini/v1beta")]
    public async Task Quick_add_sends_the_typed_text_to_the_provider_lists_the_suggestions_and_adds_them_all(string protocol, string path)
    {
        using var services = await TestHost.CreateServicesAsync();
        var server = await TestHost.ServerAsync();
        var user = await TestHost.SignInNewUserAsync(services);
        // The base URL is the server's base plus the protocol's path from InlineData, so each
        // protocol's request and reply format is exercised.
        Assert.True((await SaveNewProviderAsync(services, "Stand-in", server.BaseUrl + path, "sk-test", "stand-in-1", protocol)).Success);
        // A page is shown first so there is a window whose navigation holds the modals that
        // ModalAsync looks for.
        await TestHost.ShowAsync(new ContentPage());
        var dispatcher = HeadlessPlatform.Dispatcher!;
        Task run = Task.CompletedTask;
        // The task is only started on the dispatcher and kept in run, so the test can drive the
        // modals it opens and await it later.
        await dispatcher.DispatchAsync(() => { run = services.GetRequiredService<AiTodoQuickAddService>().RunAsync(quickInput: true); });

        var input = await ModalAsync<AiTodoTestInputPage>();
        await dispatcher.DispatchAsync(() =>
        {
            // Two lines are typed, and two suggestions are expected back.
            input.GetVisualTreeDescendants().OfType<Editor>().First().Text = "Buy milk\nCall the bank";
            ButtonOf(input, "Parse", "解析").SendClicked();
        });
        var review = await ModalAsync<AiTodoSuggestionReviewPage>();
        // Items are read through reflection on a Title property, so the test depends only on that
        // property name.
        var listed = ((IEnumerable)review.GetVisualTreeDescendants().OfType<CollectionView>().Single().ItemsSource).Cast<object>();
        Assert.Equal(["Buy milk", "Call the bank"], listed.Select(i => (string)i.GetType().GetProperty("Title")!.GetValue(i)!));
        await dispatcher.DispatchAsync(() => ButtonOf(review, "Add All", "全部添加").SendClicked());
        // The 10-second limit ends the test with a failure if RunAsync never completes.
        await run.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(["Buy milk", "Call the bank"], server.Store.GetTodos(user.Id, null).Select(t => t.Title).Order());
    }

    [Fact]
    public async Task Quick_add_with_no_enabled_provider_tells_the_user_and_calls_back()
    {
        using var services = await TestHost.CreateServicesAsync();
        await TestHost.SignInNewUserAsync(services);
        await TestHost.ShowAsync(new ContentPage());
        var calledBack = false;

        // The new user has saved no provider, so RunAsync takes the missing-provider path.
        await HeadlessPlatform.Dispatcher!.DispatchAsync(() => services.GetRequiredService<AiTodoQuickAddService>().RunAsync(onMissingProvider: () => calledBack = true));

        Assert.True(calledBack);
        // Either language's message is accepted.
        Assert.Contains(HeadlessDialogs.Shown, d => d.Message is "Enable and select an AI provider first." or "请先启用并选择一个 AI 供应商。");
    }

    [Fact]
    public async Task A_failing_provider_gives_an_unsuccessful_result_instead_of_throwing()
    {
        using var services = await TestHost.CreateServicesAsync();
        var server = await TestHost.ServerAsync();
        // Nothing answers under ai/nowhere, so the call must come back as a result carrying the
        // 404 rather than as an exception.
        var provider = new AiProviderConfig { BaseUrl = server.BaseUrl + "ai/nowhere/v1", ApiKey = "sk-test", Model = "m1" };

        var result = await services.GetRequiredService<AiAccessService>().SuggestTodoAsync(new AiAccessSettings(), provider, "Buy milk", DateTime.Now, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Contains("404", result.Message);
    }

    /// <summary>What AiAccessHtmlPage.HandleSaveAsync does with a new provider marked current, through the same calls.</summary>
    private static async Task<UserSettingsUpdateResult> SaveNewProviderAsync(IServiceProvider services, string name, string baseUrl, string apiKey, string model, string protocol = "openai_compatible")
    {
        var ai = services.GetRequiredService<AiAccessService>();
        var userSettings = await services.GetRequiredService<UserService>().GetUserSettingsAsync() ?? new UserSettings();
        var settings = ai.GetEditableSettings(userSettings);
        var scope = ai.GetScopeSettings(settings, AiAccessScope.Personal);
        // The custom template preset supplies the defaults; the tuple then overwrites the fields
        // the page's form sets.
        var provider = AiProviderCatalog.CreateConfigFromPreset(ai.GetPresets().First(p => p.IsCustomTemplate));
        (provider.Id, provider.DisplayName, provider.BaseUrl, provider.ApiKey, provider.Model, provider.Protocol, provider.Enabled) =
            (Guid.NewGuid().ToString("N"), name, baseUrl, apiKey, model, protocol, true);
        // Disabling the others leaves the new provider as the only enabled one in this scope.
        scope.Providers.ForEach(p => p.Enabled = false);
        scope.Providers.Add(provider);
        scope.SelectedProviderId = provider.Id;
        return await SaveAsync(services, userSettings, settings);
    }

    /// <summary>AiAccessHtmlPage.SaveSettingsToServerAsync: up to the account, read back, kept on the device.</summary>
    private static async Task<UserSettingsUpdateResult> SaveAsync(IServiceProvider services, UserSettings userSettings, AiAccessSettings settings)
    {
        var ai = services.GetRequiredService<AiAccessService>();
        var users = services.GetRequiredService<UserService>();
        // The settings are normalized before being written into UserSettings, as the page does.
        ai.ApplySettingsToUserSettings(userSettings, AiProviderCatalog.Normalize(settings, LocalizationService.Instance));
        var result = await users.UpdateUserSettingsWithResultAsync(userSettings);
        if (result.Success)
        {
            // The device copy is built from what the account returns, so both copies match what
            // the server kept.
            ai.SaveSettings(ai.GetEditableSettings(await users.GetUserSettingsAsync()));
        }

        return result;
    }

    private static async Task<T> ModalAsync<T>() where T : Page
    {
        T? page = null;
        // The assignment inside the condition keeps the page found on the last poll.
        await TestHost.WaitUntilAsync(() => (page = Application.Current!.Windows[0].Page!.Navigation.ModalStack.OfType<T>().FirstOrDefault()) != null);
        return page!;
    }

    /// <summary>
    /// Any of the given texts matches, so the test finds the button in either language.
    /// </summary>
    private static Button ButtonOf(Page page, params string[] texts) =>
        page.GetVisualTreeDescendants().OfType<Button>().First(b => texts.Contains(b.Text));
}
