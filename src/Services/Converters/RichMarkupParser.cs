/*
 * Converts Markdown text, HTML text and PDF pages from an extractor into an in-memory RichDocument
 * made of paragraphs, tables, images, rules and page breaks. That model is then written to DOCX
 * with OpenXML or handed to a PDF renderer. The Markdown path scans lines once, picks a block kind
 * per line, and passes inline text to a regex span parser. The HTML path first builds an HtmlNode
 * tree, then walks it while carrying an immutable InlineStyleState from parent to child.
 * Separately, an existing DOCX is exported straight to HTML or Markdown using style, numbering and
 * theme lookups built once per file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocxDrawing = DocumentFormat.OpenXml.Wordprocessing.Drawing;
using DocxInline = DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace TaldeBex.Services.Converters;

/// <summary>
/// Conversores GENERALIZADOS a RichDocument.
///
///   • Markdown (.md) — headings #, listas -/*/+ y numeradas, tablas |, negrita **, cursiva *,
///     tachado ~~, código `, enlaces, blockquote >, reglas horizontales.
///   • HTML     (.html/.htm) — parser estructural basado en árbol simple: bloques (p, div, h1-h6,
///     li, blockquote, pre, table) e inline (b/strong, i/em, u, s, span, a, code, img, br).
///   • PDF      (.pdf) — recibe RichPdfPage[] del extractor (fuentes, tamaño, dimensiones).
///
/// Salidas:
///   • DOCX via OpenXML.
///   • PDF via DocxRichPdfRenderer.
///   • HTML self-contained / Markdown a partir de un .docx existente.
/// </summary>
public static class RichMarkupParser
{
    // ==========================================================================
    //                          MARKDOWN -> RichDocument
    // ==========================================================================

    public static RichDocument ParseMarkdown(string md, string? title = null)
    {
        // The title starts from the caller's value. The first H1 fills it in later only when it is
        // still blank, so a title given by the caller always wins.
        var doc = new RichDocument { Title = title ?? string.Empty };
        if (string.IsNullOrEmpty(md)) return doc;

        // Turns CRLF and lone CR into LF before splitting, so each array entry is one source line
        // with no line-ending characters.
        var lines = md.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        // The index moves only inside the branches, and several branches consume many lines at
        // once (fences, tables, quotes, paragraphs). Any new branch must move i forward, or the
        // loop never ends.
        int i = 0;
        while (i < lines.Length)
        {
            var line = lines[i];
            var trimmed = line.Trim();

            // Blank lines only separate blocks and produce no output themselves.
            if (trimmed.Length == 0) { i++; continue; }

            // Fenced code block: ``` or ~~~
            if (trimmed.StartsWith("```", StringComparison.Ordinal) ||
                trimmed.StartsWith("~~~", StringComparison.Ordinal))
            {
                // The closing line must start with the same three characters that opened the
                // block, so ``` is not closed by ~~~. If no closing line follows, every remaining
                // line becomes code.
                var fence = trimmed.Substring(0, 3);
                i++;
                while (i < lines.Length)
                {
                    var cur = lines[i].Trim();
                    if (cur.StartsWith(fence, StringComparison.Ordinal)) break;

                    // Each code line becomes its own paragraph holding the untrimmed source text,
                    // so indentation inside the block survives. A blank line inside the fence
                    // gives an empty code paragraph.
                    var rp = new RichParagraph { IsCodeBlock = true, BgHexColor = "#F1F5F9" };
                    rp.Spans.Add(new RichSpan
                    {
                        Text = lines[i],
                        IsCode = true,
                        FontFamily = "Consolas",
                        FontSizePt = 9.5,
                        HexColor = "#0F172A"
                    });
                    doc.Blocks.Add(rp);
                    i++;
                }
                if (i < lines.Length) i++; // consume closing fence
                continue;
            }

            // Horizontal Rule: ---, ***, ___
            if (IsHorizontalRule(trimmed))
            {
                doc.Blocks.Add(new RichHorizontalRule());
                i++;
                continue;
            }

            // H1–H6 Headings: # Title
            var headingMatch = Regex.Match(trimmed, @"^(#{1,6})\s+(.+?)\s*#*$");
            if (headingMatch.Success)
            {
                int level = headingMatch.Groups[1].Value.Length;
                string content = headingMatch.Groups[2].Value.Trim();
                // Only the first H1 sets the title, with inline markers removed. For example, "#
                // **Sales** report" gives the title "Sales report" while the heading keeps its
                // bold span.
                if (level == 1 && string.IsNullOrWhiteSpace(doc.Title))
                    doc.Title = StripMdFormatting(content);

                var rp = new RichParagraph { HeadingLevel = level };
                ParseMarkdownInline(content, rp.Spans);
                doc.Blocks.Add(rp);
                i++;
                continue;
            }

            // Tables: | Header | Header |
            if (trimmed.Contains('|') && i + 1 < lines.Length && IsMarkdownTableSeparator(lines[i + 1]))
            {
                var table = new RichTable();
                var headerCells = SplitMarkdownTableRow(lines[i]);
                // Alignments are read for exactly as many columns as the header has. Body cells
                // beyond that width fall back to left alignment below.
                var aligns = ParseMarkdownTableAlignments(lines[i + 1], headerCells.Count);

                var headerRow = new RichTableRow { IsHeader = true };
                for (int c = 0; c < headerCells.Count; c++)
                {
                    var cell = new RichTableCell { IsHeader = true, BgHexColor = "#F1F5F9" };
                    var p = new RichParagraph { Align = c < aligns.Count ? aligns[c] : RichAlign.Left };
                    // forceBold makes header cells bold throughout, including plain text and the
                    // text between inline markers.
                    ParseMarkdownInline(headerCells[c], p.Spans, forceBold: true);
                    cell.Paragraphs.Add(p);
                    headerRow.Cells.Add(cell);
                }
                table.Rows.Add(headerRow);

                i += 2; // skip header and separator rows

                // Body rows continue until a blank line or a line with no pipe at all.
                while (i < lines.Length)
                {
                    var rowTrimmed = lines[i].Trim();
                    if (rowTrimmed.Length == 0 || !rowTrimmed.Contains('|')) break;

                    var bodyCells = SplitMarkdownTableRow(lines[i]);
                    var bodyRow = new RichTableRow();
                    // Each body row is padded with empty cells up to the header width, while a row
                    // wider than the header keeps its extra cells. For example, a 3-column header
                    // and the row "| a | b |" give cells "a", "b" and "".
                    int colCount = Math.Max(headerCells.Count, bodyCells.Count);
                    for (int c = 0; c < colCount; c++)
                    {
                        string text = c < bodyCells.Count ? bodyCells[c] : string.Empty;
                        var cell = new RichTableCell();
                        var p = new RichParagraph { Align = c < aligns.Count ? aligns[c] : RichAlign.Left };
                        ParseMarkdownInline(text, p.Spans);
                        cell.Paragraphs.Add(p);
                        bodyRow.Cells.Add(cell);
                    }
                    table.Rows.Add(bodyRow);
                    i++;
                }

                if (table.Rows.Count > 0)
                {
                    // One equal weight is added per column of the widest row, so the DOCX writer
                    // shares the width evenly.
                    int colCount = table.Rows.Max(r => r.Cells.Count);
                    for (int c = 0; c < colCount; c++)
                        table.ColumnWeights.Add(1.0);
                    
                    doc.Blocks.Add(table);
                }
                continue;
            }

            // Blockquote: > Text
            if (trimmed.StartsWith(">", StringComparison.Ordinal))
            {
                // Consecutive ">" lines are gathered into one paragraph. A line that does not
                // start with ">" ends the quote even without a blank line in between.
                var quoteLines = new List<string>();
                while (i < lines.Length)
                {
                    var curTrimmed = lines[i].Trim();
                    if (!curTrimmed.StartsWith(">", StringComparison.Ordinal)) break;
                    // Removes one ">" and at most one following space. A nested "> > x" keeps its
                    // inner "> x" as text, and lines left empty are dropped instead of being
                    // joined as gaps.
                    var contentLine = Regex.Replace(curTrimmed, @"^>\s?", "");
                    if (contentLine.Length > 0) quoteLines.Add(contentLine);
                    i++;
                }

                var rp = new RichParagraph { IsBlockquote = true, BgHexColor = "#F8FAFC", IndentLevel = 1 };
                // Quote lines are joined with single spaces, so the line breaks inside a quote do
                // not survive.
                ParseMarkdownInline(string.Join(" ", quoteLines), rp.Spans);
                doc.Blocks.Add(rp);
                continue;
            }

            // Unordered List: - Item, * Item, + Item
            var bulletMatch = Regex.Match(line, @"^(\s*)[-*+]\s+(.+)$");
            if (bulletMatch.Success)
            {
                // A tab counts as two spaces and every two spaces add one level. For example, "
                // - item" gives level 2 and "\t- item" gives level 1; a leftover odd space is lost
                // to integer division.
                int indentLevel = bulletMatch.Groups[1].Value.Replace("\t", "  ").Length / 2;
                var rp = new RichParagraph { ListMarker = "•", IndentLevel = indentLevel };
                ParseMarkdownInline(bulletMatch.Groups[2].Value.Trim(), rp.Spans);
                doc.Blocks.Add(rp);
                i++;
                continue;
            }

            // Ordered List: 1. Item, 2. Item, 1) Item
            var orderedMatch = Regex.Match(line, @"^(\s*)(\d+[.)])\s+(.+)$");
            if (orderedMatch.Success)
            {
                // Nesting uses the same rule as bullets: two spaces or one tab per level.
                int indentLevel = orderedMatch.Groups[1].Value.Replace("\t", "  ").Length / 2;
                var marker = orderedMatch.Groups[2].Value;
                // A ")" marker is rewritten with ".", so "3)" becomes "3.". The number is kept as
                // written in the source, not renumbered.
                if (marker.EndsWith(")")) marker = marker[..^1] + ".";

                var rp = new RichParagraph { ListMarker = marker, IndentLevel = indentLevel };
                ParseMarkdownInline(orderedMatch.Groups[3].Value.Trim(), rp.Spans);
                doc.Blocks.Add(rp);
                i++;
                continue;
            }

            // Normal descriptive paragraph (gather contiguous non-block lines)
            var paraLines = new List<string>();
            while (i < lines.Length)
            {
                var currentLine = lines[i];
                var ct = currentLine.Trim();
                if (ct.Length == 0) break;

                // These tests must match the block rules above. Any line that would open another
                // block ends the paragraph, so that block is parsed on the next pass of the outer
                // loop.
                bool isBlockStart = ct.StartsWith("```", StringComparison.Ordinal) ||
                                   ct.StartsWith("~~~", StringComparison.Ordinal) ||
                                   ct.StartsWith(">", StringComparison.Ordinal) ||
                                   IsHorizontalRule(ct) ||
                                   Regex.IsMatch(ct, @"^#{1,6}\s+") ||
                                   Regex.IsMatch(currentLine, @"^\s*[-*+]\s+.") ||
                                   Regex.IsMatch(currentLine, @"^\s*\d+[.)]\s+.") ||
                                   (ct.Contains('|') && i + 1 < lines.Length && IsMarkdownTableSeparator(lines[i + 1]));

                if (isBlockStart) break;
                // Continuation lines are trimmed and joined with single spaces, so soft line
                // breaks inside a paragraph become spaces.
                paraLines.Add(ct);
                i++;
            }

            if (paraLines.Count > 0)
            {
                var rp = new RichParagraph();
                ParseMarkdownInline(string.Join(" ", paraLines), rp.Spans);
                doc.Blocks.Add(rp);
            }
        }

        return doc;
    }

    /// <summary>
    /// Needs three or more of the same character from -, * and _, optionally separated by spaces,
    /// and nothing else. "- - -" and "*****" match, but "-*-" and "--" do not.
    /// </summary>
    private static bool IsHorizontalRule(string trimmed)
        => Regex.IsMatch(trimmed, @"^([-*_])(\s*\1){2,}\s*$");

    /// <summary>
    /// A separator row has at least one dash, and every cell is two or more dashes with an optional
    /// colon at either end. "|:---|--:|" qualifies, while "| - |" does not.
    /// </summary>
    private static bool IsMarkdownTableSeparator(string line)
    {
        var trimmed = line.Trim();
        if (!trimmed.Contains('-')) return false;
        var parts = SplitMarkdownTableRow(trimmed);
        return parts.Count >= 1 && parts.All(p => Regex.IsMatch(p.Trim(), @"^:?-{2,}:?$"));
    }

    private static List<string> SplitMarkdownTableRow(string line)
    {
        var trimmed = line.Trim();
        // Strips one outer pipe at each end. A trailing pipe escaped as "\|" is kept as part of
        // the last cell.
        if (trimmed.StartsWith("|")) trimmed = trimmed[1..];
        if (trimmed.EndsWith("|") && !trimmed.EndsWith("\\|")) trimmed = trimmed[..^1];
        
        var parts = new List<string>();
        var current = new StringBuilder();
        for (int i = 0; i < trimmed.Length; i++)
        {
            // "\|" puts a literal pipe into the cell instead of breaking the column. For example,
            // "| a | b\|c |" gives the cells "a" and "b|c".
            if (trimmed[i] == '\\' && i + 1 < trimmed.Length && trimmed[i + 1] == '|')
            {
                current.Append('|');
                i++;
            }
            else if (trimmed[i] == '|')
            {
                parts.Add(current.ToString().Trim());
                current.Clear();
            }
            else current.Append(trimmed[i]);
        }
        // The last cell is always added, so text without inner pipes yields one cell, and an empty
        // string yields one empty cell.
        parts.Add(current.ToString().Trim());
        return parts;
    }

