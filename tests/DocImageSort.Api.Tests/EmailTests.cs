/*
 * Tests the API's mail sending against an in-process SMTP server that listens on loopback at a
 * random port. SmtpFactory starts that server and builds an ApiFactory whose email settings point
 * at it. The "smtp" collection shares one server and one API across all its tests, so received
 * mail piles up across tests and every lookup filters by recipient or subject. MailTo polls for
 * delivery because the API sends mail outside the request. The tests cover the verification code,
 * the password-reset code, the temporary-password greeting, and a send to a port with no server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using DocImageSort.Api.Services.Auth;
using Microsoft.Extensions.DependencyInjection;
using netDumbster.smtp;
using static DocImageSort.Api.Tests.ApiFactory;

namespace DocImageSort.Api.Tests;

/// <summary>An SMTP server in the test process on 127.0.0.1, and the API sending to it.</summary>
public sealed class SmtpFactory : IDisposable
{
    /// <summary>
    /// Property initializers run before the constructor body, so the server is built and its random
    /// port is known when the API is configured.
    /// </summary>
    public SimpleSmtpServer Smtp { get; } = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
    public ApiFactory Api { get; }

    public SmtpFactory() => Api = WithSmtpPort(Smtp.Configuration.Port);

    /// <summary>
    /// Each call builds a separate API host, which lets a test point one at a port other than the
    /// shared server's.
    /// </summary>
    public static ApiFactory WithSmtpPort(int port) => new(new()
    {
        ["Email:SmtpHost"] = "127.0.0.1", ["Email:SmtpPort"] = port.ToString(),
        ["Email:UseSsl"] = "false", ["Email:FromAddress"] = "noreply@docimagesort.test",
    });

    public void Dispose()
    {
        // The API host is disposed before the server it sends mail to.
        Api.Dispose();
        Smtp.Dispose();
    }
}

[CollectionDefinition("smtp")]
public class SmtpCollection : ICollectionFixture<SmtpFactory>;

[Collection("smtp")]
public class EmailTests(SmtpFactory mail)
{
    private ApiFactory Api => mail.Api;

    private async Task<SmtpMessage> MailTo(string email)
    {
        // Checks up to 100 times with a 100 ms pause after each miss, so it gives up after about
        // ten seconds.
        for (var i = 0; i < 100; i++, await Task.Delay(100))
            if (mail.Smtp.ReceivedEmail.FirstOrDefault(m => m.ToAddresses.Any(a => a.Address == email)) is { } found)
                return found;
        throw new TimeoutException($"no mail reached {email}");
    }

    /// <summary>
    /// Single throws unless exactly one stored user has that email, and the selected field is
    /// asserted non-null.
    /// </summary>
    private string StoredUser(string email, Func<Models.User, string?> field) =>
        Api.Db(db => field(db.Users.Single(u => u.Email == email)))!;

    [Fact]
    public async Task Registration_mails_a_code_that_verifies_the_account()
    {
        var res = await Api.CreateClient().PostAsJsonAsync("/api/auth/register",
            new { firstName = "Vi", lastName = "Ng", email = "new@example.com", password = "Passw0rd!" });
        Assert.False((await Json(res)).GetProperty("isEmailVerified").GetBoolean());

        var message = await MailTo("new@example.com");
        Assert.Equal("noreply@docimagesort.test", message.FromAddress.Address);
        // The code is read from the database and then matched against the mail body, so the test
        // never parses the message.
        var code = StoredUser("new@example.com", u => u.EmailVerificationToken);
        Assert.Contains(code, message.MessageParts[0].BodyData);

        res = await Api.CreateClient().PostAsJsonAsync("/api/auth/verify-email", new { email = "new@example.com", code });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.Equal("True", StoredUser("new@example.com", u => u.IsEmailVerified.ToString()));
    }

    [Fact]
    public async Task Forgot_password_mails_the_reset_code_only_to_known_accounts()
    {
        await Api.RegisterAsync("forgot@example.com");
        await MailTo("forgot@example.com");

        var res = await Api.CreateClient().PostAsJsonAsync("/api/auth/forgot-password", new { email = "ghost@example.com" });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        await Api.CreateClient().PostAsJsonAsync("/api/auth/forgot-password", new { email = "forgot@example.com" });

        var code = StoredUser("forgot@example.com", u => u.PasswordResetToken);
        // Waits up to about ten seconds for the reset mail. The subject match assumes no other
        // test in the collection sends a mail with "reset" in its subject.
        for (var i = 0; i < 100 && !mail.Smtp.ReceivedEmail.Any(m => m.Subject.Contains("reset")); i++) await Task.Delay(100);
        var reset = Assert.Single(mail.Smtp.ReceivedEmail, m => m.Subject.Contains("reset"));
        Assert.Equal("forgot@example.com", reset.ToAddresses.Single().Address);
        Assert.Contains(code, reset.MessageParts[0].BodyData);
        // The unknown account got an OK response but must receive no mail.
        Assert.DoesNotContain(mail.Smtp.ReceivedEmail, m => m.ToAddresses.Any(a => a.Address == "ghost@example.com"));
    }

    [Fact]
    public async Task Temporary_password_mail_greets_by_first_name_when_given()
    {
        using var scope = Api.Services.CreateScope();
        var email = scope.ServiceProvider.GetRequiredService<IEmailService>();
        // Confirms the container resolves the SMTP-backed implementation, so the sends below
        // really reach the test server.
        Assert.IsType<SmtpEmailService>(email);

        await email.SendTempPasswordEmailAsync("named@example.com", "Ann", "Tmp-4821!");
        // A whitespace-only first name should produce the greeting without a name.
        await email.SendTempPasswordEmailAsync("blank@example.com", " ", "Tmp-4822!");

        var named = (await MailTo("named@example.com")).MessageParts[0].BodyData;
        Assert.Contains("Welcome to DocImageSort, Ann!", named);
        Assert.Contains("Tmp-4821!", named);
        Assert.Contains("Welcome to DocImageSort!", (await MailTo("blank@example.com")).MessageParts[0].BodyData);
    }

    [Fact]
    public async Task Unreachable_server_fails_the_send_but_not_registration()
    {
        // A port from FreePort with no listener behind it, so connecting fails with a
        // SocketException.
        using var api = SmtpFactory.WithSmtpPort(FreePort());
        using (var scope = api.Services.CreateScope())
            await Assert.ThrowsAnyAsync<SocketException>(() =>
                scope.ServiceProvider.GetRequiredService<IEmailService>().SendVerificationEmailAsync("x@example.com", "123456"));

        // Registration still returns a non-empty result when sending mail fails.
        Assert.False(string.IsNullOrEmpty(await api.RegisterAsync("offline@example.com")));
    }
}
