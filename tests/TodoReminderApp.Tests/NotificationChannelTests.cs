/*
 * Checks notification channel settings end to end through UserService and the channel view models.
 * SaveAsThePageDoesAsync repeats the page's save in code: it reads the user's settings, keeps the
 * catalog fields for the type and checks the required ones when enabling. It then fills the
 * remaining keys from the stored channel or the catalog defaults and sends the whole settings
 * object. The tests save a channel and read it back, and restrict a channel to Pro through the
 * server's policy to check that the refusal feeds the privilege prompt helper. Finally they edit
 * and save a channel through the list and detail view models inside a Shell.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using StubServer;
using TodoReminderApp.HeadlessHost;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Tests;

public class NotificationChannelTests
{
    private static Task OnUi(Action action) => HeadlessPlatform.Dispatcher!.DispatchAsync(action);

    /// <summary>
    /// The calls NotificationChannelsHtmlPage.HandleSaveAsync makes for the page's "save": the
    /// visible fields from the request, the required ones checked when enabled (the label of a
    /// missing one is returned), stored or catalog values for the rest, then the save.
    /// </summary>
    private static async Task<(string? Missing, UserSettingsUpdateResult? Result)> SaveAsThePageDoesAsync(
        UserService users, string type, bool enabled, Dictionary<string, string> values)
    {
        // Starts from empty settings when the user has none stored.
        var settings = await users.GetUserSettingsAsync() ?? new UserSettings();
        // Fields flagged as needing app forwarding are kept only while forwarding is enabled in
        // AppForwardingSettingsStore.
        var fields = NotificationChannelCatalog.GetDefinition(type).Fields
            .Where(field => !field.RequiresAppForwardingEnabled || AppForwardingSettingsStore.Get().Enabled).ToList();
        // Every kept field gets a value, "" when the caller gave none; the new dictionary ignores
        // key case, so a stored key differing only in case from a field key isn't added again
        // below.
        var normalized = fields.ToDictionary(field => field.Key, field => values.GetValueOrDefault(field.Key, ""), StringComparer.OrdinalIgnoreCase);
        // Only an enabled channel is checked; the first required field left blank or whitespace is
        // returned by its label, and nothing is saved.
        if (enabled && fields.FirstOrDefault(field => field.Required && string.IsNullOrWhiteSpace(normalized[field.Key])) is { } missing)
        {
            return (missing.Label, null);
        }

        // Finds the stored config of this type; -1 means the channel is new.
        var index = settings.NotificationChannels.FindIndex(channel => channel.Type == type);
        var config = index >= 0 ? settings.NotificationChannels[index] : new NotificationChannelConfig();
        // Keys outside the visible fields come from the stored config, or from the catalog
        // defaults for a new channel; TryAdd never replaces a value set above.
        foreach (var entry in index >= 0 ? config.Settings : NotificationChannelCatalog.CreateDefaultConfig(type).Settings)
        {
            normalized.TryAdd(entry.Key, entry.Value);
        }

        (config.Type, config.Enabled, config.Settings) = (type, enabled, normalized);
        // A new config is appended; an existing one was changed in place inside the settings list.
        if (index < 0) settings.NotificationChannels.Add(config);
        // The whole settings object is sent, so other channels are saved unchanged.
        return (null, await users.UpdateUserSettingsWithResultAsync(settings));
    }

    [Fact]
    public async Task A_channel_saved_as_the_page_saves_it_is_read_back()
    {
        using var services = await TestHost.CreateServicesAsync();
        await TestHost.SignInNewUserAsync(services);
        var users = services.GetRequiredService<UserService>();

        // Enabling with no values must stop at the first required field, labelled Webhook.
        Assert.Equal("Webhook", (await SaveAsThePageDoesAsync(users, "feishu", true, [])).Missing);
        var (_, result) = await SaveAsThePageDoesAsync(users, "feishu", true, new() { ["webhook"] = "https://open.feishu.cn/hook/1" });
        Assert.True(result!.Success, result.Message);

        var channel = Assert.Single((await users.GetUserSettingsAsync())!.NotificationChannels);
        Assert.True(channel is { Type: "feishu", Enabled: true });
        Assert.Equal("https://open.feishu.cn/hook/1", channel.Settings["webhook"]);
        // A field the caller didn't give is stored as an empty string.
        Assert.Equal("", channel.Settings["secret"]);
    }

    [Fact]
    public async Task A_free_user_gets_the_privilege_prompt_for_a_Pro_only_channel_until_the_policy_frees_it()
    {
        using var services = await TestHost.CreateServicesAsync();
        await TestHost.SignInNewUserAsync(services);
        var users = services.GetRequiredService<UserService>();
        var store = (await TestHost.ServerAsync()).Store;
        var admin = store.AddUser($"admin{Guid.NewGuid():N}", $"{Guid.NewGuid():N}@example.test", "secret1");
        store.MakeAdmin(admin.Id);
        // Reads the current channel policy as the admin sees it in the community bootstrap.
        var policy = store.CommunityBootstrap(admin).GetProperty("notificationChannels").Deserialize<List<ChannelPolicy>>(JsonSerializerOptions.Web)!;
        var values = new Dictionary<string, string> { ["token"] = "pp-token" };
        try
        {
            // Makes only the channel type under test Pro-only; the finally block puts the original
            // policy back even if an assertion fails.
            store.SaveChannelPolicy(admin, [.. policy.Select(p => p with { IsProOnly = p.Type == "pushplus" })]);
            var (_, refused) = await SaveAsThePageDoesAsync(users, "pushplus", true, values);
            Assert.False(refused!.Success);
            // The raw and display messages must be recognised as a Pro-restriction error, and the
            // restricted type must be extractable from the raw message.
            Assert.True(NotificationChannelPrivilegePromptHelper.IsRestrictedChannelProError(refused.RawMessage, refused.Message));
            Assert.Equal(["pushplus"], NotificationChannelPrivilegePromptHelper.ExtractRestrictedTypes(refused.RawMessage));
            // The prompt is built from the channel's display name, which the next line expects to
            // appear in its message.
            var prompt = NotificationChannelPrivilegePromptHelper.Build(LocalizationService.Instance, NotificationChannelPrivilegePromptHelper.ResolveChannelDisplayName("pushplus"));
            Assert.Contains("PushPlus", prompt.Message);
            // The refused save stored nothing.
            Assert.Empty((await users.GetUserSettingsAsync())!.NotificationChannels);

            store.SaveChannelPolicy(admin, policy);
            // With the original policy back, the same save succeeds.
            Assert.True((await SaveAsThePageDoesAsync(users, "pushplus", true, values)).Result!.Success);
        }
        finally
        {
            store.SaveChannelPolicy(admin, policy);
        }
    }

    [Fact]
    public async Task The_native_list_and_detail_view_models_load_and_save_the_same_settings()
    {
        using var services = await TestHost.CreateServicesAsync();
        var user = await TestHost.SignInNewUserAsync(services);
        var store = (await TestHost.ServerAsync()).Store;
        // Seeds a configured but disabled channel with a chat id before the list loads.
        await SaveAsThePageDoesAsync(services.GetRequiredService<UserService>(), "telegram", false, new() { ["chatId"] = "42" });
        // Maps the detail route to a plain page bound to the container's detail view model, so
        // OpenChannelCommand's navigation lands there.
        TestHost.RegisterRoute("NotificationChannelDetailPage", () => new ContentPage { BindingContext = services.GetRequiredService<NotificationChannelDetailViewModel>() });
        var list = services.GetRequiredService<NotificationChannelsViewModel>();
        // Shown inside a Shell so Shell navigation works.
        await TestHost.ShowAsync(new ContentPage { BindingContext = list }, inShell: true);

        await list.LoadAsync();
        var telegram = list.Channels.Single(c => c.Type == "telegram");
        Assert.True(telegram is { IsConfigured: true, IsEnabled: false });
        await OnUi(() => list.OpenChannelCommand.Execute(telegram));
        // The detail has loaded once its fields are present.
        await TestHost.WaitUntilAsync(() => Shell.Current.CurrentPage.BindingContext is NotificationChannelDetailViewModel { Fields.Count: > 0 });
        var detail = (NotificationChannelDetailViewModel)Shell.Current.CurrentPage.BindingContext;
        Assert.Equal("42", detail.Fields.Single(f => f.Key == "chatId").Value);

        // Enabling while the required token is empty must make save show a dialog naming that
        // field and leave the stored channel disabled.
        detail.IsEnabled = true;
        await OnUi(() => detail.SaveCommand.Execute(null));
        await TestHost.WaitUntilAsync(() => HeadlessDialogs.Shown.Any(d => d.Message!.Contains(detail.Fields.Single(f => f.Key == "apiToken").Label)));
        Assert.False(store.SettingsOf(user.Id).NotificationChannels.Single().Enabled);
        detail.Fields.Single(f => f.Key == "apiToken").Value = "bot-token";
        await OnUi(() => detail.SaveCommand.Execute(null));
        // A successful save navigates back, leaving the list's page current.
        await TestHost.WaitUntilAsync(() => Shell.Current.CurrentPage.BindingContext == list);

        var saved = store.SettingsOf(user.Id).NotificationChannels.Single();
        Assert.True(saved.Enabled);
        Assert.Equal("bot-token", saved.Settings!["apiToken"]);
        // The list reloads from the server and now shows the channel enabled.
        await list.LoadAsync();
        Assert.True(list.Channels.Single(c => c.Type == "telegram").IsEnabled);
    }
}
