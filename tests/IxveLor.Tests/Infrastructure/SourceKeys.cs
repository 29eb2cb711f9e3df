/*
 * Collects key uses by reading each .cs file of the listed folders into aligned views: text with
 * comments blanked, code with literals blanked too, and a map of literal positions to values.
 * Structure then records brace blocks, declared type names, string constants and the names that
 * reach LocalizationService, and files that declare the same class share those names. FindWrappers
 * learns which methods forward a string parameter as the key. After that, every file is scanned
 * for direct receiver calls, calls to those wrappers, and calls to Func<string, string>
 * localizers. Each key expression goes through Eval, which recurses through literals, constants,
 * conditionals, switches, locals, tables and members. An expression that does not resolve fully
 * becomes an Unresolved entry, unless it traces back to a parameter.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace IxveLor.Tests.Infrastructure;

/// <summary>
/// Reads from the source files of the five parts the keys of the interface tables that the code
/// names: the keys given to LocalizationService (indexer, Text, GetString) and to the methods that
/// hand their key on to it, the keys of XAML (<c>{ico:LocalizedText Key}</c>, <c>{Binding [Key]}</c>),
/// the key-constant classes, the forms built with PluralForms.Suffix and the decline codes of
/// PaymentDeclineText. A key is followed through constants, ternaries, switch expressions, local
/// variables, key tables and the members that return it. Hidden tables (empty, private-use or
/// hash-named values) are left out. Each use carries the number of format arguments its caller
/// passes, when the call shows it.
/// </summary>
internal static class SourceKeys
{
    /// <summary>
    /// Uses taken from key-class constants carry the constant's name in parentheses as File and 0
    /// as Line. Args is null when the call site does not show how many format arguments follow.
    /// </summary>
    public sealed record Use(string Key, string File, int Line, int? Args);

    /// <summary>
    /// Expression is the key's source text, with comments blanked and each whitespace run collapsed
    /// to one space.
    /// </summary>
    public sealed record Unresolved(string Expression, string File, int Line);

    /// <summary>
    /// The scan's only output. Uses may contain the same key many times, once for each place it is
    /// named.
    /// </summary>
    public sealed class Result
    {
        public List<Use> Uses { get; } = new();
        public List<Unresolved> Unresolved { get; } = new();
    }

    /// <summary>
    /// Only these top-level folders under the root are searched, in this order. A folder that does
    /// not exist is passed over.
    /// </summary>
    private static readonly string[] Parts =
        { "001_IxveLorInfrastructure", "002_IxveLorInfrastructure", "003_SyberioCommandsUser", "004_IxveLor", "005_IxveLor" };

    // Build output, the plug-in's copies of the panel's classes (003's are read) and the test folder.
    private static readonly string[] Skipped =
        { "/bin/", "/obj/", "/005_IxveLor/src/Syberio/Commands/User/", "/003_SyberioCommandsUser/src/IxveLor/Infrastructure/Tests/" };

    /// <summary>
    /// A constant counts as a key when the first segment of its dotted name (its outermost class)
    /// is one of these. It counts even if no call site names it.
    /// </summary>
    private static readonly string[] KeyClasses =
        { "LocalizationKeys", "TranslationKeys", "Loc", "LocKeys", "LocKey", "L10nKeys", "LocalizationResourceKeys", "LocKeyPrefixes" };

    /// <summary>
    /// A plural stem expands to all three forms, so $"Items{PluralForms.Suffix(n)}" yields
    /// Items_One, Items_Few and Items_Many.
    /// </summary>
    private static readonly string[] PluralSuffixes = { "_One", "_Few", "_Many" };

    /// <summary>
    /// Walks up from the test binaries' folder until a folder holds the solution file, and throws
    /// DirectoryNotFoundException if no ancestor does.
    /// </summary>
    public static string RepositoryRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "IxveLor.sln")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("IxveLor.sln not found above " + AppContext.BaseDirectory);
    }

    /// <summary>
    /// Every call builds a new Scanner, so the constant, wrapper, method and regex caches never
    /// carry over between scans.
    /// </summary>
    public static Result Scan(string root) => new Scanner(root).Run();

    /// <summary>
    /// An empty entry, a private-use character or a hash-named key (one word with digits, or with a
    /// run of consonants no word has): the hidden tables.
    /// </summary>
    public static bool IsHidden(string key) =>
        key.Length == 0 || key.Any(c => c is >= '\uE000' and <= '\uF8FF')
        || (Regex.IsMatch(key, "^[A-Za-z0-9]+$")
            && (key.Any(char.IsDigit) || Regex.Matches(key, "[A-Z][a-z]*").Any(w => w.Value is not ("Sdk" or "Fmt" or "Btn") && Regex.IsMatch(w.Value, "^[^aeiouyAEIOUY]{3,}$"))));

    /// <summary>
    /// One parsed file. Blank keeps every newline and every offset, so a position means the same
    /// character in Text, Code and the raw file, and Line works on any of them.
    /// </summary>
    private sealed class Source
    {
        public required string File { get; init; }
        public required string Text { get; init; }   // comments blanked
        public required string Code { get; init; }   // comments and the inside of literals blanked
        public required Dictionary<int, (int End, string? Value)> Literals { get; init; } // start -> end, value (null: interpolated)
        public required int[] LineStarts { get; init; }
        /// <summary>
        /// Type names declared in the file, including nested ones. Scope and Const use them to pick
        /// the files that own a qualifier.
        /// </summary>
        public HashSet<string> Classes { get; } = new();
        /// <summary>
        /// Names through which LocalizationService is reached. A name ending in "()" is a
        /// parameterless method, and Receiver matches it only when called.
        /// </summary>
        public HashSet<string> Aliases { get; } = new();
        /// <summary>
        /// Every matched brace pair. TypeBody is true when the text before the opening brace
        /// declares a type.
        /// </summary>
        public List<(int Open, int Close, bool TypeBody)> Blocks { get; } = new();

        public int Line(int pos)
        {
            var i = Array.BinarySearch(LineStarts, pos);
            return (i >= 0 ? i : ~i - 1) + 1;
        }
    }

    /// <summary>
    /// KeyIndex is the parameter that carries the key. PassesArgs means the method's params array
    /// is forwarded, so the caller's extra arguments are the format arguments. Fixed is the count
    /// seen inside the wrapper, null when none was shown.
    /// </summary>
    private sealed record Wrapper(string Class, string Name, int KeyIndex, bool PassesArgs, int? Fixed);

    private sealed class Scanner
    {
        private readonly string _root;
        private readonly List<Source> _sources = new();
        /// <summary>
        /// A dotted name collects every value declared under it, so a constant with the same
        /// qualified name in two files keeps both values.
        /// </summary>
        private readonly Dictionary<string, List<string>> _consts = new(); // Class.Nested.Name -> values
        private readonly Dictionary<string, Wrapper> _wrappers = new();
        private readonly Result _result = new();
        /// <summary>
        /// Filled lazily on the first Files call, and reused for the later .xaml pass.
        /// </summary>
        private HashSet<string>? _outForGood;

        public Scanner(string root) => _root = root;

        /// <summary>
        /// The order matters: every file must pass through Structure before aliases are merged and
        /// before any evaluation, because Const, Scope and Member read the constants and class
        /// names of all files.
        /// </summary>
        public Result Run()
        {
            foreach (var path in Files(".cs"))
                _sources.Add(Read(path));
            foreach (var s in _sources)
                Structure(s);
            // Aliases are pooled per class, so files that declare the same partial class see each
            // other's fields and properties. A file that declares no class keeps only its own
            // aliases.
            var aliasesByClass = new Dictionary<string, HashSet<string>>();
            foreach (var s in _sources)
                foreach (var c in s.Classes)
                    (aliasesByClass.TryGetValue(c, out var set) ? set : aliasesByClass[c] = new()).UnionWith(s.Aliases);
            foreach (var s in _sources)
                foreach (var c in s.Classes)
                    s.Aliases.UnionWith(aliasesByClass[c]);

            // Wrappers are all found before any file is scanned, so ScanWrapperCalls in an early
            // file already knows wrappers declared in later ones.
            FindWrappers();
            foreach (var s in _sources)
            {
                ScanReceivers(s);
                ScanWrapperCalls(s);
                ScanFuncParameters(s);
            }

            // Constants of key classes are reported even when no call names them, so a key that
            // exists only as a constant still shows up.
            foreach (var (name, values) in _consts)
            {
                var outer = name.Split('.')[0];
                if (Array.IndexOf(KeyClasses, outer) < 0) continue;
                foreach (var v in values)
                    if (!IsHidden(v) && !Regex.IsMatch(v, "^[a-z]+$")) // LocKeys' guard names are parameter names
                        _result.Uses.Add(new Use(v, "(" + name + ")", 0, null));
            }

            DeclineCodes();
            foreach (var path in Files(".xaml"))
                ScanXaml(path);
            // Also drops hidden keys that came through Eval, XAML or decline codes. For example,
            // "Ab3" holds a digit and "PrvtKey" has the all-consonant word "Prvt", so both are
            // hidden. "SaveBtn" is not hidden because Btn is exempt, and "Save_Title" fails the
            // letters-and-digits test.
            _result.Uses.RemoveAll(u => IsHidden(u.Key));
            return _result;
        }

        /// <summary>
        /// The files the README names as staying out of the build for good: each bullet's subject
        /// (up to its first colon) names paths, <c>dir/**</c>, and file names beside a path.
        /// </summary>
        private HashSet<string> OutForGood()
        {
            // Returns an empty set when the README or its marker phrase is missing, so nothing
            // extra is excluded.
            var files = new HashSet<string>(StringComparer.Ordinal);
            var readme = Path.Combine(_root, "README.md");
            if (!File.Exists(readme)) return files;
            var text = File.ReadAllText(readme);
            var at = text.IndexOf("stay out for good", StringComparison.Ordinal);
            if (at < 0) return files;
            var end = text.IndexOf("\n#", at, StringComparison.Ordinal);
            foreach (var bullet in text[at..(end < 0 ? text.Length : end)].Split("\n- ").Skip(1))
            {
                // The subject stops at the first colon outside backticks, so a colon inside a code
                // span does not cut it short.
                var subject = Regex.Match(bullet, "^(?:`[^`]*`|[^`:])*").Value;
                var tokens = Regex.Matches(subject, "`([^`]+)`").Select(m => m.Groups[1].Value).ToList();
                var dirs = new List<string>();
                foreach (var t in tokens.Where(t => t.Contains('/')))
                {
                    // Dropping "**" keeps the trailing slash, which Files reads as a folder prefix
                    // rather than an exact path.
                    if (t.EndsWith("/**", StringComparison.Ordinal)) files.Add(t[..^2]);
                    else if (t.EndsWith('/')) dirs.Add(t);
                    else { files.Add(t); dirs.Add(t[..(t.LastIndexOf('/') + 1)]); }
                }

                // A bare name is joined to every folder in its bullet, and ".cs" is added when it
                // is missing.
                foreach (var name in tokens.Where(t => !t.Contains('/')))
                    foreach (var dir in dirs)
                        files.Add(dir + (name.EndsWith(".cs", StringComparison.Ordinal) ? name : name + ".cs"));
            }

            return files;
        }

        private IEnumerable<string> Files(string extension)
        {
            _outForGood ??= OutForGood();
            foreach (var part in Parts)
            {
                var dir = Path.Combine(_root, part);
                if (!Directory.Exists(dir)) continue;
                // Ordinal ordering makes the file order, and so the order of Uses and of the
                // wrapper search, the same on every machine.
                foreach (var f in Directory.EnumerateFiles(dir, "*" + extension, SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                {
                    var rel = "/" + Path.GetRelativePath(_root, f).Replace('\\', '/');
                    // Entries ending in '/' exclude by path prefix. All other entries exclude one
                    // exact relative path.
                    if (!Skipped.Any(rel.Contains) && !_outForGood.Any(o => o.EndsWith('/') ? rel.StartsWith("/" + o, StringComparison.Ordinal) : rel == "/" + o))
                        yield return f;
                }
            }
        }

        private string Rel(string path) => Path.GetRelativePath(_root, path).Replace('\\', '/');

        // ---- reading ----

        private Source Read(string path)
        {
            var reader = new Reader(File.ReadAllText(path));
            // Starts outside any interpolation hole, so a stray '}' at the top level never ends
            // the scan early.
            reader.Code(0, inHole: false);
            var lineStarts = new List<int> { 0 };
            // Line starts come from the raw text. Since blanking keeps newlines, they hold for
            // every view.
            for (var i = 0; i < reader.S.Length; i++)
                if (reader.S[i] == '\n') lineStarts.Add(i + 1);
            return new Source
            {
                File = Rel(path), Text = reader.Text.ToString(), Code = reader.Blanked.ToString(), Literals = reader.Literals,
                LineStarts = lineStarts.ToArray(),
            };
        }

        /// <summary>
        /// Blanks the comments, and in the code view the text of the literals (the holes of an
        /// interpolated string stay code); notes where each literal starts and ends and its value.
        /// </summary>
        private sealed class Reader
        {
            /// <summary>
            /// The raw text is never changed. Text and Blanked start as copies of it and are
            /// blanked in place, so offsets stay equal.
            /// </summary>
            public readonly string S;
            public readonly StringBuilder Text;
            public readonly StringBuilder Blanked;
            public readonly Dictionary<int, (int End, string? Value)> Literals = new();

            public Reader(string s)
            {
                S = s;
                Text = new StringBuilder(s);
                Blanked = new StringBuilder(s);
            }

            /// <summary>Reads code from <paramref name="i"/>; in a hole, up to the '}' that closes it.</summary>
            public int Code(int i, bool inHole)
            {
                // depth counts brackets opened inside a hole, so a '}' that closes a nested block
                // or initializer does not end the hole.
                var n = S.Length;
                var depth = 0;
                while (i < n)
                {
                    var c = S[i];
                    // A line comment is blanked in both views up to, but not including, its
                    // newline.
                    if (c == '/' && i + 1 < n && S[i + 1] == '/')
                    {
                        var j = S.IndexOf('\n', i);
                        if (j < 0) j = n;
                        Blank(Text, i, j); Blank(Blanked, i, j);
                        i = j;
                    }
                    else if (c == '/' && i + 1 < n && S[i + 1] == '*')
                    {
                        // An unclosed block comment is blanked to the end of the file.
                        var j = S.IndexOf("*/", i + 2, StringComparison.Ordinal);
                        j = j < 0 ? n : j + 2;
                        Blank(Text, i, j); Blank(Blanked, i, j);
                        i = j;
                    }
                    else if (c == '\'')
                    {
                        // Character literals are blanked only in the code view and are not entered
                        // in Literals. A backslash skips the next character, so '\'' does not end
                        // early, and a newline stops a broken literal.
                        var j = i + 1;
                        while (j < n && S[j] != '\'' && S[j] != '\n') j += S[j] == '\\' ? 2 : 1;
                        Blank(Blanked, i + 1, Math.Min(j, n));
                        i = j + 1;
                    }
                    else if (c == '"' || ((c == '@' || c == '$') && LiteralAt(S, i) > 0))
                    {
                        // A '@' or '$' reaches here only when LiteralAt has seen a quote after the
                        // prefix. Otherwise it falls through as plain code.
                        i = Literal(i);
                    }
                    else
                    {
                        // In a hole, the first unmatched closer is the hole's '}', and its index
                        // is returned to Literal.
                        if (inHole)
                        {
                            if (c is '(' or '[' or '{') depth++;
                            else if (c is ')' or ']' or '}')
                            {
                                if (depth == 0) return i;
                                depth--;
                            }
                            else if (c == ':' && depth == 0)
                            {
                                // the format of the hole, up to its '}'
                                var j = S.IndexOf('}', i);
                                // When a format has no closing '}', the scan ends at the end of
                                // the text.
                                if (j < 0) return n;
                                Blank(Blanked, i, j);
                                return j;
                            }
                        }

                        i++;
                    }
                }

                return n;
            }

            private int Literal(int start)
            {
                var n = S.Length;
                // prefix is 0 for a plain quote, or the length of the "@", "$", "$@" or "@$" run
                // in front of it.
                var prefix = S[start] == '"' ? 0 : LiteralAt(S, start);
                var verbatim = S.AsSpan(start, prefix).Contains('@');
                var interpolated = S.AsSpan(start, prefix).Contains('$');
                var j = start + prefix;
                string? value;
                // Raw triple-quoted literal: its value is the text between the quote runs, without
                // escape handling. An interpolated one is blanked whole, holes included, and its
                // value is null.
                if (string.CompareOrdinal(S, j, "\"\"\"", 0, 3) == 0)
                {
                    var e = S.IndexOf("\"\"\"", j + 3, StringComparison.Ordinal);
                    e = e < 0 ? n : e + 3;
                    value = interpolated ? null : S[(j + 3)..Math.Max(j + 3, e - 3)];
                    Blank(Blanked, j + 1, e - 1);
                    Literals[start] = (e, value);
                    return e;
                }

                // For regular and verbatim literals, sb builds the value: "" in a verbatim literal
                // gives one quote, backslash escapes go through Unescape, and every other
                // character is copied.
                var sb = new StringBuilder();
                j++;
                while (j < n)
                {
                    var c = S[j];
                    if (verbatim && c == '"' && j + 1 < n && S[j + 1] == '"') { sb.Append('"'); Blank(Blanked, j, j + 2); j += 2; continue; }
                    if (!verbatim && c == '\\' && j + 1 < n) { var from = j; sb.Append(Unescape(S, ref j)); Blank(Blanked, from, j); continue; }
                    if (interpolated && c == '{' && j + 1 < n && S[j + 1] == '{') { Blank(Blanked, j, j + 2); j += 2; continue; }
                    // A hole's braces are blanked, but its expression stays visible in the code
                    // view, so calls inside an interpolated string are still scanned.
                    if (interpolated && c == '{')
                    {
                        Blank(Blanked, j, j + 1);
                        j = Code(j + 1, inHole: true);
                        Blank(Blanked, j, j + 1);
                        j++;
                        continue;
                    }

                    if (c == '"') { j++; break; }
                    // A newline ends an unterminated non-verbatim literal, so a broken quote
                    // cannot swallow the rest of the file.
                    if (c == '\n' && !verbatim) break;
                    sb.Append(c);
                    Blank(Blanked, j, j + 1);
                    j++;
                }

                // Keyed by the position of the prefix. End is just past the closing quote, which
                // is what Eval compares with a trimmed expression end to see that a literal fills
                // the whole expression.
                Literals[start] = (j, interpolated ? null : sb.ToString());
                return j;
            }
        }

        private static int LiteralAt(string s, int i)
        {
            // Length of the @ / $ prefix in front of a literal's quote, or 0.
            var j = i;
            while (j < s.Length && j - i < 4 && (s[j] == '@' || s[j] == '$')) j++;
            // The character before the prefix must not be a letter or digit. For $@"x" the result
            // is 2, and for a plain '"' it is 0.
            return j > i && j < s.Length && s[j] == '"' && (i == 0 || !char.IsLetterOrDigit(s[i - 1])) ? j - i : 0;
        }

        private static string Unescape(string s, ref int j)
        {
            var c = s[j + 1];
            j += 2;
            switch (c)
            {
                case 'n': return "\n";
                case 'r': return "\r";
                case 't': return "\t";
                case '0': return "\0";
                case 'u' when j + 4 <= s.Length:
                    var code = Convert.ToInt32(s.Substring(j, 4), 16);
                    j += 4;
                    return ((char)code).ToString();
                default: return c.ToString();
            }
        }

        private static void Blank(StringBuilder sb, int from, int to)
        {
            // Newlines and carriage returns are kept, so offsets and line numbers survive
            // blanking.
            for (var i = from; i < to && i < sb.Length; i++)
                if (sb[i] != '\n' && sb[i] != '\r') sb[i] = ' ';
        }

        // ---- structure: blocks, classes, constants, aliases ----

        private static readonly Regex TypeHead = new(@"\b(?:record\s+(?:struct|class)|class|struct|record|interface|enum)\s+(\w+)[^{;=]*$", RegexOptions.Compiled);

        /// <summary>
        /// lastBoundary marks where the head of the next block starts: just after the last '{', '}'
        /// or ';'. So TypeHead sees only the declaration in front of each brace.
        /// </summary>
        private void Structure(Source s)
        {
            var code = s.Code;
            var stack = new Stack<(int Open, string? Type)>();
            var lastBoundary = 0;
            for (var i = 0; i < code.Length; i++)
            {
                var c = code[i];
                if (c == '{')
                {
                    var head = code[lastBoundary..i];
                    var m = TypeHead.Match(head);
                    stack.Push((i, m.Success ? m.Groups[1].Value : null));
                    if (m.Success) s.Classes.Add(m.Groups[1].Value);
                    lastBoundary = i + 1;
                }
                else if (c == '}')
                {
                    // A '}' with nothing open is ignored rather than throwing.
                    if (stack.Count > 0)
                    {
                        var (open, type) = stack.Pop();
                        s.Blocks.Add((open, i, type != null));
                    }
                    lastBoundary = i + 1;
                }
                else if (c == ';')
                {
                    lastBoundary = i + 1;
                }
            }

            // Only a single literal that fills the whole initializer, or nameof(X), which gives
            // "X", is stored. Concatenations and references to other constants are skipped.
            foreach (Match m in Regex.Matches(code, @"\bconst\s+string\s+(\w+)\s*=\s*"))
            {
                var start = m.Index + m.Length;
                var end = code.IndexOf(';', start);
                if (end < 0) continue;
                string? value = null;
                var expr = code[start..end].Trim();
                // The literal must reach the end of the initializer, so "A" + B is not taken as
                // "A".
                if (s.Literals.TryGetValue(SkipSpace(code, start), out var lit) && lit.End >= TrimEnd(code, end))
                    value = lit.Value;
                else if (Regex.Match(expr, @"^nameof\((\w+)\)$") is { Success: true } nm)
                    value = nm.Groups[1].Value;
                if (value == null) continue;
                // The name is qualified by every enclosing type, outermost first. A const Save in
                // class Keys nested in LocKeys is stored as "LocKeys.Keys.Save".
                var name = string.Join(".", TypesAround(s, m.Index).Append(m.Groups[1].Value));
                (_consts.TryGetValue(name, out var list) ? list : _consts[name] = new()).Add(value);
            }

            // Catches fields, properties, parameters and locals typed LocalizationService, and
            // methods returning it, which are marked with "()".
            foreach (Match m in Regex.Matches(code, @"\bLocalizationService\??\s+(\w+)\s*(\(\s*\))?\s*(?:=>|=|;|,|\)|\{)"))
                s.Aliases.Add(m.Groups[1].Value + (m.Groups[2].Success ? "()" : string.Empty));
            foreach (Match m in Regex.Matches(code, @"\bvar\s+(\w+)\s*=\s*(?:global::)?(?:\w+\.)*LocalizationService\.Instance\s*;"))
                s.Aliases.Add(m.Groups[1].Value);
        }

        /// <summary>
        /// Outermost type first, because the blocks are ordered by their opening brace.
        /// </summary>
        private static IEnumerable<string> TypesAround(Source s, int pos) =>
            s.Blocks.Where(b => b.TypeBody && b.Open < pos && pos < b.Close).OrderBy(b => b.Open)
                .Select(b => TypeHead.Match(s.Code[PreviousBoundary(s.Code, b.Open)..b.Open]).Groups[1].Value);

        private static int PreviousBoundary(string code, int pos)
        {
            var i = pos - 1;
            while (i >= 0 && code[i] != ';' && code[i] != '{' && code[i] != '}') i--;
            return i + 1;
        }

        // ---- expressions ----

        private static int SkipSpace(string code, int i)
        {
            while (i < code.Length && char.IsWhiteSpace(code[i])) i++;
            // Returns the index of the first non-whitespace character, or the length of the code
            // if there is none.
            return i;
        }

        private static int TrimEnd(string code, int end)
        {
            while (end > 0 && char.IsWhiteSpace(code[end - 1])) end--;
            return end;
        }

        /// <summary>
        /// Returns the closer that balances the opener at open, or -1. Bracket kinds are not told
        /// apart, and literals are already blanked, so brackets inside strings never count.
        /// </summary>
        private static int Match(string code, int open)
        {
            var depth = 0;
            for (var i = open; i < code.Length; i++)
            {
                var c = code[i];
                if (c is '(' or '[' or '{') depth++;
                else if (c is ')' or ']' or '}')
                {
                    depth--;
                    if (depth == 0) return i;
                    if (depth < 0) return -1;
                }
            }

            return -1;
        }

        /// <summary>The top-level pieces of code[a..b) split at commas.</summary>
        private static List<(int A, int B)> SplitArgs(string code, int a, int b)
        {
            // Commas inside brackets or generic argument lists do not split. An empty range gives
            // no parts, while "a," gives two parts, the last one empty.
            var parts = new List<(int, int)>();
            var depth = 0;
            var start = a;
            for (var i = a; i < b; i++)
            {
                var c = code[i];
                if (c is '(' or '[' or '{') depth++;
                else if (c is ')' or ']' or '}') depth--;
                else if (c == '<' && GenericClose(code, i, b) is var g && g > 0) i = g;
                else if (c == ',' && depth == 0)
                {
                    parts.Add(Trim(code, start, i));
                    start = i + 1;
                }
            }

            var last = Trim(code, start, b);
            if (last.Item1 < last.Item2 || parts.Count > 0) parts.Add(last);
            return parts;
        }

        /// <summary>
        /// Returns the matching '&gt;' within 120 characters. Any operator or other character
        /// outside the allowed set marks a comparison, and the result is -1.
        /// </summary>
        private static int GenericClose(string code, int i, int b)
        {
            // A generic argument list such as Func<string, string>: no operators inside.
            var j = i + 1;
            var depth = 1;
            while (j < b && j - i < 120)
            {
                var c = code[j];
                if (c == '<') depth++;
                else if (c == '>' && --depth == 0) return j;
                else if (!(char.IsLetterOrDigit(c) || c is '_' or '.' or ',' or ' ' or '?' or '[' or ']' or '(' or ')')) return -1;
                j++;
            }

            return -1;
        }

        private static (int, int) Trim(string code, int a, int b)
        {
            while (a < b && char.IsWhiteSpace(code[a])) a++;
            while (b > a && char.IsWhiteSpace(code[b - 1])) b--;
            return (a, b);
        }

        /// <summary>Index of a top-level occurrence of <paramref name="token"/> in code[a..b), or -1.</summary>
        private static int TopLevel(string code, int a, int b, Func<int, bool> at)
        {
            // Only positions at bracket depth 0 are offered to the predicate, so a '?' or '+'
            // inside a call or index is never taken.
            var depth = 0;
            for (var i = a; i < b; i++)
            {
                var c = code[i];
                if (c is '(' or '[' or '{') depth++;
                else if (c is ')' or ']' or '}') depth--;
                else if (depth == 0 && at(i)) return i;
            }

            return -1;
        }

        /// <summary>
        /// Complete stays true only while every branch resolved. Parameter records that some branch
        /// is a parameter or lambda parameter, and Record then does not report it as unresolved.
        /// </summary>
        private sealed class Keys
        {
            public HashSet<string> Values { get; } = new(StringComparer.Ordinal);
            public bool Complete { get; set; } = true;
            public bool Parameter { get; set; }

            public Keys Add(Keys other)
            {
                Values.UnionWith(other.Values);
                Complete &= other.Complete;
                Parameter |= other.Parameter;
                return this;
            }
        }

        /// <summary>
        /// The keys an expression yields; with <paramref name="element"/>, the keys of that element
        /// of the tuple it yields.
        /// </summary>
        private Keys Eval(Source s, int a, int b, int depth, int element = -1)
        {
            // Beyond depth 6 the result is empty and incomplete, which bounds recursion through
            // constants and members that refer to each other.
            var keys = new Keys();
            var code = s.Code;
            (a, b) = Trim(code, a, b);
            if (a >= b || depth > 6) { keys.Complete = false; return keys; }
            // Strips enclosing parentheses while the opening one matches the last character. A
            // parenthesised list with more than one item is a tuple: "(x, "K")" with element 1
            // evaluates "K".
            while (code[a] == '(' && Match(code, a) == b - 1)
            {
                var items = SplitArgs(code, a + 1, b - 1);
                if (items.Count > 1)
                {
                    // a tuple: its element, or nothing that is one key
                    if (element < 0 || element >= items.Count) { keys.Complete = false; return keys; }
                    return Eval(s, items[element].A, items[element].B, depth + 1);
                }

                (a, b) = Trim(code, a + 1, b - 1);
            }

            // The literal must fill the whole expression. The plural form is checked in Text
            // because the code view has blanked the stem.
            if (s.Literals.TryGetValue(a, out var lit) && lit.End == b)
            {
                // $"Stem{PluralForms.Suffix(n)}"
                var plural = Regex.Match(s.Text[a..b], @"^\$""([\w.]+)\{(?:[\w.]*\.)?PluralForms\s*\.\s*Suffix\([^{}""]*\)\}""$");
                if (plural.Success)
                    keys.Values.UnionWith(PluralSuffixes.Select(x => plural.Groups[1].Value + x));
                else if (lit.Value == null) keys.Complete = false;
                else keys.Values.Add(lit.Value);
                return keys;
            }

            var span = code[a..b];
            // These yield no key but keep the result complete, so an "x ?? null" branch does not
            // make it unresolved.
            if (span is "null" or "default" or "string.Empty" or "String.Empty" || span.StartsWith("throw ", StringComparison.Ordinal)) return keys;

            // cond ? x : y
            var q = TopLevel(code, a, b, i => code[i] == '?' && i + 1 < b && code[i + 1] is not ('.' or '?' or '[')
                                              && code[i - 1] != '?' && char.IsWhiteSpace(code[i + 1]));
            // A conditional's '?' must be followed by whitespace and must not be part of ?., ?? or
            // ?[. The colon search counts nested '?' so that it pairs with the right ':', and it
            // skips "::".
            if (q > 0)
            {
                var nested = 0;
                var colon = TopLevel(code, q + 1, b, i =>
                {
                    if (code[i] == '?' && code[i + 1] is not ('.' or '?' or '[') && code[i - 1] != '?') nested++;
                    if (code[i] == ':' && code[i + 1] != ':' && code[i - 1] != ':')
                    {
                        if (nested == 0) return true;
                        nested--;
                    }

                    return false;
                });
                if (colon > 0)
                    return keys.Add(Eval(s, q + 1, colon, depth + 1, element)).Add(Eval(s, colon + 1, b, depth + 1, element));
            }

            // Both sides of ?? are keys.
            var coalesce = TopLevel(code, a, b, i => code[i] == '?' && i + 1 < b && code[i + 1] == '?');
            if (coalesce > 0)
                return keys.Add(Eval(s, a, coalesce, depth + 1, element)).Add(Eval(s, coalesce + 2, b, depth + 1, element));

            // Every arm after "=>" is evaluated, and the patterns are ignored. An arm that throws
            // contributes nothing.
            var sw = TopLevel(code, a, b, i => string.CompareOrdinal(code, i, "switch", 0, 6) == 0
                                                && !char.IsLetterOrDigit(code[i - 1]) && !char.IsLetterOrDigit(code[i + 6]));
            if (sw > 0)
            {
                var open = code.IndexOf('{', sw);
                var close = open < 0 ? -1 : Match(code, open);
                if (close > 0)
                {
                    foreach (var (aa, ab) in SplitArgs(code, open + 1, close))
                    {
                        var arrow = TopLevel(code, aa, ab, i => code[i] == '=' && code[i + 1] == '>');
                        if (arrow > 0) keys.Add(Eval(s, arrow + 2, ab, depth + 1, element));
                    }

                    return keys;
                }
            }

            // A concatenation resolves only when its last operand is PluralForms.Suffix(...).
            // "Items" + PluralForms.Suffix(n) gives the three plural keys, while "A" + "B" +
            // PluralForms.Suffix(n) leaves the stem "A" + "B", which is itself incomplete.
            var plus = TopLevel(code, a, b, i => code[i] == '+' && code[i + 1] != '+' && code[i - 1] != '+' && code[i + 1] != '=');
            if (plus > 0)
            {
                var lastPlus = plus;
                for (var p = plus; p > 0; p = TopLevel(code, lastPlus + 1, b, i => code[i] == '+' && code[i + 1] != '+' && code[i - 1] != '+'))
                    lastPlus = p;
                if (Regex.IsMatch(code[(lastPlus + 1)..b], @"^\s*(?:[\w.]*\.)?PluralForms\s*\.\s*Suffix\s*\("))
                {
                    var stem = Eval(s, a, lastPlus, depth + 1);
                    foreach (var v in stem.Values)
                        foreach (var suffix in PluralSuffixes)
                            keys.Values.Add(v + suffix);
                    keys.Complete = stem.Complete;
                    return keys;
                }

                keys.Complete = false;
                return keys;
            }

            // Name, Type.Name, Name[...], Name(...), Type.Name(...), obj.Name
            var m = Regex.Match(span, @"^(?:global::)?((?:\w+\s*\.\s*)*)(\w+)\s*(\((?s:.*)\)|\[(?s:.*)\])?$");
            // Anything else, such as a method chain with arguments in the middle, is not followed.
            if (!m.Success) { keys.Complete = false; return keys; }
            var qualifier = Regex.Replace(m.Groups[1].Value, @"\s", string.Empty).TrimEnd('.');
            var name = m.Groups[2].Value;
            var tail = m.Groups[3].Value;

            // A name without a call or index is tried as a constant first. Only when no constant
            // matches does it become a local or member.
            if (tail.Length == 0 && Const(s, qualifier, name, a) is { Count: > 0 } consts)
            {
                keys.Values.UnionWith(consts);
                return keys;
            }

            // An indexed name yields every value of the table it names, since the index is not
            // evaluated.
            if (tail.StartsWith('['))
                return keys.Add(Collection(s, qualifier, name, a, depth + 1));

            if (tail.Length == 0 && qualifier.Length == 0)
                return keys.Add(Local(s, name, a, depth + 1, element));

            return keys.Add(Member(s, qualifier, name, a, depth + 1, tail.Length > 0, element));
        }

        /// <summary>
        /// Matches by name suffix. For example, "LocKeys.Save" finds the constants LocKeys.Save and
        /// Outer.LocKeys.Save, and "Ns.LocKeys.Save" finds LocKeys.Save. A bare "Save" matches only
        /// when the code sits inside the class whose name comes just before it.
        /// </summary>
        private HashSet<string>? Const(Source s, string qualifier, string name, int pos)
        {
            var values = new HashSet<string>(StringComparer.Ordinal);
            var wanted = qualifier.Length == 0 ? name : qualifier + "." + name;
            var parts = wanted.Split('.');
            foreach (var (q, list) in _consts)
            {
                var qp = q.Split('.');
                // Namespace.Class.Name, Class.Name, or Name inside its own class
                var match = parts.Length >= qp.Length
                    ? parts.AsSpan(parts.Length - qp.Length).SequenceEqual(qp) && qp.Length > 1
                    : qp.AsSpan(qp.Length - parts.Length).SequenceEqual(parts)
                      && (parts.Length > 1 || TypesAround(s, pos).Contains(qp[^2]));
                if (match) values.UnionWith(list);
            }

            return values;
        }

        /// <summary>A local variable: its assignments and declarations earlier in the same member.</summary>
        private Keys Local(Source s, string name, int pos, int depth, int element = -1)
        {
            // Only the text from the start of the enclosing member up to the use is searched, so
            // later assignments are not counted.
            var keys = new Keys();
            var code = s.Code;
            var start = MemberStart(s, pos);
            var region = code[start..pos];
            // A lambda parameter, as in "key => ..." or "(a, key) => ...", marks the result as a
            // parameter and incomplete.
            if (Regex.IsMatch(region, @"\b" + name + @"\s*=>") || Regex.IsMatch(region, @"\(\s*(?:\w+\s*,\s*)*" + name + @"\s*(?:,\s*\w+\s*)*\)\s*=>"))
            {
                keys.Parameter = true; // a lambda's parameter: the lambda is handed on as a localizer
                keys.Complete = false;
                return keys;
            }

            var found = false;
            // Every earlier assignment or declaration of the name adds its right-hand side.
            // "obj.name =" and "==" are not taken.
            foreach (Match m in Regex.Matches(region, @"(?<![\w.])" + name + @"\s*=(?![=>])"))
            {
                var rhs = start + m.Index + m.Length;
                var end = StatementEnd(code, rhs);
                keys.Add(Eval(s, rhs, end, depth, element));
                found = true;
            }

            // var (x, key) = Tuple(...); subject is var (key, x)
            foreach (Match m in Regex.Matches(region, @"(?:\bvar\s*\(([^()]*)\)\s*=(?![=>])|([\w.]+)\s+is\s+var\s*\(([^()]*)\))"))
            {
                // For "var (a, key) = ..." or "x is var (a, key)", the name's position becomes the
                // tuple element that Eval picks.
                var names = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[3].Value).Split(',').Select(x => x.Trim()).ToList();
                var index = names.IndexOf(name);
                if (index < 0) continue;
                if (m.Groups[1].Success)
                {
                    var rhs = start + m.Index + m.Length;
                    keys.Add(Eval(s, rhs, StatementEnd(code, rhs), depth, index));
                }
                else
                {
                    var subject = start + m.Groups[2].Index;
                    keys.Add(Eval(s, subject, subject + m.Groups[2].Length, depth, index));
                }

                found = true;
            }

            // A foreach variable yields the values of the collection after "in".
            foreach (Match m in Regex.Matches(region, @"\bforeach\s*\(\s*(?:var|string)\s+" + name + @"\s+in\s+"))
            {
                var open = start + region.LastIndexOf('(', m.Index + m.Length - 1, m.Length);
                var close = Match(code, open);
                var e = start + m.Index + m.Length;
                keys.Add(CollectionOf(s, e, close, depth));
                found = true;
            }

            if (!found)
            {
                // If nothing assigns the name, it is a parameter when the member header (the text
                // before its first '{' or '=') declares it as a string. Otherwise it is tried as a
                // field, property or method, and failing that it stays incomplete.
                var header = region.IndexOfAny(new[] { '{', '=' });
                if (Regex.IsMatch(header < 0 ? region : region[..header], @"\bstring\??\s+" + name + @"\b"))
                    keys.Parameter = true;
                else if (Member(s, string.Empty, name, pos, depth, false, element) is { Values.Count: > 0 } member)
                    return member;
                keys.Complete = false;
            }

            return keys;
        }

        /// <summary>
        /// Stops at a top-level ';' or ',', or at a closer that was never opened, so the end of an
        /// initializer element or argument is found too.
        /// </summary>
        private static int StatementEnd(string code, int from)
        {
            var depth = 0;
            for (var i = from; i < code.Length; i++)
            {
                var c = code[i];
                if (c is '(' or '[' or '{') depth++;
                else if (c is ')' or ']' or '}')
                {
                    if (--depth < 0) return i;
                }
                else if ((c == ';' || c == ',') && depth == 0) return i;
            }

            return code.Length;
        }

        /// <summary>Start of the member (method, property, field) that holds <paramref name="pos"/>.</summary>
        private static int MemberStart(Source s, int pos)
        {
            // Scans the innermost type body from its brace and moves the start past each top-level
            // ';' or closed '}', so it lands just after the previous member. Outside any type, the
            // scan starts at 0.
            var type = s.Blocks.Where(b => b.TypeBody && b.Open < pos && pos < b.Close).OrderBy(b => b.Open).LastOrDefault();
            var code = s.Code;
            var from = type.Close == 0 ? 0 : type.Open + 1;
            var depth = 0;
            var start = from;
            for (var i = from; i < pos; i++)
            {
                var c = code[i];
                if (c is '(' or '[' or '{') depth++;
                else if (c is ')' or ']' or '}')
                {
                    depth--;
                    if (depth == 0 && c == '}') start = i + 1;
                }
                else if (c == ';' && depth == 0) start = i + 1;
            }

            return start;
        }

        /// <summary>The values of a key table (array, list or dictionary) named <paramref name="name"/>.</summary>
        private Keys Collection(Source s, string qualifier, string name, int pos, int depth)
        {
            // Stays incomplete unless at least one declaration of the table is found.
            var keys = new Keys { Complete = false };
            foreach (var (src, a, b) in Declarations(s, qualifier, name))
            {
                keys.Complete = true;
                keys.Add(CollectionOf(src, a, b, depth));
            }

            return keys;
        }

        /// <summary>
        /// For a dictionary it is the values, not the keys, that are collected: new
        /// Dictionary&lt;X, string&gt; { [X.A] = "Save" } yields "Save". Tuple elements make the
        /// result incomplete.
        /// </summary>
        private Keys CollectionOf(Source s, int a, int b, int depth)
        {
            var code = s.Code;
            (a, b) = Trim(code, a, b);
            var brace = code.IndexOf('{', a, b - a);
            // A range with no brace is read as a reference to another table or member by name.
            if (brace < 0)
            {
                // foreach over another table or member
                var inner = Regex.Match(code[a..b], @"^(?:global::)?((?:\w+\s*\.\s*)*)(\w+)$");
                return inner.Success
                    ? Collection(s, inner.Groups[1].Value.Replace(" ", string.Empty).TrimEnd('.'), inner.Groups[2].Value, a, depth)
                    : new Keys { Complete = false };
            }

            var keys = new Keys();
            var close = Match(code, brace);
            foreach (var (ea, eb) in SplitArgs(code, brace + 1, close))
            {
                if (ea >= eb) continue;
                if (code[ea] == '[' && code.IndexOf('=', ea, eb - ea) is var eq and > 0)
                    keys.Add(Eval(s, eq + 1, eb, depth + 1));          // ["k"] = value
                else if (code[ea] == '{' && SplitArgs(code, ea + 1, Match(code, ea)) is { Count: 2 } pair)
                    keys.Add(Eval(s, pair[1].A, pair[1].B, depth + 1)); // { "k", value }
                else if (code[ea] == '(')
                    keys.Complete = false;                              // tuples
                else
                    keys.Add(Eval(s, ea, eb, depth + 1));
            }

            return keys;
        }

        /// <summary>Field, property or constant initialisers named <paramref name="name"/>: (source, from, to).</summary>
        private IEnumerable<(Source, int, int)> Declarations(Source s, string qualifier, string name)
        {
            // The lookbehind needs a type-like token before the name, so a plain assignment
            // statement is not taken as a declaration. An auto-property body "{ get; ... }" may
            // stand before the '='.
            foreach (var src in Scope(s, qualifier))
            {
                if (!src.Code.Contains(name, StringComparison.Ordinal)) continue;
                foreach (Match m in Regex.Matches(src.Code, @"(?<=[\w?>\]]\s+)" + name + @"\s*(?:\{\s*get;[^}]*\}\s*)?=(?![=>])"))
                {
                    var from = m.Index + m.Length;
                    yield return (src, from, StatementEnd(src.Code, from));
                }
            }
        }

        /// <summary>
        /// A qualifier whose last segment starts with an upper-case letter selects the files
        /// declaring that type. A lower-case or empty qualifier, or a type declared nowhere, falls
        /// back to the current file.
        /// </summary>
        private IEnumerable<Source> Scope(Source s, string qualifier)
        {
            var type = qualifier.Split('.')[^1];
            if (type.Length == 0 || !char.IsUpper(type[0])) return new[] { s };
            var owners = _sources.Where(x => x.Classes.Contains(type)).ToList();
            return owners.Count > 0 ? owners : new[] { s };
        }

        /// <summary>What a method or property returns, or, for a key-named property, what it is set to.</summary>
        private Keys Member(Source s, string qualifier, string name, int pos, int depth, bool invoked, int element = -1)
        {
            // A call, or a property written "Name =>" or "Name {", yields its expression body or
            // every return statement inside its block.
            var keys = new Keys { Complete = false };
            // A qualifier ending in a lower-case name is an object, not a type.
            var lower = qualifier.Length > 0 && char.IsLower(qualifier.Split('.')[^1][0]);
            var keyNamed = name.Length > 3 && name.EndsWith("Key", StringComparison.Ordinal);
            if (lower && !keyNamed) return keys; // a member of an object: only key-named members are followed
            // A method of a class that stands nowhere yet (another part names it) is looked for in every file.
            var scope = lower ? _sources : Scope(s, qualifier);
            // A qualified call to a type that no file declares is searched for in every file.
            if (invoked && qualifier.Length > 0 && !lower && scope.All(x => !x.Classes.Contains(qualifier.Split('.')[^1])))
                scope = _sources;
            foreach (var src in scope)
            {
                var code = src.Code;
                if (!code.Contains(name, StringComparison.Ordinal)) continue;
                var pattern = invoked
                    ? @"(?<=[\w?>\])]\s+)" + name + @"\s*(?:<[^>]*>)?\s*\("
                    : @"(?<=[\w?>\]]\s+)" + name + @"\s*(?:=>|\{)";
                foreach (Match m in Regex.Matches(code, pattern))
                {
                    var after = m.Index + m.Length - 1;
                    if (invoked)
                    {
                        var close = Match(code, after);
                        if (close < 0) continue;
                        after = SkipSpace(code, close + 1);
                    }
                    else
                    {
                        // after points at the '{' of a block body or at the '=' of "=>".
                        after = m.Index + m.Length - (code[m.Index + m.Length - 1] == '{' ? 1 : 2);
                    }

                    if (after + 1 < code.Length && code[after] == '=' && code[after + 1] == '>')
                    {
                        keys.Complete = true;
                        keys.Add(Eval(src, after + 2, StatementEnd(code, after + 2), depth, element));
                    }
                    else if (after < code.Length && code[after] == '{')
                    {
                        var close = Match(code, after);
                        if (close < 0) continue;
                        keys.Complete = true;
                        foreach (Match r in Regex.Matches(code[after..close], @"\breturn\s+"))
                        {
                            var from = after + r.Index + r.Length;
                            keys.Add(Eval(src, from, StatementEnd(code, from), depth, element));
                        }
                    }
                }
            }

            // A property or field that is not called is also read from its initialiser.
            if (!invoked)
            {
                foreach (var (src, a, b) in Declarations(s, lower ? string.Empty : qualifier, name))
                {
                    var value = Eval(src, a, b, depth);
                    if (value.Values.Count > 0) keys.Complete = true;
                    keys.Values.UnionWith(value.Values);
                }
            }

            // Any assignment of a key-named member in any file counts, including object
            // initialisers.
            if (!invoked && keyNamed)
            {
                // obj.StatusKey: whatever the key-named member is set to, in an initializer or an assignment
                foreach (var src in _sources.Where(x => x.Code.Contains(name, StringComparison.Ordinal)))
                    foreach (Match m in Regex.Matches(src.Code, @"(?<![\w.])" + name + @"\s*=(?![=>])"))
                    {
                        var from = m.Index + m.Length;
                        var value = Eval(src, from, StatementEnd(src.Code, from), depth);
                        if (value.Values.Count > 0) keys.Complete = true;
                        keys.Values.UnionWith(value.Values);
                    }

                // record R(string TitleKey, ...): the argument in that place of each new R(...)
                foreach (var src in _sources.Where(x => x.Code.Contains(name, StringComparison.Ordinal)))
                    foreach (Match r in Regex.Matches(src.Code, @"\brecord\s+(?:class\s+|struct\s+)?(\w+)\s*\(([^()]*)\)"))
                    {
                        // For record Row(string TitleKey), each new Row("Save", ...) adds "Save"
                        // from that argument position.
                        var index = r.Groups[2].Value.Split(',').Select(x => x.Trim()).ToList()
                            .FindIndex(x => Regex.IsMatch(x, @"^string\??\s+" + name + "$"));
                        if (index < 0) continue;
                        foreach (var user in _sources.Where(x => x.Code.Contains(r.Groups[1].Value, StringComparison.Ordinal)))
                            foreach (Match n in Regex.Matches(user.Code, @"\bnew\s+" + r.Groups[1].Value + @"\s*\("))
                            {
                                var open = n.Index + n.Length - 1;
                                var close = Match(user.Code, open);
                                var args = close < 0 ? new() : SplitArgs(user.Code, open + 1, close);
                                if (args.Count <= index) continue;
                                var value = Eval(user, args[index].A, args[index].B, depth);
                                if (value.Values.Count > 0) keys.Complete = true;
                                keys.Values.UnionWith(value.Values);
                            }
                    }
            }

            return keys;
        }

        // ---- receivers, wrappers, format arguments ----

        private readonly Dictionary<string, Regex> _receivers = new();

        /// <summary>
        /// Cached by the sorted alias set. Longer aliases come first in the alternation, so one
        /// alias that is a prefix of another does not win.
        /// </summary>
        private Regex Receiver(IEnumerable<string> aliases)
        {
            var id = string.Join(",", aliases.Order(StringComparer.Ordinal));
            if (_receivers.TryGetValue(id, out var cached)) return cached;
            var alt = string.Join("|", aliases.OrderByDescending(x => x.Length)
                .Select(x => x.EndsWith("()", StringComparison.Ordinal)
                    ? @"\b" + Regex.Escape(x[..^2]) + @"\s*\(\s*\)"
                    : @"\b" + Regex.Escape(x) + @"\b"));
            var baseRx = @"(?:(?:global::)?(?:\w+\.)*LocalizationService\.Instance|(?:\w+\.)*LocalizedStrings\.Instance"
                         + @"|(?:AppBootstrapper\.)?(?:Try)?GetService<(?:\w+\.)*LocalizationService>\(\)\s*\??"
                         + (alt.Length > 0 ? "|" + alt : string.Empty) + ")";
            // Group 1 is an indexer '['. Group 2 is GetString or Text followed by '('. In both
            // cases the match ends on the opening bracket, which callers use as open.
            return _receivers[id] = new Regex(@"(?<![\w.])" + baseRx + @"\s*(?:(\[)|\.\s*(GetString|Text)\s*\()", RegexOptions.Compiled);
        }

        private void ScanReceivers(Source s)
        {
            var code = s.Code;
            foreach (Match m in Receiver(s.Aliases).Matches(code))
            {
                var open = m.Index + m.Length - 1;
                var close = Match(code, open);
                if (close < 0) continue;
                int keyA, keyB;
                int? args;
                // For an indexer, the whole bracket content is the key, and the argument count
                // comes from any enclosing format call.
                if (m.Groups[1].Success)
                {
                    (keyA, keyB) = (open + 1, close);
                    args = FormatArgs(s, m.Index, close + 1);
                }
                else
                {
                    var parts = SplitArgs(code, open + 1, close);
                    if (parts.Count == 0) continue;
                    (keyA, keyB) = parts[0];
                    // GetString with extra arguments counts them itself. A Text call or a
                    // one-argument GetString looks outward for an enclosing format call.
                    args = m.Groups[2].Value == "GetString" && parts.Count > 1
                        ? ParamsCount(code, parts)
                        : FormatArgs(s, m.Index, close + 1);
                }

                Record(s, keyA, keyB, m.Index, args);
            }
        }

        /// <summary>The format arguments of GetString(key, ...): the array itself when one is handed in.</summary>
        private static int? ParamsCount(string code, List<(int A, int B)> parts)
        {
            // GetString(k, a, b) gives 2. GetString(k, new object[] { a, b, c }) gives 3.
            // GetString(k, args) gives null, since the array's length is not shown. Any other
            // single argument gives 1.
            if (parts.Count != 2) return parts.Count - 1;
            var arg = code[parts[1].A..parts[1].B];
            var array = Regex.Match(arg, @"^new\s*(?:object\??\s*)?\[\s*\]\s*\{");
            if (array.Success) return SplitArgs(code, parts[1].A + array.Length, parts[1].B - 1).Count;
            return arg == "args" ? null : 1;
        }

        private void Record(Source s, int a, int b, int at, int? args)
        {
            // One Use is added for each resolved value, all with the same line and argument count.
            var keys = Eval(s, a, b, 0);
            foreach (var k in keys.Values)
                _result.Uses.Add(new Use(k, s.File, s.Line(at), args));
            if (!keys.Complete && !keys.Parameter)
                _result.Unresolved.Add(new Unresolved(Regex.Replace(s.Text[a..b].Trim(), @"\s+", " "), s.File, s.Line(at)));
        }

        /// <summary>
        /// The number of arguments formatted into the text when code[a..b) is the format of a
        /// string.Format call, or is handed to a method that uses that parameter as such a format;
        /// null when the call does not show it.
        /// </summary>
        private int? FormatArgs(Source s, int a, int b, int depth = 0)
        {
            // Walks back to the innermost bracket still open at a. A ';' met first means the
            // expression is not an argument.
            var code = s.Code;
            var level = 0;
            var i = a - 1;
            for (; i >= 0; i--)
            {
                var c = code[i];
                if (c is ')' or ']' or '}') level++;
                else if (c is '(' or '[' or '{')
                {
                    if (level == 0) break;
                    level--;
                }
                else if (c == ';' && level == 0) return null;
            }

            if (i < 0 || code[i] != '(') return null;
            var close = Match(code, i);
            if (close < 0) return null;
            var args = SplitArgs(code, i + 1, close);
            // the argument itself, or one branch of a conditional that is the argument
            var index = args.FindIndex(x => x.A <= a && b <= x.B
                && (x.A == a || code[x.A..a].TrimEnd().EndsWith('?') || code[x.A..a].TrimEnd().EndsWith(':'))
                && (x.B == b || code[b..x.B].TrimStart().StartsWith(':')));
            // The expression must be the whole argument, or one branch of a conditional that is
            // the argument.
            if (index < 0) return null;
            var head = code[Math.Max(0, i - 60)..i];
            // For string.Format, the first argument gives count - 1. The second argument gives
            // count - 2 when the first mentions a culture, provider or invariant. So
            // string.Format(CultureInfo.InvariantCulture, loc["K"], x) gives 1.
            if (Regex.IsMatch(head, @"\b(?:string|String)\s*\.\s*Format\s*$"))
            {
                if (index == 0) return args.Count - 1;
                if (index == 1 && Regex.IsMatch(code[args[0].A..args[0].B], "(?i)culture|provider|invariant")) return args.Count - 2;
                return null;
            }

            var callee = Regex.Match(head, @"(?:(\w+)\s*\.\s*)?(\w+)\s*$");
            // Only calls to capitalised methods are followed, at most two levels deep.
            if (depth >= 2 || !callee.Success || !char.IsUpper(callee.Groups[2].Value[0])) return null;
            var qualifier = callee.Groups[1].Value;
            // An unqualified call is looked for in files that share a class with this one.
            var scope = qualifier.Length > 0 && char.IsUpper(qualifier[0])
                ? Scope(s, qualifier)
                : _sources.Where(x => x.Classes.Overlaps(s.Classes));
            // The first use of the matching string parameter inside the callee's body that lands
            // in a format call gives the count.
            foreach (var src in scope)
                foreach (var method in Methods(src).Where(x => x.Name == callee.Groups[2].Value && x.Parameters.Count > index))
                {
                    var name = Regex.Match(method.Parameters[index], @"^string\??\s+(\w+)");
                    if (!name.Success) continue;
                    foreach (Match use in Regex.Matches(src.Code[method.BodyStart..method.BodyEnd], @"(?<![\w.])" + name.Groups[1].Value + @"\b"))
                    {
                        var at = method.BodyStart + use.Index;
                        if (FormatArgs(src, at, at + use.Length, depth + 1) is { } count) return count;
                    }
                }

            return null;
        }

        /// <summary>Whether the name at <paramref name="index"/> follows a type, as in a declaration.</summary>
        private static bool Declaration(string code, int index)
        {
            // Used to skip the declaration of a wrapper, such as "string Tr(". The keywords listed
            // make "return Tr(" or "new Tr(" count as a call instead.
            var before = code[Math.Max(0, index - 40)..index];
            return Regex.IsMatch(before, @"(?:\w\??|>|\])\s+$")
                   && !Regex.IsMatch(before, @"(?:=>|\s\?|\b(?:return|await|new|else|in|case|throw|yield|is|as|and|or|not))\s+$");
        }

        /// <summary>
        /// The parameter list may hold one level of nested parentheses, and a where clause may come
        /// before the body. Group 3 is "=&gt;" or "{".
        /// </summary>
        private static readonly Regex MethodHead = new(
            @"(?<=[\w?>\])]\s+)(\w+)\s*(?:<[^>()]*>)?\s*\(([^()]*(?:\([^()]*\)[^()]*)*)\)\s*(?:where[^{=]*)?(=>|\{)", RegexOptions.Compiled);

        /// <summary>
        /// At is where the name matches. BodyStart is the '{' or the '=' of "=&gt;". BodyEnd is the
        /// matching '}' or the end of the statement.
        /// </summary>
        private sealed record Method(string Name, List<string> Parameters, int At, int BodyStart, int BodyEnd);

        private readonly Dictionary<Source, List<Method>> _methods = new();

        /// <summary>The methods declared in a file: name, parameters and body.</summary>
        private List<Method> Methods(Source s)
        {
            // Cached per file, because FindWrappers and FormatArgs ask for the same file's methods
            // many times.
            if (_methods.TryGetValue(s, out var list)) return list;
            list = new List<Method>();
            var code = s.Code;
            foreach (Match m in MethodHead.Matches(code))
            {
                var name = m.Groups[1].Value;
                // Control statements and other keywords followed by parentheses look like method
                // heads to the regex, so they are dropped by name.
                if (name is "if" or "for" or "foreach" or "while" or "switch" or "using" or "lock" or "catch" or "return" or "new" or "when") continue;
                var text = m.Groups[2].Value;
                var parameters = SplitArgs(text, 0, text.Length).Select(p => text[p.A..p.B]).ToList();
                var bodyStart = m.Index + m.Length - (m.Groups[3].Value == "{" ? 1 : 2);
                var bodyEnd = m.Groups[3].Value == "{" ? Match(code, bodyStart) : StatementEnd(code, bodyStart + 2);
                if (bodyEnd > bodyStart) list.Add(new Method(name, parameters, m.Index, bodyStart, bodyEnd));
            }

            return _methods[s] = list;
        }

        /// <summary>Methods that hand one of their string parameters on to LocalizationService as the key.</summary>
        private void FindWrappers()
        {
            // Each round can only build on wrappers already known, so three rounds find chains at
            // least three wrappers deep, whatever the file order.
            for (var round = 0; round < 3; round++)
            {
                foreach (var s in _sources)
                {
                    var code = s.Code;
                    var receiver = Receiver(s.Aliases);
                    foreach (var method in Methods(s))
                    {
                        var type = TypesAround(s, method.At).LastOrDefault() ?? string.Empty;
                        // A params object[] parameter, when there is one, is checked for being
                        // forwarded as the format arguments.
                        var paramsName = method.Parameters.Select(x => Regex.Match(x, @"^params\s+object\??\[\]\s+(\w+)")).FirstOrDefault(x => x.Success)?.Groups[1].Value;
                        for (var i = 0; i < method.Parameters.Count; i++)
                        {
                            var pm = Regex.Match(method.Parameters[i], @"^(?:this\s+)?string\??\s+(\w+)");
                            if (!pm.Success) continue;
                            var p = pm.Groups[1].Value;
                            // Overloads with the same type, name and parameter position share an
                            // id, and the first one found is kept.
                            var id = type + "." + method.Name + "/" + i;
                            if (_wrappers.ContainsKey(id)) continue;
                            Wrapper? found = null;
                            // The first receiver call in the body whose key is exactly this
                            // parameter makes the method a wrapper.
                            foreach (Match r in receiver.Matches(code, method.BodyStart))
                            {
                                if (r.Index >= method.BodyEnd) break;
                                var open = r.Index + r.Length - 1;
                                var close = Match(code, open);
                                if (close < 0) continue;
                                var parts = r.Groups[1].Success ? new List<(int A, int B)> { (open + 1, close) } : SplitArgs(code, open + 1, close);
                                if (parts.Count == 0 || code[parts[0].A..parts[0].B] != p) continue;
                                var passes = paramsName != null && parts.Skip(1).Any(x => code[x.A..x.B] == paramsName);
                                // With an indexer or a one-argument call, the count comes from an
                                // enclosing format call. Otherwise it is the number of arguments
                                // after the key.
                                int? count = r.Groups[1].Success || parts.Count == 1 ? FormatArgs(s, r.Index, close + 1) : parts.Count - 1;
                                found = new Wrapper(type, method.Name, i, passes, passes ? null : count);
                                break;
                            }

                            // A method that hands the parameter to a known wrapper, at that
                            // wrapper's key position, is a wrapper too. It keeps the inner
                            // wrapper's argument handling unless it uses its own params array.
                            foreach (var w in _wrappers.Values.ToList())
                            {
                                if (found != null) break;
                                if (!code.AsSpan(method.BodyStart, method.BodyEnd - method.BodyStart).Contains(w.Name, StringComparison.Ordinal)) continue;
                                foreach (Match c in Regex.Matches(code[method.BodyStart..method.BodyEnd], @"(?<![\w.])" + w.Name + @"\s*\("))
                                {
                                    var open = method.BodyStart + c.Index + c.Length - 1;
                                    var close = Match(code, open);
                                    var args = close < 0 ? new() : SplitArgs(code, open + 1, close);
                                    if (args.Count <= w.KeyIndex || code[args[w.KeyIndex].A..args[w.KeyIndex].B] != p) continue;
                                    var passes = paramsName != null && Regex.IsMatch(code[method.BodyStart..method.BodyEnd], @"\b" + paramsName + @"\b");
                                    found = new Wrapper(type, method.Name, i, w.PassesArgs || passes, passes ? null : w.Fixed);
                                    break;
                                }
                            }

                            if (found != null) _wrappers[id] = found;
                        }
                    }
                }
            }
        }

        private void ScanWrapperCalls(Source s)
        {
            var code = s.Code;
            foreach (var w in _wrappers.Values)
            {
                if (!code.Contains(w.Name, StringComparison.Ordinal)) continue;
                // Inside the wrapper's own class a bare call counts. Elsewhere, only a call
                // qualified with the class name does.
                var own = s.Classes.Contains(w.Class);
                var rx = own
                    ? @"(?<![\w.])(?:" + w.Class + @"\s*\.\s*)?" + w.Name + @"\s*\("
                    : @"(?<![\w.])" + w.Class + @"\s*\.\s*" + w.Name + @"\s*\(";
                foreach (Match m in Regex.Matches(code, rx))
                {
                    if (Declaration(code, m.Index)) continue;
                    var open = m.Index + m.Length - 1;
                    var close = Match(code, open);
                    if (close < 0) continue;
                    var args = SplitArgs(code, open + 1, close);
                    if (args.Count <= w.KeyIndex) continue;
                    var (a, b) = args[w.KeyIndex];
                    // A named argument such as "key: X" is stripped down to its value.
                    var named = Regex.Match(code[a..b], @"^\w+\s*:\s*");
                    if (named.Success) a += named.Length;
                    // For a wrapper T(string key, params object[] a) that forwards a, the call
                    // T("K", x, y) gives 2. Otherwise the wrapper's own count is used, and failing
                    // that, an enclosing format call.
                    int? count = w.PassesArgs ? args.Count - w.KeyIndex - 1 : w.Fixed ?? FormatArgs(s, m.Index, close + 1);
                    Record(s, a, b, m.Index, count);
                }
            }
        }

        /// <summary>Localizers handed in as <c>Func&lt;string, string&gt;</c>: their calls name keys.</summary>
        private void ScanFuncParameters(Source s)
        {
            var code = s.Code;
            foreach (Match p in Regex.Matches(code, @"\bFunc<string\??\s*,\s*string\??>\s+(\w+)\s*[,)]"))
            {
                var name = p.Groups[1].Value;
                var member = s.Blocks.Where(b => !b.TypeBody && b.Open > p.Index).OrderBy(b => b.Open).FirstOrDefault();
                var arrow = code.IndexOf("=>", p.Index, StringComparison.Ordinal);
                // The parameter's scope is the next non-type block after it, unless an "=>" comes
                // first. In that case it is the expression body up to the end of its statement.
                var (from, to) = member.Close > 0 && (arrow < 0 || member.Open < arrow) ? (member.Open, member.Close) : (arrow, StatementEnd(code, arrow + 2));
                if (from < 0) continue;
                foreach (Match m in Regex.Matches(code[from..to], @"(?<![\w.])" + name + @"\s*\("))
                {
                    var open = from + m.Index + m.Length - 1;
                    var close = Match(code, open);
                    if (close < 0) continue;
                    var args = SplitArgs(code, open + 1, close);
                    // Only single-argument calls are taken as key lookups.
                    if (args.Count != 1) continue;
                    Record(s, args[0].A, args[0].B, from + m.Index, FormatArgs(s, from + m.Index, close + 1));
                }
            }
        }

        private void DeclineCodes()
        {
            // Decline keys are the Prefix constant followed by each value of the HintCodes table.
            // They all carry the line of the table.
            var s = _sources.FirstOrDefault(x => x.File.EndsWith("/PaymentDeclineText.cs", StringComparison.Ordinal));
            if (s == null) return;
            var prefix = _consts.GetValueOrDefault("PaymentDeclineText.Prefix")?.FirstOrDefault();
            var table = Regex.Match(s.Code, @"\bHintCodes\s*=\s*");
            if (prefix == null || !table.Success) return;
            var keys = CollectionOf(s, table.Index + table.Length, StatementEnd(s.Code, table.Index + table.Length), 0);
            foreach (var code in keys.Values)
                _result.Uses.Add(new Use(prefix + code, s.File, s.Line(table.Index), null));
        }

        private void ScanXaml(string path)
        {
            var text = File.ReadAllText(path);
            var file = Rel(path);
            int Line(int pos) => text.AsSpan(0, pos).Count('\n') + 1;
            // {ico:LocalizedText Key=Save} and {ico:LocalizedText Save} both give "Save". Uses
            // from XAML never carry an argument count.
            foreach (Match m in Regex.Matches(text, @"\{\w+:LocalizedText\s+(?:Key\s*=\s*)?([^},\s]+)\s*\}"))
                _result.Uses.Add(new Use(m.Groups[1].Value, file, Line(m.Index), null));
            // {Binding [Save], Source={x:Static loc:LocalizationService.Instance}} gives "Save".
            // The Source must name the instance of LocalizationService or LocalizedStrings.
            foreach (Match m in Regex.Matches(text, @"\{Binding\s+(?:Path\s*=\s*)?\[([^\]]+)\][^}]*Source=\{x:Static\s+(?:Member=)?\w+:(?:LocalizationService|LocalizedStrings)\.Instance\}"))
                _result.Uses.Add(new Use(m.Groups[1].Value, file, Line(m.Index), null));
        }
    }
}
