using System.Text.Json;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

/// <summary>
/// The signed-in user as the server last reported it, kept in Preferences. IsPro is cached beside
/// it so GetIsPro can answer without parsing; both are gone after Clear (sign-out).
/// </summary>
public static class CurrentUserStore
{
    public static Task<User?> GetAsync()
    {
        var json = Preferences.Get(Constants.CurrentUserKey, string.Empty);
        if (string.IsNullOrWhiteSpace(json))
        {
            return Task.FromResult<User?>(null);
        }

        try
        {
            return Task.FromResult(JsonSerializer.Deserialize<User>(json));
        }
        catch (JsonException)
        {
            return Task.FromResult<User?>(null);
        }
    }

    public static bool GetIsPro() => Preferences.Get(Constants.CurrentUserIsProKey, false);

    public static Task SaveSerializedAsync(string userJson)
    {
        User? user = null;
        try
        {
            user = JsonSerializer.Deserialize<User>(userJson);
        }
        catch (JsonException)
        {
        }

        if (user is null)
        {
            Clear();
            return Task.CompletedTask;
        }

        Preferences.Set(Constants.CurrentUserKey, userJson);
        Preferences.Set(Constants.CurrentUserIsProKey, user.IsPro);
        return Task.CompletedTask;
    }

    public static void Clear()
    {
        Preferences.Remove(Constants.CurrentUserKey);
        Preferences.Remove(Constants.CurrentUserIsProKey);
    }
}