    private static List<RichAlign> ParseMarkdownTableAlignments(string sepLine, int colCount)
    {
        var parts = SplitMarkdownTableRow(sepLine);
        var aligns = new List<RichAlign>(colCount);
        for (int c = 0; c < colCount; c++)
        {
            // Missing separator cells count as "---", which means left. A colon at both ends gives
            // center and a trailing colon alone gives right; a leading colon alone stays left.
            string p = c < parts.Count ? parts[c].Trim() : "---";
            bool left = p.StartsWith(':');
            bool right = p.EndsWith(':');
            if (left && right) aligns.Add(RichAlign.Center);
            else if (right) aligns.Add(RichAlign.Right);
            else aligns.Add(RichAlign.Left);
        }
        return aligns;
    }

    /// <summary>
    /// Removes the marker characters anywhere in the text, including underscores or asterisks that
    /// are not formatting; it is used only to build the title.
    /// </summary>
    private static string StripMdFormatting(string text)
        => Regex.Replace(text, @"(\*\*\*|\*\*|\*|__|_|~~|`)", "");

    private static void ParseMarkdownInline(string text, List<RichSpan> output, bool forceBold = false)
    {
        if (string.IsNullOrEmpty(text)) return;

        // .NET numbers unnamed groups before named ones, so inner captures run 1–2 bold-italic,
        // 3–4 bold, 5–6 italic, 7 strike, 8–9 link text and target. The branches below rely on
        // this numbering. The alternation is ordered code, triple, double, then single markers, so
        // "***x***" is not read as bold with stray stars.
        var pattern = new Regex(@"(?<code>`[^`]+`)|(?<bolditalic>\*\*\*(.+?)\*\*\*|___(.+?)___)|(?<bold>\*\*(.+?)\*\*|__(.+?)__)|(?<italic>\*(?!\s)(.+?)(?<!\s)\*|_(?!\s)(.+?)(?<!\s)_)|(?<strike>~~(.+?)~~)|(?<link>\[([^\]]+)\]\(([^)]+)\))", RegexOptions.Compiled);

        int lastIndex = 0;
        foreach (Match m in pattern.Matches(text))
        {
            // Plain text between two matches becomes its own span and keeps forceBold.
            if (m.Index > lastIndex)
                output.Add(new RichSpan { Text = text[lastIndex..m.Index], Bold = forceBold });

            if (m.Groups["code"].Success)
            {
                var val = m.Value;
                // Strips the single backtick at each end. The content is not parsed again, so
                // "`**x**`" keeps its stars as text.
                var inner = val[1..^1];
                output.Add(new RichSpan { Text = inner, IsCode = true, Bold = forceBold, FontFamily = "Consolas", BgHexColor = "#F1F5F9", HexColor = "#0F172A" });
            }
            else if (m.Groups["bolditalic"].Success)
            {
                // Only one capture of each pair succeeds, depending on whether the marker used
                // asterisks or underscores. The inner text is taken literally, so markup nested
                // inside it is not parsed.
                var inner = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                output.Add(new RichSpan { Text = inner, Bold = true, Italic = true });
            }
            else if (m.Groups["bold"].Success)
            {
                var inner = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
                output.Add(new RichSpan { Text = inner, Bold = true });
            }
            else if (m.Groups["italic"].Success)
            {
                var inner = m.Groups[5].Success ? m.Groups[5].Value : m.Groups[6].Value;
                output.Add(new RichSpan { Text = inner, Bold = forceBold, Italic = true });
            }
            else if (m.Groups["strike"].Success)
            {
                var inner = m.Groups[7].Value;
                output.Add(new RichSpan { Text = inner, Bold = forceBold, Strike = true });
            }
            else if (m.Groups["link"].Success)
            {
                var inner = m.Groups[8].Value;
                output.Add(new RichSpan { Text = inner, Bold = forceBold, Underline = true, HexColor = "#0284C7" });
            }

            // Moves past the match, so the next gap of plain text starts right after it.
            lastIndex = m.Index + m.Length;
        }

        // Text after the last match, or the whole input when nothing matched, becomes a final
        // plain span.
        if (lastIndex < text.Length)
            output.Add(new RichSpan { Text = text[lastIndex..], Bold = forceBold });
    }

    // ==========================================================================
    //                          HTML -> RichDocument
    // ==========================================================================

    public static RichDocument ParseHtml(string html, string? title = null, string? baseDir = null)
    {
        var doc = new RichDocument { Title = title ?? string.Empty };
        // Whitespace-only input returns a document with only the title set.
        if (string.IsNullOrWhiteSpace(html)) return doc;

        var tree = TokenizeHtmlToTree(html);

        // Title priority is the caller's title, then the text of the first <title> element, then
        // the first H1 with visible text found during the walk.
        if (string.IsNullOrWhiteSpace(doc.Title))
        {
            var titleNode = FindFirstElement(tree, "title");
            if (titleNode != null)
            {
                var titleText = ExtractInnerPlainText(titleNode).Trim();
                if (titleText.Length > 0) doc.Title = titleText;
            }
        }

        // Falls back to the whole tree when no <body> exists, so fragments without html and body
        // wrappers still convert.
        var body = FindFirstElement(tree, "body") ?? tree;
        // The starting style has every flag off and no font, size or colors, so only tags and CSS
        // in the markup add formatting.
        var baseStyle = new InlineStyleState();
        WalkHtmlBlockNodes(body, doc, baseDir, 0, baseStyle);
        return doc;
    }

    private static HtmlNode TokenizeHtmlToTree(string html)
    {
        // Comments, the doctype, and script, style and noscript elements are removed with their
        // contents before tokenising, so their text never reaches the tree. The patterns are
        // non-greedy and span line breaks.
        var cleaned = Regex.Replace(html, @"<!--.*?-->", "", RegexOptions.Singleline);
        cleaned = Regex.Replace(cleaned, @"<!DOCTYPE[^>]*>", "", RegexOptions.IgnoreCase);
        cleaned = Regex.Replace(cleaned, @"<(script|style|noscript)[^>]*>.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        // The root sits at the bottom of the open-element stack and is never popped, so stray
        // closing tags cannot leave the stack empty.
        var root = new HtmlNode { Tag = "#root" };
        var stack = new Stack<HtmlNode>();
        stack.Push(root);

        // Group 1 is the slash of an end tag, group 2 the tag name, group 3 the raw attribute
        // text, and group 4 the slash of an XML-style self-closing tag.
        var tagRegex = new Regex(@"<(/?)([a-zA-Z0-9:_-]+)([^>]*?)(/?)>", RegexOptions.Singleline);

        int pos = 0;
        foreach (Match m in tagRegex.Matches(cleaned))
        {
            // Text between tags is stored raw, with entities still encoded. Decoding and
            // whitespace collapsing happen later, when the text is consumed.
            if (m.Index > pos)
            {
                var textStr = cleaned[pos..m.Index];
                stack.Peek().Children.Add(new HtmlNode { Tag = "#text", Text = textStr });
            }

            bool isEndTag = m.Groups[1].Value == "/";
            var tagName = m.Groups[2].Value.ToLowerInvariant();
            var attrStr = m.Groups[3].Value;
            bool isSelfClosingXml = m.Groups[4].Value == "/";

            bool isVoid = isSelfClosingXml || VoidHtmlTags.Contains(tagName);

            if (isEndTag)
            {
                // A closing tag applies only if a matching element is open somewhere on the stack.
                // Everything above that element is then popped too, closing unclosed children, so
                // "<div><p>x</div>" closes both. A closing tag with no open match is ignored.
                if (stack.Any(n => n.Tag.Equals(tagName, StringComparison.OrdinalIgnoreCase)))
                {
                    while (stack.Count > 1)
                    {
                        var popped = stack.Pop();
                        if (popped.Tag.Equals(tagName, StringComparison.OrdinalIgnoreCase)) break;
                    }
                }
            }
            else
            {
                var newNode = new HtmlNode { Tag = tagName };
                ParseHtmlAttributes(attrStr, newNode.Attrs);
                stack.Peek().Children.Add(newNode);

                // Void elements and self-closed tags become leaf nodes. Every other start tag
                // becomes the parent of what follows until its closing tag.
                if (!isVoid) stack.Push(newNode);
            }

            pos = m.Index + m.Length;
        }

        // Text after the last tag goes to whichever element is still open.
        if (pos < cleaned.Length)
        {
            var textStr = cleaned[pos..];
            stack.Peek().Children.Add(new HtmlNode { Tag = "#text", Text = textStr });
        }

        return root;
    }

    private static void ParseHtmlAttributes(string attrStr, Dictionary<string, string> attrs)
    {
        if (string.IsNullOrWhiteSpace(attrStr)) return;
        // Accepts double-quoted, single-quoted and unquoted values. A bare name with no value is
        // stored with an empty string.
        var attrRegex = new Regex(@"([a-zA-Z0-9:_-]+)\s*(?:=\s*(?:""([^""]*)""|'([^']*)'|([^\s""'=<>`]+)))?", RegexOptions.Singleline);
        foreach (Match m in attrRegex.Matches(attrStr))
        {
            // Names are lowercased and values are entity-decoded. A repeated attribute keeps its
            // last value.
            var key = m.Groups[1].Value.ToLowerInvariant();
            var val = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Success ? m.Groups[4].Value : string.Empty;
            attrs[key] = WebUtility.HtmlDecode(val);
        }
    }

    /// <summary>
    /// Depth-first, pre-order search that also tests the start node itself, so it returns the first
    /// matching element in document order.
    /// </summary>
    private static HtmlNode? FindFirstElement(HtmlNode node, string tag)
    {
        if (node.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)) return node;
        foreach (var child in node.Children)
        {
            var match = FindFirstElement(child, tag);
            if (match != null) return match;
        }
        return null;
    }

    /// <summary>
    /// Concatenates the decoded text of every descendant with no whitespace collapsing, which keeps
    /// the line breaks that pre blocks depend on.
    /// </summary>
    private static string ExtractInnerPlainText(HtmlNode node)
    {
        if (node.Tag == "#text") return WebUtility.HtmlDecode(node.Text);
        var sb = new StringBuilder();
        foreach (var child in node.Children) sb.Append(ExtractInnerPlainText(child));
        return sb.ToString();
    }

