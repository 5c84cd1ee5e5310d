/*
 * Entity for one user's subscription: its tier, status, optional trial and grace end dates, and
 * Stripe customer, subscription and price ids.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace DocImageSort.Api.Models;

public class Subscription : BaseEntity
{
    [Column(Order = 1)] public int UserId { get; set; }
    [Column(Order = 2)] public int TierId { get; set; }
    [Column(Order = 3)] public SubscriptionStatus Status { get; set; }
    /// <summary>
    /// SubscriptionGateMiddleware treats a null end date as no limit for the Trial and Grace
    /// statuses.
    /// </summary>
    [Column(Order = 4)] public DateTime? TrialEndsAt { get; set; }
    [Column(Order = 5)] public DateTime? GracePeriodEndsAt { get; set; }

    // Stripe fields
    [Column(Order = 6)] public string? StripeCustomerId { get; set; }
    [Column(Order = 7)] public string? StripeSubscriptionId { get; set; }
    [Column(Order = 8)] public string? StripePriceId { get; set; }


    /// <summary>
    /// null! silences nullable warnings; the navigations stay null unless they are loaded.
    /// </summary>
    public User User { get; set; } = null!;
    public Tier Tier { get; set; } = null!;
}
