/*
 * Lists the signed-in user's support tickets from the ticket API client, 20 per page, filtered by
 * the open/all segment and the optional target and category boxes. Every trigger (first load,
 * filter or segment change, paging, retry, closing a dialog) sets `_currentPage` as needed and
 * calls `LoadTicketsAsync`, which builds the filter from the controls, fetches and switches
 * between the loading, list, empty and error states through `ShowOnly`. The default view's rows
 * are saved to an offline store on success and shown again, with a dated banner, when a later
 * fetch fails in a way `ShouldServeStored` accepts. `_currentPage` and `_totalPages` are shared by
 * the paging buttons and the loader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Logging;
using IxveLor.Infrastructure.Wpf;

namespace Syberio.Commands.User.Pages
{
    public partial class SupportTicketsPage : Page
    {
        private static IxveLor.Infrastructure.Localization.LocalizationService Loc
            => IxveLor.Infrastructure.Localization.LocalizationService.Instance;

        /// <summary>
        /// Resolved again on every load, so a client that is missing now can still be found on a
        /// later retry.
        /// </summary>
        private SupportTicketApiClient _client;
        /// <summary>
        /// Rows bound to the list, from the server or from the stored copy.
        /// </summary>
        private List<UserTicketListDto> _tickets;
        /// <summary>
        /// One-based page that `BuildFilter` sends; reset to 1 whenever the segment or a filter
        /// changes.
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Set only by a successful non-empty server load and used to bound the Next button; the
        /// empty and stored paths leave it unchanged.
        /// </summary>
        private int _totalPages = 1;

        public SupportTicketsPage()
        {
            InitializeComponent();
            // The list is fetched each time `Loaded` fires, which also gives the first load that
            // the `IsLoaded` guards in the change handlers hold back.
            Loaded += async (s, e) => await LoadTicketsAsync();
        }

        private async Task LoadTicketsAsync()
        {
            // A banner left showing from a previous load is not allowed to survive
            // into the next one.
            StoredDataBanner.Visibility = Visibility.Collapsed;

            try
            {
                ShowLoading();
                // Cleared up front so a previous view's total can never linger in
                // the opposite segment while this one reloads.
                SegmentOpenCount.Text = string.Empty;
                SegmentAllCount.Text = string.Empty;
                _client = AppBootstrapper.TryGetService<SupportTicketApiClient>();
                if (_client == null)
                {
                    ShowLoadFailed(Loc["Error_ServerConnectionFailed"]);
                    return;
                }

                var filter = BuildFilter();
                var result = await _client.GetMySupportTicketsAsync(filter);
                var store = OfflineViewStore.ForCurrentAccount(
                    IxveLor.Infrastructure.Logging.LoggerFactory.Default.CreateLogger("SupportTicketsPage"));

                // A success with no data or zero items falls through to the empty state instead.
                if (result.IsSuccess && result.Data != null && result.Data.Items.Count > 0)
                {
                    if (IsDefaultView(filter))
                    {
                        // Only the default view is stored: a filtered or later page
                        // under the default-view key would serve the wrong list back offline.
                        store.Save("support-tickets-open", result.Data.Items);
                    }

                    _tickets = result.Data.Items;
                    // Kept from the server answer so `BtnNextPage_Click` can refuse to go past the
                    // last page.
                    _totalPages = result.Data.TotalPages;
                    TicketsRows.ItemsSource = _tickets;
                    ShowSegmentCount(result.Data.TotalCount);
                    ShowContent();
                    UpdatePagination(result.Data);
                }
                else if (result.IsSuccess)
                {
                    // An empty answer still writes 0 under the active segment tag.
                    ShowSegmentCount(0);
                    ShowEmpty();
                }
                else if (OfflineViewStore.ShouldServeStored(result.IsSuccess, result.ErrorCode)
                    && IsDefaultView(filter))
                {
                    // Offline fallback: only the default view has a stored copy, so a failing
                    // filtered or later page goes to the error state below. An empty or missing
                    // copy also ends in the error state.
                    var stored = store.Load<List<UserTicketListDto>>("support-tickets-open");
                    if (stored?.Value != null && stored.Value.Count > 0)
                    {
                        _tickets = stored.Value;
                        TicketsRows.ItemsSource = _tickets;
                        ShowContent();
                        // The stored copy carries no page data, so paging is hidden and the
                        // segment counts stay blank from the clearing at the top.
                        PaginationPanel.Visibility = Visibility.Collapsed;
                        ShowStoredDataBanner(stored.SavedAt);
                    }
                    else
                    {
                        ShowLoadFailed(Loc["Error_ServerConnectionFailed"]);
                    }
                }
                else
                {
                    // The server's own message is preferred; the generic text covers a failure
                    // without one.
                    ShowLoadFailed(result.ErrorMessage ?? Loc["Error_ServerConnectionFailed"]);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the fetch or the store is recorded and logged, and its
                // message is shown in the error state, so the page never stays on the loading
                // state.
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, nameof(LoadTicketsAsync));
                LoggerFactory.Default.CreateLogger("SupportTicketsPage").Warning($"Error loading tickets: {ex.Message}");
                ShowLoadFailed(string.Format(Loc["Error_LoadWithMessage"], ex.Message));
            }
        }

        private UserTicketFilterDto BuildFilter()
        {
            var filter = new UserTicketFilterDto { Page = _currentPage, PageSize = 20 };

            // No selection means no filter value, so the default view matches
            // what the panel shows when nothing has been chosen.
            filter.OpenOnly = SegmentOpen.IsChecked == true;

            // A target item whose tag is null, not a string or empty leaves `Target` unset,
            // meaning no target filter.
            if (FilterTarget.SelectedItem is ComboBoxItem targetItem &&
                targetItem.Tag is string target && !string.IsNullOrEmpty(target))
            {
                filter.Target = target;
            }

            if (FilterCategory.SelectedItem is ComboBoxItem categoryItem &&
                categoryItem.Tag is string category && !string.IsNullOrEmpty(category))
            {
                filter.Category = category;
            }

            return filter;
        }

        private void UpdatePagination(PagedResult<UserTicketListDto> data)
        {
            // Example: page 1 of 3 shows "1 of 3" with Previous disabled and Next enabled; a
            // single page hides the panel.
            if (data.TotalPages > 1)
            {
                PaginationPanel.Visibility = Visibility.Visible;
                PageInfo.Text = string.Format(Loc["Support_StrIzFmt"], data.Page, data.TotalPages);
                BtnPrevPage.IsEnabled = data.Page > 1;
                BtnNextPage.IsEnabled = data.Page < data.TotalPages;
            }
            else
            {
                PaginationPanel.Visibility = Visibility.Collapsed;
            }
        }

        #region Actions

        private async void BtnCreateTicket_Click(object sender, RoutedEventArgs e)
        {
            await OpenCreateTicketAsync(isProblemReport: false);
        }

        /// <summary>
        /// Opens the create-ticket dialog; `isProblemReport` is decided by the caller.
        /// After a ticket is created, the list is reloaded and the new ticket's
        /// number is shown to the user.
        /// </summary>
        public async Task OpenCreateTicketAsync(bool isProblemReport)
        {
            // The create dialog and its result are handled here; the caller only decides whether
            // it is a problem report.
            var dialog = new CreateTicketDialog
            {
                Owner = Window.GetWindow(this),
                IsProblemReport = isProblemReport,
            };

            if (dialog.ShowDialog() != true)
                return;

            // Reloaded with the current filters and page before the number is shown, so the list
            // behind the message already reflects the new ticket.
            await LoadTicketsAsync();

            // The ticket's number is the user's handle on it, so it is said plainly.
            string ticketNumber = dialog.CreatedTicket?.TicketNumber;
            if (!string.IsNullOrWhiteSpace(ticketNumber))
            {
                ThemedMessageDialog.Show(
                    string.Format(Loc["Support_TicketNumberIs"], ticketNumber) + Environment.NewLine + Environment.NewLine
                    + Loc["Support_FindItHere"],
                    Loc["Support_TicketCreated"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Opens the ticket's conversation thread on a click anywhere on the row.
        /// </summary>
        private void TicketCard_Click(object sender, MouseButtonEventArgs e)
        {
            // The row's data context carries the ticket; a click on anything else is ignored.
            if (!(sender is FrameworkElement row)
                || !(row.DataContext is UserTicketListDto ticket))
            {
                return;
            }

            var dialog = new TicketConversationDialog(ticket.Id)
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();
            // Reloads after the thread dialog closes, keeping the current page and filters, so
            // status changes made in the thread appear in the list.
            LoadTicketsAsync();
        }

        private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Selection events can fire while the XAML is still being set up; the guard keeps them
            // from starting a load before `Loaded` does.
            if (!IsLoaded) return;
            _currentPage = 1;
            await LoadTicketsAsync();
        }

        /// <summary>
        /// Switching between the open segment and the full list reloads from the first page.
        /// </summary>
        private async void Segment_Checked(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            _currentPage = 1;
            await LoadTicketsAsync();
        }

        /// <summary>
        /// Shows the total under the active segment's tag only.
        /// </summary>
        private void ShowSegmentCount(int total)
        {
            string value = total.ToString(CultureInfo.CurrentCulture);
            // Example: with the open segment checked and a total of 7, the open tag reads "7" and
            // the all tag is blank.
            SegmentOpenCount.Text = SegmentOpen.IsChecked == true ? value : string.Empty;
            SegmentAllCount.Text = SegmentAll.IsChecked == true ? value : string.Empty;
        }

        private async void BtnPrevPage_Click(object sender, RoutedEventArgs e)
        {
            // These bounds keep the requested page within 1 and the last known `_totalPages`.
            if (_currentPage > 1)
            {
                _currentPage--;
                await LoadTicketsAsync();
            }
        }

        private async void BtnNextPage_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage < _totalPages)
            {
                _currentPage++;
                await LoadTicketsAsync();
            }
        }

        #endregion

        #region State visibility

        private void ShowOnly(UIElement state)
        {
            // Exactly one of the four states is visible after each call.
            LoadingText.Visibility = state == LoadingText ? Visibility.Visible : Visibility.Collapsed;
            TicketsList.Visibility = state == TicketsList ? Visibility.Visible : Visibility.Collapsed;
            EmptyState.Visibility = state == EmptyState ? Visibility.Visible : Visibility.Collapsed;
            ErrorState.Visibility = state == ErrorState ? Visibility.Visible : Visibility.Collapsed;

            // Pagination belongs to the loaded list alone.
            if (state != TicketsList)
                PaginationPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowLoading() => ShowOnly(LoadingText);

        private void ShowContent() => ShowOnly(TicketsList);

        private void ShowLoadFailed(string message)
        {
            ShowOnly(ErrorState);
            ErrorText.Text = message;
        }

        private async void Retry_Click(object sender, RoutedEventArgs e) => await LoadTicketsAsync();

        /// <summary>
        /// Example: page 1, open segment, no target or category is the default view; page 2 or any
        /// chosen filter is not. `BuildFilter` never sets `Status`, so that check only matters for
        /// filters built elsewhere.
        /// </summary>
        private static bool IsDefaultView(UserTicketFilterDto filter)
            => filter.Page <= 1
                && filter.OpenOnly
                && string.IsNullOrEmpty(filter.Status)
                && string.IsNullOrEmpty(filter.Target)
                && string.IsNullOrEmpty(filter.Category);

        private void ShowStoredDataBanner(DateTime savedAtUtc)
        {
            // The save time is taken as UTC and shown in local time.
            StoredDataText.Text = string.Format(
                Loc["Panel_StoredDataFromFmt"],
                savedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            StoredDataBanner.Visibility = Visibility.Visible;
        }

        private void ShowEmpty()
        {
            ShowOnly(EmptyState);
            EmptyText.Text = Loc["Support_NoTicketsYet"];
        }

        #endregion
    }
}
