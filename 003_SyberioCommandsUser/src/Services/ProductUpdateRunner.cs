/*
 * Updates one installed product through one of two channels. Products whose distribution type is
 * "MsiPackage" get a download URL from the install API, run the MSI installer, then report the
 * update and confirm the download to the server. All other products run the plugin installer
 * against a release id. Every dialog, AutoCAD check and installer window goes through the
 * ProductUpdateSeams delegates; ForWindow wires these to WPF dialogs. The inBatch flag skips the
 * AutoCAD check and the per-product result dialogs, so the caller gets reasons back instead. A
 * refusal dialog can run the attempt again: its retry callback sets a flag, and the loop repeats.
 */
using System;
using System.Threading.Tasks;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Installation.Attempts;
using IxveLor.Infrastructure.Installation.Msi;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Helpers;
using IxveLor.Infrastructure.Wpf.Views;

namespace Syberio.Commands.User.Services
{
    public sealed class ProductUpdateRunner
    {
        /// <summary>
        /// Error code for a user who leaves AutoCAD open before a bundle update; UpdateBundleAsync
        /// returns the same literal text when EnsureAutoCadClosed yields false.
        /// </summary>
        public const string AutoCadOpenDeclinedCode = "AUTOCAD_OPEN_DECLINED";

        /// <summary>
        /// May be null; UpdateBundleAsync then returns a failure with no reason before any dialog
        /// is shown.
        /// </summary>
        private readonly PluginInstaller _installer;
        private readonly MsiInstallationService _msi;
        /// <summary>
        /// Together with _msi, must be non-null for the MSI path; otherwise RunAsync and
        /// UpdateMsiProductAsync fail without a message.
        /// </summary>
        private readonly InstallationApiClient _install;
        private readonly PendingOperationQueue _queue;
        private readonly Guid _machineId;
        /// <summary>
        /// Holds every UI and installer-run delegate the update paths call. It is the only
        /// dependency the constructor rejects when null.
        /// </summary>
        private readonly ProductUpdateSeams _seams;

        public ProductUpdateRunner(
            PluginInstaller installer,
            MsiInstallationService msiService,
            InstallationApiClient installClient,
            PendingOperationQueue pendingQueue,
            Guid machineId,
            ProductUpdateSeams seams)
        {
            _installer = installer;
            _msi = msiService;
            _install = installClient;
            _queue = pendingQueue;
            _machineId = machineId;
            _seams = seams ?? throw new ArgumentNullException(nameof(seams));
        }

        /// <summary>
        /// Reads the shared localization instance on each call, so strings follow the current
        /// language at the moment they are shown.
        /// </summary>
        private static LocalizationService L() => LocalizationService.Instance;

        /// <summary>
        /// Builds a runner whose seams show themed WPF dialogs. owner is a function that runs each
        /// time an installer starts, so the installer window gets the owner current at that moment.
        /// The bundle delegate reads AvailableReleaseId with .Value; UpdateBundleAsync checks it
        /// for null before calling the delegate.
        /// </summary>
        public static ProductUpdateRunner ForWindow(
            Func<System.Windows.Window> owner,
            PluginInstaller installer,
            MsiInstallationService msiService,
            InstallationApiClient installClient,
            PendingOperationQueue pendingQueue,
            Guid machineId,
            Func<string, string, string, Guid, string, Func<Task>, Task<bool>> showRefusalWithChoices)
        {
            // Only owner is checked here; the other arguments go to the constructor unchecked,
            // where only the seams object is rejected when null.
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            return new ProductUpdateRunner(installer, msiService, installClient, pendingQueue, machineId, new ProductUpdateSeams
            {
                ShowRefusalWithChoices = showRefusalWithChoices,
                ShowRefusal = (message, title) => ThemedMessageDialog.Show(message, title,
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error),
                ShowInformation = (message, title) => ThemedMessageDialog.Show(message, title,
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information),
                ShowCancelled = () => PageHelpers.ShowOperationCancelled("Update cancelled"),
                EnsureAutoCadClosed = name => AutoCadCloseGate.ForWindow(null).EnsureClosedAsync(
                    name, L().GetString("Msg_AutoCadOpenBlocksUpdate", name), L()["Msg_AutoCadOpenTitle"]),
                RunMsiWithWindow = (msiRequest, name) =>
                    InstallerOperations.UpdateAsync(msiService, owner(), name, msiRequest),
                RunBundleWithWindow = (target, name) =>
                    InstallerOperations.UpdateAsync(installer, owner(), name,
                        target.ProductId, target.InstallationId, target.AvailableReleaseId!.Value,
                        machineId, target.ProductSlug),
            });
        }

