/*
 * Defines the contract for sending verification codes, password reset codes and temporary
 * passwords. It also holds an SMTP settings record with default values. StubEmailService
 * implements the contract by writing each message's details to the log at Information level and
 * returning a completed task, so no mail is sent.
 */
using Microsoft.Extensions.Logging;

namespace DocImageSort.Api.Services.Auth;

public interface IEmailService
{
    Task SendVerificationEmailAsync(string toEmail, string code);
    Task SendPasswordResetEmailAsync(string toEmail, string code);
    Task SendTempPasswordEmailAsync(string toEmail, string firstName, string tempPassword);
}

/// <summary>
/// Any setting left out takes its default, for example port 587 with SSL enabled and the sender
/// name DocImageSort.
/// </summary>
public record SmtpConfig(
    string SmtpHost = "",
    int SmtpPort = 587,
    bool UseSsl = true,
    string Username = "",
    string Password = "",
    string FromAddress = "",
    string FromName = "DocImageSort");

// Dev stub — logs codes to console instead of sending email
public class StubEmailService : IEmailService
{
    private readonly ILogger<StubEmailService> _logger;

    public StubEmailService(ILogger<StubEmailService> logger)
    {
        _logger = logger;
    }

    public Task SendVerificationEmailAsync(string toEmail, string code)
    {
        // The code itself goes into the log entry, so it can be read from the console output
        // during development.
        _logger.LogInformation("[DEV EMAIL] Verification code for {Email}: {Code}", toEmail, code);
        return Task.CompletedTask;
    }

    public Task SendPasswordResetEmailAsync(string toEmail, string code)
    {
        _logger.LogInformation("[DEV EMAIL] Password reset code for {Email}: {Code}", toEmail, code);
        return Task.CompletedTask;
    }

    public Task SendTempPasswordEmailAsync(string toEmail, string firstName, string tempPassword)
    {
        _logger.LogInformation("[DEV EMAIL] Temp password for {Email} ({FirstName}): {TempPassword}", toEmail, firstName, tempPassword);
        return Task.CompletedTask;
    }
}
