/*
 * Shows the current user's account header, the account's team members, licence seats,
 * assignment-change requests and invitations, and lets the user invite, remove or re-role members,
 * assign seats, answer incoming invitations and switch accounts. On Loaded, and again on each
 * permissions change, LoadDataAsync runs four loads in a fixed order: accounts, team, incoming
 * invitations, seats. Outgoing invitations load only when their tab is checked. The member rows
 * are drawn by ShowMembers from two pieces of shared state, _team and _seatsByUser, so it is
 * called again after each of them changes. A team read from a stored snapshot sets _offline, which
 * disables the invite button and the row and seat actions. The loaders and actions catch their own
 * exceptions, record them through FailureFunnel and show them as text or a dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Security;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Wpf;
using IxveLor.Infrastructure.Wpf.Views;
using IxveLor.Infrastructure.Localization;

namespace Syberio.Commands.User.Pages
{
    /// <summary>
    /// Страница «Команда» вкладки «Пользователь»:
    /// - Учётные записи (аккаунты бизнеса / «Физические лица»)
    /// - Вкладки: Участники · Места · Заявки на изменение назначений · Приглашения
    /// Контент — через TeamApiClient.
    /// </summary>
    public partial class TeamPage : Page
    {
        /// <summary>
        /// Asks the default factory for a logger named "TeamPage" on every call; nothing is cached
        /// in a field.
        /// </summary>
        private static ILogger Log() { return LoggerFactory.Default.CreateLogger("TeamPage"); }

        /// <summary>Локализация интерфейса.</summary>
        private static LocalizationService Loc => LocalizationService.Instance;

        /// <summary>
        /// The three services are injected and never reassigned; the constructor rejects null for
        /// each.
        /// </summary>
        private readonly IxveLorApiClient _apiClient;
        private readonly ITeamApiClient _teamApi;
        private readonly CurrentUserContext _userContext;

        /// <summary>
        /// Accounts from the last successful /api/user/accounts answer. While this is null,
        /// SwitchAccountButton_Click and ShowAccountSelectionDialog do nothing.
        /// </summary>
        private UserAccountInfo[]? _accounts;
        /// <summary>
        /// The team last passed to ApplyTeam, either live or from a snapshot. ShowMembers draws
        /// nothing while it is null, and ChangeRole_Click looks members up here.
        /// </summary>
        private AccountTeamResponse? _team;
        /// <summary>
        /// Written by LoadInvitationsAsync after a successful answer; the rows themselves are built
        /// from view models.
        /// </summary>
        private List<InvitationResponse>? _invitations;
        /// <summary>
        /// Read by DeclineIncoming_Click to put the inviting account's name into the confirmation.
        /// It is set to null when the answer fails or holds no invitations.
        /// </summary>
        private List<IncomingInvitationResponse>? _incomingInvitations;
        /// <summary>
        /// Copied from the team answer in ApplyTeam. InviteButton_Click checks it before it opens
        /// the invite dialog.
        /// </summary>
        private bool _canInvite;

        /// <summary>Назначения мест «пользователь → лицензии». Задаётся, только когда ответ
        /// /licenses — успех.</summary>
        private IReadOnlyDictionary<Guid, IReadOnlyList<string>>? _seatsByUser;
        /// <summary>All licences of the account — the source of the assigned user ids;
        /// non-null only together with a successful /licenses answer.</summary>
        private IReadOnlyList<UserLicenseDto>? _licenses;

        /// <summary>Вкладка заявок на смену назначения; счётчик на вкладке показывает
        /// число ждущих решения заявок.</summary>
        private readonly AssignmentRequestsPage _requests = new AssignmentRequestsPage();

        /// <summary>True, когда текущие строки показаны из сохранённого снимка вместо ответа сервера;
        /// правки и приглашения выключаются.</summary>
        private bool _offline;

        /// <summary>
        /// The constructor hosts the requests page in its frame, binds its pending counter to the
        /// tab badge, selects the members tab and defers all server calls until Loaded. The page
        /// subscribes to PermissionsChanged on Loaded and unsubscribes on Unloaded, so it reloads
        /// only while it is in the visual tree. A page that loads again subscribes again and does a
        /// full reload.
        /// </summary>
        public TeamPage(
            IxveLorApiClient apiClient,
            ITeamApiClient teamApi,
            CurrentUserContext userContext)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _teamApi = teamApi ?? throw new ArgumentNullException(nameof(teamApi));
            _userContext = userContext ?? throw new ArgumentNullException(nameof(userContext));

            // Must come before any named element such as RequestsFrame or RequestsTabCount is
            // touched, because those fields are only filled in here.
            InitializeComponent();
            RequestsFrame.Content = _requests;
            // A null count clears the badge. A count of 3 shows as "3", formatted with the current
            // culture.
            _requests.PendingCountChanged += (_, count) => RequestsTabCount.Text =
                count?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;

            // Runs before any data arrives; Tab_Changed returns early if the panels are not
            // created yet.
            SelectTab(TeamTab.Members);

            // The handler subscribes before it loads, so a permissions change that arrives during
            // the first load starts another full reload. Each loader catches its own exceptions,
            // so this async lambda does not throw.
            Loaded += async (s, e) =>
            {
                _userContext.PermissionsChanged += OnPermissionsChanged;
                await LoadDataAsync();
            };
            Unloaded += (_, _) => _userContext.PermissionsChanged -= OnPermissionsChanged;
        }

        /// <summary>
        /// Hops to the UI thread through the dispatcher before it touches controls, then reloads
        /// every section so that tab visibility and seat columns follow the new permissions.
        /// </summary>
        private async void OnPermissionsChanged(object? sender, EventArgs e)
        {
            // Событие может прийти не из UI-потока.
            await Dispatcher.InvokeAsync(async () =>
            {
                if (!IsLoaded) return;                 // страница уже выгружена
                // A full reload, not just the seats: the team answer also carries
                // permission-dependent fields such as CanInvite.
                await LoadDataAsync();
            });
        }

        /// <summary>
        /// Order matters. The team must be loaded before the seats because LoadSeatsAsync ends by
        /// calling ShowMembers, which needs _team. It also passes the _offline flag set by the team
        /// load to the seat cards. Each step swallows its own failure, so a failing step does not
        /// stop the later ones.
        /// </summary>
        private async Task LoadDataAsync()
        {
            await LoadAccountsAsync();
            await LoadTeamAsync();
            await LoadIncomingInvitationsAsync();
            await LoadSeatsAsync();
        }

        /// <summary>
        /// Fills the account header and the _accounts list. On a failed answer or an exception, the
        /// header and the list keep their previous values and no message is shown.
        /// </summary>
        private async Task LoadAccountsAsync()
        {
            try
            {
                var response = await _apiClient.GetAsync<UserAccountInfo[]>(
                    "/api/user/accounts");

                // A failed or empty-bodied answer leaves the page state untouched.
                if (response.IsSuccess && response.Data != null)
                {
                    _accounts = response.Data;

                    // Кнопка смены аккаунта видна, когда доступно больше одного аккаунта.
                    if (_accounts.Length > 1)
                        SwitchAccountButton.Visibility = Visibility.Visible;

                    // Prefers the account the server marks as current and falls back to the first
                    // one. For an empty array both give null and the header is left alone.
                    var currentAccount = _accounts.FirstOrDefault(a => a.IsCurrent)
                                         ?? _accounts.FirstOrDefault();

                    if (currentAccount != null)
                    {
                        AccountNameText.Text = currentAccount.AccountName;
                        // IsPersonal picks the personal label; any other account gets the business
                        // label.
                        AccountTypeText.Text = currentAccount.IsPersonal
                            ? Loc["Account_Personal"]
                            : Loc["Account_Business"];

                        // Only business accounts are recoloured. SetResourceReference makes the
                        // brushes follow later theme resource changes, and personal accounts keep
                        // the brushes set in markup.
                        if (currentAccount.IsBusiness)
                        {
                            AccountTypeBadge.SetResourceReference(Border.BackgroundProperty, "PurpleBg");
                            AccountTypeText.SetResourceReference(TextBlock.ForegroundProperty, "PurpleText");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Records the exception under this method's name. Nothing on screen reports the
                // failure.
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "LoadAccountsAsync");
            }
        }

        /// <summary>
        /// Загружает и отображает данные команды аккаунта. Работает и в офлайн-режиме.
        /// </summary>
        private async Task LoadTeamAsync()
        {
            // Resets the members area before the request: muted loading text, no rows, no snapshot
            // banner. This way a reload after an offline view does not keep old rows or an
            // outdated banner on screen.
            MembersLoadingText.Visibility = Visibility.Visible;
            MembersLoadingText.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
            MembersLoadingText.Text = Loc["Team_MembersLoading"];
            MembersList.ItemsSource = null;
            StoredDataBanner.Visibility = Visibility.Collapsed;

            try
            {
                // On success the answer is both saved as a snapshot and shown.
                var response = await _teamApi.GetTeamAsync();

                // Успешный ответ сохраняется как снимок; когда сервер недоступен,
                // показывается последний сохранённый снимок.
                var store = OfflineViewStore.ForCurrentAccount(LoggerFactory.Default.CreateLogger("TeamPage"));
                // Saves the live answer under the "team" key before showing it, so the next failed
                // load can show this version.
                if (response.IsSuccess && response.Data != null)
                {
                    store.Save("team", response.Data);
                    ApplyTeam(response.Data);
                }
                else if (OfflineViewStore.ShouldServeStored(response.IsSuccess, response.ErrorCode))
                {
                    // ShouldServeStored decides, from the success flag and the error code, whether
                    // this failure is one where a snapshot may stand in. Other failures show the
                    // server's message instead.
                    var stored = store.Load<AccountTeamResponse>("team");
                    if (stored?.Value != null)
                    {
                        // offline: true disables the invite button and the row actions, and the
                        // banner shows when the snapshot was saved.
                        ApplyTeam(stored.Value, offline: true);
                        ShowStoredDataBanner(stored.SavedAt);
                    }
                    else
                        ShowMembersLoadFailed(Loc["Error_ServerConnectionFailed"]);
                }
                else
                    ShowMembersLoadFailed(response.ErrorMessage ?? Loc["Team_LoadTeamFailed"]);
            }
            catch (Exception ex)
            {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "LoadTeamAsync");
                // The exception text is put into the members message; the finally block keeps it
                // visible because no rows were set.
                ShowMembersLoadFailed(string.Format(Loc["Error_GenericWithMessage"], ex.Message));
                // Besides the FailureFunnel record, a warning with the message goes to the page's
                // log.
                LoggerFactory.Default.CreateLogger("TeamPage").Warning($"Error loading team: {ex.Message}");
            }
            finally
            {
                // The text stays visible unless the team has at least one member. After a failure
                // it keeps the error message, and for an empty team it keeps the loading text.
                // This check reads the rows actually shown, so an older team's members cannot
                // hide the message.
                MembersLoadingText.Visibility = MembersList.Items.Count > 0
                    ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Кладёт ответ команды в состояние страницы и перерисовывает вкладку участников.
        /// </summary>
        private void ApplyTeam(AccountTeamResponse team, bool offline = false)
        {
            // _offline is set after InviteButton is configured but before ShowMembers, because
            // ShowMembers reads it to enable or disable each row's actions.
            _team = team;
            _canInvite = team.CanInvite;

            // Known role names map to localized labels; any other value is shown as it came.
            UserRoleText.Text = GetRoleText(team.CurrentUserRole);
            // Uses the server's MemberCount field rather than counting Members.
            MemberCountText.Text = string.Format(Loc["Team_MemberCount"], team.MemberCount);
            // Both conditions are needed. For example, CanInvite = true on a snapshot still leaves
            // the button disabled.
            InviteButton.IsEnabled = _canInvite && !offline;
            _offline = offline;

            MembersTabCount.Text = team.MemberCount.ToString(CultureInfo.CurrentCulture);
            // A pending count of 0 clears the badge; 2 shows "2".
            InvitationsTabCount.Text = team.PendingInvitations > 0
                ? team.PendingInvitations.ToString(CultureInfo.CurrentCulture)
                : string.Empty;

            ShowMembers();
        }

        /// <summary>
        /// Рисует строки участников из текущей команды и назначений мест. Зовётся после ответов
        /// на /team и /licenses.
        /// </summary>
        private void ShowMembers()
        {
            // Also makes the call from LoadSeatsAsync's finally block harmless when no team has
            // been loaded yet.
            if (_team == null)
                return;

            // The permission is read on every render, so a redraw after a permissions change shows
            // or hides the seat and last-login columns to match.
            var seatsShown = _userContext.CanManageSeats;
            // Колонки мест и последнего входа видны только тем, кто управляет местами.
            SeatsColumnHeader.Visibility = seatsShown ? Visibility.Visible : Visibility.Collapsed;
            LastLoginColumnHeader.Visibility = seatsShown ? Visibility.Visible : Visibility.Collapsed;

            // Builds one row per member. The second argument enables the row actions only for live
            // data. The seat and last-login cells are null when their columns are hidden.
            // _seatsByUser is null whenever /licenses has not succeeded, and TeamPicture.SeatsCell
            // receives both the "unknown" and the "none" marks to choose from.
            MembersList.ItemsSource = _team.Members
                .Select(m => new MemberViewModel(m, !_offline,
                    seatsShown ? TeamPicture.SeatsCell(_seatsByUser, m.UserId,
                        Loc["Team_SeatsUnknownMark"], Loc["Team_SeatsNoneMark"]) : null,
                    seatsShown ? TeamPicture.LastLoginCell(m.LastLoginAt, Loc["Team_LastLoginNoData"]) : null))
                .ToList();
        }

        /// <summary>
        /// Загружает лицензии аккаунта для вкладки мест и колонки назначений участников.
        /// </summary>
        private async Task LoadSeatsAsync()
        {
            // Without the seat permission the tab is hidden and the method returns before the try
            // block, so the finally redraw does not run. The member rows drawn by LoadTeamAsync
            // already hide the seat column, based on the same flag.
            var canSeeSeats = _userContext.CanManageSeats;
            TabSeats.Visibility = canSeeSeats ? Visibility.Visible : Visibility.Collapsed;
            if (!canSeeSeats)
            {
                // Вкладка мест скрыта — переключаемся на участников.
                if (TabSeats.IsChecked == true)
                    TabMembers.IsChecked = true;
                return;
            }

            // Both fields are cleared before the request, so every failure path below leaves them
            // null. That keeps the rule that they are set only after a successful /licenses
            // answer.
            _seatsByUser = null;
            _licenses = null;
            SeatsList.ItemsSource = null;              // stale rows of another user/account are not
                                                       // shown with someone else's «Assign» tags
            ShowSeatsStatus(Loc["Common_Loading"], failed: false);
            try
            {
                // The licence client is resolved from the bootstrapper at call time rather than
                // injected. When it is missing, the error is shown, and the return still runs the
                // finally redraw.
                var api = IxveLor.Infrastructure.AppBootstrapper.TryGetService<LicenseApiClient>();
                if (api == null)
                {
                    ShowSeatsStatus(Loc["Error_ApiUnavailable"], failed: true);
                    return;
                }

                // A failed answer shows its ErrorMessage inside the localized format. _seatsByUser
                // stays null, and the members redraw then has no seat data.
                var result = await api.GetUserLicensesAsync();
                if (!result.IsSuccess || result.Data == null)
                {
                    ShowSeatsStatus(string.Format(Loc["Error_LoadWithMessage"], result.ErrorMessage), failed: true);
                    return;
                }

                // Set together, and only here, so AssignSeat_Click and ShowMembers see either both
                // or neither.
                _licenses = result.Data;
                _seatsByUser = TeamPicture.SeatsByUser(result.Data);

                // An account with no seat cards shows the "no seats" status. The user-to-licence
                // map above is still kept for the member column.
                var cards = TeamPicture.SeatCards(result.Data);
                if (cards.Count == 0)
                {
                    ShowSeatsStatus(Loc["Team_SeatsNone"], failed: false);
                    return;
                }

                // The cards get !_offline, so their assign buttons are disabled when the team on
                // screen came from a snapshot. The team load in the same LoadDataAsync run has
                // already set _offline.
                SeatsList.ItemsSource = cards.Select(c => new SeatCardView(c, !_offline)).ToList();
                // The only place the seat status text is hidden; every other outcome leaves a
                // message visible.
                SeatsStatusText.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "LoadSeatsAsync");
                ShowSeatsStatus(string.Format(Loc["Error_GenericWithMessage"], ex.Message), failed: true);
            }
            finally
            {
                // Колонка мест зависит от ответа /licenses — перерисовываем участников.
                ShowMembers();
            }
        }

        /// <summary>
        /// Shows a one-line seat status, red for failures and muted otherwise.
        /// </summary>
        private void ShowSeatsStatus(string text, bool failed)
        {
            SeatsStatusText.Text = text;
            SeatsStatusText.SetResourceReference(TextBlock.ForegroundProperty,
                failed ? "ErrorRed" : "TextMuted");
            SeatsStatusText.Visibility = Visibility.Visible;
        }

        /// <summary>Назначение места пользователю команды через AssignUserDialog; после успешного
        /// назначения список мест перечитывается.</summary>
        private async void AssignSeat_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold the licence id; any other sender or tag is ignored.
            if (!(sender is Button button && button.Tag is Guid licenseId))
                return;

            // Disabled for the whole operation to block a second click while the dialog or request
            // is in progress. The finally block re-enables it only when the page is not offline.
            button.IsEnabled = false;
            try
            {
                // Both clients are resolved at call time. The team client is passed to the dialog,
                // which lists the users.
                var teamApi = IxveLor.Infrastructure.AppBootstrapper.TryGetService<ITeamApiClient>();
                var api = IxveLor.Infrastructure.AppBootstrapper.TryGetService<LicenseApiClient>();
                if (teamApi == null || api == null)
                {
                    ThemedMessageDialog.ShowError(Loc["Error_ApiUnavailable"], Loc["Common_Error"]);
                    return;
                }

                // Пользователи, которым лицензия уже назначена.
                var assignedIds = _licenses?.FirstOrDefault(l => l.LicenseId == licenseId)
                    ?.AssignedMachines?.Where(m => m.UserId.HasValue)
                    .Select(m => m.UserId!.Value).ToList() ?? new List<Guid>();

                // assignedIds holds the users already on this licence, taken from the machines in
                // _licenses that have a user id. It is empty when the licences are not loaded or
                // the licence is not found. The dialog is modal and owned by the page's window.
                var dialog = new AssignUserDialog(teamApi, assignedIds) { Owner = Window.GetWindow(this) };
                // Cancel, or closing the dialog, gives null or false, and the method returns; the
                // finally block still restores the button.
                if (!dialog.ShowDialog().GetValueOrDefault())
                    return;

                // On success the seat list is read again, which also redraws the member seat
                // column. On failure the server message is shown.
                var assigned = await api.AssignLicenseToUserAsync(licenseId, dialog.SelectedUserId);
                if (!assigned.IsSuccess)
                    ThemedMessageDialog.ShowError(assigned.ErrorMessage ?? Loc["Error_LoadFailed"], Loc["Common_Error"]);
                else
                    await LoadSeatsAsync();
            }
            catch (Exception ex)
            {
                // Records the exception and shows its message in an error dialog.
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "AssignSeat_Click");
                ThemedMessageDialog.ShowError(string.Format(Loc["Error_GenericWithMessage"], ex.Message), Loc["Common_Error"]);
            }
            finally
            {
                // Follows the current _offline value, not the value from when the click started.
                button.IsEnabled = !_offline;
            }
        }

        /// <summary>Переход к карточке лицензии с карточки места
        /// (UserWindow.NavigateToLicenseDetail).</summary>
        private void OpenSeatLicense_Click(object sender, RoutedEventArgs e)
        {
            // Navigates only when the Tag holds a licence id and the page is hosted in a
            // UserWindow; otherwise the click does nothing.
            if (sender is Button { Tag: Guid licenseId } &&
                Window.GetWindow(this) is UserWindow window)
                window.NavigateToLicenseDetail(licenseId);
        }

        /// <summary>
        /// Reuses the loading text as the error line in red; LoadTeamAsync's finally keeps it
        /// visible because no rows are set.
        /// </summary>
        private void ShowMembersLoadFailed(string message)
        {
            MembersLoadingText.Text = message;
            MembersLoadingText.SetResourceReference(TextBlock.ForegroundProperty, "ErrorRed");
            MembersLoadingText.Visibility = Visibility.Visible;
        }

        /// <summary>Баннер со временем сохранённого снимка (UTC → локальное время).</summary>
        private void ShowStoredDataBanner(DateTime savedAtUtc)
        {
            // ToLocalTime converts the saved UTC time. A snapshot saved at 09:15 UTC shows as
            // 12:15 on a machine at UTC+3, in the fixed day.month.year hours:minutes pattern.
            StoredDataText.Text = string.Format(Loc["Panel_StoredDataFromFmt"],
                savedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            StoredDataBanner.Visibility = Visibility.Visible;
        }

        private async Task LoadInvitationsAsync()
        {
            // Starts from a state where only the loading text can be visible, so the finally block
            // can tell success from failure by which element got shown.
            InvitationsLoadingText.Visibility = Visibility.Visible;
            InvitationsList.ItemsSource = null;
            InvitationsEmptyState.Visibility = Visibility.Collapsed;
            InvitationsTable.Visibility = Visibility.Collapsed;

            try
            {
                // A successful answer fills _invitations and shows either the empty state or the
                // table.
                var response = await _teamApi.GetInvitationsAsync();
                if (response.IsSuccess && response.Data != null)
                {
                    _invitations = response.Data;
                    // Zero invitations shows the empty state instead of an empty table.
                    if (_invitations.Count == 0)
                    {
                        InvitationsEmptyState.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        var invitations = _invitations
                            .Select(i => new InvitationViewModel(i))
                            .ToList();
                        InvitationsList.ItemsSource = invitations;
                        InvitationsTable.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    // On failure neither the table nor the empty state is shown, so the finally
                    // block keeps this message visible.
                    InvitationsLoadingText.Text = response.ErrorMessage ?? Loc["Team_LoadInvitationsFailed"];
                }
            }
            catch (Exception ex)
            {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "LoadInvitationsAsync");
                // Exception text goes into the same line as the server errors.
                InvitationsLoadingText.Text = string.Format(Loc["Error_GenericWithMessage"], ex.Message);
            }
            finally
            {
                // The loading text stays visible when neither the table nor the empty state is
                // shown, so it keeps the error message.
                InvitationsLoadingText.Visibility = InvitationsTable.Visibility == Visibility.Visible || InvitationsEmptyState.Visibility == Visibility.Visible
                    ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// One handler serves all four tab toggles. Each panel's visibility mirrors its own toggle,
        /// so exactly the checked tab's panel is shown.
        /// </summary>
        private void Tab_Changed(object sender, RoutedEventArgs e)
        {
            // Во время загрузки разметки панели могут быть ещё не созданы.
            if (MembersPanel == null || SeatsPanel == null || RequestsFrame == null || InvitationsPanel == null)
                return;

            // The requests tab shows the hosted AssignmentRequestsPage frame rather than a panel.
            MembersPanel.Visibility = TabMembers.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            SeatsPanel.Visibility = TabSeats.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            RequestsFrame.Visibility = TabRequests.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            InvitationsPanel.Visibility = TabInvitations.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

            // Приглашения загружаются при открытии их вкладки.
            if (TabInvitations.IsChecked == true)
                _ = LoadInvitationsAsync();
        }

        /// <summary>
        /// Открывает страницу на нужной вкладке.
        /// </summary>
        public void OpenOn(TeamTab tab) => SelectTab(tab);

        /// <summary>
        /// Unknown enum values fall back to the members tab.
        /// </summary>
        private void SelectTab(TeamTab tab)
        {
            var target = tab switch
            {
                TeamTab.Seats => TabSeats,
                TeamTab.Requests => TabRequests,
                TeamTab.Invitations => TabInvitations,
                _ => TabMembers,
            };
            // Setting IsChecked on a toggle that is already checked raises no Checked event, so
            // Tab_Changed is called directly to sync the panels.
            target.IsChecked = true;
            Tab_Changed(target, new RoutedEventArgs());
        }

        // ── Смена аккаунта ───────────────────────────────────────────────

        private void SwitchAccountButton_Click(object sender, RoutedEventArgs e)
        {
            // Switching needs at least two accounts, the same condition that makes the button
            // visible.
            if (_accounts == null || _accounts.Length <= 1)
                return;

            ShowAccountSelectionDialog();
        }

        // ── Приглашения ────────────────────────────────────────────────

        private void InviteButton_Click(object sender, RoutedEventArgs e)
        {
            // A client-side check on the last team answer; the server still decides whether the
            // invitation is allowed.
            if (!_canInvite)
            {
                ThemedMessageDialog.Show(
                    Loc["Team_InsufficientPermissions"],
                    title: Loc["Common_NoAccess"],
                    button: MessageBoxButton.OK,
                    icon: MessageBoxImage.Warning);
                return;
            }

            // The modal dialog supplies Email and SelectedRole only when it closes with true.
            var dialog = new InviteMemberDialog { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                // Fire-and-forget; SendInvitationAsync catches and shows its own errors.
                _ = SendInvitationAsync(dialog.Email, dialog.SelectedRole);
            }
        }

        private async void RemoveMember_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must hold the member's user id; the removal request is sent only after the
            // user confirms with Yes.
            if (sender is Button button && button.Tag is Guid userId)
            {
                if (ThemedMessageDialog.Show(
                    Loc["Team_ConfirmRemoveMember"],
                    title: Loc["Common_Confirm"],
                    button: MessageBoxButton.YesNo,
                    icon: MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    await RemoveMemberAsync(userId);
                }
            }
        }

        private async void CancelInvitation_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must hold the invitation id; the cancel request is sent only after
            // confirmation.
            if (sender is Button button && button.Tag is Guid invitationId)
            {
                if (ThemedMessageDialog.Show(
                    Loc["Team_ConfirmCancelInvite"],
                    title: Loc["Common_Confirm"],
                    button: MessageBoxButton.YesNo,
                    icon: MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    await CancelInvitationAsync(invitationId);
                }
            }
        }

        // ── Работа с входящими приглашениями ──────────────────────────────

        private async void AcceptIncoming_Click(object sender, RoutedEventArgs e)
        {
            // Accepting asks for no confirmation, unlike declining.
            if (sender is Button button && button.Tag is Guid invitationId)
            {
                await AcceptIncomingInvitationAsync(invitationId);
            }
        }

        private async void DeclineIncoming_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is Guid invitationId)
            {
                // The name comes from the last incoming list; if the id is not there, the
                // confirmation is formatted with an empty name.
                var invitation = _incomingInvitations?.FirstOrDefault(i => i.InvitationId == invitationId);
                var targetName = invitation?.TargetName ?? "";

                if (ThemedMessageDialog.Show(
                    string.Format(Loc["Team_ConfirmDecline"], targetName),
                    title: Loc["Common_Confirm"],
                    button: MessageBoxButton.YesNo,
                    icon: MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    await DeclineIncomingInvitationAsync(invitationId);
                }
            }
        }

        /// <summary>
        /// Отправляет приглашение новому участнику.
        /// </summary>
        private async Task SendInvitationAsync(string email, string role)
        {
            // Invites the given email with the given role. On success it confirms to the user and
            // reloads the outgoing invitation list, even if that tab is not open.
            try
            {
                var response = await _teamApi.InviteAsync(email, role);
                if (response.IsSuccess)
                {
                    ThemedMessageDialog.Show(
                        string.Format(Loc["Team_InviteSent"], email),
                        title: Loc["Common_Success"],
                        button: MessageBoxButton.OK,
                        icon: MessageBoxImage.Information);
                    await LoadInvitationsAsync();
                }
                else
                {
                    ThemedMessageDialog.Show(
                        response.ErrorMessage ?? Loc["Team_InviteFailed"],
                        title: Loc["Common_Error"],
                        button: MessageBoxButton.OK,
                        icon: MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "SendInvitationAsync");
                ThemedMessageDialog.Show(
                    string.Format(Loc["Error_GenericWithMessage"], ex.Message),
                    title: Loc["Common_Error"],
                    button: MessageBoxButton.OK,
                    icon: MessageBoxImage.Error);
            }
        }

        private async void ChangeRole_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must hold the member's user id.
            if (sender is not Button { Tag: Guid userId })
                return;

            // Диалог предлагает только роли, которые сервер разрешает назначить этому участнику.
            var member = _team?.Members.FirstOrDefault(m => m.UserId == userId);
            // The member must be in the loaded team and have at least one role the server allows
            // to assign; otherwise no dialog opens.
            if (member == null || member.AssignableRoles.Count == 0)
                return;

            var dialog = new ChangeRoleDialog(member.Role, member.AssignableRoles) { Owner = Window.GetWindow(this) };
            // No request is sent when the dialog is cancelled or the role is unchanged. The
            // comparison ignores case, so a current "Admin" and a chosen "admin" count as the
            // same.
            if (dialog.ShowDialog() != true || string.Equals(dialog.SelectedRole, member.Role, StringComparison.OrdinalIgnoreCase))
                return;

            await ChangeRoleAsync(userId, dialog.SelectedRole);
        }

        /// <summary>
        /// Меняет роль участника и перезагружает данные.
        /// </summary>
        private async Task ChangeRoleAsync(Guid userId, string newRole)
        {
            try
            {
                // Success reloads only the team. The seat column is redrawn from the _seatsByUser
                // that is already loaded.
                var response = await _teamApi.ChangeRoleAsync(userId, newRole);
                if (response.IsSuccess)
                {
                    await LoadTeamAsync();
                }
                else
                {
                    // Показываем причину отказа; если список устарел — перезагружаем команду.
                    ThemedMessageDialog.Show(
                        Loc[TeamRoleErrors.KeyFor(response.ErrorCode)],
                        title: Loc["Common_Error"], button: MessageBoxButton.OK, icon: MessageBoxImage.Error);
                    // The dialog text is a localized message chosen by error code through
                    // TeamRoleErrors.KeyFor, not the server's ErrorMessage.
                    if (TeamRoleErrors.MeansTheListIsStale(response.ErrorCode))
                        await LoadTeamAsync();
                }
            }
            catch (Exception ex)
            {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "ChangeRoleAsync");
                ThemedMessageDialog.Show(
                    string.Format(Loc["Error_GenericWithMessage"], ex.Message),
                    title: Loc["Common_Error"], button: MessageBoxButton.OK, icon: MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Удаляет участника из аккаунта и перезагружает данные.
        /// </summary>
        private async Task RemoveMemberAsync(Guid userId)
        {
            try
            {
                // Success reloads the team only; seat assignments are not read again here.
                var response = await _teamApi.RemoveMemberAsync(userId);
                if (response.IsSuccess)
                {
                    await LoadTeamAsync();
                }
                else
                {
                    ThemedMessageDialog.Show(
                        response.ErrorMessage ?? Loc["Team_RemoveMemberFailed"],
                        title: Loc["Common_Error"], button: MessageBoxButton.OK, icon: MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "RemoveMemberAsync");
                ThemedMessageDialog.Show(
                    string.Format(Loc["Error_GenericWithMessage"], ex.Message),
                    title: Loc["Common_Error"], button: MessageBoxButton.OK, icon: MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Отменяет приглашение и перезагружает список приглашений.
        /// </summary>
        private async Task CancelInvitationAsync(Guid invitationId)
        {
            try
            {
                // Success reloads only the outgoing invitation list.
                var response = await _teamApi.CancelInvitationAsync(invitationId);
                if (response.IsSuccess)
                {
                    await LoadInvitationsAsync();
                }
                else
                {
                    ThemedMessageDialog.Show(
                        response.ErrorMessage ?? Loc["Team_CancelInviteFailed"],
                        title: Loc["Common_Error"], button: MessageBoxButton.OK, icon: MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "CancelInvitationAsync");
                ThemedMessageDialog.Show(
                    string.Format(Loc["Error_GenericWithMessage"], ex.Message),
                    title: Loc["Common_Error"], button: MessageBoxButton.OK, icon: MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Switches to a different account: the server issues an access token for the new account;
        /// the page updates the user context and reloads its data.
        /// </summary>
        private async Task SwitchToAccountAsync(Guid accountId)
        {
            try
            {
                // The refresh token is passed through a delegate that reads it from the client,
                // not as a string captured here.
                var response = await _apiClient.PostAsync<SwitchAccountApiResponse>(
                    $"/api/user/accounts/{accountId}/switch",
                    new LiveRefreshBody(() => _apiClient.GetRefreshToken()));

                if (response.IsSuccess && response.Data != null)
                {
                    // The expiry is counted from now in UTC. For example, ExpiresIn = 3600 gives
                    // one hour from this moment.
                    var expiresAt = DateTime.UtcNow.AddSeconds(response.Data.ExpiresIn);
                    // The new access token is installed before the reload below, so those requests
                    // run for the new account.
                    _apiClient.SetAccessToken(response.Data.AccessToken, expiresAt);
                    // Without account details in the answer, the context keeps its old account
                    // fields, but the tokens below are still replaced.
                    if (response.Data.Account != null)
                        _userContext.SetCurrentAccount(response.Data.Account.AccountId,
                            response.Data.Account.AccountName, response.Data.Account.Role);
                    // Only the access token and expiry change; the refresh token is kept from the
                    // context.
                    _userContext.SetTokens(response.Data.AccessToken, _userContext.RefreshToken, expiresAt);

                    // Passes the requested account id, not the one echoed in the answer.
                    IxveLor.Infrastructure.Licensing.LicenseCacheInvalidator.SwitchAccount(accountId);

                    // The success message comes after the full reload. A null account name formats
                    // as an empty string.
                    await LoadDataAsync();

                    ThemedMessageDialog.Show(
                        string.Format(Loc["Team_SwitchedToAccount"], response.Data.Account?.AccountName),
                        title: Loc["Common_Success"], button: MessageBoxButton.OK, icon: MessageBoxImage.Information);
                }
                else
                {
                    ThemedMessageDialog.Show(
                        response.ErrorMessage ?? Loc["Team_SwitchFailed"],
                        title: Loc["Common_Error"], button: MessageBoxButton.OK, icon: MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "SwitchToAccountAsync");
                ThemedMessageDialog.Show(
                    string.Format(Loc["Error_GenericWithMessage"], ex.Message),
                    title: Loc["Common_Error"], button: MessageBoxButton.OK, icon: MessageBoxImage.Error);
            }
        }

        // ── Входящие приглашения ──────────────────────────────────────

        private async Task LoadIncomingInvitationsAsync()
        {
            try
            {
                // The panel is shown only for a successful answer with at least one invitation; an
                // empty list and a failure both hide it.
                var response = await _teamApi.GetIncomingInvitationsAsync();
                if (response.IsSuccess && response.Data != null && response.Data.Count > 0)
                {
                    _incomingInvitations = response.Data;

                    var incomingModel = response.Data
                        .Select(i => new IncomingInvitationViewModel(i))
                        .ToList();

                    IncomingInvitationsList.ItemsSource = incomingModel;
                    IncomingInvitationsPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    // Ошибка запроса — не то же, что «приглашений нет»: пишем её в лог.
                    if (!response.IsSuccess)
                        Log().Warning($"LoadIncomingInvitationsAsync: запрос не удался ({response.ErrorMessage}) — панель приглашений скрыта, как будто их нет.");
                    // Cleared so that DeclineIncoming_Click cannot find names from an older list.
                    _incomingInvitations = null;
                    IncomingInvitationsPanel.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "LoadIncomingInvitationsAsync");
                Log().Warning($"LoadIncomingInvitationsAsync threw: {ex.Message} — панель приглашений скрыта, как будто их нет.");
                IncomingInvitationsPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Принимает входящее приглашение в команду.
        /// </summary>
        private async Task AcceptIncomingInvitationAsync(Guid invitationId)
        {
            try
            {
                // Success needs Data, because the message names the joined account. Everything is
                // reloaded afterwards, since joining can change the accounts, the team and the
                // seats.
                var response = await _teamApi.AcceptIncomingInvitationAsync(invitationId);
                if (response.IsSuccess && response.Data != null)
                {
                    ThemedMessageDialog.Show(
                        string.Format(Loc["Team_InvitationAccepted"], response.Data.AccountName),
                        title: Loc["Common_Success"],
                        button: MessageBoxButton.OK,
                        icon: MessageBoxImage.Information);

                    await LoadDataAsync();
                }
                else
                {
                    ThemedMessageDialog.Show(
                        response.ErrorMessage ?? Loc["Team_AcceptFailed"],
                        title: Loc["Common_Error"], button: MessageBoxButton.OK, icon: MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "AcceptIncomingInvitationAsync");
                ThemedMessageDialog.Show(
                    string.Format(Loc["Error_GenericWithMessage"], ex.Message),
                    title: Loc["Common_Error"], button: MessageBoxButton.OK, icon: MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Отклоняет входящее приглашение в команду.
        /// </summary>
        private async Task DeclineIncomingInvitationAsync(Guid invitationId)
        {
            try
            {
                // Success reloads only the incoming list, which hides the panel once none are
                // left.
                var response = await _teamApi.DeclineIncomingInvitationAsync(invitationId);
                if (response.IsSuccess)
                {
                    ThemedMessageDialog.Show(
                        Loc["Team_InvitationDeclined"],
                        title: Loc["Common_Success"],
                        button: MessageBoxButton.OK,
                        icon: MessageBoxImage.Information);
                    await LoadIncomingInvitationsAsync();
                }
                else
                {
                    ThemedMessageDialog.Show(
                        response.ErrorMessage ?? Loc["Team_DeclineFailed"],
                        title: Loc["Common_Error"], button: MessageBoxButton.OK, icon: MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "DeclineIncomingInvitationAsync");
                ThemedMessageDialog.Show(
                    string.Format(Loc["Error_GenericWithMessage"], ex.Message),
                    title: Loc["Common_Error"], button: MessageBoxButton.OK, icon: MessageBoxImage.Error);
            }
        }

        // ── Вспомогательные методы ──────────────────────────────

        private void ShowAccountSelectionDialog()
        {
            if (_accounts == null)
                return;

            // The current account is taken from the user context, not from the IsCurrent flags in
            // _accounts.
            var currentAccountId = _userContext.AccountId;
            var dialog = new AccountSelectionDialog(_accounts, currentAccountId, showCurrentOption: true)
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true && dialog.SelectedAccount != null)
            {
                var selectedAccountId = dialog.SelectedAccount.AccountId;
                // Choosing the account that is already current sends no request.
                if (selectedAccountId != currentAccountId)
                {
                    // Fire-and-forget; SwitchToAccountAsync catches and shows its own errors.
                    _ = SwitchToAccountAsync(dialog.SelectedAccount.AccountId);
                }
            }
        }

        /// <summary>
        /// An exact, case-sensitive match: "Owner" gets the localized label, while "owner" or any
        /// unknown role is shown as it is.
        /// </summary>
        private static string GetRoleText(string role) => role switch
        {
            "Owner" => Loc["Role_AccountOwner"],
            "Admin" => Loc["Role_Admin"],
            "Member" => Loc["Role_AccountMember"],
            _ => role
        };
    }
}
