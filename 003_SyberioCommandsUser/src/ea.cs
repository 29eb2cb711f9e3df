/// <summary>
/// The panel's hidden string table (argument names, codes and message keys). Its contents are not
/// part of this code base: each accessor is declared so that callers compile and holds no text, only a
/// private-use character of its own, so that two entries never compare equal and none is empty.
/// </summary>
internal static class ea
{
    internal static class vf
    {
        internal static string ak() => "\uE000";
        internal static string Bg() => "\uE001";
        internal static string bz() => "\uE002";
        internal static string bZ() => "\uE003";
        internal static string CA() => "\uE004";
        internal static string Ca() => "\uE005";
        internal static string Dh() => "\uE006";
        internal static string DH() => "\uE007";
    }
}
