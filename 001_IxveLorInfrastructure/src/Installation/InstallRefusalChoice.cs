/*
 * Maps an install refusal error code to the follow-up the UI offers. Codes match ordinally and
 * case-sensitively, and the platform-update and storage codes are checked before entitlement. Any
 * unrecognised code yields None. A missing entitlement offers a trial when one is available,
 * otherwise plans.
 */
using IxveLor.Infrastructure.Updates;

namespace IxveLor.Infrastructure.Installation;

public static class InstallRefusalChoice
{
    public const string NoEntitlementCode = "NO_ENTITLEMENT";
    public const string PlatformUpdateRequiredCode = "PLATFORM_UPDATE_REQUIRED";
    public const string StorageUnavailableCode = "STORAGE_UNAVAILABLE";

    /// <summary>
    /// Every probe result except NoneAvailable shows the button.
    /// </summary>
    public static bool OffersAppUpdateButton(AppUpdateProbe probe)
        => probe != AppUpdateProbe.NoneAvailable;

    public static bool IsMissingEntitlement(string errorCode)
        => string.Equals(errorCode, NoEntitlementCode, StringComparison.Ordinal);

    public static InstallRefusalOffer Decide(string errorCode, bool trialIsAvailable)
    {
        if (string.Equals(errorCode, PlatformUpdateRequiredCode, StringComparison.Ordinal))
            return InstallRefusalOffer.AppUpdate;
        if (string.Equals(errorCode, StorageUnavailableCode, StringComparison.Ordinal))
            return InstallRefusalOffer.Retry;
        if (!IsMissingEntitlement(errorCode))
            return InstallRefusalOffer.None;
        return trialIsAvailable ? InstallRefusalOffer.Trial : InstallRefusalOffer.Plans;
    }
}
