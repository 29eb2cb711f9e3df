using System.Security.Cryptography;
using System.Text;

namespace IxveLor.Contracts.Legal;

public enum AgreementBlockKind
{
    Paragraph = 0,
    Heading1,
    Heading2,
    Heading3,
    Bullet,
}

/// <summary>One block of an agreement text: a heading, a bullet item or a paragraph.</summary>
public sealed record AgreementTextBlock(AgreementBlockKind Kind, string Text);

/// <summary>
/// Agreement texts as panel and service share them: the markdown subset they are written in, the
/// fingerprint that identifies a text, and the telemetry words of an acceptance.
/// </summary>
public static class AgreementText
{
    /// <summary>Telemetry choice sent with an acceptance.</summary>
    public const string TelemetryChoiceGranted = "Granted";
    public const string TelemetryChoiceDeclined = "Declined";

    /// <summary>Telemetry state of a studio as the service reports it.</summary>
    public const string TelemetryStateNotAsked = "NotAsked";
    public const string TelemetryStateGranted = "Granted";
    public const string TelemetryStateRevoked = "Revoked";

    /// <summary>Lowercase hex SHA-256 of the text's UTF-8 bytes, exactly as given.</summary>
    public static string Fingerprint(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>
    /// A declared fingerprint in the form <see cref="Fingerprint"/> gives (trimmed, lowercase), or
    /// null when it is missing or not 64 hex digits.
    /// </summary>
    public static string? NormalizeFingerprint(string? fingerprint)
    {
        if (string.IsNullOrWhiteSpace(fingerprint))
            return null;

        string value = fingerprint.Trim().ToLowerInvariant();
        return value.Length == 64 && value.All(Uri.IsHexDigit) ? value : null;
    }

    /// <summary>
    /// Splits markdown into blocks: "#", "##", "###" headings, "- " or "* " bullets, and paragraphs
    /// of consecutive plain lines (joined by a space) separated by blank lines.
    /// </summary>
    public static IReadOnlyList<AgreementTextBlock> Parse(string markdown)
    {
        ArgumentNullException.ThrowIfNull(markdown);

        var blocks = new List<AgreementTextBlock>();
        var paragraph = new List<string>();

        void Flush()
        {
            if (paragraph.Count > 0)
            {
                blocks.Add(new AgreementTextBlock(AgreementBlockKind.Paragraph, string.Join(" ", paragraph)));
                paragraph.Clear();
            }
        }

        foreach (string raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0)
            {
                Flush();
                continue;
            }

            AgreementBlockKind? kind =
                line.StartsWith("### ", StringComparison.Ordinal) ? AgreementBlockKind.Heading3 :
                line.StartsWith("## ", StringComparison.Ordinal) ? AgreementBlockKind.Heading2 :
                line.StartsWith("# ", StringComparison.Ordinal) ? AgreementBlockKind.Heading1 :
                line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal) ? AgreementBlockKind.Bullet :
                null;

            if (kind is null)
            {
                paragraph.Add(line);
                continue;
            }

            Flush();
            blocks.Add(new AgreementTextBlock(kind.Value, line[(line.IndexOf(' ') + 1)..].Trim()));
        }

        Flush();
        return blocks;
    }
}
