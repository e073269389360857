/*
 * Drives a combined sign-in and sign-up form: bound field properties feed local validators,
 * commands call IAuthService, and server failures are routed back onto per-field error strings.
 * Login and registration share the same fields, and switching mode through SetMode clears
 * everything except Username. Every server call runs inside ExecuteFormOperationAsync, which uses
 * IsBusy to drop overlapping submissions and turns exceptions into FormError. A successful code
 * request starts a 60-second countdown that disables the send-code button. Language changes from
 * the shared LocalizationService refresh all labels and wipe the messages.
 */
using TodoReminderApp.Helpers;
using TodoReminderApp.Models;
using TodoReminderApp.Services;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows.Input;

namespace TodoReminderApp.ViewModels;

public class LoginViewModel : BaseViewModel
{
    /// <summary>
    /// An optional registration username must be non-empty ASCII letters and digits only, so a
    /// value such as "bob_1" fails and sets UsernameError.
    /// </summary>
    private static readonly Regex UserNameRegex = new("^[A-Za-z0-9]+$", RegexOptions.Compiled);
    /// <summary>
    /// One shared DataAnnotations instance, used only for its IsValid format check in
    /// ValidateRegisterEmail.
    /// </summary>
    private static readonly EmailAddressAttribute EmailValidator = new();

    private readonly IAuthService _authService;
    /// <summary>
    /// The label properties read IsEnglish on every get, so they need explicit change notifications
    /// when the language switches.
    /// </summary>
    private readonly LocalizationService _localizer = LocalizationService.Instance;
    private string _username = string.Empty;
    private string _email = string.Empty;
    private string _verificationCode = string.Empty;
    private string _password = string.Empty;
    private string _invitationCode = string.Empty;
    private bool _isLoginMode = true;
    private string _usernameError = string.Empty;
    private string _emailError = string.Empty;
    private string _verificationCodeError = string.Empty;
    private string _passwordError = string.Empty;
    private string _invitationCodeError = string.Empty;
    private string _verificationCodeInfoMessage = string.Empty;
    private string _formError = string.Empty;
    private string _formInfoMessage = string.Empty;
    /// <summary>
    /// Seconds left before another code may be requested; zero or less means the button shows its
    /// text and is enabled unless IsBusy.
    /// </summary>
    private int _registerCodeCountdownSeconds;
    /// <summary>
    /// Owns the running countdown loop; each new countdown cancels and replaces it.
    /// </summary>
    private CancellationTokenSource? _registerCodeCountdownCts;

    public LoginViewModel(IAuthService authService)
    {
        _authService = authService;
        // Title depends on IsLoginMode and the localized strings, so it is set before any binding
        // reads it.
        UpdateLocalizedState();

        // Each command runs its async handler fire-and-forget; a second tap during a request is
        // absorbed by the IsBusy check in ExecuteFormOperationAsync, not by the command.
        LoginCommand = new Command(async () => await LoginAsync());
        RegisterCommand = new Command(async () => await RegisterAsync());
        SendRegisterCodeCommand = new Command(async () => await SendRegisterCodeAsync());
        ShowLoginModeCommand = new Command(() => SetMode(true));
        ShowRegisterModeCommand = new Command(() => SetMode(false));
        // The language code comes from the command parameter and goes straight to SetLanguage; the
        // resulting LanguageChanged event drives OnLanguageChanged.
        ChangeLanguageCommand = new Command<string>(code => _localizer.SetLanguage(code));
        _localizer.LanguageChanged += OnLanguageChanged;
    }

    public string Username
    {
        get => _username;
        set
        {
            // Only a real change clears this field's error plus the form-wide messages, so errors
            // on other fields stay visible while the user corrects one.
            if (SetProperty(ref _username, value))
            {
                UsernameError = string.Empty;
                ClearFormMessages();
            }
        }
    }

    public string Email
    {
        get => _email;
        set
        {
            if (SetProperty(ref _email, value))
            {
                EmailError = string.Empty;
                // The code-sent notice refers to the old address, so editing the email removes it
                // as well.
                VerificationCodeInfoMessage = string.Empty;
                ClearFormMessages();
            }
        }
    }

    public string VerificationCode
    {
        get => _verificationCode;
        set
        {
            if (SetProperty(ref _verificationCode, value))
            {
                VerificationCodeError = string.Empty;
                ClearFormMessages();
            }
        }
    }

    public string Password
    {
        get => _password;
        set
        {
            if (SetProperty(ref _password, value))
            {
                PasswordError = string.Empty;
                ClearFormMessages();
            }
        }
    }

