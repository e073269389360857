/*
 * Handles login, email-code registration, session checks and logout on top of IApiService and the
 * token provider. A successful login or refresh stores the access token, refresh token and
 * serialized user through the token provider, and a failed session check clears them. Every method
 * catches exceptions and returns a failed response, false or null instead of throwing. Most
 * messages pass through ApiErrorTranslator together with a status code.
 */
using System.Text.Json;
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

/// <summary>
/// 认证服务 - 连接真实API
/// </summary>
public class AuthService : IAuthService
{
    private readonly IApiService _apiService;
    private readonly ITokenProvider _tokenProvider;

    public AuthService(IApiService apiService, ITokenProvider tokenProvider)
    {
        _apiService = apiService;
        _tokenProvider = tokenProvider;
    }

    /// <summary>
    /// 登录
    /// </summary>
    public async Task<ApiResponse<LoginResponse>> LoginAsync(string username, string password)
    {
        try
        {
            var request = new LoginRequest
            {
                UserName= username,
                Password = password
            };

            // The fallback keeps result non-null for the steps below if PostAsync ever yields
            // default.
            var result = await _apiService.PostAsync<ApiResponse<LoginResponse>>("Auth/login", request) ??
                         new ApiResponse<LoginResponse>
                         {
                             Success = false,
                             Code = 500,
                             Message = Helpers.ApiErrorTranslator.Translate(string.Empty, 500)
                         };

            // Tokens are stored only when the server reports success with data; a failed login
            // leaves any existing tokens in place.
            if (result.Success && result.Data != null)
            {
                await _tokenProvider.SetTokensAsync(
                    result.Data.Token,
                    result.Data.RefreshToken,
                    JsonSerializer.Serialize(result.Data.User));
            }

            // Translate runs on success and failure alike, keyed by the code from the response.
            result.Message = Helpers.ApiErrorTranslator.Translate(result.Message, result.Code);
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Login error: {ex.Message}");
            return new ApiResponse<LoginResponse>
            {
                Success = false,
                Code = 500,
                Message = Helpers.ApiErrorTranslator.Translate(ex.Message, 500)
            };
        }
    }

