/*
 * A WPF page that shows the account's pool subscription, its product subscriptions, a summary
 * strip, the licenses the account owns, a "paid this year" tile and an embedded purchase history.
 * On Loaded it awaits its loaders in turn: the pool first, then the product subscriptions, then
 * the summary built from both, then the owned licenses, then the paid tile. The two subscription
 * view models are created on first load and reused. Their events feed back into the page: a status
 * change redraws the summary, an account-wide autopay change reloads the other view model, and a
 * payment request opens the payment dialog and may reload afterwards.
 */
using System;
using Syberio.Commands.User.Billing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.Controls;
using IxveLor.Infrastructure.Wpf.ViewModels;

namespace Syberio.Commands.User.Pages;

public partial class SubscriptionPage : Page
{
    /// <summary>
    /// Null until the first LoadPoolAsync creates it, and every handler checks for that; once
    /// created it is reused and is PoolView's DataContext.
    /// </summary>
    private PoolSubscriptionViewModel? _poolVm;
    /// <summary>
    /// Created by the first LoadProductSubscriptionAsync; its LastList, when present, drives both
    /// the summary and the pool exclusions.
    /// </summary>
    private ProductSubscriptionsViewModel? _productVm;
    private readonly bool _historyFirst;

    private static LocalizationService Loc => LocalizationService.Instance;

    public SubscriptionPage() : this(false) { }

    /// <summary>
    /// Field initializers run before the constructor body, so this page already exists when the
    /// constructor places it in HistoryFrame.
    /// </summary>
    private readonly UserPurchasesPage _history = new();

    public SubscriptionPage(bool historyFirst)
    {
        _historyFirst = historyFirst;
        InitializeComponent();
        HistoryFrame.Content = _history;
        // Each step is awaited before the next starts; UpdateSummary must follow both subscription
        // loads because it reads both view models' state and the product list.
        Loaded += async (_, _) =>
        {
            // Opened on the purchase history: bring the frame into view before the first await.
            if (_historyFirst) HistoryFrame.BringIntoView();
            await LoadPoolAsync();
            await LoadProductSubscriptionAsync();
            UpdateSummary();
            await LoadOwnedAsync();
            await LoadPaidSummaryAsync();
        };
        // Detaches the handlers that the two Load methods attached when they created the view
        // models.
        Unloaded += (_, _) =>
        {
            if (_poolVm is not null)
            {
                _poolVm.PaymentRequested -= OnPoolPaymentRequested;
                _poolVm.PropertyChanged -= OnSubscriptionStatusChanged;
                _poolVm.AutopayDisabledAccountWide -= OnAutopayDisabledAccountWide;
            }
            if (_productVm is not null)
            {
                _productVm.PropertyChanged -= OnSubscriptionStatusChanged;
                _productVm.AutopayDisabledAccountWide -= OnAutopayDisabledAccountWide;
            }
        };
    }

