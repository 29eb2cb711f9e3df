/*
 * Works out the whole days left on a license from an optional expiry time, treating an unspecified
 * time kind as UTC.
 */
using System;

namespace Licensing;

internal static class ExpiryCalculator
{
    internal static int? CalculateDaysRemaining(int? fallbackDays, DateTime? expiresUtc, DateTime nowUtc)
    {
        if (!fallbackDays.HasValue)
        {
            return null;
        }

        if (!expiresUtc.HasValue)
        {
            return fallbackDays;
        }

        DateTime expires = expiresUtc.Value.Kind == DateTimeKind.Local ? expiresUtc.Value.ToUniversalTime() : expiresUtc.Value;
        TimeSpan remaining = expires - nowUtc;
        // Partial days round up, so 1.2 days left gives 2; an expiry at or before now gives 0.
        return remaining > TimeSpan.Zero ? (int)Math.Ceiling(remaining.TotalDays) : 0;
    }
}
