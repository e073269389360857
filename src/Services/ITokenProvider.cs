/*
 * Keeps the access token, the refresh token and the user. CommunityService turns direct requests
 * off when the authorization header value is null or empty.
 */
namespace TodoReminderApp.Services;

public interface ITokenProvider
{
    Task<string?> GetTokenAsync();
    Task<string?> GetAuthorizationHeaderValueAsync();
    Task<string?> GetRefreshTokenAsync();
    Task SetTokenAsync(string? token, string? user = null);
    Task SetTokensAsync(string? accessToken, string? refreshToken, string? user);
    Task SetRefreshTokenAsync(string? refreshToken);
}
