/*
 * Entity for an application account: its name, email, role and status flags, last login time,
 * verification and reset tokens with expiry times, and an optional one-to-one Subscription.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace DocImageSort.Api.Models;

public class User : BaseEntity
{
    [Column(Order = 1)]  public string  FirstName              { get; set; } = string.Empty;
    [Column(Order = 2)]  public string  LastName               { get; set; } = string.Empty;
    [Column(Order = 3)]  public string  Email                  { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an account can exist without a password hash.
    /// </summary>
    [Column(Order = 4)]  public string? PasswordHash           { get; set; }
    [Column(Order = 5)]  public string? Phone                  { get; set; }
    /// <summary>
    /// Role is stored as a string, and it defaults to the text of the UserRole.User member name,
    /// "User".
    /// </summary>
    [Column(Order = 6)]  public string  Role                   { get; set; } = nameof(UserRole.User);
    [Column(Order = 7)]  public bool    IsActive               { get; set; } = true;
    [Column(Order = 8)]  public bool    IsEmailVerified        { get; set; }
    [Column(Order = 9)]  public DateTime? LastLoginAt          { get; set; }
    [Column(Order = 10)] public bool    RememberMe             { get; set; }
    [Column(Order = 11)] public string? EmailVerificationToken { get; set; }
    [Column(Order = 12)] public DateTime? EmailVerificationExpiry { get; set; }
    [Column(Order = 13)] public string? PasswordResetToken      { get; set; }
    [Column(Order = 14)] public DateTime? PasswordResetExpiry   { get; set; }
    [Column(Order = 15)] public bool    IsFirstLogin           { get; set; }

    /// <summary>
    /// Trim removes the joining space when one part is empty. FirstName "Ann" with an empty
    /// LastName gives "Ann", and two empty parts give an empty string.
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();

    // Navigation properties
    public Subscription? Subscription { get; set; }
}
