using IxveLor.Infrastructure.Localization;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Единое отображение цены и статистики карточки в витрине.</summary>
public static class CatalogDisplay
{
	private static LocalizationService Loc => LocalizationService.Instance;

    public static string Price(bool isFree, decimal? price) =>
        isFree ? Loc["Common_Free"] : price.HasValue ? MoneyText.Number(price.Value) + " ₽" : "—";

    /// <summary>
    /// The period is matched case-insensitively; any value other than month, year or onetime still
    /// shows tier and money through the generic format instead of failing.
    /// </summary>
    private static string PaidPart(string period, string tier, string money) => period.ToLowerInvariant() switch
    {
        "month" => Loc.GetString("Catalog_PriceLine_TierMonthFmt", tier, money),
        "year" => Loc.GetString("Catalog_PriceLine_TierYearFmt", tier, money),
        "onetime" => Loc.GetString("Catalog_PriceLine_OneTimeFmt", money),
        _ => Loc.GetString("Catalog_PriceLine_TierUnknownPeriodFmt", tier, money)
    };

    /// <summary>
    /// Known tiers map to fixed display names, enterprise to a localized label; an unrecognised
    /// tier is shown as received, and null becomes an empty string.
    /// </summary>
    private static string TierName(string? tier) => tier?.ToLowerInvariant() switch
    {
        "pro" => "Pro",
        "proplus" => "Pro+",
        "enterprise" => Loc["License_CorporateType"],
        _ => tier ?? string.Empty
    };

    /// <summary>
    /// Строка цены для карточки продукта и пакета: «Бесплатно», платная ставка
    /// с тарифом и периодом (месяц, год, разовая покупка), либо бесплатный
    /// уровень вместе с платной ставкой. Без цены в priceFrom — как Price.
    /// </summary>
    public static string? PriceLine(bool? freeTierOffered, CatalogPriceFromDto? priceFrom, bool isFree, decimal? price)
    {
        // The paid line is used only when a period is present; a priceFrom without a period falls
        // through to the free/plain price logic below.
        if (priceFrom != null && priceFrom.Period != null)
        {
            var money = MoneyText.Number(priceFrom.Amount);
            var tier = TierName(priceFrom.Tier);
            // Only an explicit true counts as offering a free tier; null and false behave the
            // same.
            return freeTierOffered == true
                ? Loc.GetString("Catalog_PriceLine_FreeAndFmt", PaidPart(priceFrom.Period, tier, money))
                : PaidPart(priceFrom.Period, tier, money);
        }
        // With an explicit free tier and no usable priceFrom, the card shows just "Free" and
        // ignores isFree and price.
        return freeTierOffered == true ? Loc["Common_Free"] : Price(isFree, price);
    }

    /// <summary>
    /// Строка цены для карточки в витрине: продукт с внешней лицензией —
    /// ExternalLicenseDisplay.PriceLine; любой другой продукт — PriceLine.
    /// </summary>
    public static string? CardPriceLine(string? licensingMode, CatalogPriceFromDto? externalPrice, bool? freeTierOffered,
        CatalogPriceFromDto? priceFrom, bool isFree, decimal? price)
    {
        // External-license products take their line only from externalPrice; all others ignore it.
        if (!LicensingModes.IsExternalLicense(licensingMode))
        {
            return PriceLine(freeTierOffered, priceFrom, isFree, price);
        }
        return ExternalLicenseDisplay.PriceLine(externalPrice);
    }

    /// <summary>Рейтинг со средней оценкой и числом отзывов либо «Нет отзывов».</summary>
    public static string Rating(decimal averageRating, int reviewCount) =>
        reviewCount > 0 ? Loc.GetString("Catalog_RatingWithReviewsFmt", averageRating.ToString("F1"), reviewCount) : Loc["Catalog_NoReviews"];

    /// <summary>Счётчик установок.</summary>
    public static string Downloads(int downloadCount) => Loc.GetString("Catalog_DownloadCount", downloadCount);
}
