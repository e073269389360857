/*
 * Holds the user name and password for a sign-in; both start empty.
 */
namespace TodoReminderApp.Models;

public class LoginRequest
{
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
