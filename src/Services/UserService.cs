using System.Text.Json;
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

/// <summary>
/// Outcome of a settings save: Message is the text to show, RawMessage the server's own text
/// (which NotificationChannelPrivilegePromptHelper reads).
/// </summary>
public sealed class UserSettingsUpdateResult
{
    public bool Success { get; init; }
    public string? Message { get; init; }
    public string? RawMessage { get; init; }
}

/// <summary>
/// The signed-in user's account on the server: the user as the server reports it (Pro and admin
/// come only from there, and each answer refreshes CurrentUserStore), the membership sync after a
/// paid order, and the user settings.
/// </summary>
public class UserService
{
    private readonly IApiService _apiService;

    public UserService(IApiService apiService)
    {
        _apiService = apiService;
    }

    public async Task<User?> GetUserInfoAsync()
        => await StoreUserAsync(await _apiService.GetAsync<ApiResponse<User>>("User/info"));

    /// <summary>
    /// Asks the server to apply a paid order. The server checks the order with the payment service
    /// itself and decides the months; the plan values sent here are only informative.
    /// </summary>
    public async Task<User?> SyncProMembershipAsync(string orderId, int monthsToAdd, int purchasedDays)
        => await StoreUserAsync(await _apiService.PostAsync<ApiResponse<User>>(
            "User/sync-pro-membership",
            new { OrderId = orderId, MonthsToAdd = monthsToAdd, PurchasedDays = purchasedDays }));

    public async Task<UserSettings?> GetUserSettingsAsync()
    {
        var response = await _apiService.GetAsync<ApiResponse<UserSettings>>("User/settings");
        return response?.Success == true ? response.Data : null;
    }

    public async Task<bool> UpdateUserSettingsAsync(UserSettings? settings)
        => settings is not null && (await UpdateUserSettingsWithResultAsync(settings)).Success;

    public async Task<UserSettingsUpdateResult> UpdateUserSettingsWithResultAsync(UserSettings settings)
    {
        var response = await _apiService.PutAsync<ApiResponse<UserSettings>>("User/settings", settings);
        return new UserSettingsUpdateResult
        {
            Success = response?.Success == true,
            RawMessage = response?.Message,
            Message = ApiErrorTranslator.Translate(response?.Message, response?.Code ?? 500)
        };
    }

    private static async Task<User?> StoreUserAsync(ApiResponse<User>? response)
    {
        if (response?.Success != true || response.Data is null)
        {
            return null;
        }

        await CurrentUserStore.SaveSerializedAsync(JsonSerializer.Serialize(response.Data));
        return response.Data;
    }
}
