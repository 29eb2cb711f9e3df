/*
 * Derives a token's state from its revocation and expiry times and decides whether the token list
 * shows it.
 */
using System;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

public static class ApiTokenStatus
{
    public static ApiTokenState Of(DateTime? revokedAt, DateTime expiresAt, DateTime utcNow)
    {
        // Revocation wins, so a revoked token past its expiry is Revoked, not Expired.
        if (revokedAt is not null) return ApiTokenState.Revoked;
        return expiresAt <= utcNow ? ApiTokenState.Expired : ApiTokenState.Active;
    }

    public static bool ShownInList(DateTime? revokedAt, DateTime expiresAt, DateTime utcNow, bool showRevoked)
    {
        // Active and expired tokens are always shown; revoked ones only when showRevoked is set.
        return showRevoked || Of(revokedAt, expiresAt, utcNow) != ApiTokenState.Revoked;
    }
}
