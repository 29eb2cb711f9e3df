using System.Collections.Generic;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Wpf;

namespace Syberio.Commands.User
{
    // The pure core behind the updates badge: an unavailable client, an unregistered machine or a failed
    // update listing is "unknown", never a zero; only a successful listing yields a known count.
    public static class UpdatesBadgeDecision
    {
        /// <summary>
        /// Checks run in a fixed order and the first failure wins, so a missing client is reported
        /// even when the machine and listing are also absent. A non-null reason always means the
        /// outcome is unknown.
        /// </summary>
        public static (NotificationBadgeOutcome, string) Decide(bool clientAvailable, MachineRegistrationResult machine, InstallationResult<List<ProductUpdateDto>> updates)
        {
            if (!clientAvailable)
            {
                return (Unknown(), "installation API client is not registered");
            }
            if (machine is null || !machine.IsRegistered)
            {
                // A null result means registration never ran; otherwise the outcome and detail go
                // into the reason so the log says why.
                var registration = machine is null ? "registration was not attempted" : $"{machine.Outcome}: {machine.Detail}";
                return (Unknown(), "machine is not registered (" + registration + ")");
            }
            if (updates is null || !updates.IsSuccess || updates.Data == null)
            {
                // A null listing means no request was made, which differs from a request that
                // failed with an error code.
                var failure = updates is null ? "request was not made" : updates.ErrorCode + ": " + updates.ErrorMessage;
                return (Unknown(), "update list not retrieved (" + failure + ")");
            }
            // Only this path yields a known count and a null reason; an empty list gives a known
            // zero.
            return (NotificationBadgeOutcome.From(new[] { (true, updates.Data.Count) }), null);
        }

        public static NotificationBadgeOutcome Unknown()
        {
            // The false flag marks the count as unknown, so the 0 carried with it is never shown
            // as a real zero.
            return NotificationBadgeOutcome.From(new[] { (false, 0) });
        }
    }
}
