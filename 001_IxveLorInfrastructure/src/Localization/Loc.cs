namespace IxveLor.Infrastructure.Localization;

/// <summary>
/// Extracted literals of the Developer cabinet (placeholder marks and number formats) under their
/// hash-named members. Their values are not in the repository; the members are declared so the
/// callers compile and hold no text.
/// </summary>
public static partial class Loc
{
    public const string GlobalTGbJewwZaS = "";
    public const string GlobalHeAMi5M8kb = "";
    public const string GlobalLFLxmG3u8h = "";
    public const string BinRuntimeStarSpace_OgIGWONH8Dbm = "";
    public const string BinRuntimeTimeFormat_5OCp9ET1eBQi = "";
    public const string GlobalAvvln2jJ1Z = "";
    public const string Sales_DeveloperKycPendingBadge_YVkFFxXBiEaK = "";

    // Localisation keys of the Developer cabinet's pools screen: each key is the member's name.
    public const string DevPoolsLoadFailed = nameof(DevPoolsLoadFailed);
    public const string DevPoolsLoadError = nameof(DevPoolsLoadError);
    public const string DevPoolsCreateSuccess = nameof(DevPoolsCreateSuccess);
    public const string DevPoolsUpdateSuccess = nameof(DevPoolsUpdateSuccess);
    public const string DevPoolsSavePlanSuccess = nameof(DevPoolsSavePlanSuccess);
    public const string DevPoolsAddProductSuccess = nameof(DevPoolsAddProductSuccess);
    public const string DevPoolsRemovePlanSuccess = nameof(DevPoolsRemovePlanSuccess);
    public const string DevPoolsRemoveProductSuccess = nameof(DevPoolsRemoveProductSuccess);
    public const string DevPoolsPublishSuccess = nameof(DevPoolsPublishSuccess);
    public const string DevPoolsArchiveSuccess = nameof(DevPoolsArchiveSuccess);
    public const string DevPoolsMutationFailed = nameof(DevPoolsMutationFailed);

    /// <summary>Ключи цены тарифа за период (число и знак валюты), те же, что у тарифов пула.</summary>
    public static class Subscription
    {
        public const string Month = "ProductSub_PerMonthFmt";
    }

    /// <summary>Ключ цены тарифа за год (число и знак валюты), тот же, что у тарифов пула.</summary>
    public static class Catalog
    {
        public const string Year = "ProductSub_PerYearFmt";
    }
}
