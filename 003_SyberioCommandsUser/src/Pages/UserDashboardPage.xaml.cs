/*
 * Builds the home dashboard: each load resets cached results, then runs the newest-products strip,
 * machine registration with installations and updates, the health picture, the next charge, a
 * bundle offer and a stale-bundle scan, one after another. The installed and update results are
 * kept in fields that ShowHomeStatus later combines into the health strip, dials and attention
 * rows, so they must be filled before it runs. Each server step catches its own failures and falls
 * back to an unknown value or to a stored offline view. Inventory relinking and manifest healing
 * run in the background and only log. Click handlers move the owning UserWindow to a route or a
 * product card, and the stale-bundle banner deletes bundles only after the user confirms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Plugin;
using IxveLor.Infrastructure.Security;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Controls;
using IxveLor.Infrastructure.Wpf.Helpers;
using IxveLor.Infrastructure.Wpf.ViewModels;
using Syberio.Commands.User.Services;

namespace Syberio.Commands.User.Pages
{
    public partial class UserDashboardPage : Page
    {
        /// <summary>
        /// A new logger is created on every call; nothing is cached.
        /// </summary>
        private static ILogger Log() => LoggerFactory.Default.CreateLogger(nameof(UserDashboardPage));

        /// <summary>
        /// Each access returns the shared instance, and strings are looked up by key through its
        /// indexer or GetString.
        /// </summary>
        private static LocalizationService Loc => LocalizationService.Instance;

        /// <summary>
        /// Null means no installed list was taken in this load. HomeStatus composition and the
        /// stored-view fallback in LoadInstalledAndUpdatesAsync both check this.
        /// </summary>
        private IReadOnlyCollection<InstalledProductDto>? _installedHere;
        /// <summary>
        /// One product name per available update, in server order. The updates dial caption uses
        /// it, and it stays null when the updates call fails.
        /// </summary>
        private IReadOnlyList<string>? _updateNames;
        /// <summary>
        /// The full update list, passed to the own-plugins chips so installed products can be
        /// marked as having an update.
        /// </summary>
        private IReadOnlyCollection<ProductUpdateDto>? _updates;
        /// <summary>
        /// Computed once per load by scanning the host installations, then reused by every redraw
        /// of the installed dial.
        /// </summary>
        private string _installedHostsCaption = string.Empty;

        // Stale bundles found on this machine; the user removes them from the
        // banner. Null when nothing has been found yet.
        private IReadOnlyList<StaleBundleInfo>? _staleBundles;

        /// <summary>
        /// A throw from InitializeComponent or from starting the load is recorded, so constructing
        /// the page never fails. Because LoadDashboardData is async void, the constructor returns
        /// at its first await.
        /// </summary>
        public UserDashboardPage()
        {
            try
            {
                InitializeComponent();
                LoadDashboardData();
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex);
            }
        }

        // Account routes are called only with a signed-in account.
        private static bool CanCallAccountRoutes =>
            CurrentUserContext.Current.IsAuthenticated;

        /// <summary>
        /// Also run by Recheck_Click, which is why every field and banner is reset first. Without
        /// the reset, a recheck could show results from the previous load.
        /// </summary>
        private async void LoadDashboardData()
        {
            try
            {
                _installedHere = null;
                _updateNames = null;
                _updates = null;
                _staleBundles = null;
                // Scans the installed hosts on the UI thread, before any await.
                _installedHostsCaption = InstalledHostsLine();
                BundleOfferBanner.Visibility = Visibility.Collapsed;
                StaleBundlesBanner.Visibility = Visibility.Collapsed;

                // The checking state is drawn before any request, and both strips are set to
                // loading.
                ShowHomeChecking();
                BeginStripsLoad();

                // LoadNewestAsync has no handler of its own, so its throw lands here and is shown
                // in the newest strip. In that case the installations step is skipped, but the
                // status is still composed below.
                try
                {
                    // The two loads run in sequence, not in parallel. Newest has to finish before
                    // installations start.
                    await LoadNewestAsync();
                    await LoadInstalledAndUpdatesAsync();
                }
                catch (Exception ex)
                {
                    FailureFunnel.Record(ex);
                    ShowNewestFailed(string.Format(Loc["Error_LoadWithMessage"], ex.Message));
                }

                // Runs after both loads so the fields are set. Any field still null becomes an
                // unknown value in the picture.
                ShowHomeStatus();
                // Each of these three loads catches its own server failures, so one failing does
                // not stop the next. The outer catch takes anything that escapes.
                await LoadNextChargeAsync();
                await LoadBundleOfferAsync();
                await LoadStaleBundlesAsync();
            }
            catch (Exception ex)
            {
                // The method is async void, so an uncaught throw would reach the dispatcher, not the caller.
                FailureFunnel.Record(ex);
            }
        }

        // "Next charge" is a server fact, so it is fetched; without an answer
        // the dial shows the unknown value.
        private async Task LoadNextChargeAsync()
        {
            // Reset first so that a missing client, a failed answer or an exception all leave the
            // unknown value.
            NextChargeText.Text = Loc["Home_ValueUnknown"];
            NextChargeDetail.Text = string.Empty;

            AccountSubscriptionsDto? data = null;
            try
            {
                // Null when the client is not registered. The data then stays null and the picture
                // gets no data.
                var api = AppBootstrapper.TryGetService<SubscriptionApiClient>();
                if (api is not null)
                {
                    var response = await api.GetAccountSubscriptionsAsync();
                    // A failed response also leaves data null. NextCharge.From chooses the state
                    // from whatever it receives.
                    if (response.IsSuccess)
                    {
                        data = response.Data;
                    }
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex);
            }

            // Always reached, with null data too, so the dial is redrawn on every path.
            ShowNextCharge(IxveLor.Infrastructure.ApiClient.NextCharge.From(data));
        }

        private void ShowNextCharge(IxveLor.Infrastructure.ApiClient.NextCharge.Picture picture)
        {
            // The date text exists only when the picture carries a UTC date.
            var date = picture.DateUtc is { } utc ? SubscriptionDates.MoscowDate(utc) : null;
            switch (picture.State)
            {
                case NextChargeState.Known:
                    // Amount is dereferenced without a check, so a Known picture must carry an
                    // amount.
                    NextChargeText.Text = BillingSummary.AmountValueText(picture.Amount!.Value);
                    // The currency code defaults to "RUB" when the picture has none.
                    var symbol = PageHelpers.CurrencySymbol(picture.Currency ?? "RUB");
                    // With a date, the unit reads "symbol — date"; without one, it is just the
                    // symbol.
                    NextChargeUnit.Text = date is null ? symbol : symbol + " — " + date;
                    // The name and the autopay text are joined with " · " and empty parts are
                    // dropped. For example, name "Pro" with autopay false gives "Pro · " plus the
                    // autopay-off text, and an empty name with unknown autopay gives an empty
                    // line.
                    NextChargeDetail.Text = string.Join(" · ",
                        new[] { picture.Name, AutopayText(picture.AutoChargeAllowed) }
                            .Where(t => !string.IsNullOrEmpty(t)));
                    // The value turns orange only when auto-charge is explicitly false. An unknown
                    // (null) flag keeps the default brush.
                    SetDialValueTone(NextChargeText,
                        picture.AutoChargeAllowed == false ? "WarningOrange" : null);
                    break;

                case NextChargeState.None:
                    NextChargeText.Text = Loc["Home_ValueUnknown"];
                    NextChargeUnit.Text = Loc["Home_NextChargeNone"];
                    NextChargeDetail.Text = string.Empty;
                    SetDialValueTone(NextChargeText, null);
                    break;

                // Any other state shows the unknown value, with the date, if there is one, moved
                // into the detail line.
                default:
                    NextChargeText.Text = Loc["Home_ValueUnknown"];
                    NextChargeUnit.Text = string.Empty;
                    NextChargeDetail.Text = date ?? string.Empty;
                    SetDialValueTone(NextChargeText, null);
                    break;
            }
        }

        /// <summary>
        /// A null flag gives null, so the detail line drops the autopay part.
        /// </summary>
        private static string? AutopayText(bool? allowed) => allowed switch
        {
            true => Loc["Home_AutopayOn"],
            false => Loc["Home_AutopayOff"],
            _ => null,
        };

        // Мультипродуктовое предложение — от сервера, не из кода.
        // Баннер только показывает; переход — страница подписок (UserRoute.Subscription).
        private async Task LoadBundleOfferAsync()
        {
            // Without a catalog client there is no offer, and the banner stays collapsed from the
            // reset in LoadDashboardData.
            var catalog = AppBootstrapper.TryGetService<CatalogApiClient>();
            if (catalog is null)
            {
                return;
            }

            // Статус пула спрашивается только с входом в аккаунт; само
            // предложение — из каталога пакетов.
            ApiResponse<PoolSubscriptionStatusDto>? status = null;
            var pool = AppBootstrapper.TryGetService<PoolSubscriptionApiClient>();
            // The status is requested only when ShouldAskStatus allows it for the sign-in flag and
            // client presence. The second test also guarantees pool is non-null at the call.
            if (BundleBannerChoice.ShouldAskStatus(CanCallAccountRoutes, pool is not null)
                && pool is not null)
            {
                // A failed call leaves status null, and Interpret receives it that way.
                try { status = await pool.GetStatusAsync(); }
                catch (Exception ex) { FailureFunnel.Record(ex); }
            }
            // Interpret gets the same two flags plus the possibly null status, and turns them into
            // a state for OfferFor.
            var state = BundleBannerChoice.Interpret(CanCallAccountRoutes, pool is not null, status);

            CatalogBundlesClientDto? bundles = null;
            try
            {
                var response = await catalog.GetBundlesAsync();
                if (response.IsSuccess) { bundles = response.Data; }
            }
            catch (Exception ex) { FailureFunnel.Record(ex); }

            // A null offer leaves the banner hidden. Only a non-null offer fills and shows it.
            var offer = BundleBannerChoice.OfferFor(state, bundles, false);
            if (offer is null)
            {
                return;
            }

            BundleOfferNameText.Text = offer.Name;
            BundleOfferItemsList.ItemsSource = offer.Products;
            // The product list is hidden when the offer has no products.
            BundleOfferItemsList.Visibility = offer.Products.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            // The price line is filled and shown only when MinMonthlyPrice is present; otherwise
            // it is emptied and collapsed.
            BundleOfferPriceText.Text = offer.MinMonthlyPrice is { } price
                ? Loc.GetString("Catalog_BundleOfferPriceFmt",
                    PageHelpers.FormatCurrency(price))
                : string.Empty;
            BundleOfferPriceText.Visibility = offer.MinMonthlyPrice is null
                ? Visibility.Collapsed : Visibility.Visible;
            // The banner is made visible last, after every part of it is filled.
            BundleOfferBanner.Visibility = Visibility.Visible;
        }

        // «Подробнее» баннера — страница подписок в этом же UserWindow.
        private void BundleOfferDetails_Click(object sender, RoutedEventArgs e)
        {
            (Window.GetWindow(this) as UserWindow)?.NavigateTo(UserRoute.Subscription);
        }

        // Stale bundles on the machine are found in the background and shown in
        // the banner; the banner removes only what the user confirms.
        private async Task LoadStaleBundlesAsync()
        {
            // Every failure here is recorded and logged, and the banner stays collapsed.
            try
            {
                var inventory = AppBootstrapper.TryGetService<InstalledProductsStateService>();
                if (inventory is null)
                {
                    return;
                }

                // ConfigureAwait(true) returns each continuation to the UI thread, which the
                // banner updates below require.
                var state = await inventory.LoadAsync().ConfigureAwait(true);
                // The unknown-key check and the disk scan run on the thread pool, keeping the UI
                // thread free.
                var unknownKeySeenRecently = await Task.Run(ProductKeyUnknownReport.HasRecentUnknownKey)
                    .ConfigureAwait(true);
                // Find receives the search roots, the platform bundle, the inventory items,
                // whether the inventory is known, and the unknown-key flag.
                var bundles = await Task.Run(() => StaleBundleDetector.Find(
                        AutodeskBundlePaths.ProductSearchRoots,
                        AutodeskBundlePaths.PlatformBundle,
                        state.Items,
                        state.IsKnown,
                        unknownKeySeenRecently))
                    .ConfigureAwait(true);
                // The list is stored even when no banner is shown below. It is this exact list
                // that the remove click later deletes.
                _staleBundles = bundles;

                // A null view means nothing to show, and the banner stays collapsed.
                var view = StaleBundleBannerPresenter.Present(
                    bundles, unknownKeySeenRecently);
                if (view is null)
                {
                    return;
                }

                StaleBundlesText.Text = view.Text;
                // The banner can show its text with the remove button hidden.
                StaleBundlesRemoveButton.Visibility = view.ShowRemoveButton
                    ? Visibility.Visible : Visibility.Collapsed;
                StaleBundlesBanner.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex);
                Log().Warning($"LoadStaleBundlesAsync: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds one line per bundle: "— name (version) · path". The name falls back to the path's
        /// file name and the version is left out when empty. For example, an empty name, version
        /// "1.2" and path D:\P\Tool.bundle give "— Tool.bundle (1.2) · D:\P\Tool.bundle".
        /// </summary>
        private static string BundleLines(IEnumerable<StaleBundleInfo> bundles) =>
            string.Join("\n", bundles.Select(b => "— "
                + (string.IsNullOrEmpty(b.DisplayName) ? Path.GetFileName(b.BundlePath) : b.DisplayName)
                + (string.IsNullOrEmpty(b.Version) ? string.Empty : $" ({b.Version})")
                + " · " + b.BundlePath));

        // Удаление — пользовательское, с подтверждением всего списка.
        private async void StaleBundlesRemove_Click(object sender, RoutedEventArgs e)
        {
            // The field is copied to a local, so the dialog and the removal use the same list even
            // if a recheck resets the field during the await.
            var bundles = _staleBundles;
            // A null or empty list does nothing.
            if (bundles is not { Count: > 0 })
            {
                return;
            }

            // If any bundle is of the off-panel copy kind, the whole confirmation uses the
            // off-panel wording.
            var question = bundles.Any(b => b.Kind == StaleBundleKind.OffPanelCopy)
                ? "Home_StaleBundlesOffPanelConfirmFmt"
                : "Home_StaleBundlesConfirmFmt";
            // The format receives the bundle count first, then the lines built by BundleLines.
            var confirmed = ThemedMessageDialog.Show(
                string.Format(Loc[question], bundles.Count, BundleLines(bundles)),
                Loc["Dialog_ConfirmDeleteTitle"],
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                null, null, null, null, true);
            // Any answer other than Yes, including closing the dialog, cancels without deleting.
            if (confirmed != MessageBoxResult.Yes)
            {
                return;
            }

            // Disabled so a second click cannot start another removal while one runs. The finally
            // block re-enables it.
            StaleBundlesRemoveButton.IsEnabled = false;
            try
            {
                // The worker reports progress by setting the button's content. The finally block
                // restores the normal label.
                var worker = StaleBundleRemoval.ForWindow(
                    content => StaleBundlesRemoveButton.Content = content);
                var results = await worker.RemoveAsync(bundles);

                // The summary dialog is shown before the banner is hidden.
                ShowStaleRemovalSummary(results);

                // Cleared so the list found earlier cannot be deleted twice. The next load fills
                // it again.
                _staleBundles = null;
                StaleBundlesBanner.Visibility = Visibility.Collapsed;
                // ShouldMarkResolved decides from the per-bundle success flags whether the
                // unknown-key report is marked resolved.
                if (StaleBundleBannerPresenter.ShouldMarkResolved(results.Select(r => r.Success)))
                {
                    ProductKeyUnknownReport.MarkResolved();
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex);
                Log().Warning($"StaleBundlesRemove_Click: {ex.Message}");
            }
            finally
            {
                StaleBundlesRemoveButton.IsEnabled = true;
                StaleBundlesRemoveButton.Content = Loc["Home_StaleBundlesRemoveButton"];
            }
        }

        /// <summary>
        /// Empty results show no dialog at all.
        /// </summary>
        private void ShowStaleRemovalSummary(IReadOnlyList<StaleBundleRemovalOutcome> results)
        {
            if (results.Count == 0)
            {
                return;
            }

            var removed = results.Count(r => r.Success);
            var failed = results.Where(r => !r.Success).ToList();
            // For example, 3 results with 2 successes give the done text with 2 and 3, followed by
            // a failure block with one "— path: error" line.
            var message = string.Format(Loc["Home_StaleBundlesDoneFmt"], removed, results.Count);
            if (failed.Count > 0)
            {
                message += "\n\n" + string.Format(
                    Loc["Home_StaleBundlesFailedFmt"],
                    string.Join("\n", failed.Select(f => "— " + f.BundlePath + ": " + f.Error)));
            }

            // The icon is a warning when any removal failed and information otherwise.
            ThemedMessageDialog.Show(
                message,
                Loc["Common_DeleteCompleted"],
                MessageBoxButton.OK,
                failed.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information,
                null, null, null, null, false);
        }

        // Installations first (registering the machine yields its id), then the
        // updates asked for by the same machine.
        private async Task LoadInstalledAndUpdatesAsync()
        {
            // Without an installation client, the chips show unknown, and no registration or
            // manifest healing happens.
            var installClient = AppBootstrapper.TryGetService<InstallationApiClient>();
            if (installClient is null)
            {
                ShowOwnChipsUnknown();
                return;
            }

            // The machine is registered first, because both the installed and the updates requests
            // need its id.
            var machine = await MachineRegistrar.RegisterAsync(installClient);
            if (!machine.IsRegistered)
            {
                // A stored view is tried only when registration failed for lack of connection.
                // Other failures, or no stored view, show unknown.
                if (!machine.IsNoConnection || !ShowStoredOwnChips())
                {
                    ShowOwnChipsUnknown();
                }

                // Манифесты сверяются и без зарегистрированной машины.
                _ = Task.Run(() => HealInstalledManifestsAsync(null, Guid.Empty));
                return;
            }

            var machineId = machine.MachineId;
            // The returned error code of a failed answer is what decides, below, whether a stored
            // view may be served.
            var installedError = await LoadInstalledHereAsync(installClient, machineId);
            // Updates are requested after installations, with the same machine id.
            await LoadUpdatesSummaryAsync(installClient, machineId);
            // Fresh installations always win. _updates may still be null, and then the chips carry
            // no update marks.
            if (_installedHere is { } installedAtNow)
            {
                ShowOwnChips(installedAtNow, _updates, null);
            }
            else if (!OfflineViewStore.ShouldServeStored(false, installedError)
                     || !ShowStoredOwnChips())
            {
                ShowOwnChipsUnknown();
            }
        }

        /// <summary>
        /// Связать записи описи без ProductId с установками сервера.
        /// Тихо: только запись в журнал.
        /// </summary>
        private static async Task RelinkUnlinkedInstallRecordsAsync(
            IReadOnlyCollection<InstalledProductDto> installations)
        {
            try
            {
                var state = AppBootstrapper.TryGetService<InstalledProductsStateService>();
                if (state is null)
                {
                    return;
                }

                // ConfigureAwait(false) because nothing here touches the UI. The caller does not
                // await this, so it runs on the UI thread only until this first await.
                var healed = await state
                    .RelinkFromServerInstallationsAsync(installations)
                    .ConfigureAwait(false);
                // Logs only when at least one record was linked.
                if (healed > 0)
                {
                    LoggerFactory.Default.CreateLogger(nameof(UserDashboardPage))
                        .Info($"LGC-1252: связано записей описи без ProductId: {healed}");
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                FailureFunnel.Record(ex);
                LoggerFactory.Default.CreateLogger(nameof(UserDashboardPage))
                    .Warning($"LGC-1252: связывание описи пропущено: {ex.GetType().Name}");
            }
        }

        /// <summary>
        /// Сверить манифесты установленных пакетов с данными сервера и
        /// долечить их содержимое. Тихо: ошибки только в журнал.
        /// </summary>
        private static async Task HealInstalledManifestsAsync(
            IReadOnlyCollection<InstalledProductDto>? installations,
            Guid machineId)
        {
            try
            {
                var state = AppBootstrapper.TryGetService<InstalledProductsStateService>();
                var installer = AppBootstrapper.TryGetService<PluginInstaller>();
                var installClient = AppBootstrapper.TryGetService<InstallationApiClient>();
                // Any missing service ends the run silently, with nothing logged.
                if (state is null || installer is null || installClient is null)
                {
                    return;
                }

                // The manifests are the inventory items loaded from the state service.
                var manifests = (await state.LoadAsync().ConfigureAwait(false)).Items;
                // The metadata fetcher captures machineId, which is Guid.Empty when the machine is
                // not registered. The installer's HealPackageContents is passed as the repair
                // step.
                await ManifestSelfHealer.Session.RunAsync(
                        manifests,
                        installations,
                        (releaseId, ct) => installClient.GetInstallMetadataAsync(
                            releaseId, machineId, ct),
                        installer.HealPackageContents)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex);
                LoggerFactory.Default.CreateLogger(nameof(UserDashboardPage))
                    .Warning($"LGC-1406: самолечение манифестов пропущено: {ex.GetType().Name}");
            }
        }

        /// <summary>
        /// Reads what is installed on this machine and returns the ErrorCode of
        /// a failed answer (null when the answer was taken or on an exception).
        /// </summary>
        private async Task<string?> LoadInstalledHereAsync(
            InstallationApiClient installClient,
            Guid machineId)
        {
            try
            {
                var response = await installClient.GetInstalledProductsAsync(machineId);
                // A failed or empty answer still starts manifest healing, with no installations,
                // and returns the answer's ErrorCode, which may itself be null.
                if (!response.IsSuccess || response.Data is null)
                {
                    _ = Task.Run(() => HealInstalledManifestsAsync(null, machineId));
                    return response.ErrorCode;
                }

                // Kept for the chips and for the status picture composed later.
                _installedHere = response.Data;
                // Started without Task.Run and not awaited, so it runs on this thread until its
                // first await and then continues alone.
                _ = RelinkUnlinkedInstallRecordsAsync(response.Data);
                // Healing gets the same server list that was just stored.
                _ = Task.Run(() => HealInstalledManifestsAsync(response.Data, machineId));
                return null;
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex);
                Log().Warning($"LoadInstalledHereAsync: {ex.Message}");
                // An exception returns null, the same as a taken answer. The caller then decides
                // the fallback with a null code.
                return null;
            }
        }

        private async Task LoadUpdatesSummaryAsync(
            InstallationApiClient installClient,
            Guid machineId)
        {
            try
            {
                // A failed or empty answer leaves both update fields null, so the updates dial
                // shows unknown.
                var response = await installClient.GetAvailableUpdatesAsync(machineId);
                if (!response.IsSuccess || response.Data is null)
                {
                    return;
                }

                _updates = response.Data;
                // One name per update, in server order, with duplicates kept. The dial caption
                // joins these names.
                _updateNames = response.Data.Select(u => u.ProductName).ToList();
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex);
                Log().Warning($"LoadUpdatesSummaryAsync: {ex.Message}");
            }
        }

        // ---- Own plugins / newest strips (server-backed) ----

        private void BeginStripsLoad()
        {
            // The stored-data banner and the "All plugins" link are hidden so that a previous
            // load's marks do not remain during loading.
            StoredDataBanner.Visibility = Visibility.Collapsed;
            AllPluginsLink.Visibility = Visibility.Collapsed;
            OwnChipsList.ItemsSource = null;
            OwnChipsStatusText.Text = Loc["Common_Loading"];
            OwnChipsStatusText.Visibility = Visibility.Visible;

            NewestList.ItemsSource = null;
            ShowNewestStatus(Loc["Common_Loading"], failed: false);
        }

        private async Task LoadNewestAsync()
        {
            // No try here: exceptions from the request go to LoadDashboardData's inner catch.
            var catalog = AppBootstrapper.TryGetService<CatalogApiClient>();
            if (catalog is null)
            {
                ShowNewestFailed(Loc["Error_ApiServerUnavailable"]);
                return;
            }

            // The query filter comes from HomeStrips.NewestFilter.
            var response = await catalog.GetProductsAsync(HomeStrips.NewestFilter());
            if (!response.IsSuccess || response.Data?.Items is null)
            {
                ShowNewestFailed(string.Format(Loc["Error_LoadWithMessage"], response.ErrorMessage));
                return;
            }

            // At most the first three items, in the order the server returned them.
            var cards = response.Data.Items.Take(3).Select(ProductCardViewModel.ForProduct).ToList();
            if (cards.Count == 0)
            {
                ShowNewestStatus(Loc["Catalog_NoProducts"], failed: false);
                return;
            }

            NewestList.ItemsSource = cards;
            NewestStatusText.Visibility = Visibility.Collapsed;
        }

        private void ShowNewestFailed(string message)
        {
            ShowNewestStatus(message, failed: true);
        }

        private void ShowNewestStatus(string text, bool failed)
        {
            NewestStatusText.Text = text;
            // SetResourceReference makes the brush follow the theme. A failure draws in ErrorRed,
            // a plain status in TextMuted.
            NewestStatusText.SetResourceReference(
                TextBlock.ForegroundProperty, failed ? "ErrorRed" : "TextMuted");
            NewestStatusText.Visibility = Visibility.Visible;
        }

        private void ShowOwnChips(
            IReadOnlyCollection<InstalledProductDto> installed,
            IReadOnlyCollection<ProductUpdateDto>? updates,
            DateTime? savedAt)
        {
            // HomeStrips.Chips builds the chips and the total from the installed list and the
            // optional updates.
            var view = HomeStrips.Chips(installed, updates);
            // It returns before the stored mark, so an empty stored view shows neither the link
            // nor the stored-data banner.
            if (view.Total == 0)
            {
                OwnChipsStatusText.Text = Loc["Home_NoPluginsHere"];
                OwnChipsStatusText.Visibility = Visibility.Visible;
                return;
            }
            else
            {
                OwnChipsList.ItemsSource = view.Chips
                    .Select(c => new OwnChipView(c))
                    .ToList();
                OwnChipsStatusText.Visibility = Visibility.Collapsed;
            }

            // «Все плагины» — ссылка на страницу установленных плагинов.
            AllPluginsLink.Content = string.Format(Loc["Home_AllPluginsFmt"], view.Total);
            AllPluginsLink.Visibility = Visibility.Visible;

            // A save time is passed only for stored views, so fresh data never shows the stored
            // banner.
            if (savedAt is { } mark)
            {
                ShowStoredMark(mark);
            }
        }

        private void ShowStoredMark(DateTime savedAtUtc)
        {
            // The save time is converted to local time and always written as day.month.year
            // hour:minute, whatever the culture.
            StoredDataText.Text = string.Format(
                Loc["Panel_StoredDataFromFmt"], savedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            StoredDataBanner.Visibility = Visibility.Visible;
        }

        // Last known own plugins from the offline store. The installed and
        // updates views are read separately.
        private bool ShowStoredOwnChips()
        {
            // The store is per signed-in account.
            var store = OfflineViewStore.ForCurrentAccount(LoggerFactory.Default.CreateLogger(nameof(UserDashboardPage)));
            var outcome = default(StoredViewOutcome);
            // The installed view is stored under the key "installed".
            var installedView = store.Load<List<InstalledProductDto>>("installed", out outcome);
            // Anything other than Loaded, or an empty value, means there is no stored view, and
            // the caller shows the unknown value.
            if (outcome != StoredViewOutcome.Loaded || installedView?.Value is null)
            {
                return false;
            }

            var updatesOutcome = default(StoredViewOutcome);
            // The updates view is stored under the key "updates".
            var updatesView = store.Load<List<ProductUpdateDto>>("updates", out updatesOutcome);
            // Stored updates are optional. When they are not loaded, the chips show without update
            // marks.
            ShowOwnChips(
                installedView.Value,
                updatesOutcome == StoredViewOutcome.Loaded ? updatesView?.Value : null,
                installedView.SavedAt);
            // True tells the caller that a stored view is now shown, so it skips the unknown
            // value.
            return true;
        }

        private void ShowOwnChipsUnknown()
        {
            // The chip list is not cleared here, because BeginStripsLoad already emptied it at the
            // start of the load.
            OwnChipsStatusText.Text = Loc["Home_ValueUnknown"];
            OwnChipsStatusText.Visibility = Visibility.Visible;
        }

        private void OwnChip_Click(object sender, RoutedEventArgs e) => OpenProduct(sender);

        private void NewestCard_Click(object sender, RoutedEventArgs e) => OpenProduct(sender);

        // Both strips open the product card.
        private void OpenProduct(object sender)
        {
            // Only a button whose Tag is a boxed Guid navigates; any other sender or tag is
            // ignored.
            if (sender is Button { Tag: Guid productId })
            {
                (Window.GetWindow(this) as UserWindow)?.NavigateToProductDetail(productId);
            }
        }

        /// <summary>
        /// Does nothing when the page is not hosted in a UserWindow.
        /// </summary>
        private void AllPlugins_Click(object sender, RoutedEventArgs e)
        {
            (Window.GetWindow(this) as UserWindow)?.NavigateTo(UserRoute.Installed);
        }

        private void BrowseCatalog_Click(object sender, RoutedEventArgs e)
        {
            (Window.GetWindow(this) as UserWindow)?.NavigateTo(UserRoute.Catalog);
        }

        // ---- Health Strip + «Главные числа» + «Внимание» (HomePicture) ----
        //
        // The dials and the attention rows are views of one picture: an answer
        // that does not come leaves the unknown value, and the nearest offline
        // limit is read from disk.

        private void ShowHomeChecking()
        {
            // Skips drawing when the status title element is not present.
            if (HomeStatusTitle is null)
            {
                return;
            }
            ShowHome(HomePicture.Checking, null);
        }

        private void ShowHomeStatus()
        {
            if (HomeStatusTitle is null)
            {
                return;
            }

            // Read once, then used both to compose the picture and to draw the offline dial.
            var nearestOffline = NearestOfflineFromDisk();
            // The offline flag comes from the connectivity monitor's current state at the moment
            // of composition.
            ShowHome(
                HomePicture.Compose(
                    ConnectivityMonitor.Instance.State == ConnectivityState.Offline,
                    _installedHere,
                    _updateNames,
                    nearestOffline),
                nearestOffline);
        }

        private void ShowHome(HomePicture.Picture picture, DevicesPicture.OfflineRow? nearestOffline)
        {
            // Non-null by the checks in ShowHomeChecking and ShowHomeStatus, the only callers.
            var title = HomeStatusTitle!;
            var detail = HomeStatusDetail!;
            (title.Text, detail.Text) = picture.State switch
            {
                HomeState.Checking => (Loc["Home_StatusChecking"], string.Empty),
                HomeState.Offline => (Loc["Offline_NoConnection"], Loc["Home_StatusOfflineDetail"]),
                HomeState.NeedsAttention => (
                    string.Format(Loc["Home_StatusNeedsAttentionFmt"], picture.Issues.Count),
                    string.Empty),
                HomeState.AllGood => (
                    Loc["Home_StatusAllGood"],
                    string.Format(Loc["Home_StatusAllGoodDetailFmt"], picture.InstalledHere ?? 0)),
                _ => (Loc["Home_StatusUnknown"], Loc["Home_StatusUnknownDetail"]),
            };

            // The look and all three dials are redrawn from the same picture on every call.
            ApplyHealthLook(picture.State);
            ShowDialInstalled(picture);
            ShowDialUpdates(picture);
            ShowDialOffline(picture.State, nearestOffline);

            AttentionSection.Visibility = picture.Issues.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            // The count is formatted in the current culture.
            AttentionCount.Text = picture.Issues.Count.ToString(CultureInfo.CurrentCulture);
            HomeIssuesList.ItemsSource = picture.Issues.Select(i => new HomeIssueView(i)).ToList();
        }

        // Three roles per state: the strip on the left edge, the icon medallion
        // and the icon itself. "Unknown" is a neutral grey, not the warning colour.
        private void ApplyHealthLook(HomeState state)
        {
            // Offline and every state without its own look share the neutral colours and differ
            // only by icon.
            var (stripe, medallion, icon, iconKey) = state switch
            {
                HomeState.AllGood => ("SuccessGreen", "SuccessBg", "SuccessGreen", "HealthIconOk"),
                HomeState.NeedsAttention => ("WarningOrange", "WarningBg", "WarningOrange", "HealthIconWarn"),
                HomeState.Offline => ("BorderLight", "BgDarker", "TextSecondary", "HealthIconOffline"),
                _ => ("BorderLight", "BgDarker", "TextSecondary", "HealthIconUnknown"),
            };

            HealthStripe.SetResourceReference(Border.BackgroundProperty, stripe);
            HealthIconBg.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, medallion);
            HealthIcon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, icon);
            // FindResource throws when the key is not found. The geometry is assigned directly,
            // not as a resource reference.
            HealthIcon.Data = (Geometry)FindResource(iconKey);
        }

        // The «Главные числа» dials: the big numeral is the number, the unit
        // below it names it, and the caption says which products it counts.
        private static void SetDialValueTone(TextBlock value, string? brushKey)
        {
            // Without a key the theme's TextPrimary brush is used.
            value.SetResourceReference(TextBlock.ForegroundProperty, brushKey ?? "TextPrimary");
        }

        /// <summary>
        /// An empty text also collapses the caption, so no blank line is left under the dial.
        /// </summary>
        private static void SetDialCaption(TextBlock caption, string text)
        {
            caption.Text = text;
            caption.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowDialInstalled(HomePicture.Picture picture)
        {
            // A null count shows the unknown text with an empty unit.
            InstalledHereText.Text = picture.InstalledHere?.ToString() ?? Loc["Home_ValueUnknown"];
            InstalledHereUnit.Text = picture.InstalledHere is { } n ? PluginsUnit(n) : string.Empty;
            SetDialCaption(InstalledHereCaption, _installedHostsCaption);
        }

        private void ShowDialUpdates(HomePicture.Picture picture)
        {
            UpdatesHereText.Text = picture.UpdatesCount?.ToString() ?? Loc["Home_ValueUnknown"];
            // More than zero gives the available text, zero gives the fresh text, and null gives
            // an empty unit.
            UpdatesHereUnit.Text = picture.UpdatesCount switch
            {
                > 0 => Loc["Home_DialUpdatesAvailable"],
                0 => Loc["Home_DialUpdatesFresh"],
                _ => string.Empty,
            };
            // Only zero updates turns the number green.
            SetDialValueTone(UpdatesHereText,
                picture.UpdatesCount == 0 ? "SuccessGreen" : null);
            // The caption lists the names from _updateNames, joined with ", ", and only when the
            // count is above zero.
            SetDialCaption(UpdatesHereCaption,
                picture.UpdatesCount is > 0 ? string.Join(", ", _updateNames ?? Array.Empty<string>()) : string.Empty);
        }

        // The offline dial shows the days left to the nearest offline limit and
        // the product it belongs to.
        private void ShowDialOffline(HomeState state, DevicesPicture.OfflineRow? nearestOffline)
        {
            // While checking, the dial shows unknown even when a row exists.
            if (state != HomeState.Checking && nearestOffline is { } row)
            {
                OfflineUntilText.Text = row.DaysLeft.ToString(CultureInfo.CurrentCulture);
                OfflineUntilUnit.Text = string.Format(Loc["Home_DialOfflineUntilFmt"], DevicesPicture.UntilDate(row));
                // Orange only when offline with 7 days or fewer left. For example, offline with 7
                // days turns orange, with 8 it does not, and an online state never does.
                SetDialValueTone(OfflineUntilText,
                    state == HomeState.Offline && row.DaysLeft <= 7
                        ? "WarningOrange" : null);
                SetDialCaption(OfflineUntilCaption, row.ProductName);
            }
            else
            {
                OfflineUntilText.Text = Loc["Home_ValueUnknown"];
                OfflineUntilUnit.Text = string.Empty;
                SetDialValueTone(OfflineUntilText, null);
                SetDialCaption(OfflineUntilCaption,
                    state == HomeState.Checking ? string.Empty : Loc["Home_OfflineNone"]);
            }
        }

        // RU plural form of the dial's «плагинов» unit.
        private string PluginsUnit(int count) => PluralForms.Suffix(count) switch
        {
            "_Few" => Loc["Home_DialPluginsUnit_Few"],
            "_Many" => Loc["Home_DialPluginsUnit_Many"],
            _ => Loc["Home_DialPluginsUnit_One"],
        };

        // The product names of the AutoCAD hosts installed on this PC (the
        // release code where the name is blank), joined by « · »; empty without a host.
        private static string InstalledHostsLine() =>
           string.Join(" · ",
               EnvironmentSnapshotCollector.ReadInstalledHosts()
                   .Select(h => string.IsNullOrWhiteSpace(h.ProductName) ? h.ReleaseCode : h.ProductName)
                   .Distinct(StringComparer.CurrentCultureIgnoreCase));

        private void Dial_Click(object sender, RoutedEventArgs e)
        {
            // The string Tag is parsed to a route ignoring case. A name that does not parse does
            // nothing.
            if (sender is Button { Tag: string name } && Enum.TryParse(name, true, out UserRoute route))
            {
                (Window.GetWindow(this) as UserWindow)?.NavigateTo(route);
            }
        }

        // Read from disk, so an offline start still has a picture of its own.
        private static DevicesPicture.OfflineRow? NearestOfflineFromDisk()
        {
            // The current UTC time is the reference point for finding the nearest offline limit.
            var now = DateTime.UtcNow;
            return DevicesPicture.OfflineOnThisComputer(now).Nearest;
        }

        /// <summary>
        /// Reruns the whole load sequence, and that load resets the fields and banners first.
        /// </summary>
        private void Recheck_Click(object sender, RoutedEventArgs e) => LoadDashboardData();

        private void IssueAction_Click(object sender, RoutedEventArgs e)
        {
            // Unlike Dial_Click, this parse is case-sensitive, so the Tag must match the enum name
            // exactly.
            if (sender is Button { Tag: string name } && Enum.TryParse(name, out HomeIssueKind kind))
            {
                (Window.GetWindow(this) as UserWindow)?.NavigateTo(HomePicture.RouteFor(kind));
            }
        }

        // Pre-localized item for the own plugins strip; WPF binds to its
        // properties through reflection.
        private sealed class OwnChipView
        {
            /// <summary>
            /// Copies the chip fields into display-ready properties, with localized sub-text and
            /// tier texts.
            /// </summary>
            public OwnChipView(HomeStrips.OwnChip chip)
            {
                ProductId = chip.ProductId;
                Name = chip.Name;
                State = chip.State;
                // The icon is built at size 28 from the chip's icon URL.
                IconView = new ProductIcon(chip.IconUrl, 28);
                // An update shows the new version; otherwise the installed one.
                SubText = chip.State == OwnChipState.UpdateAvailable
                    ? string.Format(Loc["Home_ChipUpdateFmt"], chip.NextVersion)
                    : chip.Version;

                // The tier badge shows only for the known lowercase tiers.
                var tier = chip.PlanTier?.ToLowerInvariant();
                // For example, "Pro" becomes "pro" and gets a badge, while any other tier or a
                // null tier gives an empty key and hides the badge.
                TierKey = tier is "free" or "pro" or "proplus" ? tier : string.Empty;
                TierText = TierKey switch
                {
                    "free" => Loc["Home_ChipTierFree"],
                    "pro" => Loc["Home_ChipTierPro"],
                    "proplus" => Loc["Home_ChipTierProPlus"],
                    _ => string.Empty,
                };
                // The badge is visible only when the tier key is non-empty.
                TierVisible = TierKey.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            public Guid ProductId { get; }
            public string Name { get; }
            public OwnChipState State { get; }
            public ProductIcon IconView { get; }
            public string SubText { get; }
            public string TierKey { get; }
            public string TierText { get; }
            public Visibility TierVisible { get; }
        }

        // Pre-localized attention row; WPF binds to its properties.
        private sealed class HomeIssueView
        {
            /// <summary>
            /// Builds the row key, its tone, its text and its action label from one issue.
            /// </summary>
            public HomeIssueView(HomePicture.Issue issue)
            {
                var kind = issue.Kind;
                // The key is the enum name of the kind, and it is the same name that
                // IssueAction_Click parses back.
                Key = kind.ToString();
                // Only a trial ending uses the warning tone; every other kind is Info.
                Tone = issue.Kind == HomeIssueKind.TrialEnding ? "Warn" : "Info";
                (Text, ActionText) = kind switch
                {
                    HomeIssueKind.Updates => (
                        string.Format(Loc["Home_IssueUpdatesFmt"], issue.Subject),
                        Loc["Home_ActionUpdates"]),
                    HomeIssueKind.TrialEnding => (
                        string.Format(Loc["Home_IssueTrialFmt"], issue.Subject, issue.DaysLeft ?? 0),
                        Loc["Home_ActionLicenses"]),
                    _ => (
                        string.Format(Loc["Home_IssueOfflineFmt"], issue.Subject, issue.DaysLeft ?? 0),
                        Loc["Home_ActionDevices"]),
                };
            }

            public string Key { get; }
            public string Tone { get; }
            public string Text { get; }
            public string ActionText { get; }
        }
    }
}
