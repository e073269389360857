/*
 * Exposes the redemption center and the admin redemption-code endpoints as typed calls over the
 * injected API service. Each public method sends one GET, POST or DELETE to a relative Redemption
 * route. When the API service hands back null, the method returns a failed ApiResponse from
 * CreateErrorResponse instead, so on that path callers get a response object with Success false
 * rather than null. The class keeps no state besides the API service.
 */
using System.Linq;
using TodoReminderApp.Models;

namespace TodoReminderApp.Services;

public class RedemptionClientService
{
    private readonly IApiService _apiService;

    public RedemptionClientService(IApiService apiService)
    {
        _apiService = apiService;
    }

    public async Task<ApiResponse<RedemptionCenterSummary>> GetCenterAsync()
    {
        return await _apiService.GetAsync<ApiResponse<RedemptionCenterSummary>>("Redemption/center")
               ?? CreateErrorResponse<RedemptionCenterSummary>("获取兑换中心失败。");
    }

    public async Task<ApiResponse<RedemptionCenterSummary>> ExchangeProAsync(int days)
    {
        return await _apiService.PostAsync<ApiResponse<RedemptionCenterSummary>>(
            "Redemption/exchange-pro",
            new ExchangeProMembershipRequest { Days = days })
            ?? CreateErrorResponse<RedemptionCenterSummary>("兑换 Pro 权限失败。");
    }

    public async Task<ApiResponse<RedemptionCenterSummary>> RedeemCodeAsync(string code)
    {
        return await _apiService.PostAsync<ApiResponse<RedemptionCenterSummary>>(
            "Redemption/redeem-code",
            new RedeemCodeRequest { Code = code?.Trim() ?? string.Empty })
            ?? CreateErrorResponse<RedemptionCenterSummary>("兑换码充值失败。");
    }

    public async Task<ApiResponse<GenerateRedemptionCodesResponse>> GenerateCodesAsync(GenerateRedemptionCodesRequest request)
    {
        return await _apiService.PostAsync<ApiResponse<GenerateRedemptionCodesResponse>>(
            "Redemption/admin/codes/generate",
            request)
            ?? CreateErrorResponse<GenerateRedemptionCodesResponse>("生成兑换码失败。");
    }

    public async Task<ApiResponse<List<string>>> GetAdminTagsAsync()
    {
        return await _apiService.GetAsync<ApiResponse<List<string>>>("Redemption/admin/codes/tags")
               ?? CreateErrorResponse<List<string>>("获取兑换码标签失败。");
    }

    public async Task<ApiResponse<PagedResult<RedemptionCodeAdminDto>>> GetAdminCodesAsync(RedemptionCodeAdminQuery query)
    {
        // Builds the query string from clamped and trimmed filters, and the Where drops the null
        // entries. For example, PageIndex 0, PageSize 250, IsUsed true, Tag " vip " and no keyword
        // give pageIndex=1&pageSize=100&isUsed=true&tag=vip. The lowercasing is there because
        // bool.ToString yields True.
        var queryString = string.Join("&", new[]
        {
            $"pageIndex={Math.Max(1, query.PageIndex)}",
            $"pageSize={Math.Clamp(query.PageSize, 1, 100)}",
            query.IsUsed.HasValue ? $"isUsed={query.IsUsed.Value.ToString().ToLowerInvariant()}" : null,
            string.IsNullOrWhiteSpace(query.Tag) ? null : $"tag={Uri.EscapeDataString(query.Tag.Trim())}",
            string.IsNullOrWhiteSpace(query.Keyword) ? null : $"keyword={Uri.EscapeDataString(query.Keyword.Trim())}"
        }.Where(item => !string.IsNullOrWhiteSpace(item)));

        return await _apiService.GetAsync<ApiResponse<PagedResult<RedemptionCodeAdminDto>>>(
            $"Redemption/admin/codes?{queryString}")
            ?? CreateErrorResponse<PagedResult<RedemptionCodeAdminDto>>("获取兑换码列表失败。");
    }

    public async Task<ApiResponse<object>> DeleteCodeAsync(long codeId)
    {
        return await _apiService.DeleteAsync<ApiResponse<object>>(
            $"Redemption/admin/codes/{codeId}")
            ?? CreateErrorResponse<object>("删除兑换码失败。");
    }

    /// <summary>
    /// Sends the query object as the request body exactly as given, without the clamping, trimming
    /// and escaping that GetAdminCodesAsync applies.
    /// </summary>
    public async Task<ApiResponse<object>> DeleteCodesByFilterAsync(RedemptionCodeAdminQuery query)
    {
        return await _apiService.PostAsync<ApiResponse<object>>(
            "Redemption/admin/codes/batch-delete",
            query)
            ?? CreateErrorResponse<object>("批量删除兑换码失败。");
    }

    /// <summary>
    /// Builds the fallback response with code 500 and the given message, leaving Data at its
    /// default.
    /// </summary>
    private static ApiResponse<T> CreateErrorResponse<T>(string message)
    {
        return new ApiResponse<T>
        {
            Success = false,
            Code = 500,
            Message = message
        };
    }
}
