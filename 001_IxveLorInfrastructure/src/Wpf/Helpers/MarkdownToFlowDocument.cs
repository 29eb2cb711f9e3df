/*
 * Converts markdown text into a WPF FlowDocument one line at a time. Convert sorts each line into
 * a heading, bullet, horizontal rule, blank line or plain text. Consecutive plain lines build up
 * in one open paragraph. FlushParagraph adds that paragraph to the document when a block line, a
 * blank line or the end of input is reached. AppendInline splits a line into styled runs: code
 * spans first, then bold, then italic, skipping any match that overlaps an earlier one. It then
 * fills the gaps with plain runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace IxveLor.Infrastructure.Wpf.Helpers
{
    /// <summary>
    /// Lightweight markdown → FlowDocument converter (no external dependencies).
    /// Supports: headings (#/##/###), bold (**), italic (*), inline code (`),
    /// bullet lists (- / *), and line breaks.
    /// </summary>
    public static class MarkdownToFlowDocument
    {
        /// <summary>
        /// The match is lazy, so "**a** and **b**" gives two bold spans instead of one span running
        /// from the first pair to the last.
        /// </summary>
        private static readonly Regex BoldRegex = new(@"\*\*(.+?)\*\*", RegexOptions.Compiled);
        /// <summary>
        /// The lookarounds stop a single asterisk from pairing with half of a "**". For example,
        /// "*x*" captures x, but "**x**" finds no italic match.
        /// </summary>
        private static readonly Regex ItalicRegex = new(@"(?<!\*)\*(?!\*)(.+?)(?<!\*)\*(?!\*)", RegexOptions.Compiled);
        /// <summary>
        /// The content must be at least one non-backtick character, so an empty pair "``" stays
        /// plain text.
        /// </summary>
        private static readonly Regex CodeRegex = new(@"`([^`]+)`", RegexOptions.Compiled);

        /// <summary>
        /// Null or empty input returns the empty document, which already has its padding and font
        /// size set.
        /// </summary>
        public static FlowDocument Convert(string markdown)
        {
            var doc = new FlowDocument
            {
                PagePadding = new Thickness(8),
                FontSize = 12,
            };

            if (string.IsNullOrEmpty(markdown))
                return doc;

            // CRLF is folded to LF before splitting, so lines from Windows text carry no trailing
            // '\r'.
            var lines = markdown.Replace("\r\n", "\n").Split('\n');
            Paragraph? currentParagraph = null;

            foreach (var rawLine in lines)
            {
                // Each heading closes any open paragraph first, so text before it is not merged
                // with text after it. The marker and its space are sliced off, and heading text
                // gets no inline formatting.
                if (rawLine.StartsWith("### ", StringComparison.Ordinal))
                {
                    FlushParagraph(doc, ref currentParagraph);
                    var heading = new Paragraph(new Run(rawLine[4..])
                    {
                        FontSize = 13,
                        FontWeight = FontWeights.SemiBold,
                    });
                    heading.Margin = new Thickness(0, 6, 0, 2);
                    doc.Blocks.Add(heading);
                }
                else if (rawLine.StartsWith("## ", StringComparison.Ordinal))
                {
                    FlushParagraph(doc, ref currentParagraph);
                    var heading = new Paragraph(new Run(rawLine[3..])
                    {
                        FontSize = 15,
                        FontWeight = FontWeights.SemiBold,
                    });
                    heading.Margin = new Thickness(0, 6, 0, 2);
                    doc.Blocks.Add(heading);
                }
                else if (rawLine.StartsWith("# ", StringComparison.Ordinal))
                {
                    FlushParagraph(doc, ref currentParagraph);
                    var heading = new Paragraph(new Run(rawLine[2..])
                    {
                        FontSize = 17,
                        FontWeight = FontWeights.SemiBold,
                    });
                    heading.Margin = new Thickness(0, 6, 0, 2);
                    doc.Blocks.Add(heading);
                }
                else if (rawLine.StartsWith("- ", StringComparison.Ordinal) || rawLine.StartsWith("* ", StringComparison.Ordinal))
                {
                    FlushParagraph(doc, ref currentParagraph);
                    var bullet = new Paragraph(new Run("•  "));
                    bullet.Margin = new Thickness(12, 0, 0, 2);
                    var para = bullet;
                    AppendInline(para.Inlines, rawLine[2..]);
                    doc.Blocks.Add(para);
                }
                else if (rawLine.TrimStart().StartsWith("---", StringComparison.Ordinal) &&
                         rawLine.Trim().All(c => c == '-'))
                {
                    FlushParagraph(doc, ref currentParagraph);
                    // horizontal rule
                    var rule = new Paragraph();
                    rule.BorderBrush = Brushes.Gray;
                    rule.BorderThickness = new Thickness(0, 0, 0, 1);
                    rule.Margin = new Thickness(0, 4, 0, 4);
                    doc.Blocks.Add(rule);
                }
                else if (string.IsNullOrWhiteSpace(rawLine))
                {
                    // Runs of blank lines add nothing extra, because flushing when no paragraph is
                    // open does nothing.
                    FlushParagraph(doc, ref currentParagraph);
                }
                else
                {
                    // The paragraph is created on the first plain line after a flush.
                    if (currentParagraph is null)
                    {
                        currentParagraph = new Paragraph();
                        currentParagraph.Margin = new Thickness(0, 0, 0, 4);
                    }
                    // Later lines in the same paragraph are separated by a LineBreak. So "a\nb"
                    // shows as two lines in one paragraph, and the first line gets no leading
                    // break.
                    if (currentParagraph.Inlines.Count > 0)
                        currentParagraph.Inlines.Add(new LineBreak());
                    AppendInline(currentParagraph.Inlines, rawLine);
                }
            }

            // Without this final flush, trailing plain text with no blank line after it would be
            // lost.
            FlushParagraph(doc, ref currentParagraph);
            return doc;
        }

        /// <summary>
        /// The paragraph is passed by ref so the caller's variable is reset to null, and the next
        /// plain line then starts a fresh paragraph.
        /// </summary>
        private static void FlushParagraph(FlowDocument doc, ref Paragraph? paragraph)
        {
            if (paragraph is not null)
            {
                doc.Blocks.Add(paragraph);
                paragraph = null;
            }
        }

        private static void AppendInline(InlineCollection inlines, string text)
        {
            var ranges = new List<(int Start, int End, Inline Element)>();
            // Code spans are collected first, so asterisks inside backticks are never read as bold
            // or italic. Code text is shown bold and italic.
            foreach (Match match in CodeRegex.Matches(text))
            {
                ranges.Add((match.Index, match.Index + match.Length,
                    new Run(match.Groups[1].Value)
                    {
                        FontWeight = FontWeights.Bold,
                        FontStyle = FontStyles.Italic,
                    }));
            }
            foreach (Match match in BoldRegex.Matches(text))
            {
                // A bold match that overlaps a code span is skipped and keeps its asterisks as
                // literal text.
                if (IsCovered(ranges, match.Index, match.Index + match.Length))
                    continue;
                ranges.Add((match.Index, match.Index + match.Length,
                    new Run(match.Groups[1].Value)
                    {
                        FontWeight = FontWeights.Bold,
                    }));
            }
            foreach (Match match in ItalicRegex.Matches(text))
            {
                if (IsCovered(ranges, match.Index, match.Index + match.Length))
                    continue;
                ranges.Add((match.Index, match.Index + match.Length,
                    new Run(match.Groups[1].Value)
                    {
                        FontStyle = FontStyles.Italic,
                    }));
            }

            // Ranges are added pass by pass and never overlap, so sorting by start lets one
            // forward walk place them. For "a **b** `c`", bold covers 2..7 and code covers 8..11.
            // The output is "a ", bold "b", " ", code "c".
            ranges.Sort((a, b) => a.Start.CompareTo(b.Start));
            int pos = 0;
            foreach (var range in ranges)
            {
                // Plain text between the previous range and this one becomes an unstyled run.
                if (range.Start > pos)
                    inlines.Add(new Run(text[pos..range.Start]));
                inlines.Add(range.Element);
                pos = range.End;
            }
            // Text after the last range, or the whole line when there are no ranges, is added as
            // plain text.
            if (pos < text.Length)
                inlines.Add(new Run(text[pos..]));
        }

        /// <summary>
        /// This is a half-open interval test: ranges that only touch, where one's end equals the
        /// other's start, do not count as overlapping.
        /// </summary>
        private static bool IsCovered(
            List<(int Start, int End, Inline Element)> ranges,
            int start, int end)
        {
            foreach (var (rangeStart, rangeEnd, _) in ranges)
            {
                if (start < rangeEnd && end > rangeStart)
                    return true;
            }
            return false;
        }
    }
}
