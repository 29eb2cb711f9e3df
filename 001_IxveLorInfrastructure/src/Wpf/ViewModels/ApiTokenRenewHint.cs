/*
 * Tells whether a token may be renewed and classifies the expiry of the token it replaces, so
 * callers can choose a hint.
 */
using System;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

public static class ApiTokenRenewHint
{
    public enum ReplacedKind
    {
        NoDate,
        ActiveWithDate,
        AlreadyExpired
    }

    /// <summary>
    /// Expired tokens can still be renewed; only revoked ones cannot.
    /// </summary>
    public static bool CanRenew(ApiTokenState state) => state != ApiTokenState.Revoked;

    public static ReplacedKind Of(DateTime? replacedExpiresAt, DateTime utcNow)
    {
        if (replacedExpiresAt is null) return ReplacedKind.NoDate;
        // An expiry equal to utcNow counts as already expired.
        return replacedExpiresAt.Value > utcNow ? ReplacedKind.ActiveWithDate : ReplacedKind.AlreadyExpired;
    }
}
