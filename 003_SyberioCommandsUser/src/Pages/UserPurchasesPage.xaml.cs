/*
 * Shows the user's order history and tracks the payment status of a single order. On load it
 * resolves the API clients and takes a pending order id and purchased plan id from the hosting
 * UserWindow. It clears both on the window, so each hand-off is used once, then either watches
 * that order or loads the history. While watching, the page passes itself to PaymentStatusWatcher
 * as the IPaymentStatusView, and the three interface methods update the status panel through the
 * Dispatcher. The shared polling token source is cancelled when the user returns to history,
 * changes the filter or the page unloads.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxveLor.Contracts.Serialization;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf;
using Syberio.Commands.User.Billing;
using GGField = IxveLor.Infrastructure.Wpf.Helpers.PageHelpers;

namespace Syberio.Commands.User.Pages;

public partial class UserPurchasesPage : System.Windows.Controls.Page, IPaymentStatusView
{
    private static LocalizationService Loc => LocalizationService.Instance;
    /// <summary>
    /// Both clients come from TryGetService in InitializeAsync. A null payment client shows the
    /// error panel; the catalog client may stay null and is passed to the watcher as it is.
    /// </summary>
    private PaymentApiClient? _paymentClient;
    private CatalogApiClient? _catalogClient;
    /// <summary>
    /// Order whose status panel is shown. It is set from the window hand-off or an order action and
    /// cleared before history is reloaded from the status view or by a filter change.
    /// </summary>
    private Guid? _pendingOrderId;
    /// <summary>
    /// Passed to the first watch only, because ShowPaymentStatusAsync clears it once WatchAsync
    /// returns.
    /// </summary>
    private Guid? _purchasedPlanId;
    /// <summary>
    /// Created for each watch with a timeout. CancelPolling cancels it, disposes it and sets it to
    /// null.
    /// </summary>
    private CancellationTokenSource? _pollingCts;

    /// <summary>
    /// A null value requests all orders and selects the generic empty-state hint instead of the
    /// per-status message.
    /// </summary>
    private string? _currentStatusFilter;

    public UserPurchasesPage()
    {
        InitializeComponent();
        // Initialization runs on every Loaded event. The async lambda relies on InitializeAsync
        // catching its own exceptions.
        Loaded += async (_, _) => await InitializeAsync();
        // Cancels the token source of any running watch when the page leaves the visual tree.
        Unloaded += OnUnloaded;
    }

    private async Task InitializeAsync()
    {
        try
        {
            _paymentClient = AppBootstrapper.TryGetService<PaymentApiClient>();
            _catalogClient = AppBootstrapper.TryGetService<CatalogApiClient>();

            // This is null when the page is not hosted in a UserWindow, and then the hand-off step
            // is skipped.
            var window = System.Windows.Window.GetWindow(this) as UserWindow;
            if (window != null)
            {
                if (window.PendingPaymentOrderId.HasValue)
                {
                    _pendingOrderId = window.PendingPaymentOrderId.Value;
                    // Clearing the window's value means a later Loaded event or Retry does not
                    // reopen the same order.
                    window.PendingPaymentOrderId = null;
                }
                if (window.PurchasedPlanId.HasValue)
                {
                    _purchasedPlanId = window.PurchasedPlanId.Value;
                    window.PurchasedPlanId = null;
                }
            }

            if (_pendingOrderId.HasValue)
            {
                var owned = _pendingOrderId.Value;
                // An order already waited on by a window is dropped here, so this page shows
                // history instead of watching it a second time.
                if (PaymentWaits.IsWaitedByAWindow(owned))
                    _pendingOrderId = null;
            }

            // This check comes after the hand-off, so the window's values are consumed even when
            // the page cannot continue.
            if (_paymentClient == null)
            {
                ShowLoadFailed(Loc["Error_LoadPaymentDataFailed"]);
                return;
            }

            if (_pendingOrderId.HasValue)
            {
                await ShowPaymentStatusAsync(_pendingOrderId.Value);
            }
            else
            {
                await LoadOrderHistoryAsync();
            }
        }
        catch (Exception ex)
        {
            // Any failure during loading ends on the error panel, from which Retry_Click runs this
            // method again.
            FailureFunnel.Record(ex);
            ShowLoadFailed(Loc["Error_LoadingFailed"]);
        }
    }

    private async Task LoadOrderHistoryAsync()
    {
        ShowLoading();

        // Only the first page of up to 50 orders is requested, with the current status filter
        // applied.
        var result = await _paymentClient!.GetOrdersAsync(page: 1, pageSize: 50, _currentStatusFilter);

        if (!result.IsSuccess)
        {
            ShowLoadFailed(result.ErrorMessage ?? Loc["Error_LoadPaymentDataFailed"]);
            return;
        }

        // A null payload and an empty list are treated alike. With a filter set, the message says
        // no orders have that status.
        if (result.Data == null || result.Data.Items.Count == 0)
        {
            string message = _currentStatusFilter != null
                ? Loc["Order_NoOrdersWithStatus"]
                : Loc["Order_NoPurchasesHint"];

            ShowEmptyState(message);
            return;
        }

        // The status is normalized with PascalCase before each comparison against names such as
        // "Completed". PanelTitle uses the first 8 hex digits of the "N" form in upper case, so an
        // id starting 3f2a9c1e gives "3F2A9C1E". RefundExpiredVisibility is shown only for
        // Completed or Paid orders on which both refund flags are false.
        var displayItems = result.Data.Items.Select(o => new PurchaseDisplayItem
        {
            OrderId = o.OrderId,
            Name = o.ProductName,
            Price = GGField.FormatCurrency(o.Amount, o.Currency),
            Amount = o.Amount,
            Currency = o.Currency,
            PurchaseDate = o.CreatedAt.ToString("dd.MM.yyyy HH:mm"),
            LicenseStatus = MapOrderStatus(o.Status.PascalCase(), o.ExpiresAt),
            Icon = MapStatusIcon(o.Status.PascalCase(), o.ExpiresAt),
            Status = o.Status.PascalCase(),
            ActionText = MapActionText(o.Status.PascalCase()),
            ActionVisibility = HasAction(o.Status.PascalCase()) ? Visibility.Visible : Visibility.Collapsed,
            PlanName = o.PlanName,
            OrderTypeDisplay = BillingPicture.OrderTypeLabel(o.OrderType),
            QuantityDisplay = o.Quantity > 0 ? string.Format(Loc["Order_QuantityFmt"], o.Quantity) : null,
            SubscriptionPeriodDisplay = MapSubscriptionPeriod(o.SubscriptionPeriod),
            PaymentMethodDisplay = MapPaymentMethod(o.PaymentMethod, o.CardLast4),
            PaidAtDisplay = o.PaidAt?.ToString("dd.MM.yyyy HH:mm"),
            PromoCodeDisplay = !string.IsNullOrEmpty(o.PromoCode)
                ? string.Format(Loc["Order_DiscountFmt"], o.PromoCode, o.DiscountAmount)
                : null,
            CustomerEmail = o.CustomerEmail,
            OrderIdDisplay = o.OrderId.ToString(),
            ReceiptUrl = o.ReceiptUrl,
            ReceiptDisplay = MapReceiptDisplay(o.ReceiptUrl, o.CustomerEmail, o.Status.PascalCase()),
            CanRefund = o.CanRefund,
            CanRequestRefund = o.CanRequestRefund,
            RefundNoticeText = (o.CanRefund || o.CanRequestRefund)
                ? RefundTerms.Notice(o.CanRefund, RefundTerms.DeadlineText(o.RefundDeadline))
                : null,
            RefundVisibility = o.CanRefund || o.CanRequestRefund ? Visibility.Visible : Visibility.Collapsed,
            ResumePaymentUrl = o.PaymentUrl,
            ResumePaymentVisibility = !string.IsNullOrEmpty(o.PaymentUrl) ? Visibility.Visible : Visibility.Collapsed,
            RefundDeadline = o.RefundDeadline,
            RefundExpiredVisibility = (o.Status.PascalCase() is "Completed" or "Paid") && !o.CanRefund && !o.CanRequestRefund
                ? Visibility.Visible : Visibility.Collapsed,
            PanelTitle = string.Format(Loc["Billing_OrderPanelTitleFmt"],
                o.OrderId.ToString("N")[..8].ToUpperInvariant())
        }).ToList();

        foreach (var item in displayItems)
        {
            // Each of the three cells is made visible only when ReceiptCellFor returns its value.
            var cell = BillingPicture.ReceiptCellFor(item.ReceiptUrl, item.ResumePaymentUrl);
            item.ReceiptCellVisibility = cell == ReceiptCell.Receipt ? Visibility.Visible : Visibility.Collapsed;
            item.PayCellVisibility = cell == ReceiptCell.Pay ? Visibility.Visible : Visibility.Collapsed;
            item.DashCellVisibility = cell == ReceiptCell.None ? Visibility.Visible : Visibility.Collapsed;
        }

        // The sidebar is cleared so details of an item from the previous list do not stay on
        // screen.
        OrderSidebar.Visibility = Visibility.Collapsed;
        OrderSidebar.DataContext = null;
        PurchasesList.ItemsSource = displayItems;

        ShowOrderList();
    }

    private async Task ShowPaymentStatusAsync(Guid orderId)
    {
        ShowPaymentWaiting();
        // The token source cancels itself after PollingTimeout even if CancelPolling is never
        // called.
        _pollingCts = new CancellationTokenSource(PaymentStatusWatcher.PollingTimeout);

        // This page receives the watcher's callbacks through IPaymentStatusView. The purchased
        // plan id is cleared afterwards, so only the first watch after a hand-off gets it.
        await PaymentStatusWatcher.ForWindow(_paymentClient!, _catalogClient).WatchAsync(orderId, _purchasedPlanId, this, _pollingCts);
        _purchasedPlanId = null;
    }

    void IPaymentStatusView.ShowOrderStatus(PaymentOrderStatusResponse data)
        => UpdatePaymentStatusFromOrder(data);

    void IPaymentStatusView.ShowConfirmationUrl(string url)
        => UpdateConfirmationUrl(url);

    void IPaymentStatusView.ShowTerminalProblem(string title, string details)
        => UpdatePaymentStatus(title, details, true);

    private void UpdatePaymentStatusFromOrder(PaymentOrderStatusResponse data)
    {
        string title = OrderStatusText.Title(data);
        string details = OrderStatusText.Details(data);
        // The terminal flag decides between the spinner and the back-to-history button.
        bool isTerminal = IsTerminalStatus(data.Status);
        UpdatePaymentStatus(title, details, isTerminal);
    }

    private void UpdatePaymentStatus(string title, string details, bool isTerminal)
    {
        // Invoke runs the update on the UI thread and blocks until it is done, so callers on any
        // thread can use it.
        Dispatcher.Invoke(() =>
        {
            PaymentStatusTitle.Text = title;
            PaymentStatusDetails.Text = details;
            PaymentSpinner.Visibility = isTerminal ? Visibility.Collapsed : Visibility.Visible;
            BtnBackToHistory.Visibility = isTerminal ? Visibility.Visible : Visibility.Collapsed;
        });
    }

    private void UpdateConfirmationUrl(string url)
    {
        Dispatcher.Invoke(() =>
        {
            if (!string.IsNullOrEmpty(url))
            {
                // The URL is kept in Tag for BtnOpenPaymentPage_Click. An empty URL hides the
                // button instead.
                BtnOpenPaymentPage.Tag = url;
                BtnOpenPaymentPage.Visibility = Visibility.Visible;
            }
            else
            {
                BtnOpenPaymentPage.Visibility = Visibility.Collapsed;
            }
        });
    }

    private void BtnOpenPaymentPage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string url && !string.IsNullOrEmpty(url))
        {
            // Only URLs that pass IsHttpsUrl are opened; any other URL shows an error dialog.
            if (!PaymentUrlGuard.IsHttpsUrl(url))
            {
                ThemedMessageDialog.Show(Loc["Error_PaymentUrlInvalid"], Loc["Common_Error"],
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            try
            {
                // UseShellExecute must be true for a URL to be opened by the shell's default
                // handler on .NET Core and later. A launch failure is only recorded.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex);
            }
        }
    }

    private async void BtnBackToHistory_Click(object sender, RoutedEventArgs e)
    {
        _pendingOrderId = null;
        // Cancels the current watch's token source before the list replaces the status panel.
        CancelPolling();
        await LoadOrderHistoryAsync();
    }

    private async void Filter_Checked(object sender, RoutedEventArgs e)
    {
        // The Tag must be a PaymentHistoryFilter name; any other Tag is ignored.
        if (sender is not RadioButton rb
            || rb.Tag is not string tag
            || !Enum.TryParse<PaymentHistoryFilter>(tag, out var parsed))
            return;

        // The filter is stored before the client check, so the next load still uses it if this one
        // is skipped.
        _currentStatusFilter = BillingPicture.StatusFor(parsed);

        // This covers a Checked event that arrives before InitializeAsync has set the client.
        if (_paymentClient == null) return;

        _pendingOrderId = null;
        CancelPolling();
        await LoadOrderHistoryAsync();
    }

    private void PurchasesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem is null when the selection is cleared, and then the sidebar hides.
        var item = PurchasesList.SelectedItem as PurchaseDisplayItem;
        OrderSidebar.DataContext = item;
        OrderSidebar.Visibility = item == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void WriteToSupport_Click(object sender, RoutedEventArgs e)
    {
        if (System.Windows.Window.GetWindow(this) is UserWindow userWindow)
            userWindow.NavigateTo(UserRoute.SupportTickets);
    }

    private async void BtnOrderAction_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold the order Guid; otherwise the click does nothing.
        if (sender is not Button btn || btn.Tag is not Guid orderId) return;

        _pendingOrderId = orderId;
        await ShowPaymentStatusAsync(orderId);
    }

    /// <summary>
    /// Of the five panels, only the one passed in is made visible. Passing any other element hides
    /// all five.
    /// </summary>
    private void ShowOnly(UIElement panel)
    {
        Dispatcher.Invoke(() =>
        {
            foreach (var p in new UIElement[] { LoadingPanel, OrderListPanel, PaymentStatusPanel, EmptyPanel, ErrorPanel })
                p.Visibility = p == panel ? Visibility.Visible : Visibility.Collapsed;
        });
    }

    private void ShowLoading() => ShowOnly(LoadingPanel);
    private void ShowOrderList() => ShowOnly(OrderListPanel);
    private void ShowPaymentWaiting() => ShowOnly(PaymentStatusPanel);

    private void ShowEmptyState(string message)
    {
        ShowOnly(EmptyPanel);
        // The text is set after the panel switch, in a separate Invoke.
        Dispatcher.Invoke(() => EmptyText.Text = message);
    }

    private void ShowLoadFailed(string message)
    {
        ShowOnly(ErrorPanel);
        Dispatcher.Invoke(() => ErrorText.Text = message);
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        // The hand-off values were already cleared, so a retry normally ends on the history list
        // unless an order action set a pending order.
        await InitializeAsync();
    }

    private static bool IsTerminalStatus(string status) => PaymentStatusWatcher.IsTerminalStatus(status);

    /// <summary>
    /// A Pending order whose expiresAt is earlier than DateTime.UtcNow reads as unconfirmed. For
    /// example, expiresAt at 10:00 with the clock at 10:05 gives Order_PaymentUnconfirmed. Statuses
    /// not listed are shown as the raw status string.
    /// </summary>
    private static string MapOrderStatus(string status, DateTime? expiresAt = null) => status switch
    {
        "Completed" => Loc["Order_Completed"],
        "Paid" => Loc["Order_PaidAccessPending"],
        "Created" => Loc["Order_PendingIcon"],
        "Pending" => expiresAt.HasValue && expiresAt.Value < DateTime.UtcNow
            ? Loc["Order_PaymentUnconfirmed"]
            : Loc["Order_Processing"],
        "Failed" or "Declined" => LocalizationService.Instance["Order_PaymentFailed"],
        "Canceled" => Loc["Order_CancelledIcon"],
        "Expired" => Loc["License_ExpiredIcon"],
        "Refunded" => Loc["Order_Refunded"],
        _ => status
    };

    /// <summary>
    /// The guarded Pending arm must come before the plain Pending arm; otherwise an expired pending
    /// order would get the clock icon.
    /// </summary>
    private static string MapStatusIcon(string status, DateTime? expiresAt = null) => status switch
    {
        "Completed" => "✅",
        "Paid" => "⏳",
        "Pending" when expiresAt.HasValue && expiresAt.Value < DateTime.UtcNow => "⚠️",
        "Pending" or "Created" => "🕐",
        "Failed" or "Declined" => "❌",
        "Canceled" => "🚫",
        "Expired" => "⏰",
        "Refunded" => "↩️",
        _ => "📦"
    };

    /// <summary>
    /// The statuses that get a non-empty text here are the same five that HasAction accepts, so
    /// both need to change together.
    /// </summary>
    private static string MapActionText(string status) => status switch
    {
        "Failed" or "Declined" or "Canceled" => LocalizationService.Instance["Common_TryAgain"],
        "Created" => LocalizationService.Instance["Purchases_OpenPaymentPage"],
        "Paid" => LocalizationService.Instance["Purchases_CheckStatus"],
        _ => ""
    };

    private static bool HasAction(string status) =>
        status is "Failed" or "Declined" or "Canceled" or "Created" or "Paid";

    /// <summary>
    /// Values other than Monthly and Yearly, null included, map to null.
    /// </summary>
    private static string? MapSubscriptionPeriod(string? period) => period switch
    {
        "Monthly" => Loc["Order_PeriodMonthly"],
        "Yearly" => Loc["Order_PeriodYearly"],
        _ => null
    };

    /// <summary>
    /// With "bank_card" and last four digits "4242", the card format string is filled with "4242".
    /// Any other non-empty method is shown unchanged, and an empty method gives null.
    /// </summary>
    private static string? MapPaymentMethod(string? method, string? cardLast4)
    {
        if (string.IsNullOrEmpty(method)) return null;
        if (method == "bank_card" && !string.IsNullOrEmpty(cardLast4))
            return string.Format(Loc["Order_CardPaymentFmt"], cardLast4);
        return method;
    }

    /// <summary>
    /// A receipt URL takes priority. Without one, Paid and Completed orders that have an email show
    /// a receipt-sent message; every other case gives null.
    /// </summary>
    private static string? MapReceiptDisplay(string? receiptUrl, string? customerEmail, string status)
    {
        if (!string.IsNullOrEmpty(receiptUrl))
            return Loc["Order_OpenReceipt"];
        if ((status == "Paid" || status == "Completed") && !string.IsNullOrEmpty(customerEmail))
            return string.Format(Loc["Order_ReceiptSentFmt"], customerEmail);
        return null;
    }

    private void ReceiptLink_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        if (element.DataContext is not PurchaseDisplayItem item) return;

        // An item without a receipt URL does nothing on click. A URL that fails the https check is
        // refused with a dialog.
        if (!string.IsNullOrEmpty(item.ReceiptUrl))
        {
            if (!PaymentUrlGuard.IsHttpsUrl(item.ReceiptUrl))
            {
                ThemedMessageDialog.Show(Loc["Error_PaymentUrlInvalid"], Loc["Common_Error"],
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo { FileName = item.ReceiptUrl, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                FailureFunnel.Record(ex);
            }
        }
    }

    private async void ResumePaymentButton_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        if (element.DataContext is not PurchaseDisplayItem item) return;

        // Only items that carry a payment URL can resume payment.
        if (string.IsNullOrEmpty(item.ResumePaymentUrl)) return;

        try
        {
            // The request passes the existing order's id, amount, currency and confirmation URL as
            // a successful flow result.
            var outcome = PaymentDialog.Show(
                System.Windows.Window.GetWindow(this),
                new PaymentWindowRequest
                {
                    Title = item.Name,
                    Subtitle = item.PlanName ?? string.Empty,
                    OrderType = "Purchase",
                    ConfirmedPayment = new PaymentFlowResult
                    {
                        IsSuccess = true,
                        OrderId = item.OrderId,
                        Amount = item.Amount,
                        Currency = item.Currency,
                        ConfirmationUrl = item.ResumePaymentUrl
                    }
                });

            // A handed-over order switches this page to status tracking; any result other than
            // Unknown (the dialog closed with none) reloads history because the order may have changed.
            if (outcome.HandedOver is { } handedOver)
            {
                _pendingOrderId = handedOver.OrderId;
                await ShowPaymentStatusAsync(handedOver.OrderId);
            }
            else if (outcome.Result != PaymentResultKind.Unknown)
            {
                await LoadOrderHistoryAsync();
            }
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex);
        }
    }

    private async void RefundButton_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        if (element.DataContext is not PurchaseDisplayItem item) return;

        // This repeats the visibility rule, so a click does nothing unless a refund or a refund
        // request is allowed.
        if (!item.CanRefund && !item.CanRequestRefund) return;

        try
        {
            string? deadline = RefundTerms.DeadlineText(item.RefundDeadline);
            var dialog = new RefundRequestDialog(item.Name, item.Price, item.CanRefund, deadline);
            // Closing or cancelling the dialog stops here, before any request is sent.
            if (dialog.ShowDialog() != true) return;

            string? reason = dialog.Reason;

            // The client is checked only after the dialog, so the dialog can still open when the
            // client is missing, but nothing is sent.
            if (_paymentClient == null) return;
            var result = await _paymentClient.RequestRefundAsync(item.OrderId, reason);

            if (result.IsSuccess && result.Data != null)
            {
                // The "auto" and "request" types get localized texts; any other type falls back to
                // the server's message, or an empty string.
                string msg = result.Data.Type switch
                {
                    "auto" => Loc["Refund_SuccessAuto"],
                    "request" => Loc["Refund_SuccessRequest"],
                    _ => result.Data.Message ?? string.Empty,
                };
                ThemedMessageDialog.Show(msg, Loc["Refund_DialogTitle"],
                    MessageBoxButton.OK, MessageBoxImage.Information);
                // The history is reloaded so the order's status and refund flags show the result.
                await LoadOrderHistoryAsync();
            }
            else
            {
                // On failure the server's error text is preferred, and the list is not reloaded.
                ThemedMessageDialog.Show(result.ErrorMessage ?? Loc["Refund_RequestFailed"], Loc["Refund_DialogTitle"],
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            FailureFunnel.Record(ex);
        }
    }

    private void CancelPolling()
    {
        // Does nothing when no watch has run. Setting the field to null stops a later call from
        // cancelling or disposing the same source again.
        _pollingCts?.Cancel();
        _pollingCts?.Dispose();
        _pollingCts = null;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        CancelPolling();
    }
}
