/*
 * Handles sign-in, registration, email verification and password reset against the Users, Tiers
 * and Subscriptions tables, and returns a signed JWT plus a subscription summary on sign-in and
 * registration. Every public method first passes the email through NormalizeEmail so lookups match
 * the stored lowercase form, then reads or updates the user through the shared AppDbContext and
 * saves. Six-digit codes from GenerateCode are stored on the user with an expiry, and the verify
 * and reset methods match them and clear them on success. Emails go out through IEmailService
 * without being awaited, and unexpected errors are logged and rethrown wrapped in
 * InvalidOperationException.
 */
using DocImageSort.Api.Auth;
using DocImageSort.Api.Data;
using DocImageSort.Api.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;

namespace DocImageSort.Api.Services.Auth;

public class AuthService : IAuthService
{
    private readonly AppDbContext _db;
    /// <summary>
    /// Supplies the AdminEmails list, the SMTP host check, the trial length and the Jwt key,
    /// issuer, audience and expiry settings.
    /// </summary>
    private readonly IConfiguration _config;
    private readonly IEmailService _email;
    private readonly ILogger<AuthService> _logger;

    public AuthService(AppDbContext db, IConfiguration config, IEmailService email, ILogger<AuthService> logger)
    {
        _db     = db;
        _config = config;
        _email  = email;
        _logger = logger;
    }

    // ── Login ────────────────────────────────────────────────────────

    public async Task<AuthResponse?> LoginAsync(LoginRequest request)
    {
        try
        {
            var email = NormalizeEmail(request.Email);
            // BuildToken reads the subscription and its tier for the response, so both are loaded
            // together with the user.
            var user = await _db.Users
                .Include(u => u.Subscription)
                    .ThenInclude(s => s!.Tier)
                .FirstOrDefaultAsync(u => u.Email == email);

            // An account with no password hash cannot sign in with a password, and it returns null
            // just like an unknown email or a wrong password, so the caller cannot tell these
            // cases apart.
            if (user is null || user.PasswordHash is null)
            {
                _logger.LogWarning("Login failed — no account for {Email}", email);
                return null;
            }

            if (!BCrypt.Net.BCrypt.Verify(request.Password, user.PasswordHash))
            {
                _logger.LogWarning("Login failed — wrong password for {Email}", email);
                return null;
            }

            // The active check runs only after the password matches, so only someone holding the
            // password learns that the account is deactivated.
            if (!user.IsActive)
                throw new AccountDeactivatedException();

            // This must be read before LastLoginAt is set below; moving it after that assignment
            // would make it always false.
            var isFirstLogin = user.LastLoginAt is null;
            user.RememberMe    = request.RememberMe;
            user.LastLoginAt   = DateTime.UtcNow;
            user.UpdatedBy     = user.Email;
            user.UpdatedDate   = DateTime.UtcNow;
            await _db.SaveChangesAsync();

            _logger.LogInformation("User logged in: {Email}", email);
            return BuildToken(user, isFirstLogin);
        }
        catch (AccountDeactivatedException)
        {
            // Rethrown unchanged so the general handler below does not wrap it, which lets callers
            // tell a deactivated account apart from a failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Login error for {Email}", request.Email);
            // Other failures, such as database errors, reach the caller as
            // InvalidOperationException with the original error as the inner exception.
            throw new InvalidOperationException("Login failed.", ex);
        }
    }

    // ── Register ─────────────────────────────────────────────────────