        /// <summary>Routes to the correct update channel.</summary>
        public async Task<ProductUpdateOutcome> RunAsync(ProductUpdateTarget product, bool inBatch = false, string? windowName = null)
        {
            // A null distribution type is not "MsiPackage", so such a product takes the bundle
            // path.
            if (product == null) throw new ArgumentNullException(nameof(product));

            if (IsWindowsInstaller(product.DistributionType))
            {
                if (_msi == null || _install == null)
                    return ProductUpdateOutcome.Failed(null, null);

                var (success, message, errorCode) = await UpdateMsiProductAsync(product, inBatch);
                // On success the reported version is the target's AvailableVersion, not the
                // version the server returned, and the third argument is true only on this MSI
                // path.
                return success
                    ? ProductUpdateOutcome.Updated(false, product.AvailableVersion, true)
                    : ProductUpdateOutcome.Failed(message, errorCode);
            }

            // Without a windowName the product name titles the installer window.
            return await UpdateBundleAsync(product, inBatch, windowName ?? product.ProductName);
        }

        /// <summary>
        /// For example, version "2.1" fills Msg_UpdatedProduct with the name and "2.1"; a null or
        /// whitespace version uses the variant without a version.
        /// </summary>
        public static string UpdatedText(string productName, string? version) =>
            !string.IsNullOrWhiteSpace(version)
                ? string.Format(L()["Msg_UpdatedProduct"], productName, version)
                : string.Format(L()["Msg_UpdatedProductNoVersion"], productName);

        /// <summary>
        /// Ordinal, case-insensitive match, so "msipackage" also selects the MSI channel.
        /// </summary>
        public static bool IsWindowsInstaller(string? distributionType) =>
            string.Equals(distributionType, "MsiPackage", StringComparison.OrdinalIgnoreCase);

