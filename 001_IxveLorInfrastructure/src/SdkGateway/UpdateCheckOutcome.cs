namespace IxveLor.Infrastructure.SdkGateway;

/// <summary>
/// How complete the panel's update check over the installed products was (see
/// <see cref="UpdateCheckOutcomeClassifier"/>); sent to the SDK through <see cref="UpdateCheckCompletenessMap"/>.
/// </summary>
public enum UpdateCheckOutcome
{
    Checked,
    Partial,
    AllFailed,
    NothingInstalled,
    Unknown,
}
