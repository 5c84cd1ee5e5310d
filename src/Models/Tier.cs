/*
 * Entity for a subscription tier with a name, description, active flag and optional Stripe price
 * id.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace DocImageSort.Api.Models;

public class Tier : BaseEntity
{
    [Column(Order = 1)] public string TierName { get; set; } = string.Empty;
    [Column(Order = 2)] public string? StripePriceId { get; set; }
    [Column(Order = 3)] public string Description { get; set; } = string.Empty;
    [Column(Order = 4)] public bool IsActive { get; set; } = true;
}
