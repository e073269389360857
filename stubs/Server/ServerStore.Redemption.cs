// Stand-in for the app's backend (which can't be had): the redemption centre. Day points come from
// invitations (credited at registration) and from redemption codes that administrators generate and
// each user can redeem once; one point buys one Pro day.
using System.Security.Cryptography;

namespace StubServer;

public sealed class RedemptionCode
{
    public long Id { get; init; }
    public required string Code { get; init; }
    public int Points { get; init; }
    public string? Tag { get; init; }
    public string? Description { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    public ServerUser? UsedBy { get; set; }
    public DateTime? UsedAtUtc { get; set; }

    public object ToClient() => new
    {
        id = Id, code = Code, points = Points, tag = Tag, description = Description, isUsed = UsedBy is not null,
        usedByUserName = UsedBy?.UserName, usedAtUtc = UsedAtUtc, createdAtUtc = CreatedAtUtc
    };
}

public partial class ServerStore
{
    public const int InviteRewardPoints = 7;
    private static readonly int[] ExchangeOptionDays = [7, 30, 90, 365];
    private readonly List<RedemptionCode> _redemptionCodes = [];

    public void CreditInviter(int inviterId)
    {
        lock (_gate) FindUser(inviterId)!.ProExchangePointBalance += InviteRewardPoints;
    }

    public object RedemptionSummary(ServerUser user)
    {
        lock (_gate)
        {
            return new
            {
                pointBalance = user.ProExchangePointBalance, inviteCode = user.InviteCode,
                invitedUserCount = _users.Count(u => u.InvitedByUserId == user.Id),
                redeemedCodeCount = _redemptionCodes.Count(c => c.UsedBy == user),
                isPro = user.IsPro, isAdmin = user.IsAdmin, proExpireAtUtc = user.ProExpireAtUtc,
                inviteRewardPoints = InviteRewardPoints, exchangeOptionDays = ExchangeOptionDays
            };
        }
    }

    /// <summary>Spends one point per Pro day; returns the refusal, or null when done.</summary>
    public string? ExchangePointsForPro(ServerUser user, int days)
    {
        lock (_gate)
        {
            if (days <= 0)
            {
                return "Choose how many days to exchange.";
            }

            if (user.ProExchangePointBalance < days)
            {
                return $"Not enough points: {days} needed, {user.ProExchangePointBalance} available.";
            }

            user.ProExchangePointBalance -= days;
            ExtendPro(user, from => from.AddDays(days));
            return null;
        }
    }

    /// <summary>Adds an unused code's points to the user's balance; returns (status, refusal) or null when done.</summary>
    public (int Status, string Message)? RedeemCode(ServerUser user, string code)
    {
        lock (_gate)
        {
            var found = _redemptionCodes.FirstOrDefault(c => string.Equals(c.Code, code.Trim(), StringComparison.OrdinalIgnoreCase));
            if (found is null)
            {
                return (404, "The redemption code does not exist.");
            }

            if (found.UsedBy is not null)
            {
                return (400, "The redemption code has already been used.");
            }

            found.UsedBy = user;
            found.UsedAtUtc = DateTime.UtcNow;
            user.ProExchangePointBalance += found.Points;
            return null;
        }
    }

    public List<string> GenerateRedemptionCodes(int count, int points, string? tag, string? description)
    {
        lock (_gate)
        {
            var codes = new List<string>();
            while (codes.Count < count)
            {
                var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 12);
                if (_redemptionCodes.Any(c => c.Code == code))
                {
                    continue;
                }

                _redemptionCodes.Add(new RedemptionCode
                {
                    Id = _redemptionCodes.Count == 0 ? 1 : _redemptionCodes.Max(c => c.Id) + 1, Code = code, Points = points,
                    Tag = string.IsNullOrWhiteSpace(tag) ? null : tag.Trim(), Description = description?.Trim(), CreatedAtUtc = DateTime.UtcNow
                });
                codes.Add(code);
            }

            return codes;
        }
    }

    /// <summary>The codes matching every given filter (keyword: in code, tag, description or user), newest first.</summary>
    public List<RedemptionCode> FindRedemptionCodes(bool? isUsed, string? tag, string? keyword)
    {
        lock (_gate)
        {
            return _redemptionCodes
                .Where(c => isUsed is null || (c.UsedBy is not null) == isUsed)
                .Where(c => string.IsNullOrWhiteSpace(tag) || string.Equals(c.Tag, tag.Trim(), StringComparison.OrdinalIgnoreCase))
                .Where(c => string.IsNullOrWhiteSpace(keyword) || new[] { c.Code, c.Tag, c.Description, c.UsedBy?.UserName }
                    .Any(text => text?.Contains(keyword.Trim(), StringComparison.OrdinalIgnoreCase) == true))
                .OrderByDescending(c => c.Id)
                .ToList();
        }
    }

    public List<string> RedemptionCodeTags()
    {
        lock (_gate) return _redemptionCodes.Select(c => c.Tag).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).Order().ToList();
    }

    public int DeleteRedemptionCodes(IEnumerable<long> ids)
    {
        var set = ids.ToHashSet();
        lock (_gate) return _redemptionCodes.RemoveAll(c => set.Contains(c.Id));
    }
}