    /// <summary>
    /// Shows the loading text (which also hides the stored-data banner), loads the pool view model,
    /// then shows either the pool view or the error panel; exceptions are recorded and shown as an
    /// error instead of propagating.
    /// </summary>
    private async Task LoadPoolAsync()
    {
        ShowLoading(Loc["Common_LoadingSubscription"]);

        try
        {
            // Creation is guarded, so handlers are attached once even when Retry or a payment
            // reload calls this again.
            if (_poolVm is null)
            {
                _poolVm = new PoolSubscriptionViewModel();
                _poolVm.PaymentRequested += OnPoolPaymentRequested;
                _poolVm.PropertyChanged += OnSubscriptionStatusChanged;
                _poolVm.AutopayDisabledAccountWide += OnAutopayDisabledAccountWide;
                PoolView.DataContext = _poolVm;
            }

            await _poolVm.LoadAsync();

            // Returns with PoolView still collapsed by ShowLoading, so only the error panel is
            // visible.
            if (_poolVm.HasError)
            {
                ShowError(_poolVm.ErrorMessage ?? Loc["Error_ApiUnavailable"]);
                return;
            }

            LoadingText.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            PoolView.Visibility = Visibility.Visible;

            // The stored-data banner that ShowLoading hid comes back only when the view model
            // reports a StoredAt time.
            if (_poolVm.StoredAt is { } storedAt)
            {
                ShowStoredMark(storedAt);
            }
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "LoadPoolAsync");
            ShowError(string.Format(Loc["Error_LoadWithMessage"], ex.Message));
        }
    }

    /// <summary>
    /// Shared by both view models; only changes to Status or HasError matter. nameof yields the
    /// plain strings "Status" and "HasError", so the product view model's properties of the same
    /// names match too.
    /// </summary>
    private async void OnSubscriptionStatusChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(PoolSubscriptionViewModel.Status)
                               or nameof(PoolSubscriptionViewModel.HasError)))
        {
            return;
        }

        try
        {
            // A pool change reloads the product list before the summary is redrawn; a change
            // raised by the product view model itself does not reload that same view model.
            if (!ReferenceEquals(sender, _productVm) && _productVm is not null)
            {
                await _productVm.LoadAsync();
            }
            UpdateSummary();
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "OnSubscriptionStatusChanged");
        }
    }

    /// <summary>
    /// When one view model reports autopay turned off for the whole account, the other is reloaded
    /// so both show the new state; the product view model is reloaded before the pool one.
    /// </summary>
    private async void OnAutopayDisabledAccountWide(object? sender, EventArgs e)
    {
        try
        {
            if (!ReferenceEquals(sender, _productVm) && _productVm is not null)
            {
                await _productVm.LoadAsync();
            }
            if (!ReferenceEquals(sender, _poolVm) && _poolVm is not null)
            {
                await _poolVm.LoadAsync();
            }
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "OnAutopayDisabledAccountWide");
        }
    }

    /// <summary>
    /// Fills the summary from the account's subscription list: a Known charge shows amount and
    /// date, None shows the no-charge text, and any other state shows the date or, without one, the
    /// unknown text.
    /// </summary>
    private void ShowSummaryFromList(AccountSubscriptionsDto list)
    {
        var next = IxveLor.Infrastructure.ApiClient.NextCharge.From(list);
        // Null when the next charge has no date, which the fallback branch below turns into the
        // unknown text.
        var when = next.DateUtc is { } d ? SubscriptionDates.MoscowDate(d) : null;
        // The Known branch reads Amount with the null-forgiving operator and falls back to "RUB"
        // when no currency is given.
        SummaryNextChargeText.Text = next.State switch
        {
            NextChargeState.Known => string.Format(Loc["Billing_SummaryChargeFmt"],
                                                    BillingSummary.AmountText(next.Amount!.Value, next.Currency ?? "RUB"),
                                                    when),
            NextChargeState.None => Loc["Billing_SummaryNoCharge"],
            _ => when ?? Loc["Billing_SummaryUnknown"],
        };
        // AutoChargeAllowed is a nullable flag; null means the autopay line is hidden rather than
        // shown as on or off.
        var autopay = next.AutoChargeAllowed switch
        {
            true => Loc["Home_AutopayOn"],
            false => Loc["Home_AutopayOff"],
            _ => null,
        };
        SummaryAutopayText.Text = autopay ?? string.Empty;
        SummaryAutopayText.Visibility = autopay is null ? Visibility.Collapsed : Visibility.Visible;
        // The count is the number of items in the list, formatted in the current culture.
        SummaryCountText.Text = list.Items.Count
            .ToString(CultureInfo.CurrentCulture);
        SummaryPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Prefers the product view model's last list. Without it, the summary is built from the two
    /// view models' statuses, and it is hidden when either view model is missing or in error. The
    /// list path runs even if a view model reports an error.
    /// </summary>
    private void UpdateSummary()
    {
        // The pool exclusions come from the same list the summary below uses.
        ApplyOtherEntitlementsExclusions(_productVm?.LastList);
        var list = _productVm?.LastList;
        if (list is not null)
        {
            ShowSummaryFromList(list);
            return;
        }
        if (_poolVm is null || _productVm is null
            || _poolVm.HasError || _productVm.HasError)
        {
            SummaryPanel.Visibility = Visibility.Collapsed;
            return;
        }

        var pool = _poolVm.Status;
        var product = _productVm.Status;
        // A null result shows the no-charge text; a result without an amount shows only its date.
        var next = BillingSummary.Next(pool, product);
        SummaryNextChargeText.Text = next is null
            ? Loc["Billing_SummaryNoCharge"]
            : next.Amount is { } amount
                ? string.Format(Loc["Billing_SummaryChargeFmt"],
                                BillingSummary.AmountText(amount, next.Currency),
                                SubscriptionDates.MoscowDate(next.DateUtc))
                : SubscriptionDates.MoscowDate(next.DateUtc);
        SummaryAutopayText.Text = next is null ? string.Empty : AutopayDisplay.Text(next.Autopay);
        SummaryAutopayText.Visibility = next is null ? Visibility.Collapsed : Visibility.Visible;
        // A null count shows the unknown text instead of a number.
        var count = BillingSummary.Count(pool, product);
        SummaryCountText.Text = count?.ToString(CultureInfo.CurrentCulture)
                                ?? Loc["Billing_SummaryUnknown"];
        SummaryPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Products that carry their own product-level entry in the account's subscriptions
    /// are excluded from the pool subscription view.
    /// </summary>
    private void ApplyOtherEntitlementsExclusions(AccountSubscriptionsDto? list)
    {
        // Nothing to exclude from before the pool view model exists.
        if (_poolVm is null)
        {
            return;
        }
        // A null list passes an empty sequence, not null. Only items whose Kind is "Product" (in
        // any letter case) and that have a SubjectId contribute, each as its SubjectId value.
        _poolVm.ExcludeOtherEntitlementProducts(
            (list?.Items ?? [])
            .Where(i => i.SubjectId is not null
                        && string.Equals(i.Kind, "Product", StringComparison.OrdinalIgnoreCase))
            .Select(i => i.SubjectId!.Value));
    }

    /// <summary>
    /// Creates and wires the product view model once, loads it, and makes ProductView visible
    /// whether or not the load reported an error.
    /// </summary>
    private async Task LoadProductSubscriptionAsync()
    {
        if (_productVm is null)
        {
            _productVm = new ProductSubscriptionsViewModel();
            _productVm.PaymentRequested += OnProductPaymentRequested;
            _productVm.PropertyChanged += OnSubscriptionStatusChanged;
            _productVm.AutopayDisabledAccountWide += OnAutopayDisabledAccountWide;
                ProductView.DataContext = _productVm;
        }
        await _productVm.LoadAsync();
        ProductView.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// When the request comes from a product card, the card's product name becomes the dialog
    /// subtitle; otherwise the subtitle is empty.
    /// </summary>
    private async void OnProductPaymentRequested(object? sender, PoolPaymentRequest request)
    {
        var title = sender is ProductSubscriptionCardViewModel card ? card.ProductName : string.Empty;
        // A null outcome skips the reload, and so does an outcome with HandedOver set.
        var outcome = OpenPaymentWindow(request, Loc["ProductSub_Title"], title);
        // A handed-over payment comes back through the history; reload only otherwise.
        if (outcome is not null && outcome.HandedOver is null)
            await ReloadAfterPaymentAsync(LoadProductSubscriptionAsync);
    }

    /// <summary>
    /// Same flow as the product handler, with the pool title, no subtitle and a pool reload.
    /// </summary>
    private async void OnPoolPaymentRequested(object? sender, PoolPaymentRequest request)
    {
        var outcome = OpenPaymentWindow(request, Loc["PoolSub_Title"], string.Empty);
        if (outcome is not null && outcome.HandedOver is null)
            await ReloadAfterPaymentAsync(LoadPoolAsync);
    }

    /// <summary>
    /// Dispatcher.Yield at Background priority resumes only after the dispatcher has handled work
    /// queued at higher priority, so the reload starts once the dialog's pending UI work is done.
    /// Exceptions are recorded rather than rethrown because both callers are async void handlers.
    /// </summary>
    private async Task ReloadAfterPaymentAsync(Func<Task> reload)
    {
        try
        {
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            await reload();
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "ReloadAfterPaymentAsync");
        }
    }

    /// <summary>
    /// A subscription payment opens the same payment dialog as a purchase.
    /// </summary>
    private PaymentDialogOutcome? OpenPaymentWindow(
        PoolPaymentRequest request,
        string title,
        string subtitle)
        => IxveLor.User.Commands.PoolPaymentDialog.ShowPoolPayment(
            this,
            request,
            title,
            subtitle);

    /// <summary>
    /// Hides the pool view, the error panel and the stored-data banner, so nothing from an earlier
    /// load stays on screen.
    /// </summary>
    private void ShowLoading(string message)
    {
        LoadingText.Visibility = Visibility.Visible;
        LoadingText.Text = message;
        PoolView.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;
        StoredDataBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The UTC time is shown in the machine's local zone with the day first; on a UTC+3 machine,
    /// 21:30 UTC shows as 00:30 of the next day.
    /// </summary>
    private void ShowStoredMark(DateTime savedAtUtc)
    {
        StoredDataText.Text = string.Format(
            Loc["Panel_StoredDataFromFmt"],
            savedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
        StoredDataBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Leaves the stored-data banner as ShowLoading set it, which is hidden.
    /// </summary>
    private void ShowError(string message)
    {
        LoadingText.Visibility = Visibility.Collapsed;
        PoolView.Visibility = Visibility.Collapsed;
        ErrorText.Text = message;
        ErrorPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Retries only the pool section; the other sections keep what they last loaded.
    /// </summary>
    private async void Retry_Click(object sender, RoutedEventArgs e) => await LoadPoolAsync();

    /// <summary>
    /// Lists the licenses the account owns. A missing client, a failed request or an
    /// exception shows the unknown mark; an empty list shows the "none owned" text.
    /// </summary>
    private async Task LoadOwnedAsync()
    {
        // Clears the list first so rows from an earlier load are not shown while the request runs.
        OwnedList.ItemsSource = null;
        ShowOwnedStatus(Loc["Common_Loading"], failed: false);
        try
        {
            // A missing service is treated like a failed request: the owned tile shows the unknown
            // mark.
            var client = AppBootstrapper.TryGetService<LicenseApiClient>();
            if (client is null)
            {
                ShowOwnedUnknown(Loc["Error_ApiUnavailable"]);
                return;
            }
            var result = await client.GetUserLicensesAsync();
            if (!result.IsSuccess || result.Data is null)
            {
                ShowOwnedUnknown(string.Format(Loc["Error_LoadWithMessage"], result.ErrorMessage));
                return;
            }
            // The count and names are set before the empty check, so an empty result shows 0 and
            // blank names next to the "none owned" text.
            var owned = BillingPicture.OwnedLicenses(result.Data);
            SummaryOwnedText.Text = owned.Count
                .ToString(CultureInfo.CurrentCulture);
            SummaryOwnedNames.Text = string.Join(", ", owned.Select(r => r.ProductName));
            if (owned.Count == 0)
            {
                ShowOwnedStatus(Loc["Billing_OwnedNone"], failed: false);
                return;
            }
            // Each row is wrapped in OwnedView so the item template binds to ready-made display
            // strings.
            OwnedList.ItemsSource = owned.Select(r => new OwnedView(r)).ToList();
            OwnedStatusText.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "LoadOwnedAsync");
            ShowOwnedUnknown(string.Format(Loc["Error_LoadWithMessage"], ex.Message));
        }
    }

    // The "paid this year" tile; the year is taken in Moscow time (UTC+3).
    private async Task LoadPaidSummaryAsync()
    {
        // Adding three hours to UTC gives the Moscow wall clock; at 22:00 UTC on a year's last day
        // the shifted time is 01:00 of the next day, so the next year is used.
        var now = DateTime.UtcNow;
        now = now.AddHours(3);
        var year = now.Year;
        // Stays null when the client is missing or the call throws, and Build is then called with
        // null so the tile still gets a state.
        ApiResponse<AccountPaymentSummaryResponse>? response = null;
        try
        {
            var client = AppBootstrapper.TryGetService<PaymentApiClient>();
            if (client is not null)
                response = await client.GetAccountSummaryAsync(PaidSummaryPicture.YearStart(year), PaidSummaryPicture.YearEnd(year));
        }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex, "LoadPaidSummaryAsync");
        }
        ApplyPaidSummary(PaidSummaryPicture.Build(year, response, key => Loc[key], Loc.CurrentCulture));
    }

    /// <summary>
    /// Copies the built tile onto the controls, including the retry button, which shows only for a
    /// failed tile.
    /// </summary>
    private void ApplyPaidSummary(PaidSummaryTile tile)
    {
        PaidTile.Visibility = tile.Visible ? Visibility.Visible : Visibility.Collapsed;
        // Four columns with the paid tile, three without it.
        SummaryPanel.Columns = tile.Visible ? 4 : 3;
        PaidLabelText.Text = tile.Label;
        PaidValueText.Text = tile.Value;
        PaidDetailText.Text = tile.Detail ?? string.Empty;
        // SetResourceReference binds the brush by resource key, so a later change to that resource
        // is picked up; a failed tile uses ErrorRed.
        PaidDetailText.SetResourceReference(TextBlock.ForegroundProperty,
            tile.Failed ? "ErrorRed" : "TextSecondary");
        PaidDetailText.Visibility = string.IsNullOrEmpty(tile.Detail)
            ? Visibility.Collapsed : Visibility.Visible;
        PaidTile.ToolTip = tile.ToolTip;
        PaidRetryButton.Visibility = tile.Failed ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The button is disabled during the load so clicks cannot start overlapping loads, and finally
    /// re-enables it even if the load throws.
    /// </summary>
    private async void PaidRetry_Click(object sender, RoutedEventArgs e)
    {
        PaidRetryButton.IsEnabled = false;
        try { await LoadPaidSummaryAsync(); }
        finally { PaidRetryButton.IsEnabled = true; }
    }

    /// <summary>
    /// Puts the owned tile in its unknown state and shows the message in the failed colour.
    /// </summary>
    private void ShowOwnedUnknown(string message)
    {
        SummaryOwnedText.Text = Loc["Billing_SummaryUnknown"];
        SummaryOwnedNames.Text = string.Empty;
        ShowOwnedStatus(message, failed: true);
    }

    /// <summary>
    /// The failed flag only picks the colour resource: ErrorRed when set, TextMuted otherwise.
    /// </summary>
    private void ShowOwnedStatus(string text, bool failed)
    {
        OwnedStatusText.Text = text;
        OwnedStatusText.SetResourceReference(TextBlock.ForegroundProperty,
            failed ? "ErrorRed" : "TextMuted");
        OwnedStatusText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Acts only when the sender is a Button whose Tag is an OwnedView row and the hosting window
    /// is a UserWindow; otherwise the click does nothing.
    /// </summary>
    private void OwnedAction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: OwnedView row } || Window.GetWindow(this) is not UserWindow window)
        {
            return;
        }
        // A trial row leads to its product; any other row to its license.
        if (row.Kind == OwnedLicenseKind.Trial)
        {
            window.NavigateToProductDetail(row.ProductId);
        }
        else
        {
            window.NavigateToLicenseDetail(row.LicenseId);
        }
    }

    /// <summary>
    /// Display projection of one owned-license row: it computes every label, visibility and button
    /// text once in the constructor.
    /// </summary>
    private sealed class OwnedView
    {
        public OwnedView(BillingPicture.OwnedLicenseRow row)
        {
            LicenseId = row.LicenseId;
            ProductId = row.ProductId;
            Kind = row.Kind;
            Name = row.ProductName;
            // The same product icon the cards use.
            IconView = new ProductIcon(row.ProductIconUrl, 28);
            // Null when the row has no Until date; several choices below depend on that.
            var until = row.Until?.ToLocalTime().ToString("dd.MM.yyyy");
            // The tier is lowercased before matching, so "ProPlus" becomes "proplus"; any other
            // value yields an empty key, which hides the tier chip.
            var key = row.PlanTier.ToLowerInvariant();
            TierKey = key is "free" or "pro" or "proplus" ? key : string.Empty;
            TierText = TierKey switch
            {
                "free" => Loc["Home_ChipTierFree"],
                "pro" => Loc["Home_ChipTierPro"],
                "proplus" => Loc["Home_ChipTierProPlus"],
                _ => string.Empty,
            };
            TierVisible = TierKey.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // A trial with a date uses the dated trial text, a trial without one the plain trial
            // text, and every other kind the perpetual text.
            StatusText = row.Kind == OwnedLicenseKind.Trial
                ? (until is null ? Loc["Billing_OwnedTrial"] : string.Format(Loc["Billing_OwnedTrialFmt"], until))
                : Loc["Billing_OwnedPerpetual"];
            // Days left for a trial, "updates until" for any other license.
            (WhenVisible, WhenLabel, WhenValue) = row.Kind == OwnedLicenseKind.Trial && row.DaysLeft is int left
                ? (Visibility.Visible, Loc["Billing_OwnedDaysLeftLabel"], string.Format(Loc["Billing_OwnedDaysLeftValueFmt"], left))
                : row.Kind != OwnedLicenseKind.Trial && until is not null
                    ? (Visibility.Visible, Loc["Billing_OwnedUpdatesUntilLabel"], until)
                    : (Visibility.Collapsed, string.Empty, string.Empty);
            (HintVisible, Hint) = row.Kind == OwnedLicenseKind.Perpetual && until is { } u
                ? (Visibility.Visible, string.Format(Loc["Billing_OwnedPerpetualHintFmt"], u))
                : (Visibility.Collapsed, string.Empty);
            // One button per row: the trial one or the other one.
            TrialActionVisible = row.Kind == OwnedLicenseKind.Trial ? Visibility.Visible : Visibility.Collapsed;
            PerpetualActionVisible = row.Kind == OwnedLicenseKind.Trial ? Visibility.Collapsed : Visibility.Visible;
            // Button text follows the same split as the two visibilities above: choose a plan for
            // a trial, renew updates otherwise.
            ActionText = row.Kind == OwnedLicenseKind.Trial
                ? Loc["Billing_ChoosePlan"]
                : Loc["Billing_RenewUpdates"];
        }

        public Guid LicenseId { get; }
        /// <summary>The owned product — for a trial row the way to its product card.</summary>
        public Guid ProductId { get; }
        public OwnedLicenseKind Kind { get; }
        public string Name { get; }
        public ProductIcon IconView { get; }

        /// <summary>Plan tier key: "free", "pro", "proplus" or empty.</summary>
        public string TierKey { get; }
        /// <summary>
        /// Empty whenever TierKey is empty, matching the collapsed chip.
        /// </summary>
        public string TierText { get; }
        public Visibility TierVisible { get; }
        public string StatusText { get; }

        /// <summary>Days left for a trial, the updates boundary otherwise; Collapsed when there is none.</summary>
        public Visibility WhenVisible { get; }
        public string WhenLabel { get; }
        public string WhenValue { get; }

        /// <summary>The hint under a perpetual license with a date; Collapsed otherwise.</summary>
        public Visibility HintVisible { get; }
        public string Hint { get; }

        /// <summary>Exactly one of the two buttons is visible.</summary>
        public Visibility TrialActionVisible { get; }
        public Visibility PerpetualActionVisible { get; }
        public string ActionText { get; }
    }
}