    public async Task<AuthResponse?> RegisterAsync(RegisterRequest request)
    {
        try
        {
            var email = NormalizeEmail(request.Email);

            var exists = await _db.Users.AnyAsync(u => u.Email == email);
            if (exists)
            {
                _logger.LogWarning("Registration failed — email already exists: {Email}", email);
                return null;
            }

            // A missing AdminEmails section gives an empty list, so every new account gets the
            // User role; the match ignores case.
            var adminEmails = _config.GetSection("AdminEmails").Get<string[]>() ?? [];
            var role = adminEmails.Any(e =>
                e.Equals(email, StringComparison.OrdinalIgnoreCase)) ? "Admin" : "User";

            // With no SMTP host set, no code is created and the account counts as verified at
            // once. With a host set, every new account gets a code, admins included, though admins
            // are marked verified regardless.
            var smtpConfigured = !string.IsNullOrWhiteSpace(_config["Email:SmtpHost"]);
            var verifyCode     = smtpConfigured ? GenerateCode() : null;

            var user = new User
            {
                FirstName                 = request.FirstName.Trim(),
                LastName                  = request.LastName.Trim(),
                Email                     = email,
                PasswordHash              = BCrypt.Net.BCrypt.HashPassword(request.Password),
                Role                      = role,
                IsActive                  = true,
                IsEmailVerified           = !smtpConfigured || role == "Admin",
                EmailVerificationToken    = verifyCode,
                EmailVerificationExpiry   = verifyCode is not null ? DateTime.UtcNow.AddHours(24) : null,
                CreatedBy                 = email,
                UpdatedBy                 = email
            };

            // Step 1: save the user first so the database assigns its Id.
            _db.Users.Add(user);
            await _db.SaveChangesAsync();

            // Step 2: create the trial subscription for the saved user
            var tier = await _db.Tiers.FirstOrDefaultAsync(t => t.TierName == "Basic" && t.IsActive);
            // If there is no active Basic tier, no subscription is created, and the response's
            // subscription fields and DaysRemaining come back null.
            if (tier is not null)
            {
                // The trial defaults to 14 days when Licensing:TrialDays is absent. A sign-up made
                // now with that default ends its trial 14 days from now, which BuildToken reports
                // as 14 days remaining.
                var trialDays = _config.GetValue<int>("Licensing:TrialDays", 14);
                _db.Subscriptions.Add(new Subscription
                {
                    UserId       = user.Id,   // now has the real assigned Id
                    TierId       = tier.Id,
                    Status       = SubscriptionStatus.Trial,
                    TrialEndsAt  = DateTime.UtcNow.AddDays(trialDays),
                    CreatedBy    = email,
                    UpdatedBy    = email
                });
                await _db.SaveChangesAsync();
            }

            // Reload subscription for the auth response
            await _db.Entry(user).Reference(u => u.Subscription).LoadAsync();
            // The Tier reference is loaded explicitly so that BuildToken can read TierName from
            // it.
            if (user.Subscription is not null)
                await _db.Entry(user.Subscription).Reference(s => s.Tier).LoadAsync();

            // Send verification email only if SMTP is configured
            if (smtpConfigured && verifyCode is not null)
                _ = _email.SendVerificationEmailAsync(email, verifyCode).ContinueWith(t => { },
                    TaskContinuationOptions.OnlyOnFaulted);

            _logger.LogInformation("New user registered: {Email} Role={Role} EmailVerified={Verified}",
                email, role, !smtpConfigured);
            // Registration always reports a first login, and the token expiry follows the
            // RememberMe value on the new user.
            return BuildToken(user, isFirstLogin: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Registration error for {Email}", request.Email);
            throw new InvalidOperationException("Registration failed.", ex);
        }
    }

    // ── Verify Email ─────────────────────────────────────────────────

    public async Task<bool> VerifyEmailWithCodeAsync(string email, string code)
    {
        try
        {
            email = NormalizeEmail(email);
            // All three must hold: the email matches, the code is identical and the expiry is
            // still in the future. An expired or already used code gives false.
            var user = await _db.Users.FirstOrDefaultAsync(u =>
                u.Email == email &&
                u.EmailVerificationToken == code &&
                u.EmailVerificationExpiry > DateTime.UtcNow);

            if (user is null)
            {
                _logger.LogWarning("Email verification failed — invalid or expired code for {Email}", email);
                return false;
            }

            // Clearing the token and its expiry makes each code single-use, because the lookup
            // above can no longer match it.
            user.IsEmailVerified         = true;
            user.EmailVerificationToken  = null;
            user.EmailVerificationExpiry = null;
            user.UpdatedBy               = email;
            user.UpdatedDate             = DateTime.UtcNow;
            await _db.SaveChangesAsync();

            _logger.LogInformation("Email verified for {Email}", email);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Email verification error for {Email}", email);
            throw new InvalidOperationException("Email verification failed.", ex);
        }
    }

    // ── Forgot Password ──────────────────────────────────────────────

    public async Task ForgotPasswordAsync(string email)
    {
        try
        {
            email = NormalizeEmail(email);
            // Inactive accounts are handled the same way as unknown ones.
            var user = await _db.Users.FirstOrDefaultAsync(u => u.Email == email && u.IsActive);
            if (user is null)
            {
                _logger.LogWarning("Forgot password — no active account for {Email}", email);
                // This returns normally for an unknown email, so the caller sees the same outcome
                // whether or not the account exists.
                return;
            }

            // A new request replaces any earlier reset code, so the old code stops matching in
            // ResetPasswordWithCodeAsync.
            var code = GenerateCode();
            user.PasswordResetToken  = code;
            // Reset codes stay valid for 30 minutes from this request.
            user.PasswordResetExpiry = DateTime.UtcNow.AddMinutes(30);
            user.UpdatedBy           = "system";
            user.UpdatedDate         = DateTime.UtcNow;
            await _db.SaveChangesAsync();

            // The send is not awaited, so the request returns before SMTP finishes, and a send
            // failure, which SmtpEmailService logs, never reaches this method's caller. The empty
            // continuation runs only when the send faults.
            _ = _email.SendPasswordResetEmailAsync(email, code).ContinueWith(t => { },
                TaskContinuationOptions.OnlyOnFaulted);

            _logger.LogInformation("Password reset code sent to {Email}", email);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Forgot password error for {Email}", email);
            throw new InvalidOperationException("Forgot password request failed.", ex);
        }
    }

    // ── Reset Password ───────────────────────────────────────────────

    public async Task<bool> ResetPasswordWithCodeAsync(string email, string code, string newPassword)
    {
        try
        {
            email = NormalizeEmail(email);
            var user = await _db.Users.FirstOrDefaultAsync(u =>
                u.Email == email &&
                u.PasswordResetToken == code &&
                u.PasswordResetExpiry > DateTime.UtcNow);

            if (user is null)
            {
                _logger.LogWarning("Password reset failed — invalid or expired code for {Email}", email);
                return false;
            }

            // The new password is stored only as a BCrypt hash, and the reset fields are cleared
            // so the same code cannot be used again.
            user.PasswordHash        = BCrypt.Net.BCrypt.HashPassword(newPassword);
            user.PasswordResetToken  = null;
            user.PasswordResetExpiry = null;
            user.UpdatedBy           = email;
            user.UpdatedDate         = DateTime.UtcNow;
            await _db.SaveChangesAsync();

            _logger.LogInformation("Password reset for {Email}", email);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Password reset error for {Email}", email);
            throw new InvalidOperationException("Password reset failed.", ex);
        }
    }

    // ── Resend Verification ──────────────────────────────────────────

    public async Task<bool> ResendVerificationAsync(string email)
    {
        try
        {
            email = NormalizeEmail(email);
            var user = await _db.Users.FirstOrDefaultAsync(u => u.Email == email);
            // Returns false both for an unknown email and for an account that is already verified.
            if (user is null || user.IsEmailVerified)
            {
                _logger.LogWarning("Resend verification skipped — not found or already verified: {Email}", email);
                return false;
            }

            // The new code and a fresh 24-hour expiry overwrite the previous ones, so a code sent
            // earlier no longer verifies.
            var code = GenerateCode();
            user.EmailVerificationToken  = code;
            user.EmailVerificationExpiry = DateTime.UtcNow.AddHours(24);
            user.UpdatedBy               = email;
            user.UpdatedDate             = DateTime.UtcNow;
            await _db.SaveChangesAsync();

            _ = _email.SendVerificationEmailAsync(email, code).ContinueWith(t => { },
                TaskContinuationOptions.OnlyOnFaulted);

            _logger.LogInformation("Verification code resent to {Email}", email);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Resend verification error for {Email}", email);
            throw new InvalidOperationException("Resend verification failed.", ex);
        }
    }

    // ── Helpers ──────────────────────────────────────────────────────

    private AuthResponse BuildToken(User user, bool isFirstLogin = false)
    {
        // The HMAC signing key is the UTF-8 bytes of Jwt:Key, and the same bytes are needed to
        // validate these tokens.
        var key   = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_config["Jwt:Key"]!));
        // RememberMe gives a fixed 30-day token. Otherwise Jwt:ExpiryMinutes applies, defaulting
        // to 60, and the same expiry is returned in the response.
        var expiry = user.RememberMe
            ? DateTime.UtcNow.AddDays(30)
            : DateTime.UtcNow.AddMinutes(_config.GetValue<double>("Jwt:ExpiryMinutes", 60));