    public string InvitationCode
    {
        get => _invitationCode;
        set
        {
            if (SetProperty(ref _invitationCode, value))
            {
                InvitationCodeError = string.Empty;
                ClearFormMessages();
            }
        }
    }

    public bool IsLoginMode
    {
        get => _isLoginMode;
        set
        {
            // Mode-dependent labels, placeholders and Title are re-raised only on an actual
            // change; SetMode additionally clears the fields.
            if (SetProperty(ref _isLoginMode, value))
            {
                UpdateLocalizedState();
            }
        }
    }

    /// <summary>
    /// Each error string is empty while its field is valid; server replies can fill it with several
    /// lines joined by MergeMessage.
    /// </summary>
    public string UsernameError
    {
        get => _usernameError;
        private set => SetProperty(ref _usernameError, value);
    }

    public string EmailError
    {
        get => _emailError;
        private set => SetProperty(ref _emailError, value);
    }

    public string VerificationCodeError
    {
        get => _verificationCodeError;
        private set => SetProperty(ref _verificationCodeError, value);
    }

    public string PasswordError
    {
        get => _passwordError;
        private set => SetProperty(ref _passwordError, value);
    }

    public string InvitationCodeError
    {
        get => _invitationCodeError;
        private set => SetProperty(ref _invitationCodeError, value);
    }

    /// <summary>
    /// Set after a code is sent successfully; cleared by editing Email and by ClearAllMessages.
    /// </summary>
    public string VerificationCodeInfoMessage
    {
        get => _verificationCodeInfoMessage;
        private set => SetProperty(ref _verificationCodeInfoMessage, value);
    }

    /// <summary>
    /// Form-wide error for failures that match no field, including any exception caught in
    /// ExecuteFormOperationAsync.
    /// </summary>
    public string FormError
    {
        get => _formError;
        private set => SetProperty(ref _formError, value);
    }

    /// <summary>
    /// Success notice, set after registration switches the form back to login mode.
    /// </summary>
    public string FormInfoMessage
    {
        get => _formInfoMessage;
        private set => SetProperty(ref _formInfoMessage, value);
    }

    public ICommand LoginCommand { get; }

    public ICommand RegisterCommand { get; }

    public ICommand SendRegisterCodeCommand { get; }

    public ICommand ShowLoginModeCommand { get; }

    public ICommand ShowRegisterModeCommand { get; }

    public ICommand ChangeLanguageCommand { get; }

    public bool IsChineseSelected => _localizer.IsChinese;

    public bool IsEnglishSelected => _localizer.IsEnglish;

    public string ChineseLanguageLabel => "中文";

    public string EnglishLanguageLabel => "English";

    /// <summary>
    /// In login mode the Username field accepts an email or a username; in register mode it is
    /// optional and RegisterAsync sends null when it is blank.
    /// </summary>
    public string UsernameLabel => IsLoginMode
        ? (_localizer.IsEnglish ? "Email or Username" : "邮箱或用户名")
        : (_localizer.IsEnglish ? "Username (Optional)" : "用户名（选填）");

    public string UsernamePlaceholder => IsLoginMode
        ? (_localizer.IsEnglish ? "Enter your email or username" : "输入邮箱或用户名")
        : (_localizer.IsEnglish ? "Leave blank to auto-generate" : "不填则自动生成");

    public string EmailLabel => _localizer.IsEnglish ? "Email" : "邮箱";

    public string EmailPlaceholder => _localizer.IsEnglish ? "Enter the email used to receive the code" : "输入接收验证码的邮箱";

    public string VerificationCodeLabel => _localizer.IsEnglish ? "Verification Code" : "验证码";

    public string VerificationCodePlaceholder => _localizer.IsEnglish ? "Enter the 6-digit code" : "输入 6 位验证码";

    /// <summary>
    /// During the countdown the button shows the remaining seconds, e.g. "42s", instead of the
    /// localized text.
    /// </summary>
    public string SendRegisterCodeText => _registerCodeCountdownSeconds <= 0
        ? (_localizer.IsEnglish ? "Get Code" : "获取验证码")
        : $"{_registerCodeCountdownSeconds}s";

    /// <summary>
    /// Derived from both IsBusy and the countdown, so it is re-raised from OnPropertyChanged and
    /// from SetRegisterCodeCountdownSeconds.
    /// </summary>
    public bool IsSendRegisterCodeEnabled => !IsBusy && _registerCodeCountdownSeconds <= 0;

