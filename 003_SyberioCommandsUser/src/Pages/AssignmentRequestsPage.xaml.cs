/*
 * Shows a seat manager's pending license assignment requests and lets them approve or reject each
 * one, or a whole group at once. Requests are fetched from the license API client. They are
 * grouped by license and type into PendingRequestViewModel rows, and the button tags carry the
 * request ids back to the click handlers. Role changes switch the incoming section on or off and
 * may start a load. Every approve or reject pass reloads the list afterwards, so the badge, the
 * PendingCountChanged event and the visible panel follow the server's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Notifications;
using IxveLor.Infrastructure.Security;
using IxveLor.Infrastructure.Wpf;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// One list row, either a single request or several requests for the same license and type, as
/// built by MapGroupToViewModel.
/// </summary>
public class PendingRequestViewModel
{
    public IReadOnlyList<Guid> Ids { get; set; } = Array.Empty<Guid>();
    public bool IsGroup { get; set; }
    public bool IsSingle => !IsGroup;
    /// <summary>
    /// Yields the first id as text, or an empty string when Ids is empty.
    /// </summary>
    public string RowKey => Ids.Count > 0 ? Ids[0].ToString() : string.Empty;

    public string ProductName { get; set; } = string.Empty;
    public string RequesterDisplay { get; set; } = string.Empty;
    public string TypeDisplay { get; set; } = string.Empty;
    public string MachineDisplay { get; set; }
    public bool HasMachine { get; set; }
    public string DateDisplay { get; set; } = string.Empty;
    public string ExpiresDisplay { get; set; } = string.Empty;

    public string GroupCountDisplay { get; set; } = string.Empty;
    public string GroupRequestersDisplay { get; set; } = string.Empty;

    public string ApproveButtonText { get; set; } = string.Empty;
    public string RejectButtonText { get; set; } = string.Empty;
}

public partial class AssignmentRequestsPage : Page
{
    private static LocalizationService Loc => LocalizationService.Instance;

    /// <summary>
    /// Set on each load. Approve and reject do nothing while it is null, so they act only after a
    /// load has resolved the client.
    /// </summary>
    private LicenseApiClient _client;
    private bool _incomingLoaded;

    /// <summary>
    /// Raised with the raw request count, with 0 when nothing is pending, or with null when the
    /// server call fails.
    /// </summary>
    public event EventHandler<int?> PendingCountChanged;

    public AssignmentRequestsPage()
    {
        InitializeComponent();
        if (RequestsPageParts.For(CurrentUserContext.Current.CanManageSeats).ShowMine)
            MineFrame.Navigate(new MyRequestsPage());
        // Runs before the page is attached, so it only sets visibility and never starts a load.
        ApplyRole(loadNow: false);
        // The subscription is held only while the page is attached; Unloaded removes it so a
        // detached page receives no permission updates.
        Loaded += (s, e) =>
        {
            CurrentUserContext.Current.PermissionsChanged += OnPermissionsChanged;
            ApplyRole(loadNow: true);
        };
        Unloaded += (s, e) =>
        {
            CurrentUserContext.Current.PermissionsChanged -= OnPermissionsChanged;
        };
    }

    private void OnPermissionsChanged(object sender, EventArgs e)
    {
        // Runs ApplyRole through the page's dispatcher, so the UI elements are changed on the
        // thread that owns them.
        Dispatcher.InvokeAsync(() => ApplyRole(loadNow: true));
    }

    // Incoming section (pending approvals + their badge) is shown only to seat managers;
    // requests are loaded only when the page is attached.
    private void ApplyRole(bool loadNow)
    {
        var step = RequestsPageParts.Next(CurrentUserContext.Current.CanManageSeats, _incomingLoaded);
        IncomingSection.Visibility = step.ShowIncoming ? Visibility.Visible : Visibility.Collapsed;
        if (!loadNow)
        {
            // A section hidden while detached counts as not loaded, so it loads again once it is
            // shown and the page is attached.
            if (!step.ShowIncoming) _incomingLoaded = false;
            return;
        }
        _incomingLoaded = step.IncomingLoaded;
        if (step.LoadIncoming) _ = LoadRequestsAsync();
    }

    private async Task LoadRequestsAsync()
    {
        try
        {
            ShowLoading();

            // Resolved on every load rather than once, so a client that was missing earlier can
            // still be picked up on a later refresh.
            _client = AppBootstrapper.TryGetService<LicenseApiClient>();
            if (_client == null)
            {
                ShowLoadFailed(Loc["Error_ServerConnectionFailed"]);
                return;
            }

            var result = await _client.GetPendingAssignmentRequestsAsync();

            if (!result.IsSuccess)
            {
                BadgeCount.Visibility = Visibility.Collapsed;
                PendingCountChanged?.Invoke(this, null);
                ShowLoadFailed(result.ErrorMessage ?? Loc["Error_ServerConnectionFailed"]);
                return;
            }

            // The badge and event use the count of raw requests, not rows: three requests for one
            // license and type give one row and a badge of 3.
            if (result.Data != null && result.Data.Count > 0)
            {
                // Group requests that target the same license + type so they can be approved/rejected together.
                var grouped = result.Data
                    .GroupBy(r => new { r.LicenseId, r.Type })
                    .Select(g => MapGroupToViewModel(g.Key.LicenseId, g.Key.Type, g.ToList()))
                    .ToList();

                RequestsList.ItemsSource = grouped;
                BadgeCountText.Text = result.Data.Count.ToString();
                BadgeCount.Visibility = Visibility.Visible;
                PendingCountChanged?.Invoke(this, result.Data.Count);
                ShowList();
            }
            else
            {
                BadgeCount.Visibility = Visibility.Collapsed;
                PendingCountChanged?.Invoke(this, 0);
                ShowEmpty();
            }
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, nameof(LoadRequestsAsync));
            ShowLoadFailed(Loc["Error_ServerConnectionFailed"]);
        }
    }

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadRequestsAsync();
    }

    private async void BtnApprove_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Tag holds either one Guid or a list of Guids, depending on whether the row is single
            // or grouped.
            if (!(sender is Button button)) return;
            if (_client == null) return;

            var requestIds = ExtractRequestIds(button.Tag);
            if (requestIds.Count == 0) return;

            int failed = 0;
            string firstError = null;
            // Requests are approved one after another. A failure does not stop the loop; only the
            // count and the first error are kept for the summary.
            foreach (var id in requestIds)
            {
                var r = await _client.ApproveAssignmentRequestAsync(id);
                if (!r.IsSuccess)
                {
                    failed++;
                    if (firstError == null) firstError = r.ErrorMessage ?? r.ErrorCode;
                }
            }

            // Reloading comes before the error report, so the list already shows which requests
            // remain.
            await LoadRequestsAsync();
            ReportFailures(failed, requestIds.Count, firstError);
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, nameof(BtnApprove_Click));
        }
    }

    private async void BtnReject_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!(sender is Button button)) return;
            if (_client == null) return;

            var requestIds = ExtractRequestIds(button.Tag);
            if (requestIds.Count == 0) return;

            string productHint = null;
            // Gives the dialog a hint: the product with the group count for groups, or with the
            // requester for a single request.
            if (button.DataContext is PendingRequestViewModel vmRow)
                productHint = vmRow.IsGroup
                    ? $"{vmRow.ProductName} • {vmRow.GroupCountDisplay}"
                    : $"{vmRow.ProductName} • {vmRow.RequesterDisplay}";

            var dialog = new RejectAssignmentRequestDialog(productHint)
            {
                Owner = Window.GetWindow(this)
            };
            // A cancelled dialog sends nothing to the server.
            if (dialog.ShowDialog() != true) return;

            int failed = 0;
            string firstError = null;
            foreach (var id in requestIds)
            {
                // The single reason entered in the dialog is sent with every request in the row.
                var r = await _client.RejectAssignmentRequestAsync(id, dialog.Reason);
                if (!r.IsSuccess)
                {
                    failed++;
                    if (firstError == null) firstError = r.ErrorMessage ?? r.ErrorCode;
                }
            }

            await LoadRequestsAsync();
            ReportFailures(failed, requestIds.Count, firstError);
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex, nameof(BtnReject_Click));
        }
    }

    /// <summary>
    /// Stays silent when all calls succeeded. Otherwise the format gets failed, total and first
    /// error: 2 failures out of 5 with no message fill in 2, 5 and "?".
    /// </summary>
    private static void ReportFailures(int failed, int total, string firstError)
    {
        if (failed == 0) return;
        NotificationService.Instance.ShowError(
            string.Format(Loc["Requests_ActionFailedFmt"], failed, total, firstError ?? "?"),
            durationMs: 5000);
    }

    /// <summary>
    /// An unrecognised tag yields an empty list, and the callers then return without calling the
    /// server.
    /// </summary>
    private static IReadOnlyList<Guid> ExtractRequestIds(object tag)
    {
        if (tag is Guid g) return new[] { g };
        if (tag is IReadOnlyList<Guid> list) return list;
        if (tag is List<Guid> lst) return lst;
        return Array.Empty<Guid>();
    }

    /// <summary>
    /// Expects at least one request, since it reads requests[0]. GroupBy never produces an empty
    /// group, so the caller always meets this.
    /// </summary>
    private static PendingRequestViewModel MapGroupToViewModel(Guid licenseId, string type, IReadOnlyList<AssignmentRequestClientDto> requests)
    {
        var first = requests[0];
        // A group of one is shown with its full detail: requester, machine and its own dates.
        if (requests.Count < 2)
        {
            return new PendingRequestViewModel
            {
                Ids = new[] { first.Id },
                IsGroup = false,
                ProductName = first.ProductName,
                RequesterDisplay = first.RequestedByEmail ?? first.RequestedByUserId.ToString(),
                TypeDisplay = GetTypeDisplay(first.Type),
                MachineDisplay = first.MachineName,
                HasMachine = !string.IsNullOrEmpty(first.MachineName),
                DateDisplay = first.CreatedAt.ToString("dd.MM.yyyy HH:mm"),
                ExpiresDisplay = $"{Loc["AssignmentRequests_ExpiresAt"]}: {first.ExpiresAt:dd.MM.yyyy HH:mm}",
                GroupCountDisplay = string.Empty,
                GroupRequestersDisplay = string.Empty,
                ApproveButtonText = Loc["AssignmentRequests_Approve"],
                RejectButtonText = Loc["AssignmentRequests_Reject"]
            };
        }

        // Requesters are de-duplicated ignoring case, with the user id used where there is no
        // email.
        var distinctRequesters = requests
            .Select(r => r.RequestedByEmail ?? r.RequestedByUserId.ToString())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Shows at most three requesters plus a count of the rest: five distinct requesters give
        // "a, b, c, +2".
        var requestersDisplay = string.Join(", ", distinctRequesters.Take(3).Concat(
            distinctRequesters.Count > 3 ? new[] { $"+{distinctRequesters.Count - 3}" } : Array.Empty<string>()));
        // A group shows its oldest creation time and its latest expiry, so the displayed window
        // covers every request in it.
        var earliest = requests.Min(r => r.CreatedAt);
        var latestExpiry = requests.Max(r => r.ExpiresAt);

        return new PendingRequestViewModel
        {
            Ids = requests.Select(r => r.Id).ToList(),
            IsGroup = true,
            ProductName = first.ProductName,
            TypeDisplay = GetTypeDisplay(first.Type),
            RequesterDisplay = string.Empty,
            MachineDisplay = null,
            HasMachine = false,
            DateDisplay = earliest.ToString("dd.MM.yyyy HH:mm"),
            ExpiresDisplay = $"{Loc["AssignmentRequests_ExpiresAt"]}: {latestExpiry:dd.MM.yyyy HH:mm}",
            GroupCountDisplay = string.Format(Loc["AssignmentRequests_GroupCountFmt"], requests.Count),
            GroupRequestersDisplay = string.Format(Loc["AssignmentRequests_GroupRequestersFmt"], requestersDisplay),
            ApproveButtonText = Loc["AssignmentRequests_ApproveAll"],
            RejectButtonText = Loc["AssignmentRequests_RejectAll"]
        };
    }

    private static string GetTypeDisplay(string type)
    {
        // Matches ignoring case and returns unknown types unchanged. Type must not be null, since
        // ToLowerInvariant is called on it.
        return type.ToLowerInvariant() switch
        {
            "userseat" => Loc["AssignmentRequests_TypeUserSeat"],
            "machinebind" => Loc["AssignmentRequests_TypeMachineBind"],
            _ => type
        };
    }

    private void ShowOnly(UIElement panel)
    {
        // Leaves exactly one of the four state panels visible, chosen by reference identity.
        foreach (UIElement el in new UIElement[] { PanelLoading, PanelEmpty, PanelError, RequestsList })
            el.Visibility = ReferenceEquals(el, panel) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowLoading() => ShowOnly(PanelLoading);

    private void ShowLoadFailed(string message)
    {
        ShowOnly(PanelError);
        ErrorText.Text = message;
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        await LoadRequestsAsync();
    }

    private void ShowEmpty()
    {
        ShowOnly(PanelEmpty);
        // Along with the empty panel, this also hides the additional message text.
        EmptyMessageText.Visibility = Visibility.Collapsed;
    }

    private void ShowList() => ShowOnly(RequestsList);
}
