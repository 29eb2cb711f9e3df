/*
 * Handles the product page's installer actions, favorites, external links, the outcome of a local
 * bundle install and the Debug-panel licence actions. Installer install, uninstall and repair each
 * hand the work to shared helpers. On success they show a modal restart dialog and then refresh
 * the page through DetermineProductStatusAsync and SetStatusAndActions, in that order. Refused
 * installs go through OfferChoiceInsteadOfRefusalAsync, which can start a trial, scroll to the
 * plans, check for an app update or rerun the same install. Every Debug-panel button goes through
 * ExecuteDebugActionAsync, which asks for confirmation, reports the result and re-reads licence
 * state. The page fields _product, _productStatus, _msiService and the API clients are read
 * throughout.
 */
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Installation.Msi;
using IxveLor.Infrastructure.Installation.Models;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Notifications;
using IxveLor.Infrastructure.Wpf.Controls;
using System.Diagnostics;
using Syberio.Commands.User.Services;

namespace Syberio.Commands.User.Pages;

public partial class ProductDetailPage : Page
{
    /// <summary>
    /// Acts only when the product status marks it as an installer distribution and an installer
    /// service exists. The busy flag and the button label are set before the await and restored in
    /// finally, so they come back whether the check completes or throws.
    /// </summary>
    private async void VerifyIntegrity_Click(object sender, RoutedEventArgs e)
    {
        // Because the handler is async void, this flag is what stops a second click from starting
        // another check while the first is still awaiting.
        if (_isOperationInProgress || _product == null)
            return;

        var isMsiProduct = IsMsiProduct();

        if (isMsiProduct && _msiService != null)
        {
            try
            {
                SetOperationInProgress(true);
                VerifyIntegrityButton.Content = Loc["Product_Verifying"];

                await VerifyIntegrityMsiAsync();
            }
            catch (Exception ex)
            {
                // An exception is recorded and then shown with its message. The same format key is
                // also filled with a corrupted-file count in VerifyIntegrityMsiAsync.
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
                IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc.GetString("Product_IntegrityFailedFmt", ex.Message), Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetOperationInProgress(false);
                VerifyIntegrityButton.Content = Loc["Product_VerifyIntegrity"];
            }
            return;
        }

    }

    /// <summary>
    /// Both link buttons do nothing when the product or its URL is missing or empty. Otherwise they
    /// go through OpenExternalUrl, so the link policy applies to each of them.
    /// </summary>
    private void GoToWebsite_Click(object sender, RoutedEventArgs e)
    {
        if (_product == null || string.IsNullOrEmpty(_product.ExternalPurchaseUrl))
            return;
        OpenExternalUrl(_product.ExternalPurchaseUrl);
    }

    private void ExternalDownload_Click(object sender, RoutedEventArgs e)
    {
        if (_product == null || string.IsNullOrEmpty(_product.ExternalDownloadUrl))
            return;
        OpenExternalUrl(_product.ExternalDownloadUrl);
    }

