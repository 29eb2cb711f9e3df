/*
 * Runs plugin and MSI install, update, uninstall and repair operations while a progress window is
 * on screen, and records each run as an install attempt. Install and update paths first ask
 * ProductAgreementGate whether the product agreement allows the operation; if it does not, they
 * return a failure result before any dialog opens. Uninstall and repair skip that check. Each run
 * then opens a dialog through ProgressDialogScope and links the caller's token with the dialog's
 * cancellation token. It begins an attempt record, calls the installer or service, and passes the
 * result to attempt.Finish. The using declarations release in reverse order, so the linked token
 * source is disposed before the dialog closes.
 */
using System.Windows;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Installation.Attempts;
using IxveLor.Infrastructure.Installation.Msi;
using IxveLor.Infrastructure.Legal;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.Views;

/// <summary>
/// Shared async helpers that run installer operations inside an <see cref="InstallProgressDialog"/>
/// and record each operation as an install attempt.
/// </summary>
public static class InstallerOperations
{
    /// <summary>Localized message for an agreement outcome that blocks the operation.</summary>
    private static string LegalMessage(ProductAgreementGateOutcome legal)
    {
        // A decline always gets the fixed decline text, even when the gate supplied its own
        // message.
        if (legal.Result == ProductAgreementGateResult.Declined)
        {
            return LocalizationService.Instance["Launcher.Legal.ErrorDeclined"];
        }

        // Any other blocking outcome uses the gate's message when there is one, otherwise a
        // generic blocked text.
        return legal.Message ?? LocalizationService.Instance["Launcher.Legal.InstallBlocked"];
    }

    /// <summary>
    /// Checks the product agreement, then runs the plugin install inside a progress dialog wired to the installer bridge.
    /// Always disposes the bridge and closes the dialog.
    /// </summary>
    public static async Task<LocalInstallResult> InstallAsync(
        PluginInstaller installer,
        Window? owner,
        string productName,
        Guid productId,
        Guid releaseId,
        Guid machineId,
        string productSlug,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(installer);

        // ConfigureAwait(true) resumes on the captured context, the UI thread when called from
        // WPF. This matters because the dialog below is created and shown after this await.
        var legal = await ProductAgreementGate.EnsureAsync(owner, productId, releaseId, ct).ConfigureAwait(true);
        if (!legal.CanProceed)
        {
            // This return happens before any dialog or attempt record exists, so a blocked
            // agreement leaves no attempt entry.
            return LocalInstallResult.Failure(legal.FailureCode, LegalMessage(legal));
        }

        using var dialog = ProgressDialogScope.Show(owner, productName, LocalizationService.Instance["Launcher.Stage.Install"]);
        // The linked source cancels when either the caller's token or the dialog's own
        // cancellation token fires. The installer sees a single token for both.
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(ct, dialog.Dialog.CancellationToken);
        // The attempt starts only after the agreement passed and the dialog is visible. The
        // release id and the "Plugin" kind go into the record.
        var attempt = InstallAttempts.Begin("Install", productSlug, releaseId, "Plugin");
        // The bridge is attached before the installer call so that progress from the installer
        // reaches the dialog. That is why progress is passed as null on the next line. Disposing
        // the bridge at method exit detaches it again.
        using var bridge = InstallerProgressBridge.Attach(installer, dialog.Dialog);
        // If this call throws, attempt.Finish is not reached. The exception propagates after the
        // bridge, the linked source and the dialog scope are disposed.
        var result = await installer.InstallAsync(productId, releaseId, machineId, productSlug, progress: null, combined.Token).ConfigureAwait(true);
        // Finish receives the installer's result and returns a LocalInstallResult, which becomes
        // this method's return value.
        return attempt.Finish(result);
    }

