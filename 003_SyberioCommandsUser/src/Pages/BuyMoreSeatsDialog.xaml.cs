using System.Threading;
using System.Windows;
using System.Windows.Controls;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace Syberio.Commands.User.Pages;

/// <summary>
/// Покупка дополнительных мест/лицензий (Phase B).
/// Живой price-estimate если каталог дал цену (_unitPrice), иначе write-only («цена уточняется»).
/// </summary>
public partial class BuyMoreSeatsDialog : Window
{
    private static IxveLor.Infrastructure.Localization.LocalizationService Loc => IxveLor.Infrastructure.Localization.LocalizationService.Instance;

    public int SelectedQuantity { get; private set; } = 1;

    private const int MinQuantity = 1;
    private const int NoPreviewedQuantity = -1;
    private readonly int _maxQuantity;
    private bool _isInitialized;
    private readonly string _unitName;
    private readonly decimal? _unitPrice;
    private readonly string _currency;
    private readonly Guid? _licenseId;
    private readonly LicenseApiClient? _licenseApi;
    private const int DefaultHardCap = 1000;
    private CancellationTokenSource? _previewCts;
    /// <summary>
    /// Starts at 0, so the first valid quantity is never skipped as "already previewed"; -1 means
    /// force a retry.
    /// </summary>
    private int _lastPreviewedQuantity;

    public BuyMoreSeatsDialog(string mode, int currentTotal, int currentUsed,
        decimal? unitPrice = null, string? currency = null, Guid? licenseId = null, LicenseApiClient? licenseApi = null, int? maxAllowedTotal = null)
    {

        InitializeComponent();

        _unitPrice = unitPrice;
        _currency = currency ?? "RUB";
        _licenseId = licenseId;
        _licenseApi = licenseApi;
        // Cap never drops below the current total, and the allowed quantity is at least 1.
        // Example: maxAllowedTotal 10, currentTotal 12 gives cap 12 and max quantity 1; no cap and
        // total 5 gives 995.
        var cap = Math.Max(maxAllowedTotal ?? DefaultHardCap, currentTotal);
        _maxQuantity = Math.Max(MinQuantity, cap - currentTotal);

        var isMachine = string.Equals(mode, "machine", StringComparison.OrdinalIgnoreCase);
        var isConcurrent = string.Equals(mode, "concurrent", StringComparison.OrdinalIgnoreCase);
        _unitName = isConcurrent
            ? Loc["License_SessionSlotUnit"]
            : isMachine
                ? Loc["License_MachineSlotUnit"]
                : Loc["License_SeatUnit"];
        var header = isConcurrent
            ? Loc["License_BuyMoreSessionSlots"]
            : isMachine
                ? Loc["License_BuyMoreMachineSlots"]
                : Loc["License_BuyMoreSeats"];

        HeaderText.Text = header;
        CurrentLabel.Text = Loc["License_BuyMoreCurrentLabel"];
        CurrentValueText.Text = currentTotal.ToString();
        UsedLabel.Text = Loc["License_BuyMoreUsedLabel"];
        UsedValueText.Text = $"{currentUsed} / {currentTotal}";
        QuantityLabel.Text = string.Format(Loc["License_BuyMoreQuantityLabel"], _unitName);
        ConfirmButton.Content = string.Format(Loc["License_BuyMoreConfirmFmt"], MinQuantity, _unitName);

        // Until this flag is set, TextChanged from InitializeComponent (the XAML default "1") is
        // ignored, because the labels and fields are not yet assigned.
        _isInitialized = true;
        UpdatePriceEstimate();
        // — серверный prorate preview — более точная сумма на дату ближайшего квартала (fire-and-forget: dialog already shown)
        RefreshProrationPreviewAsync();
    }

    private int GetQuantity()
    {
        // Returns -1 for empty, non-numeric, zero, negative or above-max input; callers treat
        // anything below 1 as invalid.
        if (int.TryParse(QuantityTextBox.Text.Trim(), out var qty) && qty >= 1 && qty <= _maxQuantity)
            return qty;
        return NoPreviewedQuantity;
    }

    private void UpdatePriceEstimate()
    {
        if (!_isInitialized) return;

        var qty = GetQuantity();
        // qty == -1 (invalid/empty/zero/above max) — confirm visibly resets to single-seat copy
        if (qty < MinQuantity) qty = MinQuantity;

        ConfirmButton.Content = string.Format(Loc["License_BuyMoreConfirmFmt"], qty, _unitName);

        // A missing or non-positive catalogue price hides the local estimate instead of showing
        // zero.
        if (_unitPrice.HasValue && _unitPrice.Value > 0)
        {
            // Linear estimate only, e.g. price 500 and qty 3 gives 1500; the server preview can
            // replace it with a prorated amount.
            var total = _unitPrice.Value * qty;
            ShowPriceEstimate(string.Format(
                Loc["License_BuyMoreEstimateFmt"],
                PageHelpers.FormatCurrency(total, _currency ?? "RUB")));
        }
        else
        {
            PriceEstimateText.Visibility = System.Windows.Visibility.Collapsed;
        }

        // Re-reads the raw quantity, since qty above was clamped to 1 for display and would
        // otherwise always enable the button.
        ConfirmButton.IsEnabled = GetQuantity() >= MinQuantity;
    }

