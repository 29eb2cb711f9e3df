using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Installation.Msi;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Helpers;
using IxveLor.Infrastructure.Wpf.Views;

namespace Syberio.Commands.User.Services
{
    // The post-login install caller (P4-3). It resolves a product's actual current release
    // (GetProductByIdAsync → first of Releases) instead of using the card's ProductId as a release id —
    // the card id is a product id, not a release id. An MSI-distributed product goes through the
    // MSI service instead of the machine installer; if the product has no published release there is no
    // file to install, so that is reported, not papered over.
    public sealed class ProductInstallRunner
    {
        private readonly CatalogApiClient catalogClient;
        private readonly InstallationApiClient installClient;
        private readonly MsiInstallationService msiService;
        private readonly PendingOperationQueue pendingQueue;
        private readonly Func<PluginInstaller> installer;
        private readonly MachineRegistrationResult machineRegistration;
        private readonly Func<Window> owner;
        private readonly Func<bool> canCallAccountRoutes;

        public ProductInstallRunner(
            CatalogApiClient catalogClient,
            InstallationApiClient installClient,
            MsiInstallationService msiService,
            PendingOperationQueue pendingQueue,
            Func<PluginInstaller> installer,
            MachineRegistrationResult machineRegistration,
            Func<Window> owner,
            Func<bool> canCallAccountRoutes)
        {
            // The catalog client, install client, MSI service and queue may be null. The first two
            // are checked per call, and a missing MSI service falls back to the machine installer.
            ArgumentNullException.ThrowIfNull(installer);
            ArgumentNullException.ThrowIfNull(machineRegistration);
            ArgumentNullException.ThrowIfNull(owner);
            ArgumentNullException.ThrowIfNull(canCallAccountRoutes);
            this.catalogClient = catalogClient;
            this.installClient = installClient;
            this.msiService = msiService;
            this.pendingQueue = pendingQueue;
            this.installer = installer;
            this.machineRegistration = machineRegistration;
            this.owner = owner;
            this.canCallAccountRoutes = canCallAccountRoutes;
        }

        // Returns whether the product ended up installed, and on failure a localized reason and the error
        // code (the caller puts the reason in the partial/failed count's tooltip).
        public async Task<(bool Success, string Reason, string ErrorCode)> InstallSilentlyAsync(Guid productId, string displayName)
        {
            // When any precondition is unmet, it returns failure with no reason and no code. The
            // caller can tell this silent skip apart from a reported failure.
            if (catalogClient == null || installClient == null || !canCallAccountRoutes() || !machineRegistration.IsRegistered)
            {
                return (false, null, null);
            }
            // The machine id is read only after IsRegistered is confirmed, so it is the registered
            // id.
            var machineId = machineRegistration.MachineId;
            // Account security can deny exactly this one product while the rest of the operation succeeds
            // (NotEntitled / NotPublished / PolicyBlocked), so the failure is read off the row — not used
            // to abort the selection.
            var productResult = await catalogClient.GetProductByIdAsync(productId);
            if (!productResult.IsSuccess || productResult.Data == null)
            {
                // The message is preferred, and the code is used as the reason when there is no
                // message, so the reason is never empty when the service gave a code.
                return (false, productResult.ErrorMessage ?? productResult.ErrorCode, productResult.ErrorCode);
            }
            var product = productResult.Data;
            // The first entry in Releases is taken as the current release. A null or empty list
            // gives no id and is reported as having no release.
            var releaseId = product.Releases?.FirstOrDefault()?.Id;
            if (!releaseId.HasValue)
            {
                return (false, LocalizationService.Instance["InstallStatus_NoRelease"], null);
            }
            var statusResult = await installClient.GetProductStatusAsync(productId, machineId);
            // A failed status lookup is treated as unknown status rather than an error. The
            // install goes ahead through the machine installer.
            var status = statusResult.IsSuccess ? statusResult.Data : null;
            // Already installed counts as success, so it is a no-op and no reinstall happens.
            if (status?.IsInstalled == true)
            {
                return (true, null, null);
            }
            // MSI products need both the MSI distribution type, compared case-insensitively, and
            // an MSI service. If either is missing, the product falls back to the machine
            // installer.
            if (string.Equals(status?.DistributionType, "MSI", StringComparison.OrdinalIgnoreCase) && msiService != null)
            {
                var msiOutcome = await ProductInstallOperations.InstallMsiCoreAsync(
                    msiService,
                    installClient,
                    pendingQueue,
                    owner(),
                    productId,
                    product.Slug,
                    product.Name ?? displayName,
                    releaseId.Value,
                    machineId,
                    status?.UpgradeCode,
                    status?.ProductCode,
                    product.LatestVersion);
                return (msiOutcome.IsSuccess, msiOutcome.IsSuccess ? null : BulkOperationRunner.FailureReason(msiOutcome.ErrorCode, msiOutcome.ErrorMessage), msiOutcome.IsSuccess ? null : msiOutcome.ErrorCode);
            }
            // The installer factory is resolved per call and may return null. That case is
            // reported as unavailable rather than thrown.
            var installer = this.installer();
            if (installer == null)
            {
                return (false, LocalizationService.Instance["InstallStatus_InstallerUnavailable"], null);
            }
            var outcome = await InstallerOperations.InstallAsync(
                installer,
                owner(),
                product.Name ?? displayName,
                productId,
                releaseId.Value,
                machineId,
                product.Slug,
                CancellationToken.None);
            return (outcome.IsSuccess, outcome.IsSuccess ? null : BulkOperationRunner.FailureReason(outcome.ErrorCode, outcome.ErrorMessage), outcome.IsSuccess ? null : outcome.ErrorCode);
        }
    }
}
