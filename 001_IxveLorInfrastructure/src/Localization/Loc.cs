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
}