    /// <summary>
    /// Turns the children of a container into blocks appended to doc. Inline children are buffered
    /// and flushed as one paragraph whenever a block-level child or the end of the container is
    /// reached.
    /// </summary>
    private static void WalkHtmlBlockNodes(HtmlNode container, RichDocument doc, string? baseDir, int indentLevel, InlineStyleState inherited)
    {
        var inlineBuf = new List<HtmlNode>();

        void FlushInlineParagraph()
        {
            // The paragraph is dropped if it has no visible text. CollectInlineNodes may already
            // have added image blocks to doc, so images found in the buffer come before the text
            // that follows them.
            if (inlineBuf.Count == 0) return;
            var p = new RichParagraph { IndentLevel = indentLevel };
            CollectInlineNodes(inlineBuf, p, inherited, doc, baseDir);
            inlineBuf.Clear();
            if (p.Spans.Any(s => !string.IsNullOrWhiteSpace(s.Text)))
                doc.Blocks.Add(p);
        }

        foreach (var child in container.Children)
        {
            if (child.Tag == "#text")
            {
                // Whitespace-only text is kept only once the buffer holds something. Spacing
                // between inline elements survives, but whitespace between blocks does not start a
                // paragraph.
                if (!string.IsNullOrWhiteSpace(child.Text) || inlineBuf.Count > 0)
                    inlineBuf.Add(child);
                continue;
            }

            // Head content never produces blocks; the page title is read separately by ParseHtml.
            if (child.Tag is "head" or "title" or "meta" or "link") continue;

            if (child.Tag == "hr")
            {
                FlushInlineParagraph();
                doc.Blocks.Add(new RichHorizontalRule());
                continue;
            }

            if (child.Tag == "img")
            {
                FlushInlineParagraph();
                // Any paragraph in progress is flushed first, so the image keeps its place between
                // the text before and after it.
                var imgBlock = TryBuildHtmlImage(child, baseDir);
                if (imgBlock != null) doc.Blocks.Add(imgBlock);
                continue;
            }

            if (child.Tag == "table")
            {
                FlushInlineParagraph();
                var table = ParseHtmlTable(child, inherited);
                // A table with no rows containing cells adds nothing.
                if (table.Rows.Count > 0) doc.Blocks.Add(table);
                continue;
            }

            if (child.Tag is "ul" or "ol")
            {
                FlushInlineParagraph();
                bool ordered = child.Tag == "ol";
                // Numbering restarts at 1 for each list and advances only on li children, so
                // "<ol><li>a</li><li>b</li></ol>" yields "1." and "2.".
                int counter = 1;

                foreach (var item in child.Children)
                {
                    if (item.Tag == "li")
                    {
                        string marker = ordered ? $"{counter++}." : "•";
                        EmitHtmlListItem(item, marker, doc, baseDir, indentLevel, inherited);
                    }
                    else if (item.Tag is "ul" or "ol")
                    {
                        // A list placed directly inside another list is walked one level deeper
                        // through a temporary wrapper node. Children other than li and lists are
                        // skipped.
                        WalkHtmlBlockNodes(new HtmlNode { Tag = "#wrap", Children = { item } }, doc, baseDir, indentLevel + 1, inherited);
                    }
                }
                continue;
            }

            if (child.Tag == "pre")
            {
                FlushInlineParagraph();
                // The pre's text is taken with inline tags stripped and trailing newlines removed,
                // then each line becomes a code paragraph. The pre's CSS is not applied.
                var preText = ExtractInnerPlainText(child).Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n');
                foreach (var codeLine in preText.Split('\n'))
                {
                    var rp = new RichParagraph { IsCodeBlock = true, BgHexColor = "#F1F5F9" };
                    rp.Spans.Add(new RichSpan
                    {
                        Text = codeLine,
                        IsCode = true,
                        FontFamily = "Consolas",
                        FontSizePt = 9.5,
                        HexColor = "#0F172A"
                    });
                    doc.Blocks.Add(rp);
                }
                continue;
            }

            if (child.Tag is "h1" or "h2" or "h3" or "h4" or "h5" or "h6")
            {
                FlushInlineParagraph();
                // The level is the digit after "h", so "h3" gives 3.
                int level = int.Parse(child.Tag[1..], CultureInfo.InvariantCulture);
                var (align, bg, childStyle) = MergeCssStyle(child, inherited);
                var rp = new RichParagraph { HeadingLevel = level, Align = align ?? RichAlign.Left, BgHexColor = bg };
                CollectInlineNodes(child.Children, rp, childStyle, doc, baseDir);

                // An empty heading is dropped and never sets the title. The title is the
                // concatenated span text of the first H1 that has text.
                if (rp.Spans.Any(s => !string.IsNullOrWhiteSpace(s.Text)))
                {
                    if (level == 1 && string.IsNullOrWhiteSpace(doc.Title))
                        doc.Title = string.Concat(rp.Spans.Select(s => s.Text)).Trim();
                    doc.Blocks.Add(rp);
                }
                continue;
            }

            if (child.Tag == "blockquote")
            {
                FlushInlineParagraph();
                var (align, bg, childStyle) = MergeCssStyle(child, inherited);

                // With block content, the quote is walked as its own container one indent deeper.
                // Every paragraph added in that range is then marked as a quote, keeping any
                // background it already has. Tables and images added in the range are left
                // unchanged.
                if (ContainsBlockDescendants(child))
                {
                    int blockBefore = doc.Blocks.Count;
                    WalkHtmlBlockNodes(child, doc, baseDir, indentLevel + 1, childStyle);
                    for (int b = blockBefore; b < doc.Blocks.Count; b++)
                    {
                        if (doc.Blocks[b] is RichParagraph pq)
                        {
                            pq.IsBlockquote = true;
                            pq.BgHexColor ??= bg ?? "#F8FAFC";
                        }
                    }
                }
                else
                {
                    var rp = new RichParagraph { IsBlockquote = true, IndentLevel = indentLevel + 1, Align = align ?? RichAlign.Left, BgHexColor = bg ?? "#F8FAFC" };
                    CollectInlineNodes(child.Children, rp, childStyle, doc, baseDir);
                    if (rp.Spans.Any(s => !string.IsNullOrWhiteSpace(s.Text)))
                        doc.Blocks.Add(rp);
                }
                continue;
            }

            // Any other known block element is either walked as a container at the same indent or,
            // when it holds only inline content, emitted as one paragraph with its alignment and
            // background.
            if (BlockHtmlTags.Contains(child.Tag))
            {
                FlushInlineParagraph();
                var (align, bg, childStyle) = MergeCssStyle(child, inherited);

                if (ContainsBlockDescendants(child))
                {
                    WalkHtmlBlockNodes(child, doc, baseDir, indentLevel, childStyle);
                }
                else
                {
                    var rp = new RichParagraph { IndentLevel = indentLevel, Align = align ?? RichAlign.Left, BgHexColor = bg };
                    CollectInlineNodes(child.Children, rp, childStyle, doc, baseDir);
                    if (rp.Spans.Any(s => !string.IsNullOrWhiteSpace(s.Text)))
                        doc.Blocks.Add(rp);
                }
                continue;
            }

            // Unknown and inline elements such as span, a or b join the current inline paragraph.
            inlineBuf.Add(child);
        }

        // Inline content left at the end of the container becomes the final paragraph.
        FlushInlineParagraph();
    }

    /// <summary>
    /// Searches every depth. An img anywhere counts as block content, because images are always
    /// emitted as separate blocks.
    /// </summary>
    private static bool ContainsBlockDescendants(HtmlNode node)
    {
        foreach (var child in node.Children)
        {
            if (BlockHtmlTags.Contains(child.Tag) || child.Tag == "img") return true;
            if (ContainsBlockDescendants(child)) return true;
        }
        return false;
    }

    /// <summary>
    /// Splits the item into inline content and nested lists, so the item text becomes one paragraph
    /// with the marker and nested lists follow one level deeper. Block children such as p are
    /// flattened into the item's inline text.
    /// </summary>
    private static void EmitHtmlListItem(HtmlNode liNode, string marker, RichDocument doc, string? baseDir, int indentLevel, InlineStyleState inherited)
    {
        var inlineChildren = new List<HtmlNode>();
        var nestedLists = new List<HtmlNode>();

        foreach (var child in liNode.Children)
        {
            if (child.Tag is "ul" or "ol") nestedLists.Add(child);
            else inlineChildren.Add(child);
        }

        var (align, bg, childStyle) = MergeCssStyle(liNode, inherited);
        var rp = new RichParagraph { ListMarker = marker, IndentLevel = indentLevel, Align = align ?? RichAlign.Left, BgHexColor = bg };
        CollectInlineNodes(inlineChildren, rp, childStyle, doc, baseDir);

        // An item with no visible text emits no paragraph, but its nested lists are still emitted.
        if (rp.Spans.Any(s => !string.IsNullOrWhiteSpace(s.Text)))
            doc.Blocks.Add(rp);

        if (nestedLists.Count > 0)
        {
            var wrap = new HtmlNode { Tag = "#wrap" };
            wrap.Children.AddRange(nestedLists);
            // Nested lists inherit the style merged from the li, so formatting on the item carries
            // into its sublists.
            WalkHtmlBlockNodes(wrap, doc, baseDir, indentLevel + 1, childStyle);
        }
    }

    /// <summary>
    /// Appends styled spans to target, recursing into elements with a merged style. Images are the
    /// only nodes that add blocks to doc directly.
    /// </summary>
    private static void CollectInlineNodes(IEnumerable<HtmlNode> nodes, RichParagraph target, InlineStyleState style, RichDocument doc, string? baseDir)
    {
        foreach (var node in nodes)
        {
            if (node.Tag == "#text")
            {
                string decoded = WebUtility.HtmlDecode(node.Text);
                // Runs of spaces, tabs and line breaks collapse to one space, as a browser would
                // show them.
                string cleanInline = Regex.Replace(decoded, @"[ \t\r\n]+", " ");
                if (cleanInline.Length == 0) continue;

                // A leading space is dropped at the start of the paragraph, or after a span that
                // already ends in a space. For example, "Hello " followed by " world" becomes
                // "Hello " and "world".
                if (target.Spans.Count == 0) cleanInline = cleanInline.TrimStart();
                else
                {
                    var prevSpan = target.Spans[^1];
                    if (prevSpan.Text.EndsWith(' ') && cleanInline.StartsWith(' ')) cleanInline = cleanInline.TrimStart();
                }
                if (cleanInline.Length == 0) continue;

                target.Spans.Add(new RichSpan
                {
                    Text = cleanInline,
                    Bold = style.Bold,
                    Italic = style.Italic,
                    Underline = style.Underline,
                    Strike = style.Strike,
                    IsCode = style.IsCode,
                    FontFamily = style.FontFamily,
                    FontSizePt = style.FontSizePt,
                    HexColor = style.HexColor,
                    BgHexColor = style.BgHexColor
                });
                continue;
            }

            if (node.Tag == "br")
            {
                // A br becomes an unformatted "\n" span, which the DOCX writer turns into a line
                // break inside the run.
                target.Spans.Add(new RichSpan { Text = "\n" });
                continue;
            }

            if (node.Tag == "img")
            {
                if (target.Spans.Any(s => !string.IsNullOrWhiteSpace(s.Text)))
                {
                    // The text before the image keeps the block's look and marker; the rest stays in
                    // target, which the caller adds after the image, without a second marker.
                    var before = new RichParagraph
                    {
                        HeadingLevel = target.HeadingLevel, ListMarker = target.ListMarker, IndentLevel = target.IndentLevel,
                        IsBlockquote = target.IsBlockquote, Align = target.Align, BgHexColor = target.BgHexColor
                    };
                    before.Spans.AddRange(target.Spans);
                    target.Spans.Clear();
                    target.ListMarker = null;
                    doc.Blocks.Add(before);
                }
                var imgBlock = TryBuildHtmlImage(node, baseDir);
                if (imgBlock != null) doc.Blocks.Add(imgBlock);
                continue;
            }

            // Only the merged inline state is used here. Alignment and block background returned
            // for inline elements are ignored, though an inline background still reaches the span
            // through the state.
            var (_, _, nextStyle) = MergeCssStyle(node, style);
            // Formatting from the tag is added on top of CSS and inherited flags, so CSS on the
            // same element cannot switch it off. "<b style='font-weight:normal'>" stays bold.
            bool bold = nextStyle.Bold || node.Tag is "b" or "strong";
            bool italic = nextStyle.Italic || node.Tag is "i" or "em";
            bool underline = nextStyle.Underline || node.Tag is "u" or "a";
            bool strike = nextStyle.Strike || node.Tag is "s" or "del" or "strike";
            bool code = nextStyle.IsCode || node.Tag is "code" or "kbd" or "samp";
            // These defaults apply only when CSS gave no value: code gets Consolas and a shaded
            // background, and links get the link color.
            string? family = nextStyle.FontFamily ?? (code ? "Consolas" : null);
            string? color = nextStyle.HexColor ?? (node.Tag == "a" ? "#0284C7" : null);
            string? highlight = nextStyle.BgHexColor ?? (code ? "#F1F5F9" : null);

            var mergedInline = new InlineStyleState
            {
                Bold = bold,
                Italic = italic,
                Underline = underline,
                Strike = strike,
                IsCode = code,
                FontFamily = family,
                FontSizePt = nextStyle.FontSizePt,
                HexColor = color,
                BgHexColor = highlight
            };
            CollectInlineNodes(node.Children, target, mergedInline, doc, baseDir);
        }
    }

    private static RichTable ParseHtmlTable(HtmlNode tableNode, InlineStyleState inherited)
    {
        var table = new RichTable();
        var rows = new List<(HtmlNode trNode, bool isHeader)>();
        // Gathers every tr in document order, each tagged with whether it came from a thead.
        CollectTableRows(tableNode, rows, false);

        foreach (var (trNode, isHeaderRow) in rows)
        {
            var row = new RichTableRow();
            // A row counts as a header if it came from thead or holds at least one th.
            bool rowHasTh = isHeaderRow;

            foreach (var cell in trNode.Children)
            {
                if (cell.Tag is "td" or "th")
                {
                    bool isHeader = cell.Tag == "th" || isHeaderRow;
                    if (isHeader) rowHasTh = true;

                    var (align, bg, cellStyle) = MergeCssStyle(cell, inherited);

                    if (isHeader)
                    {
                        // Header cells rebuild the style with bold forced on, copying every other
                        // field from the merged cell style.
                        cellStyle = new InlineStyleState
                        {
                            Bold = true,
                            Italic = cellStyle.Italic,
                            Underline = cellStyle.Underline,
                            Strike = cellStyle.Strike,
                            IsCode = cellStyle.IsCode,
                            FontFamily = cellStyle.FontFamily,
                            FontSizePt = cellStyle.FontSizePt,
                            HexColor = cellStyle.HexColor,
                            BgHexColor = cellStyle.BgHexColor
                        };
                    }

                    int colSpan = 1;
                    // Only colspan values above 1 are used, capped at 24. "3" gives 3; "0", "1" or
                    // "abc" give 1; "40" gives 24.
                    if (cell.Attrs.TryGetValue("colspan", out var colSpanStr) && int.TryParse(colSpanStr, out var csVal) && csVal > 1)
                        colSpan = Math.Min(csVal, 24);

                    var cellObj = new RichTableCell
                    {
                        IsHeader = isHeader,
                        ColSpan = colSpan,
                        BgHexColor = bg ?? (isHeader ? "#F1F5F9" : null)
                    };

                    var p = new RichParagraph { Align = align ?? RichAlign.Left };
                    // Cell content is collected against a throwaway document with no base
                    // directory. Image blocks made inside a cell are discarded and relative image
                    // paths are not resolved, so only text spans reach the cell.
                    var dummyDoc = new RichDocument();
                    CollectInlineNodes(cell.Children, p, cellStyle, dummyDoc, null);

                    // An empty cell gets one empty span so that it still holds a paragraph.
                    if (p.Spans.Count == 0) p.Spans.Add(new RichSpan { Text = "" });
                    cellObj.Paragraphs.Add(p);
                    row.Cells.Add(cellObj);
                }
            }

            // A tr with no td or th produces no row.
            if (row.Cells.Count > 0)
            {
                row.IsHeader = rowHasTh;
                table.Rows.Add(row);
            }
        }

        if (table.Rows.Count > 0)
        {
            // The column count is the widest row measured in grid columns, counting each cell's
            // span. A row with cells spanning 2 and 1 gives 3.
            int maxCols = table.Rows.Max(r => r.Cells.Sum(c => Math.Max(1, c.ColSpan)));
            for (int c = 0; c < maxCols; c++) table.ColumnWeights.Add(1.0);
        }

        return table;
    }

