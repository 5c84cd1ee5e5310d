/*
 * Sends account emails over SMTP with MailKit: verification codes, password reset codes and
 * temporary passwords. Each public send method builds an HTML MimeMessage through BuildMessage
 * with one of the body templates, then hands it to SendAsync. SendAsync opens a fresh client from
 * the factory, connects, authenticates if a username is set, sends and disconnects. Connection
 * settings are read once, from the Email configuration section, at construction. The file also
 * declares AccountDeactivatedException, which LoginAsync throws for inactive accounts.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace DocImageSort.Api.Services.Auth;

public class AccountDeactivatedException : Exception { }

public class SmtpEmailService : IEmailService
{
    private readonly SmtpConfig _cfg;
    private readonly ILogger<SmtpEmailService> _logger;
    /// <summary>
    /// A new client is created for each send, and the second constructor lets a substitute
    /// ISmtpClient be supplied in place of MailKit's SmtpClient.
    /// </summary>
    private readonly Func<ISmtpClient> _clientFactory;

    public SmtpEmailService(IConfiguration config, ILogger<SmtpEmailService> logger)
        : this(config, logger, () => new SmtpClient()) { }

    public SmtpEmailService(IConfiguration config, ILogger<SmtpEmailService> logger, Func<ISmtpClient> clientFactory)
    {
        // A missing Email section falls back to a default SmtpConfig, so the field is never null.
        _cfg           = config.GetSection("Email").Get<SmtpConfig>() ?? new SmtpConfig();
        _logger        = logger;
        _clientFactory = clientFactory;
    }

    public Task SendVerificationEmailAsync(string toEmail, string code)
    {
        // BuildMessage runs before any task is returned, so an error while building, such as an
        // unparsable recipient address, is thrown directly from this call rather than through the
        // task.
        var message = BuildMessage(toEmail, "Your DocImageSort verification code", VerificationBody(code));
        return SendAsync(message, toEmail, "verification");
    }

    public Task SendPasswordResetEmailAsync(string toEmail, string code)
    {
        var message = BuildMessage(toEmail, "DocImageSort — password reset code", PasswordResetBody(code));
        return SendAsync(message, toEmail, "password-reset");
    }

    public Task SendTempPasswordEmailAsync(string toEmail, string firstName, string tempPassword)
    {
        var message = BuildMessage(toEmail, "Your DocImageSort account is ready", TempPasswordBody(firstName, tempPassword));
        return SendAsync(message, toEmail, "temp-password");
    }

    private async Task SendAsync(MimeMessage message, string toEmail, string kind)
    {
        try
        {
            // The client is disposed at the end of each send, so no connection is reused between
            // messages.
            using var client = _clientFactory();
            // UseSsl selects STARTTLS on a plain connection, not an implicit TLS connection; when
            // it is false, the mail is sent without encryption.
            var socketOption = _cfg.UseSsl
                ? MailKit.Security.SecureSocketOptions.StartTls
                : MailKit.Security.SecureSocketOptions.None;
            await client.ConnectAsync(_cfg.SmtpHost, _cfg.SmtpPort, socketOption);
            // Authentication is skipped when no username is configured, so servers that accept
            // unauthenticated mail can be used.
            if (!string.IsNullOrWhiteSpace(_cfg.Username))
                await client.AuthenticateAsync(_cfg.Username, _cfg.Password);
            await client.SendAsync(message);
            // Passing true sends QUIT before the connection is closed.
            await client.DisconnectAsync(true);
            _logger.LogInformation("Email sent kind={Kind} to={To}", kind, toEmail);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send {Kind} email to {To}", kind, toEmail);
            // Rethrown after logging so that any caller awaiting the task sees the failure.
            throw;
        }
    }

    private MimeMessage BuildMessage(string to, string subject, string body)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(_cfg.FromName, _cfg.FromAddress));
        // MailboxAddress.Parse throws on an address it cannot parse.
        message.To.Add(MailboxAddress.Parse(to));
        message.Subject = subject;
        // The body is sent as HTML only, with no plain-text alternative.
        message.Body    = new TextPart("html") { Text = body };
        return message;
    }

    /// <summary>
    /// The code is inserted into the HTML as it is, and the six-digit values from GenerateCode
    /// contain only digits.
    /// </summary>
    private static string VerificationBody(string code) => $"""
        <div style="font-family:sans-serif;max-width:480px;margin:40px auto;color:#1a1a1a">
          <h2 style="margin-bottom:4px">Verify your email</h2>
          <p style="color:#555;margin-top:0">Enter this code in DocImageSort to confirm your email address.</p>
          <div style="font-size:36px;font-weight:700;letter-spacing:8px;padding:24px;background:#f3f4f6;border-radius:8px;text-align:center;margin:24px 0">
            {code}
          </div>
          <p style="color:#888;font-size:13px">This code expires in 15 minutes. If you didn't request this, you can ignore this email.</p>
          <hr style="border:none;border-top:1px solid #e5e7eb;margin:32px 0">
          <p style="color:#aaa;font-size:12px">DocImageSort &mdash; Mortgage Document Intelligence</p>
        </div>
        """;

    private static string PasswordResetBody(string code) => $"""
        <div style="font-family:sans-serif;max-width:480px;margin:40px auto;color:#1a1a1a">
          <h2 style="margin-bottom:4px">Reset your password</h2>
          <p style="color:#555;margin-top:0">Enter this code in DocImageSort to reset your password.</p>
          <div style="font-size:36px;font-weight:700;letter-spacing:8px;padding:24px;background:#f3f4f6;border-radius:8px;text-align:center;margin:24px 0">
            {code}
          </div>
          <p style="color:#888;font-size:13px">This code expires in 15 minutes. If you didn't request a password reset, you can ignore this email.</p>
          <hr style="border:none;border-top:1px solid #e5e7eb;margin:32px 0">
          <p style="color:#aaa;font-size:12px">DocImageSort &mdash; Mortgage Document Intelligence</p>
        </div>
        """;

    /// <summary>
    /// The greeting adds a comma and the first name only when a name is given, so a blank name
    /// gives "Welcome to DocImageSort!".
    /// </summary>
    private static string TempPasswordBody(string firstName, string tempPassword) => $"""
        <div style="font-family:sans-serif;max-width:480px;margin:40px auto;color:#1a1a1a">
          <h2 style="margin-bottom:4px">Welcome to DocImageSort{(string.IsNullOrWhiteSpace(firstName) ? "" : $", {firstName}")}!</h2>
          <p style="color:#555;margin-top:0">An account has been created for you. Use the temporary password below to sign in, then you'll be prompted to set a new password.</p>
          <div style="font-size:22px;font-weight:700;letter-spacing:2px;padding:20px 24px;background:#f3f4f6;border-radius:8px;text-align:center;margin:24px 0;font-family:monospace">
            {tempPassword}
          </div>
          <p style="color:#888;font-size:13px">For security, please change your password on first login. Do not share this email.</p>
          <hr style="border:none;border-top:1px solid #e5e7eb;margin:32px 0">
          <p style="color:#aaa;font-size:12px">DocImageSort &mdash; Mortgage Document Intelligence</p>
        </div>
        """;
}
