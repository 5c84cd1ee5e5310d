/*
 * Returns 402 with a JSON message for authenticated requests whose subscription is not active, and
 * passes all other requests to the next middleware. The checks run in order, and each exit calls
 * _next. Unauthenticated users, configured owner emails, open route prefixes and callers without a
 * numeric user id never reach the database. Otherwise the user's Subscription row is read and
 * judged by IsActive. A missing row or a database exception lets the request through, with a
 * warning or an error logged.
 */
using DocImageSort.Api.Data;
using DocImageSort.Api.Models;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace DocImageSort.Api.Middleware;

public class SubscriptionGateMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IConfiguration _config;
    private readonly ILogger<SubscriptionGateMiddleware> _logger;

    // Routes always accessible without a valid subscription
    private static readonly string[] _openPrefixes =
    [
        "/api/auth/",
        "/api/stripe/",
        "/api/users/me"
    ];

    public SubscriptionGateMiddleware(RequestDelegate next, IConfiguration config, ILogger<SubscriptionGateMiddleware> logger)
    {
        _next   = next;
        _config = config;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context, AppDbContext db)
    {
        // Skip unauthenticated requests — let auth middleware handle them
        if (context.User.Identity?.IsAuthenticated != true)
        {
            await _next(context);
            return;
        }

        // Skip owners entirely
        var ownerEmails = _config.GetSection("OwnerEmails").Get<string[]>() ?? [];
        var emailClaim  = context.User.FindFirstValue(ClaimTypes.Email) ?? string.Empty;
        // The owner comparison ignores case, and the OwnerEmails list is reread from configuration
        // on every request.
        if (ownerEmails.Any(e => e.Equals(emailClaim, StringComparison.OrdinalIgnoreCase)))
        {
            await _next(context);
            return;
        }

        // Skip open routes
        var path = context.Request.Path.Value ?? string.Empty;
        // Prefix matching ignores case, so /API/Auth/login passes, and /api/users/me also matches
        // longer paths such as /api/users/me/settings.
        if (_openPrefixes.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
        {
            await _next(context);
            return;
        }

        var userIdStr = context.User.FindFirstValue(ClaimTypes.NameIdentifier);
        // A missing or non-integer NameIdentifier claim lets the request through instead of
        // blocking it.
        if (!int.TryParse(userIdStr, out var userId))
        {
            await _next(context);
            return;
        }

        try
        {
            // If several rows share the UserId, FirstOrDefaultAsync uses only one of them.
            var sub = await db.Subscriptions
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.UserId == userId);

            if (sub == null)
            {
                _logger.LogWarning("SubscriptionGate: no subscription record for UserId={UserId} — allowing through", userId);
                await _next(context);
                return;
            }

            if (!IsActive(sub))
            {
                _logger.LogInformation("SubscriptionGate: access blocked for UserId={UserId} Status={Status} Path={Path}",
                    userId, sub.Status, path);
                // The response is written here, and _next is not called, so later middleware and
                // the endpoint do not run.
                context.Response.StatusCode = 402;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync("{\"message\":\"Subscription required.\"}");
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SubscriptionGate: DB error checking subscription for UserId={UserId} — allowing through", userId);
        }

        await _next(context);
    }

    /// <summary>
    /// Trial and Grace pass while their end date is null or later than DateTime.UtcNow: a Grace row
    /// ending in an hour passes, and one that ended an hour ago is blocked. Active always passes,
    /// and any other status is blocked.
    /// </summary>
    private static bool IsActive(Subscription sub) => sub.Status switch
    {
        SubscriptionStatus.Trial  => sub.TrialEndsAt  == null || sub.TrialEndsAt  > DateTime.UtcNow,
        SubscriptionStatus.Active => true,
        SubscriptionStatus.Grace  => sub.GracePeriodEndsAt == null || sub.GracePeriodEndsAt > DateTime.UtcNow,
        _                         => false
    };
}
