// Stand-in for the app's backend (which can't be had): builds the web app (routes, hub, reminder
// sender) and starts it in-process for tests.
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using StubServer.Endpoints;
using StubServer.Hubs;

namespace StubServer;

public static class StubServerApp
{
    /// <summary>Builds the server; binds http://127.0.0.1:5080 unless the args carry --urls.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (!args.Any(a => a.StartsWith("--urls", StringComparison.OrdinalIgnoreCase)))
        {
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        }

        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        builder.Services.AddSingleton<ServerStore>();
        builder.Services.AddSignalR();
        builder.Services.AddHostedService<ReminderDispatcher>();

        var app = builder.Build();
        app.MapAuthEndpoints();
        app.MapTodoEndpoints();
        app.MapGroupEndpoints();
        app.MapWeatherEndpoints();
        app.MapUserEndpoints();
        app.MapPaymentEndpoints();
        app.MapRedemptionEndpoints();
        app.MapStickyNoteEndpoints();
        app.MapCommunityEndpoints();
        app.MapAiEndpoints();
        app.MapReminderHub();
        return app;
    }

    /// <summary>Starts the server in-process on 127.0.0.1 with a free port.</summary>
    public static async Task<RunningStubServer> StartAsync()
    {
        var app = Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new RunningStubServer(app, address.TrimEnd('/') + "/");
    }
}

/// <summary>A server started by <see cref="StubServerApp.StartAsync"/>; disposing stops it.</summary>
public sealed class RunningStubServer(WebApplication app, string baseUrl) : IAsyncDisposable
{
    public string BaseUrl { get; } = baseUrl;
    public string ApiBaseUrl => BaseUrl + "api/";
    public string HubUrl => BaseUrl + "hubs/reminder";
    public ServerStore Store { get; } = app.Services.GetRequiredService<ServerStore>();

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
