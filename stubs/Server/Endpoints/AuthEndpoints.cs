// Stand-in for the app's backend (which can't be had): sign-in, registration by mailed code (printed
// on the console) and token refresh, plus the RequireUser filter the other areas use.
using System.Text.RegularExpressions;

namespace StubServer.Endpoints;

public sealed record LoginBody(string? UserName, string? Password);
public sealed record SendRegisterCodeBody(string? Email, string? Language);
public sealed record RegisterBody(string? UserName, string? Email, string? VerificationCode, string? Password, string? InvitationCode);
public sealed record RefreshBody(string? RefreshToken);

public static class AuthEndpoints
{
    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    public static void MapAuthEndpoints(this WebApplication app)
    {
        var auth = app.MapGroup("/api/Auth");

        auth.MapPost("login", (LoginBody body, ServerStore store) =>
        {
            if (string.IsNullOrWhiteSpace(body.UserName) || string.IsNullOrEmpty(body.Password))
            {
                return ApiResults.Fail(400, "User name and password are required.");
            }

            // 400, not 401: a 401 would make the client try a token refresh and retry the sign-in.
            var session = store.Login(body.UserName, body.Password);
            return session is null
                ? ApiResults.Fail(400, "Wrong user name or password.")
                : ApiResults.Ok(session.ToClient(), "Login succeeded");
        });

        auth.MapPost("send-register-code", (SendRegisterCodeBody body, ServerStore store) =>
        {
            var email = body.Email?.Trim() ?? "";
            if (!EmailPattern.IsMatch(email))
            {
                return ApiResults.Invalid("Email", "Please enter a valid email address.");
            }

            if (store.FindUser(email) is not null)
            {
                return ApiResults.Invalid("Email", "This email is already registered.");
            }

            var code = store.NewRegisterCode(email);
            Console.WriteLine(body.Language?.StartsWith("zh", StringComparison.OrdinalIgnoreCase) == true
                ? $"[mail to {email}] 您的注册验证码是 {code}，10 分钟内有效。"
                : $"[mail to {email}] Your registration code is {code}. It is valid for 10 minutes.");
            return ApiResults.Ok(true, "Verification code sent");
        });

        auth.MapPost("register", (RegisterBody body, ServerStore store) =>
        {
            var email = body.Email?.Trim() ?? "";
            var userName = body.UserName?.Trim();
            var errors = new Dictionary<string, string[]>();
            if (!EmailPattern.IsMatch(email))
            {
                errors["Email"] = ["Please enter a valid email address."];
            }
            else if (store.FindUser(email) is not null)
            {
                errors["Email"] = ["This email is already registered."];
            }

            if (!store.IsRegisterCodeValid(email, body.VerificationCode ?? ""))
            {
                errors["VerificationCode"] = ["The verification code is wrong or has expired."];
            }

            if ((body.Password ?? "").Length < 6)
            {
                errors["Password"] = ["The password must be at least 6 characters."];
            }

            if (!string.IsNullOrEmpty(userName) && store.FindUser(userName) is not null)
            {
                errors["UserName"] = ["This user name is already taken."];
            }

            var inviter = string.IsNullOrWhiteSpace(body.InvitationCode) ? null : store.FindUserByInviteCode(body.InvitationCode);
            if (!string.IsNullOrWhiteSpace(body.InvitationCode) && inviter is null)
            {
                errors["InvitationCode"] = ["The invitation code does not exist."];
            }

            if (errors.Count > 0)
            {
                return ApiResults.Fail(400, errors.First().Value[0], errors);
            }

            store.ConsumeRegisterCode(email);
            var user = store.AddUser(string.IsNullOrEmpty(userName) ? PickUserName(store, email) : userName, email, body.Password!, inviter?.Id);
            if (inviter is not null) store.CreditInviter(inviter.Id);
            return ApiResults.Ok(user.ToClient(), "Registration succeeded");
        });

        auth.MapPost("refresh", (RefreshBody body, ServerStore store) =>
        {
            var session = string.IsNullOrWhiteSpace(body.RefreshToken) ? null : store.Refresh(body.RefreshToken.Trim());
            return session is null
                ? ApiResults.Fail(401, "The refresh token is invalid or has expired.")
                : ApiResults.Ok(session.ToClient(), "Token refreshed");
        });
    }

    /// <summary>Lets only requests with a live access token through (else 401); the user is then <see cref="CurrentUser"/>.</summary>
    public static TBuilder RequireUser<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder =>
        builder.AddEndpointFilter(async (context, next) =>
        {
            var user = context.HttpContext.RequestServices.GetRequiredService<ServerStore>().UserFrom(context.HttpContext);
            if (user is null)
            {
                return ApiResults.Fail(401, "Not signed in or the session has expired.");
            }

            context.HttpContext.Items[typeof(ServerUser)] = user;
            return await next(context);
        });

    public static ServerUser CurrentUser(this HttpContext context) => (ServerUser)context.Items[typeof(ServerUser)]!;

    /// <summary>A free user name from the email's local part (letters and digits), numbered if taken.</summary>
    private static string PickUserName(ServerStore store, string email)
    {
        var stem = new string(email.Split('@')[0].Where(char.IsAsciiLetterOrDigit).ToArray());
        stem = stem.Length == 0 ? "user" : stem;
        var name = stem;
        for (var n = 2; store.FindUser(name) is not null; n++)
        {
            name = stem + n;
        }

        return name;
    }
}
