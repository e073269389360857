using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

/// <summary>
/// The community's server calls, one shared instance: it also keeps the last bootstrap, so pages
/// and view models can show it before a fetch. Failures come back as results, not exceptions.
/// </summary>
public class CommunityService
{
    private static readonly Regex ImageSourceRegex = new("(<img\\b[^>]*\\bsrc\\s*=\\s*[\"'])([^\"']+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private readonly IApiService _api;
    private readonly ITokenProvider _tokenProvider;
    private readonly string _apiBaseUrl;
    private CommunityBootstrapResponse? _cachedBootstrap;

    public CommunityService(IApiService api, ITokenProvider tokenProvider, IConfiguration configuration)
    {
        _api = api;
        _tokenProvider = tokenProvider;
        _apiBaseUrl = (configuration["BaseUrlApi"] ?? string.Empty).Trim();
    }

    public CommunityBootstrapResponse? GetCachedBootstrap() => _cachedBootstrap;

    public void SetCachedBootstrap(CommunityBootstrapResponse bootstrap) => _cachedBootstrap = bootstrap;

    /// <summary>
    /// Null when the call fails; a fetched state also becomes the cached one.
    /// </summary>
    public async Task<CommunityBootstrapResponse?> GetBootstrapAsync()
    {
        var response = await _api.GetAsync<ApiResponse<CommunityBootstrapResponse>>("Community/bootstrap");
        if (response?.Success != true || response.Data is null)
        {
            return null;
        }

        return _cachedBootstrap = response.Data;
    }

    public Task<CommunityActionResult> ToggleLikeAsync(int postId)
        => ToResultAsync(_api.PostAsync<ApiResponse<int?>>($"Community/posts/{postId}/like", new { }));

    public Task<CommunityActionResult> ToggleFavoriteAsync(int postId)
        => ToResultAsync(_api.PostAsync<ApiResponse<int?>>($"Community/posts/{postId}/favorite", new { }));

    public Task<CommunityActionResult> AddCommentAsync(int postId, string content)
        => ToResultAsync(_api.PostAsync<ApiResponse<int?>>($"Community/posts/{postId}/comments", new { Content = content }));

    public Task<CommunityActionResult> UpdateCommentAsync(int postId, int commentId, string content)
        => ToResultAsync(_api.PutAsync<ApiResponse<int?>>($"Community/posts/{postId}/comments/{commentId}", new { Content = content }));

    public Task<CommunityActionResult> DeleteCommentAsync(int postId, int commentId)
        => ToResultAsync(_api.DeleteAsync<ApiResponse<int?>>($"Community/posts/{postId}/comments/{commentId}"));

    public Task<CommunityActionResult> CreatePostAsync(CommunityPostCreateRequest request)
        => ToResultAsync(_api.PostAsync<ApiResponse<int?>>("Community/posts", request));

    public Task<CommunityActionResult> UpdatePostAsync(int postId, CommunityPostAdminUpdateRequest request)
        => ToResultAsync(_api.PutAsync<ApiResponse<int?>>($"Community/posts/{postId}", request));

    public Task<CommunityActionResult> DeletePostAsync(int postId)
        => ToResultAsync(_api.DeleteAsync<ApiResponse<int?>>($"Community/posts/{postId}"));

    public Task<CommunityActionResult> SaveCategoryAsync(CommunityCategoryUpsertRequest request)
        => ToResultAsync(request.Id == 0
            ? _api.PostAsync<ApiResponse<int?>>("Community/categories", request)
            : _api.PutAsync<ApiResponse<int?>>($"Community/categories/{request.Id}", request));

    public Task<CommunityActionResult> DeleteCategoryAsync(int categoryId)
        => ToResultAsync(_api.DeleteAsync<ApiResponse<int?>>($"Community/categories/{categoryId}"));

    public Task<CommunityActionResult> UpdateUserAsync(int userId, CommunityUserAdminUpdateRequest request)
        => ToResultAsync(_api.PutAsync<ApiResponse<int?>>($"Community/users/{userId}", request));

    public Task<CommunityActionResult> UpdateNotificationChannelsAsync(CommunityNotificationChannelUpdateRequest request)
        => ToResultAsync(_api.PutAsync<ApiResponse<int?>>("Community/notification-channels", request));

    /// <summary>
    /// Picks an image and uploads it; null when the user picks nothing.
    /// </summary>
    public async Task<CommunityPostImagePayload?> PickPostImageAsync()
    {
        var file = await PickPostImageFileAsync();
        return file is null ? null : await UploadPostImageAsync(file);
    }

    public Task<FileResult?> PickPostImageFileAsync()
        => FilePicker.Default.PickAsync(new PickOptions { FileTypes = FilePickerFileType.Images });

    /// <summary>
    /// Sends the image as base64 and returns its address, made absolute so the editor can show it.
    /// Throws when the server refuses it.
    /// </summary>
    public async Task<CommunityPostImagePayload> UploadPostImageAsync(FileResult fileResult)
    {
        await using var stream = await fileResult.OpenReadAsync();
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        var response = await _api.PostAsync<ApiResponse<CommunityPostImagePayload>>("Community/images", new
        {
            fileResult.FileName,
            ContentBase64 = Convert.ToBase64String(buffer.ToArray())
        });
        if (response?.Success != true || response.Data is null)
        {
            throw new InvalidOperationException(response?.Message);
        }

        response.Data.ImageUrl = NormalizeImageUrlForDisplay(response.Data.ImageUrl);
        return response.Data;
    }

    /// <summary>
    /// Makes every img src absolute, so server-relative addresses load in the WebView.
    /// </summary>
    public string NormalizeContentHtmlForDisplay(string? html)
        => ImageSourceRegex.Replace(html ?? string.Empty, match => match.Groups[1].Value + NormalizeImageUrlForDisplay(match.Groups[2].Value));

    /// <summary>
    /// A relative address is resolved against the API address ("/api/Community/images/a.png" gets
    /// its scheme and host); absolute ones and blanks stay as they are.
    /// </summary>
    public string NormalizeImageUrlForDisplay(string? url)
    {
        var value = (url ?? string.Empty).Trim();
        return value.Length > 0 && Uri.TryCreate(_apiBaseUrl, UriKind.Absolute, out var baseUri) && Uri.TryCreate(baseUri, value, out var absolute)
            ? absolute.AbsoluteUri
            : value;
    }

    /// <summary>
    /// The user comes from the last bootstrap (the server's word), else from the stored user.
    /// </summary>
    public async Task<CommunityClientContext> GetClientContextAsync()
    {
        var authorization = await _tokenProvider.GetAuthorizationHeaderValueAsync() ?? string.Empty;
        var profile = _cachedBootstrap?.Profile;
        var user = profile is null ? await CurrentUserStore.GetAsync() : null;
        return new CommunityClientContext
        {
            ApiBaseUrl = _apiBaseUrl.TrimEnd('/'),
            AuthorizationHeaderValue = authorization,
            UseDirectRequests = _apiBaseUrl.Length > 0 && authorization.Length > 0,
            UserId = profile?.UserId ?? user?.Id ?? 0,
            IsAdmin = profile?.IsAdmin ?? user?.IsAdmin ?? false,
            IsPro = profile?.IsPro ?? user?.IsPro ?? false
        };
    }

    private static async Task<CommunityActionResult> ToResultAsync(Task<ApiResponse<int?>> call)
    {
        var response = await call;
        return new CommunityActionResult
        {
            Success = response?.Success == true,
            Message = response?.Message,
            EntityId = response?.Data
        };
    }
}
