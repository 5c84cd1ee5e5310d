/*
 * Serves the unauthenticated endpoints under api/auth, each passing its body to IAuthService and
 * turning the answer into a status with a JSON message. A null or false result means a rejected
 * request (401, 409 or 400), while any other exception is logged and becomes a 500 with a generic
 * message. Only login maps a specific exception, AccountDeactivatedException, to 403.
 */
using DocImageSort.Api.Auth;
using DocImageSort.Api.Services.Auth;
using Microsoft.AspNetCore.Mvc;

namespace DocImageSort.Api.Controllers;

/// <summary>
/// Sign-in and account endpoints; each hands its body to IAuthService and maps the result to a
/// status. No auth — these are how a caller gets a token.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class AuthController : ControllerBase
{
    private readonly IAuthService _auth;
    private readonly ILogger<AuthController> _logger;

    public AuthController(IAuthService auth, ILogger<AuthController> logger)
    {
        _auth   = auth;
        _logger = logger;
    }

    [HttpPost("login")]
    public async Task<IActionResult> Login([FromBody] LoginRequest request)
    {
        try
        {
            var response = await _auth.LoginAsync(request);
            // Null covers both an unknown email and a wrong password, so the reply does not tell
            // which one failed.
            if (response is null)
                return Unauthorized(new { message = "Invalid email or password." });
            return Ok(response);
        }
        catch (AccountDeactivatedException)
        {
            // This catch has to stay above the general one; it turns a deactivated account into
            // 403 even when the password is right, as AccountTests checks.
            return StatusCode(StatusCodes.Status403Forbidden, new { message = "This account has been deactivated." });
        }
        catch (Exception ex)
        {
            // The exception goes only to the log; the caller sees a fixed message.
            _logger.LogError(ex, "Login request failed");
            return StatusCode(500, new { message = "Login failed." });
        }
    }

    [HttpPost("register")]
    public async Task<IActionResult> Register([FromBody] RegisterRequest request)
    {
        try
        {
            var response = await _auth.RegisterAsync(request);
            // Null here means the email is already taken; AccountTests expects this even when the
            // password is weak.
            if (response is null)
                return Conflict(new { message = "An account with that email already exists." });
            return Ok(response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Register request failed");
            return StatusCode(500, new { message = "Registration failed." });
        }
    }

    [HttpPost("verify-email")]
    public async Task<IActionResult> VerifyEmail([FromBody] EmailCodeRequest request)
    {
        try
        {
            // False covers a wrong code, an expired one and one already used, since a code works
            // only once.
            if (!await _auth.VerifyEmailWithCodeAsync(request.Email, request.Code))
                return BadRequest(new { message = "Invalid or expired code." });
            return Ok(new { message = "Email verified." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Verify email request failed");
            return StatusCode(500, new { message = "Email verification failed." });
        }
    }

    [HttpPost("forgot-password")]
    public async Task<IActionResult> ForgotPassword([FromBody] EmailRequest request)
    {
        try
        {
            // The same answer whether or not the account exists.
            await _auth.ForgotPasswordAsync(request.Email);
            return Ok(new { message = "If that account exists, a reset code has been sent." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Forgot password request failed");
            return StatusCode(500, new { message = "Forgot password request failed." });
        }
    }

    [HttpPost("reset-password")]
    public async Task<IActionResult> ResetPassword([FromBody] ResetPasswordRequest request)
    {
        try
        {
            // A reset code is single-use too: a second reset with the same code lands here.
            if (!await _auth.ResetPasswordWithCodeAsync(request.Email, request.Code, request.NewPassword))
                return BadRequest(new { message = "Invalid or expired code." });
            return Ok(new { message = "Password reset." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reset password request failed");
            return StatusCode(500, new { message = "Password reset failed." });
        }
    }

    [HttpPost("resend-verification")]
    public async Task<IActionResult> ResendVerification([FromBody] EmailRequest request)
    {
        try
        {
            // False both for an unknown email and for an account that is already verified.
            if (!await _auth.ResendVerificationAsync(request.Email))
                return BadRequest(new { message = "Account not found or already verified." });
            return Ok(new { message = "Verification code sent." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Resend verification request failed");
            return StatusCode(500, new { message = "Resend verification failed." });
        }
    }
}