    /// <summary>
    /// Reads tr elements directly under the node, or one level inside thead, tbody or tfoot. Rows
    /// under thead are flagged as header rows.
    /// </summary>
    private static void CollectTableRows(HtmlNode node, List<(HtmlNode trNode, bool isHeader)> output, bool inThead)
    {
        foreach (var child in node.Children)
        {
            if (child.Tag == "tr")
            {
                output.Add((child, inThead));
            }
            else if (child.Tag == "thead")
            {
                CollectTableRows(child, output, true);
            }
            else if (child.Tag is "tbody" or "tfoot")
            {
                CollectTableRows(child, output, false);
            }
        }
    }

    /// <summary>
    /// Starts from the parent's inline state. Alignment and block background are not inherited;
    /// they come only from this node's align and bgcolor attributes and its style. Returns them
    /// with a new inline state and leaves the parent unchanged.
    /// </summary>
    private static (RichAlign? Align, string? Bg, InlineStyleState State) MergeCssStyle(HtmlNode node, InlineStyleState parent)
    {
        RichAlign? align = null;
        string? bg = null;
        bool bold = parent.Bold, italic = parent.Italic, underline = parent.Underline, strike = parent.Strike;
        string? family = parent.FontFamily;
        double? size = parent.FontSizePt;
        string? color = parent.HexColor;
        string? spanBgHex = parent.BgHexColor;

        if (node.Attrs.TryGetValue("align", out var alignAttr)) align = ParseAlign(alignAttr);
        if (node.Attrs.TryGetValue("bgcolor", out var bgAttr)) bg = NormalizeCssColor(bgAttr);

        if (node.Attrs.TryGetValue("style", out var styleAttr) && !string.IsNullOrWhiteSpace(styleAttr))
        {
            // Declarations split on ";" and then at their first ":", so "font-family: Body;
            // color:#333" yields two properties. A declaration without a name before the colon is
            // skipped.
            foreach (var decl in styleAttr.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = decl.IndexOf(':');
                if (colon <= 0) continue;

                var prop = decl[..colon].Trim().ToLowerInvariant();
                var val = decl[(colon + 1)..].Trim();

                switch (prop)
                {
                    case "color":
                        // An unrecognised color value keeps the inherited text color.
                        color = NormalizeCssColor(val) ?? color;
                        break;
                    case "background-color" or "background":
                    {
                        var n = NormalizeCssColor(val);
                        if (n != null)
                        {
                            bg = n;
                            // A background always sets the block background. It also colors the
                            // text spans, but only for non-block elements: a div background shades
                            // the paragraph, while a span background shades its own run.
                            if (!BlockHtmlTags.Contains(node.Tag)) spanBgHex = n;
                        }
                        break;
                    }
                    case "text-align":
                        // An unknown text-align keeps whatever the align attribute set.
                        align = ParseAlign(val) ?? align;
                        break;
                    case "font-weight":
                        // "bold", "bolder", or a number of 600 or more turns bold on, and "normal"
                        // turns it off. Anything else, such as "500", keeps the inherited value.
                        if (val.Contains("bold", StringComparison.OrdinalIgnoreCase) || (int.TryParse(val, out int wVal) && wVal >= 600))
                            bold = true;
                        else if (val.Equals("normal", StringComparison.OrdinalIgnoreCase))
                            bold = false;
                        break;
                    case "font-style":
                        // Italic and the text decorations below can only be switched on here,
                        // never cleared.
                        if (val.Contains("italic", StringComparison.OrdinalIgnoreCase) || val.Contains("oblique", StringComparison.OrdinalIgnoreCase))
                            italic = true;
                        break;
                    case "text-decoration" or "text-decoration-line":
                        if (val.Contains("underline", StringComparison.OrdinalIgnoreCase)) underline = true;
                        if (val.Contains("line-through", StringComparison.OrdinalIgnoreCase)) strike = true;
                        break;
                    case "font-size":
                        if (TryParseCssFontSize(val, out var pt)) size = pt;
                        break;
                    case "font-family":
                        // Only the first family in the list is kept, with its quotes removed.
                        // "'Body Font', serif" gives "Body Font".
                        var family0 = val.Split(',')[0].Trim().Trim('\'', '"');
                        if (family0.Length > 0) family = family0;
                        break;
                }
            }
        }

        var next = new InlineStyleState
        {
            Bold = bold, Italic = italic, Underline = underline, Strike = strike,
            IsCode = parent.IsCode, FontFamily = family, FontSizePt = size,
            HexColor = color, BgHexColor = spanBgHex
        };
        return (align, bg, next);
    }

    /// <summary>
    /// Matches case-insensitively after trimming. Any other value gives null, so callers can keep
    /// an earlier alignment.
    /// </summary>
    private static RichAlign? ParseAlign(string val) => val.Trim().ToLowerInvariant() switch
    {
        "center" => RichAlign.Center,
        "right" => RichAlign.Right,
        "justify" => RichAlign.Justify,
        "left" => RichAlign.Left,
        _ => null
    };

