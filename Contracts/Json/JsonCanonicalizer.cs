/*
 * Turns JSON text into one canonical text. Canonicalize parses it with JsonDocument, and Write
 * walks the element tree depth-first into a single StringBuilder. Member names and string values
 * go through WriteString, and numbers go through FormatNumber. Every number passes through a
 * double, so 1.0, 1 and 1e0 all come out as 1. Write recurses once per nesting level, so its depth
 * stays within the depth limit JsonDocument enforces while parsing.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace IxveLor.Contracts.Json;

/// <summary>
/// Canonical JSON in the manner of RFC 8785 (JCS): no whitespace, object members sorted by name
/// (ordinal, UTF-16 code units), strings with minimal escaping, numbers in the shortest form that
/// reads back to the same double. Equal data in any layout gives the same text.
/// </summary>
public static class JsonCanonicalizer
{
    /// <summary>Throws <see cref="JsonException"/> for text that is not one JSON value.</summary>
    public static string Canonicalize(string json)
    {
        // A null argument throws ArgumentNullException, not the JsonException the summary names
        // for bad text.
        ArgumentNullException.ThrowIfNull(json);
        using JsonDocument doc = JsonDocument.Parse(json);
        var sb = new StringBuilder(json.Length);
        Write(doc.RootElement, sb);
        return sb.ToString();
    }

    private static void Write(JsonElement e, StringBuilder sb)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                sb.Append('{');
                bool first = true;
                // JsonDocument keeps duplicate member names, and OrderBy is a stable sort, so
                // duplicates stay next to each other in their input order.
                foreach (JsonProperty p in e.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(p.Name, sb);
                    sb.Append(':');
                    Write(p.Value, sb);
                }
                sb.Append('}');
                break;
            case JsonValueKind.Array:
                sb.Append('[');
                bool firstItem = true;
                foreach (JsonElement item in e.EnumerateArray())
                {
                    if (!firstItem) sb.Append(',');
                    firstItem = false;
                    Write(item, sb);
                }
                sb.Append(']');
                break;
            case JsonValueKind.String:
                WriteString(e.GetString()!, sb);
                break;
            case JsonValueKind.Number:
                sb.Append(FormatNumber(e.GetDouble()));
                break;
            case JsonValueKind.True:
                sb.Append("true");
                break;
            case JsonValueKind.False:
                sb.Append("false");
                break;
            default:
                sb.Append("null");
                break;
        }
    }

    private static void WriteString(string s, StringBuilder sb)
    {
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20)
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>The ECMAScript Number-to-String form of a double, as JCS prescribes.</summary>
    private static string FormatNumber(double value)
    {
        // A non-finite double fails the whole canonicalization with JsonException instead of
        // producing output.
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new JsonException("JSON numbers must be finite.");
        // Also catches -0.0, which compares equal to 0, so negative zero is written as 0 with no
        // sign.
        if (value == 0)
            return "0";

        // "R" gives the shortest round-trip digits; they are re-laid out by the ECMAScript rules.
        string r = value.ToString("R", CultureInfo.InvariantCulture);
        bool negative = r[0] == '-';
        if (negative) r = r[1..];

        int exp = 0;
        int ePos = r.IndexOfAny(new[] { 'E', 'e' });
        if (ePos >= 0)
        {
            // int.Parse accepts the exponent's sign: "1.5E-07" gives exp -7 and leaves r as "1.5".
            exp = int.Parse(r[(ePos + 1)..], CultureInfo.InvariantCulture);
            r = r[..ePos];
        }

        int dot = r.IndexOf('.');
        string digits = dot >= 0 ? r.Remove(dot, 1) : r;
        // For "1.5" with exp -7, dot is 1 and digits is "15", so n is 1 - 7 = -6, that is 0.15 ×
        // 10^-6.
        int n = (dot >= 0 ? dot : r.Length) + exp;   // value = 0.digits × 10^n
        int lead = digits.Length - digits.TrimStart('0').Length;
        digits = digits.Trim('0');
        // Leading zeros move the decimal point: "0.001" gives digits "0001" and n 1, then lead is
        // 3, so digits becomes "1" and n becomes -2. Trailing zeros are only trimmed and leave n
        // alone: "100" gives digits "1" with n 3.
        n -= lead;
        int k = digits.Length;

        string text;
        // The first three branches write plain decimals while n is at most 21. 100 (k 1, n 3) is
        // padded back to "100", 1.5 (n 1) is split to "1.5", and 0.001 (n -2) becomes "0.", two
        // zeros and "1". Anything else, such as 1e21 with n 22 or 1.5e-7 with n -6, takes the
        // exponent form.
        if (k <= n && n <= 21)
            text = digits + new string('0', n - k);
        else if (0 < n && n <= 21)
            text = digits[..n] + "." + digits[n..];
        else if (-6 < n && n <= 0)
            text = "0." + new string('0', -n) + digits;
        else
        {
            // e is the exponent for one digit before the point: n -6 gives e -7, so 1.5e-7 prints
            // as "1.5e-7", and n 22 gives "1e+21".
            int e = n - 1;
            string mantissa = k == 1 ? digits : digits[..1] + "." + digits[1..];
            text = mantissa + "e" + (e < 0 ? "-" : "+") + Math.Abs(e).ToString(CultureInfo.InvariantCulture);
        }

        return negative ? "-" + text : text;
    }
}
