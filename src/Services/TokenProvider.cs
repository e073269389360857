/*
 * Stores access and refresh tokens, preferring platform secure storage and falling back to plain
 * Preferences when secure storage throws. Every value is normalized by trimming and removing a
 * leading "Bearer " prefix. The access token must also have the three-part JWT shape, or all
 * stored tokens are wiped. SetTokensAsync also saves or clears the serialized current user through
 * CurrentUserStore.
 */
using System.Linq;
using Microsoft.Maui.Storage;

namespace TodoReminderApp.Services;

public class TokenProvider : ITokenProvider
{
    private const string TokenKey = "auth_token";
    private const string RefreshTokenKey = "refresh_token";

    public async Task<string?> GetTokenAsync()
    {
        string? secureToken = null;
        try
        {
            // Secure storage exceptions are swallowed so a platform where it fails still falls
            // through to the Preferences copy.
            secureToken = await SecureStorage.GetAsync(TokenKey);
        }
        catch
        {
        }

        if (TryNormalizeJwtToken(secureToken, out var normalizedSecureToken))
        {
            return normalizedSecureToken;
        }

        var preferenceToken = Preferences.Get(TokenKey, string.Empty);
        if (TryNormalizeJwtToken(preferenceToken, out var normalizedPreferenceToken))
        {
            return normalizedPreferenceToken;
        }

        // Reached when neither store holds a JWT-shaped value. If either store held any non-blank
        // value, the tokens, the expiry entry and the current user are all cleared.
        if (LooksLikeStoredToken(secureToken) || LooksLikeStoredToken(preferenceToken))
        {
            ClearStoredToken();
        }

        return null;
    }

    public async Task<string?> GetAuthorizationHeaderValueAsync()
    {
        var token = await GetTokenAsync();
        // For example, a stored "Bearer a.b.c" normalizes to "a.b.c" and comes back as "Bearer
        // a.b.c".
        return string.IsNullOrWhiteSpace(token) ? null : $"Bearer {token}";
    }

    public async Task<string?> GetRefreshTokenAsync()
    {
        string? secureToken = null;
        try
        {
            secureToken = await SecureStorage.GetAsync(RefreshTokenKey);
        }
        catch
        {
        }

        // The refresh token only needs to be non-blank after normalization. It is not checked for
        // JWT shape.
        var normalizedSecureToken = NormalizeToken(secureToken);
        if (!string.IsNullOrWhiteSpace(normalizedSecureToken))
        {
            return normalizedSecureToken;
        }

        var preferenceToken = NormalizeToken(Preferences.Get(RefreshTokenKey, string.Empty));
        if (!string.IsNullOrWhiteSpace(preferenceToken))
        {
            return preferenceToken;
        }

        return null;
    }

    public async Task SetTokenAsync(string? token, string? user = null)
    {
        // Reuses the currently stored refresh token, so setting only the access token keeps it.
        var currentRefreshToken = await GetRefreshTokenAsync();
        await SetTokensAsync(token, currentRefreshToken, user);
    }

    public async Task SetTokensAsync(string? accessToken, string? refreshToken, string? user)
    {
        // An access token without JWT shape is not stored. Instead every token, the expiry entry
        // and the current user are cleared, and the user argument is ignored.
        if (!TryNormalizeJwtToken(accessToken, out var normalizedAccessToken))
        {
            ClearStoredToken();
            return;
        }

        var normalizedRefreshToken = NormalizeToken(refreshToken);
        var accessTokenSecured = false;
        var refreshTokenSecured = false;

        try
        {
            await SecureStorage.SetAsync(TokenKey, normalizedAccessToken!);
            accessTokenSecured = true;
        }
        catch
        {
        }

        // A blank refresh token leaves any existing stored refresh token untouched in both stores.
        if (!string.IsNullOrWhiteSpace(normalizedRefreshToken))
        {
            try
            {
                await SecureStorage.SetAsync(RefreshTokenKey, normalizedRefreshToken!);
                refreshTokenSecured = true;
            }
            catch
            {
            }
        }

        // Written to Preferences only where secure storage fails, so reads still work there.
        if (accessTokenSecured)
        {
            Preferences.Remove(TokenKey);
        }
        else
        {
            Preferences.Set(TokenKey, normalizedAccessToken!);
        }

        if (!string.IsNullOrWhiteSpace(normalizedRefreshToken))
        {
            if (refreshTokenSecured)
            {
                Preferences.Remove(RefreshTokenKey);
            }
            else
            {
                Preferences.Set(RefreshTokenKey, normalizedRefreshToken!);
            }
        }

        // A blank user clears the saved current user; otherwise the serialized user text is saved.
        if (string.IsNullOrWhiteSpace(user))
        {
            CurrentUserStore.Clear();
            return;
        }

        await CurrentUserStore.SaveSerializedAsync(user);
    }

    public async Task SetRefreshTokenAsync(string? refreshToken)
    {
        var normalizedRefreshToken = NormalizeToken(refreshToken);
        // A blank value removes the refresh token from both stores.
        if (string.IsNullOrWhiteSpace(normalizedRefreshToken))
        {
            try
            {
                SecureStorage.Remove(RefreshTokenKey);
            }
            catch
            {
            }

            Preferences.Remove(RefreshTokenKey);
            return;
        }

        try
        {
            await SecureStorage.SetAsync(RefreshTokenKey, normalizedRefreshToken);
        }
        catch
        {
        }

        // The Preferences copy is written whether or not the secure write succeeded.
        Preferences.Set(RefreshTokenKey, normalizedRefreshToken);
    }

    private static bool TryNormalizeJwtToken(string? token, out string? normalizedToken)
    {
        normalizedToken = NormalizeToken(token);
        return !string.IsNullOrWhiteSpace(normalizedToken) && IsJwtToken(normalizedToken);
    }

    private static string? NormalizeToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        var normalized = token.Trim();
        if (normalized.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            // For example, "  bearer   x.y.z " becomes "x.y.z". A bare "Bearer" stays as it is,
            // because trimming has already removed the space the prefix check needs.
            normalized = normalized["Bearer ".Length..].Trim();
        }

        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    private static bool IsJwtToken(string token)
    {
        var parts = token.Split('.');
        // Checks shape only: exactly two dots and no blank segment. "a.b.c" passes, while "a..c"
        // and "a.b" fail. Nothing is decoded or verified.
        return parts.Length == 3 && parts.All(part => !string.IsNullOrWhiteSpace(part));
    }

    private static bool LooksLikeStoredToken(string? token)
    {
        // Any value that is non-blank after normalization counts. GetTokenAsync uses this to
        // decide whether malformed data is present and needs clearing.
        return !string.IsNullOrWhiteSpace(NormalizeToken(token));
    }

    private static void ClearStoredToken()
    {
        try
        {
            SecureStorage.Remove(TokenKey);
            SecureStorage.Remove(RefreshTokenKey);
        }
        catch
        {
            // Ignore secure storage cleanup failures and continue clearing preferences.
        }

        Preferences.Remove(TokenKey);
        Preferences.Remove(RefreshTokenKey);
        // Also drops the "token_expiry" preference entry, along with the tokens and the current
        // user.
        Preferences.Remove("token_expiry");
        CurrentUserStore.Clear();
    }
}
