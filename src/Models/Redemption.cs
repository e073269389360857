namespace TodoReminderApp.Models;

/// <summary>
/// The user's side of the redemption centre: day points (one point buys one Pro day), invitations,
/// redeemed codes, membership and the day counts on offer.
/// </summary>
public class RedemptionCenterSummary
{
    public int PointBalance { get; set; }
    public string InviteCode { get; set; } = string.Empty;
    public int InvitedUserCount { get; set; }
    public int RedeemedCodeCount { get; set; }
    /// <summary>Points the inviter earns when someone registers with their invite code.</summary>
    public int InviteRewardPoints { get; set; }
    public bool IsPro { get; set; }
    public bool IsAdmin { get; set; }
    public DateTime? ProExpireAtUtc { get; set; }
    public List<int> ExchangeOptionDays { get; set; } = [];
}

/// <summary>A redemption code as administrators list it.</summary>
public class RedemptionCodeAdminDto
{
    public long Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public int Points { get; set; }
    public string? Tag { get; set; }
    public string? Description { get; set; }
    public bool IsUsed { get; set; }
    public string? UsedByUserName { get; set; }
    public DateTime? UsedAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

/// <summary>Filters and paging of the admin code list; null or blank filters match everything.</summary>
public class RedemptionCodeAdminQuery
{
    public int PageIndex { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public bool? IsUsed { get; set; }
    public string? Tag { get; set; }
    public string? Keyword { get; set; }
}

public class GenerateRedemptionCodesRequest
{
    public int Count { get; set; }
    public int Points { get; set; }
    public string? Tag { get; set; }
    public string? Description { get; set; }
}

public class GenerateRedemptionCodesResponse
{
    public List<string> Codes { get; set; } = [];
}

public class ExchangeProMembershipRequest
{
    public int Days { get; set; }
}

public class RedeemCodeRequest
{
    public string Code { get; set; } = string.Empty;
}
