/*
 * Reconciles product installations found on disk with the server's record for a registered
 * machine, and logs which machines the server lists for the user. SyncAsync scans through the
 * detector and maps each installation into a request. It sends the request through the
 * installation API client, then logs counts of synced and conflicting entries and may show a
 * version-mismatch warning. LogMachineRowsAsync checks whether a given machine id appears among
 * the user's machines. Both methods record exceptions through the failure funnel instead of
 * rethrowing them.
 */
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Configuration;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Installation.Attempts;
using IxveLor.Infrastructure.Installation.Detection;
using IxveLor.Infrastructure.Installation.Models;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Wpf;
using System.IO;
using System.Windows;

namespace Syberio.Commands.User.Library;

public sealed class LibraryDiskSync
{
    private readonly InstallationDetector _detector;
    private readonly InstallationApiClient _installClient;

    public LibraryDiskSync(InstallationDetector detector, InstallationApiClient installClient)
    {
        _detector = detector;
        _installClient = installClient;
    }

    private static LocalizationService Localization => LocalizationService.Instance;

    public async Task SyncAsync(MachineRegistrationResult registration)
    {
        // Without a registered machine there is no machine id to sync against, so the scan and the
        // server call are both skipped.
        if (_detector is null || _installClient is null || registration is null || !registration.IsRegistered)
            return;

        Guid machineId = registration.MachineId;

        try
        {
            List<LocalInstallation> localInstallations;
            try
            {
                localInstallations = await _detector.ScanInstalledProductsAsync(CancellationToken.None);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                var scanLog = LoggerFactory.Default.CreateLogger(Constants.CategoryName);
                scanLog.Warning($"{Constants.LocalScanFailed}{Constants.LocalScanSkipped}{ex.GetType().Name}{Constants.CatalogResolvedSlowMessage}{ex.Message}{Constants.Reconciled2}", null);
                return;
            }

            // An empty scan sends nothing, so the server is never asked to reconcile against an
            // empty list.
            if (localInstallations.Count == 0)
                return;

            // Each local installation becomes one entry: a null version becomes
            // Constants.UnknownVersion, the distribution type is sent as its enum name, and the
            // install path goes through InstallAttemptFolder.Alias first.
            var request = new SyncInstallationsRequest
            {
                MachineId = machineId,
                LocalInstallations = localInstallations.Select(c => new LocalInstallationInfo
                {
                    ProductSlug = c.ProductSlug,
                    Version = c.Version ?? Constants.UnknownVersion,
                    DistributionType = c.DistributionType.ToString(),
                    InstallPath = InstallAttemptFolder.Alias(c.InstallPath)
                }).ToList()
            };

            var response = await _installClient.SyncInstallationsAsync(request);
            if (response.IsSuccess && response.Data is not null)
            {
                // Only synced entries whose Action equals Constants.Trusted under an ordinal
                // comparison are counted, and a null list counts as 0; with 3 synced entries, 2 of
                // them trusted, the log shows 3 updated and 2 trusted.
                int synced = response.Data.Synced?.Count(c => string.Equals(c.Action, Constants.Trusted, StringComparison.Ordinal)) ?? 0;
                var log = LoggerFactory.Default.CreateLogger(Constants.CategoryName);
                // Conflicts are split by ConflictType into two counts, and a conflict of any other
                // type is counted in neither.
                int conflicts = response.Data.Conflicts?.Count(c => c.ConflictType == Constants.UnknownInstallationVersion) ?? 0;
                int cloudLibraryToAdopt = response.Data.Conflicts?.Count(c => c.ConflictType == Constants.UnmanagedInstallationMetadata) ?? 0;
                log.Info($"{Constants.Reconciled}{machineId}{Constants.StartupTimingMethodSeparator}{localInstallations.Count}{Constants.StartupTimingDetailSeparator}{Constants.Updated}{response.Data.Synced?.Count ?? 0}{Constants.TrustedLabel}{synced}{Constants.StartupTimingMethodEnd}{Constants.Conflicts}{conflicts}{Constants.StartupTimingDetailSeparator}{Constants.Conflicts2}{cloudLibraryToAdopt}");

                var versionDifferences = InstallationSyncNotice.VersionDifferences(response.Data.Synced);
                _ = InstallationSyncNotice.Unregistered(response.Data.Conflicts).Count;
                if (versionDifferences.Count > 0)
                {
                    // Each difference is formatted with its slug, local version and server version
                    // through the localized template, and the results are joined into one string
                    // for the message.
                    string productNames = string.Join(Constants.CommaLiteral, versionDifferences.Select(c => string.Format(Localization[Constants.VersionDifferenceItem], c.ProductSlug, c.LocalVersion, c.ServerVersion)));
                    // The dialog appears only while suppression is off; ticking the checkbox
                    // persists the setting, so later syncs skip the dialog but still build the
                    // message text.
                    if (!UserSettingsStorage.Instance.GetSettings().SuppressVersionMismatchWarning)
                    {
                        ThemedMessageDialog.ShowWithCheckbox(string.Format(Localization[Constants.VersionMismatchMessage], productNames), Localization[Constants.VersionMismatchTitle], Localization[Constants.DontShowAgain], out bool dontShowAgain, MessageBoxButton.OK, MessageBoxImage.Warning, null, null);
                        if (dontShowAgain)
                        {
                            UserSettingsStorage.Instance.UpdateSetting(c => c.SuppressVersionMismatchWarning = true);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Failures from the API call, logging or the dialog are recorded rather than thrown,
            // so an awaiting caller never sees them.
            FailureFunnel.Record(ex, Constants.ExceptionTypeName, Constants.ExceptionCommandName, route: null);
        }
    }

    public async Task LogMachineRowsAsync(Guid machineId)
    {
        var log = LoggerFactory.Default.CreateLogger(Constants.CategoryName);
        if (_installClient is null)
            return;

        try
        {
            var response = await _installClient.GetUserMachinesAsync(System.Threading.CancellationToken.None);
            if (!response.IsSuccess || response.Data is null)
            {
                // A failed or empty response logs the error code, or a fallback constant when the
                // code is null, and stops there.
                log.Info($"{Constants.ErrorWhenCapable}{response.ErrorCode ?? Constants.CapableVulkanError}{Constants.Reconciled2}");
                return;
            }
            // found is true when any returned row has the same machine id, and every returned id
            // is listed in the log line after it.
            bool found = response.Data.Any(c => c.MachineId == machineId);
            log.Info($"{Constants.RegisteredSearchingInvalidCommand}{response.Data.Count}{Constants.Machines}{machineId}{Constants.StartupTimingDetailSeparator}{Constants.ConnectionStartedMessage}{found}{Constants.Machines2}{string.Join(Constants.StartupTimingDetailSeparator, response.Data.Select(c => c.MachineId))}{Constants.MachineEnd}");
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, Constants.SyncMachineDiagPath, Constants.ExceptionCommandName, route: null);
            log.Info($"{Constants.Exception}{ex.GetType().Name}{Constants.CatalogResolvedSlowMessage}{ex.Message}{Constants.Reconciled2}");
        }
    }
}
