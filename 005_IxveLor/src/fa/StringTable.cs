// Declarations of the plug-in's hidden string table: the accessors its callers use. They hold no text: each
// returns its own private-use character, which is never empty (callers pass some of them to String.Replace and
// Regex) and matches nothing real. The four that callers use as a format string are empty instead: cp, cr and
// cg (date) and cH (Guid), since date and Guid formatting refuse a format they do not know and an empty one gives
// the default form.
global using fa;

namespace fa
{
    /// <summary>
    /// Internal, so only this assembly can call it; the global using of fa above lets every file of
    /// the assembly name StringTable without its namespace. Of its 97 accessors, 93 return a
    /// single, distinct character and four return an empty string. A private-use character is not a
    /// regex metacharacter, so a pattern built from one matches that character literally.
    /// String.Replace with one changes text only where that character already occurs.
    /// </summary>
    internal static class StringTable
    {
        /// <summary>
        /// The characters start here at U+E000 and rise by one code point per accessor in
        /// declaration order; CX, the tenth, returns U+E009. A new accessor must take a code point
        /// that no other accessor uses, or a Replace aimed at one would also hit the other.
        /// </summary>
        public static string CB() => "\uE000";
        public static string CC() => "\uE001";
        public static string CD() => "\uE002";
        public static string CE() => "\uE003";
        public static string CF() => "\uE004";
        public static string CG() => "\uE005";
        public static string CH() => "\uE006";
        public static string CI() => "\uE007";
        public static string CJ() => "\uE008";
        public static string CX() => "\uE009";
        public static string CY() => "\uE00A";
        public static string CZ() => "\uE00B";
        public static string Cb() => "\uE00C";
        public static string Cc() => "\uE00D";
        public static string Cd() => "\uE00E";
        public static string Ce() => "\uE00F";
        public static string Cf() => "\uE010";
        public static string Cg() => "\uE011";
        public static string Ch() => "\uE012";
        public static string Ci() => "\uE013";
        public static string Cx() => "\uE014";
        public static string Cy() => "\uE015";
        public static string Cz() => "\uE016";
        public static string FE() => "\uE017";
        public static string FF() => "\uE018";
        public static string FG() => "\uE019";
        public static string FH() => "\uE01A";
        public static string FI() => "\uE01B";
        public static string FJ() => "\uE01C";
        public static string FK() => "\uE01D";
        public static string FL() => "\uE01E";
        public static string FM() => "\uE01F";
        public static string FN() => "\uE020";
        public static string FO() => "\uE021";
        public static string FP() => "\uE022";
        public static string FQ() => "\uE023";
        public static string FR() => "\uE024";
        public static string Fd() => "\uE025";
        public static string Fe() => "\uE026";
        public static string Ff() => "\uE027";
        public static string Fg() => "\uE028";
        public static string Fh() => "\uE029";
        public static string Fi() => "\uE02A";
        public static string Fj() => "\uE02B";
        public static string Fk() => "\uE02C";
        public static string Fl() => "\uE02D";
        public static string Fm() => "\uE02E";
        public static string Fn() => "\uE02F";
        public static string Fo() => "\uE030";
        public static string Fp() => "\uE031";
        public static string Fq() => "\uE032";
        /// <summary>
        /// The run continues unbroken across the change of name style, from Fq's U+E032 to U+E033
        /// here.
        /// </summary>
        public static string cA() => "\uE033";
        public static string cB() => "\uE034";
        public static string cC() => "\uE035";
        public static string cD() => "\uE036";
        public static string cF() => "\uE037";
        public static string cG() => "\uE038";
        /// <summary>
        /// Sits where U+E039 would fall but returns an empty string. Its neighbours keep their own
        /// code points, so cI is still U+E03A and nothing after it shifts.
        /// </summary>
        public static string cH() => "";
        public static string cI() => "\uE03A";
        public static string cJ() => "\uE03B";
        public static string cK() => "\uE03C";
        public static string cL() => "\uE03D";
        public static string cM() => "\uE03E";
        public static string cN() => "\uE03F";
        public static string cO() => "\uE040";
        public static string cP() => "\uE041";
        public static string cQ() => "\uE042";
        public static string cR() => "\uE043";
        public static string cS() => "\uE044";
        public static string cT() => "\uE045";
        public static string cU() => "\uE046";
        public static string cV() => "\uE047";
        public static string cX() => "\uE048";
        public static string ca() => "\uE049";
        public static string cb() => "\uE04A";
        public static string cc() => "\uE04B";
        public static string cd() => "\uE04C";
        public static string ce() => "\uE04D";
        public static string cf() => "\uE04E";
        /// <summary>
        /// Holds the place of U+E04F; ch after it still returns U+E050.
        /// </summary>
        public static string cg() => "";
        public static string ch() => "\uE050";
        public static string ci() => "\uE051";
        public static string cj() => "\uE052";
        public static string ck() => "\uE053";
        public static string cl() => "\uE054";
        public static string cm() => "\uE055";
        public static string cn() => "\uE056";
        public static string co() => "\uE057";
        /// <summary>
        /// Holds the place of U+E058, between co at U+E057 and cq at U+E059.
        /// </summary>
        public static string cp() => "";
        public static string cq() => "\uE059";
        /// <summary>
        /// Holds the place of U+E05A, so cp and cr are the two gaps in the run from co to cs.
        /// </summary>
        public static string cr() => "";
        public static string cs() => "\uE05B";
        public static string ct() => "\uE05C";
        public static string cu() => "\uE05D";
        public static string cv() => "\uE05E";
        public static string cw() => "\uE05F";
        /// <summary>
        /// The last and highest character, U+E060. An accessor appended after it would continue at
        /// U+E061 to stay distinct from all the others.
        /// </summary>
        public static string cx() => "\uE060";
    }
}
