using System.Security.Cryptography;
using System.Text;

namespace IxveLor.Infrastructure.Diagnostics;

/// <summary>
/// Identical-bug detection for the panel's signals, with the ingredients the plug-in uses: the
/// signal kind, the exception type, the trimmed stack, the product key, the build's major.minor
/// and, when one is given, a discriminator. Never a message.
/// </summary>
public static class SignalFingerprint
{
    private const int MaxStackFrames = 5;

    private const char IngredientSeparator = '\u001F';

    public static string Compute(string kind, string? exceptionType, string? stackTrace, string? productKey, string? build, string? discriminator = null)
    {
        var ingredients = new List<string>
        {
            kind ?? string.Empty,
            exceptionType ?? string.Empty,
            TrimStackTrace(stackTrace),
            productKey ?? string.Empty,
            MajorMinor(build),
        };

        // An empty discriminator hashes the same as none.
        if (!string.IsNullOrEmpty(discriminator))
        {
            ingredients.Add(discriminator);
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(IngredientSeparator, ingredients)));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// What keeps two signals of one kind and exception apart: the call site, the route and the
    /// server's answer; <c>null</c> when the draft names none of them.
    /// </summary>
    public static string? Discriminator(SignalDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var parts = new[]
        {
            draft.CallSite,
            draft.Method,
            draft.Route,
            draft.StatusCode?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            draft.ErrorCode,
        };

        return parts.All(string.IsNullOrEmpty)
            ? null
            : string.Join(IngredientSeparator, parts.Select(static part => part ?? string.Empty));
    }

    /// <summary>The first frames reduced to their method names, so line numbers and paths do not split one bug.</summary>
    private static string TrimStackTrace(string? stackTrace)
    {
        if (string.IsNullOrWhiteSpace(stackTrace))
        {
            return string.Empty;
        }

        var frames = stackTrace.Split('\n')
            .Select(static line => line.Trim())
            .Where(static line => line.Length > 0)
            .Select(CleanFrame)
            .Where(static frame => frame.Length > 0)
            .Take(MaxStackFrames);

        return string.Join('\n', frames);
    }

    private static string CleanFrame(string line)
    {
        var frame = line.StartsWith("at ", StringComparison.Ordinal) ? line[3..] : line;
        var cut = frame.IndexOf('(');
        return (cut > 0 ? frame[..cut] : frame).Trim();
    }

    private static string MajorMinor(string? build)
    {
        if (string.IsNullOrWhiteSpace(build))
        {
            return string.Empty;
        }

        var parts = build.Split('.');
        return parts.Length < 2 ? build : parts[0] + "." + parts[1];
    }
}