    /// <summary>
    /// Only pt and px units are accepted, with px multiplied by 0.75. The result must lie strictly
    /// between 1 and 144 pt: "16px" gives 12 pt, while "200px" (150 pt) or "1.2em" return false.
    /// </summary>
    private static bool TryParseCssFontSize(string val, out double pt)
    {
        pt = 0;
        var v = val.Trim().ToLowerInvariant();
        if (v.EndsWith("pt") && double.TryParse(v[..^2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out pt)) return pt > 1 && pt < 144;
        if (v.EndsWith("px") && double.TryParse(v[..^2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var px)) { pt = px * 0.75; return pt > 1 && pt < 144; }
        return false;
    }

    /// <summary>
    /// CSS color names, looked up case-insensitively. A name missing from this table gives no
    /// color.
    /// </summary>
    private static readonly Dictionary<string, string> NamedColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["black"] = "#000000", ["white"] = "#FFFFFF", ["red"] = "#DC2626", ["green"] = "#16A34A", ["blue"] = "#2563EB",
        ["navy"] = "#1E3A8A", ["cyan"] = "#06B6D4", ["teal"] = "#0D9488", ["orange"] = "#EA580C", ["yellow"] = "#CA8A04",
        ["purple"] = "#9333EA", ["magenta"] = "#C026D3", ["pink"] = "#DB2777", ["gray"] = "#64748B", ["grey"] = "#64748B",
        ["lightgray"] = "#E2E8F0", ["lightgrey"] = "#E2E8F0", ["darkgray"] = "#334155", ["darkgrey"] = "#334155",
        ["slate"] = "#475569", ["darkblue"] = "#1E40AF", ["darkred"] = "#991B1B", ["darkgreen"] = "#166534",
        ["gold"] = "#D97706", ["silver"] = "#CBD5E1", ["brown"] = "#78350F"
    };

    /// <summary>
    /// Returns the color as uppercase "#RRGGBB", or null when it cannot be read.
    /// </summary>
    internal static string? NormalizeCssColor(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var v = raw.Trim();

        if (v.StartsWith("#"))
        {
            var hexOnly = v[1..];
            // Three digits are doubled, so "#abc" becomes "#AABBCC".
            if (hexOnly.Length == 3 && hexOnly.All(Uri.IsHexDigit)) return $"#{hexOnly[0]}{hexOnly[0]}{hexOnly[1]}{hexOnly[1]}{hexOnly[2]}{hexOnly[2]}".ToUpperInvariant();
            if (hexOnly.Length == 6 && hexOnly.All(Uri.IsHexDigit)) return "#" + hexOnly.ToUpperInvariant();
            // Eight digits are read as RRGGBBAA and the alpha pair is dropped, so "#11223380"
            // gives "#112233".
            if (hexOnly.Length == 8 && hexOnly.All(Uri.IsHexDigit)) return "#" + hexOnly[..6].ToUpperInvariant();
            return null;
        }

        // rgb() and rgba() are read with alpha ignored and each channel clamped to 0–255, so
        // "rgb(300, 0, 16)" gives "#FF0010". Percentage channels do not match and fall to the name
        // lookup.
        var rgb = Regex.Match(v, @"rgba?\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)", RegexOptions.IgnoreCase);
        if (rgb.Success)
        {
            int r = Math.Clamp(int.Parse(rgb.Groups[1].Value, CultureInfo.InvariantCulture), 0, 255);
            int g = Math.Clamp(int.Parse(rgb.Groups[2].Value, CultureInfo.InvariantCulture), 0, 255);
            int b = Math.Clamp(int.Parse(rgb.Groups[3].Value, CultureInfo.InvariantCulture), 0, 255);
            return $"#{r:X2}{g:X2}{b:X2}";
        }

        return NamedColors.TryGetValue(v, out var named) ? named : null;
    }

    /// <summary>
    /// Resolves an image src against baseDir and returns an absolute path only when it lands inside
    /// that directory. Without a base directory, it returns null.
    /// </summary>
    internal static string? ResolveSafeLocalImagePath(string? src, string? baseDir)
    {
        if (string.IsNullOrWhiteSpace(src) || string.IsNullOrWhiteSpace(baseDir)) return null;

        var decoded = Uri.UnescapeDataString(src.Trim());
        // After URL-decoding, the src is refused if it has "://", starts with "//" or "\\", is
        // rooted, or has any colon at all. This rules out drive letters and scheme prefixes such
        // as "http:" or "data:".
        if (decoded.Contains("://", StringComparison.Ordinal) || decoded.StartsWith("\\\\", StringComparison.Ordinal) ||
            decoded.StartsWith("//", StringComparison.Ordinal) || Path.IsPathRooted(decoded) || decoded.Contains(':'))
            return null;

        try
        {
            var absBase = Path.GetFullPath(baseDir);
            // The base gets a trailing separator, so a sibling such as "/docs2" cannot pass the
            // prefix test for "/docs".
            var normalBase = absBase.EndsWith(Path.DirectorySeparatorChar) ? absBase : $"{absBase}{Path.DirectorySeparatorChar}";
            var combined = Path.GetFullPath(Path.Combine(absBase, decoded));

            // For base "/docs", "img/a.png" gives "/docs/img/a.png", while "../x.png" resolves
            // outside the base and gives null. The comparison ignores case.
            return combined.StartsWith(normalBase, StringComparison.OrdinalIgnoreCase) ? combined : null;
        }
        catch { return null; }
    }

    private static RichImageBlock? TryBuildHtmlImage(HtmlNode imgNode, string? baseDir)
    {
        // An img with no src, or a blank one, yields no block.
        if (!imgNode.Attrs.TryGetValue("src", out var src) || string.IsNullOrWhiteSpace(src)) return null;

        byte[]? bytes = null;
        try
        {
            if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                int comma = src.IndexOf(',');
                // Data URIs are decoded only when the part before the comma names base64. Other
                // data URIs leave bytes null and give no image.
                if (comma > 0 && src[..comma].Contains("base64", StringComparison.OrdinalIgnoreCase))
                    bytes = Convert.FromBase64String(src[(comma + 1)..]);
            }
            else
            {
                var abs = ResolveSafeLocalImagePath(src, baseDir);
                if (abs != null && File.Exists(abs))
                {
                    // Local files go through the shared image decoder and are re-encoded to PNG.
                    // Any exception while reading or decoding drops the image without error.
                    using var bmp = ImageConverter.DecodeAnyImage(abs);
                    bytes = EncodeBitmapToPng(bmp);
                }
            }
        }
        catch { return null; }

        if (bytes == null || bytes.Length == 0) return null;

        // The bytes are decoded again to get the pixel size. Re-encoding makes PngBytes always
        // PNG, even for data URIs in other formats.
        using var decoded = SkiaSharp.SKBitmap.Decode(bytes);
        if (decoded == null || decoded.Width <= 0 || decoded.Height <= 0) return null;

        var pngBytes = EncodeBitmapToPng(decoded);
        // Pixels are converted at 0.75 pt each, so an 800×600 px image gives 600×450 pt.
        double wPt = decoded.Width * 0.75, hPt = decoded.Height * 0.75;

        // A width attribute resets the width and scales the height to keep the aspect ratio. A
        // height attribute then overrides the height alone. With the 800×600 image, width="400"
        // gives 300×225 pt, and adding height="100" gives 300×75 pt.
        if (imgNode.Attrs.TryGetValue("width", out var wStr) && double.TryParse(wStr.Replace("px", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var wVal) && wVal > 0)
        {
            double aspect = hPt / Math.Max(1.0, wPt); wPt = wVal * 0.75; hPt = wPt * aspect;
        }
        if (imgNode.Attrs.TryGetValue("height", out var hStr) && double.TryParse(hStr.Replace("px", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var hVal) && hVal > 0)
            hPt = hVal * 0.75;

        return new RichImageBlock { PngBytes = pngBytes, WidthPt = wPt, HeightPt = hPt, Align = RichAlign.Center };
    }

    /// <summary>
    /// Encodes the bitmap as PNG; the caller owns and disposes the bitmap.
    /// </summary>
    private static byte[] EncodeBitmapToPng(SkiaSharp.SKBitmap bmp)
    {
        using var img = SkiaSharp.SKImage.FromBitmap(bmp);
        using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Elements that never enclose content. The tokeniser adds them as leaves and never pushes them
    /// onto the open-element stack.
    /// </summary>
    private static readonly HashSet<string> VoidHtmlTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "param", "source", "track", "wbr"
    };

    /// <summary>
    /// Decides where inline paragraphs break, which elements are walked as containers, and whether
    /// a CSS background shades text spans or only the block.
    /// </summary>
    private static readonly HashSet<string> BlockHtmlTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "html", "body", "section", "article", "main", "header", "footer", "nav", "aside",
        "div", "p", "h1", "h2", "h3", "h4", "h5", "h6", "blockquote", "pre", "ul", "ol", "li",
        "table", "thead", "tbody", "tfoot", "tr", "td", "th", "hr", "figure", "figcaption"
    };

    // ==========================================================================
    //                  PDF extractor -> RichDocument
    // ==========================================================================

    public static RichDocument FromExtractedPdfPages(
        IReadOnlyList<PdfRenderHelper.RichPdfPage> pages, string? title)
    {
        var doc = new RichDocument { Title = title! };
        // A null or empty page list gives a document with only the title.
        if (pages == null || pages.Count == 0) return doc;

        for (int pageIdx = 0; pageIdx < pages.Count; pageIdx++)
        {
            var page = pages[pageIdx];
            // Each page's median body font size is the baseline for heading detection. Values of 1
            // pt or less fall back to 11 pt.
            double bodySz = page.BodyMedianFontSize > 1 ? page.BodyMedianFontSize : 11.0;

            foreach (var el in page.Elements)
            {
                // Image sizes of 1 pt or less fall back to 240×160 pt.
                if (el.ImagePngBytes != null && el.ImagePngBytes.Length > 0)
                {
                    doc.Blocks.Add(new RichImageBlock
                    {
                        PngBytes = el.ImagePngBytes,
                        WidthPt = el.ImageWidthPt > 1 ? el.ImageWidthPt : 240,
                        HeightPt = el.ImageHeightPt > 1 ? el.ImageHeightPt : 160,
                        Align = RichAlign.Center
                    });
                    continue;
                }

                if (el.IsTable && el.TableRows != null && el.TableRows.Count > 0)
                {
                    var table = new RichTable();
                    // The first row becomes the header and every row is padded to the widest one.
                    // Each cell holds its text as one plain span, bold in the header.
                    int colCount = el.TableRows.Max(r => r.Count);
                    for (int ri = 0; ri < el.TableRows.Count; ri++)
                    {
                        var row = new RichTableRow { IsHeader = ri == 0 };
                        for (int ci = 0; ci < colCount; ci++)
                        {
                            string txt = ci < el.TableRows[ri].Count ? el.TableRows[ri][ci] : string.Empty;
                            var cell = new RichTableCell { IsHeader = ri == 0, BgHexColor = ri == 0 ? "#F1F5F9" : null };
                            var p = new RichParagraph();
                            p.Spans.Add(new RichSpan { Text = txt, Bold = ri == 0 });
                            cell.Paragraphs.Add(p);
                            row.Cells.Add(cell);
                        }
                        table.Rows.Add(row);
                    }
                    for (int ci = 0; ci < colCount; ci++) table.ColumnWeights.Add(1.0);
                    doc.Blocks.Add(table);
                    continue;
                }

                // Elements with no spans, or only whitespace, are skipped.
                if (el.Spans.Count == 0) continue;
                string joined = string.Concat(el.Spans.Select(s => s.Text)).Trim();
                if (joined.Length == 0) continue;

                // The font size of the span with the most characters decides the heading. On a tie
                // the earlier span wins, because OrderByDescending keeps the original order.
                double longestSpanFontSize = el.Spans.OrderByDescending(s => s.Text.Length).First().FontSize;
                bool simpleBold = el.Spans.All(s => s.IsBold || string.IsNullOrWhiteSpace(s.Text));

                int heading = 0;
                // Thresholds are relative to the body size. With a 10 pt body, 16 pt gives H1 and
                // 13 pt gives H2. 11.5 pt gives H3 only when every non-blank span is bold and the
                // text is under 120 characters.
                if (longestSpanFontSize >= bodySz * 1.55) heading = 1;
                else if (longestSpanFontSize >= bodySz * 1.28) heading = 2;
                else if (longestSpanFontSize >= bodySz * 1.12 && simpleBold && joined.Length < 120) heading = 3;

                // Removes count characters from the front of the element's spans in place, moving
                // into the next span when one is shorter than what is left. Leading whitespace is
                // trimmed from spans until the first non-empty one. The extractor's span objects
                // are modified.
                void CutLeadingChars(int count)
                {
                    bool leading = true;
                    foreach (var sp in el.Spans)
                    {
                        if (count <= 0) break;
                        string t = leading ? sp.Text.TrimStart() : sp.Text;
                        if (t.Length > 0) leading = false;
                        int cut = Math.Min(count, t.Length);
                        sp.Text = t[cut..];
                        count -= cut;
                    }
                }

                string? listMarker = null;
                // Headings are never treated as list items.
                if (heading == 0)
                {
                    // Tested on the trimmed, joined text, so a bullet that follows leading
                    // whitespace or is split across spans still counts.
                    if (joined.StartsWith("• ") || joined.StartsWith("- ") || joined.StartsWith("* ") || joined.StartsWith("▪ "))
                    {
                        listMarker = "•";
                        // Two characters, the bullet and its following space, are cut after leading
                        // whitespace, even when they are split across spans.
                        CutLeadingChars(2);
                    }
                    else
                    {
                        var numMatch = Regex.Match(joined, @"^(\d+[.)])\s+");
                        if (numMatch.Success)
                        {
                            listMarker = numMatch.Groups[1].Value;
                            // The number and its trailing spaces are cut only when the first span
                            // itself starts with the number. "12.  Item" gives marker "12." and
                            // cuts 5 characters. A ")" marker keeps its ")" here.
                            if (el.Spans[0].Text.TrimStart().StartsWith(numMatch.Groups[1].Value))
                                CutLeadingChars(numMatch.Length);
                        }
                    }
                }

                var rp = new RichParagraph { HeadingLevel = heading, ListMarker = listMarker };
                // Spans carry a size only when it is above 1 pt. Spans emptied by the cut are
                // still copied, as empty text.
                foreach (var s in el.Spans)
                    rp.Spans.Add(new RichSpan
                    {
                        Text = s.Text,
                        Bold = s.IsBold,
                        Italic = s.IsItalic,
                        FontSizePt = s.FontSize > 1 ? s.FontSize : null,
                        HexColor = s.HexColor
                    });
                doc.Blocks.Add(rp);
            }

            // A page break goes between pages but not after the last one.
            if (pageIdx < pages.Count - 1)
                doc.Blocks.Add(new RichPageBreak());
        }
        return doc;
    }

    // ==========================================================================
    //                          RichDocument -> DOCX
    // ==========================================================================

    public static void WriteRichDocx(RichDocument doc, string outputPath)
    {
        // Any existing file at the path is deleted first, so the package is always created fresh.
        if (File.Exists(outputPath)) File.Delete(outputPath);

        using var mainDoc = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);
        var mainPart = mainDoc.AddMainDocumentPart();
        mainPart.Document = new Document();
        var body = mainPart.Document.AppendChild(new Body());

        // The style part must exist because heading paragraphs refer to the Heading1–Heading4
        // style ids.
        EnsureDocxStyles(mainPart);

        // Each inline picture gets its own id from this counter, starting at 1, used in both of
        // its drawing property elements.
        uint drawingId = 1;

        foreach (var block in doc.Blocks)
        {
            switch (block)
            {
                case RichPageBreak:
                    body.AppendChild(new Paragraph(
                        new Run(new OpenXmlElement[] { new Break { Type = BreakValues.Page } })
                    ));
                    break;

                case RichHorizontalRule:
                    // A rule is an empty paragraph with only a bottom border. Border size is in
                    // eighths of a point, and spacing of 120 twentieths gives 6 pt above and
                    // below.
                    body.AppendChild(new Paragraph(
                        new ParagraphProperties(
                            new ParagraphBorders(
                                new OpenXmlElement[] { new BottomBorder { Val = BorderValues.Single, Size = 6, Color = "CBD5E1" } }
                            ),
                            new SpacingBetweenLines { Before = "120", After = "120" }
                        )
                    ));
                    break;

                // The guard skips images with no bytes. No other case matches a RichImageBlock, so
                // such blocks produce nothing.
                case RichImageBlock img when img.PngBytes.Length > 0:
                {
                    // Each image gets its own PNG part, and the relationship id ties the drawing's
                    // Blip to that part.
                    var imagePart = mainPart.AddImagePart(DocumentFormat.OpenXml.Packaging.ImagePartType.Png);
                    using (var ms = new MemoryStream(img.PngBytes)) imagePart.FeedData(ms);
                    string relId = mainPart.GetIdOfPart(imagePart);

                    body.AppendChild(new Paragraph(
                        new ParagraphProperties(
                            new Justification { Val = MapDocxAlign(img.Align) },
                            new SpacingBetweenLines { Before = "100", After = "120" }
                        ),
                        new Run(new OpenXmlElement[] { BuildDocxDrawing(relId, drawingId++, img.WidthPt, img.HeightPt) })
                    ));
                    break;
                }
                
                case RichParagraph rp:
                    body.AppendChild(BuildDocxParagraph(rp));
                    break;

                case RichTable rt:
                    body.AppendChild(BuildDocxTable(rt));
                    break;
            }
        }

        // The creator metadata is fixed. The title property is set only when the document has a
        // non-blank title.
        mainDoc.PackageProperties.Creator = "Órbita Docs";
        if (!string.IsNullOrWhiteSpace(doc.Title))
            mainDoc.PackageProperties.Title = doc.Title;

        mainDoc.Save();
    }

    private static void EnsureDocxStyles(MainDocumentPart mainPart)
    {
        // Adds a new style part each call, so this runs once per newly created document.
        var stylePart = mainPart.AddNewPart<StyleDefinitionsPart>();
        // Font sizes are in half-points, so "22" is 11 pt. Line "276" with Auto rule is 276/240 =
        // 1.15 lines, and After "120" twentieths is 6 pt.
        var styles = new Styles(
            new DocDefaults(
                new RunPropertiesDefault(
                    new RunPropertiesBaseStyle(
                        new RunFonts { Ascii = "Segoe UI", HighAnsi = "Segoe UI" },
                        new FontSize { Val = "22" },
                        new Color { Val = "1E293B" }
                    )
                ),
                new ParagraphPropertiesDefault(
                    new ParagraphPropertiesBaseStyle(
                        new SpacingBetweenLines { After = "120", Line = "276", LineRule = LineSpacingRuleValues.Auto }
                    )
                )
            )
        );

        // Only four heading styles are defined; BuildDocxParagraph clamps deeper levels to
        // Heading4. "40" half-points is 20 pt, and spacing values are in twentieths of a point.
        styles.Append(CreateHeadingStyle("Heading1", "Heading 1", "40", "0F172A", "240", "120"));
        styles.Append(CreateHeadingStyle("Heading2", "Heading 2", "30", "1E293B", "200", "100"));
        styles.Append(CreateHeadingStyle("Heading3", "Heading 3", "25", "334155", "160", "80"));
        styles.Append(CreateHeadingStyle("Heading4", "Heading 4", "22", "475569", "120", "60"));

        stylePart.Styles = styles;
        stylePart.Styles.Save();
    }

    /// <summary>
    /// Builds a bold paragraph style with the given size and color. KeepNext keeps the heading on
    /// the same page as the paragraph after it.
    /// </summary>
    private static Style CreateHeadingStyle(string id, string name, string halfPts, string hexColor, string spaceBefore, string spaceAfter)
    {
        return new Style(
            new StyleName { Val = name },
            new StyleParagraphProperties(
                new SpacingBetweenLines { Before = spaceBefore, After = spaceAfter },
                new KeepNext()
            ),
            new StyleRunProperties(
                new Bold(),
                new FontSize { Val = halfPts },
                new Color { Val = hexColor }
            )
        )
        {
            Type = StyleValues.Paragraph,
            StyleId = id
        };
    }

