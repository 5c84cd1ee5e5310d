/*
 * Drives the API end to end over HTTP through ApiFactory and asserts status codes and JSON fields.
 * It reaches into the database through api.Db to set up states the tests don't reach through
 * endpoints, such as an unverified account or a lapsed trial, and to read one-time codes that no
 * email delivers here. xUnit creates a class fixture once, so all tests share one AccountFactory;
 * each test therefore registers its own email so that its rows don't collide with another test's.
 */
using System.Net;
using System.Net.Http.Json;
using DocImageSort.Api.Models;
using static DocImageSort.Api.Tests.ApiFactory;

namespace DocImageSort.Api.Tests;

public class AccountFactory() : ApiFactory(new() { ["OwnerEmails:0"] = "owner@example.com" });

/// <summary>Sign-in, profile, document types and the subscription gate, over HTTP.</summary>
public class AccountTests(AccountFactory api) : IClassFixture<AccountFactory>
{
    private async Task<HttpResponseMessage> Post(string url, object body) =>
        await api.CreateClient().PostAsJsonAsync(url, body);

    private async Task<HttpResponseMessage> Login(string email, string password) =>
        await Post("/api/auth/login", new { email, password });

    /// <summary>
    /// Finds the subscription through its User navigation by email and saves the change. Single
    /// throws unless exactly one row matches, so the user must already be registered.
    /// </summary>
    private void SetSubscription(string email, Action<Subscription> change) => api.Db(db =>
    {
        change(db.Subscriptions.Single(s => s.User.Email == email));
        return db.SaveChanges();
    });

