/*
 * Maps an uninstall error code and an optional installer exit code to the localization key of the
 * message shown.
 */
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Installation.Msi;

public static class MsiUninstallErrorText
{
    public const string StillRegisteredErrorCode = "MSI_STILL_REGISTERED";

    public static string KeyFor(string errorCode, int? exitCode)
    {
        // Cancellation is checked first, so it beats every other code; a null exit code, or one
        // not listed below, falls back to the not-removed message.
        if (InstallFailure.IsUserCancellation(errorCode) || exitCode == 1602)
            return LocalizationKeys.Msi.ErrorCancelled;
        if (errorCode == StillRegisteredErrorCode)
            return LocalizationKeys.Msi.ErrorUninstallNotRemoved;
        return exitCode switch
        {
            1603 => LocalizationKeys.Msi.ErrorUninstallFailed,
            1605 => LocalizationKeys.Msi.ErrorUninstallCleanupNotSupported,
            1618 => LocalizationKeys.Msi.ErrorUninstallRetryLater,
            _ => LocalizationKeys.Msi.ErrorUninstallNotRemoved,
        };
    }
}
