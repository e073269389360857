using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using StubServer;
using TodoReminderApp.HeadlessHost;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Tests;

public class ProfileTests
{
    /// <summary>
    /// One shared localizer, so a language change leaks into other tests unless it is restored.
    /// </summary>
    private static readonly LocalizationService Text = LocalizationService.Instance;

    private static Task OnUi(Action action) => HeadlessPlatform.Dispatcher!.DispatchAsync(action);

    /// <summary>The profile's view model, signed in and shown as a Shell page's BindingContext so its alerts complete.</summary>
    private static async Task<(ServiceProvider Services, ServerUser User, PersonalViewModel Vm)> ShowProfileAsync()
    {
        // The provider is returned undisposed. Each caller disposes it with a using declaration.
        var services = await TestHost.CreateServicesAsync();
        var user = await TestHost.SignInNewUserAsync(services);
        var vm = services.GetRequiredService<PersonalViewModel>();
        await TestHost.ShowAsync(new ContentPage { BindingContext = vm }, inShell: true);
        return (services, user, vm);
    }

    [Fact]
    public async Task The_profile_shows_the_user_saves_the_reminder_settings_and_copies_the_invite_code()
    {
        var (services, user, vm) = await ShowProfileAsync();
        using var _ = services;
        await vm.LoadData();
        Assert.Contains(user.UserName, vm.WelcomeUserText);
        Assert.Contains(user.InviteCode!, vm.InviteCodeLineText);
        // A newly registered user has no membership, so the inactive title shows.
        Assert.Equal(Text.Get("Membership_InactiveTitle"), vm.MembershipStatusTitle);

        vm.Settings!.EnableEmailNotify = true;
        vm.Settings.WxWebhook = "https://qyapi.weixin.qq.com/hook/1";
        await OnUi(() => vm.SaveCommand.Execute(null));
        // The first dialog is the success alert, which marks the save as done before the settings
        // are read back from the service.
        await TestHost.WaitUntilAsync(() => HeadlessDialogs.Shown.Count == 1);
        Assert.Equal(Text.Get("Common_Success"), HeadlessDialogs.Shown[0].Message);
        var saved = await services.GetRequiredService<UserService>().GetUserSettingsAsync();
        Assert.True(saved!.EnableEmailNotify);
        Assert.Equal("https://qyapi.weixin.qq.com/hook/1", saved.WxWebhook);

        await OnUi(() => vm.CopyInviteCodeCommand.Execute(null));
        await TestHost.WaitUntilAsync(() => HeadlessDialogs.Shown.Count == 2);
        // The copy raises a second dialog, and the clipboard must then hold the invite code.
        Assert.Equal(user.InviteCode, await Clipboard.Default.GetTextAsync());
    }

    [Fact]
    public async Task Buying_monthly_shows_the_QR_page_and_the_paid_order_makes_the_user_Pro()
    {
        var (services, _, vm) = await ShowProfileAsync();
        using var __ = services;
        var store = (await TestHost.ServerAsync()).Store;

        // Run on the UI thread because the command shows the QR view and starts polling.
        await OnUi(() => vm.PurchaseProCommand.Execute("monthly"));
        await TestHost.WaitUntilAsync(() => vm.IsPaymentQrVisible);
        // The test makes the checks the five-second poll would make.
        vm.StopPaymentStatusPolling();
        Assert.Contains("new QRCode(", vm.CurrentPaymentQrSource!.Html);
        // The order id is taken from the summary text as PO followed by 16 word characters.
        var orderId = Regex.Match(vm.CurrentOrderSummary, @"PO\w{16}").Value;
        Assert.Equal("pending", store.FindPaymentOrder(orderId)!.Status);

        // Cleared first so the wait can only pass once the refresh has written the pending status.
        vm.CurrentOrderStatusText = "";
        await OnUi(() => vm.RefreshPaymentStatusCommand.Execute(null));
        await TestHost.WaitUntilAsync(() => vm.CurrentOrderStatusText == Text.Get("Plans_Pending"));
        Assert.False(vm.IsProUser);

        // Marking the order paid in the store is what the next refresh should pick up, granting
        // one month of Pro and hiding the QR view.
        store.MarkOrderPaid(orderId);
        await OnUi(() => vm.RefreshPaymentStatusCommand.Execute(null));
        await TestHost.WaitUntilAsync(() => vm.User!.IsPro);
        Assert.InRange(vm.User!.ProExpireAtUtc!.Value, DateTime.UtcNow.AddMonths(1).AddMinutes(-1), DateTime.UtcNow.AddMonths(1));
        Assert.True(CurrentUserStore.GetIsPro());
        Assert.False(vm.IsPaymentQrVisible);
        Assert.Equal(Text.Get("Membership_ActiveTitle"), vm.MembershipStatusTitle);
        Assert.NotEmpty(vm.MembershipExpireText);
    }