    /// <summary>
    /// The policy check comes before the test switch, so a refused URL is still reported in test
    /// runs. UseShellExecute true lets the shell open the URL with its default handler, and a
    /// failed start is recorded and shown as a warning instead of propagating to the click handler.
    /// </summary>
    private static void OpenExternalUrl(string url)
    {
        // Never Process.Start a server string without the https policy — refuse and explain instead.
        if (!IxveLor.Contracts.Links.ExternalLinkPolicy.IsAllowed(url))
        {
            IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(
                Loc.GetString("Common_LinkRefusedNotHttpsFmt", url),
                Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The comparison is ordinal and exact, so only the value "1" skips launching. Values such
        // as "true" or " 1" still open the browser after the URL has passed the policy.
        if (string.Equals(Environment.GetEnvironmentVariable("IXVELOR_TEST_SKIP_OPEN_BROWSER"), "1", StringComparison.Ordinal))
            return;

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
            IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc.GetString("Common_OpenLinkError", url), Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Navigation happens only when the hosting window is a UserWindow; under any other host this
    /// call does nothing.
    /// </summary>
    private void NavigateToCatalog()
    {
        var window = Window.GetWindow(this);
        if (window is UserWindow userWindow) userWindow.NavigateTo(UserRoute.Catalog);
    }

    /// <summary>
    /// Reads the favorite flag once for the current product id. A failed response leaves
    /// _isFavorite and the icon as they were, and exceptions are recorded but never shown to the
    /// user.
    /// </summary>
    private async Task LoadFavoriteStatusAsync()
    {
        if (_favoritesClient == null || !_productId.HasValue) return;
        try
        {
            var result = await _favoritesClient.IsFavoriteAsync(_productId.Value);
            if (result.IsSuccess)
            {
                _isFavorite = result.Data;
                UpdateFavoriteIcon();
            }
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
        }
    }

    /// <summary>
    /// The favorite fill is set as a resource reference, so it follows theme changes. The other
    /// branch assigns a fixed transparent brush, which replaces that reference. The stroke and
    /// tooltip are derived from the same flag every time this runs.
    /// </summary>
    private void UpdateFavoriteIcon()
    {
        if (_isFavorite)
            FavoriteIcon.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "FavoriteRed");
        else
            FavoriteIcon.Fill = System.Windows.Media.Brushes.Transparent;

        FavoriteIcon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, _isFavorite ? "FavoriteRed" : "TextSecondary");
        FavoriteButton.ToolTip = _isFavorite ? Loc["Product_RemoveFromFavorites"] : Loc["Product_AddToFavorites"];
    }

    /// <summary>
    /// Calls remove when the product is currently a favorite and add otherwise. _isFavorite flips
    /// only on a success response, so a failed request keeps the old state, and the icon is redrawn
    /// in either case. The button stays disabled until finally, so a second click can't send the
    /// opposite request before the first returns.
    /// </summary>
    private async void Favorite_Click(object sender, RoutedEventArgs e)
    {
        if (_favoritesClient == null || !_productId.HasValue) return;
        try
        {
            FavoriteButton.IsEnabled = false;
            var result = _isFavorite
                ? await _favoritesClient.RemoveFromFavoritesAsync(_productId.Value)
                : await _favoritesClient.AddToFavoritesAsync(_productId.Value);
            // On failure the server's message is preferred, with the localized fallback only when
            // it is null; the notice lasts 5000 ms.
            if (result.IsSuccess)
                _isFavorite = !_isFavorite;
            else
                NotificationService.Instance.ShowError(result.ErrorMessage ?? Loc["Favorites_UpdateFailed"], 5000);
            UpdateFavoriteIcon();
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
            IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc.GetString("Common_GenericError", ex.Message), Loc["Common_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            FavoriteButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Maps each InstallBasis value to display text. Unknown uses the server-silent key, and any
    /// value not listed yields null.
    /// </summary>
    private static string InstallBasisText(InstallBasis basis) => basis switch
    {
        InstallBasis.FoundOnDisk => Loc["Product_BasisFoundOnDisk"],
        InstallBasis.ServerRecord => Loc["Product_BasisServerRecord"],
        InstallBasis.StaleServerRecord => Loc["Product_BasisStaleServerRecord"],
        InstallBasis.Unknown => Loc["Product_BasisServerSilent"],
        _ => null
    };

    /// <summary>
    /// The first test is an exact match; the second also accepts other casings such as "installer".
    /// A null _productStatus gives false.
    /// </summary>
    private bool IsMsiProduct()
    {
        return _productStatus?.DistributionType == "Installer" ||
               string.Equals(_productStatus?.DistributionType, "Installer", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false when there is no product; otherwise the on-disk decision comes from
    /// LocalInstallProbe using the evidence built by CurrentEvidence.
    /// </summary>
    private bool CheckInstalledLocally()
    {
        if (_product == null) return false;
        return LocalInstallProbe.IsOnDisk(Installer, _msiService, CurrentEvidence());
    }

    /// <summary>
    /// Dereferences _product with the null-forgiving operator, so callers must have checked it
    /// first, as CheckInstalledLocally does.
    /// </summary>
    private LocalInstallEvidence CurrentEvidence() => new(
        _product!.Slug, _productStatus?.UpgradeCode, IsMsiProduct(), _product!.Id);

    /// <summary>
    /// After InstallMsiCoreAsync returns, the result is handled in one of four ways. Success shows
    /// the restart dialog, tries to get a free licence, re-reads status and rebuilds actions, in
    /// that order, so the buttons reflect both the install and the licence. A failure before
    /// install offers a choice. A user cancellation shows a notice. Anything else shows an error.
    /// </summary>
    private async Task InstallMsiAsync(Guid releaseId)
    {
        if (_msiService == null || _product == null || _installClient == null)
            return;

        var result = await IxveLor.Infrastructure.Wpf.Helpers.ProductInstallOperations.InstallMsiCoreAsync(
            _msiService, _installClient, _pendingQueue, Window.GetWindow(this),
            _product.Id, _product.Slug, _product.Name ?? _product.Slug, releaseId, _machineId,
            _productStatus?.UpgradeCode, _productStatus?.ProductCode, _product.LatestVersion);

        if (result.IsSuccess)
        {
            ShowRestartDialog(IxveLor.Infrastructure.Wpf.Views.MsiOperationType.Install);

            // Acquire a free license if free:true
            await TryAcquireFreeLicenseAsync();
            await DetermineProductStatusAsync();
            SetStatusAndActions();
        }
        else if (result.FailedBeforeInstall)
        {
            // A null or whitespace error message is shown as the generic download-unavailable
            // text; otherwise the message is put into the install-failed text.
            var downloadFailureText = string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? Loc["Error_DownloadUrlUnavailable"]
                : Loc.GetString("Product_InstallFailed", result.ErrorMessage);
            // The retry delegate calls InstallMsiAsync again with the same releaseId, so a retry
            // goes through this whole method again, including its own refusal handling. The plain
            // dialog appears only when no choice was offered.
            if (!await OfferChoiceInsteadOfRefusalAsync(result.ErrorCode, downloadFailureText, Loc["Product_InstallErrorTitle"],
                () => InstallMsiAsync(releaseId)))
            IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(downloadFailureText, Loc["Product_InstallErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        else if (result.WasUserCancellation)
        {
            IxveLor.Infrastructure.Wpf.Helpers.PageHelpers.ShowOperationCancelled("Plugin_InstallCancelled");
        }
        else
        {
            IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc.GetString("Product_InstallFailed", result.ErrorMessage ?? ""), Loc["Product_InstallErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Needs a known installation id. A process named acad is refused with a warning, and the close
    /// gate must return true before any uninstall request is built.
    /// </summary>
    private async Task UninstallMsiAsync()
    {
        if (_msiService == null || _product == null || _productStatus == null)
            return;
        if (_productStatus.InstallationId == null)
            return;

        // Uninstalling from inside AutoCAD itself is refused with a warning.
        if (Process.GetCurrentProcess().ProcessName.Equals("acad", StringComparison.OrdinalIgnoreCase))
        {
            IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(
                Loc["Product_UninstallCurrentProcessWarning"],
                Loc["Plugin_CloseAutoCADRequired"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Gate: ask the user to save and close AutoCAD manually.
        if (!await AutoCadCloseGate.ForWindow().EnsureClosedAsync(_product.Name ?? _product.Slug, string.Format(Loc["Product_DlyaUdaleniyaNeobkhodimoZakrytFmt"], _product.Name ?? _product.Slug), Loc["Plugin_SaveAndCloseHint"]))
            return;
        // Keeping the id in a local lets the server report delegate and the pending operation both
        // use it after _productStatus.InstallationId is cleared below.
        var installationId = _productStatus.InstallationId!.Value;
        var msiRequest = new MsiUninstallRequest
        {
            ProductId = _product.Id,
            ProductSlug = _product.Slug,
            ProductName = _product.Name ?? _product.Slug,
            InstallationId = installationId,
            ProductCode = _productStatus.ProductCode,
            UpgradeCode = _productStatus.UpgradeCode
        };

        var uninstallResult = await IxveLor.Infrastructure.Wpf.Views.InstallerOperations.UninstallAsync(
            _msiService,
            Window.GetWindow(this),
            _product.Name ?? string.Empty,
            msiRequest);

        if (uninstallResult.IsSuccess)
        {
            // The client is copied into a local so the delegate captures the non-null reference
            // checked here. SendOrDeferAsync receives the direct call, a ReportUninstall
            // PendingOperation stamped with UTC time, and _pendingQueue.
            var installApi = _installClient;
            if (installApi is not null)
                await IxveLor.Infrastructure.Installation.ServerNotification.SendOrDeferAsync(
                    () => installApi.UninstallProductAsync(installationId), new IxveLor.Infrastructure.Installation.PendingOperation
                    {
                        Type = PendingOperationType.ReportUninstall,
                        CreatedAtUtc = DateTime.UtcNow,
                        InstallationId = installationId
                    }, _pendingQueue);
            ShowRestartDialog(IxveLor.Infrastructure.Wpf.Views.MsiOperationType.Uninstall);
            // The local status and the session cache are cleared before SetStatusAndActions, so
            // the page shows not-installed without a new server read.
            _productStatus.IsInstalled = false;
            _productStatus.InstallationId = null;
            _productStatus.InstalledVersion = null;
            SessionLocalInstallCache.Forget(_product.Id);
            SetStatusAndActions();
        }
        else
        {
            HandleMsiUninstallError(uninstallResult);
        }
    }

    /// <summary>
    /// The message key comes from the error code together with the installer exit code, and only
    /// Product_UninstallFailed has the raw error message formatted into it. The icon is Information
    /// for a user cancel and Error for a generic failure. It is Warning for every other key, and
    /// also for Product_UninstallFailed when the code is MSI_STILL_REGISTERED.
    /// </summary>
    private void HandleMsiUninstallError(MsiOperationResult msiResult)
    {
        var messageKey = MsiUninstallErrorText.KeyFor(msiResult.ErrorCode, msiResult.MsiExitCode);
        var msg = messageKey == "Product_UninstallFailed" ? Loc.GetString(messageKey, msiResult.ErrorMessage ?? "") : Loc[messageKey];
        var icon = messageKey == "Product_UninstallCancelledByUser" ? MessageBoxImage.Information :
                   messageKey == "Product_UninstallFailed" && msiResult.ErrorCode != "MSI_STILL_REGISTERED" ? MessageBoxImage.Error :
                   MessageBoxImage.Warning;
        IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(msg, Loc["Product_UninstallErrorTitle"], MessageBoxButton.OK, icon);
    }

    /// <summary>
    /// Needs no installation id, only product and status. Success re-reads status and rebuilds
    /// actions, a user cancellation is ignored silently, and any other failure is shown with its
    /// message.
    /// </summary>
    private async Task RepairMsiAsync()
    {
        if (_msiService == null || _product == null || _productStatus == null)
            return;

        var repairRequest = new MsiRepairRequest
        {
            ProductId = _product.Id,
            ProductSlug = _product.Slug,
            ProductName = _product.Name ?? _product.Slug,
            ProductCode = _productStatus.ProductCode,
            UpgradeCode = _productStatus.UpgradeCode
        };

        var repairResult = await IxveLor.Infrastructure.Wpf.Views.InstallerOperations.RepairAsync(
            _msiService,
            Window.GetWindow(this),
            _product.Name ?? string.Empty,
            repairRequest);

        if (repairResult.IsSuccess)
        {
            ShowRestartDialog(IxveLor.Infrastructure.Wpf.Views.MsiOperationType.Repair);
            await DetermineProductStatusAsync();
            SetStatusAndActions();
        }
        else if (!InstallFailure.IsUserCancellation(repairResult.ErrorCode))
        {
            IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc.GetString("Product_RepairFailedFmt", repairResult.ErrorMessage ?? ""), Loc["Product_RepairFailed"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A null result is treated as a missing manifest. An OK result reports TotalFiles. Otherwise
    /// the corrupted-file count is shown, with a null list counted as 0, and answering Yes runs
    /// RepairMsiAsync; for example, 3 corrupted files produce a prompt built with 3.
    /// </summary>
    private async Task VerifyIntegrityMsiAsync()
    {
        if (_msiService == null || _product == null)
            return;

        var integrityResult = await _msiService.VerifyIntegrityAsync(_product.Slug);

        if (integrityResult == null)
        {
            IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(Loc["Product_IntegrityNoManifest"], Loc["Product_VerifyIntegrity"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (integrityResult.IsOk)
        {
            IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(
                string.Format(Loc["Product_IntegrityOk"], integrityResult.TotalFiles),
                Loc["Product_VerifyIntegrity"], MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            var corruptedCount = integrityResult.CorruptedFiles?.Count ?? 0;
            var repairResult = IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(
                Loc.GetString("Product_IntegrityFailedFmt", corruptedCount),
                Loc["Product_IntegrityFailed"], MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (repairResult == MessageBoxResult.Yes)
                await RepairMsiAsync();
        }
    }

    /// <summary>
    /// The dialog is modal and owned by the page's window, so the caller's next steps, such as the
    /// status refresh, run only after the user closes it.
    /// </summary>
    private void ShowRestartDialog(IxveLor.Infrastructure.Wpf.Views.MsiOperationType operationType)
    {
        var dialog = new IxveLor.Infrastructure.Wpf.Views.AutoCadRestartDialog();
        dialog.SetOperationType(operationType);
        dialog.Owner = Window.GetWindow(this);
        dialog.ShowDialog();
    }

    /// <summary>
    /// Обработка результата локальной установки bundle: показывает
    /// диалог об успехе/ошибке и, если плагин умеет NETLOAD, предлагает
    /// загрузить его в AutoCAD.
    /// </summary>
    private async Task HandleBundleInstallResult(LocalInstallResult installResult, Guid releaseId)
    {
        // On success the message starts with name, version and path and gets exactly one suffix.
        // It is plugin-loaded when NETLOAD succeeds, and auto-load-failed when NETLOAD fails for
        // another reason. It is restart-required when the host is not running, when no connector
        // is registered, or when the plugin has no NETLOAD path.
        if (installResult.IsSuccess)
        {
            var successMessage = Loc.GetString("Product_InstallSuccess", _product.Name ?? "", installResult.Data?.Version ?? "", installResult.Data?.InstallPath ?? "");

            if (installResult.Data?.CanNetload == true && !string.IsNullOrEmpty(installResult.Data.NetloadDllPath))
            {
                SetOperationInProgress(true, Loc["Product_PluginLoading"]);
                // TryGetService can return null when no connector is available; in that case the
                // restart-required text is used.
                var connector = IxveLor.Infrastructure.AppBootstrapper.TryGetService<IxveLor.Infrastructure.AutoCAD.IAutoCADConnector>();

                if (connector != null)
                {
                    var netloadResult = await connector.ExecuteNetloadAsync(installResult.Data.NetloadDllPath);
                    if (netloadResult.IsSuccess)
                        successMessage += Loc["Product_PluginLoadedReady"];
                    else if (netloadResult.AutoCADNotRunning)
                        successMessage += Loc["Product_RestartAutoCADRequired"];
                    else
                        successMessage += Loc["Product_PluginAutoLoadFailed"];
                }
                else
                {
                    successMessage += Loc["Product_RestartAutoCADRequired"];
                }
            }
            else
            {
                successMessage += Loc["Product_RestartAutoCADRequired"];
            }

            IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(successMessage, Loc["Product_InstallCompleteTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
            await TryAcquireFreeLicenseAsync();
            await DetermineProductStatusAsync();
            SetStatusAndActions();
        }
        else
        {
            if (InstallFailure.IsUserCancellation(installResult.ErrorCode))
                return; // User cancelled — not an error

            // DOWNLOAD_FORBIDDEN gets its own text; every other code gets the install-failed text
            // with the server message, or an empty string.
            var errorMessage = installResult.ErrorCode == "DOWNLOAD_FORBIDDEN"
                ? Loc["Error_DownloadForbidden"]
                : Loc.GetString("Product_InstallFailed", installResult.ErrorMessage ?? "");

            // The retry delegate reruns InstallProductCoreAsync for the same release; the plain
            // error appears only when no choice was offered.
            if (!await OfferChoiceInsteadOfRefusalAsync(installResult.ErrorCode, errorMessage, Loc["Product_InstallErrorTitle"],
                () => InstallProductCoreAsync(releaseId)))
            IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(errorMessage, Loc["Product_InstallErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Applies only to products marked free or having a free tier. A failed response becomes a 4000
    /// ms warning built from the message, else the code, else "?".
    /// </summary>
    private async Task TryAcquireFreeLicenseAsync()
    {
        if (_product == null || _licenseClient == null)
            return;
        if (!_product.IsFree && !_product.HasFreeTier)
            return;

        try
        {
            var result = await _licenseClient.EnsureFreeLicenseAsync(_product.Id);
            if (!result.IsSuccess)
                NotificationService.Instance.ShowWarning(string.Format(Loc["Product_FreeLicenseNotAcquiredFmt"], result.ErrorMessage ?? result.ErrorCode ?? "?"), 4000);
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
            // Free license acquisition failure should not block the install flow
        }
    }

    private Task CheckDebugModeAsync() => Task.CompletedTask;

    /// <summary>
    /// _isDebugExpanded holds the panel state; each click flips it and sets both the panel
    /// visibility and the arrow glyph from it.
    /// </summary>
    private void DebugToggle_Click(object sender, RoutedEventArgs e)
    {
        _isDebugExpanded = !_isDebugExpanded;
        DebugActionsPanel.Visibility = _isDebugExpanded
            ? Visibility.Visible
            : Visibility.Collapsed;
        DebugToggleArrow.Text = _isDebugExpanded ? "▼" : "▶";
    }

    /// <summary>
    /// The lambda runs only after confirmation and needs _debugClient and _productId to be set at
    /// that point. The trial-reset response is converted into a Debug-panel result before
    /// ExecuteDebugActionAsync inspects it.
    /// </summary>
    private async void DebugResetTrial_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteDebugActionAsync(
            Loc["Product_DebugResetTrialConfirm"],
            async () => MapTrialResetToDebugResult(
                await _debugClient!.ResetTrialSelfServeAsync(_productId.Value)));
    }

    /// <summary>Maps a trial-reset response to a Debug-panel result.</summary>
    private static ApiResponse<DebugActionResultDto> MapTrialResetToDebugResult(
        ApiResponse<TrialResetResponseDto> response)
    {
        // Builds a failed response carrying only the message; StatusCode and Data keep their
        // defaults.
        static ApiResponse<DebugActionResultDto> Fail(string message) => new()
        {
            IsSuccess = false,
            ErrorMessage = message
        };

        // The call is classified as successful only when the response succeeded and carries data.
        // On success the revoked-licence count fills both the message and AffectedCount, falling
        // back to 0. In the default case the first server failure string wins, then the response
        // error, then the generic error text.
        switch (ProductTrialDisplay.ClassifyTrialReset(
            response.IsSuccess && response.Data is not null, response.StatusCode, response.Data?.Failures))
        {
            case TrialResetUiOutcome.Success:
                return new ApiResponse<DebugActionResultDto>
                {
                    IsSuccess = true,
                    StatusCode = response.StatusCode,
                    Data = new DebugActionResultDto
                    {
                        IsSuccess = true,
                        Message = string.Format(
                            IxveLor.Infrastructure.Localization.LocalizationService.Instance["Product_DebugTrialResetSuccessFmt"],
                            response.Data?.LicensesRevoked ?? 0),
                        AffectedCount = response.Data?.LicensesRevoked ?? 0
                    }
                };
            case TrialResetUiOutcome.NotAvailable:
                return Fail(IxveLor.Infrastructure.Localization.LocalizationService.Instance["Product_DebugTrialResetUnavailable"]);
            case TrialResetUiOutcome.TrialNotFound:
                return Fail(IxveLor.Infrastructure.Localization.LocalizationService.Instance["Product_DebugTrialResetNotFound"]);
            default:
                return Fail(response.Data?.Failures is { Length: > 0 } f
                    ? f[0]
                    : response.ErrorMessage ?? IxveLor.Infrastructure.Localization.LocalizationService.Instance["Common_Error"]);
        }
    }

    private async void DebugExpireTrial_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteDebugActionAsync(
            "Сделать Trial истёкшим?",
            () => _debugClient!.ExpireTrialAsync(_productId.Value));
    }

    /// <summary>
    /// The fixed success message replaces any message the server sends for a revoke.
    /// </summary>
    private async void DebugRevokeLicense_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteDebugActionAsync(
            "Отозвать лицензию?",
            () => _debugClient!.RevokeLicenseAsync(_productId.Value),
            successMessage: Loc["Product_DebugRevokeOverlaySuccess"]);
    }

    private async void DebugExpireLicense_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteDebugActionAsync(
            "Сделать лицензию истёкшей?",
            () => _debugClient!.ExpireLicenseAsync(_productId.Value));
    }

    /// <summary>
    /// An install or update refusal with a way forward (trial, plans, panel update, retry) is
    /// explained with one action instead of a bare error. False tells the caller to show its plain
    /// refusal; true means the prompt was shown, whatever the user picked.
    /// </summary>
    private async Task<bool> OfferChoiceInsteadOfRefusalAsync(
        string? errorCode, string refusalText, string title, Func<Task>? retryAsync)
    {
        // A null error code is passed as empty, and a trial counts as available only when the
        // status explicitly allows starting one. None returns false so the caller shows its own
        // plain refusal.
        var offer = InstallRefusalChoice.Decide(errorCode ?? string.Empty, trialIsAvailable: _productStatus?.CanStartTrial == true);
        if (offer == InstallRefusalOffer.None)
            return false;

        switch (await IxveLor.Infrastructure.Wpf.Views.InstallRefusalPrompt.ShowAsync(
                    offer, refusalText, title, _product?.TrialDays ?? 0, _product?.Name))
        {
            case InstallRefusalAction.StartTrial:
                // The prompt already asked, so the trial starts without a second confirmation.
                await StartTrialCoreAsync(false);
                break;
            case InstallRefusalAction.ShowPlans:
                ScrollToPurchaseSection();
                break;
            case InstallRefusalAction.UpdateApp:
                await IxveLor.Infrastructure.Updates.AppUpdateLauncher.CheckNowAsync();
                break;
            // Retry runs only when a delegate was given. A Retry without one, or any action not
            // listed, falls through and still returns true, so the caller shows no second dialog.
            case InstallRefusalAction.Retry when retryAsync is not null:
                await retryAsync();
                break;
        }

        return true;
    }

    /// <summary>
    /// Runs one Debug-panel action after a confirmation, reports its result and re-reads the
    /// licence state; a failure or a thrown action is shown as an error.
    /// </summary>
    private async Task ExecuteDebugActionAsync(
        string confirmText, Func<Task<ApiResponse<DebugActionResultDto>>> action, string? successMessage = null)
    {
        // Any answer other than Yes, including closing the dialog, cancels without calling the
        // action.
        if (IxveLor.Infrastructure.Wpf.ThemedMessageDialog.Show(confirmText, Loc["Common_Confirm"],
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            var result = await action();
            // Success needs both a successful response and a payload that reports success. The
            // message comes from successMessage, then the payload message, then the generic text,
            // and licence state is then reloaded through RefreshAfterPurchaseAsync.
            if (result.IsSuccess && result.Data is { IsSuccess: true } data)
            {
                NotificationService.Instance.ShowSuccess(successMessage ?? data.Message ?? Loc["Common_Success"], 4000);
                await RefreshAfterPurchaseAsync();
            }
            else
            {
                // Failure text comes from the payload message, then the response error, then the
                // generic error; it stays for 6000 ms, and licence state is not reloaded.
                NotificationService.Instance.ShowError(result.Data?.Message ?? result.ErrorMessage ?? Loc["Common_Error"], 6000);
            }
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, nameof(ExecuteDebugActionAsync));
            NotificationService.Instance.ShowError(ex.Message, 6000);
        }
    }
}