    private static Paragraph BuildDocxParagraph(RichParagraph rp)
    {
        var pProps = new ParagraphProperties();

        if (rp.HeadingLevel > 0)
        {
            // Levels above 4 use Heading4, so an HTML h6 is styled as a level-4 heading.
            int lvl = Math.Clamp(rp.HeadingLevel, 1, 4);
            pProps.AppendChild(new ParagraphStyleId { Val = $"Heading{lvl}" });
        }

        // Left is the DOCX default, so justification is written only for other alignments.
        if (rp.Align != RichAlign.Left)
            pProps.AppendChild(new Justification { Val = MapDocxAlign(rp.Align) });

        // The quote and code-block branches come first and skip list indentation. A quote gets a
        // thick left border, a fixed 360-twip indent, and default shading when its background is
        // missing or not six hex digits.
        if (rp.IsBlockquote)
        {
            pProps.AppendChild(new ParagraphBorders(
                new OpenXmlElement[] { new LeftBorder { Val = BorderValues.Single, Size = 18, Space = 10, Color = "06B6D4" } }
            ));
            pProps.AppendChild(new Indentation { Left = "360" });
            pProps.AppendChild(new Shading { Val = ShadingPatternValues.Clear, Fill = CleanHex6(rp.BgHexColor) ?? "F8FAFC" });
        }
        else if (rp.IsCodeBlock)
        {
            pProps.AppendChild(new Shading { Val = ShadingPatternValues.Clear, Fill = CleanHex6(rp.BgHexColor) ?? "F1F5F9" });
            // Code lines get tight spacing, single line height (240/240), and 180-twip indents on
            // both sides.
            pProps.AppendChild(new SpacingBetweenLines { Before = "20", After = "20", Line = "240", LineRule = LineSpacingRuleValues.Auto });
            pProps.AppendChild(new Indentation { Left = "180", Right = "180" });
        }
        else
        {
            var bgFill = CleanHex6(rp.BgHexColor);
            if (bgFill != null) pProps.AppendChild(new Shading { Val = ShadingPatternValues.Clear, Fill = bgFill });

            if (!string.IsNullOrEmpty(rp.ListMarker) || rp.IndentLevel > 0)
            {
                // Each level is 360 twips, a quarter inch, and a marker adds one level. The
                // 240-twip hanging indent lets wrapped lines align past the marker. IndentLevel 1
                // with a marker gives Left 720 and Hanging 240.
                int level = rp.IndentLevel + (string.IsNullOrEmpty(rp.ListMarker) ? 0 : 1);
                int indentTwips = level * 360;
                pProps.AppendChild(new Indentation { Left = indentTwips.ToString(CultureInfo.InvariantCulture), Hanging = string.IsNullOrEmpty(rp.ListMarker) ? null : "240" });
            }
        }

        var para = new Paragraph(pProps);

        // The marker is its own bold, colored run with a trailing space, kept by Preserve so it
        // does not merge into the text.
        if (!string.IsNullOrEmpty(rp.ListMarker))
        {
            para.AppendChild(new Run(
                new OpenXmlElement[]
                {
                    new RunProperties(new OpenXmlElement[] { new Bold { }, new Color { Val = "0284C7" } }),
                    new Text($"{rp.ListMarker} ") { Space = SpaceProcessingModeValues.Preserve }
                }
            ));
        }

        foreach (var s in rp.Spans)
        {
            var rProps = new RunProperties();
            if (s.Bold) rProps.AppendChild(new Bold());
            if (s.Italic) rProps.AppendChild(new Italic());
            if (s.Underline) rProps.AppendChild(new Underline { Val = UnderlineValues.Single });
            if (s.Strike) rProps.AppendChild(new Strike());

            // Code spans with no explicit family fall back to Consolas, as the parsers do.
            string? fontFamily = s.FontFamily ?? (s.IsCode ? "Consolas" : null);
            if (!string.IsNullOrEmpty(fontFamily))
            {
                rProps.AppendChild(new RunFonts { Ascii = fontFamily, HighAnsi = fontFamily });
            }

            if (s.FontSizePt is double fpt && fpt > 1)
            {
                // Points become half-points clamped to 8–200, which is 4–100 pt. 9.5 pt gives 19.
                int halfPt = Math.Clamp((int)Math.Round(fpt * 2.0), 8, 200);
                rProps.AppendChild(new FontSize { Val = halfPt.ToString(CultureInfo.InvariantCulture) });
            }

            // Colors are written only when they clean to six hex digits; other values are left
            // out.
            if (CleanHex6(s.HexColor) is string textHex)
                rProps.AppendChild(new Color { Val = textHex });

            if (CleanHex6(s.BgHexColor) is string shadeHex)
                rProps.AppendChild(new Shading { Val = ShadingPatternValues.Clear, Fill = shadeHex });

            var run = new Run(rProps);
            // Splits on "\n" with a Break between parts, so a span of just "\n" yields an empty
            // text, a break and another empty text.
            var parts = s.Text.Split('\n');
            for (int p = 0; p < parts.Length; p++)
            {
                if (p > 0) run.AppendChild(new Break());
                run.AppendChild(new Text(parts[p]) { Space = SpaceProcessingModeValues.Preserve });
            }
            para.AppendChild(run);
        }

        return para;
    }

