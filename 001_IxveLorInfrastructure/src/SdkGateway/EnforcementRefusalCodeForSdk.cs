namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// The enforcement refusal codes the gateway passes to the SDK (see the translation half in
/// AutoCadProductRecovery.cs).
/// </summary>
public static partial class EnforcementRefusalCodeForSdk
{
    public const string CommandNotPermitted = "COMMAND_NOT_PERMITTED";
    public const string SolveLimitExceeded = "SOLVE_LIMIT_EXCEEDED";
    public const string DesiredStateBlocked = "DESIRED_STATE_BLOCKED";
    public const string ProductBlockedByOtherApp = "PRODUCT_BLOCKED_BY_OTHER_APP";

    /// <summary>The same code the SDK and the catalogue use for a blocked product.</summary>
    public const string ProductBlocked = "PRODUCT_BLOCKED";

    public const string OtherAppHeld = "OTHER_APP_HELD";
}