        private async Task<ProductUpdateOutcome> UpdateBundleAsync(ProductUpdateTarget product, bool inBatch, string windowName)
        {
            if (_installer == null || product.AvailableReleaseId == null)
                return ProductUpdateOutcome.Failed(null, null);

            // In batch mode no AutoCAD check is made here.
            if (!inBatch)
            {
                bool closed = await _seams.EnsureAutoCadClosed(product.ProductName);
                if (!closed)
                {
                    return ProductUpdateOutcome.Cancelled("AUTOCAD_OPEN_DECLINED");
                }
            }

            // The loop repeats only after the refusal dialog has invoked its retry callback; every
            // other branch returns.
            while (true)
            {
                // A null result counts as a failure with null error code and message.
                LocalInstallResult? r = await _seams.RunBundleWithWindow(product, windowName);

                if (r != null && r.IsSuccess)
                {
                    // Only an explicit AlreadyCurrent true gives the up-to-date message, showing
                    // the returned version or "-" when it is missing.
                    bool alreadyCurrent = r.Data?.AlreadyCurrent == true;
                    if (!inBatch)
                    {
                        _seams.ShowInformation(
                            alreadyCurrent
                                ? L().GetString("Msg_AlreadyUpToDate", r.Data?.Version ?? "-")
                                : UpdatedText(product.ProductName, r.Data?.Version),
                            alreadyCurrent ? L()["Msg_AlreadyUpToDateTitle"] : L()["Msg_UpdateCompleted"]);
                    }

                    return ProductUpdateOutcome.Updated(alreadyCurrent, r.Data?.Version, false);
                }

                // Cancellation is tested before refusal handling, so a user cancel shows the
                // cancelled notice rather than an error dialog and returns Cancelled with its
                // code.
                if (InstallFailure.IsUserCancellation(r?.ErrorCode))
                {
                    if (!inBatch)
                    {
                        _seams.ShowCancelled();
                    }

                    return ProductUpdateOutcome.Cancelled(r?.ErrorCode);
                }

                // The reason is built from the error code and message once and is used by both the
                // batch and the interactive failure returns.
                string refusal = BulkOperationRunner.FailureReason(r?.ErrorCode, r?.ErrorMessage);

                if (inBatch)
                {
                    return ProductUpdateOutcome.Failed(refusal, r?.ErrorCode);
                }

                string refusalMessage = string.Format(L()["Msg_UpdateInstallerError"], r?.ErrorMessage);
                // retry is what the dialog returns; retried becomes true only if the dialog
                // invokes the callback. Only retried decides whether the loop runs again. For
                // example, a dialog that returns true without calling the callback still ends in
                // Failed.
                bool retried = false;
                bool retry = await _seams.ShowRefusalWithChoices(
                    r?.ErrorCode,
                    refusalMessage,
                    L()["Msg_UpdateCannotProceedTitle"],
                    product.ProductId,
                    product.ProductName,
                    () => { retried = true; return Task.CompletedTask; });
                // When the choices dialog returns false, a plain refusal dialog with the same
                // message follows it.
                if (!retry)
                {
                    _seams.ShowRefusal(refusalMessage, L()["Msg_UpdateCannotProceedTitle"]);
                }

                if (!retried)
                {
                    return ProductUpdateOutcome.Failed(refusal, r?.ErrorCode);
                }
            }
        }

