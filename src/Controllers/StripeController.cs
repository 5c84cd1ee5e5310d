/*
 * Connects users to Stripe billing and mirrors Stripe's subscription state into the local
 * Subscriptions table. Authenticated endpoints start a Checkout or Billing Portal session and
 * return its URL, or pull the user's latest Stripe subscription on demand. The unauthenticated
 * webhook verifies each event's signature and dispatches it to a private handler that updates the
 * matching row. Checkout ties Stripe back to a user through ClientReferenceId; later events find
 * rows by StripeSubscriptionId or StripeCustomerId. MapStripeStatus turns Stripe status strings
 * into SubscriptionStatus.
 */
using DocImageSort.Api.Data;
using DocImageSort.Api.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Stripe;
using Stripe.Checkout;

namespace DocImageSort.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
public class StripeController : ControllerBase
{
    private readonly AppDbContext _db;
    private readonly ILogger<StripeController> _logger;
    private readonly IConfiguration _config;

    public StripeController(AppDbContext db, ILogger<StripeController> logger, IConfiguration config)
    {
        _db = db;
        _logger = logger;
        _config = config;
    }

    /// <summary>
    /// Creates a Stripe Checkout session for the Basic plan subscription.
    /// Returns a URL that the client redirects to for payment.
    /// </summary>
    [Authorize]
    [HttpPost("create-checkout-session")]
    public async Task<IActionResult> CreateCheckoutSession()
    {
        try
        {
            // The NameIdentifier claim must hold an integer user id; a missing or non-numeric
            // claim throws and becomes a 500 through the catch below.
            int userId = int.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)!.Value);
            var user = await _db.Users.FindAsync(userId);
            var sub  = await _db.Subscriptions.FirstOrDefaultAsync(s => s.UserId == userId);
            if (user is null) return Unauthorized();

            // Falls back to a local front-end origin when Stripe:AppBaseUrl is unset; the success
            // URL adds ?checkout=success so the client can tell a payment from a cancel.
            var appBaseUrl = _config["Stripe:AppBaseUrl"] ?? "http://localhost:5173";
            var priceId    = _config["Stripe:BasicPriceId"];

            // ClientReferenceId carries the local user id so HandleCheckoutCompleted can find the
            // user's row when the completion event arrives.
            var options = new SessionCreateOptions
            {
                Mode           = "subscription",
                LineItems      = [new SessionLineItemOptions { Price = priceId, Quantity = 1 }],
                SuccessUrl     = $"{appBaseUrl}/?checkout=success",
                CancelUrl      = $"{appBaseUrl}/",
                ClientReferenceId = userId.ToString()
            };

            // Reusing a saved Stripe customer keeps one customer per user; without one, the
            // prefilled email lets Stripe create a customer whose id arrives later through the
            // webhook or SyncSubscription.
            if (!string.IsNullOrEmpty(sub?.StripeCustomerId))
                options.Customer = sub.StripeCustomerId;
            else
                options.CustomerEmail = user.Email;

            // Created without an explicit client, so it uses the Stripe library's global
            // configuration for its API key.
            var service = new SessionService();
            var session = await service.CreateAsync(options);

