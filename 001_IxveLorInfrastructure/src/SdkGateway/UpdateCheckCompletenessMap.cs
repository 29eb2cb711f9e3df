using IxveLor.Contracts.Licensing;

namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// Total maps from the host-owned <see cref="UpdateCheckOutcome"/>
/// to the WIRE <see cref="UpdateCheckCompleteness"/> — the SOLE host→wire
/// translation point for the <c>/licensing/updates/status</c> report.
/// No enum is shared between the host and the server.
/// </summary>
public static class UpdateCheckCompletenessMap
{
    /// <summary>
    /// Every defined member maps one to one; a value outside the enum, such as a cast integer,
    /// throws instead of falling back to Unknown.
    /// </summary>
    public static UpdateCheckCompleteness ToWire(UpdateCheckOutcome outcome) => outcome switch
    {
        UpdateCheckOutcome.Checked => UpdateCheckCompleteness.Checked,
        UpdateCheckOutcome.Partial => UpdateCheckCompleteness.Partial,
        UpdateCheckOutcome.AllFailed => UpdateCheckCompleteness.AllFailed,
        UpdateCheckOutcome.NothingInstalled => UpdateCheckCompleteness.NothingInstalled,
        UpdateCheckOutcome.Unknown => UpdateCheckCompleteness.Unknown,
        _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, null),
    };

    /// <summary>
    /// Client-side belt over the server drop-on-anything-else: only
    /// <see cref="UpdateCheckOutcome.Checked"/> may carry a check stamp.
    /// </summary>
    public static bool AllowsCheckedAtStamp(UpdateCheckOutcome outcome)
        => outcome == UpdateCheckOutcome.Checked;
}
