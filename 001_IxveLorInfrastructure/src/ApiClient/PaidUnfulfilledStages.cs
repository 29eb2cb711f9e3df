/*
 * String constants naming stages; each value equals its member name exactly.
 */
namespace IxveLor.Infrastructure.ApiClient;

public static class PaidUnfulfilledStages
{
    public const string ActivationRetrying = "ActivationRetrying";
    public const string NeedsHuman = "NeedsHuman";
    public const string AwaitingAutoRefund = "AwaitingAutoRefund";
    public const string OutcomeUnknown = "OutcomeUnknown";
}
