/*
 * Turns agreement markdown into a themed WPF FlowDocument. An optional title paragraph comes
 * first, then one block for each item returned by AgreementText.Parse. Headings become semibold
 * runs at fixed sizes. Bullets become indented paragraphs that start with a bullet glyph, and
 * every other kind becomes a plain paragraph. Bullet and body text go through AppendWithBold,
 * which turns double-asterisk spans into bold runs. Foreground and background come from theme
 * resource keys rather than fixed colours.
 */
using IxveLor.Contracts.Legal;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace IxveLor.Infrastructure.Wpf.Helpers;

public static class AgreementFlowDocument
{
    public const string PanelFontFamilyName = "Segoe UI";

    public static FlowDocument Build(string title, string markdown)
    {
        // Only markdown is required; a null, empty or whitespace title simply produces no title
        // paragraph.
        ArgumentNullException.ThrowIfNull(markdown);

        var document = new FlowDocument
        {
            PagePadding = new Thickness(12),
            FontSize = 13,
            FontFamily = new FontFamily(PanelFontFamilyName),
            TextAlignment = TextAlignment.Left,
        };

        // SetResourceReference works like a DynamicResource, so swapping the theme resources
        // recolours an already built document without rebuilding it.
        document.SetResourceReference(FlowDocument.ForegroundProperty, ColorTokens.TextPrimaryBrushKey);
        document.SetResourceReference(FlowDocument.BackgroundProperty, ColorTokens.ThemeDialogBgBrushKey);

        if (!string.IsNullOrWhiteSpace(title))
        {
            // The title matches Heading2's size of 15 but has no top margin and an 8 DIP bottom
            // margin.
            document.Blocks.Add(CreateStyledParagraph(title, 15, new Thickness(0, 0, 0, 8)));
        }

        foreach (AgreementTextBlock block in AgreementText.Parse(markdown))
        {
            switch (block.Kind)
            {
                case AgreementBlockKind.Heading1:
                    document.Blocks.Add(CreateStyledParagraph(block.Text, 18, new Thickness(0, 8, 0, 4)));
                    break;
                case AgreementBlockKind.Heading2:
                    document.Blocks.Add(CreateStyledParagraph(block.Text, 15, new Thickness(0, 6, 0, 3)));
                    break;
                case AgreementBlockKind.Heading3:
                    document.Blocks.Add(CreateStyledParagraph(block.Text, 14, new Thickness(0, 6, 0, 2)));
                    break;
                case AgreementBlockKind.Bullet:
                    // The glyph and two spaces form their own leading run, and the 14 DIP left
                    // margin indents the whole paragraph, wrapped lines included.
                    var bullet = new Paragraph(new Run("\u2022  "))
                    {
                        Margin = new Thickness(14, 0, 0, 2),
                    };
                    AppendWithBold(bullet.Inlines, block.Text);
                    document.Blocks.Add(bullet);
                    break;
                // Any kind not matched above, such as plain body text, becomes an unindented
                // paragraph with a 6 DIP bottom margin.
                default:
                    var paragraph = new Paragraph
                    {
                        Margin = new Thickness(0, 0, 0, 6),
                    };
                    AppendWithBold(paragraph.Inlines, block.Text);
                    document.Blocks.Add(paragraph);
                    break;
            }
        }

        return document;
    }

    /// <summary>
    /// Size and SemiBold weight are set on the run, not the paragraph, and no bold parsing happens
    /// here, so asterisks in headings stay literal.
    /// </summary>
    private static Paragraph CreateStyledParagraph(string text, double fontSize, Thickness margin)
    {
        var p = new Paragraph
        {
            Margin = margin,
        };
        p.Inlines.Add(new Run(text)
        {
            FontSize = fontSize,
            FontWeight = FontWeights.SemiBold,
        });
        return p;
    }

    /// <summary>
    /// Walks the matches left to right, adding the plain text between them as normal runs and each
    /// match's inner text as a bold run. For example, "a **b** c" yields runs "a ", bold "b" and "
    /// c". Text with no match becomes one run, and empty text adds nothing.
    /// </summary>
    private static void AppendWithBold(InlineCollection inlines, string text)
    {
        int pos = 0;
        foreach (System.Text.RegularExpressions.Match m in BoldSpan.Matches(text))
        {
            if (m.Index > pos)
            {
                inlines.Add(new Run(text[pos..m.Index]));
            }

            inlines.Add(new Run(m.Groups[1].Value)
            {
                FontWeight = FontWeights.Bold,
            });
            // Moving pos past the whole match drops both pairs of asterisks from the output.
            pos = m.Index + m.Length;
        }

        if (pos < text.Length)
        {
            inlines.Add(new Run(text[pos..]));
        }
    }

    /// <summary>
    /// The lazy .+? stops at the first closing pair, so "**a** and **b**" gives two bold spans, and
    /// an unpaired ** stays literal. Because . does not match a newline, a bold span cannot cross a
    /// line break.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex BoldSpan =
        new(@"\*\*(.+?)\*\*", System.Text.RegularExpressions.RegexOptions.Compiled);
}
