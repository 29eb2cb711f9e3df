namespace abp
{
    /// <summary>
    /// The rest of the hidden string table: its cache and the accessors the callers use. The
    /// encoded data is not part of the repository, so the table holds no text: every slot stays
    /// empty and <see cref="luq"/> yields an empty string.
    /// </summary>
    internal partial class boy
    {
        private static readonly string?[] lup = new string?[2891];

        private static string luq(int index, int offset, int length) => string.Empty;

        public static string aA() => string.Empty;

        public static string aa() => string.Empty;

        public static string aG() => string.Empty;

        public static string ag() => string.Empty;

        public static string aH() => string.Empty;

        public static string ah() => string.Empty;

        public static string aI() => string.Empty;

        public static string ai() => string.Empty;

        public static string aJ() => string.Empty;

        public static string aj() => string.Empty;

        public static string aK() => string.Empty;

        public static string b() => string.Empty;

        public static string e() => string.Empty;

        public static string H() => string.Empty;

        public static string i() => string.Empty;

        public static string K() => string.Empty;

        public static string Ka() => string.Empty;

        public static string Lj() => string.Empty;

        public static string Ll() => string.Empty;

        public static string nA() => string.Empty;

        public static string nb() => string.Empty;

        public static string nC() => string.Empty;

        public static string nc() => string.Empty;

        public static string nD() => string.Empty;

        public static string nd() => string.Empty;

        public static string nE() => string.Empty;

        public static string ne() => string.Empty;

        public static string nF() => string.Empty;

        public static string nf() => string.Empty;

        public static string nG() => string.Empty;

        public static string ng() => string.Empty;

        public static string nH() => string.Empty;

        public static string nh() => string.Empty;

        public static string nI() => string.Empty;

        public static string ni() => string.Empty;

        public static string nJ() => string.Empty;

        public static string nk() => string.Empty;

        public static string nL() => string.Empty;

        public static string nl() => string.Empty;

        public static string Ny() => string.Empty;

        public static string Nz() => string.Empty;

        public static string O() => string.Empty;

        public static string o() => string.Empty;

        public static string p() => string.Empty;

        public static string q() => string.Empty;

        public static string qw() => string.Empty;

        public static string qX() => string.Empty;

        public static string qx() => string.Empty;

        public static string qY() => string.Empty;

        public static string R() => string.Empty;

        public static string r() => string.Empty;

        public static string S() => string.Empty;

        public static string s() => string.Empty;

        public static string T() => string.Empty;

        public static string t() => string.Empty;

        public static string U() => string.Empty;

        public static string u() => string.Empty;

        public static string V() => string.Empty;

        public static string v() => string.Empty;

        public static string W() => string.Empty;

        public static string w() => string.Empty;

        public static string X() => string.Empty;

        public static string x() => string.Empty;

        public static string Y() => string.Empty;

        public static string y() => string.Empty;

        public static string Z() => string.Empty;

        public static string z() => string.Empty;
    }
}
