/*
 * Turns markdown text into WPF content: either a StackPanel of TextBlocks and CheckBoxes, or a
 * FlowDocument of Paragraphs and Lists. Both renderers split the text into lines and try each line
 * against the header, checkbox and bullet patterns in that order. A line that matches none of them
 * becomes a plain paragraph. The remaining text of each line then goes to AddInlinesToCollection,
 * which handles bold, italic and code spans. Only the StackPanel renderer makes live checkboxes.
 * It reports a toggle with the line index, and ToggleCheckbox uses that same index to flip the
 * marker in the source text.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace WelriLor.Helpers;

public static partial class MarkdownRenderer
{
    /// <summary>
    /// Needs whitespace after the hashes, so "#Title" is a plain paragraph, and seven or more
    /// hashes never match.
    /// </summary>
    [GeneratedRegex(@"^(#{1,6})\s+(.+)$")]
    private static partial Regex HeaderRegex();

    /// <summary>
    /// Accepts only a dash, then a space, x or X inside the brackets; a star-led "* [ ] x" line
    /// falls through to the bullet pattern instead.
    /// </summary>
    [GeneratedRegex(@"^-\s+\[([ xX])\]\s+(.+)$")]
    private static partial Regex CheckboxRegex();

    [GeneratedRegex(@"^[-*]\s+(.+)$")]
    private static partial Regex BulletRegex();

    [GeneratedRegex(@"\*\*(.+?)\*\*")]
    private static partial Regex BoldRegex();

    /// <summary>
    /// The lookarounds mean a star that touches another star never opens or closes an italic span,
    /// so the two stars of a bold pair are not read as italic.
    /// </summary>
    [GeneratedRegex(@"(?<!\*)\*(?!\*)(.+?)(?<!\*)\*(?!\*)")]
    private static partial Regex ItalicStarRegex();

    /// <summary>
    /// Same rule for underscores, so "__x__" is neither italic nor bold and stays literal.
    /// </summary>
    [GeneratedRegex(@"(?<!_)_(?!_)(.+?)(?<!_)_(?!_)")]
    private static partial Regex ItalicUnderRegex();

    /// <summary>
    /// Lazy match: "`a` and `b`" gives two code spans, not one span running from the first backtick
    /// to the last.
    /// </summary>
    [GeneratedRegex(@"`(.+?)`")]
    private static partial Regex InlineCodeRegex();

    /// <summary>
    /// Parses markdown text and renders it as a WPF StackPanel with rich formatting.
    /// Supports: headers (#-######), bold, italic, checkboxes (- [ ] / - [x]),
    /// bullet lists and inline code.
    /// </summary>
    public static StackPanel RenderToStackPanel(string markdown, double baseFontSize = 14, Brush? foreground = null, Action<int, bool>? onCheckToggled = null)
    {
        // Null falls back to white; the brush is set on each element and Run below rather than
        // inherited from the panel.
        foreground ??= Brushes.White;
        var panel = new StackPanel { Orientation = Orientation.Vertical };

        if (string.IsNullOrWhiteSpace(markdown))
            return panel;

        // CRLF is folded to LF before splitting so no stray carriage return ends up in rendered
        // text, and each index i is the same line number that ToggleCheckbox computes.
        var lines = markdown.Replace("\r\n", "\n").Split('\n');

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];

            // A blank line becomes a spacer half the base font size tall (7 for the default 14),
            // so several blank lines stack into a larger gap.
            if (string.IsNullOrWhiteSpace(line))
            {
                // Empty line = spacing
                panel.Children.Add(new Border { Height = baseFontSize * 0.5 });
                continue;
            }

            // Headers
            var headerMatch = HeaderRegex().Match(line);
            if (headerMatch.Success)
            {
                var level = headerMatch.Groups[1].Value.Length;
                var text = headerMatch.Groups[2].Value;
                // With the default 14, # gives 28, ## 22.4, ### 18.9 and #### 16.1, while #####
                // and ###### stay at 14 and differ from body text only by bold and margins.
                var scale = level switch { 1 => 2.0, 2 => 1.6, 3 => 1.35, 4 => 1.15, _ => 1.0 };
                var tb = new TextBlock
                {
                    FontSize = baseFontSize * scale,
                    FontWeight = FontWeights.Bold,
                    Foreground = foreground,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, baseFontSize * 0.4, 0, baseFontSize * 0.2)
                };
                ApplyInlineFormatting(tb.Inlines, text, foreground);
                panel.Children.Add(tb);
                continue;
            }

            // Checkboxes
            var checkMatch = CheckboxRegex().Match(line);
            // Tested before bullets because "- [ ] task" also matches the bullet pattern and would
            // otherwise lose its box.
            if (checkMatch.Success)
            {
                var isChecked = checkMatch.Groups[1].Value.Equals("x", StringComparison.OrdinalIgnoreCase);
                var labelText = checkMatch.Groups[2].Value;

                var checkBox = new CheckBox
                {
                    IsChecked = isChecked,
                    Foreground = foreground,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(baseFontSize, 2, 0, 2),
                    Tag = i // line index for toggle
                };

                var contentTb = new TextBlock
                {
                    FontSize = baseFontSize,
                    Foreground = foreground,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };
                ApplyInlineFormatting(contentTb.Inlines, labelText, foreground);
                // Checked items are struck through and dimmed to 60% opacity; this styling is set
                // once at render time and is not changed by later clicks.
                if (isChecked)
                {
                    contentTb.TextDecorations = TextDecorations.Strikethrough;
                    contentTb.Opacity = 0.6;
                }
                checkBox.Content = contentTb;

                // Handlers are attached only after IsChecked was set in the initializer, so
                // building the box fires no callback; without a callback the box still toggles
                // visually but nothing is reported.
                if (onCheckToggled is not null)
                {
                    // A for-loop variable is shared across iterations, so it is copied to a local
                    // to make each lambda report its own line.
                    int capturedIndex = i;
                    checkBox.Checked += (_, _) => onCheckToggled(capturedIndex, true);
                    checkBox.Unchecked += (_, _) => onCheckToggled(capturedIndex, false);
                }

                panel.Children.Add(checkBox);
                continue;
            }

            // Bullets
            var bulletMatch = BulletRegex().Match(line);
            if (bulletMatch.Success)
            {
                var bulletText = bulletMatch.Groups[1].Value;
                var bulletPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(baseFontSize, 2, 0, 2)
                };
                bulletPanel.Children.Add(new TextBlock
                {
                    Text = "•  ",
                    FontSize = baseFontSize,
                    Foreground = foreground,
                    VerticalAlignment = VerticalAlignment.Top
                });
                var contentTb = new TextBlock
                {
                    FontSize = baseFontSize,
                    Foreground = foreground,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Top
                };
                ApplyInlineFormatting(contentTb.Inlines, bulletText, foreground);
                bulletPanel.Children.Add(contentTb);
                panel.Children.Add(bulletPanel);
                continue;
            }

            // Normal paragraph text with inline formatting
            var tbPara = new TextBlock
            {
                FontSize = baseFontSize,
                Foreground = foreground,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 2)
            };
            // Any line not caught above, such as "#Title" or a numbered-list line, is shown as-is
            // with only inline formatting applied.
            ApplyInlineFormatting(tbPara.Inlines, line, foreground);
            panel.Children.Add(tbPara);
        }

        return panel;
    }

    /// <summary>
    /// Renders markdown to a FlowDocument.
    /// </summary>
    public static FlowDocument RenderToFlowDocument(string markdown, double baseFontSize = 14, Brush? foreground = null)
    {
        // The brush and base size are also set on the document, so list markers and the checkbox
        // glyph Run, which set no foreground, inherit them.
        foreground ??= Brushes.White;
        var doc = new FlowDocument
        {
            FontSize = baseFontSize,
            Foreground = foreground,
            PagePadding = new Thickness(0)
        };

        if (string.IsNullOrWhiteSpace(markdown))
            return doc;

        var lines = markdown.Replace("\r\n", "\n").Split('\n');

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                // A blank line is an empty Paragraph with fixed 4-unit margins, unlike the
                // font-relative spacer of the StackPanel renderer.
                doc.Blocks.Add(new Paragraph { Margin = new Thickness(0, 4, 0, 4) });
                continue;
            }

            // Headers
            var headerMatch = HeaderRegex().Match(line);
            if (headerMatch.Success)
            {
                var level = headerMatch.Groups[1].Value.Length;
                var text = headerMatch.Groups[2].Value;
                // Same scale table as the StackPanel renderer, but the margins here are fixed
                // rather than scaled by the font size.
                var scale = level switch { 1 => 2.0, 2 => 1.6, 3 => 1.35, 4 => 1.15, _ => 1.0 };
                var para = new Paragraph
                {
                    FontSize = baseFontSize * scale,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 8, 0, 4)
                };
                AddInlinesToCollection(para.Inlines, text, foreground);
                doc.Blocks.Add(para);
                continue;
            }

            // Checkboxes
            var checkMatch = CheckboxRegex().Match(line);
            if (checkMatch.Success)
            {
                var isChecked = checkMatch.Groups[1].Value.Equals("x", StringComparison.OrdinalIgnoreCase);
                var labelText = checkMatch.Groups[2].Value;
                var para = new Paragraph { Margin = new Thickness(16, 2, 0, 2) };
                // The box is only a glyph: this renderer takes no callback, so its checkboxes
                // cannot be toggled.
                para.Inlines.Add(new Run(isChecked ? "☑ " : "☐ ") { FontSize = baseFontSize });
                AddInlinesToCollection(para.Inlines, labelText, foreground);
                // Strikethrough is set on the whole paragraph, so it covers the glyph as well as
                // the label.
                if (isChecked)
                    para.TextDecorations = TextDecorations.Strikethrough;
                doc.Blocks.Add(para);
                continue;
            }

            // Bullets
            var bulletMatch = BulletRegex().Match(line);
            if (bulletMatch.Success)
            {
                var bulletText = bulletMatch.Groups[1].Value;
                // Each bullet line gets its own one-item List, so consecutive bullets form
                // separate lists rather than one.
                var list = new List { MarkerStyle = TextMarkerStyle.Disc, Margin = new Thickness(16, 0, 0, 0), Padding = new Thickness(0) };
                var listItem = new ListItem();
                var para = new Paragraph();
                AddInlinesToCollection(para.Inlines, bulletText, foreground);
                listItem.Blocks.Add(para);
                list.ListItems.Add(listItem);
                doc.Blocks.Add(list);
                continue;
            }

            // Normal text
            var paraNormal = new Paragraph { Margin = new Thickness(0, 2, 0, 2) };
            AddInlinesToCollection(paraNormal.Inlines, line, foreground);
            doc.Blocks.Add(paraNormal);
        }

        return doc;
    }

    /// <summary>
    /// Applies inline markdown formatting (bold, italic, code) to a TextBlock's Inlines collection.
    /// </summary>
    private static void ApplyInlineFormatting(InlineCollection inlines, string text, Brush foreground)
    {
        AddInlinesToCollection(inlines, text, foreground);
    }

    /// <summary>
    /// Parses inline markdown (bold, italic, code) and adds Inline elements to the collection.
    /// </summary>
    private static void AddInlinesToCollection(InlineCollection inlines, string text, Brush foreground)
    {
        // Collect inline elements in order: bold, italic, code
        var parts = new List<(int Start, int Length, string Content, InlineStyle Style)>();

        // Bold spans
        foreach (Match m in BoldRegex().Matches(text))
            parts.Add((m.Index, m.Length, m.Groups[1].Value, InlineStyle.Bold));

        // A star italic is skipped when it starts inside a bold span; only the start index is
        // checked, and any other overlap is left to the filter below.
        foreach (Match m in ItalicStarRegex().Matches(text))
        {
            // Don't match if it's part of a bold match
            if (!parts.Any(p => p.Style == InlineStyle.Bold && m.Index >= p.Start && m.Index < p.Start + p.Length))
                parts.Add((m.Index, m.Length, m.Groups[1].Value, InlineStyle.Italic));
        }

        // Underscore italics and code spans get no such check; their overlaps are settled by the
        // filter below.
        foreach (Match m in ItalicUnderRegex().Matches(text))
            parts.Add((m.Index, m.Length, m.Groups[1].Value, InlineStyle.Italic));

        foreach (Match m in InlineCodeRegex().Matches(text))
            parts.Add((m.Index, m.Length, m.Groups[1].Value, InlineStyle.Code));

        // Sort by position
        parts = parts.OrderBy(p => p.Start).ToList();

        // Remove overlapping parts
        var filtered = new List<(int Start, int Length, string Content, InlineStyle Style)>();
        // A span is kept only if it starts at or after the end of the last kept span. OrderBy is
        // stable, so at equal starts the style collected first wins: bold, then italic, then code.
        // For example, "`**x**`" keeps the code span at 0 and drops the bold at 1, so the code
        // shows **x** literally.
        int lastEnd = 0;
        foreach (var part in parts)
        {
            if (part.Start >= lastEnd)
            {
                filtered.Add(part);
                lastEnd = part.Start + part.Length;
            }
        }

        // Build inlines
        int pos = 0;
        // Emits the plain text between kept spans, then each span's content as one Run, so markers
        // nested inside a span stay literal. For "a **b** `c`" the output is Run "a ", Bold "b"
        // (start 2, length 5), Run " ", then code "c".
        foreach (var part in filtered)
        {
            if (part.Start > pos)
                inlines.Add(new Run(text[pos..part.Start]) { Foreground = foreground });

            switch (part.Style)
            {
                case InlineStyle.Bold:
                    inlines.Add(new Bold(new Run(part.Content) { Foreground = foreground }));
                    break;
                case InlineStyle.Italic:
                    inlines.Add(new Italic(new Run(part.Content) { Foreground = foreground }));
                    break;
                case InlineStyle.Code:
                    // Monospace fallback list, with a black background at alpha 30 of 255 that
                    // gives a faint tint over what lies beneath.
                    inlines.Add(new Run(part.Content)
                    {
                        FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New"),
                        Background = new SolidColorBrush(Color.FromArgb(30, 0, 0, 0)),
                        Foreground = foreground
                    });
                    break;
            }

            pos = part.Start + part.Length;
        }

        // Emits trailing plain text; when no span matched, this is the whole line as a single Run.
        if (pos < text.Length)
            inlines.Add(new Run(text[pos..]) { Foreground = foreground });
    }

    /// <summary>
    /// Toggles a checkbox at a specific line in the markdown text.
    /// Returns the modified markdown string.
    /// </summary>
    public static string ToggleCheckbox(string markdown, int lineIndex)
    {
        // Splits exactly as the renderers do, so lineIndex names the same line the CheckBox
        // callback reported.
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        // An out-of-range index returns the input untouched, original line endings included.
        if (lineIndex < 0 || lineIndex >= lines.Length)
            return markdown;

        // CheckboxRegex allows several spaces or a tab after the dash, so that gap is written as one
        // space before the markers below are looked for.
        var line = Regex.Replace(lines[lineIndex], @"^-\s+\[", "- [");
        // Replace changes every occurrence of the marker on the line, not just the leading one; a
        // line with no marker keeps its original spacing because the normalised copy is never
        // written back.
        if (line.Contains("- [ ]"))
            lines[lineIndex] = line.Replace("- [ ]", "- [x]");
        else if (line.Contains("- [x]"))
            lines[lineIndex] = line.Replace("- [x]", "- [ ]");
        else if (line.Contains("- [X]"))
            lines[lineIndex] = line.Replace("- [X]", "- [ ]");

        // Rejoins with LF, so CRLF input comes back with LF line endings.
        return string.Join("\n", lines);
    }

    private enum InlineStyle { Bold, Italic, Code }
}
