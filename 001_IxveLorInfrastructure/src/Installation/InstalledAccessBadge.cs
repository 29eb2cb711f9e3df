/*
 * Decides whether an installed product's badge should warn about seat or machine access, and which
 * request button to show. WouldBeGreen checks the license, and Parse turns the access name into a
 * state. Decide combines both into a verdict, and RequestAction picks the action from that
 * verdict.
 */
using IxveLor.Infrastructure.ApiClient;

namespace IxveLor.Infrastructure.Installation;

public static class InstalledAccessBadge
{
    /// <summary>
    /// The leading-letter check rejects numeric strings that Enum.TryParse would accept. IsDefined
    /// rejects combined values. Anything else becomes Unknown.
    /// </summary>
    public static InstalledAccessState Parse(string? name)
        => !string.IsNullOrWhiteSpace(name)
           && char.IsLetter(name[0])
           && Enum.TryParse(name, ignoreCase: false, out InstalledAccessState s)
           && Enum.IsDefined(typeof(InstalledAccessState), s)
               ? s
               : InstalledAccessState.Unknown;

    /// <summary>
    /// A null ExpiresAt means no hard expiry. A trial is green only when it has no trial expiry.
    /// </summary>
    public static bool WouldBeGreen(LicenseInfoDto? license, bool? isProductBlocked, DateTime utcNow)
        => license is not null
           && isProductBlocked != true
           && (license.ExpiresAt is not { } hardExpiry || hardExpiry >= utcNow)
           && (!license.IsTrial || license.TrialExpiresAt is null);

    /// <summary>
    /// HeldElsewhere offers a transfer even to seat managers. Other verdicts offer a request only
    /// to users who cannot manage seats.
    /// </summary>
    public static InstalledAccessRequestAction RequestAction(InstalledAccessBadgeVerdict verdict, bool canManageSeats)
    {
        if (verdict == InstalledAccessBadgeVerdict.HeldElsewhere)
            return InstalledAccessRequestAction.TransferHere;
        if (canManageSeats)
            return InstalledAccessRequestAction.None;
        return verdict switch
        {
            InstalledAccessBadgeVerdict.NotAssigned => InstalledAccessRequestAction.RequestSeat,
            InstalledAccessBadgeVerdict.NotBound    => InstalledAccessRequestAction.RequestMachineBind,
            _                                       => InstalledAccessRequestAction.None,
        };
    }

    public static InstalledAccessBadgeVerdict Decide(bool wouldBeGreen, InstalledAccessState access)
    {
        if (!wouldBeGreen)
            return InstalledAccessBadgeVerdict.Unchanged;

        return access switch
        {
            InstalledAccessState.Ok                 => InstalledAccessBadgeVerdict.Unchanged,
            InstalledAccessState.UserNotAssigned    => InstalledAccessBadgeVerdict.NotAssigned,
            InstalledAccessState.MachineNotBound    => InstalledAccessBadgeVerdict.NotBound,
            InstalledAccessState.HeldByOtherMachine => InstalledAccessBadgeVerdict.HeldElsewhere,
            _                                       => InstalledAccessBadgeVerdict.NotConfirmed,
        };
    }
}