    private void Plus_Click(object sender, RoutedEventArgs e)
    {
        var qty = GetQuantity();
        // Invalid text is treated as 1, so "+" on an empty box yields 2.
        if (qty < MinQuantity) qty = MinQuantity;
        if (qty < _maxQuantity)
            QuantityTextBox.Text = (qty + 1).ToString();
    }

    private void Minus_Click(object sender, RoutedEventArgs e)
    {
        var qty = GetQuantity();
        // "−" does nothing on invalid text, because -1 is never above the minimum.
        if (qty > MinQuantity)
            QuantityTextBox.Text = (qty - 1).ToString();
    }

    private void Quantity_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdatePriceEstimate();
        // — пере-предпросмотр пропорциональной суммы по серверу (fire-and-forget: dialog already shown)
        RefreshProrationPreviewAsync();
    }

    /// <summary>
    /// Перещёлкивает серверный prorate preview при изменении qty. Debounce 250мс + cancel
    /// в полёте: на каждый numeric updown сервер не бомбардируем, но финальную сумму показываем.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshProrationPreviewAsync()
    {
        if (!_isInitialized || _licenseApi is null || _licenseId is null)
            return;
        var qty = GetQuantity();
        if (qty < MinQuantity)
            return; // невалидный qty — не запрашиваем сервер
        // Skips a new request when the quantity is unchanged, e.g. when "+" at the maximum causes
        // no real change.
        if (qty == _lastPreviewedQuantity)
            return; // тот же qty, что уже показан — пропускаем
        _lastPreviewedQuantity = qty; // optimistic memoize — дальнейшие колл-бэки с тем же qty не запустят HTTP
        // Cancels the previous delay or request so only the latest quantity can update the text; a
        // result for an older quantity never overwrites a newer one.
        _previewCts?.Cancel();
        _previewCts = new CancellationTokenSource();
        var ct = _previewCts.Token;
        try
        {
            // 250 ms debounce: quick repeated clicks cancel here, before any request is sent.
            await System.Threading.Tasks.Task.Delay(250, ct);
            var result = await _licenseApi.PreviewAddSeatsAsync(_licenseId.Value, qty, ct);
            // Cancellation is checked again because the request may finish after a newer quantity
            // has started.
            if (ct.IsCancellationRequested || !_isInitialized)
                return;
            if (result.IsSuccess && result.Data is { } preview)
            {
                var text = string.Format(Loc["License_BuyMoreEstimateFmt"], PageHelpers.FormatCurrency(preview.TotalCharge, preview.Currency));
                if (preview.PeriodDaysRemaining is { } daysRemaining &&
                    daysRemaining > 0 &&
                    string.Equals(preview.BillingModel, "Subscription", StringComparison.OrdinalIgnoreCase))
                {
                    // The localisation key is chosen by plural suffix for the day count; it is
                    // added only for subscription billing with days remaining above 0.
                    text += $"  ({string.Format(Loc["License_BuyMoreDaysRemaining" + PluralForms.Suffix(daysRemaining)], daysRemaining)})";
                }
                ShowPriceEstimate(text);
                return;
            }
            // Fallback — показываем fail-copy (серверный ErrorMessage, если есть), чтобы юзер
            // знал, почему preview не посчитался, а не висел с устаревшей линейной суммой.
            _lastPreviewedQuantity = NoPreviewedQuantity; // даём ретрай на той же qty
            ShowPriceEstimateFailure(result.ErrorMessage);
        }
        catch (OperationCanceledException) { /* reset / следующий qty — ждём новый */ }
        catch (Exception ex)
        {
            IxveLor.Infrastructure.Diagnostics.FailureFunnel.Record(ex);
            _lastPreviewedQuantity = -1; // ретрай на той же qty
            ShowPriceEstimateFailure(null);
        }
    }

    /// <summary>
    /// Показ суммы в блоке preview: общий
    /// <c>TextMuted + Visibility.Visible</c>, только текст различается.
    /// </summary>
    private void ShowPriceEstimate(string text)
    {
        PriceEstimateText.Text = text;
        PriceEstimateText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextMuted");
        PriceEstimateText.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>Fail-copy блока preview; serverMessage независимо от источника (HTTP / транспорт).</summary>
    private void ShowPriceEstimateFailure(string? serverMessage)
    {
        PriceEstimateText.Text = string.IsNullOrWhiteSpace(serverMessage)
            ? Loc["License_BuyMorePriceUnavailable"]
            : serverMessage;
        PriceEstimateText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ErrorText");
        PriceEstimateText.Visibility = System.Windows.Visibility.Visible;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        var qty = GetQuantity();
        // Recheck on confirm, because the text can be invalid while the button state lags behind.
        if (qty < MinQuantity || qty > _maxQuantity)
            return;

        SelectedQuantity = qty;
        // Setting DialogResult closes the modal dialog, so no Close() is needed.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
