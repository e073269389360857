namespace TodoReminderApp.Models;

/// <summary>
/// The signed-in user as the server reports it; Pro and admin rights come only from here.
/// </summary>
public class User
{
    public int Id { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public bool IsPro { get; set; }
    public bool IsAdmin { get; set; }
    public DateTime? ProExpireAtUtc { get; set; }
    public string? InviteCode { get; set; }
    public int ProExchangePointBalance { get; set; }
}