    /// <summary>
    /// Unlike most labels here, the password placeholder comes from the localization tables by key.
    /// </summary>
    public string PasswordPlaceholder => _localizer.Get(IsLoginMode ? "Login_PasswordPlaceholder" : "Login_RegisterPasswordPlaceholder");

    public string InvitationCodeLabel => _localizer.IsEnglish ? "Invitation Code" : "邀请码";

    public string InvitationCodePlaceholder => _localizer.IsEnglish ? "Optional, enter your friend's invite code" : "选填，填写好友邀请码";

    /// <summary>
    /// Clears stale messages, checks only that both fields are filled, then calls the service with
    /// the trimmed identifier and the password as typed.
    /// </summary>
    private async Task LoginAsync()
    {
        ClearAllMessages();

        if (!ValidateLoginInputs())
        {
            return;
        }

        await ExecuteFormOperationAsync(async () =>
        {
            var result = await _authService.LoginAsync(Username.Trim(), Password);
            // Success needs both the flag and a payload; a success flag with null Data falls
            // through to ApplyLoginErrors.
            if (result.Success && result.Data != null)
            {
                // Navigation happens only when the running Application is this app's App type.
                if (Application.Current is App app)
                {
                    await app.NavigateToMainAsync();
                }

                return;
            }

            ApplyLoginErrors(result);
        });
    }

    private async Task SendRegisterCodeAsync()
    {
        ClearAllMessages();

        // Trimmed once, so validation and the request see the same value.
        var email = Email.Trim();
        if (!ValidateRegisterEmail(email))
        {
            return;
        }

        // Set inside the lambda and read after it, so the countdown is skipped when the operation
        // was dropped because IsBusy was set or threw before the flag became true.
        var shouldStartCountdown = false;

        await ExecuteFormOperationAsync(async () =>
        {
            // The current language code is sent with the request.
            var result = await _authService.SendRegisterCodeAsync(email, _localizer.CurrentLanguageCode);
            shouldStartCountdown = result.Success;

            if (shouldStartCountdown)
            {
                VerificationCodeInfoMessage = _localizer.Get("Login_SendCodeSuccess");
                return;
            }

            ApplySendRegisterCodeErrors(result);
        });

        if (shouldStartCountdown)
        {
            StartRegisterCodeCountdown();
        }
    }

    private async Task RegisterAsync()
    {
        ClearAllMessages();

        // All three values are trimmed once here and reused for validation and the request.
        var email = Email.Trim();
        var userName = Username.Trim();
        var verificationCode = VerificationCode.Trim();

        if (!ValidateRegisterInputs(email, userName, verificationCode))
        {
            return;
        }

        await ExecuteFormOperationAsync(async () =>
        {
            // A blank username becomes null; the password and invitation code are sent untrimmed,
            // and the invitation code may be empty.
            var result = await _authService.RegisterAsync(
                string.IsNullOrWhiteSpace(userName) ? null : userName,
                email,
                verificationCode,
                Password,
                InvitationCode);

            // A null result counts as failure; ApplyRegisterErrors reads it through
            // null-conditionals and falls back to the default message.
            if (result?.Success == true)
            {
                SetMode(true);
                Username = email;
                Email = string.Empty;
                VerificationCode = string.Empty;
                Password = string.Empty;
                InvitationCode = string.Empty;
                // Must stay last: every field setter above calls ClearFormMessages and would erase
                // the notice.
                FormInfoMessage = _localizer.Get("Login_RegisterSuccess");
                return;
            }

            ApplyRegisterErrors(result!);
        });
    }

    private void SetMode(bool isLoginMode)
    {
        // Tapping the already-active mode returns here and keeps what the user typed.
        if (IsLoginMode == isLoginMode)
        {
            return;
        }

        // Username is deliberately left out of the clearing below, so it survives a mode switch.
        IsLoginMode = isLoginMode;
        Password = string.Empty;
        Email = string.Empty;
        VerificationCode = string.Empty;
        InvitationCode = string.Empty;
        ClearAllMessages();
    }

    /// <summary>
    /// Login only checks that the fields are filled; format and length rules apply only to
    /// registration.
    /// </summary>
    private bool ValidateLoginInputs()
    {
        var isValid = true;

        if (string.IsNullOrWhiteSpace(Username))
        {
            UsernameError = _localizer.Get("Login_UsernameRequired");
            isValid = false;
        }

        if (string.IsNullOrWhiteSpace(Password))
        {
            PasswordError = _localizer.Get("Login_PasswordRequired");
            isValid = false;
        }

        return isValid;
    }

