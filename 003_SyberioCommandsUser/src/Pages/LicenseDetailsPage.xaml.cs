/*
 * Shows the details of one license. The page loads the license by id from the API and falls back
 * to a stored offline snapshot when OfflineViewStore allows it. It then fills the badges and the
 * status, maintenance, trial, seat, machine, session and transaction sections from that one
 * snapshot, held in _details. Initialize must set the id before the Loaded event fires, because
 * Loaded starts the load. Permission and connectivity events redraw from the held snapshot without
 * HTTP, and for concurrent licenses a dispatcher timer refreshes the sessions panel with a
 * doubling backoff. Button handlers call the API to bind, assign, request or purchase, and most of
 * them reload the whole page through LoadDetailsAsync on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Syberio.Commands.User.Library;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Helpers;
using IxveLor.Infrastructure.Wpf.ViewModels;
using System.Threading.Tasks;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Installation;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Security;
using IxveLor.Infrastructure.Licensing;
using IxveLor.Infrastructure.Diagnostics;
using Syberio.Commands.User.Billing;

namespace Syberio.Commands.User.Pages
{
    public partial class LicenseDetailsPage : Page
    {
        // UserPanel живёт вне IxveLor.Infrastructure — фабрика из Logging/LoggerFactory.Default.
        private static ILogger Log() => LoggerFactory.Default.CreateLogger("LicenseDetailsPage");
        // Статическое свойство, не кэш: PropertyChanged на сервисе fire-ит при смене языка.
        private static LocalizationService Loc => LocalizationService.Instance;

        /// <summary>
        /// Set only by Initialize. Guid.Empty means no license was chosen: Loaded then shows the
        /// not-found panel, and the session and maintenance loaders return early.
        /// </summary>
        private Guid _licenseId;
        /// <summary>
        /// Resolved again on every LoadDetailsAsync. Content is shown only after this is non-null,
        /// so handlers whose buttons live in the content panel run with a client already set.
        /// </summary>
        private LicenseApiClient? _licenseClient;
        /// <summary>
        /// The last snapshot drawn, either fresh from the API or read from the offline store. Every
        /// Populate method and most click handlers read from it, and the event handlers copy it to
        /// a local before queuing a redraw, so the queued call keeps the snapshot it saw.
        /// </summary>
        private LicenseDetailsDto? _details;
        // Момент записи снимка деталей в офлайн-хранилище: бейджи при офлайн считают daysRemaining
        // от него, а не «от сейчас», — иначе период на экране уезжал бы назад вместе с часами.
        private DateTime? _detailsSavedAtUtc;
        // Штатный интервал обновления сессий; при серии отказов удваивается до потолка,
        // чтобы таймер экрана не дёргал мёртвый бэк раз в 30 секунд бесконечно.
        private static readonly TimeSpan SessionsRefreshInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Starting from 30 seconds, consecutive failures give 60, 120 and 240 seconds, and after
        /// that the interval stays at 240.
        /// </summary>
        private static readonly TimeSpan MaxSessionsRefreshInterval = TimeSpan.FromSeconds(240);
        // Срок пробного периода, если у лицензии нет дат его начала и окончания.
        private const int DefaultTrialDays = 14;

        /// <summary>
        /// Fill ratios for the four progress bars, kept between 0 and 1 by the writers or by
        /// SetProgressWidth. The Populate and session methods store them, and UpdateProgressBars
        /// turns them into pixel widths once the bars have a real layout width.
        /// </summary>
        private double _seatsProgress;
        private double _userSeatsProgress;
        private double _trialProgress;
        private double _sessionsProgress;
        // null = текущий пользователь не залогинен ИЛИ запрос отклонён (тогда кнопка
        // покажется как при отсутствии pending-запроса в данном проходе).
        private List<AssignmentRequestClientDto>? _myPendingRequests;
        /// <summary>
        /// Non-null only while a concurrent license is shown and the page is loaded. The null check
        /// in StartSessionsTimerIfNeeded relies on it to avoid stacking timers across reloads.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _sessionsTimer;

        public LicenseDetailsPage()
        {
            InitializeComponent();

            // Handlers are attached on Loaded and detached on Unloaded, so the singletons
            // CurrentUserContext and ConnectivityMonitor hold no reference to a page that has left
            // the visual tree. Each Loaded event runs a full load from the API.
            Loaded += async (_, _) =>
            {
                CurrentUserContext.Current.PermissionsChanged += OnPermissionsChanged;
                ConnectivityMonitor.Instance.StateChanged += OnConnectivityChanged;
                // An id left empty because Initialize was never called goes straight to the
                // not-found panel, without any HTTP call.
                if (_licenseId != Guid.Empty)
                    await LoadDetailsAsync();
                else
                    ShowNotFound();
            };
            Unloaded += (_, _) =>
            {
                CurrentUserContext.Current.PermissionsChanged -= OnPermissionsChanged;
                ConnectivityMonitor.Instance.StateChanged -= OnConnectivityChanged;
                // Stopping also detaches the tick handler. The next load of a concurrent license
                // creates a fresh timer at the standard interval.
                StopSessionsTimer();
            };
            // Bar widths depend on ActualWidth, so a resize recomputes every bar from the stored
            // ratios without fetching anything.
            SizeChanged += (_, _) => UpdateProgressBars();
        }

        // Права текущего пользователя могут смениться уже после загрузки страницы — перерисовываем
        // по сохранённому снимку без HTTP. Событие приходит с фонового потока — через диспатчер.
        private void OnPermissionsChanged(object? sender, EventArgs e)
        {
            var details = _details;
            // Before the first successful load there is no snapshot to redraw, so the permissions
            // event is ignored.
            if (details is null)
                return;
            Dispatcher.BeginInvoke(() => PopulateDetails(details));
        }

        /// <summary>Таймер сессий нужен только при загруженных деталях лицензии режима Concurrent.</summary>
        private void StartSessionsTimerIfNeeded()
        {
            // Returns early when a timer already runs, because every reload after a user action
            // calls this again. It also returns when no snapshot is loaded.
            if (_sessionsTimer is not null || _details is null)
                return;
            if (!string.Equals(_details.LicenseMode, "concurrent", StringComparison.OrdinalIgnoreCase))
                return;
            // A DispatcherTimer raises Tick on the UI thread, so LoadSessionsAsync can write to
            // the session controls directly from the tick.
            _sessionsTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = SessionsRefreshInterval
            };
            _sessionsTimer.Tick += SessionsTimer_Tick;
            _sessionsTimer.Start();
        }

        private void StopSessionsTimer()
        {
            if (_sessionsTimer is null)
                return;
            // Clearing the field lets StartSessionsTimerIfNeeded build a new timer later. It also
            // tells a tick that is still running that there is nothing left to adjust.
            _sessionsTimer.Stop();
            _sessionsTimer.Tick -= SessionsTimer_Tick;
            _sessionsTimer = null;
        }

        // async void: исключение из await иначе роняет процесс, минуя FailureFunnel.
        private async void SessionsTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // Background mode keeps error text out of the sessions panel. The boolean result
                // chooses between resetting and doubling the interval.
                AdjustSessionsTimerInterval(await LoadSessionsAsync(backgroundTick: true));
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(SessionsTimer_Tick));
                // A thrown exception counts as a failure too, so the interval still doubles toward
                // the 240-second cap.
                AdjustSessionsTimerInterval(false);
            }
        }

        // Успех возвращает штатный интервал, отказ удваивает его до потолка.
        private void AdjustSessionsTimerInterval(bool success)
        {
            // A tick can finish after Unloaded has stopped and cleared the timer. In that case the
            // field is null and the interval is left alone.
            if (_sessionsTimer is null)
                return;
            if (success)
            {
                _sessionsTimer.Interval = SessionsRefreshInterval;
                return;
            }
            // The interval is doubled by adding it to itself: 120 s becomes 240 s, and 240 s would
            // become 480 s but is capped back to 240 s.
            var doubled = _sessionsTimer.Interval + _sessionsTimer.Interval;
            _sessionsTimer.Interval = doubled > MaxSessionsRefreshInterval ? MaxSessionsRefreshInterval : doubled;
        }

        /// <summary>
        /// Only stores the id. Loading starts from the Loaded event, so a later change takes effect
        /// only when something calls LoadDetailsAsync again, such as Retry or a successful action.
        /// </summary>
        public void Initialize(Guid licenseId)
        {
            _licenseId = licenseId;
        }

        private async Task LoadDetailsAsync()
        {
            try
            {
                // ShowLoading is the only state switch that hides the stored-data banner, so a
                // live reload clears the banner left by an earlier offline snapshot.
                ShowLoading();
                // Looked up on every load. When the service is not registered, the error panel is
                // shown and the handlers that check the field see null and return.
                _licenseClient = AppBootstrapper.TryGetService<LicenseApiClient>();
                if (_licenseClient is null)
                {
                    ShowError(Loc["Common_ApiClientUnavailable"]);
                    return;
                }

                // Created per load. It serves the offline fallback on failure and receives the
                // fresh snapshot on success, both under the key from StoredDetailsView.
                var viewStore = OfflineViewStore.ForCurrentAccount(LoggerFactory.Default.CreateLogger(nameof(LicenseDetailsPage)));
                var result = await _licenseClient.GetLicenseDetailsAsync(_licenseId);
                // On failure the order is: not-found codes first, then a stored snapshot if the
                // store allows it, then the error panel. Both the symbolic code and the raw status
                // text are accepted as not-found.
                if (!result.IsSuccess)
                {
                    // NOT_FOUND — детерминированный ответ бэка, стухший снимок его не заменяет.
                    if (result.ErrorCode == "NOT_FOUND" || result.ErrorCode == "404")
                    {
                        ShowNotFound();
                        return;
                    }
                    // OfflineViewStore decides from the error code whether stored data may cover
                    // the failure. A missing snapshot, or one with a null value, falls through to
                    // the error panel with the server message.
                    if (OfflineViewStore.ShouldServeStored(result.IsSuccess, result.ErrorCode))
                    {
                        var stored = viewStore.Load<LicenseDetailsDto>(StoredDetailsView());
                        if (stored?.Value is not null)
                        {
                            ShowStoredDetails(stored);
                            return;
                        }
                    }
                    ShowError(result.ErrorMessage ?? Loc["Error_LoadFailed"]);
                    return;
                }

                // A successful reply with no body is treated like a missing license, and nothing
                // is written to the store.
                if (result.Data is null)
                {
                    ShowNotFound();
                    return;
                }

                _details = result.Data;
                // Cleared because this snapshot is live: the term helpers then receive no save
                // time for it.
                _detailsSavedAtUtc = null;
                // Every successful fetch overwrites the stored snapshot for this license, and this
                // is the copy the offline fallback reads later.
                viewStore.Save(StoredDetailsView(), _details);
                // Фетч assignment-requests до PopulateDetails — кнопка уже знает о pending-запросе.
                // Сбой: null → кнопка покажется как при отсутствии pending-запроса в данном проходе.
                _myPendingRequests = await TryLoadMyPendingRequestsAsync();
                PopulateDetails(_details);
                ShowContent();
                // после ShowContent(): ActualWidth нулевой до layout pass
                Dispatcher.BeginInvoke(UpdateProgressBars, System.Windows.Threading.DispatcherPriority.Loaded);

                // Payments are synced after the page is already visible, so the user sees the
                // first snapshot while each Paid or Pending order is checked.
                if (await TrySyncPaidOrdersAsync(_details))
                {
                    // Хотя бы один заказ завершился при синхронизации — перечитываем детали.
                    result = await _licenseClient.GetLicenseDetailsAsync(_licenseId);
                    // If the re-fetch fails or returns no body, the first snapshot stays on screen
                    // and no error is shown.
                    if (result.IsSuccess && result.Data is not null)
                    {
                        _details = result.Data;
                        _detailsSavedAtUtc = null;
                        PopulateDetails(_details);
                        Dispatcher.BeginInvoke(UpdateProgressBars, System.Windows.Threading.DispatcherPriority.Loaded);
                    }
                }

                // Reads _details after the optional re-fetch, so the mode and billing checks use
                // the newest snapshot.
                if (string.Equals(_details.LicenseMode, "concurrent", StringComparison.OrdinalIgnoreCase))
                {
                    // The first sessions load runs in foreground mode, so errors appear in the
                    // panel. After it the timer takes over, with errors hidden.
                    await LoadSessionsAsync();
                    StartSessionsTimerIfNeeded();
                }

                // Only perpetual licenses get the maintenance price lookup, which matches the
                // section PopulateMaintenance shows. The comparison ignores case.
                if (string.Equals(_details.BillingModel, "perpetual", StringComparison.OrdinalIgnoreCase))
                    await LoadMaintenanceStatusAsync();
            }
            catch (Exception ex)
            {
                // An exception escaping any step, including the re-fetch or a redraw, replaces the
                // page with the error panel, even when content was already shown.
                FailureFunnel.Record(ex, nameof(LoadDetailsAsync));
                ShowError(string.Format(Loc["Error_LoadWithMessage"], ex.Message));
            }
        }

        /// <param name="backgroundTick">Фоновое обновление по таймеру: ошибку в панели сессий не показываем.</param>
        /// <returns>Успех HTTP-вызова — по нему таймер выбирает интервал следующего обновления.</returns>
        private async Task<bool> LoadSessionsAsync(bool backgroundTick = false)
        {
            // The manual refresh and kill handlers can call this as well. Without a client or id
            // it reports failure, and on a timer tick that counts as a backoff step.
            if (_licenseClient is null || _licenseId == Guid.Empty)
                return false;

            try
            {
                var result = await _licenseClient.GetActiveSessionsAsync(_licenseId);
                // A reply with no body counts as a failure, just like an error reply.
                if (!result.IsSuccess || result.Data is null)
                {
                    if (!backgroundTick)
                        SessionsText.Text = result.ErrorMessage ?? Loc["Error_LoadFailed"];
                    return false;
                }

                var sessions = result.Data;
                SessionsText.Text = string.Format(Loc["License_SessionsUsedFmt"], sessions.ActiveCount, sessions.MaxSessions);
                // For example, 3 of 5 sessions gives 0.6. A limit of 0 gives 0 instead of dividing
                // by zero, and a count above the limit is clamped later when the width is set.
                _sessionsProgress = sessions.MaxSessions > 0
                    ? (double)sessions.ActiveCount / sessions.MaxSessions
                    : 0;
                // Shown once the count reaches the limit, as in 5 of 5 or 6 of 5. Hidden when the
                // limit is 0, whatever the count.
                AllSessionsOccupiedText.Visibility = sessions.MaxSessions > 0 && sessions.ActiveCount >= sessions.MaxSessions
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                if (sessions.Sessions.Count > 0)
                {
                    var displayItems = sessions.Sessions
                        .Select(s =>
                            {
                                // Показываем имя машины; если его нет — clientInfo.
                                var isExpiringSoon = s.ExpiresAt < DateTime.UtcNow.AddMinutes(5);
                                // A session counts as expiring soon when ExpiresAt is before now
                                // plus five minutes, which also covers sessions already past
                                // expiry. Such rows get the yellow icon and a countdown text.
                                // DisplayName falls back to a dash when both the machine name and
                                // the client info are absent.
                                var vm = new SessionDisplayItem
                                {
                                    SessionId = s.SessionId,
                                    UserId = s.UserId,
                                    DisplayName = string.IsNullOrEmpty(s.MachineName) ? (s.ClientInfo ?? "—") : s.MachineName,
                                    ClientInfo = s.ClientInfo ?? string.Empty,
                                    StartedAtText = string.Format(Loc["License_SessionStartedFmt"],
                                        s.StartedAt.ToString("HH:mm")),
                                    HeartbeatText = s.LastHeartbeat == null
                                        ? "—"
                                        : string.Format(Loc["License_SessionHeartbeatFmt"],
                                            FormatRelativeTime(s.LastHeartbeat.Value)),
                                    StatusIcon = isExpiringSoon ? "🟡" : "🟢",
                                    IsCurrentSession = s.IsCurrentSession,
                                    IsExpiringSoon = isExpiringSoon,
                                    ExpiringSoonText = isExpiringSoon ? string.Format(Loc["License_SessionExpiringSoonFmt"],
                                        TimeUntilText.Format(s.ExpiresAt, DateTime.UtcNow, Loc["License_LessThanMinute"], Loc["License_InMinFmt"], Loc["License_InHoursFmt"])) : string.Empty
                                };
                                return vm;
                            })
                        .ToList();

                    // A new list replaces ItemsSource on each load. KillSession_Click reads this
                    // same list back to find the display name for its confirmation.
                    SessionsList.ItemsSource = displayItems;
                    SessionsList.Visibility = Visibility.Visible;
                    NoSessionsText.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // With no sessions, the previous ItemsSource stays in place but hidden.
                    SessionsList.Visibility = Visibility.Collapsed;
                    NoSessionsText.Visibility = Visibility.Visible;
                }

                // Queued at Loaded priority so the sessions bar is sized after any layout change
                // caused by the list or texts above.
                Dispatcher.BeginInvoke(UpdateProgressBars, System.Windows.Threading.DispatcherPriority.Loaded);
                return true;
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(LoadSessionsAsync));
                return false;
            }
        }

        private async Task LoadMaintenanceStatusAsync()
        {
            if (_licenseClient is null || _licenseId == Guid.Empty)
                return;

            try
            {
                var result = await _licenseClient.GetMaintenanceStatusAsync(_licenseId);
                if (result.IsSuccess && result.Data is not null)
                {
                    var status = result.Data;
                    // The price must be present and above zero. Without it, the button keeps the
                    // wording set by PopulateMaintenance.
                    if (status.RenewalPrice is not null and > 0)
                    {
                        // Если покрытие уже покупалось (активно, истекает или истекло), кнопка зовёт к продлению.
                        var cta = MaintenanceCtaResolver.Resolve(_details?.MaintenanceExpiresAt, DateTime.UtcNow);
                        // The NeverPurchased state gets the buy text with the formatted price, and
                        // every other state gets the renew text. The currency defaults to RUB when
                        // the server sends none. A later PopulateDetails from a permissions or
                        // connectivity event sets the button text again through
                        // PopulateMaintenance.
                        MaintenanceButton.Content = cta.State != MaintenanceCtaState.NeverPurchased
                            ? Loc["License_MaintenanceRenewCta"]
                            : string.Format(Loc["License_BuyMaintenanceFmt"],
                                PageHelpers.FormatCurrency(status.RenewalPrice.Value, status.Currency ?? "RUB"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only recorded. The maintenance section keeps whatever
                // PopulateMaintenance drew.
                FailureFunnel.Record(ex, nameof(LoadMaintenanceStatusAsync));
            }
        }

        /// <summary>
        /// Синхронизирует статус каждой недавней транзакции со статусом Paid или Pending;
        /// true, если хотя бы одна после синхронизации стала Completed.
        /// </summary>
        private async Task<bool> TrySyncPaidOrdersAsync(LicenseDetailsDto details)
        {
            // Both Paid and Pending count, compared without case. A null transaction list makes
            // the whole expression null, and the method returns false.
            var paidTxns = details.RecentTransactions?
                .Where(t => string.Equals(t.Status, "Paid", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(t.Status, "Pending", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (paidTxns is null || paidTxns.Count == 0)
                return false;

            var paymentClient = AppBootstrapper.TryGetService<PaymentApiClient>();
            if (paymentClient is null)
                return false;

            bool anyCompleted = false;
            // Orders are synced one after another, each inside its own try, so one throwing call
            // does not stop the rest.
            foreach (var txn in paidTxns)
            {
                try
                {
                    var syncResult = await paymentClient.SyncOrderStatusAsync(txn.TransactionId);
                    var syncedStatus = syncResult.Data?.Status;
                    var syncedFailureReason = syncResult.Data?.FailureReason;
                    // Only a successful reply whose status is Completed sets the flag. For
                    // example, with three orders where the second completes and the third throws,
                    // the method still returns true.
                    if (syncResult.IsSuccess && syncResult.Data is not null
                        && string.Equals(syncResult.Data.Status, "Completed", StringComparison.OrdinalIgnoreCase))
                        anyCompleted = true;
                }
                catch (Exception ex)
                {
                    FailureFunnel.Record(ex, nameof(TrySyncPaidOrdersAsync));
                }
            }
            return anyCompleted;
        }

        /// <summary>
        /// Redraws every section from one snapshot without any network call, which is why the
        /// permission and connectivity events can call it freely. It reads _myPendingRequests as
        /// fetched by the last live load.
        /// </summary>
        private void PopulateDetails(LicenseDetailsDto d)
        {
            ProductNameText.Text = d.ProductName;
            // An empty or null developer name leaves the text empty instead of formatting a blank
            // name.
            DeveloperText.Text = !string.IsNullOrEmpty(d.DeveloperName) ? string.Format(Loc["License_DeveloperFmt"], d.DeveloperName) : string.Empty;

            PlanBadgeText.Text = GetPlanTierDisplay(d.PlanTier);
            BillingBadgeText.Text = GetBillingModelDisplay(d.BillingModel);

            // The parsed mode kind decides both whether the badge appears and which sections are
            // shown. The badge wording still comes from the raw mode string.
            var modeKind = LicenseModeDisplay.Parse(d.LicenseMode);
            if (LicenseModeDisplay.ShowsBadge(modeKind))
            {
                ModeBadgeText.Text = GetLicenseModeDisplay(d.LicenseMode);
                ModeBadge.Visibility = Visibility.Visible;
            }
            else
            {
                ModeBadge.Visibility = Visibility.Collapsed;
            }

            PopulateStatus(d);
            PopulateMaintenance(d);
            PopulateTrial(d);

            // Набор секций определяется режимом лицензии.
            var (showUsers, showDevices, showSessions) = LicenseModeDisplay.SectionsFor(modeKind);
            UserAssignmentsSection.Visibility = showUsers ? Visibility.Visible : Visibility.Collapsed;
            MachineAssignmentsSection.Visibility = showDevices ? Visibility.Visible : Visibility.Collapsed;
            ConcurrentSection.Visibility = showSessions ? Visibility.Visible : Visibility.Collapsed;

            if (showUsers)
                PopulateUserAssignments(d);
            if (showSessions)
                PopulateConcurrentAddOnInfo(d);

            if (showDevices)
                PopulateMachines(d);

            // The features section is hidden on every redraw, whatever the license data holds.
            FeaturesSection.Visibility = Visibility.Collapsed;
            // The transaction list is drawn for every mode and billing model.
            PopulateTransactions(d.RecentTransactions);

            // Смена плана — для всех тарифов, кроме бесплатного.
            ChangePlanButton.Visibility = CurrentUserContext.Current.CanPurchase
                && !string.Equals(d.BillingModel, "Free", StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Runs last, so the gate sees the visibility and content that the steps above settled
            // on.
            ApplyOfflineGate();
        }

        /// <summary>
        /// Приводит доступность действий к состоянию сети; вызывается при каждой перерисовке.
        /// </summary>
        private void ApplyOfflineGate()
        {
            // The array includes buttons from sections that may be collapsed. Each non-null one is
            // handed to OfflineGate.Apply, whatever state its section is in.
            foreach (var button in new[]
            {
                MaintenanceButton, BuyMoreSeatsButton, BuyMoreMachineSlotsButton,
                BuyMoreSessionSlotsButton, ChangePlanButton, AssignUserButton
            })
            {
                if (button is not null)
                    OfflineGate.Apply(button);
            }
        }

        // При смене состояния сети перерисовываем по сохранённому снимку.
        // Если диспатчер уже останавливается, ничего не делаем.
        private void OnConnectivityChanged(object? sender, ConnectivityState state)
        {
            // Connectivity events can arrive while the application shuts down. Queuing a redraw on
            // a stopping dispatcher is skipped.
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                return;
            var details = _details;
            if (details is null)
                return;
            Dispatcher.BeginInvoke(() => PopulateDetails(details));
        }

        private void PopulateStatus(LicenseDetailsDto d)
        {
            // Combines the server's expiry flags and dates with the stored save time and the
            // current clock into one term result, which the status and expiry texts below share.
            var term = LicenseTermView.OfLicense(d.IsExpired, d.DaysRemaining, d.ExpiresAt,
                d.IsTrial, d.TrialExpiresAt, _detailsSavedAtUtc, DateTime.UtcNow);
            // Lower-cased for matching. A null status stays null and falls to the default arms,
            // which show an empty text and a white indicator.
            var normalizedStatus = d.Status?.ToLowerInvariant();
            // For example, a server status of "Active" with a term reported as expired is shown as
            // expired, with the red indicator.
            if (term.IsExpired && normalizedStatus == "active")
                normalizedStatus = "expired";

            string statusText;
            string statusIndicator;
            // A trial takes precedence over the status, so a blocked or expired trial still shows
            // the trial label with the yellow indicator.
            if (d.IsTrial)
            {
                statusText = Loc["License_TrialFilter"];
                statusIndicator = "🟡";
            }
            else
            {
                statusText = normalizedStatus switch
                {
                    "active" => Loc["License_StatusActive"],
                    "expired" => Loc["License_StatusExpired"],
                    "blocked" => Loc["License_StatusBlocked"],
                    _ => d.Status ?? string.Empty
                };
                statusIndicator = normalizedStatus switch
                {
                    "active" => "🟢",
                    "expired" => "🔴",
                    "blocked" => "🔴",
                    _ => "⚪"
                };
            }

            StatusIndicator.Text = statusIndicator;
            StatusText.Text = statusText;
            // Дата истечения показывается по московскому времени, только дата, без HH:mm.
            CreatedAtText.Text = string.Format(Loc["License_CreatedAt"], d.CreatedAt.ToString("dd.MM.yyyy"));
            // With an expiry date the text shows the date and, when the term gives a day count, a
            // days suffix. Perpetual licenses without a date get a fixed label, and any other case
            // hides the text.
            if (d.ExpiresAt.HasValue)
            {
                var expiresDate = SubscriptionDates.MoscowDate(d.ExpiresAt.Value);
                ExpiresAtText.Text = term.DaysRemaining.HasValue
                    ? string.Format(Loc["License_TrialExpiresAtFmt"], expiresDate)
                      + string.Format(Loc["License_DaysSuffixFmt"], term.DaysRemaining.Value)
                    : string.Format(Loc["License_TrialExpiresAtFmt"], expiresDate);
            }
            else if (string.Equals(d.BillingModel, "Perpetual", StringComparison.OrdinalIgnoreCase))
            {
                ExpiresAtText.Text = Loc["License_Perpetual"];
            }
            else
            {
                ExpiresAtText.Visibility = Visibility.Collapsed;
            }
        }

        private void PopulateMaintenance(LicenseDetailsDto d)
        {
            // Only perpetual licenses have a maintenance section, and the comparison ignores case.
            if (!string.Equals(d.BillingModel, "Perpetual", StringComparison.OrdinalIgnoreCase))
            {
                MaintenanceSection.Visibility = Visibility.Collapsed;
                return;
            }

            MaintenanceSection.Visibility = Visibility.Visible;

            // The resolver classifies the maintenance expiry date against the current time. Each
            // arm below sets the status text, the warning and the button for one state, and the
            // button is always gated by CanPurchase.
            var cta = MaintenanceCtaResolver.Resolve(d.MaintenanceExpiresAt, DateTime.UtcNow);
            var canPurchase = CurrentUserContext.Current.CanPurchase;
            switch (cta.State)
            {
                case MaintenanceCtaState.ActiveFarFromExpiry:
                    // These three arms dereference MaintenanceExpiresAt with !, so they depend on
                    // the resolver returning these states only when that date is set.
                    var activeUntil = d.MaintenanceExpiresAt!.Value.ToString("dd.MM.yyyy");
                    MaintenanceStatusText.Text = string.Format(Loc["License_MaintenanceActiveFmt"], activeUntil);
                    MaintenanceWarningText.Visibility = Visibility.Collapsed;
                    MaintenanceButton.Content = Loc["License_MaintenanceRenewCta"];
                    MaintenanceButton.Visibility = canPurchase ? Visibility.Visible : Visibility.Collapsed;
                    break;
                case MaintenanceCtaState.ActiveNearExpiry:
                    var nearExpiry = d.MaintenanceExpiresAt!.Value.ToString("dd.MM.yyyy");
                    MaintenanceStatusText.Text = string.Format(Loc["License_MaintenanceActiveFmt"], nearExpiry);
                    var daysLeft = cta.DaysRemaining ?? 0;
                    // The resource key is the base name plus the plural suffix for the count, so
                    // 1, 3 and 5 days can pick different keys. A missing day count becomes 0.
                    MaintenanceWarningText.Text = string.Format(Loc["License_MaintenanceNearExpiry" + PluralForms.Suffix(daysLeft)], daysLeft);
                    MaintenanceWarningText.Visibility = Visibility.Visible;
                    MaintenanceButton.Content = Loc["License_MaintenanceRenewCta"];
                    MaintenanceButton.Visibility = canPurchase ? Visibility.Visible : Visibility.Collapsed;
                    break;
                case MaintenanceCtaState.Expired:
                    var expiredAt = d.MaintenanceExpiresAt!.Value.ToString("dd.MM.yyyy");
                    MaintenanceStatusText.Text = string.Format(Loc["License_MaintenanceExpiredFmt"], expiredAt);
                    MaintenanceWarningText.Text = Loc["License_MaintenanceExpired"];
                    MaintenanceWarningText.Visibility = Visibility.Visible;
                    MaintenanceButton.Content = Loc["License_MaintenanceRenewCta"];
                    MaintenanceButton.Visibility = canPurchase ? Visibility.Visible : Visibility.Collapsed;
                    break;
                // Every other state, including NeverPurchased, shows the not-purchased text and
                // the buy wording.
                default:
                    MaintenanceStatusText.Text = Loc["License_MaintenanceNotPurchased"];
                    MaintenanceWarningText.Visibility = Visibility.Collapsed;
                    MaintenanceButton.Content = Loc["License_MaintenanceBuy"];
                    MaintenanceButton.Visibility = canPurchase ? Visibility.Visible : Visibility.Collapsed;
                    break;
            }

            // A version lock takes priority over the all-versions line. The lock value is passed
            // to the format as it stands, with no explicit date pattern.
            if (d.VersionLockedAt != null)
            {
                VersionLockText.Text = string.Format(Loc["License_VersionLocked"], d.VersionLockedAt);
                VersionLockText.Visibility = Visibility.Visible;
            }
            else if (LicenseTermView.StillActive(d.IsMaintenanceActive, d.MaintenanceExpiresAt, _detailsSavedAtUtc, DateTime.UtcNow))
            {
                // Reached when there is no lock and the term helper reports maintenance still
                // active, given the server flag, the expiry date, the save time and now.
                VersionLockText.Text = Loc["License_AllVersionsAvailable"];
                VersionLockText.Visibility = Visibility.Visible;
            }
            else
            {
                VersionLockText.Visibility = Visibility.Collapsed;
            }
        }

        private void PopulateTrial(LicenseDetailsDto d)
        {
            if (!d.IsTrial)
            {
                TrialSection.Visibility = Visibility.Collapsed;
                return;
            }

            TrialSection.Visibility = Visibility.Visible;

            // Без дат начала и окончания пробного периода берём срок по умолчанию.
            var trialDays = DefaultTrialDays;
            // Uses the real span only when both dates exist. For example, 30 days between start
            // and end gives 30, and a span shorter than one day is raised to 1.
            if (d.TrialInfo is { StartedAt: not null } && d.TrialInfo.ExpiresAt.HasValue)
            {
                trialDays = Math.Max(1, (int)(d.TrialInfo.ExpiresAt.Value - d.TrialInfo.StartedAt.Value).TotalDays);
            }

            // The shown count is trialDays minus what OwnTermDays returns, with null counting as
            // 0. For example, 14 and 10 give 4, shown against 14 by the format.
            var trialDaysRemaining = trialDays - (LicenseTermView.OwnTermDays(
                d.TrialDaysRemaining, d.TrialExpiresAt, _detailsSavedAtUtc, DateTime.UtcNow) ?? 0);
            TrialText.Text = string.Format(Loc["License_TrialProgressFmt"], trialDaysRemaining, trialDays);
            // For example, 4 of 14 gives about 0.29. A negative count clamps to 0, and trialDays
            // is always at least 1 here.
            _trialProgress = trialDays > 0
                ? Math.Clamp((double)trialDaysRemaining / trialDays, 0, 1)
                : 0;
            // Without TrialExpiresAt the expiry text is not touched.
            if (d.TrialExpiresAt.HasValue)
            {
                TrialExpiresText.Text = string.Format(Loc["License_TrialExpiresAtFmt"], SubscriptionDates.MoscowDate(d.TrialExpiresAt.Value));
            }
        }

        private void PopulateUserAssignments(LicenseDetailsDto d)
        {
            // The user section counts seats with UsedMachines against MaxSeats. For example, 2 of
            // 5 gives a bar ratio of 0.4, and a limit of 0 gives 0.
            UserSeatsText.Text = string.Format(Loc["License_SeatsUsed"], d.UsedMachines, d.MaxSeats);
            _userSeatsProgress = d.MaxSeats > 0 ? Math.Clamp((double)d.UsedMachines / d.MaxSeats, 0, 1) : 0;
            if (d.AddOnSeats > 0)
            {
                UserAddOnSeatsText.Text = string.Format(Loc["License_AddOnSeatsInfoFmt"], d.AddOnSeats);
                UserAddOnSeatsText.Visibility = Visibility.Visible;
            }
            else
            {
                UserAddOnSeatsText.Visibility = Visibility.Collapsed;
            }

            // В разделе пользователей — только назначения с UserId: кнопки снятия и передачи работают с userId.
            var userShapedBinding = d.AssignedMachines?.Where(m => m.UserId.HasValue).ToList();
            // A null assignment list and a list without any user rows both go to the empty-text
            // branch.
            if (userShapedBinding is { Count: > 0 })
            {
                var displayItems = userShapedBinding.Select(m => new UserAssignmentItemViewModel
                {
                    UserId = m.UserId!.Value,
                    DisplayName = m.UserDisplayName ?? m.UserId.Value.ToString(),
                    AssignedAtText = m.AssignedAt.ToString("dd.MM.yyyy")
                }).ToList();

                UserAssignmentsList.ItemsSource = displayItems;
                UserAssignmentsList.Visibility = Visibility.Visible;
                NoUsersText.Visibility = Visibility.Collapsed;
            }
            else
            {
                // У не-админа занятые места могут принадлежать другим пользователям, которых он не видит —
                // объясняем причину, иначе пустой список врёт о занятости.
                NoUsersText.Text = !CurrentUserContext.Current.CanManageSeats && d.UsedMachines > 0
                    ? Loc["License_SeatsTakenByOthers"]
                    : Loc["License_NoUsers"];
                UserAssignmentsList.Visibility = Visibility.Collapsed;
                NoUsersText.Visibility = Visibility.Visible;
            }

            // CanBuySeats is shared by the user, machine and session sections, so all three buy
            // buttons follow the same rule.
            BuyMoreSeatsButton.Visibility = CanBuySeats(d) ? Visibility.Visible : Visibility.Collapsed;

            var currentUserId = CurrentUserContext.Current.UserId;
            // The == true turns a null list into false, so a missing assignment list counts as the
            // current user not being assigned.
            var currentUserAssigned = currentUserId.HasValue && userShapedBinding?.Any(m => m.UserId == currentUserId.Value) == true;

            // A seat manager sees the button only while a seat is free. For example, 5 of 5 hides
            // it, and a limit of 0 always hides it.
            AssignUserButton.Visibility = CurrentUserContext.Current.CanManageSeats
                && d.UsedMachines < d.MaxSeats
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Runs after currentUserAssigned is known, because a user who already holds a seat
            // gets no request button.
            ShowRequestUserSeatButton(d, currentUserAssigned);
        }

        private void ShowRequestUserSeatButton(LicenseDetailsDto d, bool currentUserAssigned)
        {
            var permissions = CurrentUserContext.Current;
            // Запрос места — только для залогиненного не-админа, которому лицензия ещё не назначена.
            var visible = !permissions.CanManageSeats && !currentUserAssigned && permissions.IsAuthenticated;
            if (!visible)
            {
                RequestUserSeatButton.Visibility = Visibility.Collapsed;
                PendingUserRequestText.Visibility = Visibility.Collapsed;
                return;
            }

            // The warning is logged on every redraw made while the last fetch of requests failed.
            if (_myPendingRequests == null)
                Log().Warning("ShowRequestUserSeatButton: _myPendingRequests is null (запрос не удался) — состояние pending-запроса неизвестно, кнопка покажется как при его отсутствии.");

            // Matches this license, a Pending status and the UserSeat type, ignoring case for the
            // two strings. The first match supplies the creation time shown.
            var pendingRequest = _myPendingRequests?.FirstOrDefault(r =>
                r.LicenseId == _licenseId
                && string.Equals(r.Status, "Pending", StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.Type, "UserSeat", StringComparison.OrdinalIgnoreCase));

            if (pendingRequest is not null)
            {
                RequestUserSeatButton.Visibility = Visibility.Collapsed;
                // The localized label is joined with a placeholder that prints CreatedAt as day,
                // month, year, hours and minutes.
                PendingUserRequestText.Text = string.Format(Loc["AssignmentRequests_StatusPending"] + " — {0:dd.MM.yyyy HH:mm}", pendingRequest.CreatedAt);
                PendingUserRequestText.Visibility = Visibility.Visible;
            }
            else
            {
                RequestUserSeatButton.Visibility = Visibility.Visible;
                PendingUserRequestText.Visibility = Visibility.Collapsed;
            }
        }

        private void ShowRequestMachineBindButton()
        {
            var permissions = CurrentUserContext.Current;
            // Unlike the user-seat variant, this one has no assigned-user check, so any signed-in
            // user who cannot manage seats sees the button or the pending text.
            var visible = !permissions.CanManageSeats && permissions.IsAuthenticated;
            if (!visible)
            {
                RequestMachineBindButton.Visibility = Visibility.Collapsed;
                PendingMachineRequestText.Visibility = Visibility.Collapsed;
                return;
            }

            if (_myPendingRequests == null)
                Log().Warning("ShowRequestMachineBindButton: _myPendingRequests is null (запрос не удался) — состояние pending-запроса неизвестно, кнопка покажется как при его отсутствии.");

            var pendingRequest = _myPendingRequests?.FirstOrDefault(r =>
                r.LicenseId == _licenseId
                && string.Equals(r.Status, "Pending", StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.Type, "MachineBind", StringComparison.OrdinalIgnoreCase));

            if (pendingRequest is not null)
            {
                RequestMachineBindButton.Visibility = Visibility.Collapsed;
                PendingMachineRequestText.Text = string.Format(Loc["AssignmentRequests_StatusPending"] + " — {0:dd.MM.yyyy HH:mm}", pendingRequest.CreatedAt);
                PendingMachineRequestText.Visibility = Visibility.Visible;
            }
            else
            {
                RequestMachineBindButton.Visibility = Visibility.Visible;
                PendingMachineRequestText.Visibility = Visibility.Collapsed;
            }
        }

        // null = клиент недоступен или сеть/сервер отказали — оба случая обрабатывает потребитель
        // (кнопка повторяет исходное поведение). Сбой глушится с диагностикой в FailureFunnel.
        private async Task<List<AssignmentRequestClientDto>?> TryLoadMyPendingRequestsAsync()
        {
            // Called right after LoadDetailsAsync sets the client, so null here means the service
            // lookup failed.
            if (_licenseClient is null)
                return null;
            try
            {
                var result = await _licenseClient.GetMyAssignmentRequestsAsync();
                // A failed reply gives null, just like an exception, so the buttons cannot tell
                // the two cases apart.
                return result.IsSuccess ? result.Data : null;
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(TryLoadMyPendingRequestsAsync));
                return null;
            }
        }

        private void PopulateMachines(LicenseDetailsDto d)
        {
            // For example, 3 used of 4 gives 0.75. A limit of 0 gives 0 rather than dividing by
            // zero.
            SeatsText.Text = string.Format(Loc["License_SeatsUsed"], d.UsedMachines, d.MaxSeats);
            _seatsProgress = d.MaxSeats > 0 ? Math.Clamp((double)d.UsedMachines / d.MaxSeats, 0, 1) : 0;
            if (d.AddOnSeats > 0)
            {
                MachineAddOnSeatsText.Text = string.Format(Loc["License_AddOnSeatsInfoFmt"], d.AddOnSeats);
                MachineAddOnSeatsText.Visibility = Visibility.Visible;
            }
            else
            {
                MachineAddOnSeatsText.Visibility = Visibility.Collapsed;
            }

            var machines = d.AssignedMachines;
            // A null list and an empty list both show the empty text. A list with entries is bound
            // even if the filter below leaves no rows.
            if (machines != null && machines.Count > 0)
            {
                var displayItems = new List<MachineItemViewModel>();
                foreach (var m in machines)
                {
                    // Назначения без MachineId в список устройств не попадают.
                    if (m.MachineId.HasValue)
                    {
                        // Each row carries the machine id and unbind fields so row buttons can act
                        // on them. The name falls back to "Unknown", and the OS and last-seen
                        // texts fall back to a dash.
                        displayItems.Add(new MachineItemViewModel
                        {
                            MachineId = m.MachineId.Value,
                            MachineName = m.MachineName ?? "Unknown",
                            OsText = m.OperatingSystem != null ? OsName.Display(m.OperatingSystem, Loc["Devices_OsWithBuildFmt"]) : "—",
                            AssignedAtText = m.AssignedAt.ToString("dd.MM.yyyy"),
                            LastSeenText = m.LastSeenAt == null
                                ? "—"
                                : FormatRelativeTime(m.LastSeenAt.Value),
                            UnbindState = m.Unbind,
                            UnbindAllowedFrom = m.UnbindAllowedFrom
                        });
                    }
                }

                MachinesList.ItemsSource = displayItems;
                MachinesList.Visibility = Visibility.Visible;
                NoMachinesText.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Не-админ чужих устройств не видит — тот же текст, что и для мест, занятых другими.
                NoMachinesText.Text = !CurrentUserContext.Current.CanManageSeats && d.UsedMachines > 0
                    ? Loc["License_SeatsTakenByOthers"]
                    : Loc["License_NoMachines"];
                MachinesList.Visibility = Visibility.Collapsed;
                NoMachinesText.Visibility = Visibility.Visible;
            }

            // Привязать устройство может админ при наличии свободного места; иначе при исчерпании — подсказка.
            if (CurrentUserContext.Current.CanManageSeats && d.UsedMachines < d.MaxSeats)
            {
                BindMachineButton.Visibility = Visibility.Visible;
                NoSeatsText.Visibility = Visibility.Collapsed;
            }
            else
            {
                BindMachineButton.Visibility = Visibility.Collapsed;
                // The hint shows whenever the seats are used up and the limit is above zero, for
                // example 4 of 4. A limit of 0 with 0 used shows nothing.
                NoSeatsText.Visibility = d.UsedMachines >= d.MaxSeats && d.MaxSeats > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            BuyMoreMachineSlotsButton.Visibility = CanBuySeats(d) ? Visibility.Visible : Visibility.Collapsed;

            // The request button depends only on permissions and pending requests, not on the seat
            // counts above.
            ShowRequestMachineBindButton();
        }

        private static bool CanBuySeats(LicenseDetailsDto d)
        {
            // Докупка мест: есть право покупки, бэк явно не запретил (null — разрешено) и режим продаёт места.
            return CurrentUserContext.Current.CanPurchase
                && d.SeatsPurchasable != false
                && LicenseModeDisplay.CanSellSeats(LicenseModeDisplay.Parse(d.LicenseMode));
        }

        private void PopulateConcurrentAddOnInfo(LicenseDetailsDto d)
        {
            // The button text is replaced only when add-on seats exist. Otherwise it keeps
            // whatever content it already has.
            if (d.AddOnSeats > 0)
            {
                BuyMoreSessionSlotsButton.Content = string.Format(
                    Loc["License_BuyMoreSessionSlotsWithAddOnFmt"],
                    Loc["License_BuyMoreSessionSlots"],
                    d.AddOnSeats);
            }
            BuyMoreSessionSlotsButton.Visibility = CanBuySeats(d) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void PopulateTransactions(List<TransactionDto>? transactions)
        {
            // A null list and an empty list both show the empty text and hide the list.
            if (transactions == null || transactions.Count == 0)
            {
                TransactionsList.Visibility = Visibility.Collapsed;
                NoTransactionsText.Visibility = Visibility.Visible;
                return;
            }

            TransactionsList.Visibility = Visibility.Visible;
            NoTransactionsText.Visibility = Visibility.Collapsed;

            // Status holds a lower-cased copy of the raw status, empty when null, next to the icon
            // text from GetTransactionStatusText.
            var displayItems = transactions.Select(t => new TransactionItemViewModel
            {
                TransactionId = t.TransactionId,
                DateText = t.CreatedAt.ToString("dd.MM.yyyy"),
                TypeText = MapOrderType(t.Type),
                AmountText = PageHelpers.FormatCurrency(t.Amount, t.Currency),
                StatusText = GetTransactionStatusText(t.Status),
                Status = t.Status?.ToLowerInvariant() ?? string.Empty
            }).ToList();

            TransactionsList.ItemsSource = displayItems;
        }

        /// <summary>
        /// Called from the dispatcher at Loaded priority and on every SizeChanged. Bars inside
        /// collapsed sections have no width and are left unchanged.
        /// </summary>
        private void UpdateProgressBars()
        {
            SetProgressWidth(SeatsProgressGrid, SeatsProgressFill, _seatsProgress);
            SetProgressWidth(UserSeatsProgressGrid, UserSeatsProgressFill, _userSeatsProgress);
            SetProgressWidth(TrialProgressGrid, TrialProgressFill, _trialProgress);
            SetProgressWidth(SessionsProgressGrid, SessionsProgressFill, _sessionsProgress);
        }

        private static void SetProgressWidth(FrameworkElement container, FrameworkElement bar, double ratio)
        {
            // For example, a 300 px container and a ratio of 0.4 give 120 px, while a ratio of 1.2
            // clamps to the full 300 px.
            var maxWidth = container.ActualWidth;
            if (maxWidth > 0)
                bar.Width = maxWidth * Math.Clamp(ratio, 0, 1);
        }

        /// <summary>
        /// Resets every panel, including the stored-data banner, before a load starts.
        /// </summary>
        private void ShowLoading()
        {
            LoadingPanel.Visibility = Visibility.Visible;
            ErrorPanel.Visibility = Visibility.Collapsed;
            NotFoundPanel.Visibility = Visibility.Collapsed;
            ContentPanel.Visibility = Visibility.Collapsed;
            StoredDataBanner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the offline copy with its save time, so the term helpers can count from it.
        /// LoadDetailsAsync returns right after this, so no sessions, timer or maintenance lookup
        /// run for stored data.
        /// </summary>
        private void ShowStoredDetails(StoredView<LicenseDetailsDto> stored)
        {
            _details = stored.Value;
            _detailsSavedAtUtc = stored.SavedAt;
            PopulateDetails(_details);
            ShowContent();
            Dispatcher.BeginInvoke(UpdateProgressBars, System.Windows.Threading.DispatcherPriority.Loaded);
            // SavedAt is converted to local time for the banner text, while the term helpers
            // receive it unconverted.
            StoredDataText.Text = string.Format(
                Loc["Panel_StoredDataFromFmt"],
                stored.SavedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            StoredDataBanner.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The N format writes the GUID as 32 hex digits without hyphens, so each license gets its
        /// own key for both Save and Load.
        /// </summary>
        private string StoredDetailsView() => $"license-{_licenseId:N}";

        /// <summary>
        /// Leaves the stored-data banner as it is, since only ShowLoading touches it.
        /// </summary>
        private void ShowError(string message)
        {
            ErrorText.Text = message;
            LoadingPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Visible;
            NotFoundPanel.Visibility = Visibility.Collapsed;
            ContentPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowNotFound()
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            NotFoundPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowContent()
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            NotFoundPanel.Visibility = Visibility.Collapsed;
            ContentPanel.Visibility = Visibility.Visible;
        }

        private void BackToLicenses_Click(object sender, RoutedEventArgs e)
        {
            // Navigation works only when the page is hosted in a UserWindow. Anywhere else the
            // click does nothing.
            if (Window.GetWindow(this) is UserWindow userWindow)
            {
                userWindow.NavigateTo(UserRoute.Licenses);
            }
        }

        private async void Retry_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // LoadDetailsAsync catches its own exceptions. This catch only covers anything
                // that still escapes, which async void would otherwise let through.
                await LoadDetailsAsync();
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(Retry_Click));
                ShowError(string.Format(Loc["Error_LoadWithMessage"], ex.Message));
            }
        }

        private async void UnbindMachine_Click(object sender, RoutedEventArgs e)
        {
            // btn and machineId stay definitely assigned after this if/else because the else
            // branch returns, which lets the try block below use them.
            if (sender is Button btn && btn.Tag is Guid machineId && _details is not null)
            {
                // The confirmation name comes from the snapshot and falls back to the id text when
                // the machine has no name or is not found.
                var machine = _details.AssignedMachines?.FirstOrDefault(m => m.MachineId == machineId);
                var machineName = machine?.MachineName ?? machineId.ToString();
                if (!ThemedMessageDialog.Confirm(
                    string.Format(Loc["License_ConfirmUnbindFmt"], machineName),
                    Loc["License_UnbindMachine"],
                    Window.GetWindow(this)))
                    return;
            }
            else
            {
                return;
            }

            try
            {
                btn.IsEnabled = false;
                // Success triggers a full reload, which rebuilds the machine list and the seat
                // counts from a fresh snapshot.
                var result = await _licenseClient!.UnbindLicenseFromMachineAsync(_licenseId, machineId);
                if (result.IsSuccess)
                    await LoadDetailsAsync();
                else
                    ThemedMessageDialog.ShowError(result.ErrorMessage ?? Loc["Error_LoadFailed"], Loc["Common_Error"], Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(UnbindMachine_Click));
                ThemedMessageDialog.ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message), Loc["Common_Error"], Window.GetWindow(this));
            }
            finally
            {
                // Runs after the reload too. By then the list may have been rebuilt, so this
                // button may no longer be on screen.
                btn.IsEnabled = true;
            }
        }

        private async void BindCurrentMachine_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseClient is null)
            {
                Log().Warning("BindCurrentMachine_Click: _licenseClient недоступен — нажатие молча ничего не сделало.");
                return;
            }

            var installationClient = AppBootstrapper.TryGetService<InstallationApiClient>();
            if (installationClient is null)
            {
                Log().Warning("BindCurrentMachine_Click: InstallationApiClient недоступен — нажатие молча ничего не сделало.");
                return;
            }

            try
            {
                BindMachineButton.IsEnabled = false;
                // Registration runs first so the bind call has a machine id. When EnsureRegistered
                // returns false the handler stops here, and finally still re-enables the button.
                var machine = await MachineRegistrar.RegisterAsync(installationClient);
                if (!MachineRegistrationNotice.EnsureRegistered(machine))
                    return;

                var result = await _licenseClient.BindLicenseToMachineAsync(_licenseId, machine.MachineId);
                if (result.IsSuccess)
                {
                    await LoadDetailsAsync();
                }
                else
                {
                    ThemedMessageDialog.ShowError(result.ErrorMessage ?? Loc["Error_LoadFailed"], Loc["Common_Error"], Window.GetWindow(this));
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(BindCurrentMachine_Click));
                ThemedMessageDialog.ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message), Loc["Common_Error"], Window.GetWindow(this));
            }
            finally
            {
                BindMachineButton.IsEnabled = true;
            }
        }

        private async void BuyMaintenance_Click(object sender, RoutedEventArgs e)
        {
            // Покупка идёт через PaymentDialog после согласия с соглашением продукта.
            if (_details?.PlanId == null)
                return;

            try
            {
                // Disabled across the agreement, the coverage warning and the payment dialog, so a
                // second click cannot start a second purchase at the same time.
                MaintenanceButton.IsEnabled = false;

                // Declining either dialog ends the purchase silently, and finally re-enables the
                // button.
                if (!await ProductAgreementEntry.EnsureAsync(Window.GetWindow(this), _details.ProductId, releaseId: null))
                    return;
                if (!await PoolCoverageWarning.ConfirmPurchaseAsync(Window.GetWindow(this), _details.ProductId, _details.PlanTier))
                    return;

                // ShowFrom returns the outcome directly, without an await, once the payment window
                // is done.
                var outcome = PaymentDialog.ShowFrom(this, new PaymentWindowRequest
                {
                    Title = _details.ProductName,
                    Subtitle = string.Format(Loc["Payment_SubtitleMaintenanceFmt"], GetPlanTierDisplay(_details.PlanTier)),
                    OrderType = "Maintenance",
                    DraftOrder = new PaymentOrderSpec
                    {
                        ProductId = _details.ProductId,
                        PlanId = _details.PlanId.Value,
                        // Покрытие продлевается на ЭТОЙ лицензии, а не на любой
                        // лицензии того же плана.
                        LicenseId = _licenseId,
                        Type = "Maintenance",
                        Quantity = 1
                    }
                });
                // The page reloads when the refusal code says the entitlement was already granted,
                // or when the result is Completed and HandedOver is null. Any other outcome leaves
                // the page as it is.
                if (PaymentRefusals.EntitlementAlreadyGranted(outcome.RefusalCode)
                    || (outcome.HandedOver is null
                        && outcome.Result == PaymentResultKind.Completed))
                {
                    await LoadDetailsAsync();
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(BuyMaintenance_Click));
                ThemedMessageDialog.ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message), Loc["Common_Error"], Window.GetWindow(this));
            }
            finally
            {
                MaintenanceButton.IsEnabled = true;
            }
        }

        private async void KillSession_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the id of the session in its row. A click without it does
            // nothing.
            if (sender is not Button btn || btn.Tag is not Guid sessionId)
                return;

            // Имя для подтверждения берём из той же строки списка.
            var displayName = (SessionsList.ItemsSource as IEnumerable<SessionDisplayItem>)
                ?.FirstOrDefault(s => s.SessionId == sessionId)?.DisplayName;
            // Falls back to the generic confirmation when no row name is found, for example if the
            // list was replaced after the click.
            var confirmText = !string.IsNullOrWhiteSpace(displayName)
                ? string.Format(Loc["License_ConfirmTerminateSessionFmt"], displayName)
                : Loc["License_ConfirmTerminateSession"];
            if (!ThemedMessageDialog.ConfirmWarning(
                confirmText,
                Loc["License_EndSessionTitle"],
                Window.GetWindow(this)))
                return;

            try
            {
                btn.IsEnabled = false;
                // The localized termination reason is sent along with the kill request.
                var result = await _licenseClient!.KillSessionAsync(sessionId, Loc["License_TerminatedByUser"]);
                if (result.IsSuccess)
                {
                    // Only the sessions panel reloads, not the whole page. Foreground mode shows
                    // any error in the panel.
                    await LoadSessionsAsync();
                }
                else
                {
                    ThemedMessageDialog.ShowError(result.ErrorMessage ?? Loc["Error_TerminateSessionFailed"], Loc["Common_Error"], Window.GetWindow(this));
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(KillSession_Click));
                ThemedMessageDialog.ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message), Loc["Common_Error"], Window.GetWindow(this));
            }
            finally
            {
                btn.IsEnabled = true;
            }
        }

        private async void RefreshSessions_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A manual refresh leaves the timer interval as it is, because only the tick
                // handler adjusts it.
                await LoadSessionsAsync();
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(RefreshSessions_Click));
            }
        }

        private async void AssignUser_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseClient is null || _details is null)
            {
                Log().Warning("AssignUser_Click: _licenseClient/_details недоступны — нажатие молча ничего не сделало.");
                return;
            }

            try
            {
                AssignUserButton.IsEnabled = false;
                // Ids of the users who already hold seats are passed to the dialog. The list is
                // empty when there are no assignments.
                var assignedUserIds = _details.AssignedMachines?.Where(m => m.UserId.HasValue).Select(m => m.UserId!.Value).ToList()
                    ?? new List<Guid>();

                var teamClient = AppBootstrapper.TryGetService<ITeamApiClient>();
                if (teamClient is null)
                {
                    Log().Warning("AssignUser_Click: ITeamApiClient недоступен — диалог не открылся.");
                    return;
                }
                var dialog = new AssignUserDialog(teamClient, assignedUserIds);
                dialog.Owner = Window.GetWindow(this);

                // ShowDialog blocks until the dialog closes, and only a true result goes on to the
                // assignment call.
                if (dialog.ShowDialog() == true)
                {
                    var result = await _licenseClient.AssignLicenseToUserAsync(_licenseId, dialog.SelectedUserId);
                    if (result.IsSuccess)
                    {
                        await LoadDetailsAsync();
                    }
                    else
                    {
                        ThemedMessageDialog.ShowError(result.ErrorMessage ?? Loc["Error_LoadFailed"], Loc["Common_Error"], Window.GetWindow(this));
                    }
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(AssignUser_Click));
                ThemedMessageDialog.ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message), Loc["Common_Error"], Window.GetWindow(this));
            }
            finally
            {
                AssignUserButton.IsEnabled = true;
            }
        }

        private async void RequestUserSeat_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseClient is null)
            {
                Log().Warning("RequestUserSeat_Click: _licenseClient недоступен — нажатие молча ничего не сделало.");
                return;
            }

            try
            {
                RequestUserSeatButton.IsEnabled = false;
                // On success the request button is hidden at once and the pending text shows the
                // server's message. The request list is not fetched again, so this state lasts
                // until the next load.
                var result = await _licenseClient.CreateAssignmentRequestAsync(_licenseId, "UserSeat");
                if (result.IsSuccess)
                {
                    RequestUserSeatButton.Visibility = Visibility.Collapsed;
                    PendingUserRequestText.Text = string.Format(Loc["License_RequestSentFmt"], result.Data?.Message ?? string.Empty);
                    PendingUserRequestText.Visibility = Visibility.Visible;
                }
                else
                {
                    ThemedMessageDialog.ShowError(result.ErrorMessage ?? Loc["License_RequestError"], Loc["Common_Error"], Window.GetWindow(this));
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(RequestUserSeat_Click));
                ThemedMessageDialog.ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message), Loc["Common_Error"], Window.GetWindow(this));
            }
            finally
            {
                RequestUserSeatButton.IsEnabled = true;
            }
        }

        private async void RequestMachineBind_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseClient is null)
            {
                Log().Warning("RequestMachineBind_Click: _licenseClient недоступен — нажатие молча ничего не сделало.");
                return;
            }

            var installationClient = AppBootstrapper.TryGetService<InstallationApiClient>();
            if (installationClient is null)
            {
                Log().Warning("RequestMachineBind_Click: InstallationApiClient недоступен — нажатие молча ничего не сделало.");
                return;
            }

            try
            {
                RequestMachineBindButton.IsEnabled = false;
                // The current machine is registered first, as in binding, and its id is attached
                // to the request.
                var machine = await MachineRegistrar.RegisterAsync(installationClient);
                if (!MachineRegistrationNotice.EnsureRegistered(machine))
                    return;

                var result = await _licenseClient.CreateAssignmentRequestAsync(_licenseId, "MachineBind", machine.MachineId);
                if (result.IsSuccess)
                {
                    RequestMachineBindButton.Visibility = Visibility.Collapsed;
                    PendingMachineRequestText.Text = string.Format(Loc["License_RequestSentFmt"], result.Data?.Message ?? string.Empty);
                    PendingMachineRequestText.Visibility = Visibility.Visible;
                }
                else
                {
                    ThemedMessageDialog.ShowError(result.ErrorMessage ?? Loc["License_RequestError"], Loc["Common_Error"], Window.GetWindow(this));
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(RequestMachineBind_Click));
                ThemedMessageDialog.ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message), Loc["Common_Error"], Window.GetWindow(this));
            }
            finally
            {
                RequestMachineBindButton.IsEnabled = true;
            }
        }

        private async void TransferUser_Click(object sender, RoutedEventArgs e)
        {
            // The Tag carries the user who holds the seat now. The transfer moves that seat to the
            // user picked in the dialog.
            if (sender is not Button btn || btn.Tag is not Guid currentUserId || _details is null || _licenseClient is null)
                return;

            var teamClient = AppBootstrapper.TryGetService<ITeamApiClient>();
            if (teamClient is null)
            {
                ThemedMessageDialog.ShowError(Loc["Common_ApiClientUnavailable"], Loc["Common_Error"], Window.GetWindow(this));
                return;
            }

            var assignedUserIds = _details.AssignedMachines?.Where(m => m.UserId.HasValue).Select(m => m.UserId!.Value).ToList()
                ?? new List<Guid>();

            var dialog = new AssignUserDialog(teamClient, assignedUserIds);
            dialog.Owner = Window.GetWindow(this);
            dialog.Title = Loc["License_TransferUser"];
            // The dialog runs before the button is disabled, so cancelling returns without
            // touching the button.
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                btn.IsEnabled = false;
                var result = await _licenseClient.TransferLicenseToUserAsync(_licenseId, currentUserId, dialog.SelectedUserId);
                if (result.IsSuccess)
                    await LoadDetailsAsync();
                else
                    ThemedMessageDialog.ShowError(result.ErrorMessage ?? Loc["Error_LoadFailed"], Loc["Common_Error"], Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(TransferUser_Click));
                ThemedMessageDialog.ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message), Loc["Common_Error"], Window.GetWindow(this));
            }
            finally
            {
                btn.IsEnabled = true;
            }
        }

        private async void UnassignUser_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not Guid userId || _details is null)
                return;
            var userItem = _details.AssignedMachines?.FirstOrDefault(m => m.UserId == userId);
            var userName = userItem?.UserDisplayName ?? userId.ToString();
            if (!ThemedMessageDialog.Confirm(
                string.Format(Loc["License_ConfirmUnassignFmt"], userName),
                Loc["License_UnassignUser"],
                Window.GetWindow(this)))
                return;

            try
            {
                btn.IsEnabled = false;
                var result = await _licenseClient!.UnassignLicenseFromUserAsync(_licenseId, userId);
                if (result.IsSuccess)
                    await LoadDetailsAsync();
                else
                    ThemedMessageDialog.ShowError(result.ErrorMessage ?? Loc["Error_LoadFailed"], Loc["Common_Error"], Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(UnassignUser_Click));
                ThemedMessageDialog.ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message), Loc["Common_Error"], Window.GetWindow(this));
            }
            finally
            {
                btn.IsEnabled = true;
            }
        }

        private async void BuyMoreSeats_Click(object sender, RoutedEventArgs e)
        {
            if (_details is null || _details.PlanId is null)
                return;

            // Modes that give no wire name end the purchase here, before any agreement or payment
            // dialog.
            var modeWireName = LicenseModeDisplay.WireName(LicenseModeDisplay.Parse(_details.LicenseMode));
            if (modeWireName is null)
                return;

            if (!await ProductAgreementEntry.EnsureAsync(Window.GetWindow(this), _details.ProductId, releaseId: null))
                return;
            if (!await PoolCoverageWarning.ConfirmPurchaseAsync(Window.GetWindow(this), _details.ProductId, _details.PlanTier))
                return;

            // The dialog gets the current limit and usage, plus its own lookup of the license
            // client.
            var dialog = new BuyMoreSeatsDialog(
                modeWireName,
                _details.MaxSeats,
                _details.UsedMachines,
                licenseId: _licenseId,
                licenseApi: AppBootstrapper.TryGetService<LicenseApiClient>());
            dialog.Owner = Window.GetWindow(this);

            if (dialog.ShowDialog() != true)
                return;

            var quantity = dialog.SelectedQuantity;
            // The button is taken from sender and disabled only after both dialogs are confirmed.
            // finally re-enables that same sender.
            if (sender is Button buyBtn)
                buyBtn.IsEnabled = false;

            try
            {
                var outcome = PaymentDialog.ShowFrom(this, new PaymentWindowRequest
                {
                    Title = _details.ProductName,
                    Subtitle = string.Format(Loc["Payment_SubtitleSeatsFmt"], quantity),
                    OrderType = "AddSeats",
                    DraftOrder = new PaymentOrderSpec
                    {
                        ProductId = _details.ProductId,
                        PlanId = _details.PlanId.Value,
                        // Докупка мест цепляется к конкретной лицензии, а не к плану —
                        // иначе места попали бы на другую лицензию того же плана.
                        LicenseId = _licenseId,
                        Type = "AddSeats",
                        Quantity = quantity
                    }
                });
                if (PaymentRefusals.EntitlementAlreadyGranted(outcome.RefusalCode)
                    || (outcome.HandedOver is null
                        && outcome.Result == PaymentResultKind.Completed))
                {
                    await LoadDetailsAsync();
                }
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex, nameof(BuyMoreSeats_Click));
                ThemedMessageDialog.ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message), Loc["Common_Error"], Window.GetWindow(this));
            }
            finally
            {
                if (sender is Button btn)
                    btn.IsEnabled = true;
            }
        }

        private void ChangePlan_Click(object sender, RoutedEventArgs e)
        {
            // Without a product id there is nothing to navigate to, so the click is ignored.
            if (_details is null || _details.ProductId == Guid.Empty)
                return;
            (Window.GetWindow(this) as UserWindow)?.NavigateToProductDetail(_details.ProductId);
        }

        private static string FormatRelativeTime(DateTime date)
        {
            // The difference is taken against UtcNow, so the passed time must be UTC for the
            // buckets below to be right.
            var diff = DateTime.UtcNow - date;
            // A future time gives a negative difference and lands in this first bucket.
            if (diff.TotalSeconds < 30)
                return Loc["Common_JustNow"];
            // Covers 30 to 59 seconds, shown as whole seconds.
            if (diff.TotalMinutes < 1)
                return string.Format(Loc["Common_SecondsShortFmt"], (int)diff.TotalSeconds);
            if (diff.TotalHours < 1)
                return string.Format(Loc["License_MinNazadFmt"], (int)diff.TotalMinutes);
            if (diff.TotalDays < 1)
                return string.Format(Loc["License_ChNazadFmt"], (int)diff.TotalHours);
            // For example, 3.5 days becomes 3, and the resource key gets the plural suffix for 3.
            if (diff.TotalDays < 7)
                return string.Format(Loc["License_DnNazadFmt" + PluralForms.Suffix((int)diff.TotalDays)], (int)diff.TotalDays);
            // A week or older falls back to a long date in the current culture.
            return date.ToString("d MMMM yyyy");
        }

        private static string GetPlanTierDisplay(string? planTier)
            => PlanTierDisplayHelper.GetDisplayText(planTier);

        /// <summary>
        /// Matching ignores case. Unknown models show the raw value, and null shows an empty
        /// string.
        /// </summary>
        private static string GetBillingModelDisplay(string? billingModel) => billingModel?.ToLowerInvariant() switch
        {
            "free" => Loc["License_FreeType"],
            "perpetual" => Loc["License_PerpetualBadge"],
            "subscription" => Loc["License_Subscription"],
            _ => billingModel ?? string.Empty
        };

        private static string GetLicenseModeDisplay(string? licenseMode) => licenseMode?.ToLowerInvariant() switch
        {
            "user" => Loc["SeatsManagement_ModeUser"],
            "machine" => Loc["SeatsManagement_ModeMachine"],
            "concurrent" => Loc["SeatsManagement_ModeConcurrent"],
            _ => licenseMode ?? string.Empty
        };

        /// <summary>
        /// Matching here is exact and case-sensitive, so any other spelling shows the raw type
        /// text.
        /// </summary>
        private static string MapOrderType(string? type) => type switch
        {
            "Purchase" => Loc["Order_TypePurchase"],
            "Subscription" => Loc["Order_TypeSubscription"],
            "Renewal" => Loc["Order_TypeRenewal"],
            "Maintenance" => Loc["Order_TypeMaintenance"],
            "Upgrade" => Loc["Order_TypeUpgrade"],
            "AddSeats" => Loc["Order_TypeAddSeats"],
            _ => type ?? string.Empty
        };

        /// <summary>
        /// Matching ignores case, and Created and Pending share one icon. An unknown status shows
        /// the raw text.
        /// </summary>
        private static string GetTransactionStatusText(string? status) => status?.ToLowerInvariant() switch
        {
            "completed" => "✅",
            "paid" => "💳",
            "created" or "pending" => "⏳",
            "failed" => "❌",
            "canceled" => "🚫",
            "refunded" => "↩",
            _ => status ?? string.Empty
        };
    }
}
