using Microsoft.Extensions.DependencyInjection;
using Plugin.LocalNotification;
using TodoReminderApp.Extensions;
using TodoReminderApp.HeadlessHost;
using TodoReminderApp.Models;
using TodoReminderApp.Services;

namespace TodoReminderApp.Tests;

public class AuthTests
{
    [Fact]
    public async Task Register_with_the_mailed_code_and_a_wrong_code_is_refused()
    {
        using var services = await TestHost.CreateServicesAsync();
        var server = await TestHost.ServerAsync();
        var auth = services.GetRequiredService<IAuthService>();

        var sent = await auth.SendRegisterCodeAsync("new.person@example.test", "en-US");
        Assert.True(sent.Success, sent.Message);
        var code = server.Store.LastRegisterCode("new.person@example.test")!;

        // A code certain to differ from the real one: if the mailed code happens to be all zeros,
        // the wrong one is all ones.
        var wrong = await auth.RegisterAsync(null!, "new.person@example.test", code == "000000" ? "111111" : "000000", "secret1", "");
        Assert.False(wrong.Success);
        // The refusal must carry status 400, a message and an error keyed to the VerificationCode
        // field.
        Assert.Equal(400, wrong.Code);
        Assert.False(string.IsNullOrWhiteSpace(wrong.Message));
        Assert.True(wrong.Errors!.ContainsKey("VerificationCode"));

        // The right code still works after a wrong try, so a failed attempt doesn't use the code
        // up.
        var registered = await auth.RegisterAsync(null!, "new.person@example.test", code, "secret1", "");
        Assert.True(registered.Success, registered.Message);
        // Logging in with the e-mail address as the name shows the new account is usable straight
        // away.
        Assert.True((await auth.LoginAsync("new.person@example.test", "secret1")).Success);
    }

    [Fact]
    public async Task Login_stores_tokens_and_user_and_a_wrong_password_is_refused()
    {
        using var services = await TestHost.CreateServicesAsync();
        var server = await TestHost.ServerAsync();
        var auth = services.GetRequiredService<IAuthService>();
        var user = server.Store.AddUser("loginuser", "loginuser@example.test", "secret1");

        var wrong = await auth.LoginAsync("loginuser", "nope123");
        Assert.False(wrong.Success);
        // The message only has to mention the password, in any letter case.
        Assert.Contains("password", wrong.Message, StringComparison.OrdinalIgnoreCase);
        // A failed login must leave no token stored.
        Assert.Null(await auth.GetTokenAsync());

        var ok = await auth.LoginAsync("loginuser", "secret1");
        Assert.True(ok.Success, ok.Message);
        // The stored token is the one the login response returned.
        Assert.Equal(ok.Data!.Token, await auth.GetTokenAsync());
        // Kept in secure storage only: no plain copy of either token in the preferences.
        Assert.False(Preferences.ContainsKey("auth_token") || Preferences.ContainsKey("refresh_token"));
        Assert.Equal(user.Id, (await auth.GetCurrentUserAsync())!.Id);
        // A new user with no Pro expiry isn't Pro.
        Assert.False(CurrentUserStore.GetIsPro());

        await auth.LogoutAsync();
        Assert.Null(await auth.GetTokenAsync());
        Assert.Null(await auth.GetCurrentUserAsync());
    }

    [Fact]
    public async Task An_expired_access_token_is_refreshed_once_and_the_call_succeeds()
    {
        using var services = await TestHost.CreateServicesAsync();
        var server = await TestHost.ServerAsync();
        var user = await TestHost.SignInNewUserAsync(services);
        var tokens = services.GetRequiredService<ITokenProvider>();
        var before = await tokens.GetTokenAsync();

        // The API service is expected to refresh the expired token and repeat the call, so the
        // call succeeds and the stored token is a different one afterwards.
        server.Store.ExpireAccessTokens(user.Id);
        var result = await services.GetRequiredService<IApiService>().GetAsync<ApiResponse<PagedResult<Todo>>>("Todo?pageSize=100&status=0");

        Assert.True(result.Success, result.Message);
        Assert.NotEqual(before, await tokens.GetTokenAsync());
    }

    [Fact]
    public async Task A_pending_todo_that_falls_due_arrives_live_and_is_shown()
    {
        using var services = await TestHost.CreateServicesAsync();
        var server = await TestHost.ServerAsync();
        var user = await TestHost.SignInNewUserAsync(services);
        var signalR = services.GetRequiredService<SignalRService>();
        var statuses = new List<string>();
        // Statuses are collected before StartAsync so the connected notice isn't missed.
        signalR.ConnectionStatusChanged += (_, status) => statuses.Add(status);

        await signalR.StartAsync();
        // Checked as soon as StartAsync returns, so the event must fire before that task
        // completes.
        Assert.Contains("connected", statuses);
        // Due one second ahead, so it only falls due after the connection is up.
        var todo = server.Store.AddTodo(user.Id, "Water the plants", DateTime.UtcNow.AddSeconds(1));

        await TestHost.WaitUntilAsync(() => LocalNotificationCenter.Current.ShownNotifications.Any(n => n.NotificationId == todo.Id && n.Title == "Water the plants"));
        // Stopped so the connection doesn't outlive the disposed services.
        await signalR.StopAsync();
    }

    [Fact]
    public async Task SetLanguage_changes_what_a_Translate_binding_shows()
    {
        var localizer = LocalizationService.Instance;
        // The label is created and bound on the UI thread, where bindable objects belong.
        var label = await HeadlessPlatform.Dispatcher!.DispatchAsync(() =>
        {
            var l = new Label();
            // ProvideValue is given no service provider; the binding it returns is what the label
            // observes.
            l.SetBinding(Label.TextProperty, new TranslateExtension { Key = "Common_Cancel" }.ProvideValue(null));
            // English is set explicitly so the first check doesn't depend on the language an
            // earlier test left.
            localizer.SetLanguage(LocalizationService.EnglishCode);
            return l;
        });
        Assert.Equal("Cancel", label.Text);

        await HeadlessPlatform.Dispatcher!.DispatchAsync(() => localizer.SetLanguage(LocalizationService.ChineseCode));
        // Read with no wait: the language change must reach the binding at once.
        Assert.Equal("取消", label.Text);
    }
}