    /// <summary>Update path; same agreement check and bridge wiring as <see cref="InstallAsync(PluginInstaller, Window?, string, Guid, Guid, Guid, string, CancellationToken)"/>.</summary>
    public static async Task<LocalInstallResult> UpdateAsync(
        PluginInstaller installer,
        Window? owner,
        string productName,
        Guid productId,
        Guid installationId,
        Guid newReleaseId,
        Guid machineId,
        string productSlug,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(installer);

        // The agreement is checked against the release being moved to (newReleaseId), not the
        // installed one.
        var legal = await ProductAgreementGate.EnsureAsync(owner, productId, newReleaseId, ct).ConfigureAwait(true);
        if (!legal.CanProceed)
        {
            return LocalInstallResult.Failure(legal.FailureCode, LegalMessage(legal));
        }

        using var dialog = ProgressDialogScope.Show(owner, productName, LocalizationService.Instance["Launcher.Stage.Update"]);
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(ct, dialog.Dialog.CancellationToken);
        var attempt = InstallAttempts.Begin("Update", productSlug, newReleaseId, "Plugin");
        using var bridge = InstallerProgressBridge.Attach(installer, dialog.Dialog);
        // Both the installation id and the new release id go to the installer. The attempt record
        // keeps only the new release id.
        var result = await installer.UpdateAsync(productId, installationId, newReleaseId, machineId, productSlug, progress: null, combined.Token).ConfigureAwait(true);
        return attempt.Finish(result);
    }

    /// <summary>Plugin uninstall; the dialog is closed even if the call throws.</summary>
    public static async Task<LocalInstallResult> UninstallAsync(
        PluginInstaller installer,
        Window? owner,
        string productName,
        Guid productId,
        Guid installationId,
        string productSlug,
        Guid? upgradeCode = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(installer);

        using var dialog = ProgressDialogScope.Show(owner, productName, LocalizationService.Instance["Launcher.Stage.Uninstall"]);
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(ct, dialog.Dialog.CancellationToken);
        // No release id is recorded because an uninstall has no target release.
        var attempt = InstallAttempts.Begin("Uninstall", productSlug, null, "Plugin");
        using var bridge = InstallerProgressBridge.Attach(installer, dialog.Dialog);
        var result = await installer.UninstallAsync(installationId, productId, productSlug, upgradeCode, combined.Token).ConfigureAwait(true);
        return attempt.Finish(result);
    }

    /// <summary>Local-only plugin uninstall.</summary>
    public static async Task<LocalInstallResult> UninstallLocalOnlyAsync(
        PluginInstaller installer,
        Window? owner,
        string productName,
        Guid productId,
        string productSlug,
        Guid? upgradeCode = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(installer);

        using var dialog = ProgressDialogScope.Show(owner, productName, LocalizationService.Instance["Launcher.Stage.Uninstall"]);
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(ct, dialog.Dialog.CancellationToken);
        var attempt = InstallAttempts.Begin("Uninstall", productSlug, null, "Plugin");
        using var bridge = InstallerProgressBridge.Attach(installer, dialog.Dialog);
        // Unlike UninstallAsync, no installation id is passed; the installer gets only the product
        // id, the slug and the optional upgrade code.
        var result = await installer.UninstallLocalOnlyAsync(productId, productSlug, upgradeCode, combined.Token).ConfigureAwait(true);
        return attempt.Finish(result);
    }

    /// <summary>MSI initial install. Agreement check, progress dialog and attempt record mirror the plugin install.</summary>
    public static async Task<MsiOperationResult> InstallAsync(
        MsiInstallationService service,
        Window? owner,
        string productName,
        MsiInstallRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(service);
        // The request is checked before the gate call because its ProductId, ReleaseId and
        // ProductSlug are read below.
        ArgumentNullException.ThrowIfNull(request);

        var legal = await ProductAgreementGate.EnsureAsync(owner, request.ProductId, request.ReleaseId, ct).ConfigureAwait(true);
        if (!legal.CanProceed)
        {
            return MsiOperationResult.Failure(legal.FailureCode, LegalMessage(legal));
        }

        using var dialog = ProgressDialogScope.Show(owner, productName, LocalizationService.Instance["Launcher.Stage.Install"]);
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(ct, dialog.Dialog.CancellationToken);
        // The attempt kind is "Msi" here, so MSI and plugin runs of the same product can be told
        // apart in the records.
        var attempt = InstallAttempts.Begin("Install", request.ProductSlug, request.ReleaseId, "Msi");
        // MSI services take progress as an argument, so the dialog is wrapped by
        // InstallerProgressBridge.For instead of attached. No bridge disposal is needed on this
        // path.
        var result = await service.InstallAsync(request, InstallerProgressBridge.For(dialog.Dialog), combined.Token).ConfigureAwait(true);
        return attempt.Finish(result);
    }

