/*
 * Masks personal and secret values in log text. The single-value helpers each shorten or hide one
 * kind of value. Sanitize runs a whole line through four regex replacements in a fixed order and
 * hands each URL it finds to RedactUrl. RedactUrl rewrites only the query part of a URL and checks
 * each parameter name against a case-insensitive list.
 */
using System.Text.RegularExpressions;

namespace IxveLor.Infrastructure.Logging;

/// <summary>
/// Маскирование конфиденциальных данных для текстовых журналов.
/// </summary>
public static class LogMasking
{
    private const string RedactedQueryValue = "***";

    // Имена query-параметров, значения которых вырезаются из URL.
    private static readonly string[] SensitiveQueryParamNames =
    [
        "productKey", "machineFingerprint", "token", "refreshToken", "key",
        "X-Amz-Signature", "X-Amz-Credential", "X-Amz-Security-Token", "Signature", "AWSAccessKeyId",
    ];

    private static readonly Regex EmailPattern = new(
        @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex ProductKeyPattern = new(
        @"GG-[A-Za-z0-9]{4}-[A-Za-z0-9]{4}-[A-Za-z0-9]{4}-[A-Za-z0-9]{4}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Префикс `C:\Users\` сохраняется, имя пользователя маскируется.
    private static readonly Regex UserProfilePathPattern = new(
        @"([A-Za-z]:\\Users\\)[^\\/:*?""<>|]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Takes everything up to the next whitespace, so trailing punctuation such as a closing
    /// bracket becomes part of the URL passed to RedactUrl.
    /// </summary>
    private static readonly Regex UrlPattern = new(
        @"https?://\S+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string MaskProductKey(string productKey)
    {
        if (string.IsNullOrEmpty(productKey) || productKey.Length < 8)
        {
            return "****";
        }

        // Keys under 8 characters get the fixed mask, because 4 characters from each end would
        // show all of them; "ABCDEFGHIJ" gives "ABCD...GHIJ".
        return productKey[..4] + "..." + productKey[^4..];
    }

    public static string MaskFingerprint(string fingerprint)
    {
        if (string.IsNullOrEmpty(fingerprint) || fingerprint.Length < 16)
        {
            return fingerprint;
        }

        // Values under 16 characters come back as given; longer ones keep 8 characters at each
        // end, so a 40-character value becomes 19 characters.
        return fingerprint[..8] + "..." + fingerprint[^8..];
    }

    public static string MaskEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return "(empty)";
        }

        var atIndex = email.IndexOf('@');
        // An index of 0 means nothing before '@', and -1 means no '@'; both cases give the bare
        // mask.
        if (atIndex <= 0)
        {
            return RedactedQueryValue;
        }

        var local = email[..atIndex];
        var domain = email[(atIndex + 1)..];
        if (local.Length > 1)
        {
            return $"{local[0]}***@{domain}";
        }

        return $"***@{domain}";
    }

    public static string MaskId(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return id;
        }

        // Ids longer than 8 characters keep their first 8 plus an ellipsis; null and empty come
        // back as they came.
        return id.Length > 8 ? id[..8] + "…" : id;
    }

    /// <summary>
    /// Маскирование строки журнала: почта, ключ продукта, путь профиля Windows, URL с секретными query-параметрами.
    /// </summary>
    public static string Sanitize(string line)
    {
        if (string.IsNullOrEmpty(line))
        {
            return line ?? string.Empty;
        }

        // Emails and product keys are masked before URLs are parsed, so one inside a query string
        // is already replaced; the profile-path pass runs last, over text that is already
        // redacted.
        var masked = EmailPattern.Replace(line, "***@***");
        masked = ProductKeyPattern.Replace(masked, "GG-****-****-****-****");
        masked = UrlPattern.Replace(masked, match => RedactUrl(match.Value));
        masked = UserProfilePathPattern.Replace(masked, match => match.Groups[1].Value + RedactedQueryValue);
        return masked;
    }

    /// <summary>
    /// Вырезание значений секретных query-параметров (<see cref="SensitiveQueryParamNames"/>) из URL.
    /// Путь и фрагмент сохраняются; при ошибке разбора строка возвращается без изменений.
    /// </summary>
    public static string RedactUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return url ?? string.Empty;
        }

        try
        {
            var question = url.IndexOf('?');
            if (question < 0)
            {
                return url;
            }

            var prefix = url[..(question + 1)];
            var tail = url[(question + 1)..];
            // Only the text between '?' and the first '#' is treated as the query; the fragment is
            // copied verbatim.
            var hash = tail.IndexOf('#');
            string queryPart;
            string suffix;
            if (hash >= 0)
            {
                queryPart = tail[..hash];
                suffix = tail[hash..];
            }
            else
            {
                queryPart = tail;
                suffix = string.Empty;
            }

            if (queryPart.Length == 0)
            {
                return url;
            }

            // Split keeps empty entries, so "a=1&&b=2" is rebuilt with the same doubled '&'.
            var entries = queryPart.Split('&');
            var rebuilt = new System.Text.StringBuilder();
            for (var i = 0; i < entries.Length; i++)
            {
                if (i > 0)
                {
                    rebuilt.Append('&');
                }

                var entry = entries[i];
                var eq = entry.IndexOf('=');
                if (eq < 0)
                {
                    rebuilt.Append(entry);
                    continue;
                }

                var name = entry[..eq];
                // Only the value is replaced: "?token=abc&page=2#top" becomes
                // "?token=***&page=2#top".
                if (IsSensitiveParamName(name))
                {
                    rebuilt.Append(name).Append('=').Append(RedactedQueryValue);
                }
                else
                {
                    rebuilt.Append(entry);
                }
            }

            return prefix + rebuilt + suffix;
        }
        catch
        {
            return url ?? string.Empty;
        }
    }

    private static bool IsSensitiveParamName(string name)
    {
        // Имена параметров сравниваются без учёта регистра.
        foreach (var sensitive in SensitiveQueryParamNames)
        {
            if (string.Equals(name, sensitive, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
