/*
 * Page listing the current user's assignment requests, fetched from LicenseApiClient on load, on
 * Refresh and after a successful cancel. LoadRequestsAsync moves one StateControl through its
 * loading, empty, error and hidden states, and shows the list only when at least one request comes
 * back. Each server DTO is mapped to a MyRequestViewModel. Type and status strings are matched
 * case-insensitively to localized labels and a tone name, with the raw string or "Muted" as the
 * fallback for unknown values.
 */
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Notifications;
using IxveLor.Infrastructure.Wpf.Controls;
using FailureFunnel = IxveLor.Infrastructure.Diagnostics.FailureFunnel;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Syberio.Commands.User.Pages
{
    public partial class MyRequestsPage : Page
    {
        /// <summary>
        /// Resolved again on each load and reused by cancel; it stays null until a load finds the
        /// service, so cancel does nothing before then.
        /// </summary>
        private LicenseApiClient? _client;

        private static LocalizationService Loc => LocalizationService.Instance;

        public MyRequestsPage()
        {
            InitializeComponent();

            Loaded += async (s, e) =>
            {
                await LoadRequestsAsync();
            };
        }

        private async Task LoadRequestsAsync()
        {
            try
            {
                // The list is hidden while fetching, so stale rows are not shown under the loading
                // state.
                ShowLoading();

                _client = AppBootstrapper.TryGetService<LicenseApiClient>();
                if (_client == null)
                {
                    ShowLoadFailed(Loc["Error_ServerConnectionFailed"]);
                    return;
                }

                var result = await _client.GetMyAssignmentRequestsAsync();

                if (!result.IsSuccess)
                {
                    ShowLoadFailed(result.ErrorMessage ?? Loc["Error_ServerConnectionFailed"]);
                    return;
                }

                // A null Data and an empty list both end in the empty state.
                if (result.Data != null && result.Data.Count > 0)
                {
                    var viewModels = result.Data.Select(MapToViewModel).ToList();
                    RequestsList.ItemsSource = viewModels;
                    ShowList();
                }
                else
                {
                    ShowEmpty();
                }
            }
            catch (Exception ex)
            {
                // Any exception is recorded and shown as a server connection failure.
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
                ShowLoadFailed(Loc["Error_ServerConnectionFailed"]);
            }
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadRequestsAsync();
        }

        private async void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The cancel button carries the request id in its Tag; other senders, or a Tag
                // that is not a Guid, are ignored.
                if (sender is not Button btn || btn.Tag is not Guid requestId)
                    return;

                if (_client == null)
                    return;

                var result = await _client.CancelAssignmentRequestAsync(requestId);
                if (result.IsSuccess)
                {
                    // The whole list is reloaded so the row picks up its new status from the
                    // server instead of being edited locally.
                    await LoadRequestsAsync();
                }
                else
                {
                    // A failure goes to a notification rather than to the page state, so the
                    // current list stays visible.
                    NotificationService.Instance.ShowError(
                        result.ErrorMessage ?? Loc["MyRequests_CancelFailed"],
                        5000);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only recorded; the user sees no message.
                IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
            }
        }

        private static MyRequestViewModel MapToViewModel(IxveLor.Infrastructure.ApiClient.AssignmentRequestClientDto dto)
        {
            // IsPending matches "Pending" ignoring case, consistent with the status switch below.
            // The Has* flags are false for null or empty strings. CreatedAt uses a fixed
            // day.month.year hour:minute pattern regardless of culture.
            return new MyRequestViewModel
            {
                Id = dto.Id,
                ProductName = dto.ProductName,
                MachineName = dto.MachineName,
                TypeDisplay = GetTypeDisplay(dto.Type),
                StatusDisplay = GetStatusDisplay(dto.Status),
                StatusTone = GetStatusTone(dto.Status),
                DateDisplay = dto.CreatedAt.ToString("dd.MM.yyyy HH:mm"),
                IsPending = string.Equals(dto.Status, "Pending", StringComparison.OrdinalIgnoreCase),
                HasMachine = !string.IsNullOrEmpty(dto.MachineName),
                RejectionReasonDisplay = dto.RejectionReason,
                HasRejectionReason = !string.IsNullOrEmpty(dto.RejectionReason),
            };
        }

        private static string GetTypeDisplay(string type)
        {
            var loc = IxveLor.Infrastructure.Localization.LocalizationService.Instance;
            // Lower-casing lets "UserSeat" and "userseat" both match; unknown types are shown
            // unchanged.
            return type.ToLowerInvariant() switch
            {
                "userseat" => loc["AssignmentRequests_TypeUserSeat"],
                "machinebind" => loc["AssignmentRequests_TypeMachineBind"],
                _ => type
            };
        }

        private static string GetStatusDisplay(string status)
        {
            var loc = IxveLor.Infrastructure.Localization.LocalizationService.Instance;
            return status.ToLowerInvariant() switch
            {
                "pending" => loc["AssignmentRequests_StatusPending"],
                "approved" => loc["AssignmentRequests_StatusApproved"],
                "rejected" => loc["AssignmentRequests_StatusRejected"],
                "expired" => loc["AssignmentRequests_StatusExpired"],
                "cancelled" => loc["AssignmentRequests_StatusCancelled"],
                _ => status
            };
        }

        private static string GetStatusTone(string status)
        {
            // Only pending, approved and rejected get distinct tones. For example, "Expired" gets
            // its localized label from GetStatusDisplay but the Muted tone.
            return status.ToLowerInvariant() switch
            {
                "pending" => "Warning",
                "approved" => "Success",
                "rejected" => "Error",
                _ => "Muted"
            };
        }

        /// <summary>
        /// Each state helper except ShowList collapses the list, so the list and a state message
        /// never show together.
        /// </summary>
        private void ShowLoading()
        {
            StateControl.ShowLoading();
            RequestsList.Visibility = Visibility.Collapsed;
        }

        private void ShowEmpty()
        {
            RequestsList.Visibility = Visibility.Collapsed;
            StateControl.ShowEmpty(Loc["AssignmentRequests_MyEmpty"]);
        }

        private void ShowLoadFailed(string message)
        {
            RequestsList.Visibility = Visibility.Collapsed;
            StateControl.ShowError(message);
        }

        private void ShowList()
        {
            StateControl.Hide();
            RequestsList.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Flat row model built by MapToViewModel, with all text formatted up front and boolean flags
    /// for the view to bind visibility to.
    /// </summary>
    internal class MyRequestViewModel
    {
        public Guid Id { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string? MachineName { get; set; }
        public string TypeDisplay { get; set; } = string.Empty;
        public string StatusDisplay { get; set; } = string.Empty;
        public string StatusTone { get; set; } = "Muted";
        public string DateDisplay { get; set; } = string.Empty;
        public bool IsPending { get; set; }
        public bool HasMachine { get; set; }
        public string? RejectionReasonDisplay { get; set; }
        public bool HasRejectionReason { get; set; }
    }
}
