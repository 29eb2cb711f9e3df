/*
 * Projects one studio transaction into a sales-log row made only of display strings and two flags.
 * From reads the transaction once and fills each text with a localized or currency-formatted
 * value, falling back to AmountPlaceholder where a value is missing. Helper methods resolve the
 * product name, plan and period, optional amounts and the refund line. Every amount is formatted
 * in the transaction's own currency.
 */
using System;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;
using IxveLor.Infrastructure.Wpf.Helpers;

namespace IxveLor.Infrastructure.Wpf.ViewModels
{
    /// <summary>
    /// Строка лога продаж: проекция <see cref="StudioTransactionResponseDto"/>. Сумма, комиссия, чистый доход и возврат
    /// форматируются в <see cref="StudioTransactionResponseDto.Currency"/>, подписи берутся из <see cref="LocalizationService"/>.
    /// </summary>
    public sealed partial class SaleRowItem
    {
        public Guid TransactionId { get; init; }
        public string DateText { get; init; } = string.Empty;
        public string ProductName { get; init; } = string.Empty;
        public string TypeText { get; init; } = string.Empty;
        public string AmountText { get; init; } = string.Empty;
        public string PlanText { get; init; } = string.Empty;
        public string CommissionText { get; init; } = string.Empty;
        public string NetText { get; init; } = string.Empty;
        public string RefundLineText { get; init; } = string.Empty;
        /// <summary>
        /// The two flags come from different sources: IsRefunded from the status through
        /// DeveloperMoney, HasRefundLine from a positive RefundedAmount. They can therefore differ
        /// on the same row.
        /// </summary>
        public bool IsRefunded { get; init; }
        public bool HasRefundLine { get; init; }

        public static SaleRowItem From(StudioTransactionResponseDto sale, TimeZoneInfo? zone = null)
        {
            // The time zone is optional and is passed only to the sale date formatting.
            ArgumentNullException.ThrowIfNull(sale);
            var loc = LocalizationService.Instance;
            // When SaleKindOf yields no known kind, the raw server type is shown, or the
            // placeholder if that text is blank. Commission and net go through FormatOptional, so
            // a missing amount shows the placeholder rather than zero.
            return new SaleRowItem
            {
                TransactionId = sale.TransactionId,
                DateText = DeveloperDates.LocalDateText(DeveloperMoney.SaleDate(sale), zone),
                ProductName = ResolveProductName(sale, loc),
                TypeText = DeveloperMoney.SaleKindOf(sale.Type) switch
                {
                    SaleKind.Purchase => loc[L10nKeys.Transactions_TypePurchase],
                    SaleKind.Subscription => loc[L10nKeys.Transactions_TypeSubscription],
                    SaleKind.Renewal => loc[L10nKeys.Transactions_TypeRenewal],
                    SaleKind.Upgrade => loc[L10nKeys.Transactions_TypeUpgrade],
                    _ => string.IsNullOrWhiteSpace(sale.Type) ? AmountPlaceholder : sale.Type,
                },
                AmountText = PageHelpers.FormatCurrency(sale.Amount, sale.Currency),
                PlanText = ResolvePlanText(sale, loc),
                CommissionText = FormatOptional(sale.CommissionAmount, sale.Currency, loc),
                NetText = FormatOptional(sale.NetAmount, sale.Currency, loc),
                RefundLineText = BuildRefundLine(sale, loc),
                HasRefundLine = sale.RefundedAmount > 0m,
                IsRefunded = DeveloperMoney.IsRefundedSale(sale.Status),
            };
        }

        private static string ResolveProductName(StudioTransactionResponseDto sale, LocalizationService loc)
        {
            // Покупка пакета (PoolId): имя пакета по шаблону либо общая подпись; без имени продукта — заглушка.
            if (sale.PoolId.HasValue)
                return string.IsNullOrWhiteSpace(sale.PoolName)
                    ? loc[L10nKeys.Release_PoolPurchase]
                    : string.Format(loc.CurrentCulture, loc[L10nKeys.SaleLog_ProductPool], sale.PoolName);
            // Without a PoolId the product name is used, and the placeholder appears when both it
            // and the pool name are blank.
            return string.IsNullOrWhiteSpace(sale.PoolName) && string.IsNullOrWhiteSpace(sale.ProductName)
                ? AmountPlaceholder
                : sale.ProductName;
        }

