/*
 * Holds the accessor half of the boy string table as static members. Their only state is one
 * array. Each of the 67 public accessors returns a fixed one-character string, U+F100 through
 * U+F142 in the order listed, so no two accessors return the same value and every call returns the
 * same string. luq ignores its arguments and returns an empty string.
 */
namespace abp
{
    /// <summary>
    /// The rest of the hidden string table: its cache and the accessors the callers use. The
    /// encoded data is not part of the repository, so the table holds no text: each accessor gives a
    /// private-use character of its own, and <see cref="luq"/> yields an empty string.
    /// </summary>
    internal partial class boy
    {
        /// <summary>
        /// 2891 slots, indexed 0 to 2890, each null until something stores a string in it.
        /// </summary>
        private static readonly string?[] lup = new string?[2891];

        /// <summary>
        /// Whatever index, offset or length is passed, including negative or out-of-range values,
        /// the result is empty and nothing is read.
        /// </summary>
        private static string luq(int index, int offset, int length) => string.Empty;

        /// <summary>
        /// Returns U+F100, the first value of the private-use run these accessors step through one
        /// code point at a time.
        /// </summary>
        public static string aA() => "\uF100";

        public static string aa() => "\uF101";

        public static string aG() => "\uF102";

        public static string ag() => "\uF103";

        public static string aH() => "\uF104";

        public static string ah() => "\uF105";

        public static string aI() => "\uF106";

        public static string ai() => "\uF107";

        public static string aJ() => "\uF108";

        public static string aj() => "\uF109";

        public static string aK() => "\uF10A";

        public static string b() => "\uF10B";

        public static string e() => "\uF10C";

        public static string H() => "\uF10D";

        public static string i() => "\uF10E";

        public static string K() => "\uF10F";

        /// <summary>
        /// Example of the stepping: Ka is the seventeenth accessor, so it returns U+F100 plus 16,
        /// that is U+F110.
        /// </summary>
        public static string Ka() => "\uF110";

        public static string Lj() => "\uF111";

        public static string Ll() => "\uF112";

        public static string nA() => "\uF113";

        public static string nb() => "\uF114";

        public static string nC() => "\uF115";

        public static string nc() => "\uF116";

        public static string nD() => "\uF117";

        public static string nd() => "\uF118";

        public static string nE() => "\uF119";

        public static string ne() => "\uF11A";

        public static string nF() => "\uF11B";

        public static string nf() => "\uF11C";

        public static string nG() => "\uF11D";

        public static string ng() => "\uF11E";

        public static string nH() => "\uF11F";

        public static string nh() => "\uF120";

        public static string nI() => "\uF121";

        public static string ni() => "\uF122";

        public static string nJ() => "\uF123";

        public static string nk() => "\uF124";

        public static string nL() => "\uF125";

        public static string nl() => "\uF126";

        public static string Ny() => "\uF127";

        public static string Nz() => "\uF128";

        public static string O() => "\uF129";

        public static string o() => "\uF12A";

        public static string p() => "\uF12B";

        public static string q() => "\uF12C";

        public static string qw() => "\uF12D";

        public static string qX() => "\uF12E";

        public static string qx() => "\uF12F";

        public static string qY() => "\uF130";

        public static string R() => "\uF131";

        public static string r() => "\uF132";

        public static string S() => "\uF133";

        public static string s() => "\uF134";

        public static string T() => "\uF135";

        public static string t() => "\uF136";

        public static string U() => "\uF137";

        public static string u() => "\uF138";

        public static string V() => "\uF139";

        public static string v() => "\uF13A";

        public static string W() => "\uF13B";

        public static string w() => "\uF13C";

        public static string X() => "\uF13D";

        public static string x() => "\uF13E";

        public static string Y() => "\uF13F";

        public static string y() => "\uF140";

        public static string Z() => "\uF141";

        /// <summary>
        /// The 67th and last accessor, closing the run at U+F142.
        /// </summary>
        public static string z() => "\uF142";
    }
}
