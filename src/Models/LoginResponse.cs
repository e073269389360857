/*
 * Holds a sign-in's token, plus an optional refresh token and user.
 */
namespace TodoReminderApp.Models;

public class LoginResponse
{
    public string Token { get; set; } = string.Empty;
    public string? RefreshToken { get; set; }
    public User? User { get; set; }
}