        // The token carries the user's Id, email and role as claims, signed with HMAC-SHA256.
        var token = new JwtSecurityToken(
            issuer:             _config["Jwt:Issuer"],
            audience:           _config["Jwt:Audience"],
            claims:
            [
                new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                new Claim(ClaimTypes.Email,          user.Email),
                new Claim(ClaimTypes.Role,           user.Role)
            ],
            expires:            expiry,
            signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));

        var sub = user.Subscription;
        // Days left are computed only for Trial and Grace subscriptions that have an end date,
        // rounded up and floored at zero. An end 13.2 days away gives 14, and one already past
        // gives 0. Any other status, or no subscription, gives null.
        int? daysRemaining = sub?.Status switch
        {
            SubscriptionStatus.Trial when sub.TrialEndsAt is { } trialEnd =>
                Math.Max(0, (int)Math.Ceiling((trialEnd - DateTime.UtcNow).TotalDays)),
            SubscriptionStatus.Grace when sub.GracePeriodEndsAt is { } graceEnd =>
                Math.Max(0, (int)Math.Ceiling((graceEnd - DateTime.UtcNow).TotalDays)),
            _ => null
        };

        // Blank names are sent as null, and the status is the enum name in lowercase, so Trial
        // becomes "trial".
        return new AuthResponse
        {
            Token                = new JwtSecurityTokenHandler().WriteToken(token),
            Email                = user.Email,
            FirstName            = string.IsNullOrWhiteSpace(user.FirstName) ? null : user.FirstName,
            LastName             = string.IsNullOrWhiteSpace(user.LastName)  ? null : user.LastName,
            Role                 = user.Role,
            Expiry               = expiry,
            IsEmailVerified      = user.IsEmailVerified,
            SubscriptionStatus   = sub?.Status.ToString().ToLower(),
            TrialEndsAt          = sub?.TrialEndsAt,
            TierName             = sub?.Tier?.TierName,
            DaysRemaining        = daysRemaining,
            IsFirstLogin         = isFirstLogin
        };
    }

    /// <summary>
    /// The upper bound is exclusive, so codes run from 100000 to 999999 and always have six digits.
    /// They are drawn from a cryptographic random source.
    /// </summary>
    private static string GenerateCode() =>
        RandomNumberGenerator.GetInt32(100000, 1000000).ToString();

    private static string NormalizeEmail(string email) =>
        email.Trim().ToLowerInvariant();
}
