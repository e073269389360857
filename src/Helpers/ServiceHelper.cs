/*
 * Resolves services from the running app's MAUI dependency container. Both members throw
 * InvalidOperationException instead of returning null when the container or the requested service
 * is missing.
 */
namespace TodoReminderApp.Helpers;

public static class ServiceHelper
{
    public static IServiceProvider? Current
    {
        get
        {
            var services = Application.Current?.Handler?.MauiContext?.Services;
            if (services is null)
            {
                throw new InvalidOperationException("MauiContext not available");
            }
            return services;
        }
    }

    /// <summary>
    /// Throws before the application handler exists as well as when T is not registered.
    /// </summary>
    public static T GetService<T>() where T : class
    {
        var service = Current?.GetService<T>();
        if (service == null)
        {
            throw new InvalidOperationException($"Service of type {typeof(T)} not found.");
        }
        return service;
    }
}