            _logger.LogInformation("Stripe checkout session created for UserId={UserId}", userId);
            // Nothing is written locally here; the row changes only when Stripe reports the result
            // to the webhook.
            return Ok(new { url = session.Url });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create Stripe checkout session");
            return StatusCode(500, new { message = "Failed to start checkout." });
        }
    }

    /// <summary>
    /// Creates a Stripe Billing Portal session so the customer can manage their subscription.
    /// </summary>
    [Authorize]
    [HttpPost("create-portal-session")]
    public async Task<IActionResult> CreatePortalSession()
    {
        try
        {
            int userId = int.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)!.Value);
            var sub = await _db.Subscriptions.FirstOrDefaultAsync(s => s.UserId == userId);
            // The portal needs a stored customer id, which exists only after checkout completion
            // or a sync has saved it.
            if (string.IsNullOrEmpty(sub?.StripeCustomerId))
                return BadRequest(new { message = "No active Stripe customer found." });

            var appBaseUrl = _config["Stripe:AppBaseUrl"] ?? "http://localhost:5173";
            var service    = new Stripe.BillingPortal.SessionService();
            var session    = await service.CreateAsync(new Stripe.BillingPortal.SessionCreateOptions
            {
                Customer  = sub.StripeCustomerId,
                ReturnUrl = $"{appBaseUrl}/"
            });

            _logger.LogInformation("Stripe portal session created for UserId={UserId}", userId);
            return Ok(new { url = session.Url });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create Stripe portal session");
            return StatusCode(500, new { message = "Failed to open billing portal." });
        }
    }

    /// <summary>
    /// Stripe webhook endpoint. No auth — called by Stripe servers.
    /// Verifies the Stripe-Signature header before processing.
    /// </summary>
    [HttpPost("webhook")]
    public async Task<IActionResult> Webhook()
    {
        // The raw body is read as text because the signature is checked against the exact payload
        // Stripe sent.
        var body = await new StreamReader(HttpContext.Request.Body).ReadToEndAsync();

        var secret = _config["Stripe:WebhookSecret"] ?? string.Empty;

        try
        {
            // Throws StripeException when the Stripe-Signature header does not match the body and
            // secret; turning off the API version check lets events from a different API version
            // still parse.
            var stripeEvent = EventUtility.ConstructEvent(
                body,
                Request.Headers["Stripe-Signature"],
                secret,
                throwOnApiVersionMismatch: false);

            _logger.LogInformation("Stripe webhook: {EventType}", stripeEvent.Type);

            // Event types not listed here still get 200, so Stripe does not retry them.
            switch (stripeEvent.Type)
            {
                case "checkout.session.completed":
                    if (stripeEvent.Data.Object is Session checkoutSession)
                        await HandleCheckoutCompleted(checkoutSession);
                    break;

                case "customer.subscription.created":
                case "customer.subscription.updated":
                    if (stripeEvent.Data.Object is Stripe.Subscription sub)
                        await HandleSubscriptionUpdated(sub);
                    break;

                case "customer.subscription.deleted":
                    if (stripeEvent.Data.Object is Stripe.Subscription deletedSub)
                        await HandleSubscriptionDeleted(deletedSub);
                    break;

                case "invoice.payment_failed":
                    if (stripeEvent.Data.Object is Invoice failedInvoice)
                        await HandlePaymentFailed(failedInvoice);
                    break;

                case "invoice.payment_succeeded":
                    if (stripeEvent.Data.Object is Invoice paidInvoice)
                        await HandlePaymentSucceeded(paidInvoice);
                    break;
            }

            return Ok();
        }
        catch (StripeException ex)
        {
            // A 400 tells Stripe the delivery was rejected.
            _logger.LogError(ex, "Stripe webhook signature verification failed");
            return BadRequest();
        }
        catch (Exception ex)
        {
            // Database or handler failures return 500, so Stripe treats the delivery as failed and
            // retries it.
            _logger.LogError(ex, "Stripe webhook handler failed for event");
            return StatusCode(500);
        }
    }

    // ── Private handlers ──────────────────────────────────────────────────────

    private async Task HandleCheckoutCompleted(Session session)
    {
        // A missing or non-numeric ClientReferenceId means the session did not come from
        // CreateCheckoutSession, so it is ignored.
        if (!int.TryParse(session.ClientReferenceId, out int userId)) return;

        var sub = await _db.Subscriptions.FirstOrDefaultAsync(s => s.UserId == userId);
        // Only an existing row is updated; this handler never creates one.
        if (sub is null) return;

        sub.StripeCustomerId     = session.CustomerId;
        sub.StripeSubscriptionId = session.SubscriptionId;
        // The price id comes from configuration, the same single Basic price used when the session
        // was created.
        sub.StripePriceId        = _config["Stripe:BasicPriceId"];
        sub.Status               = SubscriptionStatus.Active;
        sub.TrialEndsAt          = null;
        sub.GracePeriodEndsAt    = null;
        sub.UpdatedBy            = "stripe";
        sub.UpdatedDate          = DateTime.UtcNow;
        await _db.SaveChangesAsync();

        _logger.LogInformation("Checkout completed — UserId={UserId} subscription activated", userId);
    }

    /// <summary>
    /// Handles created and updated events for a row already linked by StripeSubscriptionId; until
    /// checkout completion has stored that id, these events are skipped.
    /// </summary>
    private async Task HandleSubscriptionUpdated(Stripe.Subscription stripeSub)
    {
        var sub = await _db.Subscriptions
            .FirstOrDefaultAsync(s => s.StripeSubscriptionId == stripeSub.Id);
        if (sub is null) return;

        var newStatus = MapStripeStatus(stripeSub.Status);
        sub.Status      = newStatus;
        sub.UpdatedBy   = "stripe";
        sub.UpdatedDate = DateTime.UtcNow;

        // The deadline is set only when entering Grace, so repeated past_due updates do not move
        // it; with the default of 7 days, a first past_due at noon on day 1 gives a deadline of
        // noon on day 8.
        if (newStatus == SubscriptionStatus.Grace && sub.GracePeriodEndsAt == null)
            sub.GracePeriodEndsAt = DateTime.UtcNow.AddDays(
                _config.GetValue<int>("Licensing:GracePeriodDays", 7));

        // Other statuses, such as Cancelled or Trial, leave GracePeriodEndsAt as it was.
        if (newStatus == SubscriptionStatus.Active)
            sub.GracePeriodEndsAt = null;

        await _db.SaveChangesAsync();
        _logger.LogInformation("Subscription {SubId} status → {Status}", stripeSub.Id, newStatus);
    }

    private async Task HandleSubscriptionDeleted(Stripe.Subscription stripeSub)
    {
        var sub = await _db.Subscriptions
            .FirstOrDefaultAsync(s => s.StripeSubscriptionId == stripeSub.Id);
        if (sub is null) return;

        // Trial and grace dates are left untouched; only the status changes.
        sub.Status      = SubscriptionStatus.Cancelled;
        sub.UpdatedBy   = "stripe";
        sub.UpdatedDate = DateTime.UtcNow;
        await _db.SaveChangesAsync();

        _logger.LogInformation("Subscription {SubId} cancelled", stripeSub.Id);
    }

    private async Task HandlePaymentFailed(Invoice invoice)
    {
        // Invoices are matched to rows by customer id, not by subscription id.
        var sub = await _db.Subscriptions
            .FirstOrDefaultAsync(s => s.StripeCustomerId == invoice.CustomerId);
        if (sub is null) return;

        // Unlike HandleSubscriptionUpdated, this always resets the deadline, so each failed
        // invoice starts a fresh window of Licensing:GracePeriodDays (default 7) from now.
        sub.Status            = SubscriptionStatus.Grace;
        sub.GracePeriodEndsAt = DateTime.UtcNow.AddDays(
            _config.GetValue<int>("Licensing:GracePeriodDays", 7));
        sub.UpdatedBy   = "stripe";
        sub.UpdatedDate = DateTime.UtcNow;
        await _db.SaveChangesAsync();

        _logger.LogInformation(
            "Payment failed for customer {CustomerId} — grace period started", invoice.CustomerId);
    }

    private async Task HandlePaymentSucceeded(Invoice invoice)
    {
        var sub = await _db.Subscriptions
            .FirstOrDefaultAsync(s => s.StripeCustomerId == invoice.CustomerId);
        // Only a row in Grace changes, so routine renewals for Active, Trial or Cancelled rows
        // leave them as they are.
        if (sub is null || sub.Status != SubscriptionStatus.Grace) return;

        sub.Status            = SubscriptionStatus.Active;
        sub.GracePeriodEndsAt = null;
        sub.UpdatedBy         = "stripe";
        sub.UpdatedDate       = DateTime.UtcNow;
        await _db.SaveChangesAsync();

        _logger.LogInformation(
            "Payment recovered for customer {CustomerId} — grace period cleared", invoice.CustomerId);
    }

    /// <summary>
    /// Pulls the latest subscription status from Stripe for the authenticated user
    /// and applies it to the local subscription record.
    /// </summary>
    [Authorize]
    [HttpPost("sync-subscription")]
    public async Task<IActionResult> SyncSubscription()
    {
        try
        {
            int userId = int.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)!.Value);
            var user = await _db.Users.FindAsync(userId);
            var sub  = await _db.Subscriptions.FirstOrDefaultAsync(s => s.UserId == userId);
            // Sync updates an existing row but never creates one.
            if (user is null || sub is null) return NotFound();

            // Resolve Stripe customer by saved ID, or fall back to email lookup
            string? customerId = sub.StripeCustomerId;
            // With no saved customer id, the first Stripe customer listed for the user's email is
            // used.
            if (string.IsNullOrEmpty(customerId))
            {
                var customerService = new CustomerService();
                var results = await customerService.ListAsync(new CustomerListOptions
                {
                    Email = user.Email,
                    Limit = 1
                });
                customerId = results.FirstOrDefault()?.Id;
            }

            // Returning 200 with synced false reports that nothing was found, not an error.
            if (string.IsNullOrEmpty(customerId))
            {
                _logger.LogWarning("SyncSubscription: no Stripe customer found for UserId={UserId}", userId);
                return Ok(new { synced = false });
            }

            // Find the most recent active/trialing/past_due subscription
            var subService  = new Stripe.SubscriptionService();
            // Status "all" also returns ended subscriptions, which the filter below discards; only
            // these ten results are considered.
            var subResults  = await subService.ListAsync(new Stripe.SubscriptionListOptions
            {
                Customer = customerId,
                Status   = "all",
                Limit    = 10
            });

            // Picks the newest subscription that is still live; for example, a canceled one
            // created last week and a past_due one created last month yield the past_due one.
            var stripeSub = subResults
                .OrderByDescending(s => s.Created)
                .FirstOrDefault(s => s.Status is "active" or "trialing" or "past_due");

            if (stripeSub is null)
            {
                _logger.LogInformation("SyncSubscription: no active subscription for customer {CustomerId}", customerId);
                return Ok(new { synced = false });
            }

            // Apply to local record
            sub.StripeCustomerId     = customerId;
            // The resolved customer id is saved too, so later invoice webhooks and portal requests
            // can match this row.
            sub.StripeSubscriptionId = stripeSub.Id;
            // A subscription with no items leaves StripePriceId null.
            sub.StripePriceId        = stripeSub.Items.Data.FirstOrDefault()?.Price.Id;
            // Given the filter above, this gives Active, Trial (for trialing) or Grace (for
            // past_due).
            sub.Status               = MapStripeStatus(stripeSub.Status);
            sub.TrialEndsAt          = null;
            sub.GracePeriodEndsAt    = null;
            // "stripe-sync" marks writes made here apart from webhook writes marked "stripe".
            sub.UpdatedBy            = "stripe-sync";
            sub.UpdatedDate          = DateTime.UtcNow;
            await _db.SaveChangesAsync();

            _logger.LogInformation("SyncSubscription: UserId={UserId} synced to {Status}", userId, sub.Status);
            // The status is the enum name in lowercase; for example, Grace becomes "grace".
            return Ok(new { synced = true, status = sub.Status.ToString().ToLower() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SyncSubscription failed");
            return StatusCode(500, new { message = "Sync failed." });
        }
    }

    /// <summary>
    /// Only five Stripe statuses are listed; every other string, including "trialing" and
    /// "incomplete", maps to Trial, and both "unpaid" and "incomplete_expired" map to Expired.
    /// </summary>
    private static SubscriptionStatus MapStripeStatus(string stripeStatus) => stripeStatus switch
    {
        "active"             => SubscriptionStatus.Active,
        "past_due"           => SubscriptionStatus.Grace,
        "canceled"           => SubscriptionStatus.Cancelled,
        "unpaid"             => SubscriptionStatus.Expired,
        "incomplete_expired" => SubscriptionStatus.Expired,
        _                    => SubscriptionStatus.Trial
    };
}