    [Fact]
    public async Task Layout_and_language_switched_on_the_profile_read_back_as_saved()
    {
        using var services = await TestHost.CreateServicesAsync();
        var vm = services.GetRequiredService<PersonalViewModel>();
        // Saves a dark theme first, so the test can see the Classic layout replace it with
        // classic-white.
        TimepageThemeCatalog.SaveThemeSelection("graphite-night", null);

        vm.SetTodoDisplayLayoutCommand.Execute("Classic");
        Assert.Equal(TodoDisplayLayoutMode.Classic, TodoDisplayLayoutSettings.GetLayoutMode());
        Assert.Equal("classic-white", TimepageThemeCatalog.GetPreferredTheme().Key);
        Assert.True(vm.IsClassicTodoLayout);

        var before = Text.CurrentLanguageCode;
        // Picks whichever language is not current, so the switch always changes something. The
        // finally block restores the original for later tests.
        var other = before == LocalizationService.EnglishCode ? LocalizationService.ChineseCode : LocalizationService.EnglishCode;
        try
        {
            vm.ChangeLanguageCommand.Execute(other);
            // The choice is persisted under the app_language preference key.
            Assert.Equal(other, Preferences.Get("app_language", ""));
            Assert.Equal(other == LocalizationService.EnglishCode, vm.IsEnglishSelected);
            Assert.Equal(Text.Get("Membership_InactiveTitle"), vm.MembershipStatusTitle);
        }
        finally
        {
            Text.SetLanguage(before);
        }
    }

    [Fact]
    public async Task The_channel_test_checks_the_quota_then_creates_a_todo_five_seconds_ahead()
    {
        var (services, user, vm) = await ShowProfileAsync();
        using var _ = services;
        var store = (await TestHost.ServerAsync()).Store;
        for (var i = 0; i < ServerStore.FreePendingTodoLimit; i++)
        {
            store.AddTodo(user.Id, $"todo {i}", DateTime.UtcNow.AddDays(1));
        }

        await OnUi(() => vm.SendNotificationChannelTestCommand.Execute(null));
        await TestHost.WaitUntilAsync(() => HeadlessDialogs.Shown.Count == 1);
        Assert.Equal(Text.Get("Common_Notice"), HeadlessDialogs.Shown[0].Title);
        Assert.Equal(ServerStore.FreePendingTodoLimit, store.GetTodos(user.Id, null).Count);

        store.CompleteTodo(store.GetTodos(user.Id, null)[0]);
        var sentAt = DateTime.UtcNow;
        await OnUi(() => vm.SendNotificationChannelTestCommand.Execute(null));
        await TestHost.WaitUntilAsync(() => HeadlessDialogs.Shown.Count == 2);
        Assert.Equal(Text.Get("Common_Notice"), HeadlessDialogs.Shown[1].Title);
        var test = store.GetTodos(user.Id, null).MaxBy(t => t.Id)!;
        Assert.InRange(test.RemindTimeUtc, sentAt.AddSeconds(4), DateTime.UtcNow.AddSeconds(6));
    }
}
