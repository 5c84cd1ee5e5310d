// Stand-in for Stripe's API (a billing service, not rebuilt here). It answers only the calls
// StripeController makes, keeps its state in memory, and never creates a subscription or marks
// anything paid by itself: only the test-only route at the bottom adds a subscription.
using System.Collections.Concurrent;

namespace StripeStub;

public static class StripeStubApp
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var customers     = new ConcurrentDictionary<string, Customer>();
        var subscriptions = new ConcurrentDictionary<string, Sub>();

        // Any API key, or none, is accepted in this stub, unlike Stripe, which answers 401 without
        // a valid secret key; line items in the form are also ignored here.
        app.MapPost("/v1/checkout/sessions", async (HttpRequest req) =>
        {
            var form       = await req.ReadFormAsync();
            var customerId = form["customer"].ToString();
            if (string.IsNullOrEmpty(customerId))
            {
                var created = new Customer(NewId("cus"), form["customer_email"].ToString());
                customers[created.id] = created;
                customerId = created.id;
            }
            else if (!customers.ContainsKey(customerId))
                return NoSuchCustomer(customerId);

            var id = NewId("cs");
            return Results.Ok(new
            {
                id, @object = "checkout.session", customer = customerId, mode = form["mode"].ToString(),
                client_reference_id = form["client_reference_id"].ToString(),
                url = $"{BaseUrl(req)}/checkout/{id}"
            });
        });

        app.MapPost("/v1/billing_portal/sessions", async (HttpRequest req) =>
        {
            var customerId = (await req.ReadFormAsync())["customer"].ToString();
            if (!customers.ContainsKey(customerId)) return NoSuchCustomer(customerId);
            var id = NewId("bps");
            return Results.Ok(new { id, @object = "billing_portal.session", customer = customerId, url = $"{BaseUrl(req)}/portal/{id}" });
        });

        app.MapGet("/v1/customers", (string? email, int? limit) =>
            List("/v1/customers", customers.Values.Where(c => email is null || c.email == email), limit));

        // With no status given, this stub also lists canceled subscriptions, unlike Stripe, which
        // leaves them out by default.
        app.MapGet("/v1/subscriptions", (string? customer, string? status, int? limit) =>
            List("/v1/subscriptions", subscriptions.Values
                .Where(s => (customer is null || s.customer == customer) && (status is null or "all" || s.status == status))
                .OrderByDescending(s => s.created)
                .Select(s => s.ToJson()), limit));

        // Test-only: the one way a subscription comes to exist here.
        app.MapPost("/test/subscriptions", (NewSub body) =>
        {
            if (!customers.ContainsKey(body.customer)) return NoSuchCustomer(body.customer);
            var sub = new Sub(NewId("sub"), body.customer, body.status, body.price, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            subscriptions[sub.id] = sub;
            return Results.Ok(sub.ToJson());
        });

        return app;
    }

    private static string NewId(string prefix) => $"{prefix}_{Guid.NewGuid():N}"[..(prefix.Length + 15)];

    private static string BaseUrl(HttpRequest req) => $"{req.Scheme}://{req.Host}";

    /// <summary>
    /// has_more is always false here, unlike Stripe, which sets it when items beyond the limit
    /// remain.
    /// </summary>
    private static IResult List<T>(string url, IEnumerable<T> items, int? limit) =>
        Results.Ok(new { @object = "list", url, has_more = false, data = items.Take(limit ?? 10).ToList() });

    private static IResult NoSuchCustomer(string id) => Results.Json(new
    {
        error = new { type = "invalid_request_error", code = "resource_missing", param = "customer", message = $"No such customer: '{id}'" }
    }, statusCode: 404);

    private record Customer(string id, string email)
    {
        public string @object => "customer";
    }

    public record NewSub(string customer, string status, string price);

    private record Sub(string id, string customer, string status, string price, long created)
    {
        public object ToJson() => new
        {
            id, @object = "subscription", customer, status, created,
            items = new
            {
                @object = "list",
                data = new[] { new { id = "si" + id[3..], @object = "subscription_item", price = new { id = price, @object = "price" } } }
            }
        };
    }
}
