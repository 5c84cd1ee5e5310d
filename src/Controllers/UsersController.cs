/*
 * Serves the signed-in user's own account under api/users/me: reading the profile with
 * subscription details, editing name and phone, and changing the password. Each action takes the
 * user id from the NameIdentifier claim of the authenticated principal, so no action accepts an id
 * from the client. Every action wraps its work in a catch-all that logs and returns a 500 with a
 * fixed message. That logging reads the claim without parsing it, because the failure may come
 * from parsing the claim itself.
 */
using System.Security.Claims;
using DocImageSort.Api.Auth;
using DocImageSort.Api.Data;
using DocImageSort.Api.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace DocImageSort.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class UsersController(AppDbContext db, ILogger<UsersController> logger) : ControllerBase
{
    [HttpGet("me")]
    public async Task<IActionResult> GetProfile()
    {
        try
        {
            int userId = GetUserId();
            // Subscription and its Tier are loaded eagerly so the projection below can read them;
            // a user with no subscription gets subscription null in the response.
            var user = await db.Users
                .Include(u => u.Subscription)
                    .ThenInclude(s => s!.Tier)
                .FirstOrDefaultAsync(u => u.Id == userId);

            if (user == null) return NotFound();

            logger.LogInformation("Profile loaded for UserId={UserId}", userId);

            return Ok(new
            {
                userId = user.Id,
                email = user.Email,
                firstName = user.FirstName,
                lastName = user.LastName,
                phone = user.Phone,
                role = user.Role,
                isEmailVerified = user.IsEmailVerified,
                subscription = user.Subscription == null ? null : new
                {
                    status = user.Subscription.Status.ToString().ToLower(),
                    trialEndsAt = user.Subscription.TrialEndsAt,
                    gracePeriodEndsAt = user.Subscription.GracePeriodEndsAt,
                    tierName = user.Subscription.Tier?.TierName,
                }
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to load profile for UserId={UserId}", GetUserIdSafe());
            return StatusCode(500, new { error = "Failed to load profile." });
        }
    }

    [HttpPut("me")]
    public async Task<IActionResult> UpdateProfile([FromBody] UpdateProfileRequest request)
    {
        try
        {
            int userId = GetUserId();
            var user = await db.Users.FindAsync(userId);
            if (user == null) return NotFound();

            user.FirstName = request.FirstName.Trim();
            user.LastName = request.LastName.Trim();
            // Phone becomes null when the request omits it, so an omitted phone clears the stored
            // one.
            user.Phone = request.Phone?.Trim();
            // Users only edit their own record here, so the audit field takes that user's email.
            user.UpdatedBy = user.Email;
            user.UpdatedDate = DateTime.UtcNow;
            await db.SaveChangesAsync();

            logger.LogInformation("Profile updated for UserId={UserId}", userId);
            return Ok(new { firstName = user.FirstName, lastName = user.LastName, phone = user.Phone });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to update profile for UserId={UserId}", GetUserIdSafe());
            return StatusCode(500, new { error = "Failed to update profile." });
        }
    }

    [HttpPost("me/change-password")]
    public async Task<IActionResult> ChangePassword([FromBody] ChangePasswordRequest request)
    {
        try
        {
            int userId = GetUserId();
            var user = await db.Users.FindAsync(userId);
            if (user == null) return NotFound();

            // An account with no stored hash gets the same response as a wrong password, so it
            // cannot set a password through this route.
            if (user.PasswordHash == null ||
                !BCrypt.Net.BCrypt.Verify(request.CurrentPassword, user.PasswordHash))
            {
                logger.LogWarning("Change password failed — wrong current password for UserId={UserId}", userId);
                return BadRequest(new { error = "Current password is incorrect." });
            }

            // The policy is checked only after the current password is verified, so a wrong
            // current password is reported first.
            if (!PasswordPolicy.IsValid(request.NewPassword))
                return BadRequest(new { error = "Password must be at least 8 characters and include an uppercase letter, lowercase letter, number, and special character." });

            // HashPassword makes a fresh salt and stores it inside the hash, where Verify reads it
            // later.
            user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(request.NewPassword);
            user.UpdatedBy = user.Email;
            user.UpdatedDate = DateTime.UtcNow;
            await db.SaveChangesAsync();

            logger.LogInformation("Password changed for UserId={UserId}", userId);
            return Ok(new { message = "Password updated successfully." });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to change password for UserId={UserId}", GetUserIdSafe());
            return StatusCode(500, new { error = "Failed to change password." });
        }
    }

    /// <summary>
    /// Throws if the claim is missing or not an integer; each action's catch block turns that into
    /// a 500.
    /// </summary>
    private int GetUserId() =>
        int.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    /// <summary>
    /// Returns the raw claim text or "unknown" without parsing, so it cannot throw inside a catch
    /// block.
    /// </summary>
    private string GetUserIdSafe() =>
        User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "unknown";
}
