/*
 * Wraps one pool entitlement DTO for display: it exposes the DTO's product fields and builds
 * localized notice text from two flags, withdrawn from sale and not available for install. Each
 * flag has its own note, which is empty when the flag is off. NoticeText joins the notes that
 * apply and places them, with the product name, into a format string. Nothing is cached, so every
 * read fetches fresh strings from the LocalizationService singleton.
 */
using IxveLor.Contracts.Subscriptions;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.Wpf.ViewModels;

public sealed class PoolEntitlementRow
{
    public PoolEntitlementRow(PoolEntitlementClientDto dto)
    {
        Dto = dto ?? throw new ArgumentNullException(nameof(dto));
    }

    public PoolEntitlementClientDto Dto { get; }
    public Guid ProductId => Dto.ProductId;
    public string ProductName => Dto.ProductName;
    public bool ProductWithdrawnFromSale => Dto.ProductWithdrawnFromSale;

    public string WithdrawnNoteText
    {
        get
        {
            if (Dto.ProductWithdrawnFromSale)
            {
                var exp = Dto.ExpiresAt;
                // With an expiry date, the date from SubscriptionDates.MoscowDate fills the note's
                // format string; without one, a separate no-date resource is used.
                return exp.HasValue
                    ? LocalizationService.Instance.GetString("Pool_WithdrawnNote", SubscriptionDates.MoscowDate(exp.Value))
                    : LocalizationService.Instance["Pool_WithdrawnNoteNoDate"];
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Because the check is against false, a null AvailableForInstall (when the DTO value is a
    /// nullable bool) does not mark the row unavailable.
    /// </summary>
    public bool NotAvailableForInstall => Dto.AvailableForInstall == false;

    public string NotAvailableForInstallText =>
        NotAvailableForInstall
            ? LocalizationService.Instance["Pool_NotAvailableForInstallNote"]
            : string.Empty;

    public bool HasNotice => ProductWithdrawnFromSale || NotAvailableForInstall;

    public string NoticeText
    {
        get
        {
            if (!HasNotice)
            {
                return string.Empty;
            }

            // Example: with both flags on, the result is the withdrawn note, a space, then the
            // install note, placed with ProductName into Pool_ProductNoticeFormat.
            var parts = new System.Collections.Generic.List<string>(2);
            if (ProductWithdrawnFromSale)
            {
                parts.Add(WithdrawnNoteText);
            }

            if (NotAvailableForInstall)
            {
                parts.Add(NotAvailableForInstallText);
            }

            return LocalizationService.Instance.GetString("Pool_ProductNoticeFormat", ProductName, string.Join(" ", parts));
        }
    }
}
