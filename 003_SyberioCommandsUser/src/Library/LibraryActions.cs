using System.Windows;
using System.Diagnostics;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Installation.Models;
using IxveLor.Infrastructure.Installation.Msi;
using IxveLor.Infrastructure.Licensing;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Security;
using IxveLor.Infrastructure.SdkGateway;
using IxveLor.Infrastructure.Updates;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Helpers;
using IxveLor.Infrastructure.Wpf.Views;
using Syberio.Commands.User.Pages;
using Syberio.Commands.User.Services;

namespace Syberio.Commands.User.Library;

/// <summary>
/// The operations behind the Library's row buttons - install, reinstall, update, repair, check
/// integrity, remove, request access - plus bulk versions that walk several rows in one pass.
/// The bulk paths treat one row's failure as that row's failure, tally the rest, and reload the
/// list once.
///
/// The prompts and native dialogs reach the page through <see cref="LibraryActionSeams"/>, so
/// every path is testable without a UI thread. <see cref="ForWindow"/> assembles the window-backed
/// default.
/// </summary>
public sealed class LibraryActions
{
    private readonly PluginInstaller _installer;
    private readonly MsiInstallationService _msiService;
    private readonly InstallationApiClient _installClient;
    private readonly LicenseApiClient _licenseClient;
    private readonly PendingOperationQueue _pendingQueue;
    private readonly MachineRegistrationResult _machineRegistration;
    private readonly Guid _machineId;
    private readonly LibraryActionSeams _seams;

    /// <summary>Constructs the action object around the already existing services.</summary>
    public LibraryActions(PluginInstaller installer, MsiInstallationService msiService,
        InstallationApiClient installClient, LicenseApiClient licenseClient,
        PendingOperationQueue pendingQueue, MachineRegistrationResult machineRegistration,
        LibraryActionSeams seams)
    {
        _installer = installer;
        _msiService = msiService;
        _installClient = installClient;
        _licenseClient = licenseClient;
        _pendingQueue = pendingQueue;
        _machineRegistration = machineRegistration
            ?? throw new ArgumentNullException(nameof(machineRegistration));
        _machineId = machineRegistration.MachineId;
        _seams = seams ?? throw new ArgumentNullException(nameof(seams));
    }

    private static LocalizationService T => LocalizationService.Instance;

    private static ILogger Log()
        => LoggerFactory.Default.CreateLogger(nameof(LibraryActions));

    private MessageBoxResult Dialog(string text, string caption,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.Information, bool destructive = false)
        => _seams.ShowDialog(text, caption, buttons, icon, destructive);

    /// <summary>
    /// Builds the window-backed action object the Library page uses.
    /// </summary>
    public static LibraryActions ForWindow(Func<Window> owner,
        PluginInstaller installer, MsiInstallationService msiService,
        InstallationApiClient installClient, LicenseApiClient licenseClient,
        PendingOperationQueue pendingQueue, MachineRegistrationResult machineRegistration,
        Func<Task> reloadList,
        Func<string, string, string, Guid, string?, Func<Task>?, Task<bool>> showRefusalWithChoices)
    {
        if (owner is null) throw new ArgumentNullException(nameof(owner));
        return new LibraryActions(installer, msiService, installClient, licenseClient, pendingQueue,
            machineRegistration,
            new LibraryActionSeams
            {
                Owner = owner,
                ShowDialog = (text, caption, buttons, icon, destructive) =>
                    ThemedMessageDialog.Show(text, caption, buttons, icon, null, null, null, null, destructive),
                ReloadListAsync = reloadList,
                ShowRefusalWithChoices = showRefusalWithChoices,
                ShowOperationCancelled = PageHelpers.ShowOperationCancelled,
                ShowRestart = operation =>
                {
                    var dialog = new AutoCadRestartDialog(null);
                    dialog.SetOperationType(operation);
                    dialog.Owner = owner();
                    dialog.ShowDialog();
                },
                CreateUpdateRunner = () =>
                    ProductUpdateRunner.ForWindow(owner, installer, msiService, installClient,
                        pendingQueue, machineRegistration.MachineId, showRefusalWithChoices),
                CheckAppUpdateAsync = () => AppUpdateLauncher.CheckNowAsync(),
                ShowBatchSummaryAsync = BatchSummaryPrompt.ShowAsync,
                CurrentProcessId = () => Process.GetCurrentProcess().Id,
                FindProcesses = name => Process.GetProcessesByName(name)
                    .Select(process => (IAutoCadProcess)new AutoCadProcess(process)).ToList(),
                FindAutoCadHostProcesses = () => AutoCadPresence.HostProcesses()
                    .Select(process => (IAutoCadProcess)new AutoCadProcess(process)).ToList(),
                Now = () => DateTime.Now,
                Delay = millisecondsDelay => Task.Delay(millisecondsDelay),
                InstallWithWindow = (installer, window, name, productId, releaseId, machineId, slug)
                    => InstallerOperations.InstallAsync(installer, window, name,
                        productId, releaseId, machineId, slug),
                MsiUninstallWithWindow = (service, window, name, request)
                    => InstallerOperations.UninstallAsync(service, window, name, request),
                BundleUninstallWithWindow = (installer, window, name, productId, installationId, slug, upgradeCode)
                    => InstallerOperations.UninstallAsync(installer, window, name,
                        productId, installationId, slug, upgradeCode),
                MsiRepairWithWindow = (service, window, name, request)
                    => InstallerOperations.RepairAsync(service, window, name, request),
                VerifyIntegrityAsync = (service, slug) => service.VerifyIntegrityAsync(slug),
                NotifyServerAsync = ServerNotification.SendOrDeferAsync,
                PluginPath = (installer, slug) => installer.GetPluginPath(slug),
                DirectoryExists = Directory.Exists,
                DeleteDirectory = path => Directory.Delete(path, recursive: true),
                RegisterThroughRegistrarAsync = client => MachineRegistrar.RegisterAsync(client),
                EnsureRegistered = MachineRegistrationNotice.EnsureRegistered,
                CreateAssignmentRequestAsync = (client, licenseId, reason, machineIdArgument) =>
                    client.CreateAssignmentRequestAsync(licenseId, reason, machineIdArgument),
                RememberTransferredSeat = (licenseId, machineIdArgument) =>
                    AppBootstrapper.TryGetService<LicenseLeaseService>()?
                        .RememberTransferredSeat(licenseId, machineIdArgument),
                InstallByIdSilentlyAsync = (productId, queuedName) => new ProductInstallRunner(
                    AppBootstrapper.TryGetService<CatalogApiClient>(), installClient, msiService, pendingQueue,
                    () => AppBootstrapper.TryGetService<PluginInstaller>(),
                    machineRegistration, owner,
                    () => CurrentUserContext.Current.IsAuthenticated).InstallSilentlyAsync(productId, queuedName)
            });
    }

