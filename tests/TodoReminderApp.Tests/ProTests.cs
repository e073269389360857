/*
 * Checks the two ways a user becomes Pro against the headless server: a paid external payment
 * order, and redemption points earned from an invite or a code. The order test creates a monthly
 * order and shows that syncing is refused until the store marks the order paid. It then shows that
 * syncing the same order a second time changes nothing. The redemption test has an admin generate
 * codes. A second user earns points through a friend's registration, tries exchanges and
 * redemptions, and finally the admin filters and deletes the codes.
 */
using Microsoft.Extensions.DependencyInjection;
using TodoReminderApp.HeadlessHost;
using TodoReminderApp.Models;
using TodoReminderApp.Services;
using TodoReminderApp.ViewModels;

namespace TodoReminderApp.Tests;

public class ProTests
{
    [Fact]
    public async Task A_paid_monthly_order_makes_the_user_Pro_once()
    {
        using var services = await TestHost.CreateServicesAsync();
        var server = await TestHost.ServerAsync();
        var user = await TestHost.SignInNewUserAsync(services);
        var payments = services.GetRequiredService<ExternalPaymentService>();
        var users = services.GetRequiredService<UserService>();

        // A null issue means the payment settings are complete enough to create orders.
        Assert.Null(payments.GetConfigurationIssue());
        // The order reference is built from the user's id and name. FromId must find the monthly
        // plan, hence the !.
        var order = await payments.CreateOrderAsync($"u_{user.Id}_{user.UserName}", ProSubscriptionPlans.FromId("monthly")!, "wechat", default);
        Assert.Contains("new QRCode(", (await QrCodeHtmlBuilder.BuildAsync(order.PayUrl, "Pro")).Html);
        Assert.False((await payments.CheckOrderAsync(order.OrderId, default)).IsPaid);
        // An unpaid order returns null, whatever months and days the client passes.
        Assert.Null(await users.SyncProMembershipAsync(order.OrderId, 12, 365));

        server.Store.MarkOrderPaid(order.OrderId);
        Assert.True((await payments.CheckOrderAsync(order.OrderId, default)).IsPaid);
        // The months the client sends are not trusted: the monthly order adds one month.
        var pro = await users.SyncProMembershipAsync(order.OrderId, 12, 365);
        Assert.True(pro!.IsPro && CurrentUserStore.GetIsPro());
        // The expiry lies within the minute before now plus one month, as the monthly plan gives.
        Assert.InRange(pro.ProExpireAtUtc!.Value, DateTime.UtcNow.AddMonths(1).AddMinutes(-1), DateTime.UtcNow.AddMonths(1));

        // A second sync of the same order returns null, and the server's expiry stays where the
        // first sync put it.
        Assert.Null(await users.SyncProMembershipAsync(order.OrderId, 1, 30));
        Assert.Equal(pro.ProExpireAtUtc, (await users.GetUserInfoAsync())!.ProExpireAtUtc);
    }

    [Fact]
    public async Task Redemption_points_from_invites_and_codes_buy_Pro_days_and_admins_manage_codes()
    {
        using var services = await TestHost.CreateServicesAsync();
        var server = await TestHost.ServerAsync();
        var auth = services.GetRequiredService<IAuthService>();
        var admin = await TestHost.SignInNewUserAsync(services);
        // Made admin before the view model loads, so the admin code section is available.
        server.Store.MakeAdmin(admin.Id);
        await TestHost.ShowAsync(new ContentPage());
        var vm = services.GetRequiredService<RedemptionCenterViewModel>();
        await vm.LoadAsync();
        vm.AdminCountText = "2";
        await vm.GenerateCodesAsync();
        // The generated codes are newline-separated text. Only the first is kept for redemption.
        var code = vm.LastGeneratedCodesText.Split(Environment.NewLine)[0];
        Assert.Equal(2, vm.AdminCodes.Count);

        // A user whose invite code a friend registers with gets 7 points.
        var user = await TestHost.SignInNewUserAsync(services);
        var email = $"friend{user.Id}@example.test";
        await auth.SendRegisterCodeAsync(email);
        // Registering the friend with the first user's invite code is what awards that user 7
        // points.
        Assert.True((await auth.RegisterAsync(null!, email, server.Store.LastRegisterCode(email)!, "secret1", user.InviteCode)).Success);
        // Resolved again and reloaded so it reflects the second user, who is not an admin.
        vm = services.GetRequiredService<RedemptionCenterViewModel>();
        await vm.LoadAsync();
        Assert.False(vm.IsAdmin);
        Assert.Contains("7", vm.PointBalanceDisplay);

        // The 30 option costs more than the 7 points held, so a refusal dialog is shown.
        await vm.ExchangeAsync(vm.RedemptionOptions.First(o => o.Code == "30"));
        Assert.Contains("Not enough points", HeadlessDialogs.Shown[^1].Message);
        vm.RedeemCode = code;
        await vm.RedeemAsync();
        vm.RedeemCode = code;
        await vm.RedeemAsync();
        // Redeeming the same code twice makes the second attempt report it as already used.
        Assert.Contains("already been used", HeadlessDialogs.Shown[^1].Message);
        await vm.ExchangeAsync(vm.RedemptionOptions.First(o => o.Code == "7"));
        // After the 7 option is exchanged the server balance reads 7, and the client's Pro flag is
        // set.
        Assert.Equal(7, server.Store.FindUser(user.Id)!.ProExchangePointBalance);
        Assert.True(CurrentUserStore.GetIsPro());

        await auth.LoginAsync(admin.UserName, "secret1");
        vm = services.GetRequiredService<RedemptionCenterViewModel>();
        await vm.LoadAsync();
        // The used filter leaves exactly the code the second user redeemed.
        await vm.SetAdminFilterAsync("used");
        Assert.Equal(code, Assert.Single(vm.AdminCodes).Code);
        await vm.DeleteCodeAsync(vm.AdminCodes[0]);
        await vm.SetAdminFilterAsync("all");
        // Answers yes to the confirmation that deleting the filtered codes asks for.
        HeadlessDialogs.Enqueue(true);
        await vm.DeleteFilteredCodesAsync();
        Assert.False(vm.HasAdminCodes);
        // The server store must have no codes left after both deletions.
        Assert.Empty(server.Store.FindRedemptionCodes(null, null, null));
    }
}
