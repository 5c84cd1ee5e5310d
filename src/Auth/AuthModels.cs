/*
 * Request bodies bound by the auth and profile endpoints, plus the AuthResponse returned on login
 * and register. Records take their values from constructor parameters, so RememberMe is false when
 * a login body leaves it out.
 */
namespace DocImageSort.Api.Auth;

public record LoginRequest(string Email, string Password, bool RememberMe = false);

public record RegisterRequest(string FirstName, string LastName, string Email, string Password);

public record EmailRequest(string Email);

public record EmailCodeRequest(string Email, string Code);

public record ResetPasswordRequest(string Email, string Code, string NewPassword);

/// <summary>
/// Phone may be null; AccountTests sends null to clear the stored number and expects null back.
/// </summary>
public record UpdateProfileRequest(string FirstName, string LastName, string? Phone);

public record ChangePasswordRequest(string CurrentPassword, string NewPassword);

public class AuthResponse
{
    public string    Token              { get; set; } = string.Empty;
    public string    Email              { get; set; } = string.Empty;
    public string?   FirstName          { get; set; }
    public string?   LastName           { get; set; }
    public string    Role               { get; set; } = string.Empty;
    public DateTime  Expiry             { get; set; }
    public bool      IsEmailVerified    { get; set; }
    public string?   SubscriptionStatus { get; set; }
    public DateTime? TrialEndsAt        { get; set; }
    public string?   TierName           { get; set; }
    public int?      DaysRemaining      { get; set; }
    public bool      IsFirstLogin       { get; set; }
}