    private static DocumentFormat.OpenXml.Wordprocessing.Table BuildDocxTable(RichTable rt)
    {
        // Table width 5000 is in pct units, which OOXML counts in fiftieths of a percent, so this
        // is full width. Border size 4 is half a point; cell margins are in twips.
        var tbl = new DocumentFormat.OpenXml.Wordprocessing.Table(
            new TableProperties(
                new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
                new TableBorders(
                    new OpenXmlElement[]
                    {
                        new TopBorder { Val = BorderValues.Single, Size = 4, Color = "CBD5E1" },
                        new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "CBD5E1" },
                        new LeftBorder { Val = BorderValues.Single, Size = 4, Color = "CBD5E1" },
                        new RightBorder { Val = BorderValues.Single, Size = 4, Color = "CBD5E1" },
                        new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "CBD5E1" },
                        new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "CBD5E1" }
                    }
                ),
                new TableCellMarginDefault(
                    new OpenXmlElement[]
                    {
                        new TopMargin { Width = "80", Type = TableWidthUnitValues.Dxa },
                        new BottomMargin { Width = "80", Type = TableWidthUnitValues.Dxa },
                        new TableCellLeftMargin { Width = 100, Type = TableWidthValues.Dxa },
                        new TableCellRightMargin { Width = 100, Type = TableWidthValues.Dxa }
                    }
                )
            )
        );

        // Counts grid columns including spans. A table with no rows gets one grid column.
        int colCount = rt.Rows.Count > 0 ? rt.Rows.Max(r => r.Cells.Sum(c => Math.Max(1, c.ColSpan))) : 1;
        var grid = new TableGrid();
        // Weights are used only when their count equals the column count and their sum is above
        // zero. Otherwise every column gets weight 1.
        double totalW = rt.ColumnWeights.Count == colCount && rt.ColumnWeights.Sum() > 0 ? rt.ColumnWeights.Sum() : colCount;

        for (int c = 0; c < colCount; c++)
        {
            double w = rt.ColumnWeights.Count == colCount ? rt.ColumnWeights[c] : 1.0;
            // 9000 twips are shared by weight, with a floor of 400. Three equal columns get 3000
            // each; weights 3 and 1 give 6750 and 2250.
            int gridW = Math.Max(400, (int)Math.Round(9000.0 * (w / totalW)));
            grid.AppendChild(new GridColumn { Width = gridW.ToString(CultureInfo.InvariantCulture) });
        }
        tbl.AppendChild(grid);

        foreach (var r in rt.Rows)
        {
            var row = new DocumentFormat.OpenXml.Wordprocessing.TableRow();
            // TableHeader marks the row as a header row that Word repeats at the top of each page.
            if (r.IsHeader) row.AppendChild(new TableRowProperties(new TableHeader()));

            foreach (var c in r.Cells)
            {
                var cProps = new TableCellProperties();
                if (c.ColSpan > 1) cProps.AppendChild(new GridSpan { Val = c.ColSpan });

                // Cells without a valid explicit background get the header shade when the cell or
                // its whole row is a header.
                string? cellBg = CleanHex6(c.BgHexColor) ?? (c.IsHeader || r.IsHeader ? "F1F5F9" : null);
                if (cellBg != null) cProps.AppendChild(new Shading { Val = ShadingPatternValues.Clear, Fill = cellBg });

                var cell = new TableCell(cProps);
                // A cell with no paragraphs still gets an empty one, because WordprocessingML
                // needs every table cell to end with a paragraph.
                if (c.Paragraphs.Count == 0)
                    cell.AppendChild(new Paragraph());
                else
                    foreach (var p in c.Paragraphs)
                        cell.AppendChild(BuildDocxParagraph(p));

                row.AppendChild(cell);
            }
            tbl.AppendChild(row);
        }
        return tbl;
    }

    /// <summary>
    /// Sizes of 1 pt or less default to 240×160 pt. Anything wider than 468 pt is scaled down with
    /// its aspect ratio kept, so 600×450 becomes 468×351.
    /// </summary>
    private static DocxDrawing BuildDocxDrawing(string relId, uint id, double widthPt, double heightPt)
    {
        const double maxWidthPt = 468;
        double wPt = widthPt > 1 ? widthPt : 240, hPt = heightPt > 1 ? heightPt : 160;

        if (wPt > maxWidthPt)
        {
            double scale = maxWidthPt / wPt;
            wPt *= scale; hPt *= scale;
        }

        // Converts at 12700 EMU per point, with at least 9525 EMU on each side. 468×351 pt gives
        // 5943600×4457700 EMU.
        long emuW = Math.Max(9525L, (long)Math.Round(wPt * 12700.0));
        long emuH = Math.Max(9525L, (long)Math.Round(hPt * 12700.0));

        // An inline drawing whose Extent and Transform Extents carry the same size. NoChangeAspect
        // locks the ratio, and the Blip's Embed points at the image part through relId.
        return new DocxDrawing(
            new DocxInline(
                new DW.Extent { Cx = emuW, Cy = emuH },
                new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                new DW.DocProperties { Id = id, Name = $"Picture {id}" },
                new DW.NonVisualGraphicFrameDrawingProperties(
                    new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks { NoChangeAspect = true }
                ),
                new DocumentFormat.OpenXml.Drawing.Graphic(
                    new DocumentFormat.OpenXml.Drawing.GraphicData(
                        new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
                            new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties(
                                new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties { Id = id, Name = $"Image{id}.png" },
                                new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties()
                            ),
                            new DocumentFormat.OpenXml.Drawing.Pictures.BlipFill(
                                new DocumentFormat.OpenXml.Drawing.Blip { Embed = relId },
                                new DocumentFormat.OpenXml.Drawing.Stretch(
                                    new DocumentFormat.OpenXml.Drawing.FillRectangle()
                                )
                            ),
                            new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(
                                new DocumentFormat.OpenXml.Drawing.Transform2D(
                                    new DocumentFormat.OpenXml.Drawing.Offset { X = 0L, Y = 0L },
                                    new DocumentFormat.OpenXml.Drawing.Extents { Cx = emuW, Cy = emuH }
                                ),
                                new DocumentFormat.OpenXml.Drawing.PresetGeometry(
                                    new DocumentFormat.OpenXml.Drawing.AdjustValueList()
                                )
                                {
                                    Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle
                                }
                            )
                        )
                    )
                    {
                        Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture"
                    }
                )
            )
            {
                DistanceFromTop = 0U,
                DistanceFromBottom = 0U,
                DistanceFromLeft = 0U,
                DistanceFromRight = 0U
            }
        );
    }

    /// <summary>
    /// Justify maps to Both, the WordprocessingML value for text justified to both margins.
    /// </summary>
    private static JustificationValues MapDocxAlign(RichAlign align) => align switch
    {
        RichAlign.Center => JustificationValues.Center,
        RichAlign.Right => JustificationValues.Right,
        RichAlign.Justify => JustificationValues.Both,
        _ => JustificationValues.Left
    };

    /// <summary>
    /// Accepts only six hex digits, with an optional "#", and returns them uppercase without the
    /// "#". A three-digit form such as "#abc" returns null here.
    /// </summary>
    private static string? CleanHex6(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        var val = hex.Trim().TrimStart('#').ToUpperInvariant();
        return val.Length == 6 && val.All(Uri.IsHexDigit) ? val : null;
    }

    // ==========================================================================
    //              RichDocument -> PDF  /  DOCX -> HTML / Markdown
    // ==========================================================================

    public static void WriteRichPdf(RichDocument doc, string outputPath)
    {
        // The rendering itself is done entirely by DocxRichPdfRenderer.
        DocxRichPdfRenderer.RenderRichDocumentToPdf(doc, outputPath);
    }

    /// <summary>
    /// Builds a standalone HTML page from a DOCX, with images embedded as data URIs and a small
    /// inline stylesheet.
    /// </summary>
    public static string ExportDocxToHtml(string docxPath)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'>");
        // The file name without extension, HTML-encoded, becomes the page title.
        sb.AppendLine($"<title>{WebUtility.HtmlEncode(Path.GetFileNameWithoutExtension(docxPath))}</title>");
        sb.AppendLine("<style>body{font-family:'Segoe UI',sans-serif;max-width:860px;margin:40px auto;padding:0 24px;line-height:1.65;color:#1e293b;background:#fff;}h1,h2,h3,h4{color:#0f172a;margin-top:1.2em;}table{border-collapse:collapse;width:100%;margin:16px 0;}td,th{border:1px solid #cbd5e1;padding:8px 10px;vertical-align:top;}th{background:#f1f5f9;font-weight:700;}img{max-width:100%;height:auto;margin:10px 0;}blockquote{border-left:4px solid #06b6d4;padding:8px 14px;background:#f8fafc;margin:12px 0;}</style>");
        sb.AppendLine("</head><body>");

        // The package is opened read-only and the source file is never modified.
        using (var doc = WordprocessingDocument.Open(docxPath, false))
        {
            var mainPart = doc.MainDocumentPart;
            var body = mainPart?.Document?.Body;
            if (mainPart is not null && body is not null)
            {
                // Theme colors, styles and numbering are read once and shared by every paragraph
                // and run renderer.
                var themeColors = ReadThemeColorMap(mainPart);
                var styles = ReadDocxStyleLookup(mainPart);
                var numbering = ReadDocxNumberingLookup(mainPart);

                // Consecutive list paragraphs share one ul or ol, and switching kind closes the
                // other first. Any non-list paragraph, table, or the end of the body closes the
                // open list. List levels are not nested in the output.
                bool inUl = false, inOl = false;
                void closeLists()
                {
                    if (inUl) { sb.AppendLine("</ul>"); inUl = false; }
                    if (inOl) { sb.AppendLine("</ol>"); inOl = false; }
                }

                foreach (var child in body.ChildElements)
                {
                    if (child is Paragraph p)
                    {
                        var (isListItem, isBullet, _, _, _) = ResolveParagraphListInfo(p, numbering);
                        if (isListItem)
                        {
                            if (isBullet)
                            {
                                if (inOl) { sb.AppendLine("</ol>"); inOl = false; }
                                if (!inUl) { sb.AppendLine("<ul>"); inUl = true; }
                            }
                            else
                            {
                                if (inUl) { sb.AppendLine("</ul>"); inUl = false; }
                                if (!inOl) { sb.AppendLine("<ol>"); inOl = true; }
                            }

                            sb.AppendLine($"<li>{RenderDocxParagraphInnerHtml(p, mainPart, styles, themeColors)}</li>");
                            continue;
                        }

                        closeLists();
                        var inner = RenderDocxParagraphInnerHtml(p, mainPart, styles, themeColors);
                        // Non-list paragraphs with no rendered content are dropped.
                        if (string.IsNullOrWhiteSpace(inner)) continue;

                        var styleId = p.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                        int level = InferHeadingLevel(styleId, styles);
                        var cssBlock = new List<string>();
                        var jc = p.ParagraphProperties?.Justification?.Val?.Value;
                        if (jc == JustificationValues.Center) cssBlock.Add("text-align:center");
                        else if (jc == JustificationValues.Right) cssBlock.Add("text-align:right");
                        else if (jc == JustificationValues.Both) cssBlock.Add("text-align:justify");

                        var paraBg = ResolveShadingHex(p.ParagraphProperties?.Shading, themeColors);
                        if (paraBg != null) cssBlock.Add($"background-color:{paraBg};padding:6px 10px");

                        string blockAttr = cssBlock.Count > 0 ? $" style='{string.Join(";", cssBlock)}'" : "";

                        // Levels 1–6 become headings and a style id containing "quote" becomes a
                        // blockquote; everything else is a p.
                        if (level >= 1 && level <= 6) sb.AppendLine($"<h{level}{blockAttr}>{inner}</h{level}>");
                        else if ((styleId ?? "").Contains("quote", StringComparison.OrdinalIgnoreCase)) sb.AppendLine($"<blockquote{blockAttr}>{inner}</blockquote>");
                        else sb.AppendLine($"<p{blockAttr}>{inner}</p>");
                    }
                    else if (child is DocumentFormat.OpenXml.Wordprocessing.Table tbl)
                    {
                        closeLists();
                        sb.AppendLine("<table>");
                        var rows = tbl.Elements<DocumentFormat.OpenXml.Wordprocessing.TableRow>().ToList();
                        for (int ri = 0; ri < rows.Count; ri++)
                        {
                            // Every cell in a row marked as a header row becomes a th.
                            bool rowIsHeader = rows[ri].TableRowProperties?.Elements<TableHeader>().Any() ?? false;
                            sb.AppendLine("<tr>");

                            foreach (var cell in rows[ri].Elements<DocumentFormat.OpenXml.Wordprocessing.TableCell>())
                            {
                                var vMerge = cell.TableCellProperties?.VerticalMerge;
                                // In WordprocessingML, a vMerge with no value or with "continue"
                                // continues the merged cell above, so these cells are not written.
                                if (vMerge != null && (vMerge.Val == null || vMerge.Val.Value == MergedCellValues.Continue)) continue;

                                int gridSpan = cell.TableCellProperties?.GridSpan?.Val?.Value ?? 1;
                                string? cellBg = ResolveShadingHex(cell.TableCellProperties?.Shading, themeColors);

                                string spanAttr = gridSpan > 1 ? $" colspan='{gridSpan}'" : "";
                                string bgAttr = cellBg != null ? $" style='background-color:{cellBg}'" : "";

                                string tagName = rowIsHeader ? "th" : "td";
                                var cellParts = new List<string>();

                                foreach (var ptc in cell.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
                                {
                                    string innerHtml = RenderDocxParagraphInnerHtml(ptc, mainPart, styles, themeColors);
                                    if (!string.IsNullOrWhiteSpace(innerHtml)) cellParts.Add(innerHtml);
                                }

                                // Several paragraphs in one cell are joined with <br/>, and empty
                                // ones are left out.
                                sb.AppendLine($"<{tagName}{spanAttr}{bgAttr}>{string.Join("<br/>", cellParts)}</{tagName}>");
                            }
                            sb.AppendLine("</tr>");
                        }
                        sb.AppendLine("</table>");
                    }
                }
                // Closes a list still open at the end of the body.
                closeLists();
            }
        }

        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Converts the body of a DOCX to Markdown, checking paragraphs for heading, then list, then
    /// quote, then plain text, and converting tables to pipe tables.
    /// </summary>
    public static string ExportDocxToMarkdown(string docxPath)
    {
        var md = new StringBuilder();
        using (var doc = WordprocessingDocument.Open(docxPath, false))
        {
            var mainPart = doc.MainDocumentPart;
            var body = mainPart?.Document?.Body;
            // A package with no main part or body gives an empty string.
            if (mainPart is null || body is null) return string.Empty;

            var styles = ReadDocxStyleLookup(mainPart);
            var numbering = ReadDocxNumberingLookup(mainPart);
            var listCounters = new Dictionary<(int numId, int iLvl), int>();

            foreach (var child in body.ChildElements)
            {
                if (child is Paragraph p)
                {
                    var inner = RenderDocxParagraphInnerMarkdown(p, styles).Trim();
                    if (string.IsNullOrEmpty(inner))
                    {
                        // An empty paragraph becomes a blank line, keeping the spacing between
                        // blocks.
                        md.AppendLine();
                        continue;
                    }

                    var styleId = p.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                    int level = InferHeadingLevel(styleId, styles);
                    if (level >= 1 && level <= 6)
                    {
                        // The "\n" inside the text plus AppendLine leaves a blank line after each
                        // heading; quotes and plain paragraphs do the same below.
                        md.AppendLine($"{new string('#', level)} {inner}\n");
                        continue;
                    }

                    var (isListItem, isBullet, numId, iLvl, start) = ResolveParagraphListInfo(p, numbering);
                    if (isListItem)
                    {
                        // Two spaces per list level, matching how ParseMarkdown reads nesting
                        // back.
                        string indent = new string(' ', iLvl * 2);
                        if (isBullet)
                        {
                            md.AppendLine($"{indent}- {inner}");
                        }
                        else
                        {
                            var key = (numId, iLvl);
                            // Counters are kept per (numId, level), starting at the level's start
                            // value and going up by one. They are never reset, so a later
                            // paragraph reusing a numId continues the count: start 1 gives 1, 2,
                            // 3.
                            int number = listCounters.TryGetValue(key, out int cur) ? cur + 1 : start;
                            listCounters[key] = number;
                            md.AppendLine($"{indent}{number}. {inner}");
                        }
                        continue;
                    }

                    if ((styleId ?? "").Contains("quote", StringComparison.OrdinalIgnoreCase))
                    {
                        md.AppendLine($"> {inner}\n");
                    }
                    else
                    {
                        md.AppendLine($"{inner}\n");
                    }
                }
                else if (child is DocumentFormat.OpenXml.Wordprocessing.Table tbl)
                {
                    var rows = tbl.Elements<DocumentFormat.OpenXml.Wordprocessing.TableRow>().ToList();
                    if (rows.Count == 0) continue;

                    var matrix = new List<List<string>>();
                    foreach (var r in rows)
                    {
                        var rowTexts = new List<string>();
                        foreach (var c in r.Elements<DocumentFormat.OpenXml.Wordprocessing.TableCell>())
                        {
                            // Cell paragraphs are joined with spaces, pipes are escaped, and line
                            // breaks are flattened, so each row stays on one Markdown line.
                            string cellText = string.Join(" ", c.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>()
                                .Select(cp => RenderDocxParagraphInnerMarkdown(cp, styles).Trim())
                                .Where(s => s.Length > 0)).Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");

                            int gridSpan = c.TableCellProperties?.GridSpan?.Val?.Value ?? 1;
                            rowTexts.Add(cellText);
                            // A gridSpan adds empty placeholder cells, so later columns stay
                            // aligned under the header.
                            for (int s = 1; s < gridSpan; s++) rowTexts.Add(string.Empty);
                        }
                        if (rowTexts.Count > 0) matrix.Add(rowTexts);
                    }

                    if (matrix.Count > 0)
                    {
                        // Rows are padded to the widest row.
                        int maxCols = matrix.Max(z => z.Count);
                        for (int r = 0; r < matrix.Count; r++)
                        {
                            var rowFields = Enumerable.Range(0, maxCols).Select(c => c < matrix[r].Count ? matrix[r][c] : "");
                            md.AppendLine($"| {string.Join(" | ", rowFields)} |");
                            if (r == 0)
                            {
                                // The first row is always treated as the header, followed by the
                                // separator row.
                                md.AppendLine($"| {string.Join(" | ", Enumerable.Repeat("---", maxCols))} |");
                            }
                        }
                        md.AppendLine();
                    }
                }
            }
        }
        return md.ToString();
    }

    /// <summary>
    /// Maps theme color names to "#RRGGBB" from the theme's color scheme, case-insensitively. Dark
    /// and light slots are also stored under their text and background names, so a reference in
    /// either form finds the color.
    /// </summary>
    private static Dictionary<string, string> ReadThemeColorMap(MainDocumentPart mainPart)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var scheme = mainPart.ThemePart?.Theme?.ThemeElements?.ColorScheme;
        if (scheme is null) return map;

        void Add(string key, OpenXmlCompositeElement? colorContainer)
        {
            if (colorContainer is null) return;
            // An explicit RGB value is preferred. Otherwise the system color's last computed value
            // is used.
            var hex = colorContainer.GetFirstChild<DocumentFormat.OpenXml.Drawing.RgbColorModelHex>()?.Val?.Value;
            if (!string.IsNullOrWhiteSpace(hex))
            {
                map[key] = "#" + hex.TrimStart('#');
            }
            else
            {
                var sys = colorContainer.GetFirstChild<DocumentFormat.OpenXml.Drawing.SystemColor>()?.LastColor?.Value;
                if (!string.IsNullOrWhiteSpace(sys)) map[key] = "#" + sys.TrimStart('#');
            }
        }

        Add("dark1", scheme.Dark1Color); Add("text1", scheme.Dark1Color);
        Add("light1", scheme.Light1Color); Add("background1", scheme.Light1Color);
        Add("dark2", scheme.Dark2Color); Add("text2", scheme.Dark2Color);
        Add("light2", scheme.Light2Color); Add("background2", scheme.Light2Color);
        Add("accent1", scheme.Accent1Color); Add("accent2", scheme.Accent2Color);
        Add("accent3", scheme.Accent3Color); Add("accent4", scheme.Accent4Color);
        Add("accent5", scheme.Accent5Color); Add("accent6", scheme.Accent6Color);
        Add("hyperlink", scheme.Hyperlink); Add("followedHyperlink", scheme.FollowedHyperlinkColor);

        return map;
    }

    /// <summary>
    /// Maps each style id to its definition case-insensitively; a later duplicate id replaces an
    /// earlier one.
    /// </summary>
    private static Dictionary<string, Style> ReadDocxStyleLookup(MainDocumentPart mainPart)
    {
        var map = new Dictionary<string, Style>(StringComparer.OrdinalIgnoreCase);
        var styles = mainPart.StyleDefinitionsPart?.Styles;
        if (styles is null) return map;

        foreach (var s in styles.Elements<Style>())
        {
            if (!string.IsNullOrEmpty(s.StyleId?.Value)) map[s.StyleId.Value] = s;
        }
        return map;
    }

    /// <summary>
    /// Builds numId, then level index, then (isBullet, start). Abstract definitions are read first,
    /// then each numbering instance is linked to its abstract's levels; instances naming an unknown
    /// abstract are skipped.
    /// </summary>
    private static Dictionary<int, Dictionary<int, (bool isBullet, int start)>> ReadDocxNumberingLookup(MainDocumentPart mainPart)
    {
        var result = new Dictionary<int, Dictionary<int, (bool isBullet, int start)>>();
        var numbering = mainPart.NumberingDefinitionsPart?.Numbering;
        if (numbering is null) return result;

        var abstractMap = new Dictionary<int, Dictionary<int, (bool isBullet, int start)>>();
        foreach (var an in numbering.Elements<AbstractNum>())
        {
            if (an.AbstractNumberId?.HasValue != true) continue;

            var levels = new Dictionary<int, (bool isBullet, int start)>();
            foreach (var lv in an.Elements<Level>())
            {
                int ilvl = lv.LevelIndex?.Value ?? 0;
                // A level is a bullet only when its format is bullet; every other format counts as
                // numbered. The start value defaults to 1.
                bool isBullet = lv.NumberingFormat?.Val?.Value == NumberFormatValues.Bullet;
                int start = lv.StartNumberingValue?.Val?.Value ?? 1;
                levels[ilvl] = (isBullet, start);
            }
            abstractMap[an.AbstractNumberId.Value] = levels;
        }

        foreach (var num in numbering.Elements<NumberingInstance>())
        {
            int? numId = num.NumberID?.Value;
            int? abstractId = num.AbstractNumId?.Val?.Value;
            if (numId != null && abstractId != null && abstractMap.TryGetValue(abstractId.Value, out var levels))
            {
                result[numId.Value] = levels;
            }
        }
        return result;
    }

    /// <summary>
    /// A paragraph with a numId in its numbering properties is a list item, at level 0 unless one
    /// is given. An unknown numId or level falls back to a bullet starting at 1.
    /// </summary>
    private static (bool isListItem, bool isBullet, int numId, int iLvl, int start) ResolveParagraphListInfo(
        Paragraph p, Dictionary<int, Dictionary<int, (bool isBullet, int start)>> numbering)
    {
        var numProps = p.ParagraphProperties?.NumberingProperties;
        if (numProps is not null && numProps.NumberingId?.Val?.Value is int numId)
        {
            int iLvl = numProps.NumberingLevelReference?.Val?.Value ?? 0;
            if (numbering.TryGetValue(numId, out var levels) && levels.TryGetValue(iLvl, out var info))
                return (true, info.isBullet, numId, iLvl, info.start);
            return (true, true, numId, iLvl, 1);
        }
        return (false, false, 0, 0, 1);
    }

    private static int InferHeadingLevel(string? styleId, Dictionary<string, Style> styles)
    {
        if (string.IsNullOrWhiteSpace(styleId)) return 0;

        string lookup = styleId;
        if (styles.TryGetValue(styleId, out var styleDef))
        {
            // Combines the style name with the id so either can match. Id "Heading2" named
            // "heading 2" gives "heading 2 heading2", which yields 2.
            if (!string.IsNullOrEmpty(styleDef.StyleName?.Val?.Value)) lookup = $"{styleDef.StyleName.Val.Value} {styleId}";
        }

        var s = lookup.ToLowerInvariant();
        // "subtitle" is checked first because it also contains "title". "Subtitle" gives 2 and
        // "Title" gives 1.
        if (s.Contains("subtitle")) return 2;
        if (s.Contains("title") && !s.Contains("sub")) return 1;

        // Also accepts Spanish style names such as "Título 3" or "Titulo3", with or without a
        // space before the digit.
        var m = Regex.Match(s, @"(?:heading|título|titulo)\s*([1-6])");
        if (m.Success && int.TryParse(m.Groups[1].Value, out int n)) return n;

        return 0;
    }

    /// <summary>
    /// Uses an explicit fill unless it is "auto" or not six hex digits, then falls back to the
    /// theme fill, and otherwise returns null.
    /// </summary>
    private static string? ResolveShadingHex(Shading? shd, Dictionary<string, string> themeColors)
    {
        if (shd is null) return null;
        var fill = shd.Fill?.Value;
        if (!string.IsNullOrWhiteSpace(fill) && !fill.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            var v = CleanHex6(fill);
            if (v != null) return "#" + v;
        }

        var themeFill = shd.ThemeFill?.Value;
        if (themeFill.HasValue && themeColors.TryGetValue(themeFill.Value.ToString(), out var mapped)) return mapped;
        return null;
    }

    /// <summary>
    /// Only runs and hyperlinks directly inside the paragraph produce output; the paragraph style
    /// id is passed down to each run.
    /// </summary>
    private static string RenderDocxParagraphInnerHtml(Paragraph p, MainDocumentPart mainPart,
        Dictionary<string, Style> styles, Dictionary<string, string> themeColors)
    {
        var sb = new StringBuilder();
        var pStyleId = p.ParagraphProperties?.ParagraphStyleId?.Val?.Value;

        foreach (var child in p.ChildElements)
        {
            if (child is Run r)
            {
                sb.Append(RenderRunHtml(r, mainPart, pStyleId, styles, themeColors));
            }
            else if (child is DocumentFormat.OpenXml.Wordprocessing.Hyperlink hl)
            {
                string href = "#";
                if (!string.IsNullOrEmpty(hl.Id?.Value))
                {
                    // The href comes from the hyperlink relationship and passes through
                    // ResolveExportHref; a link without one keeps "#".
                    var rel = mainPart.HyperlinkRelationships.FirstOrDefault(x => x.Id == hl.Id.Value);
                    if (rel?.Uri != null) href = ResolveExportHref(rel.Uri);
                }
                var inner = new StringBuilder();
                foreach (var hr in hl.Elements<Run>()) inner.Append(RenderRunHtml(hr, mainPart, pStyleId, styles, themeColors));
                // The href is HTML-encoded because it sits inside a single-quoted attribute.
                sb.Append($"<a href='{WebUtility.HtmlEncode(href)}'>{inner}</a>");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Absolute URIs are kept only for the listed schemes; any other absolute URI becomes "#". A
    /// relative text with a colon before any "/", "?" or "#" counts as a scheme and also becomes
    /// "#": "a:b" gives "#", while "docs/a:b" is kept.
    /// </summary>
    private static string ResolveExportHref(Uri uri)
    {
        var text = uri.ToString();
        if (uri.IsAbsoluteUri)
            return uri.Scheme is "http" or "https" or "mailto" or "ftp" or "file" ? text : "#";

        int colon = text.IndexOf(':');
        int sep = text.IndexOfAny(new[] { '/', '?', '#' });
        if (colon >= 0 && (sep < 0 || colon < sep)) return "#";
        return text;
    }

    private static string RenderRunHtml(Run r, MainDocumentPart mainPart, string? pStyleId, Dictionary<string, Style> styles, Dictionary<string, string> themeColors)
    {
        var subSb = new StringBuilder();
        // Images are output before the run's text, from both DrawingML blips and legacy VML image
        // data.
        foreach (var blip in r.Descendants<DocumentFormat.OpenXml.Drawing.Blip>())
        {
            var relImg = blip.Embed?.Value;
            if (!string.IsNullOrEmpty(relImg))
            {
                var imgHtml = TryBuildInlineHtmlImg(mainPart, relImg);
                if (imgHtml != null) subSb.Append(imgHtml);
            }
        }

        foreach (var vmlImg in r.Descendants<DocumentFormat.OpenXml.Vml.ImageData>())
        {
            var relVml = vmlImg.RelationshipId?.Value;
            if (!string.IsNullOrEmpty(relVml))
            {
                var imgHtml = TryBuildInlineHtmlImg(mainPart, relVml);
                if (imgHtml != null) subSb.Append(imgHtml);
            }
        }

        string raw = string.Concat(r.Elements<Text>().Select(t => t.Text));
        // A line break anywhere in the run adds one "\n" after the run's text; page and column
        // breaks are ignored.
        if (r.Elements<DocumentFormat.OpenXml.Wordprocessing.Break>().Any(b => b.Type == null || b.Type.Value == BreakValues.TextWrapping)) raw += "\n";
        if (raw.Length == 0) return subSb.ToString();

        var props = r.RunProperties;
        // A toggle counts as on when its element is present with no value or a true value.
        bool bold = props?.Bold != null && (props.Bold.Val == null || props.Bold.Val.Value);
        bool italic = props?.Italic != null && (props.Italic.Val == null || props.Italic.Val.Value);
        bool underline = props?.Underline != null && props.Underline.Val?.Value != UnderlineValues.None;
        bool strike = props?.Strike != null && (props.Strike.Val == null || props.Strike.Val.Value);

        string? resolvedFontColor = null;
        var colorVal = props?.Color?.Val?.Value;
        // An explicit color wins unless it is "auto". The theme color is used only when there is
        // no explicit value or it is "auto".
        if (colorVal != null && !colorVal.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            var tmp = CleanHex6(colorVal);
            if (tmp != null) resolvedFontColor = "#" + tmp;
        }
        else
        {
            var themeColorVal = props?.Color?.ThemeColor?.Value;
            if (themeColorVal.HasValue && themeColors.TryGetValue(themeColorVal.Value.ToString(), out var mapped)) resolvedFontColor = mapped;
        }

        // Run shading is checked before the highlight color.
        string? resolvedBg = ResolveShadingHex(props?.Shading, themeColors);
        if (resolvedBg == null)
        {
            var hcVal = props?.Highlight?.Val?.Value;
            if (hcVal != null && hcVal.Value != HighlightColorValues.None) resolvedBg = MapHighlightColor(hcVal.Value);
        }

        // Text is encoded before "\n" becomes <br/>, so the break tags are not escaped.
        string inner = WebUtility.HtmlEncode(raw).Replace("\n", "<br/>");
        // Nesting order puts strong outermost, then em, u and s.
        if (strike) inner = $"<s>{inner}</s>";
        if (underline) inner = $"<u>{inner}</u>";
        if (italic) inner = $"<em>{inner}</em>";
        if (bold) inner = $"<strong>{inner}</strong>";

        var styleDecl = new List<string>();
        if (resolvedFontColor != null) styleDecl.Add($"color:{resolvedFontColor}");
        if (resolvedBg != null) styleDecl.Add($"background-color:{resolvedBg}");

        var szVal = props?.FontSize?.Val?.Value;
        // The size is stored in half-points, so "21" becomes "font-size:10.5pt".
        if (szVal != null && double.TryParse(szVal, out double halfPts) && halfPts > 0) styleDecl.Add($"font-size:{(halfPts / 2.0).ToString("0.#", CultureInfo.InvariantCulture)}pt");

        if (styleDecl.Count > 0) inner = $"<span style='{string.Join(";", styleDecl)}'>{inner}</span>";
        subSb.Append(inner);
        return subSb.ToString();
    }

    /// <summary>
    /// Returns an img tag with the image part's bytes as a base64 data URI, or null when the id is
    /// not an image part, the part is empty, or reading fails.
    /// </summary>
    private static string? TryBuildInlineHtmlImg(MainDocumentPart mainPart, string relId)
    {
        try
        {
            if (mainPart.GetPartById(relId) is not ImagePart imgPart) return null;
            using var s = imgPart.GetStream();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            var bytes = ms.ToArray();
            if (bytes.Length == 0) return null;
            // The MIME type comes from the part's content type, or image/png when none is set.
            string mime = string.IsNullOrWhiteSpace(imgPart.ContentType) ? "image/png" : imgPart.ContentType;
            return $"<img src='data:{mime};base64,{Convert.ToBase64String(bytes)}' alt='image'/>";
        }
        catch { return null; }
    }

    /// <summary>
    /// Hyperlinks contribute only the Markdown of their runs, so link text appears as plain or
    /// formatted text.
    /// </summary>
    private static string RenderDocxParagraphInnerMarkdown(Paragraph p, Dictionary<string, Style> styles)
    {
        var sb = new StringBuilder();
        foreach (var child in p.ChildElements)
        {
            if (child is Run r)
            {
                sb.Append(RenderRunMarkdown(r));
            }
            else if (child is DocumentFormat.OpenXml.Wordprocessing.Hyperlink hl)
            {
                string inner = string.Concat(hl.Elements<Run>().Select(RenderRunMarkdown));
                sb.Append(inner);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Only Text elements are read, so images and breaks inside the run produce nothing here.
    /// </summary>
    private static string RenderRunMarkdown(Run r)
    {
        string raw = string.Concat(r.Elements<Text>().Select(t => t.Text));
        if (raw.Length == 0) return string.Empty;

        var props = r.RunProperties;
        bool bold = props?.Bold != null && (props.Bold.Val == null || props.Bold.Val.Value);
        bool italic = props?.Italic != null && (props.Italic.Val == null || props.Italic.Val.Value);
        bool strike = props?.Strike != null && (props.Strike.Val == null || props.Strike.Val.Value);

        string? fontName = props?.RunFonts?.Ascii?.Value ?? "";
        // A font name containing "consolas", "courier" or "mono" in any case marks the run as
        // code.
        bool isCode = fontName.ToLowerInvariant().Contains("consolas") || fontName.ToLowerInvariant().Contains("courier") || fontName.ToLowerInvariant().Contains("mono");

        // Leading and trailing whitespace stays outside the markers, so " bold " becomes "
        // **bold** ".
        string prefix = raw[..^raw.TrimStart().Length];
        string suffix = raw[raw.TrimEnd().Length..];
        string core = raw.Trim();

        // A whitespace-only run is returned unchanged, without markers.
        if (core.Length == 0) return raw;

        // Code takes precedence, and any bold, italic or strike on that run is dropped.
        if (isCode) core = $"`{core}`";
        else
        {
            // Strike is applied first, inside bold or italic, so bold strike text becomes
            // "**~~x~~**".
            if (strike) core = $"~~{core}~~";
            if (bold && italic) core = $"***{core}***";
            else if (bold) core = $"**{core}**";
            else if (italic) core = $"*{core}*";
        }

        return prefix + core + suffix;
    }

    /// <summary>
    /// Gives a fixed hex color for each named Word highlight in this list and null for any other
    /// value.
    /// </summary>
    internal static string? MapHighlightColor(HighlightColorValues hcv)
    {
        if (hcv == HighlightColorValues.Yellow) return "#FEF08A";
        if (hcv == HighlightColorValues.Green) return "#BBF7D0";
        if (hcv == HighlightColorValues.Cyan) return "#A5F3FC";
        if (hcv == HighlightColorValues.Magenta) return "#F5D0FE";
        if (hcv == HighlightColorValues.Blue) return "#BFDBFE";
        if (hcv == HighlightColorValues.Red) return "#FECACA";
        if (hcv == HighlightColorValues.DarkBlue) return "#1E3A8A";
        if (hcv == HighlightColorValues.DarkCyan) return "#155E75";
        if (hcv == HighlightColorValues.DarkGreen) return "#166534";
        if (hcv == HighlightColorValues.DarkMagenta) return "#701A75";
        if (hcv == HighlightColorValues.DarkRed) return "#991B1B";
        if (hcv == HighlightColorValues.DarkYellow) return "#854D0E";
        if (hcv == HighlightColorValues.DarkGray) return "#475569";
        if (hcv == HighlightColorValues.LightGray) return "#E2E8F0";
        if (hcv == HighlightColorValues.Black) return "#0F172A";
        return null;
    }

    /// <summary>
    /// Tag is a lowercased element name or one of "#text", "#root" and "#wrap". Text is used only
    /// by "#text" nodes and is kept undecoded; Children are in document order.
    /// </summary>
    private sealed class HtmlNode
    {
        public string Tag { get; set; } = "#text";
        public string Text { get; set; } = "";
        public Dictionary<string, string> Attrs { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<HtmlNode> Children { get; } = new();
    }

    /// <summary>
    /// Properties are init-only, and every merge builds a new instance, so a child's formatting
    /// never leaks back to its parent or siblings.
    /// </summary>
    private sealed class InlineStyleState
    {
        public bool Bold { get; init; }
        public bool Italic { get; init; }
        public bool Underline { get; init; }
        public bool Strike { get; init; }
        public bool IsCode { get; init; }
        public string? FontFamily { get; init; }
        public double? FontSizePt { get; init; }
        public string? HexColor { get; init; }
        public string? BgHexColor { get; init; }
    }
}
