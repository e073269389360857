using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

/// <summary>
/// Reads the signed-in user's todo quota from the server (GET User/quota-summary) and keeps the
/// last answer until it is cleared or another user signs in.
/// </summary>
public class UserQuotaClientService
{
    private readonly IApiService _apiService;
    private UserQuotaSummary? _cached;
    private int? _userId;

    public UserQuotaClientService(IApiService apiService)
    {
        _apiService = apiService;
    }

    /// <summary>
    /// A failed request is not cached; it gives the default summary for the stored Pro flag.
    /// </summary>
    public async Task<UserQuotaSummary> GetSummaryAsync(bool forceRefresh = false)
    {
        if (!forceRefresh && _cached is not null)
        {
            return _cached;
        }

        var response = await _apiService.GetAsync<ApiResponse<UserQuotaSummary>>("User/quota-summary");
        if (response?.Success == true && response.Data is not null)
        {
            return _cached = response.Data;
        }

        return UserQuotaSummary.CreateDefault(CurrentUserStore.GetIsPro());
    }

    public void Clear() => _cached = null;

    /// <summary>
    /// Drops the cached summary when the user or the user's Pro flag changed.
    /// </summary>
    public void UpdateFromUser(User? user)
    {
        if (user?.Id != _userId || user?.IsPro != _cached?.IsPro)
        {
            Clear();
        }

        _userId = user?.Id;
    }
}
