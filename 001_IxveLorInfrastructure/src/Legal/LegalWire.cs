using IxveLor.Contracts.Legal;
using IxveLor.Infrastructure.CloudSettings;

namespace IxveLor.Infrastructure.Legal;

/// <summary>
/// Wire words of the legal sync: decision kinds and sources, result and binding statuses, studio
/// telemetry states, and the usage slots a decision covers.
/// </summary>
public static class LegalWire
{
    /// <summary>A signed-in session in session.json.</summary>
    public const string SessionStateLoggedIn = ScopeNames.StateActive;

    /// <summary>
    /// Decision kinds. The panel's telemetry yes/no are the telemetry choices an acceptance sends
    /// (the gate hands <see cref="AgreementText.TelemetryChoiceDeclined"/> in as the "not now").
    /// </summary>
    public const string RowKindUserPanelAccepted = AgreementText.TelemetryChoiceGranted;
    public const string RowKindUserPanelNotNow = AgreementText.TelemetryChoiceDeclined;
    public const string RowKindAgreementAccepted = "AgreementAccepted";

    /// <summary>Who decided: the panel itself, a signed-in user through the SDK, or nobody signed in.</summary>
    public const string RowSourceClient = "Client";
    public const string RowSourceUser = "User";
    public const string RowSourceAnonymous = "Anonymous";

    public const string DecisionStatusRejected = "Rejected";

    /// <summary>Bindings resolve statuses (the same answer the cloud-settings engine reads).</summary>
    public const string BindingStatusResolved = CloudSettingsBindingStatus.Bound;
    public const string BindingStatusUnknown = CloudSettingsBindingStatus.NotFound;

    /// <summary>Studio telemetry states of the overview.</summary>
    public const string TelemetryStateUndecided = AgreementText.TelemetryStateNotAsked;
    public const string TelemetryStateDeclined = AgreementText.TelemetryStateRevoked;
    public const string TelemetryStatePending = "Pending";

    /// <summary>Usage slots (see <see cref="Telemetry.UsageFiles.UserSlots"/>): "u-" + user id, or the anonymous one.</summary>
    public const string UsageClaimUserPrefix = "u-";
    public const string UsageClaimGuidFormat = "N";
    public const string UsageClaimAnonymous = "u-none";
}
