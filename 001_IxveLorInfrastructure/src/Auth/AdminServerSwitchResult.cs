/*
 * Immutable pair of a server switch outcome and the target it concerns, returned by the switch and
 * return-to-production calls.
 */
namespace IxveLor.Infrastructure.Auth;

/// <summary>
/// Итог запроса переключения сервера (<see cref="AdminServerSwitchOutcome"/>).
/// </summary>
public sealed class AdminServerSwitchResult
{
    public AdminServerSwitchResult(AdminServerSwitchOutcome outcome, AdminServerTarget target)
    {
        Outcome = outcome;
        Target = target;
    }

    public AdminServerSwitchOutcome Outcome { get; }

    /// <summary>
    /// Holds the requested target even when the outcome is a revert, not the server the process
    /// ended on.
    /// </summary>
    public AdminServerTarget Target { get; }
}
