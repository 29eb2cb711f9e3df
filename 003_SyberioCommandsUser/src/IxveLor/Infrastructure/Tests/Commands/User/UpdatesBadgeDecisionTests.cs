/*
 * Checks each path through UpdatesBadgeDecision.Decide in the order it tests its inputs: client
 * availability, machine registration, then the update listing. The first three failure cases must
 * come out as the Unknown state with a non-null reason, while a successful listing produces
 * KnownZero or Nonzero from the length of the returned list and no reason.
 */
using Syberio.Commands.User;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Wpf;
using Xunit;

namespace IxveLor.Infrastructure.Tests.Commands.User
{
    // P4-11 — the badge must distinguish "unknown" from a real zero. `UpdatesBadgeDecision` is the pure
    // core behind the updates badge: it returns a NotificationBadgeOutcome and a reason instead of
    // writing to a badge window.
    public class UpdatesBadgeDecisionTests
    {
        [Fact]
        public void Unregistered_machine_is_unknown_not_zero()
        {
            // The client is available, so this reaches the registration check; the test expects
            // NotApplicable to count as not registered, which yields the "machine is not
            // registered" reason.
            var (outcome, reason) = UpdatesBadgeDecision.Decide(true, MachineRegistrationResult.NotApplicable, null);

            Assert.Equal(NotificationBadgeState.Unknown, outcome.State);
            Assert.NotNull(reason);
        }

        [Fact]
        public void Missing_client_is_unknown_not_zero()
        {
            // With the client unavailable the first check returns at once, so neither the machine
            // nor the null listing is inspected.
            var (outcome, reason) = UpdatesBadgeDecision.Decide(false, MachineRegistrationResult.NotApplicable, null);

            Assert.Equal(NotificationBadgeState.Unknown, outcome.State);
            Assert.NotNull(reason);
        }

        [Fact]
        public void Failed_update_listing_is_unknown_not_zero()
        {
            // Built as a registered machine so the decision gets past the registration check and
            // reaches the listing.
            var machine = new MachineRegistrationResult { Outcome = MachineRegistrationOutcome.Registered, MachineId = System.Guid.NewGuid() };
            // IsSuccess is left at its default, so the listing counts as failed; the reason wraps
            // ErrorCode + ": " + ErrorMessage inside "update list not retrieved (...)", which is
            // why it contains the network code.
            var failed = new InstallationResult<System.Collections.Generic.List<ProductUpdateDto>>
            {
                StatusCode = 0,
                ErrorCode = TransportFailure.NetworkErrorCode,
                ErrorMessage = "offline"
            };

            var (outcome, reason) = UpdatesBadgeDecision.Decide(true, machine, failed);

            Assert.Equal(NotificationBadgeState.Unknown, outcome.State);
            Assert.Contains(TransportFailure.NetworkErrorCode, reason!);
        }

        [Fact]
        public void Zero_pending_updates_on_a_successful_listing_is_a_real_known_zero()
        {
            var machine = new MachineRegistrationResult { Outcome = MachineRegistrationOutcome.Registered, MachineId = System.Guid.NewGuid() };
            // A successful listing with an empty Data list is passed on as a known entry with
            // count 0, so the badge shows a real zero and no reason is returned.
            var ok = new InstallationResult<System.Collections.Generic.List<ProductUpdateDto>>
            {
                IsSuccess = true,
                StatusCode = 200,
                Data = new System.Collections.Generic.List<ProductUpdateDto>()
            };

            var (outcome, reason) = UpdatesBadgeDecision.Decide(true, machine, ok);

            Assert.Equal(NotificationBadgeState.KnownZero, outcome.State);
            Assert.False(outcome.IsNonzero);
            Assert.Null(reason);
        }

        [Fact]
        public void Pending_updates_on_a_successful_listing_are_a_nonzero_count()
        {
            var machine = new MachineRegistrationResult { Outcome = MachineRegistrationOutcome.Registered, MachineId = System.Guid.NewGuid() };
            // Two entries give a known count of 2, which the outcome reports as Nonzero with Count
            // 2.
            var ok = new InstallationResult<System.Collections.Generic.List<ProductUpdateDto>>
            {
                IsSuccess = true,
                StatusCode = 200,
                Data = new System.Collections.Generic.List<ProductUpdateDto> { new ProductUpdateDto(), new ProductUpdateDto() }
            };

            var (outcome, reason) = UpdatesBadgeDecision.Decide(true, machine, ok);

            Assert.Equal(NotificationBadgeState.Nonzero, outcome.State);
            Assert.Equal(2, outcome.Count);
            Assert.Null(reason);
        }
    }
}