        private static string ResolvePlanText(StudioTransactionResponseDto sale, LocalizationService loc)
        {
            // План и период покупки; если есть оба — объединяются по шаблону.
            string? tier = null;
            // An explicit PlanName wins. Otherwise the tier slug is localized only for pool sales
            // or sales with no ProductId, and an unknown slug leaves tier null.
            if (!string.IsNullOrWhiteSpace(sale.PlanName))
                tier = sale.PlanName;
            else if (!string.IsNullOrWhiteSpace(sale.PoolName) || sale.ProductId == null)
                tier = LocalizeTier(sale.PlanTier, loc);
            // Periods other than Monthly, Yearly and Lifetime give no period text.
            string? period = sale.Period switch
            {
                BillingPeriods.Monthly => loc[L10nKeys.AdminLog_UserSubMonthly],
                BillingPeriods.Yearly => loc[L10nKeys.AdminLog_UserSubYearly],
                BillingPeriods.Lifetime => loc[L10nKeys.PlanFilter_UserOnceValue],
                _ => null,
            };
            // Example: a plan name with Monthly is joined through the SaleLog_PlanPeriod template,
            // and a free-tier slug with no period shows only the localized tier. When neither part
            // is present, the placeholder is returned.
            return tier != null && period != null
                ? string.Format(loc.CurrentCulture, loc[L10nKeys.SaleLog_PlanPeriod], tier, period)
                : tier ?? period ?? AmountPlaceholder;
        }

        /// <summary>
        /// Локализованное название уровня плана (<see cref="ProductCatalogSnapshot.FreeTierSlug"/>, <see cref="ProductCatalogSnapshot.PaidTierSlug"/>,
        /// <see cref="ProductCatalogSnapshot.EnterpriseTierSlug"/>); для неизвестного уровня — null.
        /// </summary>
        private static string? LocalizeTier(string? tier, LocalizationService loc)
            => tier switch
            {
                ProductCatalogSnapshot.FreeTierSlug => loc[L10nKeys.PlanFilter_UserFreeTier],
                ProductCatalogSnapshot.PaidTierSlug => loc[L10nKeys.PlanFilter_UserPaidTier],
                ProductCatalogSnapshot.EnterpriseTierSlug => loc[L10nKeys.PlanFilter_UserEnterpriseTier],
                _ => null,
            };

        /// <summary>
        /// Необязательная сумма в валюте операции; при отсутствии значения — заглушка.
        /// </summary>
        private static string FormatOptional(decimal? amount, string? currency, LocalizationService loc)
            => amount.HasValue ? PageHelpers.FormatCurrency(amount.Value, currency) : AmountPlaceholder;

        /// <summary>Строка возврата по <see cref="StudioTransactionResponseDto.RefundedAmount"/>, с датой, если она известна.</summary>
        private static string BuildRefundLine(StudioTransactionResponseDto sale, LocalizationService loc)
        {
            // Zero or negative refunded amounts produce no line, the same threshold From uses for
            // HasRefundLine.
            if (sale.RefundedAmount <= 0m)
                return string.Empty;
            var amount = PageHelpers.FormatCurrency(sale.RefundedAmount, sale.Currency);
            // The refund date is formatted without the time zone passed to From. The template
            // chosen depends on whether RefundedAt is set.
            return sale.RefundedAt.HasValue
                ? string.Format(loc.CurrentCulture, loc[L10nKeys.SaleLog_RefundedAmountOn], amount, DeveloperDates.LocalDateText(sale.RefundedAt.Value))
                : string.Format(loc.CurrentCulture, loc[L10nKeys.SaleLog_RefundedAmount], amount);
        }
    }
}