        /// <summary>
        /// Expects AvailableReleaseId to have a value, since it is read with .Value and not
        /// checked. Returns (success, message, errorCode); both strings are null on success.
        /// </summary>
        public async Task<(bool success, string? message, string? errorCode)> UpdateMsiProductAsync(
            ProductUpdateTarget product,
            bool inBatch = false)
        {
            if (_msi == null || _install == null)
                return (false, null, null);

            while (true)
            {
                // Each pass, including each retry, asks the server again for a fresh download URL.
                var download = await _install.GetDownloadUrlAsync(product.AvailableReleaseId!.Value, _machineId);

                if (!download.IsSuccess || download.Data == null)
                {
                    // An empty server message is replaced by the generic Msg_ServerLackUpdate
                    // text; otherwise the message is wrapped in the installer-error format.
                    var serverMessage = string.IsNullOrWhiteSpace(download.ErrorMessage)
                        ? L()["Msg_ServerLackUpdate"]
                        : string.Format(L()["Msg_UpdateInstallerError"], download.ErrorMessage);

                    // Records the refused download attempt, tagged with the slug and release id,
                    // before any dialog is shown.
                    InstallAttempts.Begin("PRODUCT-UPDATE-DOWNLOAD", product.ProductSlug, product.AvailableReleaseId, "MsiPackage")
                        .Refused(download.ErrorCode);

                    bool retried = false;
                    bool retry = false;

                    // The choices dialog is offered only in batch mode and only for the exact
                    // codes PAYMENT_REQUIRED or LICENSE_REQUIRED. In every other case the plain
                    // refusal is shown, in batch mode too.
                    bool isPaymentOrLicense = inBatch &&
                        (string.Equals(download.ErrorCode, "PAYMENT_REQUIRED", StringComparison.Ordinal) ||
                         string.Equals(download.ErrorCode, "LICENSE_REQUIRED", StringComparison.Ordinal));

                    if (isPaymentOrLicense)
                    {
                        retry = await _seams.ShowRefusalWithChoices(
                            download.ErrorCode,
                            serverMessage,
                            L()["Msg_UpdateCannotProceedTitle"],
                            product.ProductId,
                            product.ProductName,
                            () => { retried = true; return Task.CompletedTask; });
                    }

                    if (!retry)
                    {
                        _seams.ShowRefusal(serverMessage, L()["Msg_UpdateCannotProceedTitle"]);
                    }

                    // As in the bundle path, the download is retried only if the dialog's callback
                    // ran.
                    if (!retried)
                    {
                        return (false, BulkOperationRunner.FailureReason(download.ErrorCode, serverMessage), download.ErrorCode);
                    }
                    continue;
                }

                // Version falls back from the downloaded version to AvailableVersion to "-".
                // UpgradeCode and ProductCode prefer the values already known for the installed
                // product over the server's.
                var updateRequest = new MsiUpdateRequest
                {
                    ProductId = product.ProductId,
                    ProductSlug = product.ProductSlug,
                    ProductName = product.ProductName,
                    Version = download.Data.Version ?? product.AvailableVersion ?? "-",
                    DownloadUrl = download.Data.DownloadUrl,
                    FileName = download.Data.FileName,
                    FileSize = download.Data.FileSize,
                    Checksum = download.Data.Checksum,
                    ReleaseId = product.AvailableReleaseId!.Value,
                    MachineId = _machineId,
                    UpgradeCode = product.UpgradeCode ?? download.Data.UpgradeCode,
                    ProductCode = product.ProductCode ?? download.Data.ProductCode,
                    InstallationId = product.InstallationId,
                    CurrentVersion = product.InstalledVersion
                };

                var result = await _seams.RunMsiWithWindow(updateRequest, product.ProductName);

                if (result.IsSuccess)
                {
                    // Copies the values into locals before the lambdas below capture them.
                    var installationId = product.InstallationId;
                    var productReleaseId = product.AvailableReleaseId!.Value;

                    // Notify and confirm, with the pending-operation queue as fallback.
                    await ServerNotification.SendOrDeferAsync(
                        () => _install.UpdateInstallationAsync(new UpdateInstallationRequest
                        {
                            InstallationId = installationId,
                            NewReleaseId = productReleaseId,
                            NewVersion = download.Data.Version
                        }),
                        new PendingOperation
                        {
                            Type = PendingOperationType.Update,
                            CreatedAtUtc = DateTime.UtcNow,
                            InstallationId = installationId,
                            NewReleaseId = productReleaseId,
                            NewVersion = download.Data.Version
                        },
                        _queue);

                    // The download confirmation is sent only after the update report has been
                    // awaited, so both finish before the method returns.
                    await ServerNotification.SendOrDeferAsync(
                        () => _install.ConfirmDownloadAsync(download.Data.DownloadId),
                        new PendingOperation
                        {
                            Type = PendingOperationType.ConfirmDownload,
                            CreatedAtUtc = DateTime.UtcNow,
                            DownloadId = download.Data.DownloadId
                        },
                        _queue);
                }

                // Failure dialogs appear only outside batch mode; a cancellation gets the
                // cancelled notice instead of the error dialog.
                if (!result.IsSuccess && !inBatch)
                {
                    if (IxveLor.Infrastructure.Installation.InstallFailure.IsUserCancellation(result.ErrorCode))
                    {
                        _seams.ShowCancelled();
                    }
                    else
                    {
                        _seams.ShowRefusal(
                            string.Format(L()["Msg_UpdateInstallerError"], result.ErrorMessage ?? "-"),
                            L()["Msg_UpdateCannotProceedTitle"]);
                    }
                }

                // Only the download refusal path loops, so a finished installer run always returns
                // here. A failure message falls back from the error message to the error code, and
                // last to the key text "Msg_UpdateCannotProceedTitle" itself, unlocalized.
                return (
                    result.IsSuccess,
                    result.IsSuccess ? null : (result.ErrorMessage ?? result.ErrorCode ?? "Msg_UpdateCannotProceedTitle"),
                    result.IsSuccess ? null : result.ErrorCode);
            }
        }
    }
}