    /// <summary>
    /// Expects an already trimmed value; a blank one gets the required message, a malformed one the
    /// invalid message.
    /// </summary>
    private bool ValidateRegisterEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            EmailError = _localizer.Get("Login_EmailRequired");
            return false;
        }

        if (!EmailValidator.IsValid(email))
        {
            EmailError = _localizer.Get("Login_InvalidEmail");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs every check without stopping early, so all invalid fields show their errors at once;
    /// e.g. code "12a45" and password "abc" both get errors in one pass.
    /// </summary>
    private bool ValidateRegisterInputs(string email, string userName, string verificationCode)
    {
        var isValid = true;

        if (!ValidateRegisterEmail(email))
        {
            isValid = false;
        }

        if (string.IsNullOrWhiteSpace(verificationCode))
        {
            VerificationCodeError = _localizer.Get("Login_VerificationCodeRequired");
            isValid = false;
        }
        else if (verificationCode.Length != 6 || verificationCode.Any(c => !char.IsDigit(c)))
        {
            // The code must be exactly six characters, each one a digit, so "12345" and "12a456"
            // both end up here; char.IsDigit also accepts non-ASCII decimal digits.
            VerificationCodeError = _localizer.Get("Login_VerificationCodeInvalid");
            isValid = false;
        }

        if (string.IsNullOrWhiteSpace(Password))
        {
            PasswordError = _localizer.Get("Login_PasswordRequired");
            isValid = false;
        }
        else if (Password.Length < 6)
        {
            // The six-character minimum is counted on the untrimmed password.
            PasswordError = _localizer.Get("Login_PasswordTooShort");
            isValid = false;
        }

        // A blank username is allowed; only a non-blank one is checked against the pattern.
        if (!string.IsNullOrWhiteSpace(userName) && !UserNameRegex.IsMatch(userName))
        {
            UsernameError = _localizer.Get("Login_InvalidUserName");
            isValid = false;
        }

        return isValid;
    }

    private void ApplyLoginErrors(ApiResponse<LoginResponse> result)
    {
        var message = GetResultMessage(result?.Message, "Login_Failed");

        // The server's field dictionary wins; if nothing in it maps to a field, the summary text
        // is matched by keyword; only when both fail does the message go to PasswordError.
        if (!ApplyFieldErrors(result?.Errors) && !TryAssignMessageToField(message))
        {
            PasswordError = message;
        }
    }

    private void ApplySendRegisterCodeErrors(ApiResponse<bool> result)
    {
        var message = GetResultMessage(result?.Message, "Login_SendCodeFailedDefault");

        // Same order as login, but an unmatched message falls back to EmailError.
        if (!ApplyFieldErrors(result?.Errors) && !TryAssignMessageToField(message))
        {
            EmailError = message;
        }
    }

    private void ApplyRegisterErrors(ApiResponse<object> result)
    {
        var message = GetResultMessage(result?.Message, "Login_RegisterFailedDefault");

        if (!ApplyFieldErrors(result?.Errors) && !TryAssignMessageToField(message))
        {
            // An unmatched registration failure goes to the form-wide error rather than to a
            // specific field.
            FormError = message;
        }
    }

    /// <summary>
    /// Returns true only when at least one message landed on a field, so a dictionary with only
    /// unknown keys or blank messages returns false and the caller falls back to the summary
    /// message.
    /// </summary>
    private bool ApplyFieldErrors(Dictionary<string, string[]>? errors)
    {
        if (errors == null || errors.Count == 0)
        {
            return false;
        }

        var hasMappedError = false;

        foreach (var fieldError in errors)
        {
            foreach (var fieldMessage in fieldError.Value ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(fieldMessage))
                {
                    continue;
                }

                // The |= keeps true once any message maps, while the rest are still processed.
                hasMappedError |= AppendFieldErrorForKey(fieldError.Key, fieldMessage.Trim());
            }
        }

        return hasMappedError;
    }

    /// <summary>
    /// Tests the normalized key in a fixed order: email, invite, verification code, password, then
    /// username; for example "Email" maps to EmailError, "ConfirmPassword" to PasswordError, a bare
    /// "Code" to VerificationCodeError, and "User.Name" to UsernameError.
    /// </summary>
    private bool AppendFieldErrorForKey(string key, string message)
    {
        var normalizedKey = NormalizeKey(key);
        if (string.IsNullOrWhiteSpace(normalizedKey))
        {
            return false;
        }

        if (normalizedKey.Contains("email", StringComparison.Ordinal))
        {
            EmailError = MergeMessage(EmailError, message);
            return true;
        }

        if (normalizedKey.Contains("invitation", StringComparison.Ordinal) ||
            normalizedKey.Contains("invite", StringComparison.Ordinal))
        {
            InvitationCodeError = MergeMessage(InvitationCodeError, message);
            return true;
        }

        if (normalizedKey.Contains("verificationcode", StringComparison.Ordinal) ||
            normalizedKey.Equals("code", StringComparison.Ordinal) ||
            normalizedKey.Contains("otp", StringComparison.Ordinal))
        {
            VerificationCodeError = MergeMessage(VerificationCodeError, message);
            return true;
        }

        if (normalizedKey.Contains("password", StringComparison.Ordinal))
        {
            PasswordError = MergeMessage(PasswordError, message);
            return true;
        }

        if (normalizedKey.Contains("username", StringComparison.Ordinal) ||
            normalizedKey.Contains("identifier", StringComparison.Ordinal) ||
            normalizedKey.Contains("account", StringComparison.Ordinal))
        {
            UsernameError = MergeMessage(UsernameError, message);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Fallback that scans the message text: English keywords are matched on a lower-cased copy and
    /// Chinese keywords on the original. Because email is tested first, "Email already invited"
    /// goes to EmailError.
    /// </summary>
    private bool TryAssignMessageToField(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        var normalizedMessage = message.Trim();
        // Lower-casing lets "Password" and "PASSWORD" both match, while ordinal comparison avoids
        // culture-specific rules.
        var lowerMessage = normalizedMessage.ToLowerInvariant();

        if (lowerMessage.Contains("email", StringComparison.Ordinal) ||
            normalizedMessage.Contains("邮箱", StringComparison.Ordinal))
        {
            EmailError = MergeMessage(EmailError, normalizedMessage);
            return true;
        }

        if (lowerMessage.Contains("invitation", StringComparison.Ordinal) ||
            lowerMessage.Contains("invite", StringComparison.Ordinal) ||
            normalizedMessage.Contains("邀请", StringComparison.Ordinal))
        {
            InvitationCodeError = MergeMessage(InvitationCodeError, normalizedMessage);
            return true;
        }

        if (lowerMessage.Contains("verification", StringComparison.Ordinal) ||
            lowerMessage.Contains("otp", StringComparison.Ordinal) ||
            normalizedMessage.Contains("验证码", StringComparison.Ordinal))
        {
            VerificationCodeError = MergeMessage(VerificationCodeError, normalizedMessage);
            return true;
        }

        if (lowerMessage.Contains("password", StringComparison.Ordinal) ||
            normalizedMessage.Contains("密码", StringComparison.Ordinal))
        {
            PasswordError = MergeMessage(PasswordError, normalizedMessage);
            return true;
        }

        if (lowerMessage.Contains("username", StringComparison.Ordinal) ||
            lowerMessage.Contains("user name", StringComparison.Ordinal) ||
            lowerMessage.Contains("account", StringComparison.Ordinal) ||
            normalizedMessage.Contains("用户名", StringComparison.Ordinal) ||
            normalizedMessage.Contains("账号", StringComparison.Ordinal))
        {
            UsernameError = MergeMessage(UsernameError, normalizedMessage);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns at once while another operation runs, so a second submit does nothing, and the
    /// finally block resets IsBusy even when the operation throws.
    /// </summary>
    private async Task ExecuteFormOperationAsync(Func<Task> operation)
    {
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            await operation();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Login form error: {ex.Message}");
            // Any exception, including a navigation failure after a successful login, is shown as
            // FormError instead of escaping the command.
            FormError = ApiErrorTranslator.Translate(ex.Message, 500);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Server text wins when present; a null or blank message falls back to the localized string
    /// for fallbackKey.
    /// </summary>
    private string GetResultMessage(string? message, string fallbackKey)
    {
        if (!string.IsNullOrWhiteSpace(message))
        {
            return message.Trim();
        }

        return _localizer.Get(fallbackKey);
    }

    /// <summary>
    /// Submissions, mode switches and language changes clear everything, while a field edit only
    /// clears the form-wide pair through ClearFormMessages.
    /// </summary>
    private void ClearAllMessages()
    {
        UsernameError = string.Empty;
        EmailError = string.Empty;
        VerificationCodeError = string.Empty;
        PasswordError = string.Empty;
        InvitationCodeError = string.Empty;
        VerificationCodeInfoMessage = string.Empty;
        FormError = string.Empty;
        FormInfoMessage = string.Empty;
    }

    private void ClearFormMessages()
    {
        FormError = string.Empty;
        FormInfoMessage = string.Empty;
    }

    /// <summary>
    /// Keeps only letters and digits, lower-cased; e.g. "User_Name", "user.name" and "$.Email"
    /// become "username", "username" and "email".
    /// </summary>
    private static string NormalizeKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        return new string(key.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }

    /// <summary>
    /// Joins messages with new lines and drops repeats by substring: merging "Too short" into
    /// "Required\nToo short" returns the existing text unchanged.
    /// </summary>
    private static string MergeMessage(string existing, string next)
    {
        if (string.IsNullOrWhiteSpace(next))
        {
            return existing;
        }

        if (string.IsNullOrWhiteSpace(existing))
        {
            return next.Trim();
        }

        var normalized = next.Trim();
        return existing.Contains(normalized, StringComparison.Ordinal)
            ? existing
            : $"{existing}{Environment.NewLine}{normalized}";
    }

    /// <summary>
    /// The labels have no backing fields, so each one is re-raised by name; the language selection
    /// flags are raised separately in OnLanguageChanged.
    /// </summary>
    private void UpdateLocalizedState()
    {
        Title = _localizer.Get(IsLoginMode ? "Login_TitleLogin" : "Login_TitleRegister");
        OnPropertyChanged(nameof(UsernameLabel));
        OnPropertyChanged(nameof(UsernamePlaceholder));
        OnPropertyChanged(nameof(EmailLabel));
        OnPropertyChanged(nameof(EmailPlaceholder));
        OnPropertyChanged(nameof(VerificationCodeLabel));
        OnPropertyChanged(nameof(VerificationCodePlaceholder));
        OnPropertyChanged(nameof(SendRegisterCodeText));
        OnPropertyChanged(nameof(PasswordPlaceholder));
        OnPropertyChanged(nameof(InvitationCodeLabel));
        OnPropertyChanged(nameof(InvitationCodePlaceholder));
    }

    /// <summary>
    /// Every IsBusy notification also re-raises IsSendRegisterCodeEnabled; the nested call does not
    /// recurse further because its name is not IsBusy.
    /// </summary>
    protected override void OnPropertyChanged(string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);

        if (propertyName == nameof(IsBusy))
        {
            OnPropertyChanged(nameof(IsSendRegisterCodeEnabled));
        }
    }

    /// <summary>
    /// Messages are cleared because they were produced in the previous language.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        UpdateLocalizedState();
        ClearAllMessages();
        OnPropertyChanged(nameof(IsChineseSelected));
        OnPropertyChanged(nameof(IsEnglishSelected));
    }

    /// <summary>
    /// Cancelling the previous source stops any older loop first, so two loops never decrement the
    /// counter together.
    /// </summary>
    private void StartRegisterCodeCountdown()
    {
        _registerCodeCountdownCts?.Cancel();
        _registerCodeCountdownCts?.Dispose();
        _registerCodeCountdownCts = new CancellationTokenSource();

        // The counter is set before the loop starts, so its while condition sees 60.
        SetRegisterCodeCountdownSeconds(60);
        // The task is discarded; cancellation is caught inside the loop and does not surface.
        _ = RunRegisterCodeCountdownAsync(_registerCodeCountdownCts.Token);
    }

    private async Task RunRegisterCodeCountdownAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Ticks once per second, 60, 59, down to 0, then exits because the counter is no
            // longer positive.
            while (_registerCodeCountdownSeconds > 0 && !cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(1000, cancellationToken);
                // Math.Max keeps the counter from going below zero.
                SetRegisterCodeCountdownSeconds(Math.Max(0, _registerCodeCountdownSeconds - 1));
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Unchanged values return early and raise nothing; otherwise the field updates at once and the
    /// notifications are posted to the main thread, whichever thread the countdown resumes on.
    /// </summary>
    private void SetRegisterCodeCountdownSeconds(int seconds)
    {
        if (_registerCodeCountdownSeconds == seconds)
        {
            return;
        }

        _registerCodeCountdownSeconds = seconds;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            OnPropertyChanged(nameof(SendRegisterCodeText));
            OnPropertyChanged(nameof(IsSendRegisterCodeEnabled));
        });
    }
}
