// Stand-in for the app's backend (which can't be had): the SignalR hub at /hubs/reminder and the
// background sender that pushes due reminders to their owners' connections.
using Microsoft.AspNetCore.SignalR;

namespace StubServer.Hubs;

/// <summary>The message the client receives as "ReceiveReminder".</summary>
public sealed record ReminderMessage(int TodoId, string Title, string? Description, DateTime RemindTime, string Priority, bool IsRepeated);

public sealed class ReminderHub(ServerStore store) : Hub
{
    public static string UserGroup(int userId) => $"user:{userId}";

    public override async Task OnConnectedAsync()
    {
        var user = store.UserFrom(Context.GetHttpContext()!);
        if (user is null)
        {
            Context.Abort();
            return;
        }

        Context.Items["userId"] = user.Id;
        await Groups.AddToGroupAsync(Context.ConnectionId, UserGroup(user.Id));
        store.HubConnected(user.Id);
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (Context.Items.TryGetValue("userId", out var userId))
        {
            store.HubDisconnected((int)userId!);
        }

        return Task.CompletedTask;
    }

    public Task SendTestMessage(string message) => Clients.Caller.SendAsync("TestMessage", message);

    public void MarkReminderAsRead(int todoId)
    {
        if (Context.Items.TryGetValue("userId", out var userId))
        {
            store.MarkReminderRead((int)userId!, todoId);
        }
    }
}

/// <summary>Every second, sends each due reminder once to the owner's connections.</summary>
public sealed class ReminderDispatcher(ServerStore store, IHubContext<ReminderHub> hub) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            foreach (var (userId, message) in store.TakeDueReminders(DateTime.UtcNow))
            {
                await hub.Clients.Group(ReminderHub.UserGroup(userId)).SendAsync("ReceiveReminder", message, stoppingToken);
            }
        }
    }
}

public static class ReminderHubEndpoints
{
    /// <summary>Maps the hub; a request without a live access token (header or access_token query) gets 401.</summary>
    public static void MapReminderHub(this WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/hubs") &&
                context.RequestServices.GetRequiredService<ServerStore>().UserFrom(context) is null)
            {
                await ApiResults.Fail(401, "Not signed in or the session has expired.").ExecuteAsync(context);
                return;
            }

            await next();
        });
        app.MapHub<ReminderHub>("/hubs/reminder");
    }
}
