namespace TodoReminderApp.Models;

/// <summary>
/// A null UserName lets the server pick one from the email.
/// </summary>
public class RegisterRequest
{
    public string? UserName { get; set; }
    public string Email { get; set; } = string.Empty;
    public string VerificationCode { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string InvitationCode { get; set; } = string.Empty;
}
