/*
 * Resolves services from the running MAUI application's service provider, throwing
 * InvalidOperationException while no platform application is available.
 */
using Microsoft.Extensions.DependencyInjection;

namespace TodoReminderApp.Services;

public static class ServiceHelper
{
    public static T GetService<T>() => Current.GetService<T>();

    public static IServiceProvider Current
    {
        get =>
            Microsoft.Maui.IPlatformApplication.Current?.Services ?? throw new InvalidOperationException("Service provider not available.");
    }
}
