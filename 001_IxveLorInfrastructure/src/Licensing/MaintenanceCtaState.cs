/*
 * Maintenance states: never bought, expired, or active near or far expiry.
 */
namespace IxveLor.Infrastructure.Licensing;

public enum MaintenanceCtaState
{
    NeverPurchased,
    Expired,
    ActiveFarFromExpiry,
    ActiveNearExpiry,
}
