/*
 * Contract for signing in, requesting a registration code for an email, registering, signing out,
 * and reading the stored token and current user.
 */
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

public interface IAuthService
{
    Task<ApiResponse<LoginResponse>> LoginAsync(string username, string password);
    Task<ApiResponse<bool>> SendRegisterCodeAsync(string email, string? language = null);
    Task<ApiResponse<object>> RegisterAsync(string username, string email, string verificationCode, string password, string invitationCode);
    Task<bool> IsLoggedInAsync();
    Task LogoutAsync();
    Task<string?> GetTokenAsync();
    Task<User?> GetCurrentUserAsync();
}
