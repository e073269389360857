using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

/// <summary>
/// Calls the backend relative to its API base address with the stored token.
/// </summary>
public interface IApiService
{
    Task<T> GetAsync<T>(string endpoint);
    Task<T> PostAsync<T>(string endpoint, object data);
    Task<ApiResponse<T>> PostAsyncres<T>(string endpoint, object data);
    Task<T> PutAsync<T>(string endpoint, object data);
    Task<T> DeleteAsync<T>(string endpoint);
    Task<T> PatchAsync<T>(string endpoint, object? data = null);
}
