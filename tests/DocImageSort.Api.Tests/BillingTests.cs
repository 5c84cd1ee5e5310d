/*
 * Runs the StripeStub app on a loopback port, points the API's Stripe settings at it, and checks
 * checkout, portal, sync and webhook handling. Tests read the stub's customers over HTTP, add
 * subscriptions through its test route, and sign webhook events with the same secret the API is
 * configured with. Subscription rows are read and written straight through Api.Db to set up and
 * check states.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DocImageSort.Api.Models;
using Microsoft.AspNetCore.Builder;
using static DocImageSort.Api.Tests.ApiFactory;

namespace DocImageSort.Api.Tests;

/// <summary>The Stripe stand-in from stubs/ on 127.0.0.1, and the API pointed at it.</summary>
public sealed class BillingFactory : IAsyncLifetime
{
    /// <summary>
    /// Secret must match Stripe:WebhookSecret below for signed events to verify, and Price is what
    /// a checkout-completed event is expected to store.
    /// </summary>
    public const string Secret = "whsec_test", Price = "price_basic";
    private WebApplication? _stub;
    public HttpClient Stub { get; private set; } = null!;
    public ApiFactory Api { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port. The real address is known only after StartAsync,
        // which is why Urls is read afterwards.
        _stub = StripeStub.StripeStubApp.Build(["--urls", "http://127.0.0.1:0"]);
        await _stub.StartAsync();
        Stub = new HttpClient { BaseAddress = new Uri(_stub.Urls.First()) };
        // The API is built only once the stub's address exists, so that its Stripe calls go to the
        // stub.
        Api = new ApiFactory(new()
        {
            ["Stripe:SecretKey"] = "sk_test_stub", ["Stripe:ApiBase"] = _stub.Urls.First(),
            ["Stripe:BasicPriceId"] = Price, ["Stripe:WebhookSecret"] = Secret,
        });
    }

    public async Task DisposeAsync()
    {
        Api.Dispose();
        await _stub!.DisposeAsync();
    }
}

public class BillingTests(BillingFactory billing) : IClassFixture<BillingFactory>
{
    private ApiFactory Api => billing.Api;

    /// <summary>
    /// Returns the client together with the user id read from /api/users/me, which webhook events
    /// and direct Subscription lookups need.
    /// </summary>
    private async Task<(HttpClient Client, int UserId)> NewUser(string email)
    {
        var client = Api.ClientWith(await Api.RegisterAsync(email));
        var me = await Json(await client.GetAsync("/api/users/me"));
        return (client, me.GetProperty("userId").GetInt32());
    }

    private Subscription Sub(int userId) => Api.Db(db => db.Subscriptions.Single(s => s.UserId == userId));

    /// <summary>
    /// Finds the customer the stub created for this email. The first match is taken, so each test
    /// uses its own address.
    /// </summary>
    private async Task<string> StubCustomerId(string email) =>
        (await Json(await billing.Stub.GetAsync($"/v1/customers?email={email}"))).GetProperty("data")[0].GetProperty("id").GetString()!;

    private async Task<HttpResponseMessage> Webhook(string type, object data, string secret = BillingFactory.Secret)
    {
        // Every event reuses the id evt_1, and later events in the webhook test still take effect,
        // so the handler does not drop repeated event ids.
        var body = JsonSerializer.Serialize(new { id = "evt_1", @object = "event", api_version = "2026-10-28.endive", type, data = new { @object = data } });
        var t = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Follows Stripe's signing scheme: HMAC-SHA256 keyed with the secret over the timestamp, a
        // dot and the exact body, hex-encoded in lowercase. The body is serialized once and sent
        // unchanged, since any byte difference would break the signature.
        var sig = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes($"{t}.{body}")));
        var req = new HttpRequestMessage(HttpMethod.Post, "/api/stripe/webhook") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        req.Headers.Add("Stripe-Signature", $"t={t},v1={sig}");
        return await Api.CreateClient().SendAsync(req);
    }

    private Task<HttpResponseMessage> SubEvent(string type, string subId, string status) =>
        Webhook(type, new { id = subId, @object = "subscription", status });

    [Fact]
    public async Task Checkout_creates_stub_customer_and_portal_needs_a_stored_one()
    {
        var (client, userId) = await NewUser("buyer@example.com");
        // No customer id is stored yet, so the portal request is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/stripe/create-portal-session", null)).StatusCode);

        var res = await client.PostAsync("/api/stripe/create-checkout-session", null);
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        // The checkout URL comes from the stub, which shows the API called the configured ApiBase.
        Assert.StartsWith(billing.Stub.BaseAddress!.ToString().TrimEnd('/') + "/checkout/", (await Json(res)).GetProperty("url").GetString());
        var customerId = await StubCustomerId("buyer@example.com");

        // Checkout alone stores no customer id (the sync test checks this), so the id is written
        // directly before the portal is tried.
        Api.Db(db => { db.Subscriptions.Single(s => s.UserId == userId).StripeCustomerId = customerId; return db.SaveChanges(); });
        res = await client.PostAsync("/api/stripe/create-portal-session", null);
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.Contains("/portal/", (await Json(res)).GetProperty("url").GetString());
    }

    [Fact]
    public async Task Sync_applies_only_a_live_stripe_subscription()
    {
        var (client, userId) = await NewUser("sync@example.com");
        Assert.False((await Json(await client.PostAsync("/api/stripe/sync-subscription", null))).GetProperty("synced").GetBoolean());

        await client.PostAsync("/api/stripe/create-checkout-session", null);
        // A customer without a subscription is still not synced, and the row keeps Trial with no
        // customer id.
        Assert.False((await Json(await client.PostAsync("/api/stripe/sync-subscription", null))).GetProperty("synced").GetBoolean());
        Assert.Equal(SubscriptionStatus.Trial, Sub(userId).Status);
        Assert.Null(Sub(userId).StripeCustomerId);

        var customer = await StubCustomerId("sync@example.com");
        // The stub's test route is the only way to give the customer a subscription. price_pro
        // differs from the configured Price, so the stored price must come from Stripe's data.
        var added = await Json(await billing.Stub.PostAsJsonAsync("/test/subscriptions", new { customer, status = "active", price = "price_pro" }));
        var body = await Json(await client.PostAsync("/api/stripe/sync-subscription", null));
        Assert.True(body.GetProperty("synced").GetBoolean());
        Assert.Equal("active", body.GetProperty("status").GetString());
        var sub = Sub(userId);
        // Sync finds the customer without a stored id, records all three Stripe ids, and clears
        // the trial end.
        Assert.Equal((SubscriptionStatus.Active, customer, added.GetProperty("id").GetString(), "price_pro"),
            (sub.Status, sub.StripeCustomerId, sub.StripeSubscriptionId, sub.StripePriceId));
        Assert.Null(sub.TrialEndsAt);
    }

    [Fact]
    public async Task Webhook_events_move_the_subscription()
    {
        var (client, userId) = await NewUser("hooks@example.com");
        var completed = new { id = "cs_1", @object = "checkout.session", client_reference_id = userId.ToString(), customer = "cus_hooks", subscription = "sub_hooks" };
        // A signature made with another secret is rejected with 400 and leaves the subscription
        // untouched.
        Assert.Equal(HttpStatusCode.BadRequest, (await Webhook("checkout.session.completed", completed, "whsec_wrong")).StatusCode);
        Assert.Equal(SubscriptionStatus.Trial, Sub(userId).Status);

        // The event links the user through client_reference_id. It carries no price, so the
        // configured Price is stored.
        Assert.Equal(HttpStatusCode.OK, (await Webhook("checkout.session.completed", completed)).StatusCode);
        var sub = Sub(userId);
        Assert.Equal((SubscriptionStatus.Active, "cus_hooks", "sub_hooks", BillingFactory.Price),
            (sub.Status, sub.StripeCustomerId, sub.StripeSubscriptionId, sub.StripePriceId));
        Assert.Null(sub.TrialEndsAt);

        // past_due moves the subscription to Grace with an end date; a second past_due must not
        // push that date further.
        await SubEvent("customer.subscription.updated", "sub_hooks", "past_due");
        var graceEnd = Sub(userId).GracePeriodEndsAt;
        Assert.Equal(SubscriptionStatus.Grace, Sub(userId).Status);
        Assert.NotNull(graceEnd);
        await SubEvent("customer.subscription.updated", "sub_hooks", "past_due");
        Assert.Equal(graceEnd, Sub(userId).GracePeriodEndsAt);
        // Returning to active clears the grace end date.
        await SubEvent("customer.subscription.updated", "sub_hooks", "active");
        Assert.Equal((SubscriptionStatus.Active, null), (Sub(userId).Status, Sub(userId).GracePeriodEndsAt));

        await Webhook("invoice.payment_succeeded", new { id = "in_0", @object = "invoice", customer = "cus_hooks" });
        Assert.Equal(SubscriptionStatus.Active, Sub(userId).Status);
        // A failed invoice is matched by customer id and starts grace, just as past_due does.
        await Webhook("invoice.payment_failed", new { id = "in_1", @object = "invoice", customer = "cus_hooks" });
        Assert.Equal(SubscriptionStatus.Grace, Sub(userId).Status);
        Assert.NotNull(Sub(userId).GracePeriodEndsAt);
        await Webhook("invoice.payment_succeeded", new { id = "in_2", @object = "invoice", customer = "cus_hooks" });
        Assert.Equal((SubscriptionStatus.Active, null), (Sub(userId).Status, Sub(userId).GracePeriodEndsAt));

        // An event type the handler does not act on still gets 200 and changes nothing, even with
        // status canceled.
        Assert.Equal(HttpStatusCode.OK, (await SubEvent("customer.updated", "sub_hooks", "canceled")).StatusCode);
        Assert.Equal(SubscriptionStatus.Active, Sub(userId).Status);

        // Deletion cancels the subscription, and the gate then answers 402 on document types.
        await SubEvent("customer.subscription.deleted", "sub_hooks", "canceled");
        Assert.Equal(SubscriptionStatus.Cancelled, Sub(userId).Status);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await client.GetAsync("/api/doctypes")).StatusCode);
    }
}