    public async Task<ApiResponse<bool>> SendRegisterCodeAsync(string email, string? language = null)
    {
        try
        {
            // The result is nested. The outer response carries the HTTP status and the message and
            // errors extracted from the body, and its Data is the server's own ApiResponse<bool>.
            var result = await _apiService.PostAsyncres<ApiResponse<bool>>("auth/send-register-code", new
            {
                email = email?.Trim() ?? string.Empty,
                language = language?.Trim()
            });

            if (result?.Data is not null)
            {
                // Gaps in the inner response are filled from the outer one. A code of 0 or less
                // takes the HTTP status, so inner Code 0 under HTTP 400 becomes 400. Missing
                // errors and a blank message also come from the outer response.
                result.Data.Code = result.Data.Code > 0 ? result.Data.Code : result.Code;
                result.Data.Errors ??= result.Errors;
                result.Data.Message = Helpers.ApiErrorTranslator.Translate(
                    string.IsNullOrWhiteSpace(result.Data.Message) ? result.Message : result.Data.Message,
                    result.Data.Code);
                return result.Data;
            }

            // With no inner response, one is built from the outer result, falling back to code 500
            // when even that is missing.
            return new ApiResponse<bool>
            {
                Success = result?.Success ?? false,
                Data = false,
                Message = Helpers.ApiErrorTranslator.Translate(result?.Message, result?.Code ?? 500),
                Code = result?.Code ?? 500,
                Errors = result?.Errors
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Send register code error: {ex.Message}");
            // Unlike the other paths, this returns the exception message untranslated.
            return new ApiResponse<bool>
            {
                Success = false,
                Data = false,
                Message = ex.Message,
                Code = 500
            };
        }
    }

    /// <summary>
    /// 注册：统一后端管理员注册接口
    /// </summary>
    public async Task<ApiResponse<object>> RegisterAsync(
        string username,
        string email,
        string verificationCode,
        string password,
        string invitationCode)

    {
        try
        {
            // A blank username is sent as null. Other text fields are trimmed, with null becoming
            // an empty string, and the password is sent exactly as entered.
            var request = new RegisterRequest
            {
                UserName = string.IsNullOrWhiteSpace(username) ? null : username.Trim(),
                Email = email?.Trim() ?? string.Empty,
                VerificationCode = verificationCode?.Trim() ?? string.Empty,
                Password = password,
                InvitationCode = invitationCode?.Trim() ?? string.Empty
            };

            var result = await _apiService.PostAsyncres<ApiResponse<object>>("auth/register", request);
            // Same unwrapping as SendRegisterCodeAsync, with null Data in the fallback.
            if (result?.Data is not null)
            {
                result.Data.Code = result.Data.Code > 0 ? result.Data.Code : result.Code;
                result.Data.Errors ??= result.Errors;
                result.Data.Message = Helpers.ApiErrorTranslator.Translate(
                    string.IsNullOrWhiteSpace(result.Data.Message) ? result.Message : result.Data.Message,
                    result.Data.Code);
                return result.Data;
            }

            return new ApiResponse<object>
            {
                Success = result?.Success ?? false,
                Data = null,
                Message = Helpers.ApiErrorTranslator.Translate(result?.Message, result?.Code ?? 500),
                Code = result?.Code ?? 500,
                Errors = result?.Errors
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Register error: {ex.Message}");
            return new ApiResponse<object>
            {
                Success = false,
                Data = null,
                Message = ex.Message,
                Code = 500
            };
        }

    }


    /// <summary>
    /// 检查是否已登录
    /// </summary>
    public async Task<bool> IsLoggedInAsync()
    {
        try
        {
            // Any non-empty stored access token counts as logged in. Its expiry is not checked
            // here; a 401 on a later request triggers ApiService's refresh.
            var token = await _tokenProvider.GetTokenAsync();
            if (!string.IsNullOrEmpty(token))
                return true;

            var refreshToken = await _tokenProvider.GetRefreshTokenAsync();
            // Without a refresh token the session cannot be restored, so whatever remains stored
            // is cleared.
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                await _tokenProvider.SetTokensAsync(null, null, null);
                return false;
            }

            // Goes through PostAsync, so if the refresh endpoint itself answers 401, ApiService's
            // own refresh-and-retry path runs before this result is checked.
            var refreshResult = await _apiService.PostAsync<ApiResponse<LoginResponse>>("Auth/refresh", new
            {
                RefreshToken = refreshToken
            });

            if (refreshResult?.Success == true && refreshResult.Data != null && !string.IsNullOrWhiteSpace(refreshResult.Data.Token))
            {
                await _tokenProvider.SetTokensAsync(
                    refreshResult.Data.Token,
                    refreshResult.Data.RefreshToken,
                    JsonSerializer.Serialize(refreshResult.Data.User));
                return true;
            }

            await _tokenProvider.SetTokensAsync(null, null, null);
            return false;
        }
        catch
        {
            // Any exception ends as logged out, with tokens cleared.
            await _tokenProvider.SetTokensAsync(null, null, null);
            return false;
        }
    }

    /// <summary>
    /// 登出
    /// </summary>
    public async Task LogoutAsync()
    {
        try
        {
            await _tokenProvider.SetTokenAsync(null, null);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Logout error: {ex.Message}");
        }
    }

    /// <summary>
    /// 获取Token
    /// </summary>
    public async Task<string?> GetTokenAsync()
    {
        try
        {
            return await _tokenProvider.GetTokenAsync();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 获取当前用户信息
    /// </summary>
    public async Task<User?> GetCurrentUserAsync()
    {
        try
        {
            // The user comes from CurrentUserStore, not from the server.
            return await CurrentUserStore.GetAsync();
        }
        catch
        {
            return null;
        }
    }
}