    [Fact]
    public async Task Register_and_login()
    {
        // The name and email are padded and mixed-case on purpose: the response must show the
        // email trimmed and lowercased.
        var res = await Post("/api/auth/register", new { firstName = " Ann ", lastName = "Lee", email = " Ann@Example.com ", password = "Passw0rd!" });
        var body = await Json(res);
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.False(string.IsNullOrEmpty(body.GetProperty("token").GetString()));
        Assert.Equal("ann@example.com", body.GetProperty("email").GetString());
        Assert.Equal("trial", body.GetProperty("subscriptionStatus").GetString());
        Assert.Equal("Basic", body.GetProperty("tierName").GetString());
        Assert.True(body.GetProperty("isEmailVerified").GetBoolean());   // no SMTP host set

        // The answer is Conflict, not a password error, even though x breaks PasswordPolicy: the
        // duplicate email decides this case.
        res = await Post("/api/auth/register", new { firstName = "A", lastName = "L", email = "ann@example.com", password = "x" });
        Assert.Equal(HttpStatusCode.Conflict, res.StatusCode);

        // Login matches the email regardless of case, and a wrong password and an unknown email
        // get the same 401.
        Assert.Equal(HttpStatusCode.OK, (await Login("ANN@example.com", "Passw0rd!")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login("ann@example.com", "wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login("nobody@example.com", "Passw0rd!")).StatusCode);

        // The flag is flipped in the database; afterwards the right password gives 403 instead of
        // 200.
        api.Db(db => { db.Users.Single(u => u.Email == "ann@example.com").IsActive = false; return db.SaveChanges(); });
        Assert.Equal(HttpStatusCode.Forbidden, (await Login("ann@example.com", "Passw0rd!")).StatusCode);
    }

    [Fact]
    public async Task Verification_and_reset_codes_work_once()
    {
        const string email = "codes@example.com";
        await api.RegisterAsync(email);
        // A fresh account here is already verified, so a resend is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/auth/resend-verification", new { email })).StatusCode);

        // Marks the account unverified by hand so that a resend has something to do; the code is
        // then read from the EmailVerificationToken column.
        api.Db(db => { db.Users.Single(u => u.Email == email).IsEmailVerified = false; return db.SaveChanges(); });
        Assert.Equal(HttpStatusCode.OK, (await Post("/api/auth/resend-verification", new { email })).StatusCode);
        var code = api.Db(db => db.Users.Single(u => u.Email == email).EmailVerificationToken!);
        // 000000 is expected to fail against the stored code.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/auth/verify-email", new { email, code = "000000" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Post("/api/auth/verify-email", new { email, code })).StatusCode);
        // Reusing the code that just worked fails, so a verification code is single-use.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/auth/verify-email", new { email, code })).StatusCode);
        Assert.True(api.Db(db => db.Users.Single(u => u.Email == email).IsEmailVerified));

        // An unknown email still gets 200, the same reply as for a real account.
        Assert.Equal(HttpStatusCode.OK, (await Post("/api/auth/forgot-password", new { email = "nobody@example.com" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Post("/api/auth/forgot-password", new { email })).StatusCode);
        code = api.Db(db => db.Users.Single(u => u.Email == email).PasswordResetToken!);
        var reset = new { email, code, newPassword = "N3w-pass!" };
        // A with expression on an anonymous object copies reset with only the code replaced.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/auth/reset-password", reset with { code = "000000" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Post("/api/auth/reset-password", reset)).StatusCode);
        // The first use consumes the reset code.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/api/auth/reset-password", reset)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Login(email, "N3w-pass!")).StatusCode);
        // The old password stops working once the reset succeeds.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login(email, "Passw0rd!")).StatusCode);
    }

    [Fact]
    public async Task Profile_read_update_and_change_password()
    {
        // The test expects RegisterAsync's account to be named Ann with password Passw0rd!, and
        // the assertions below rely on that.
        var client = api.ClientWith(await api.RegisterAsync("profile@example.com"));
        var me = await Json(await client.GetAsync("/api/users/me"));
        Assert.Equal("Ann", me.GetProperty("firstName").GetString());
        Assert.Equal("trial", me.GetProperty("subscription").GetProperty("status").GetString());
        Assert.Equal("Basic", me.GetProperty("subscription").GetProperty("tierName").GetString());

        // Padded values come back trimmed, shown here by the phone.
        var res = await client.PutAsJsonAsync("/api/users/me", new { firstName = " Bea ", lastName = " Ray ", phone = " 555 " });
        Assert.Equal("555", (await Json(res)).GetProperty("phone").GetString());
        // A null phone clears the stored number instead of keeping it.
        await client.PutAsJsonAsync("/api/users/me", new { firstName = "Bea", lastName = "Ray", phone = (string?)null });
        me = await Json(await client.GetAsync("/api/users/me"));
        Assert.Equal("Bea", me.GetProperty("firstName").GetString());
        Assert.Equal("Ray", me.GetProperty("lastName").GetString());
        Assert.Null(me.GetProperty("phone").GetString());

        async Task<HttpStatusCode> Change(string current, string next) =>
            (await client.PostAsJsonAsync("/api/users/me/change-password", new { currentPassword = current, newPassword = next })).StatusCode;
        // A wrong current password is refused even though the new one meets PasswordPolicy.
        Assert.Equal(HttpStatusCode.BadRequest, await Change("wrong", "G00d-pass!"));
        // Each of the next four passwords breaks one PasswordPolicy rule in turn: no uppercase
        // letter, no digit, no symbol, and only 6 characters where 8 are needed.
        Assert.Equal(HttpStatusCode.BadRequest, await Change("Passw0rd!", "alllowercase1!"));
        Assert.Equal(HttpStatusCode.BadRequest, await Change("Passw0rd!", "NoDigits!!"));
        Assert.Equal(HttpStatusCode.BadRequest, await Change("Passw0rd!", "N0special"));
        Assert.Equal(HttpStatusCode.BadRequest, await Change("Passw0rd!", "Sh0rt!"));
        Assert.Equal(HttpStatusCode.OK, await Change("Passw0rd!", "G00d-pass!"));
        Assert.Equal(HttpStatusCode.OK, (await Login("profile@example.com", "G00d-pass!")).StatusCode);
    }

    [Fact]
    public async Task Document_types_list_create_update_toggle()
    {
        var client = api.ClientWith(await api.RegisterAsync("types@example.com"));
        // A new account already sees W2, and the list comes back in ordinal name order.
        var names = (await Json(await client.GetAsync("/api/doctypes"))).EnumerateArray()
            .Select(d => d.GetProperty("name").GetString()!).ToList();
        Assert.Contains("W2", names);
        Assert.Equal(names.OrderBy(n => n, StringComparer.Ordinal), names);

        // A name made only of spaces is rejected as empty.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/doctypes", new { name = " ", format = "" })).StatusCode);
        // The padded name is trimmed before the duplicate check, so it clashes with W2.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("/api/doctypes", new { name = " W2 ", format = "" })).StatusCode);
        var res = await client.PostAsJsonAsync("/api/doctypes", new { name = " Invoice ", format = " " });
        var created = await Json(res);
        Assert.Equal(HttpStatusCode.Created, res.StatusCode);
        Assert.Equal("Invoice", created.GetProperty("name").GetString());
        // A format made only of spaces is stored as null.
        Assert.Null(created.GetProperty("format").GetString());
        var id = created.GetProperty("id").GetInt32();

        // The test expects no type with id 99999, so this request gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PatchAsJsonAsync("/api/doctypes/99999", new { name = "X", format = "" })).StatusCode);
        // Renaming onto an existing name conflicts, just as creating one does.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PatchAsJsonAsync($"/api/doctypes/{id}", new { name = "W2", format = "" })).StatusCode);
        var updated = await Json(await client.PatchAsJsonAsync($"/api/doctypes/{id}", new { name = "Invoice", format = " {date}_{name} " }));
        Assert.Equal("{date}_{name}", updated.GetProperty("format").GetString());

        var toggle = $"/api/doctypes/{id}/toggle-active";
        // The first toggle gives false, so a new type starts active; the second toggle turns it
        // back on.
        Assert.False((await Json(await client.PatchAsync(toggle, null))).GetProperty("isActive").GetBoolean());
        Assert.True((await Json(await client.PatchAsync(toggle, null))).GetProperty("isActive").GetBoolean());
    }

    [Fact]
    public async Task Gate_blocks_lapsed_subscriptions_but_not_profile_or_owners()
    {
        var lapsed = api.ClientWith(await api.RegisterAsync("lapsed@example.com"));
        Assert.Equal(HttpStatusCode.OK, (await lapsed.GetAsync("/api/doctypes")).StatusCode);
        // A trial end one day back lapses the account: document types answer 402 while the profile
        // stays reachable.
        SetSubscription("lapsed@example.com", s => s.TrialEndsAt = DateTime.UtcNow.AddDays(-1));
        Assert.Equal(HttpStatusCode.PaymentRequired, (await lapsed.GetAsync("/api/doctypes")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await lapsed.GetAsync("/api/users/me")).StatusCode);

        // Grace with an end date still ahead reopens access even though the trial has ended; once
        // that date passes, 402 returns.
        SetSubscription("lapsed@example.com", s => { s.Status = SubscriptionStatus.Grace; s.GracePeriodEndsAt = DateTime.UtcNow.AddDays(1); });
        Assert.Equal(HttpStatusCode.OK, (await lapsed.GetAsync("/api/doctypes")).StatusCode);
        SetSubscription("lapsed@example.com", s => s.GracePeriodEndsAt = DateTime.UtcNow.AddDays(-1));
        Assert.Equal(HttpStatusCode.PaymentRequired, (await lapsed.GetAsync("/api/doctypes")).StatusCode);

        var owner = api.ClientWith(await api.RegisterAsync("owner@example.com"));
        SetSubscription("owner@example.com", s => s.Status = SubscriptionStatus.Cancelled);
        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync("/api/doctypes")).StatusCode);
    }
}
