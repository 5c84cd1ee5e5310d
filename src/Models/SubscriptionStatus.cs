/*
 * Subscription states, saved as their names through AppDbContext's string conversion.
 */
namespace DocImageSort.Api.Models;

public enum SubscriptionStatus
{
    Trial,
    Active,
    Grace,
    Cancelled,
    Expired
}