    /// <summary>MSI update. The agreement is checked for the new release before the update runs.</summary>
    public static async Task<MsiOperationResult> UpdateAsync(
        MsiInstallationService service,
        Window? owner,
        string productName,
        MsiUpdateRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(request);

        // For an update, request.ReleaseId is the release the agreement is checked for and the
        // release the attempt records.
        var legal = await ProductAgreementGate.EnsureAsync(owner, request.ProductId, request.ReleaseId, ct).ConfigureAwait(true);
        if (!legal.CanProceed)
        {
            return MsiOperationResult.Failure(legal.FailureCode, LegalMessage(legal));
        }

        using var dialog = ProgressDialogScope.Show(owner, productName, LocalizationService.Instance["Launcher.Stage.Update"]);
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(ct, dialog.Dialog.CancellationToken);
        var attempt = InstallAttempts.Begin("Update", request.ProductSlug, request.ReleaseId, "Msi");
        // The shared dialog title key "Launcher.Stage.Update" is used for both the plugin and MSI
        // update paths.
        var result = await service.UpdateAsync(request, InstallerProgressBridge.For(dialog.Dialog), combined.Token).ConfigureAwait(true);
        return attempt.Finish(result);
    }

    /// <summary>MSI uninstall using the given <see cref="MsiUninstallRequest"/>.</summary>
    public static async Task<MsiOperationResult> UninstallAsync(
        MsiInstallationService service,
        Window? owner,
        string productName,
        MsiUninstallRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(service);

        using var dialog = ProgressDialogScope.Show(owner, productName, LocalizationService.Instance["Launcher.Stage.Uninstall"]);
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(ct, dialog.Dialog.CancellationToken);
        // Only the slug is read from the request here. The service gets the whole request,
        // together with the dialog's progress sink and the linked token.
        var attempt = InstallAttempts.Begin("Uninstall", request.ProductSlug, null, "Msi");
        var result = await service.UninstallAsync(request, InstallerProgressBridge.For(dialog.Dialog), combined.Token).ConfigureAwait(true);
        return attempt.Finish(result);
    }

    /// <summary>MSI repair.</summary>
    public static async Task<MsiOperationResult> RepairAsync(
        MsiInstallationService service,
        Window? owner,
        string productName,
        MsiRepairRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(service);

        using var dialog = ProgressDialogScope.Show(owner, productName, LocalizationService.Instance["Launcher.Stage.Repair"]);
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(ct, dialog.Dialog.CancellationToken);
        // Repair records no release id, the same as uninstall, and gets its own "Repair" stage
        // title.
        var attempt = InstallAttempts.Begin("Repair", request.ProductSlug, null, "Msi");
        var result = await service.RepairAsync(request, InstallerProgressBridge.For(dialog.Dialog), combined.Token).ConfigureAwait(true);
        return attempt.Finish(result);
    }

    /// <summary>Shows a progress dialog and closes it when disposed.</summary>
    private sealed class ProgressDialogScope : IDisposable
    {
        /// <summary>
        /// The private constructor means instances come only from Show, so every scope wraps a
        /// dialog that has already been shown.
        /// </summary>
        private ProgressDialogScope(InstallProgressDialog dialog)
        {
            Dialog = dialog;
        }

        public InstallProgressDialog Dialog { get; }

        public static ProgressDialogScope Show(Window? owner, string productName, string operation)
        {
            // A null owner leaves the dialog without an owner window.
            var dialog = new InstallProgressDialog { Owner = owner };
            dialog.SetProductInfo(productName, operation);
            // The standard step list is added before Show so that the window appears with its
            // steps already in place.
            dialog.AddStandardInstallSteps();
            // Show is non-modal and returns at once, which lets the calling method go on to await
            // the operation while the window stays open.
            dialog.Show();
            return new ProgressDialogScope(dialog);
        }

        public void Dispose()
        {
            // Closing here is what removes the window at the end of each operation, including when
            // the operation threw.
            Dialog.Close();
        }
    }
}