    /// <summary>
    /// Installs, or reinstalls, one listed product, and surfaces the outcome to the user.
    /// </summary>
    /// <remarks>
    /// The one the row's button runs. An install the server refused hands over to
    /// <see cref="LibraryActionSeams.ShowRefusalWithChoices"/>; one it cannot explain keeps the
    /// ordinary failure message.
    /// </remarks>
    public async Task ReinstallProductAsync(InstalledProductViewModel product, ILibraryActionButton button)
    {
        if (_installer is null || product.ReleaseId == Guid.Empty)
        {
            return;
        }

        button.IsEnabled = false;
        try
        {
            await InstallAndReportAsync(product);
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, FailureFunnelSource.LibraryActionFailed, nameof(LibraryActions));
            Dialog(T.GetString(TranslationKeys.LibraryOperationFailed, ex.Message),
                T[TranslationKeys.LibraryErrorTitle], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private async Task InstallAndReportAsync(InstalledProductViewModel product)
    {
        if (_installer is null)
        {
            return;
        }

        var result = await _seams.InstallWithWindow(_installer, _seams.Owner(), product.ProductName,
            product.ProductId, product.ReleaseId, _machineId, product.ProductSlug);
        if (result.IsSuccess)
        {
            ManifestSelfHealer.Session.Forget(product.ProductSlug);
            Dialog(T.GetString(TranslationKeys.LibraryInstallSuccess,
                    product.ProductName,
                    result.Data?.Version ?? string.Empty,
                    result.Data?.InstallPath ?? string.Empty)
                + T[TranslationKeys.LibraryInstallStartCorrectly],
                T[TranslationKeys.LibraryInstallSuccessTitle], MessageBoxButton.OK, MessageBoxImage.Information);
            await _seams.ReloadListAsync();
        }
        else if (InstallFailure.IsUserCancellation(result.ErrorCode))
        {
            _seams.ShowOperationCancelled(TranslationKeys.LibraryInstallCancelled);
        }
        else
        {
            var plainCause = T.GetString(TranslationKeys.LibraryOperationFailed,
                result.ErrorMessage ?? string.Empty);
            var handled = await _seams.ShowRefusalWithChoices(
                result.ErrorCode, plainCause,
                T[TranslationKeys.LibraryErrorTitle],
                product.ProductId, product.ProductName,
                () => InstallAndReportAsync(product));
            if (!handled)
            {
                Dialog(plainCause, T[TranslationKeys.LibraryErrorTitle],
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private async Task UpdateItemAsync(ProductUpdateTarget target, ILibraryActionButton button, object origContent)
    {
        if (_installer is null && _msiService is null)
        {
            return;
        }

        if (Dialog(string.Format(T[TranslationKeys.LibraryUpdateConfirm], target.ProductName, target.AvailableVersion),
                T[TranslationKeys.LibraryUpdateConfirmTitle], MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            button.IsEnabled = false;
            button.Content = T[TranslationKeys.LibraryUpdating];

            var runner = _seams.CreateUpdateRunner();
            var outcome = await runner.RunAsync(target, false, null);

            if (outcome.Success)
            {
                if (outcome.NeedsRestart)
                {
                    _seams.ShowRestart(MsiOperationType.Update);
                }

                await _seams.ReloadListAsync();
            }
            // A failure already reached the user through the runner's refusal handling, so
            // nothing stops here a second time.
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, FailureFunnelSource.LibraryUpdateFailed, nameof(LibraryActions));
            Dialog(string.Format(T[TranslationKeys.LibraryUpdateFailed], ex.Message),
                T[TranslationKeys.LibraryErrorTitle], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
            button.Content = origContent;
        }
    }

    public Task UpdateProductAsync(InstalledProductViewModel product, ILibraryActionButton button)
    {
        return product.HasUpdate
            ? UpdateItemAsync(ToUpdateTarget(product), button, T[TranslationKeys.LibraryUpdate])
            : Task.CompletedTask;
    }

    /// <summary>
    /// Applies a new release to a product from the updates list, and reports what happened.
    /// </summary>
    /// <remarks>
    /// The counterpart of <see cref="UpdateProductAsync"/> for the row in the updates list, which
    /// carries the release to install as plain fields.
    /// </remarks>
    public async Task UpdateListedProductAsync(UpdateItemViewModel update, ILibraryActionButton button)
    {
        await UpdateItemAsync(ToUpdateTarget(update), button, T[TranslationKeys.LibraryActionUpdate]);
    }

    /// <summary>
    /// Asks for access to a licensed product on the user's behalf, or moves the user's seat to
    /// this machine when that is what the row offers.
    /// </summary>
    public async Task RequestAccessAsync(InstalledProductViewModel product, ILibraryActionButton button)
    {
        if (!product.LicenseId.HasValue)
        {
            return;
        }

        var licenseClient = _licenseClient;
        if (licenseClient is null)
        {
            Log().Warning("Access request skipped: no license client is available.", null);
            return;
        }

        try
        {
            button.IsEnabled = false;
            Guid? machineId = null;
            var reason = "Access requested from the library.";

            if (product.AccessRequestAction == InstalledAccessRequestAction.TransferSeat)
            {
                await TransferSeatAsync(licenseClient, product, button);
                return;
            }

            if (product.AccessRequestAction == InstalledAccessRequestAction.RequestMachineAssignment)
            {
                reason = "Access requested for this machine from the library.";
                if (_installClient is null)
                {
                    Log().Warning("Access request skipped: no installation client is available.", null);
                    return;
                }

                var registration = await _seams.RegisterThroughRegistrarAsync(_installClient);
                if (!_seams.EnsureRegistered(registration))
                {
                    return;
                }

                machineId = registration.MachineId;
            }

            var result = await _seams.CreateAssignmentRequestAsync(licenseClient,
                product.LicenseId.Value, reason, machineId);
            if (result.IsSuccess)
            {
                Dialog(string.Format(T[TranslationKeys.LibraryAccessRequestSent], result.Data?.Message ?? string.Empty),
                    product.AccessRequestText, MessageBoxButton.OK, MessageBoxImage.Information);
                button.Visibility = Visibility.Collapsed;
            }
            else
            {
                Dialog(result.ErrorMessage ?? T[TranslationKeys.LibraryAccessRequestError],
                    T[TranslationKeys.LibraryErrorTitle], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, FailureFunnelSource.LibraryAccessRequestFailed, nameof(LibraryActions));
            Dialog(string.Format(T[TranslationKeys.LibraryAccessRequestFailed], ex.Message),
                T[TranslationKeys.LibraryErrorTitle], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private async Task TransferSeatAsync(LicenseApiClient licenseClient, InstalledProductViewModel product,
        ILibraryActionButton button)
    {
        if (_installClient is null)
        {
            Log().Warning("Seat transfer skipped: no installation client is available.", null);
            return;
        }

        var registration = await _seams.RegisterThroughRegistrarAsync(_installClient);
        if (!_seams.EnsureRegistered(registration) || registration.MachineId == Guid.Empty)
        {
            return;
        }

        var licenseId = product.LicenseId!.Value;
        var result = await licenseClient.TransferUserSeatAsync(licenseId, registration.MachineId);
        if (result.IsSuccess)
        {
            _seams.RememberTransferredSeat(licenseId, registration.MachineId);
            Dialog(T[TranslationKeys.LibrarySeatTransferred], product.AccessRequestText,
                MessageBoxButton.OK, MessageBoxImage.Information);
            button.Visibility = Visibility.Collapsed;
        }
        else
        {
            Dialog(result.ErrorMessage ?? T[TranslationKeys.LibraryAccessRequestError],
                T[TranslationKeys.LibraryErrorTitle], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Uninstalls one installed product, after naming it on the button while the work runs.
    /// </summary>
    /// <remarks>
    /// What a Remove button on the row calls. The button says what it is doing for the seconds the
    /// uninstaller takes, and comes back to its own text whatever the outcome.
    /// </remarks>
    public async Task RemoveProductAsync(InstalledProductViewModel product, ILibraryActionButton button)
    {
        if (_installer is null && _msiService is null)
        {
            Dialog(T[TranslationKeys.LibraryInstallerUnavailable],
                T[TranslationKeys.LibraryErrorTitle], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var answer = Dialog(
            string.Format(T[TranslationKeys.LibraryConfirmRemove], product.ProductName),
            T[TranslationKeys.LibraryConfirmTitle],
            MessageBoxButton.YesNo, MessageBoxImage.Warning, destructive: true);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            button.IsEnabled = false;
            button.Content = T[TranslationKeys.LibraryRemoving];

            // The operating copies are closed first: they hold open the very files an
            // uninstaller is about to delete.
            var closeGate = new AutoCadCloseGate
            {
                FindHostProcesses = _seams.FindAutoCadHostProcesses,
                CurrentProcessId = _seams.CurrentProcessId,
                ShowDialog = _seams.ShowDialog,
                Now = _seams.Now,
                Delay = _seams.Delay,
                SetProgress = text => button.Content = text,
            };
            if (!await closeGate.EnsureClosedAsync(product.ProductName,
                    string.Format(T[TranslationKeys.LibraryCloseBeforeRemove], product.ProductName),
                    T[TranslationKeys.LibraryCloseAppsTitle]))
            {
                button.IsEnabled = true;
                button.Content = T[TranslationKeys.LibraryActionRemove];
                return;
            }

            button.Content = T[TranslationKeys.LibraryRemoving];

            if (IsMsi(product) && _msiService is not null)
            {
                var request = new MsiUninstallRequest
                {
                    ProductId = product.ProductId,
                    ProductSlug = product.ProductSlug,
                    ProductName = product.ProductName,
                    InstallationId = product.InstallationId,
                    UpgradeCode = product.UpgradeCode,
                    ProductCode = product.ProductCode,
                };

                MsiOperationResult result;
                result = await _seams.MsiUninstallWithWindow(_msiService, _seams.Owner(), product.ProductName, request);

                if (result.IsSuccess)
                {
                    if (_installClient is not null)
                    {
                        var installationId = product.InstallationId;
                        await _seams.NotifyServerAsync(
                            () => _installClient.UninstallProductAsync(installationId),
                            new IxveLor.Infrastructure.Installation.PendingOperation
                            {
                                Type = IxveLor.Infrastructure.Installation.PendingOperationType.Uninstall,
                                CreatedAtUtc = DateTime.UtcNow,
                                InstallationId = installationId,
                            },
                            _pendingQueue);
                    }

                    _seams.ShowRestart(MsiOperationType.Uninstall);
                    await _seams.ReloadListAsync();
                }
                else
                {
                    Dialog(string.Format(T[TranslationKeys.LibraryUninstallFailed], result.ErrorMessage),
                        T[TranslationKeys.LibraryRemoveTitle], MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return;
            }

            // BUNDLE path (backward compatibility)
            if (_installer is not null)
            {
                LocalInstallResult result;
                result = await _seams.BundleUninstallWithWindow(_installer, _seams.Owner(), product.ProductName,
                    product.ProductId, product.InstallationId, product.ProductSlug, product.UpgradeCode);

                if (result.IsSuccess)
                {
                    var installRoot = result.Data?.InstallPath ?? string.Empty;
                    if (installRoot.Length > 0 && _seams.DirectoryExists(installRoot))
                    {
                        try
                        {
                            _seams.DeleteDirectory(installRoot);
                        }
                        catch (Exception fsEx)
                        {
                            FailureFunnel.Record(fsEx, FailureFunnelSource.LibraryUninstallFailed,
                                nameof(LibraryActions));
                            Dialog(string.Format(T[TranslationKeys.LibraryUninstallCleanupWarning], fsEx.Message)
                                + string.Format(T[TranslationKeys.LibraryUninstallCleanupPath], installRoot)
                                + T[TranslationKeys.LibraryUninstallCleanupHint],
                                T[TranslationKeys.LibraryUninstallCleanupWarnTitle],
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }

                    // Deleting a folder succeeds while Windows still holds a handle to it, and a
                    // running AutoCAD holds one on the plugin we have just removed, so the folder
                    // is checked rather than trusted.
                    if (installRoot.Length == 0 || !_seams.DirectoryExists(installRoot))
                    {
                        Dialog(RemovalMessage(product.ProductName, installRoot, result.Data?.OtherCopies),
                            T[TranslationKeys.LibraryRemoveSuccessTitle],
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                    await _seams.ReloadListAsync();
                }
                else
                {
                    Dialog(string.Format(T[TranslationKeys.LibraryUninstallFailed], result.ErrorMessage),
                        T[TranslationKeys.LibraryRemoveTitle], MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, FailureFunnelSource.LibraryUninstallFailed, nameof(LibraryActions));
            Dialog(string.Format(T[TranslationKeys.LibraryRemoveFailed], ex.Message),
                T[TranslationKeys.LibraryErrorTitle], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
            button.Content = T[TranslationKeys.LibraryActionRemove];
        }
    }

    public async Task CheckForUpdatesAsync()
    {
        if (_installClient is null || !_machineRegistration.IsRegistered)
        {
            return;
        }

        try
        {
            var result = await _installClient.CheckAllUpdatesAsync(_machineId);

            if (result.IsSuccess && result.Data is not null)
            {
                var updates = result.Data.Where(x => x.HasUpdate).ToList();

                if (updates.Count > 0)
                {
                    var updateList = string.Join(", ",
                        updates.Select(u => $"• {u.ProductName}: {u.CurrentVersion} → {u.AvailableVersion}"));
                    Dialog(string.Format(T[TranslationKeys.LibraryUpdateAvailable], updates.Count, updateList),
                        T[TranslationKeys.LibraryUpdateTitle],
                        MessageBoxButton.OK, MessageBoxImage.Information);

                    await _seams.ReloadListAsync();
                }
                else
                {
                    Dialog(T[TranslationKeys.LibraryNoUpdates],
                        T[TranslationKeys.LibraryNoUpdatesTitle],
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                Dialog(string.Format(T[TranslationKeys.LibraryUpdateCheckFailed], result.ErrorMessage ?? result.ErrorCode ?? string.Empty),
                    T[TranslationKeys.LibraryErrorTitle], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, FailureFunnelSource.LibraryUpdateCheckError, nameof(LibraryActions));
            Dialog(string.Format(T[TranslationKeys.LibraryUpdateCheckFailed], ex.Message),
                T[TranslationKeys.LibraryErrorTitle], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Updates a set of products in one pass, counting what happened.</summary>
    /// <remarks>
    /// Products the runner found already current are not counted as updated; the summary names
    /// them separately, and a restart is offered when any update asked for one.
    /// </remarks>
    private async Task UpdateAndReportAsync(List<ProductUpdateTarget> targets,
        ILibraryActionButton? trigger, string? idleContent)
    {
        if (targets.Count == 0)
        {
            return;
        }

        if (Dialog(string.Format(T[TranslationKeys.LibraryBatchUpdateConfirm], targets.Count),
                T[TranslationKeys.LibraryUpdateConfirmTitle], MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            if (trigger is not null)
            {
                trigger.IsEnabled = false;
                trigger.Content = T[TranslationKeys.LibraryUpdating];
            }

            var alreadyCurrent = 0;
            var restartCount = 0;
            var outcome = await BulkOperationRunner.RunAsync(targets,
                target => target.ProductName,
                async (target, queuedName) =>
                {
                    var result = await _seams.CreateUpdateRunner().RunAsync(target, true, queuedName);
                    if (result.Success && result.AlreadyCurrent)
                    {
                        alreadyCurrent++;
                    }
                    if (result.Success && result.NeedsRestart)
                    {
                        restartCount++;
                    }
                    return result.ForBatch();
                },
                default);

            var updatedCount = outcome.SuccessCount - alreadyCurrent;
            var failures = outcome.FailCount;
            var summary = BulkOperationRunner.SummaryText(outcome.WithSuccessCount(updatedCount),
                T[TranslationKeys.LibraryBatchUpdateSummary], T[TranslationKeys.LibraryBatchOutcomeUpdated],
                T[TranslationKeys.LibraryBatchOutcomeFailed], null);

            if (alreadyCurrent > 0)
            {
                summary += string.Format(T[TranslationKeys.LibraryBatchAlreadyCurrentTag], alreadyCurrent);
            }

            var needsRestart = restartCount > 0;
            var offerAppUpdate = false;
            var flow = BatchUpdateSummaryFlowRule.Decide(updatedCount, failures, needsRestart);
            if (flow != BatchUpdateSummaryFlow.RestartOnly)
            {
                var title = UpdateSummaryText.ChooseTitle(updatedCount, failures) switch
                {
                    UpdateSummaryText.OutcomeTitle.Completed => T[TranslationKeys.LibraryBatchUpdatedTitle],
                    UpdateSummaryText.OutcomeTitle.NotCompleted => T[TranslationKeys.LibraryBatchUpdateFailedTitle],
                    _ => T[TranslationKeys.LibraryBatchNothingChangedTitle],
                };
                offerAppUpdate = await _seams.ShowBatchSummaryAsync(summary, title,
                    failures > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information,
                    outcome.AnyFailureWithCode(ProductUpdateTarget.RefusedOutcomeCode));
            }

            if (flow != BatchUpdateSummaryFlow.SummaryOnly)
            {
                _seams.ShowRestart(MsiOperationType.Update);
            }

            await _seams.ReloadListAsync();

            if (offerAppUpdate)
            {
                await _seams.CheckAppUpdateAsync();
            }
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, FailureFunnelSource.LibraryBatchUpdateFailed, nameof(LibraryActions));
            Dialog(string.Format(T[TranslationKeys.LibraryUpdateFailed], ex.Message),
                T[TranslationKeys.LibraryErrorTitle], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (trigger is not null)
            {
                trigger.IsEnabled = true;
                trigger.Content = idleContent;
            }
        }
    }

    public async Task UpdateManyInstalledAsync(List<InstalledProductViewModel> productsToUpdate,
        ILibraryActionButton? trigger, string? idleContent)
    {
        await UpdateAndReportAsync(productsToUpdate.Select(ToUpdateTarget).ToList(),
            trigger, idleContent);
    }

    public async Task UpdateManyListedAsync(List<UpdateItemViewModel> items,
            ILibraryActionButton? trigger, string? idleContent)
    {
        await UpdateAndReportAsync(items.Where(x => x.AvailableReleaseId != Guid.Empty)
                .Select(ToUpdateTarget).ToList(), trigger, idleContent);

    }

    /// <summary>
    /// Does one library batch operation, however many products it selected.
    /// </summary>
    /// <remarks>
    /// Names the number of products it will act on and asks once, hands each one to the step its
    /// row calls for, and reports the counts and any failure for every one. A cancelled product
    /// offers to stop the products that have not started yet.
    /// </remarks>
    public async Task InstallManyAsync(LibraryBatchMode mode,
            IReadOnlyList<LibraryBatchTarget> targets, ILibraryActionButton? trigger, string? idleContent)
    {
        ArgumentNullException.ThrowIfNull(targets);

        var actionable = targets.Where(x => x.Step != LibraryBatchStep.AlreadyCurrent).ToList();
        var declined = targets.Count - actionable.Count;
        if (actionable.Count == 0)
        {
            Dialog(T[TranslationKeys.LibraryBatchNothing], T[TranslationKeys.LibraryActionTitle],
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!_seams.EnsureRegistered(_machineRegistration))
        {
            return;
        }

        // A reinstall replaces files an operating copy holds open, so that is the one prompt a
        // pass with nothing to reinstall never asks.
        if (mode == LibraryBatchMode.ReinstallInstalled)
        {
            var currentProcessId = _seams.CurrentProcessId();
            var blocked = _seams.FindProcesses("acad").Where(process => process.Id != currentProcessId).ToList();
            if (blocked.Count > 0)
            {
                Dialog(T.GetString(TranslationKeys.LibraryBatchReinstallClosed, blocked.Count),
                    T[TranslationKeys.LibraryAppClosedTitle], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        var prompt = T.GetString(ModePromptKey(mode), actionable.Count);
        var selectedReinstalls = actionable.Count(IsMsiReinstall);
        if (selectedReinstalls > 0)
        {
            prompt += T.GetString(TranslationKeys.LibraryBatchReinstallMemberNotice, selectedReinstalls);
        }
        if (actionable.Any(x => x.Step == LibraryBatchStep.Install))
        {
            prompt += T[TranslationKeys.LibraryBatchInstallNotice];
        }
        if (Dialog(prompt, T[TranslationKeys.LibraryActionTitle],
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        using var cancellation = new CancellationTokenSource();
        var restored = false;

        void RestoreTrigger()
        {
            if (trigger is not null)
            {
                trigger.IsEnabled = true;
                trigger.Content = idleContent;
            }
            restored = true;
        }

        try
        {
            if (trigger is not null)
            {
                trigger.IsEnabled = false;
                trigger.Content = T[TranslationKeys.LibraryWorking];
            }

            var started = 0;
            var alreadyCurrent = 0;
            var restartCount = 0;
            var outcome = await BulkOperationRunner.RunAsync(actionable,
                target => target.Row.ProductName,
                async (target, queuedName) =>
                {
                    started++;
                    var step = await RunBatchStepAsync(target, queuedName);
                    if (step.AlreadyCurrent)
                    {
                        alreadyCurrent++;
                    }
                    if (step.Success && step.NeedsRestart)
                    {
                        restartCount++;
                    }
                    if (!step.Cancelled)
                    {
                        return (step.Success, step.Reason, step.Code);
                    }

                    var remaining = actionable.Count - started;
                    if (remaining > 0 && Dialog(T.GetString(TranslationKeys.LibraryBatchCancelRemaining, remaining),
                            T[TranslationKeys.LibraryInstallCancelled], MessageBoxButton.YesNo,
                            MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        cancellation.Cancel();
                    }
                    return (false, T[TranslationKeys.LibraryInstallCancelled], step.Code);
                },
                cancellation.Token);

            var updatedCount = outcome.SuccessCount - alreadyCurrent;
            var summary = BulkOperationRunner.SummaryText(outcome.WithSuccessCount(updatedCount),
                T[TranslationKeys.LibraryBatchSummary], T[TranslationKeys.LibraryBatchOutcomeSucceeded],
                T[TranslationKeys.LibraryBatchOutcomeFailed], T[TranslationKeys.LibraryBatchNotStarted]);

            if (declined + alreadyCurrent > 0)
            {
                summary += string.Format(T[TranslationKeys.LibraryBatchAlreadyCurrentTag], declined + alreadyCurrent);
            }

            var nothingChanged = updatedCount == 0 && outcome.FailCount == 0 && outcome.NotStartedCount == 0;
            var summaryIcon = outcome.FailCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information;
            var offerAppUpdate = await _seams.ShowBatchSummaryAsync(summary,
                nothingChanged
                    ? T[TranslationKeys.LibraryBatchNothingChangedTitle]
                    : T[BatchInstallSummaryTitle.KeyFor(updatedCount)],
                summaryIcon, outcome.AnyFailureWithCode(ProductUpdateTarget.RefusedOutcomeCode));

            if (restartCount > 0)
            {
                _seams.ShowRestart(mode == LibraryBatchMode.ReinstallInstalled ? MsiOperationType.Repair : MsiOperationType.Update);
            }

            RestoreTrigger();
            await _seams.ReloadListAsync();

            if (offerAppUpdate)
            {
                await _seams.CheckAppUpdateAsync();
            }
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, FailureFunnelSource.LibraryBatchFailed, nameof(LibraryActions));
            Dialog(T.GetString(TranslationKeys.LibraryOperationFailed, ex.Message),
                T[TranslationKeys.LibraryErrorTitle], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The body touches page controls and can run for a long time, so the button is
            // put back even when it throws rather than left on "working".
            if (!restored)
            {
                RestoreTrigger();
            }
        }
    }

    /// <summary>Tells whether an update ended because the user cancelled it.</summary>
    public static bool IsCancelledUpdate(ProductUpdateOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        return outcome.IsCancelled || !outcome.Success && InstallFailure.IsUserCancellation(outcome.Code);
    }

    private static string ModePromptKey(LibraryBatchMode mode)
    {
        return mode switch
        {
            LibraryBatchMode.BringLicensedUpToDate => TranslationKeys.LibraryBatchPromptUpdate,
            LibraryBatchMode.ReinstallInstalled => TranslationKeys.LibraryBatchPromptReinstall,
            _ => TranslationKeys.LibraryBatchPromptInstall,
        };
    }

    private static bool IsMsiReinstall(LibraryBatchTarget target)
        => target.Step == LibraryBatchStep.Reinstall
            && target.Row.Installations.Count > 0 && IsMsi(target.Row.Installations[0]);

    private async Task<BatchStepResult> RunBatchStepAsync(LibraryBatchTarget target, string queuedName)
    {
        switch (target.Step)
        {
            case LibraryBatchStep.Update:
            {
                var updateTarget = ToUpdateTarget(target.Row);
                if (updateTarget is null)
                {
                    return new BatchStepResult(false, T[TranslationKeys.LibraryBatchNoUpdateRelease], null,
                        false, false, false);
                }

                var outcome = await _seams.CreateUpdateRunner().RunAsync(updateTarget, true, queuedName);
                var (success, reason, code) = outcome.ForBatch();
                return new BatchStepResult(success, reason, code, IsCancelledUpdate(outcome),
                    outcome.Success && outcome.AlreadyCurrent, outcome.NeedsRestart);
            }
            case LibraryBatchStep.Reinstall:
                return await ReinstallForBatchAsync(target.Row.Installations[0], queuedName);
            case LibraryBatchStep.Install:
            {
                var (success, reason, code) = await _seams.InstallByIdSilentlyAsync(target.Row.ProductId, queuedName);
                return new BatchStepResult(success, reason, code,
                    !success && InstallFailure.IsUserCancellation(code), false, false);
            }
            default:
                return new BatchStepResult(true, null, null, false, true, false);
        }
    }

    private static ProductUpdateTarget? ToUpdateTarget(LibraryRow row)
    {
        var update = row.Updates.FirstOrDefault(x => x.AvailableReleaseId != Guid.Empty);
        if (update is not null)
        {
            return ToUpdateTarget(update);
        }

        var installed = row.Installations.FirstOrDefault(x => x.HasUpdate && x.AvailableReleaseId.HasValue);
        if (installed is not null)
        {
            return ToUpdateTarget(installed);
        }

        return null;
    }

    private async Task<BatchStepResult> ReinstallForBatchAsync(InstalledProductViewModel product, string queuedName)
    {
        if (IsMsi(product))
        {
            if (_msiService is null)
            {
                return new BatchStepResult(false, T[TranslationKeys.LibraryBatchInstallerUnavailable], null,
                    false, false, true);
            }

            var repair = await _seams.MsiRepairWithWindow(_msiService, _seams.Owner(), queuedName,
                new MsiRepairRequest
                {
                    ProductId = product.ProductId,
                    ProductSlug = product.ProductSlug,
                    ProductName = product.ProductName,
                    ProductCode = product.ProductCode,
                    UpgradeCode = product.UpgradeCode
                });
            return new BatchStepResult(repair.IsSuccess,
                repair.IsSuccess ? null : BulkOperationRunner.FailureReason(repair.ErrorCode, repair.ErrorMessage),
                repair.IsSuccess ? null : repair.ErrorCode,
                !repair.IsSuccess && InstallFailure.IsUserCancellation(repair.ErrorCode), false, true);
        }

        if (_installer is null)
        {
            return new BatchStepResult(false, T[TranslationKeys.LibraryBatchInstallerUnavailable], null,
                false, false, false);
        }

        if (product.ReleaseId == Guid.Empty)
        {
            return new BatchStepResult(false, T[TranslationKeys.LibraryBatchNoRelease], null,
                false, false, false);
        }

        var result = await _seams.InstallWithWindow(_installer, _seams.Owner(), queuedName,
            product.ProductId, product.ReleaseId, _machineId, product.ProductSlug);
        if (result.IsSuccess)
        {
            ManifestSelfHealer.Session.Forget(product.ProductSlug);
        }

        return new BatchStepResult(result.IsSuccess,
            result.IsSuccess ? null : BulkOperationRunner.FailureReason(result.ErrorCode, result.ErrorMessage),
            result.IsSuccess ? null : result.ErrorCode,
            !result.IsSuccess && InstallFailure.IsUserCancellation(result.ErrorCode), false, false);
    }

    /// <summary>Repairs a product's installation.</summary>
    /// <remarks>
    /// Repair fixes an installation that is broken but still there - files missing or changed. Only
    /// an MSI installation can be repaired; for any other the button does nothing.
    /// </remarks>
    public async Task RepairProductAsync(InstalledProductViewModel product, ILibraryActionButton button)
    {
        if (_msiService is null || !IsMsi(product))
        {
            return;
        }

        try
        {
            button.IsEnabled = false;
            button.Content = T[TranslationKeys.LibraryChecking];
            await RepairAsync(product);
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, FailureFunnelSource.LibraryRepairFailed, nameof(LibraryActions));
            Dialog(T.GetString(TranslationKeys.LibraryRepairFailed, ex.Message),
                T[TranslationKeys.LibraryRepairTitle], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
            button.Content = T[TranslationKeys.LibraryActionRepair];
        }
    }

    private async Task RepairAsync(InstalledProductViewModel product)
    {
        if (_msiService is null)
        {
            return;
        }

        var request = new MsiRepairRequest
        {
            ProductId = product.ProductId,
            ProductSlug = product.ProductSlug,
            ProductName = product.ProductName,
            ProductCode = product.ProductCode,
            UpgradeCode = product.UpgradeCode
        };

        var result = await _seams.MsiRepairWithWindow(_msiService, _seams.Owner(), product.ProductName, request);

        if (result.IsSuccess)
        {
            _seams.ShowRestart(MsiOperationType.Repair);
            await _seams.ReloadListAsync();
        }
        else
        {
            Dialog(T.GetString(TranslationKeys.LibraryRepairFailed, result.ErrorMessage ?? string.Empty),
                T[TranslationKeys.LibraryRepairTitle], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task IntegrityAsync(InstalledProductViewModel product)
    {
        if (_msiService is null)
        {
            return;
        }

        var result = await _seams.VerifyIntegrityAsync(_msiService, product.ProductSlug);

        if (result == null)
        {
            Dialog(T[TranslationKeys.LibraryIntegrityStatusUnknown],
                T[TranslationKeys.LibraryCheckIntegrity], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (result.IsOk)
        {
            Dialog(string.Format(T[TranslationKeys.LibraryIntegrityOk], result.TotalFiles),
                T[TranslationKeys.LibraryCheckIntegrity], MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var corruptedCount = result.CorruptedFiles?.Count ?? 0;
        var question = T.GetString(TranslationKeys.LibraryIntegrityProblem, corruptedCount) + "\n\n" +
            T[TranslationKeys.LibraryIntegrityRepairQuestion];

        if (Dialog(question, T[TranslationKeys.LibraryIntegrityTitle],
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            await RepairAsync(product);
        }
    }

    /// <summary>
    /// Checks one product's installed files for damage, and offers a repair when something is off.
    /// </summary>
    public async Task CheckProductIntegrityAsync(InstalledProductViewModel product, ILibraryActionButton button)
    {
        if (_msiService is null || !IsMsi(product))
        {
            return;
        }

        try
        {
            button.IsEnabled = false;
            button.Content = T[TranslationKeys.LibraryChecking];
            await IntegrityAsync(product);
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, FailureFunnelSource.LibraryIntegrityCheckFailed, nameof(LibraryActions));
            Dialog(T.GetString(TranslationKeys.LibraryIntegrityProblem, ex.Message),
                T[TranslationKeys.LibraryIntegrityTitle], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
            button.Content = T[TranslationKeys.LibraryCheckIntegrity];
        }
    }

    /// <summary>
    /// Copies the installation's product identity into a flat <see cref="ProductUpdateTarget"/>.
    /// </summary>
    /// <remarks>
    /// A snapshot rather than a reference: the updater runs well after this is called, during
    /// which a catalogue refresh can replace the rows the button came from.
    /// </remarks>
    private static ProductUpdateTarget ToUpdateTarget(InstalledProductViewModel product)
    {
        return new ProductUpdateTarget
        {
            InstallationId = product.InstallationId,
            ProductId = product.ProductId,
            ProductName = product.ProductName,
            ProductSlug = product.ProductSlug,
            InstalledVersion = product.InstalledVersion,
            AvailableVersion = product.AvailableVersion,
            AvailableReleaseId = product.AvailableReleaseId,
            DistributionType = product.DistributionType,
        };
    }

    /// <summary>Plain message for a removed add-on, with any copies it left behind named.</summary>
    internal static string RemovalMessage(string productName, string installRoot,
            IReadOnlyList<string>? otherCopies)
    {
        var message = installRoot.Length > 0
            ? string.Format(T[TranslationKeys.LibraryRemoveSuccess], productName)
            : T.GetString(TranslationKeys.LibraryRemoveSuccessNoPath, productName);
        if (otherCopies is { Count: > 0 })
        {
            message += "\n\n" + T.GetString(TranslationKeys.LibraryUninstallOtherCopies, string.Join(", ", otherCopies));
        }
        return message;
    }

    private static bool IsMsi(InstalledProductViewModel installed) => string.Equals(installed.DistributionType,
            "msi", StringComparison.OrdinalIgnoreCase);

    private static ProductUpdateTarget ToUpdateTarget(UpdateItemViewModel update)
    {
        return new ProductUpdateTarget
        {
            InstallationId = update.InstallationId,
            ProductId = update.ProductId,
            ProductName = update.Name,
            ProductSlug = update.ProductSlug,
            InstalledVersion = update.CurrentVersion,
            AvailableVersion = update.NewVersion,
            AvailableReleaseId = update.AvailableReleaseId,
            DistributionType = update.DistributionType,
        };
    }

    private readonly record struct BatchStepResult(bool Success, string? Reason, string? Code,
        bool Cancelled, bool AlreadyCurrent, bool NeedsRestart);
}
