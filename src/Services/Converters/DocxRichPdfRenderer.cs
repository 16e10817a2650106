/*
 * Converts a WordprocessingML package, or an in-memory RichDocument, into a paginated PDF drawn
 * with PdfSharp, with pictures normalised to PNG through SkiaSharp. Both entry points first reduce
 * their input to a flat list of LayoutItem objects: paragraphs, images, tables and page breaks,
 * with every size already in points. On the DOCX path, document defaults, style inheritance,
 * numbering and theme colors are resolved through one StyleCache per document. RenderLayoutToPdf
 * then walks that list once with a single vertical cursor. It wraps text into lines and starts a
 * new page whenever the next line, image or table row would cross the bottom margin, stamping
 * header and footer text on each new page.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;
using System.Globalization;
using System.IO;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using Vml = DocumentFormat.OpenXml.Vml;
using Color = DocumentFormat.OpenXml.Wordprocessing.Color;

namespace TaldeBex.Services.Converters
{
    /// <summary>
    /// Holds no static state: every call builds its own style cache, font pool and PDF document.
    /// </summary>
    public static class DocxRichPdfRenderer
    {
        /// <summary>
        /// Page geometry in points (1/72 inch). The defaults are A4 with 0.75-inch margins.
        /// ParsePageSetup overwrites them from the final section and then clamps the margins.
        /// HeaderText and FooterText stay null unless a header or footer yields non-empty text, and
        /// they may contain PageNumberMark.
        /// </summary>
        private sealed class PageSetup
        {
            public double WidthPt { get; set; } = 595.28;
            public double HeightPt { get; set; } = 841.89;
            public double MarginTopPt { get; set; } = 54;
            public double MarginBottomPt { get; set; } = 54;
            public double MarginLeftPt { get; set; } = 54;
            public double MarginRightPt { get; set; } = 54;

            /// <summary>
            /// Distance from the page edge to the header or footer band. StartNewPage uses it only
            /// to position the header and footer strings; it does not shrink the body area.
            /// </summary>
            public double HeaderDistPt { get; set; } = 24;
            public double FooterDistPt { get; set; } = 24;

            public string? HeaderText { get; set; }
            public string? FooterText { get; set; }
        }

        /// <summary>
        /// Base of the flat, ordered list that RenderLayoutToPdf consumes. Runs, rows and cells are
        /// not items and exist only inside a paragraph or table.
        /// </summary>
        private abstract class LayoutItem { }

        /// <summary>
        /// Makes the renderer start a new page; it carries no data.
        /// </summary>
        private sealed class LayoutPageBreak : LayoutItem { }

        private sealed class LayoutRun
        {
            public string Text { get; set; } = "";
            public string FontFamily { get; set; } = "Segoe UI";
            public double FontSizePt { get; set; } = 10.5;
            public bool Bold { get; set; }
            public bool Italic { get; set; }
            public bool Underline { get; set; }
            public bool Strike { get; set; }
            /// <summary>
            /// Default text color when nothing more specific is resolved; ResolvedRunStyle uses the
            /// same default.
            /// </summary>
            public XColor TextColor { get; set; } = XColor.FromArgb(30, 41, 59);
            /// <summary>
            /// Null means no highlight rectangle is drawn behind the text.
            /// </summary>
            public XColor? HighlightColor { get; set; }
        }

        /// <summary>
        /// Color and stroke width, in points, of a single border line. Instances may be shared
        /// between cells and sides, and nothing mutates them after construction.
        /// </summary>
        private sealed class LayoutBorderSpec
        {
            public XColor Color { get; set; } = XColor.FromArgb(203, 213, 225);
            public double WidthPt { get; set; } = 0.75;
        }

        /// <summary>
        /// A block of runs laid out by WrapParagraph. IndentLeftPt and IndentRightPt narrow the
        /// text box. FirstLineIndentPt shifts only the first line and is negative for a hanging
        /// indent, which is where a ListMarker is drawn.
        /// </summary>
        private sealed class LayoutParagraph : LayoutItem
        {
            public RichAlign Align { get; set; } = RichAlign.Left;
            public double SpaceBeforePt { get; set; } = 0;
            public double SpaceAfterPt { get; set; } = 6;
            /// <summary>
            /// Multiplier applied to the largest font size on each wrapped line (see FinalizeLine
            /// in WrapParagraph).
            /// </summary>
            public double LineSpacingMult { get; set; } = 1.18;
            /// <summary>
            /// When set, every wrapped line gets exactly this height and LineSpacingMult is
            /// ignored.
            /// </summary>
            public double? ExactLineHeightPt { get; set; }
            public double IndentLeftPt { get; set; } = 0;
            public double IndentRightPt { get; set; } = 0;
            public double FirstLineIndentPt { get; set; } = 0;
            public string? ListMarker { get; set; }
            public XColor? BackgroundColor { get; set; }
            public LayoutBorderSpec? LeftBorder { get; set; }
            public LayoutBorderSpec? BottomBorder { get; set; }
            /// <summary>
            /// Read only by RenderLayoutToPdf, which starts a new page before the paragraph unless
            /// the cursor is already at the top.
            /// </summary>
            public bool PageBreakBefore { get; set; }

            public List<LayoutRun> Runs { get; } = new();
            /// <summary>
            /// Filled only for paragraphs inside table cells. The paragraph drawing code never
            /// draws these, so ParseDocxTable copies them into the cell's Images list.
            /// </summary>
            public List<LayoutImage> InlineImages { get; } = new();
        }

        /// <summary>
        /// A picture already re-encoded as PNG, with its requested size in points. The renderer
        /// only scales it down, keeping the aspect ratio, and treats sizes of 1pt or less as
        /// unknown.
        /// </summary>
        private sealed class LayoutImage : LayoutItem
        {
            public byte[] PngBytes { get; set; } = Array.Empty<byte>();
            public double WidthPt { get; set; }
            public double HeightPt { get; set; }
            public RichAlign Align { get; set; } = RichAlign.Center;
            public double SpaceBeforePt { get; set; } = 4;
            public double SpaceAfterPt { get; set; } = 8;
        }

        /// <summary>
        /// ColSpan counts grid columns and is at least 1. A continuation cell of a vertical merge
        /// keeps its background and borders but carries no content, so it adds only its padding to
        /// the row height.
        /// </summary>
        private sealed class LayoutTableCell
        {
            public int ColSpan { get; set; } = 1;
            public bool IsVerticallyMergedContinue { get; set; }
            public XColor? BackgroundColor { get; set; }
            public LayoutBorderSpec? TopBorder { get; set; }
            public LayoutBorderSpec? BottomBorder { get; set; }
            public LayoutBorderSpec? LeftBorder { get; set; }
            public LayoutBorderSpec? RightBorder { get; set; }
            /// <summary>
            /// Padding between the cell edge and its content. ParseDocxTable replaces it with the
            /// table's default cell margins and then with any per-cell margins.
            /// </summary>
            public double PadTopPt { get; set; } = 4.5;
            public double PadBottomPt { get; set; } = 4.5;
            public double PadLeftPt { get; set; } = 6;
            public double PadRightPt { get; set; } = 6;

            public List<LayoutParagraph> Paragraphs { get; } = new();
            public List<LayoutImage> Images { get; } = new();
        }

        /// <summary>
        /// MinHeightPt is a floor; the drawn height is that of the tallest cell. Consecutive
        /// IsHeader rows at the top of a table are repeated after each page break inside it.
        /// </summary>
        private sealed class LayoutTableRow
        {
            public bool IsHeader { get; set; }
            public double MinHeightPt { get; set; } = 0;
            public List<LayoutTableCell> Cells { get; } = new();
        }

        /// <summary>
        /// ColumnWeights are relative. RenderTable divides the usable width in proportion to them,
        /// so grid widths in points and plain 1.0 weights both work.
        /// </summary>
        private sealed class LayoutTable : LayoutItem
        {
            public List<double> ColumnWeights { get; } = new();
            public List<LayoutTableRow> Rows { get; } = new();
            public double SpaceBeforePt { get; set; } = 4;
            public double SpaceAfterPt { get; set; } = 8;
        }

        #region Style & Font Resolving Engine

        private sealed class StyleCache
        {
            /// <summary>
            /// Theme colors as "#RRGGBB" strings, keyed by scheme slot name and alias, compared
            /// without regard to case.
            /// </summary>
            public Dictionary<string, string> ThemeColors { get; } = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, Style> Styles { get; } = new(StringComparer.OrdinalIgnoreCase);
            public RunPropertiesBaseStyle? DefaultRunProps { get; set; }
            public ParagraphPropertiesBaseStyle? DefaultParaProps { get; set; }
            /// <summary>
            /// numId → (level index → level definition). Several numIds can point at the same inner
            /// dictionary when they share an abstract numbering.
            /// </summary>
            public Dictionary<int, Dictionary<int, NumberingLevelDef>> Numbering { get; } = new();
            /// <summary>
            /// Last number issued per list and level. When a key is absent, the next item starts at
            /// the level's Start value. FormatListMarker mutates this while parsing, so paragraphs
            /// must be visited in document order.
            /// </summary>
            public Dictionary<(int numId, int ilvl), int> ListCounters { get; } = new();
        }

        /// <summary>
        /// The parts of a numbering level this renderer uses, with indents already in points.
        /// Missing values fall back to a bullet with Start 1.
        /// </summary>
        private sealed class NumberingLevelDef
        {
            public NumberFormatValues Format { get; set; } = NumberFormatValues.Bullet;
            public string LevelText { get; set; } = "•";
            public int Start { get; set; } = 1;
            public double? LeftIndentPt { get; set; }
            public double? HangingIndentPt { get; set; }
        }

        /// <summary>
        /// Run formatting after cascading document defaults, styles and direct properties. It is
        /// copied field by field into each LayoutRun.
        /// </summary>
        private sealed class ResolvedRunStyle
        {
            public string FontFamily { get; set; } = "Segoe UI";
            public double FontSizePt { get; set; } = 10.5;
            public bool Bold { get; set; }
            public bool Italic { get; set; }
            public bool Underline { get; set; }
            public bool Strike { get; set; }
            public XColor TextColor { get; set; } = XColor.FromArgb(30, 41, 59);
            public XColor? HighlightColor { get; set; }
        }

        /// <summary>
        /// Paragraph formatting after cascading. LeftPt, RightPt and FirstLinePt are in points, and
        /// FirstLinePt is negative for a hanging indent.
        /// </summary>
        private sealed class ResolvedParaStyle
        {
            public RichAlign Align { get; set; } = RichAlign.Left;
            public double SpaceBeforePt { get; set; } = 0;
            public double SpaceAfterPt { get; set; } = 6;
            public double LineMult { get; set; } = 1.18;
            public double? ExactLinePt { get; set; }
            public double LeftPt { get; set; } = 0;
            public double RightPt { get; set; } = 0;
            public double FirstLinePt { get; set; } = 0;
            public XColor? BgColor { get; set; }
            public LayoutBorderSpec? LeftBorder { get; set; }
            public LayoutBorderSpec? BottomBorder { get; set; }
        }

        /// <summary>
        /// Creates each PdfSharp font once per family, size and style and reuses it for the whole
        /// render. DrawWrappedLine batches tokens by comparing their Font with !=, and handing back
        /// the cached instance for equal requests lets those tokens compare equal.
        /// </summary>
        private sealed class FontPool
        {
            private readonly Dictionary<(string, int, XFontStyleEx), XFont> _cache = new();

            public XFont Resolve(string requestedFamily, double sizePt, bool bold, bool italic)
            {
                // Sizes are clamped to 5–96pt, and the key stores tenths of a point. So 10.5 and
                // 10.54 both map to key 105 and share one font, created at whichever size was
                // requested first.
                double clampedSize = Math.Clamp(sizePt, 5.0, 96.0);
                int sizeKey = (int)Math.Round(clampedSize * 10);
                XFontStyleEx style = bold switch
                {
                    true when italic => XFontStyleEx.BoldItalic,
                    true => XFontStyleEx.Bold,
                    false when italic => XFontStyleEx.Italic,
                    _ => XFontStyleEx.Regular
                };

                // A blank family falls back to the default. The name is lowercased only for the
                // key, so "Foo" and "foo" share one entry.
                string fam = string.IsNullOrWhiteSpace(requestedFamily) ? "Segoe UI" : requestedFamily.Trim();
                var key = (fam.ToLowerInvariant(), sizeKey, style);

                if (_cache.TryGetValue(key, out var hit)) return hit;

                var fallbackChain = BuildFamilyFallbacks(fam);
                // Order of styles to try: bold-italic degrades to bold, then italic, then regular;
                // bold or italic alone degrade to regular; regular is tried only as itself.
                var stylesToTry = style == XFontStyleEx.BoldItalic
                    ? new[] { XFontStyleEx.BoldItalic, XFontStyleEx.Bold, XFontStyleEx.Italic, XFontStyleEx.Regular }
                    : style == XFontStyleEx.Regular
                        ? new[] { style }
                        : new[] { style, XFontStyleEx.Regular };

                // Family is the outer loop, so the requested family in a plainer style wins over a
                // substitute family in the exact style. The first font that constructs without
                // throwing is cached under the original request's key, so the search runs once per
                // key.
                foreach (var family in fallbackChain)
                {
                    foreach (var fx in stylesToTry)
                    {
                        try
                        {
                            var f = new XFont(family, clampedSize, fx);
                            _cache[key] = f;
                            return f;
                        }
                        catch { }
                    }
                }

                // Reached only when every family and style combination threw; this last-resort
                // font is cached as well.
                var emergency = new XFont("Arial", clampedSize, XFontStyleEx.Regular);
                _cache[key] = emergency;
                return emergency;
            }

            /// <summary>
            /// The requested family always comes first. Substitutes are picked by a
            /// case-insensitive substring match on its name, and every group ends with the same
            /// final family.
            /// </summary>
            private static IEnumerable<string> BuildFamilyFallbacks(string fam)
            {
                yield return fam;
                string f = fam.ToLowerInvariant();

                if (f.Contains("calibri") || f.Contains("aptos"))
                {
                    yield return "Segoe UI";
                    yield return "Arial";
                }
                else if (f.Contains("cambria") || f.Contains("georgia") || f.Contains("garamond"))
                {
                    yield return "Georgia";
                    yield return "Times New Roman";
                    yield return "Arial";
                }
                else if (f.Contains("consolas") || f.Contains("courier") || f.Contains("mono"))
                {
                    yield return "Consolas";
                    yield return "Courier New";
                    yield return "Arial";
                }
                else
                {
                    yield return "Segoe UI";
                    yield return "Arial";
                }
            }
        }

        /// <summary>
        /// One wrapping unit: a run of non-space characters, a run of spaces, or a hard break.
        /// TokenizeRuns measures WidthPt once with the token's font, and the value is reused for
        /// both wrapping and drawing.
        /// </summary>
        private sealed class StyledToken
        {
            public string Text { get; set; } = "";
            public bool IsWhitespace { get; set; }
            public bool IsHardBreak { get; set; }
            public XFont Font { get; set; } = null!;
            public double FontSizePt { get; set; }
            public XColor TextColor { get; set; }
            public XColor? HighlightColor { get; set; }
            public bool Underline { get; set; }
            public bool Strike { get; set; }
            public double WidthPt { get; set; }
        }

        /// <summary>
        /// A wrapped line ready to draw. ContentWidthPt excludes trailing spaces, and MaxFontSizePt
        /// sets the baseline. IsFirstLine selects the first-line indent and list marker, while
        /// EndsWithHardBreak and IsLastLine turn justification off.
        /// </summary>
        private sealed class WrappedLine
        {
            public List<StyledToken> Tokens { get; } = new();
            public double ContentWidthPt { get; set; }
            public double LineHeightPt { get; set; }
            public double MaxFontSizePt { get; set; }
            public bool IsFirstLine { get; set; }
            public bool EndsWithHardBreak { get; set; }
            public bool IsLastLine { get; set; }
        }

        #endregion

        /// <summary>
        /// Opens the package read-only and disposes it when done. The PDF title is the package's
        /// core Title, else fallbackTitle, else the file name without its extension. Throws
        /// InvalidOperationException when the main part or body is absent; errors from opening the
        /// file or saving the PDF propagate.
        /// </summary>
        public static void RenderDocxToPdf(string docxPath, string outputPdfPath, string? fallbackTitle = null)
        {
            using var wordDoc = WordprocessingDocument.Open(docxPath, false);
            var mainPart = wordDoc.MainDocumentPart;

            if (mainPart == null)
            {
                throw new InvalidOperationException("Documento DOCX inválido (MainDocumentPart ausente).");
            }

            var body = mainPart.Document?.Body;
            if (body == null)
            {
                throw new InvalidOperationException("Documento DOCX inválido (Body ausente).");
            }

            // Page setup comes only from the final section, so a document with several sections is
            // laid out with one page size and one set of margins.
            var setup = ParsePageSetup(mainPart, body);
            var layoutItems = ParseDocxBodyToLayoutItems(mainPart, body);

            string title = string.IsNullOrWhiteSpace(wordDoc.PackageProperties?.Title)
                ? fallbackTitle ?? Path.GetFileNameWithoutExtension(docxPath)
                : wordDoc.PackageProperties.Title!;

            RenderLayoutToPdf(title, setup, layoutItems, outputPdfPath);
        }

        /// <summary>
        /// Lays out a RichDocument on A4 with 48pt margins on every side and no header or footer. A
        /// blank title is replaced by a fixed default.
        /// </summary>
        public static void RenderRichDocumentToPdf(RichDocument richDoc, string outputPdfPath)
        {
            // Para Documentos Nativos, conservamos el layout A4 Standard muy profesional y fluido
            var setup = new PageSetup
            {
                WidthPt = 595.28,
                HeightPt = 841.89,
                MarginTopPt = 48,
                MarginBottomPt = 48,
                MarginLeftPt = 48,
                MarginRightPt = 48
            };

            var items = ConvertRichDocumentToLayoutItems(richDoc);
            RenderLayoutToPdf(string.IsNullOrWhiteSpace(richDoc.Title) ? "Documento Órbita Docs" : richDoc.Title, setup, items, outputPdfPath);
        }

        /// <summary>
        /// Maps each block to at most one layout item, in order. Blocks of any other type, and
        /// image blocks without bytes, produce nothing.
        /// </summary>
        private static List<LayoutItem> ConvertRichDocumentToLayoutItems(RichDocument doc)
        {
            var items = new List<LayoutItem>();

            foreach (var block in doc.Blocks)
            {
                if (block is RichPageBreak)
                {
                    items.Add(new LayoutPageBreak());
                    continue;
                }

                if (block is RichHorizontalRule)
                {
                    // A rule is an empty paragraph with only a bottom border. RenderLayoutToPdf
                    // draws such a paragraph as a 6pt strip with the border along its lower edge.
                    items.Add(new LayoutParagraph
                    {
                        SpaceBeforePt = 6,
                        SpaceAfterPt = 8,
                        BottomBorder = new LayoutBorderSpec
                        {
                            Color = XColor.FromArgb(203, 213, 225),
                            WidthPt = 0.9
                        }
                    });
                    continue;
                }

                if (block is RichImageBlock img)
                {
                    if (img.PngBytes.Length == 0) continue;
                    items.Add(new LayoutImage
                    {
                        PngBytes = img.PngBytes,
                        WidthPt = img.WidthPt,
                        HeightPt = img.HeightPt,
                        Align = img.Align
                    });
                    continue;
                }

                if (block is RichParagraph rp)
                {
                    items.Add(ConvertRichParagraph(rp));
                    continue;
                }

                if (block is RichTable rt)
                {
                    items.Add(ConvertRichTable(rt));
                    continue;
                }
            }

            return items;
        }

        /// <summary>
        /// Headings 1–6 get fixed sizes and forced bold. Other paragraphs use 9.2pt for code, 9.5pt
        /// inside tables and 10.5pt elsewhere. A span's own font, size or color overrides these
        /// paragraph defaults.
        /// </summary>
        private static LayoutParagraph ConvertRichParagraph(RichParagraph rp, bool insideTable = false)
        {
            double baseFont = rp.HeadingLevel switch
            {
                1 => 19.0,
                2 => 15.0,
                3 => 12.5,
                4 => 11.2,
                5 => 10.5,
                6 => 10.0,
                _ => rp.IsCodeBlock ? 9.2 : (insideTable ? 9.5 : 10.5)
            };

            XColor baseColor = rp.HeadingLevel switch
            {
                1 => XColor.FromArgb(15, 23, 42),
                2 => XColor.FromArgb(30, 41, 59),
                3 => XColor.FromArgb(51, 65, 85),
                _ => XColor.FromArgb(30, 41, 59)
            };

            // Headings get 10pt before and 5pt after. Code blocks get 1.5pt on both sides, which
            // keeps consecutive code paragraphs close together. Outside headings and code, table
            // paragraphs use 2.5pt after instead of 6pt.
            var para = new LayoutParagraph
            {
                Align = rp.Align,
                SpaceBeforePt = rp.HeadingLevel > 0 ? 10 : (rp.IsCodeBlock ? 1.5 : 0),
                SpaceAfterPt = rp.HeadingLevel > 0 ? 5 : (rp.IsCodeBlock ? 1.5 : (insideTable ? 2.5 : 6)),
                LineSpacingMult = rp.IsCodeBlock ? 1.15 : 1.22,
                ListMarker = rp.ListMarker,
                BackgroundColor = ParseHexColor(rp.BgHexColor)
            };

            if (rp.HeadingLevel == 1)
            {
                para.BottomBorder = new LayoutBorderSpec
                {
                    Color = XColor.FromArgb(226, 232, 240),
                    WidthPt = 0.75
                };
            }

            // Blockquote, code and list styling exclude one another and are tested in that order,
            // so a quoted list item gets only the blockquote indent. An explicit BgHexColor
            // survives because the fill is set with ??=.
            if (rp.IsBlockquote)
            {
                // Example: IndentLevel 2 gives 16 + 20 = 36pt of left indent. The 2.5pt bar is
                // drawn 6pt to the left of that indent.
                para.IndentLeftPt = 16 + (rp.IndentLevel * 10);
                para.LeftBorder = new LayoutBorderSpec
                {
                    Color = XColor.FromArgb(6, 182, 212),
                    WidthPt = 2.5
                };
                para.BackgroundColor ??= XColor.FromArgb(248, 250, 252);
                para.SpaceBeforePt = 4;
                para.SpaceAfterPt = 6;
            }
            else if (rp.IsCodeBlock)
            {
                para.IndentLeftPt = 10;
                para.IndentRightPt = 10;
                para.BackgroundColor ??= XColor.FromArgb(241, 245, 249);
            }
            else if (!string.IsNullOrEmpty(rp.ListMarker) || rp.IndentLevel > 0)
            {
                // Each nesting level adds 18pt, and a marker adds another 18pt. Example:
                // IndentLevel 1 with a marker gives 36pt. FirstLineIndentPt of -14 then places the
                // marker 22pt and the text 36pt from the margin.
                double indentPt = rp.IndentLevel * 18 + (string.IsNullOrEmpty(rp.ListMarker) ? 0 : 18);
                para.IndentLeftPt = indentPt;
                if (!string.IsNullOrEmpty(rp.ListMarker))
                {
                    para.FirstLineIndentPt = -14;
                }
            }

            // Every span of a heading is bold. Spans without a font get the monospace family when
            // the span or the whole paragraph is code.
            foreach (var span in rp.Spans)
            {
                para.Runs.Add(new LayoutRun
                {
                    Text = span.Text,
                    FontFamily = span.FontFamily ?? (span.IsCode || rp.IsCodeBlock ? "Consolas" : "Segoe UI"),
                    FontSizePt = span.FontSizePt ?? baseFont,
                    Bold = span.Bold || rp.HeadingLevel > 0,
                    Italic = span.Italic,
                    Underline = span.Underline,
                    Strike = span.Strike,
                    TextColor = ParseHexColor(span.HexColor) ?? baseColor,
                    HighlightColor = ParseHexColor(span.BgHexColor)
                });
            }

            return para;
        }

        /// <summary>
        /// Copies the column weights as given and gives every cell the same thin grid border on all
        /// four sides. A cell flagged as header, or in a header row, gets a light fill unless it
        /// names its own color.
        /// </summary>
        private static LayoutTable ConvertRichTable(RichTable rt)
        {
            var table = new LayoutTable();
            if (rt.ColumnWeights.Count > 0)
                table.ColumnWeights.AddRange(rt.ColumnWeights);

            // One shared spec serves every side of every cell; nothing changes it later.
            var gridBorder = new LayoutBorderSpec
            {
                Color = XColor.FromArgb(203, 213, 225),
                WidthPt = 0.6
            };

            foreach (var rtr in rt.Rows)
            {
                var row = new LayoutTableRow { IsHeader = rtr.IsHeader };
                foreach (var rtc in rtr.Cells)
                {
                    // Spans below 1 are raised to 1, so every cell occupies at least one column.
                    var cell = new LayoutTableCell
                    {
                        ColSpan = Math.Max(1, rtc.ColSpan),
                        BackgroundColor = ParseHexColor(rtc.BgHexColor) ?? (rtc.IsHeader || rtr.IsHeader ? XColor.FromArgb(241, 245, 249) : null),
                        TopBorder = gridBorder,
                        BottomBorder = gridBorder,
                        LeftBorder = gridBorder,
                        RightBorder = gridBorder
                    };

                    foreach (var child in rtc.Paragraphs)
                    {
                        cell.Paragraphs.Add(ConvertRichParagraph(child, insideTable: true));
                    }

                    row.Cells.Add(cell);
                }
                table.Rows.Add(row);
            }

            return table;
        }

        #region DOCX Parsing (CASCADING STYLES)

        /// <summary>
        /// Reads page size, margins, header and footer distances, and header and footer text from
        /// the final section properties, converting twips (1/20pt) to points. Zero or missing
        /// values keep the A4 defaults. Failures while reading a header or footer part are
        /// swallowed and leave its text null.
        /// </summary>
        private static PageSetup ParsePageSetup(MainDocumentPart mainPart, Body body)
        {
            var setup = new PageSetup();
            // The body's direct sectPr describes the final section. A nested one, inside a
            // paragraph's properties, is used only when the body has none.
            SectionProperties? sectPr = body.Elements<SectionProperties>().LastOrDefault()
                                     ?? body.Descendants<SectionProperties>().LastOrDefault();

            if (sectPr != null)
            {
                var ps = sectPr.GetFirstChild<PageSize>();
                if (ps != null)
                {
                    // Twips to points: w=11906 gives 595.3pt.
                    if (ps.Width?.Value is uint pw && pw > 0) setup.WidthPt = pw / 20.0;
                    if (ps.Height?.Value is uint ph && ph > 0) setup.HeightPt = ph / 20.0;
                    // A page marked landscape but stored with width smaller than height gets its
                    // sides swapped, so the longer side becomes the width.
                    if (ps.Orient?.Value == PageOrientationValues.Landscape && setup.WidthPt < setup.HeightPt)
                    {
                        (setup.WidthPt, setup.HeightPt) = (setup.HeightPt, setup.WidthPt);
                    }
                }

                var pm = sectPr.GetFirstChild<PageMargin>();
                if (pm != null)
                {
                    // Top and bottom are signed values. Only positive ones are taken, so a
                    // negative top margin keeps the default.
                    if (pm.Top?.Value is int mt && mt > 0) setup.MarginTopPt = mt / 20.0;
                    if (pm.Bottom?.Value is int mb && mb > 0) setup.MarginBottomPt = mb / 20.0;
                    if (pm.Left?.Value is uint ml && ml > 0) setup.MarginLeftPt = ml / 20.0;
                    if (pm.Right?.Value is uint mr && mr > 0) setup.MarginRightPt = mr / 20.0;
                    if (pm.Header?.Value is uint mh && mh > 0) setup.HeaderDistPt = mh / 20.0;
                    if (pm.Footer?.Value is uint mf && mf > 0) setup.FooterDistPt = mf / 20.0;
                }

                // Extract Header Reference
                var headerRef = sectPr.Elements<HeaderReference>().FirstOrDefault(h => h.Type?.Value == HeaderFooterValues.Default)
                             ?? sectPr.Elements<HeaderReference>().FirstOrDefault();
                // The default header is preferred; otherwise the first reference of any type is
                // used on every page.
                string? headerId = headerRef?.Id?.Value;
                if (headerId != null)
                {
                    try
                    {
                        var headerPart = mainPart.GetPartById(headerId) as HeaderPart;
                        if (headerPart?.Header != null)
                        {
                            // Each header paragraph becomes one trimmed string. Empty strings are
                            // dropped, and the rest are joined with a middle-dot separator into a
                            // single line.
                            var textParts = headerPart.Header.Descendants<Paragraph>()
                                .Select(p => HeaderFooterText(p).Trim())
                                .Where(s => s.Length > 0);
                            string txt = string.Join("  ·  ", textParts);
                            if (txt.Length > 0) setup.HeaderText = txt;
                        }
                    }
                    catch { }
                }

                // Extract Footer Reference
                var footerRef = sectPr.Elements<FooterReference>().FirstOrDefault(f => f.Type?.Value == HeaderFooterValues.Default)
                             ?? sectPr.Elements<FooterReference>().FirstOrDefault();
                string? footerId = footerRef?.Id?.Value;
                if (footerId != null)
                {
                    try
                    {
                        var footerPart = mainPart.GetPartById(footerId) as FooterPart;
                        if (footerPart?.Footer != null)
                        {
                            var textParts = footerPart.Footer.Descendants<Paragraph>()
                                .Select(p => HeaderFooterText(p).Trim())
                                .Where(s => s.Length > 0);
                            string txt = string.Join("  ·  ", textParts);
                            if (txt.Length > 0) setup.FooterText = txt;
                        }
                    }
                    catch { }
                }
            }

            // Margins are forced into a range: at least 14pt left and right and 18pt top and
            // bottom, at most 30% of the page side. Example: on A4, a 216pt (3-inch) left margin
            // becomes 595.28 × 0.3 ≈ 178.6pt.
            setup.MarginLeftPt = Math.Clamp(setup.MarginLeftPt, 14, setup.WidthPt * 0.30);
            setup.MarginRightPt = Math.Clamp(setup.MarginRightPt, 14, setup.WidthPt * 0.30);
            setup.MarginTopPt = Math.Clamp(setup.MarginTopPt, 18, setup.HeightPt * 0.30);
            setup.MarginBottomPt = Math.Clamp(setup.MarginBottomPt, 18, setup.HeightPt * 0.30);

            return setup;
        }

        // Stands for a PAGE field in HeaderText/FooterText until a page is started.
        private const char PageNumberMark = '\u0001';

        /// <summary>
        /// A header or footer paragraph's text without field instructions. A PAGE field becomes
        /// PageNumberMark in place of the number Word cached when it last saved the file.
        /// </summary>
        private static string HeaderFooterText(Paragraph paragraph)
        {
            // True when the first word of a field instruction is PAGE in any case. So "PAGE \*
            // MERGEFORMAT" matches, while NUMPAGES does not.
            static bool IsPageField(string? instruction) =>
                instruction?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Equals("PAGE", StringComparison.OrdinalIgnoreCase) == true;

            // Walks all descendants in document order and tracks complex fields as a small state
            // machine. Begin starts collecting instruction text. Separate decides whether the
            // following result belongs to a PAGE field. End emits the mark for a PAGE field and
            // resets the state.
            var sb = new System.Text.StringBuilder();
            string? instruction = null;
            // True between the separate and end markers of a PAGE field, so the cached page number
            // in that range is skipped rather than copied.
            bool inPageResult = false;
            foreach (var element in paragraph.Descendants())
            {
                if (element is FieldChar fieldChar)
                {
                    var charType = fieldChar.FieldCharType?.Value;
                    if (charType == FieldCharValues.Begin) instruction = "";
                    else if (charType == FieldCharValues.Separate) inPageResult = IsPageField(instruction);
                    else if (charType == FieldCharValues.End)
                    {
                        if (IsPageField(instruction)) sb.Append(PageNumberMark);
                        instruction = null;
                        inPageResult = false;
                    }
                }
                else if (element is FieldCode code) instruction += code.Text;
                else if (element is SimpleField simple && IsPageField(simple.Instruction?.Value)) sb.Append(PageNumberMark);
                else if (element is Text text && !inPageResult
                         && !text.Ancestors<SimpleField>().Any(f => IsPageField(f.Instruction?.Value))) sb.Append(text.Text);
            }
            // The cached result text of any field other than PAGE is kept as ordinary text.
            return sb.ToString();
        }

        /// <summary>
        /// Collects theme colors, document defaults, styles by id, and numbering definitions
        /// resolved from num to abstractNum. Each source is optional. A package without a theme,
        /// styles or numbering part yields empty tables, and the later resolvers fall back to
        /// built-in defaults.
        /// </summary>
        private static StyleCache BuildStyleCache(MainDocumentPart mainPart)
        {
            var cache = new StyleCache();

            var colorScheme = mainPart.ThemePart?.Theme?.ThemeElements?.ColorScheme;
            if (colorScheme != null)
            {
                // Each scheme slot is stored under its scheme name and under the alias run colors
                // use, such as dark1 also as text1, so a lookup by either name succeeds.
                AddThemeColor("dark1", colorScheme.Dark1Color);
                AddThemeColor("text1", colorScheme.Dark1Color);
                AddThemeColor("light1", colorScheme.Light1Color);
                AddThemeColor("background1", colorScheme.Light1Color);
                AddThemeColor("dark2", colorScheme.Dark2Color);
                AddThemeColor("text2", colorScheme.Dark2Color);
                AddThemeColor("light2", colorScheme.Light2Color);
                AddThemeColor("background2", colorScheme.Light2Color);
                AddThemeColor("accent1", colorScheme.Accent1Color);
                AddThemeColor("accent2", colorScheme.Accent2Color);
                AddThemeColor("accent3", colorScheme.Accent3Color);
                AddThemeColor("accent4", colorScheme.Accent4Color);
                AddThemeColor("accent5", colorScheme.Accent5Color);
                AddThemeColor("accent6", colorScheme.Accent6Color);
                AddThemeColor("hyperlink", colorScheme.Hyperlink);
                AddThemeColor("followedHyperlink", colorScheme.FollowedHyperlinkColor);

                void AddThemeColor(string key, OpenXmlCompositeElement? container)
                {
                    if (container == null) return;
                    // Prefers an explicit sRGB value and otherwise the system color's last
                    // computed value. A slot with neither is not stored.
                    string? hex = container.GetFirstChild<A.RgbColorModelHex>()?.Val?.Value
                               ?? container.GetFirstChild<A.SystemColor>()?.LastColor?.Value;
                    if (!string.IsNullOrWhiteSpace(hex))
                    {
                        // Stored with exactly one leading '#', which ParseHexColor strips again.
                        cache.ThemeColors[key] = $"#{hex!.TrimStart('#')}";
                    }
                }
            }

            var stylesPart = mainPart.StyleDefinitionsPart;
            if (stylesPart?.Styles != null)
            {
                var styles = stylesPart.Styles;
                cache.DefaultRunProps = styles.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle;
                cache.DefaultParaProps = styles.DocDefaults?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle;

                // Only direct style children are indexed. A later style with the same id, compared
                // ignoring case, replaces the earlier one.
                foreach (var s in styles.Elements<Style>())
                {
                    if (!string.IsNullOrEmpty(s.StyleId?.Value))
                    {
                        cache.Styles[s.StyleId!.Value!] = s;
                    }
                }
            }

            var numbering = mainPart.NumberingDefinitionsPart?.Numbering;
            if (numbering != null)
            {
                // Abstract definitions are read first so each num instance can be pointed at its
                // level table. Instances whose abstract id is unknown are not stored, and their
                // paragraphs later get default bullets.
                var abstractNums = new Dictionary<int, Dictionary<int, NumberingLevelDef>>();
                foreach (var an in numbering.Elements<AbstractNum>())
                {
                    if (an.AbstractNumberId?.Value is int anId)
                    {
                        var levels = new Dictionary<int, NumberingLevelDef>();
                        foreach (var lvl in an.Elements<Level>())
                        {
                            // A level without ilvl is stored as level 0 and replaces any earlier
                            // level 0.
                            int ilvl = lvl.LevelIndex?.Value ?? 0;
                            var def = new NumberingLevelDef
                            {
                                Format = lvl.NumberingFormat?.Val?.Value ?? NumberFormatValues.Bullet,
                                LevelText = lvl.LevelText?.Val?.Value ?? "•",
                                Start = lvl.StartNumberingValue?.Val?.Value ?? 1
                            };

                            // Level indents come from the level's paragraph properties, in points.
                            // EmitDocxParagraphItems uses them only when the paragraph itself
                            // resolved to no indent.
                            var ind = lvl.PreviousParagraphProperties?.Indentation;
                            if (ind != null)
                            {
                                if (TryParseTwips(ind.Left?.Value, out double lp)) def.LeftIndentPt = lp;
                                if (TryParseTwips(ind.Hanging?.Value, out double hp)) def.HangingIndentPt = hp;
                            }
                            levels[ilvl] = def;
                        }
                        abstractNums[anId] = levels;
                    }
                }

                foreach (var inst in numbering.Elements<NumberingInstance>())
                {
                    int? numId = inst.NumberID?.Value;
                    int? abstractId = inst.AbstractNumId?.Val?.Value;
                    if (numId != null && abstractId != null && abstractNums.TryGetValue(abstractId.Value, out var levels))
                    {
                        cache.Numbering[numId.Value] = levels;
                    }
                }
            }

            return cache;
        }

        /// <summary>
        /// Builds the style cache once, then visits only the body's direct paragraphs and tables in
        /// order. Other top-level elements produce no items, and tables without rows are dropped.
        /// </summary>
        private static List<LayoutItem> ParseDocxBodyToLayoutItems(MainDocumentPart mainPart, Body body)
        {
            var cache = BuildStyleCache(mainPart);
            var items = new List<LayoutItem>();

            foreach (var element in body.ChildElements)
            {
                if (element is Paragraph p)
                {
                    EmitDocxParagraphItems(p, mainPart, cache, insideTable: false, items);
                }
                else if (element is Table t)
                {
                    var tableItem = ParseDocxTable(t, mainPart, cache);
                    if (tableItem.Rows.Count > 0)
                        items.Add(tableItem);
                }
            }

            return items;
        }

        /// <summary>
        /// Appends zero or more items for one paragraph: an optional page break, then the
        /// paragraph. Page breaks or drawings outside a table can split it into further paragraphs,
        /// images and page breaks. The paragraph style and paragraph-mark run formatting are
        /// resolved once here and shared by every run.
        /// </summary>
        private static void EmitDocxParagraphItems(
            Paragraph p,
            MainDocumentPart mainPart,
            StyleCache cache,
            bool insideTable,
            List<LayoutItem> output)
        {
            var pProps = p.ParagraphProperties;

            // pageBreakBefore without a val counts as on. It is emitted as a separate break item
            // ahead of the paragraph.
            if (pProps?.PageBreakBefore != null && (pProps.PageBreakBefore.Val == null || pProps.PageBreakBefore.Val.Value))
            {
                output.Add(new LayoutPageBreak());
            }

            string? pStyleId = pProps?.ParagraphStyleId?.Val?.Value;
            var resolvedPara = ResolveParagraphProperties(pStyleId, pProps, cache, insideTable);

            // The paragraph mark's run properties are passed as direct properties, so mark
            // formatting becomes the base of every run in the paragraph. Run styles and run
            // properties are layered on top in ProcessDocxRun.
            var baseRunStyle = ResolveRunProperties(pStyleId, null, pProps?.ParagraphMarkRunProperties, null, cache);
            string? listMarker = null;

            if (pProps?.NumberingProperties?.NumberingId?.Val?.Value is int numId)
            {
                int ilvl = pProps.NumberingProperties.NumberingLevelReference?.Val?.Value ?? 0;
                // This call advances the list counter, once per numbered paragraph.
                listMarker = FormatListMarker(numId, ilvl, cache, out var markerIndentPt, out var markerHangPt);

                // Numbering indents fill in only where the paragraph resolved to none (within
                // 0.1pt). Example: ilvl 1 with no indent anywhere gives LeftPt 36 and FirstLinePt
                // -14, so the marker hangs 14pt left of the text.
                if (resolvedPara.LeftPt <= 0.1)
                {
                    resolvedPara.LeftPt = markerIndentPt ?? ((ilvl + 1) * 18);
                }
                if (Math.Abs(resolvedPara.FirstLinePt) <= 0.1)
                {
                    resolvedPara.FirstLinePt = -(markerHangPt ?? 14);
                }
            }

            // activeLayout is passed by ref below. ProcessDocxRun may flush it to output and
            // replace it with a fresh paragraph of the same resolved style, but without the list
            // marker.
            var activeLayout = CreateLayoutParagraphFromResolved(resolvedPara, listMarker, insideTable);

            foreach (var child in p.ChildElements)
            {
                if (child is Run r)
                {
                    ProcessDocxRun(r, mainPart, pStyleId, pProps, baseRunStyle, cache, resolvedPara.Align, activeLayout, output, ref activeLayout, insideTable, resolvedPara);
                }
                else if (child is Hyperlink hl)
                {
                    // Only runs that are direct children of a hyperlink are read; they get link
                    // coloring and underline.
                    foreach (var linkRun in hl.Elements<Run>())
                    {
                        ProcessDocxRun(linkRun, mainPart, pStyleId, pProps, baseRunStyle, cache, resolvedPara.Align, activeLayout, output, ref activeLayout, insideTable, resolvedPara, isHyperlink: true);
                    }
                }
            }

            // A paragraph is kept when it has content, a marker or a visible decoration.
            // Otherwise, outside tables, a paragraph whose only child is its properties becomes an
            // empty spacer of at least 4pt. Every other empty paragraph, and every empty paragraph
            // in a table, produces nothing.
            bool emptyParaShouldRender = activeLayout.Runs.Count > 0 ||
                                         activeLayout.InlineImages.Count > 0 ||
                                         listMarker != null ||
                                         activeLayout.BackgroundColor != null ||
                                         activeLayout.BottomBorder != null ||
                                         activeLayout.LeftBorder != null;

            if (emptyParaShouldRender)
            {
                output.Add(activeLayout);
            }
            else if (!insideTable && p.ChildElements.All(c => c is ParagraphProperties))
            {
                output.Add(new LayoutParagraph { SpaceAfterPt = Math.Max(4, resolvedPara.SpaceAfterPt) });
            }
        }

        /// <summary>
        /// Resolves the run's formatting on top of the paragraph base and converts each child of
        /// the run. Text and tabs become runs, breaks become newline runs or page breaks, and
        /// drawings or VML pictures become images. Writes through activeParaRef, which is replaced
        /// when content must be split around a page break or an image.
        /// </summary>
        private static void ProcessDocxRun(
            Run r,
            MainDocumentPart mainPart,
            string? pStyleId,
            ParagraphProperties? pProps,
            ResolvedRunStyle baseRunStyle,
            StyleCache cache,
            RichAlign paraAlign,
            LayoutParagraph activePara,
            List<LayoutItem> output,
            ref LayoutParagraph activeParaRef,
            bool insideTable,
            ResolvedParaStyle resolvedPara,
            bool isHyperlink = false)
        {
            var rProps = r.RunProperties;
            string? rStyleId = rProps?.RunStyle?.Val?.Value;
            var resolvedRun = ResolveRunProperties(pStyleId, rStyleId, rProps, baseRunStyle, cache);

            if (isHyperlink)
            {
                // Link color applies only when the run has no direct color, and it then also
                // replaces a color from the run style. The theme's hyperlink color wins over the
                // fixed fallback. Links are always underlined.
                if (rProps?.Color == null)
                {
                    if (cache.ThemeColors.TryGetValue("hyperlink", out var linkHex) && ParseHexColor(linkHex) is { } c)
                        resolvedRun.TextColor = c;
                    else
                        resolvedRun.TextColor = XColor.FromArgb(2, 132, 199);
                }
                resolvedRun.Underline = true;
            }

            foreach (var node in r.ChildElements)
            {
                if (node is Break br)
                {
                    if (br.Type?.Value == BreakValues.Page)
                    {
                        // Content gathered so far is flushed first, so text after the break starts
                        // on the new page. An empty paragraph is not flushed and keeps collecting
                        // after the break.
                        if (activeParaRef.Runs.Count > 0 || activeParaRef.InlineImages.Count > 0)
                        {
                            output.Add(activeParaRef);
                            activeParaRef = CreateLayoutParagraphFromResolved(resolvedPara, null, insideTable);
                        }
                        output.Add(new LayoutPageBreak());
                    }
                    else
                    {
                        // Line, column and text-wrapping breaks all become a hard line break
                        // inside the paragraph.
                        activeParaRef.Runs.Add(new LayoutRun
                        {
                            Text = "\n",
                            FontFamily = resolvedRun.FontFamily,
                            FontSizePt = resolvedRun.FontSizePt,
                            Bold = resolvedRun.Bold,
                            Italic = resolvedRun.Italic,
                            TextColor = resolvedRun.TextColor
                        });
                    }
                }
                else if (node is TabChar)
                {
                    // A tab becomes four spaces with the run's formatting, so it wraps and
                    // justifies like ordinary spaces instead of aligning to tab stops.
                    activeParaRef.Runs.Add(new LayoutRun
                    {
                        Text = "    ",
                        FontFamily = resolvedRun.FontFamily,
                        FontSizePt = resolvedRun.FontSizePt,
                        Bold = resolvedRun.Bold,
                        Italic = resolvedRun.Italic,
                        Underline = resolvedRun.Underline,
                        Strike = resolvedRun.Strike,
                        TextColor = resolvedRun.TextColor,
                        HighlightColor = resolvedRun.HighlightColor
                    });
                }
                else if (node is Text t)
                {
                    if (!string.IsNullOrEmpty(t.Text))
                    {
                        activeParaRef.Runs.Add(new LayoutRun
                        {
                            Text = t.Text,
                            FontFamily = resolvedRun.FontFamily,
                            FontSizePt = resolvedRun.FontSizePt,
                            Bold = resolvedRun.Bold,
                            Italic = resolvedRun.Italic,
                            Underline = resolvedRun.Underline,
                            Strike = resolvedRun.Strike,
                            TextColor = resolvedRun.TextColor,
                            HighlightColor = resolvedRun.HighlightColor
                        });
                    }
                }
                else if (node is Drawing drawing)
                {
                    var img = ExtractDrawingImage(drawing, mainPart, paraAlign);
                    if (img != null)
                    {
                        // Inside a table the image stays with its paragraph for ParseDocxTable to
                        // collect. Outside a table it becomes a separate block after the text
                        // gathered so far, and later text continues in a new paragraph.
                        if (insideTable)
                        {
                            activeParaRef.InlineImages.Add(img);
                        }
                        else
                        {
                            if (activeParaRef.Runs.Count > 0)
                            {
                                output.Add(activeParaRef);
                                activeParaRef = CreateLayoutParagraphFromResolved(resolvedPara, null, insideTable);
                            }
                            output.Add(img);
                        }
                    }
                }
                else if (node is Picture picObj)
                {
                    // VML pictures follow the same placement rules as DrawingML images.
                    var img = ExtractVmlPictureImage(picObj, mainPart, paraAlign);
                    if (img != null)
                    {
                        if (insideTable)
                        {
                            activeParaRef.InlineImages.Add(img);
                        }
                        else
                        {
                            if (activeParaRef.Runs.Count > 0)
                            {
                                output.Add(activeParaRef);
                                activeParaRef = CreateLayoutParagraphFromResolved(resolvedPara, null, insideTable);
                            }
                            output.Add(img);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates an empty paragraph with the resolved style. Inside tables, space after is capped
        /// at 3pt.
        /// </summary>
        private static LayoutParagraph CreateLayoutParagraphFromResolved(ResolvedParaStyle s, string? listMarker, bool insideTable)
        {
            return new LayoutParagraph
            {
                Align = s.Align,
                SpaceBeforePt = s.SpaceBeforePt,
                SpaceAfterPt = insideTable ? Math.Min(s.SpaceAfterPt, 3.0) : s.SpaceAfterPt,
                LineSpacingMult = s.LineMult,
                ExactLineHeightPt = s.ExactLinePt,
                IndentLeftPt = s.LeftPt,
                IndentRightPt = s.RightPt,
                FirstLineIndentPt = s.FirstLinePt,
                ListMarker = listMarker,
                BackgroundColor = s.BgColor,
                LeftBorder = s.LeftBorder,
                BottomBorder = s.BottomBorder
            };
        }

        /// <summary>
        /// Loads the first embedded blip as PNG and sizes it from the wp:extent in EMUs (12700 per
        /// point), then from the shape transform extent, then from the bitmap's pixels at 0.75pt
        /// each. Returns null when there is no embed id or the part cannot be loaded. Example:
        /// cx=1905000 gives 150pt; a 400px-wide bitmap gives 300pt.
        /// </summary>
        private static LayoutImage? ExtractDrawingImage(Drawing drawing, MainDocumentPart mainPart, RichAlign align)
        {
            var blip = drawing.Descendants<A.Blip>().FirstOrDefault();
            string? relId = blip?.Embed?.Value;
            if (string.IsNullOrEmpty(relId)) return null;

            byte[]? pngBytes = LoadPartAsPngBytes(mainPart, relId!);
            if (pngBytes == null || pngBytes.Length == 0) return null;

            double outW = 0, outH = 0;
            var ext = drawing.Descendants<DW.Extent>().FirstOrDefault();
            if (ext != null)
            {
                if (ext.Cx?.Value is long cx && cx > 0) outW = cx / 12700.0;
                if (ext.Cy?.Value is long cy && cy > 0) outH = cy / 12700.0;
            }
            // A size of 1pt or less counts as missing and moves on to the next source.
            if (outW <= 1 || outH <= 1)
            {
                var xfrm = drawing.Descendants<A.Extents>().FirstOrDefault();
                if (xfrm?.Cx?.Value is long ecx && ecx > 0) outW = ecx / 12700.0;
                if (xfrm?.Cy?.Value is long ecy && ecy > 0) outH = ecy / 12700.0;
            }
            if (outW <= 1 || outH <= 1)
            {
                using var skBmp = SKBitmap.Decode(pngBytes);
                if (skBmp != null)
                {
                    outW = skBmp.Width * 0.75;
                    outH = skBmp.Height * 0.75;
                }
            }

            // Both sides are floored at 8pt, so an image whose size could not be found at all
            // still gets a small box.
            return new LayoutImage
            {
                PngBytes = pngBytes,
                WidthPt = Math.Max(8, outW),
                HeightPt = Math.Max(8, outH),
                Align = align
            };
        }

        /// <summary>
        /// Same contract for VML pictures. The relationship id comes from the first imagedata
        /// element and the size from the first shape's style string.
        /// </summary>
        private static LayoutImage? ExtractVmlPictureImage(Picture vmlPic, MainDocumentPart mainPart, RichAlign align)
        {
            var imageData = vmlPic.Descendants<Vml.ImageData>().FirstOrDefault();
            string? relId = imageData?.RelationshipId?.Value;
            if (string.IsNullOrEmpty(relId)) return null;

            byte[]? pngBytes = LoadPartAsPngBytes(mainPart, relId!);
            if (pngBytes == null || pngBytes.Length == 0) return null;

            double outW = 0, outH = 0;
            var shape = vmlPic.Descendants<Vml.Shape>().FirstOrDefault();
            string? style = shape?.Style?.Value;
            if (!string.IsNullOrWhiteSpace(style))
            {
                // Only pt, in and px are recognised; any other unit leaves the value unset, and
                // the bitmap size is used instead. Example: "width:2in" gives 144pt and
                // "width:200px" gives 150pt.
                var mW = System.Text.RegularExpressions.Regex.Match(style!, @"width\s*:\s*([\d.]+)\s*(pt|in|px)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (mW.Success && double.TryParse(mW.Groups[1].Value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double vw))
                {
                    outW = mW.Groups[2].Value.ToLowerInvariant() switch
                    {
                        "in" => vw * 72,
                        "px" => vw * 0.75,
                        _ => vw
                    };
                }
                var mH = System.Text.RegularExpressions.Regex.Match(style!, @"height\s*:\s*([\d.]+)\s*(pt|in|px)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (mH.Success && double.TryParse(mH.Groups[1].Value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double vh))
                {
                    outH = mH.Groups[2].Value.ToLowerInvariant() switch
                    {
                        "in" => vh * 72,
                        "px" => vh * 0.75,
                        _ => vh
                    };
                }
            }
            if (outW <= 1 || outH <= 1)
            {
                using var skBmp = SKBitmap.Decode(pngBytes);
                if (skBmp != null)
                {
                    outW = skBmp.Width * 0.75;
                    outH = skBmp.Height * 0.75;
                }
            }

            return new LayoutImage
            {
                PngBytes = pngBytes,
                WidthPt = Math.Max(8, outW),
                HeightPt = Math.Max(8, outH),
                Align = align
            };
        }

        /// <summary>
        /// Returns the related part's image as PNG bytes at full quality, or null for an empty part
        /// or on any exception. Data SkiaSharp can decode is re-encoded directly. Anything else
        /// goes to ImageConverter.DecodeAnyImage through a temporary file, which keeps the part's
        /// extension (or .bin) and is deleted afterwards even when decoding fails.
        /// </summary>
        private static byte[]? LoadPartAsPngBytes(MainDocumentPart mainPart, string relId)
        {
            try
            {
                var part = mainPart.GetPartById(relId);
                using var stream = part.GetStream();
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                byte[] rawBytes = ms.ToArray();
                if (rawBytes.Length == 0) return null;

                using var skBmp = SKBitmap.Decode(rawBytes);
                if (skBmp != null && skBmp.Width > 0 && skBmp.Height > 0)
                {
                    using var skImg = SKImage.FromBitmap(skBmp);
                    using var skData = skImg.Encode(SKEncodedImageFormat.Png, 100);
                    return skData.ToArray();
                }
                else
                {
                    string ext = Path.GetExtension(part.Uri.ToString());
                    if (string.IsNullOrEmpty(ext)) ext = ".bin";
                    string tempPath = Path.Combine(Path.GetTempPath(), $"auradrop_img_{Guid.NewGuid():N}{ext}");
                    try
                    {
                        File.WriteAllBytes(tempPath, rawBytes);
                        // DecodeAnyImage takes a file path, hence the temporary copy of the bytes.
                        using var decoded = ImageConverter.DecodeAnyImage(tempPath);
                        using var outImg = SKImage.FromBitmap(decoded);
                        using var outData = outImg.Encode(SKEncodedImageFormat.Png, 100);
                        return outData.ToArray();
                    }
                    finally
                    {
                        // Deletion failures are ignored so they cannot replace the decoding
                        // result.
                        try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                    }
                }
            }
            catch
            {
                // A missing relationship, an unreadable stream or undecodable data all end here,
                // and the callers skip the image.
                return null;
            }
        }

        /// <summary>
        /// Returns the style and its basedOn ancestors ordered from root to leaf, so applying them
        /// in order lets the most specific style win. A missing id falls back to the document's
        /// default paragraph style. The walk stops at an unknown id, at an id already seen (so
        /// cycles end), or after 16 styles.
        /// </summary>
        private static List<Style> GetStyleChain(string? styleId, StyleCache cache)
        {
            var chain = new List<Style>();
            if (string.IsNullOrWhiteSpace(styleId))
                styleId = cache.Styles.Values.FirstOrDefault(s => s.Type?.Value == StyleValues.Paragraph && s.Default?.Value == true)?.StyleId?.Value;
            if (string.IsNullOrWhiteSpace(styleId)) return chain;

            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string? curr = styleId;
            while (!string.IsNullOrWhiteSpace(curr) && visited.Add(curr))
            {
                if (!cache.Styles.TryGetValue(curr!, out var s)) break;
                chain.Add(s);
                curr = s.BasedOn?.Val?.Value;
                if (chain.Count >= 16) break;
            }
            chain.Reverse();
            return chain;
        }

        /// <summary>
        /// Cascade order: built-in defaults, document defaults, the style chain from base to leaf,
        /// the heading spacing fallback, then direct properties. Each layer overwrites only what it
        /// specifies.
        /// </summary>
        private static ResolvedParaStyle ResolveParagraphProperties(string? styleId, ParagraphProperties? direct, StyleCache cache, bool insideTable)
        {
            // Space after starts at 2pt inside tables and 6pt elsewhere, before any document
            // setting.
            var res = new ResolvedParaStyle
            {
                SpaceAfterPt = insideTable ? 2 : 6
            };

            ApplyParaProps(cache.DefaultParaProps);

            var chain = GetStyleChain(styleId, cache);
            foreach (var s in chain)
            {
                ApplyParaProps(s.StyleParagraphProperties);
            }

            // Heading-like styles with no spacing of their own get 12pt before (level 1) or 8pt
            // (levels 2–4), and 4pt after. This runs before direct properties, so explicit zero
            // spacing on the paragraph still wins.
            int inferredLevel = InferHeadingLevelFromChain(styleId, chain);
            if (inferredLevel > 0)
            {
                if (res.SpaceBeforePt <= 0) res.SpaceBeforePt = inferredLevel == 1 ? 12 : 8;
                if (res.SpaceAfterPt <= 0) res.SpaceAfterPt = 4;
            }

            ApplyParaProps(direct);

            return res;

            void ApplyParaProps(OpenXmlCompositeElement? pp)
            {
                if (pp == null) return;

                // Center and right map directly, end maps to Right, both and distribute map to
                // Justify, and every other value, including start, maps to Left.
                var jc = pp.GetFirstChild<Justification>()?.Val?.Value;
                if (jc != null)
                {
                    if (jc == JustificationValues.Center) res.Align = RichAlign.Center;
                    else if (jc == JustificationValues.Right || jc == JustificationValues.End) res.Align = RichAlign.Right;
                    else if (jc == JustificationValues.Both || jc == JustificationValues.Distribute) res.Align = RichAlign.Justify;
                    else res.Align = RichAlign.Left;
                }

                var spacing = pp.GetFirstChild<SpacingBetweenLines>();
                if (spacing != null)
                {
                    if (TryParseTwips(spacing.Before?.Value, out double beforePt)) res.SpaceBeforePt = beforePt;
                    if (TryParseTwips(spacing.After?.Value, out double afterPt)) res.SpaceAfterPt = afterPt;

                    string? lineVal = spacing.Line?.Value;
                    // line is in 240ths of a line under the auto rule and in twips under exact and
                    // atLeast, which are treated alike. Example: auto 360 gives a 1.5 multiplier,
                    // clamped to 0.9–3; exact 240 gives a 12pt line.
                    if (lineVal != null && double.TryParse(lineVal, NumberStyles.Float, CultureInfo.InvariantCulture, out double lineTwips) && lineTwips > 0)
                    {
                        var rule = spacing.LineRule?.Value;
                        if (rule == LineSpacingRuleValues.Exact || rule == LineSpacingRuleValues.AtLeast)
                            res.ExactLinePt = lineTwips / 20.0;
                        else
                            res.LineMult = Math.Clamp(lineTwips / 240.0, 0.9, 3.0);
                    }
                }

                var indent = pp.GetFirstChild<Indentation>();
                if (indent != null)
                {
                    if (TryParseTwips(indent.Left?.Value, out double leftPt)) res.LeftPt = leftPt;
                    if (TryParseTwips(indent.Right?.Value, out double rightPt)) res.RightPt = rightPt;
                    if (TryParseTwips(indent.FirstLine?.Value, out double firstPt)) res.FirstLinePt = firstPt;
                    // hanging is read after firstLine, so when both are present the hanging value
                    // wins as a negative first-line offset.
                    if (TryParseTwips(indent.Hanging?.Value, out double hangPt)) res.FirstLinePt = -hangPt;
                }

                if (ResolveShadingColor(pp.GetFirstChild<Shading>(), cache) is { } bg)
                {
                    res.BgColor = bg;
                }

                // Only left and bottom paragraph borders are used. None and nil count as absent.
                var pBorders = pp.GetFirstChild<ParagraphBorders>();
                if (pBorders != null)
                {
                    if (pBorders.LeftBorder != null &&
                        pBorders.LeftBorder.Val?.Value != BorderValues.None &&
                        pBorders.LeftBorder.Val?.Value != BorderValues.Nil)
                    {
                        res.LeftBorder = ParseBorderSpec(pBorders.LeftBorder, cache);
                    }
                    if (pBorders.BottomBorder != null &&
                        pBorders.BottomBorder.Val?.Value != BorderValues.None &&
                        pBorders.BottomBorder.Val?.Value != BorderValues.Nil)
                    {
                        res.BottomBorder = ParseBorderSpec(pBorders.BottomBorder, cache);
                    }
                }
            }
        }

        /// <summary>
        /// Works in two modes. With precomputedParaBase, the paragraph layer is copied and only the
        /// run style and direct properties are added; each run uses this mode. Without it, the
        /// paragraph layer is built from document defaults and the paragraph style chain, with
        /// heading and title sizing filled in when no layer sets a size.
        /// </summary>
        private static ResolvedRunStyle ResolveRunProperties(
            string? pStyleId,
            string? rStyleId,
            OpenXmlCompositeElement? directRunProps,
            ResolvedRunStyle? precomputedParaBase,
            StyleCache cache)
        {
            var res = new ResolvedRunStyle();

            if (precomputedParaBase != null)
            {
                res.FontFamily = precomputedParaBase.FontFamily;
                res.FontSizePt = precomputedParaBase.FontSizePt;
                res.Bold = precomputedParaBase.Bold;
                res.Italic = precomputedParaBase.Italic;
                res.Underline = precomputedParaBase.Underline;
                res.Strike = precomputedParaBase.Strike;
                res.TextColor = precomputedParaBase.TextColor;
                res.HighlightColor = precomputedParaBase.HighlightColor;
            }
            else
            {
                ApplyRunPropsFromComposite(cache.DefaultRunProps);

                var chain = GetStyleChain(pStyleId, cache);
                // Tracks whether any layer set sz. The built-in heading sizes below apply only
                // when none did, so a style that sets its own size keeps it.
                bool fontSizeFound = cache.DefaultRunProps?.GetFirstChild<FontSize>() != null;

                foreach (var s in chain)
                {
                    if (s.StyleRunProperties?.GetFirstChild<FontSize>() != null) fontSizeFound = true;
                    ApplyRunPropsFromComposite(s.StyleRunProperties);
                }

                if (!fontSizeFound)
                {
                    // Example: a chain containing "heading 2" with no sz anywhere gives 14.5pt
                    // bold. Title and subtitle are checked only when no heading level 1–4 is
                    // found.
                    int inferredLevel = InferHeadingLevelFromChain(pStyleId, chain);
                    if (inferredLevel == 1)
                    {
                        res.FontSizePt = 18.0;
                        res.Bold = true;
                        res.TextColor = XColor.FromArgb(15, 23, 42);
                    }
                    else if (inferredLevel == 2)
                    {
                        res.FontSizePt = 14.5;
                        res.Bold = true;
                        res.TextColor = XColor.FromArgb(30, 41, 59);
                    }
                    else if (inferredLevel == 3)
                    {
                        res.FontSizePt = 12.0;
                        res.Bold = true;
                        res.TextColor = XColor.FromArgb(51, 65, 85);
                    }
                    else if (inferredLevel == 4)
                    {
                        res.FontSizePt = 11.0;
                        res.Bold = true;
                        res.TextColor = XColor.FromArgb(71, 85, 105);
                    }
                    else if (IsTitleStyle(pStyleId, chain))
                    {
                        res.FontSizePt = 22.0;
                        res.Bold = true;
                        res.TextColor = XColor.FromArgb(15, 23, 42);
                    }
                    else if (IsSubtitleStyle(pStyleId, chain))
                    {
                        res.FontSizePt = 13.5;
                        res.Italic = true;
                        res.TextColor = XColor.FromArgb(71, 85, 105);
                    }
                }
            }

            // Character styles are applied base first, like paragraph styles. The id is checked
            // first so that an empty id does not pull in the default paragraph style here.
            if (!string.IsNullOrWhiteSpace(rStyleId))
            {
                var chain = GetStyleChain(rStyleId, cache);
                foreach (var s in chain)
                {
                    ApplySingleRunProps(s.StyleRunProperties, res, cache);
                }
            }

            if (directRunProps != null)
            {
                ApplySingleRunProps(directRunProps, res, cache);
            }

            return res;

            void ApplyRunPropsFromComposite(OpenXmlCompositeElement? rp) => ApplySingleRunProps(rp, res, cache);
        }

        /// <summary>
        /// Overlays one run-properties-like element onto res. Anything the element does not specify
        /// is left as it was.
        /// </summary>
        private static void ApplySingleRunProps(OpenXmlCompositeElement? rp, ResolvedRunStyle res, StyleCache cache)
        {
            if (rp == null) return;

            var rFonts = rp.GetFirstChild<RunFonts>();
            // The font name is the first of the ascii, hAnsi and cs attributes that is set.
            string? font = rFonts?.Ascii?.Value ?? rFonts?.HighAnsi?.Value ?? rFonts?.ComplexScript?.Value;
            if (!string.IsNullOrWhiteSpace(font)) res.FontFamily = font!;

            string? szVal = rp.GetFirstChild<FontSize>()?.Val?.Value;
            // sz is in half-points: 21 gives 10.5pt. Non-positive and unparseable values are
            // ignored.
            if (szVal != null && double.TryParse(szVal, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double halfPts) && halfPts > 0)
            {
                res.FontSizePt = halfPts / 2.0;
            }

            var bold = rp.GetFirstChild<Bold>();
            // Toggle properties: present without val means on, and an explicit false turns off
            // what a style turned on.
            if (bold != null) res.Bold = bold.Val == null || bold.Val.Value;

            var italic = rp.GetFirstChild<Italic>();
            if (italic != null) res.Italic = italic.Val == null || italic.Val.Value;

            var underline = rp.GetFirstChild<Underline>();
            // Any underline style other than none, including a missing val, counts as underlined.
            if (underline != null) res.Underline = underline.Val?.Value != UnderlineValues.None;

            var strike = rp.GetFirstChild<Strike>();
            if (strike != null) res.Strike = strike.Val == null || strike.Val.Value;

            if (ResolveWordColor(rp.GetFirstChild<Color>(), cache) is { } cColor)
            {
                res.TextColor = cColor;
            }

            var hlVal = rp.GetFirstChild<Highlight>()?.Val?.Value;
            // The named highlight is turned into hex by RichMarkupParser.MapHighlightColor. When
            // that yields nothing ParseHexColor accepts, the highlight is left unchanged.
            if (hlVal != null && hlVal != HighlightColorValues.None && ParseHexColor(RichMarkupParser.MapHighlightColor(hlVal.Value)) is { } hlColor)
            {
                res.HighlightColor = hlColor;
            }

            // Run shading is applied after highlight, so it replaces the highlight when both are
            // present.
            if (ResolveShadingColor(rp.GetFirstChild<Shading>(), cache) is { } shdColor)
            {
                res.HighlightColor = shdColor;
            }
        }

        /// <summary>
        /// Searches the lowercased style id, plus every chain style's id and name, for "heading",
        /// "título" or "titulo" followed by a digit 1–4, with optional spaces. The paragraph's own
        /// id comes first in the string, so it is matched before its ancestors. Example: "Heading2"
        /// or "heading 2" gives 2; "Heading5" gives 0.
        /// </summary>
        private static int InferHeadingLevelFromChain(string? styleId, List<Style> chain)
        {
            string flat = ((styleId ?? "") + " " + string.Join(" ", chain.Select(c => (c.StyleId?.Value ?? "") + " " + c.StyleName?.Val?.Value))).ToLowerInvariant();
            var m = System.Text.RegularExpressions.Regex.Match(flat, @"(?:heading|título|titulo)\s*([1-4])");
            return m.Success && int.TryParse(m.Groups[1].Value, out int lvl) ? lvl : 0;
        }

        /// <summary>
        /// True when the id or any chain style name contains "title" and none contains "subtitle".
        /// Unlike heading inference, ancestor style ids are not included.
        /// </summary>
        private static bool IsTitleStyle(string? styleId, List<Style> chain)
        {
            string flat = ((styleId ?? "") + " " + string.Join(" ", chain.Select(c => c.StyleName?.Val?.Value ?? ""))).ToLowerInvariant();
            return flat.Contains("title") && !flat.Contains("subtitle");
        }

        private static bool IsSubtitleStyle(string? styleId, List<Style> chain)
        {
            string flat = ((styleId ?? "") + " " + string.Join(" ", chain.Select(c => c.StyleName?.Val?.Value ?? ""))).ToLowerInvariant();
            return flat.Contains("subtitle");
        }

        /// <summary>
        /// An explicit hex value wins unless it is "auto" or cannot be parsed. Otherwise the theme
        /// color is looked up by the enum value's string form and adjusted by themeTint and
        /// themeShade. Null tells the caller to keep its current color.
        /// </summary>
        private static XColor? ResolveWordColor(Color? col, StyleCache cache)
        {
            if (col == null) return null;
            var valAttr = col.Val?.Value;
            if (valAttr != null && !valAttr.Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                if (ParseHexColor(valAttr) is { } c) return c;
            }

            if (col.ThemeColor?.Value is ThemeColorValues tcv)
            {
                if (cache.ThemeColors.TryGetValue(tcv.ToString(), out string? themeHex))
                {
                    if (ParseHexColor(themeHex) is { } baseC)
                    {
                        return ApplyTintShade(baseC, col.ThemeTint?.Value, col.ThemeShade?.Value);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Uses only the shading fill, never the pattern color, with the same precedence as
        /// ResolveWordColor: explicit fill first, then themeFill adjusted by its tint and shade.
        /// </summary>
        private static XColor? ResolveShadingColor(Shading? shd, StyleCache cache)
        {
            if (shd == null) return null;
            string? fill = shd.Fill?.Value;
            if (fill != null && !fill.Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                if (ParseHexColor(fill) is { } c) return c;
            }

            if (shd.ThemeFill?.Value is ThemeColorValues tfv)
            {
                if (cache.ThemeColors.TryGetValue(tfv.ToString(), out string? themeHex))
                {
                    if (ParseHexColor(themeHex) is { } baseC)
                    {
                        return ApplyTintShade(baseC, shd.ThemeFillTint?.Value, shd.ThemeFillShade?.Value);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Tint and shade are hex bytes read as fractions of 255. Tint mixes toward white and shade
        /// scales toward black, with tint applied first when both exist. Example: channel 100 with
        /// tint "80" (128/255 ≈ 0.502) becomes round(100·0.502 + 255·0.498) = 177; with shade "80"
        /// alone it becomes 50. Unparseable values are ignored.
        /// </summary>
        private static XColor ApplyTintShade(XColor c, string? tintHex, string? shadeHex)
        {
            int r = c.R, g = c.G, b = c.B;

            if (!string.IsNullOrWhiteSpace(tintHex) && int.TryParse(tintHex, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int tintVal))
            {
                double tint = Math.Clamp(tintVal / 255.0, 0, 1);
                r = (int)Math.Round(r * tint + 255 * (1 - tint));
                g = (int)Math.Round(g * tint + 255 * (1 - tint));
                b = (int)Math.Round(b * tint + 255 * (1 - tint));
            }

            if (!string.IsNullOrWhiteSpace(shadeHex) && int.TryParse(shadeHex, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int shadeVal))
            {
                double shade = Math.Clamp(shadeVal / 255.0, 0, 1);
                r = (int)Math.Round(r * shade);
                g = (int)Math.Round(g * shade);
                b = (int)Math.Round(b * shade);
            }

            return XColor.FromArgb(Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255));
        }

        /// <summary>
        /// Border sz is in eighths of a point, clamped to 0.35–6pt: sz=4 gives 0.5pt, sz=12 gives
        /// 1.5pt, and a missing or zero sz gives 0.75pt. Color precedence is explicit hex, then the
        /// theme color when the color attribute is missing or auto, then a fixed default.
        /// </summary>
        private static LayoutBorderSpec? ParseBorderSpec(BorderType border, StyleCache cache)
        {
            XColor bColor = XColor.FromArgb(203, 213, 225);
            string? colorVal = border.Color?.Value;
            if (colorVal != null && !colorVal.Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                if (ParseHexColor(colorVal) is { } c) bColor = c;
            }
            else if (border.ThemeColor?.Value is ThemeColorValues tcv)
            {
                if (cache.ThemeColors.TryGetValue(tcv.ToString(), out string? themeHex))
                {
                    if (ParseHexColor(themeHex) is { } c) bColor = c;
                }
            }

            double bWidth = 0.75;
            if (border.Size?.Value is uint sizeVal && sizeVal > 0)
            {
                bWidth = Math.Clamp(sizeVal / 8.0, 0.35, 6.0);
            }

            return new LayoutBorderSpec { Color = bColor, WidthPt = bWidth };
        }

        /// <summary>
        /// Returns the marker text for one list paragraph and advances that list's counter, so it
        /// must run once per paragraph in document order. Indents from the level definition are
        /// passed out in points, or null. Bullet levels, and lists with no definition, get a fixed
        /// glyph chosen by depth instead of the level's own text.
        /// </summary>
        private static string FormatListMarker(int numId, int ilvl, StyleCache cache, out double? leftPt, out double? hangPt)
        {
            leftPt = null;
            hangPt = null;

            NumberingLevelDef? def = null;
            if (cache.Numbering.TryGetValue(numId, out var levels))
            {
                levels.TryGetValue(ilvl, out def);
            }

            if (def != null)
            {
                leftPt = def.LeftIndentPt;
                hangPt = def.HangingIndentPt;
            }

            if (def == null || def.Format == NumberFormatValues.Bullet)
            {
                return ilvl switch
                {
                    1 => "◦",
                    2 => "▪",
                    _ => "•"
                };
            }

            // Moving to a level resets every deeper level of the same list. Example: items 1 and
            // 2, sub-items a and b, then item 3; the next sub-item starts again at the level's
            // start value.
            var keysToRemove = cache.ListCounters.Keys.Where(k => k.numId == numId && k.ilvl > ilvl).ToList();
            foreach (var k in keysToRemove) cache.ListCounters.Remove(k);

            var curKey = (numId, ilvl);
            // The first item of a level takes the level's start value, and each later item adds 1.
            int current = cache.ListCounters.TryGetValue(curKey, out int c) ? c + 1 : def.Start;
            cache.ListCounters[curKey] = current;

            string numText;
            if (def.Format == NumberFormatValues.UpperRoman) numText = ToRoman(current);
            else if (def.Format == NumberFormatValues.LowerRoman) numText = ToRoman(current).ToLowerInvariant();
            else if (def.Format == NumberFormatValues.UpperLetter) numText = ToAlpha(current);
            else if (def.Format == NumberFormatValues.LowerLetter) numText = ToAlpha(current).ToLowerInvariant();
            else numText = current.ToString(CultureInfo.InvariantCulture);

            string lvlText = def.LevelText;
            // Only this level's placeholder is replaced. With level text "%1.", the third item
            // reads "3.". Level text without the placeholder falls back to the number plus a
            // period.
            string placeholder = $"%{ilvl + 1}";
            if (lvlText.Contains(placeholder))
            {
                return lvlText.Replace(placeholder, numText);
            }

            return numText + ".";
        }

        /// <summary>
        /// Greedy subtraction over value and symbol pairs that include the subtractive forms: 1994
        /// gives MCMXCIV. Zero and negative numbers are returned as plain digits.
        /// </summary>
        private static string ToRoman(int n)
        {
            if (n <= 0) return n.ToString(CultureInfo.InvariantCulture);
            var pairs = new[] {
                (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"),
                (100, "C"), (90, "XC"), (50, "L"), (40, "XL"),
                (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")
            };
            var sb = new System.Text.StringBuilder();
            int rem = n;
            foreach (var (val, sym) in pairs)
            {
                while (rem >= val)
                {
                    sb.Append(sym);
                    rem -= val;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Bijective base 26: 1 is A, 26 is Z, 27 is AA. Trace for 27: decrement to 26, 26 % 26 = 0
        /// gives A, 26 / 26 = 1; decrement to 0 gives A again, so the result is AA. Values below 1
        /// give A.
        /// </summary>
        private static string ToAlpha(int n)
        {
            if (n <= 0) return "A";
            var sb = new System.Text.StringBuilder();
            int rem = n;
            while (rem > 0)
            {
                rem--;
                sb.Insert(0, (char)('A' + (rem % 26)));
                rem /= 26;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds a LayoutTable from table borders, default cell margins and grid column widths,
        /// then each row and cell with per-cell overrides. Cell content comes from
        /// EmitDocxParagraphItems in table mode. It shares the document's StyleCache, so list
        /// counters continue across tables and body text.
        /// </summary>
        private static LayoutTable ParseDocxTable(Table t, MainDocumentPart mainPart, StyleCache cache)
        {
            var table = new LayoutTable();
            var pTable = t.GetFirstChild<TableProperties>();
            var borders = pTable?.TableBorders;

            // Table-level borders act as fallbacks for each cell edge. None and nil become null,
            // which means no line.
            var tabTopBorder = ParseTableBorderOrNull(borders?.TopBorder, cache);
            var tabBottomBorder = ParseTableBorderOrNull(borders?.BottomBorder, cache);
            var tabLeftBorder = ParseTableBorderOrNull(borders?.LeftBorder, cache);
            var tabRightBorder = ParseTableBorderOrNull(borders?.RightBorder, cache);
            var tabInsideHBorder = ParseTableBorderOrNull(borders?.InsideHorizontalBorder, cache);
            var tabInsideVBorder = ParseTableBorderOrNull(borders?.InsideVerticalBorder, cache);

            // Default cell padding in points, replaced by the table's tblCellMar values when they
            // are present.
            double tabPadT = 4, tabPadB = 4, tabPadL = 5.5, tabPadR = 5.5;
            var defMar = pTable?.TableCellMarginDefault;
            if (defMar != null)
            {
                if (TryParseTwips(defMar.TopMargin?.Width?.Value, out double m1)) tabPadT = m1;
                if (TryParseTwips(defMar.BottomMargin?.Width?.Value, out double m2)) tabPadB = m2;
                // The left and right default margin widths are numeric in the SDK model, so they
                // are turned into strings to reuse TryParseTwips.
                if (TryParseTwips(defMar.TableCellLeftMargin?.Width?.Value.ToString(), out double m3)) tabPadL = m3;
                if (TryParseTwips(defMar.TableCellRightMargin?.Width?.Value.ToString(), out double m4)) tabPadR = m4;
            }

            var grid = t.GetFirstChild<TableGrid>();
            var gridCols = grid?.Elements<GridColumn>().ToList();
            if (gridCols != null && gridCols.Count > 0)
            {
                foreach (var col in gridCols)
                {
                    // Grid widths become weights in points; a missing or zero width counts as 100.
                    double wPt = TryParseTwips(col.Width?.Value, out double cw) && cw > 0 ? cw : 100;
                    table.ColumnWeights.Add(wPt);
                }
            }

            var rows = t.Elements<TableRow>().ToList();
            for (int rIdx = 0; rIdx < rows.Count; rIdx++)
            {
                var tr = rows[rIdx];
                // A row counts as a header when tblHeader is present at all, whatever its val.
                bool isHeaderRow = tr.TableRowProperties?.Elements<TableHeader>().Any() == true;

                var rowModel = new LayoutTableRow { IsHeader = isHeaderRow };
                var rowProps = tr.TableRowProperties;
                if (rowProps?.GetFirstChild<TableRowHeight>() is { } rh && rh.Val?.Value is uint hv && hv > 0)
                {
                    // Row height in twips becomes a minimum height, whatever the height rule.
                    rowModel.MinHeightPt = hv / 20.0;
                }

                var cells = tr.Elements<TableCell>().ToList();
                for (int cIdx = 0; cIdx < cells.Count; cIdx++)
                {
                    var tc = cells[cIdx];
                    var pTc = tc.TableCellProperties;

                    int colSpan = pTc?.GridSpan?.Val?.Value ?? 1;
                    // vMerge with no val, or with continue, marks a continuation cell. Restart
                    // begins a new merged cell and keeps its content.
                    bool vMergeContinue = pTc?.VerticalMerge != null &&
                                         (pTc.VerticalMerge.Val == null || pTc.VerticalMerge.Val.Value == MergedCellValues.Continue);

                    var tableCellBorders = pTc?.TableCellBorders;

                    // Each edge uses the cell's own border first. Otherwise the first row uses the
                    // table top and the other rows insideH; the last row uses the table bottom;
                    // the first and last physical cells use the table left and right, with insideV
                    // between. Example: in a 3×3 table the middle cell gets insideH above and
                    // below and insideV on both sides.
                    var layoutCell = new LayoutTableCell
                    {
                        ColSpan = Math.Max(1, colSpan),
                        IsVerticallyMergedContinue = vMergeContinue,
                        BackgroundColor = ResolveShadingColor(pTc?.Shading, cache),
                        PadTopPt = tabPadT,
                        PadBottomPt = tabPadB,
                        PadLeftPt = tabPadL,
                        PadRightPt = tabPadR,
                        TopBorder = ParseTableBorderOrNull(tableCellBorders?.TopBorder, cache) ?? (rIdx == 0 ? tabTopBorder : tabInsideHBorder),
                        BottomBorder = ParseTableBorderOrNull(tableCellBorders?.BottomBorder, cache) ?? (rIdx == rows.Count - 1 ? tabBottomBorder : tabInsideHBorder),
                        LeftBorder = ParseTableBorderOrNull(tableCellBorders?.LeftBorder, cache) ?? (cIdx == 0 ? tabLeftBorder : tabInsideVBorder),
                        RightBorder = ParseTableBorderOrNull(tableCellBorders?.RightBorder, cache) ?? (cIdx == cells.Count - 1 ? tabRightBorder : tabInsideVBorder)
                    };

                    // Margins
                    var tcMar = pTc?.TableCellMargin;
                    if (tcMar != null)
                    {
                        if (TryParseTwips(tcMar.TopMargin?.Width?.Value, out double cm1)) layoutCell.PadTopPt = cm1;
                        if (TryParseTwips(tcMar.BottomMargin?.Width?.Value, out double cm2)) layoutCell.PadBottomPt = cm2;
                        if (TryParseTwips(tcMar.LeftMargin?.Width?.Value, out double cm3)) layoutCell.PadLeftPt = cm3;
                        if (TryParseTwips(tcMar.RightMargin?.Width?.Value, out double cm4)) layoutCell.PadRightPt = cm4;
                    }

                    // Continuation cells of a vertical merge get no content.
                    if (!vMergeContinue)
                    {
                        var cellItems = new List<LayoutItem>();
                        foreach (var cellParagraph in tc.Elements<Paragraph>())
                        {
                            EmitDocxParagraphItems(cellParagraph, mainPart, cache, insideTable: true, cellItems);
                        }

                        // Paragraphs keep their order. Images attached to a paragraph are also
                        // copied to the cell, so RenderTable draws them after all the paragraphs.
                        // Page breaks produced inside a cell are dropped.
                        foreach (var item in cellItems)
                        {
                            if (item is LayoutParagraph lp)
                            {
                                layoutCell.Paragraphs.Add(lp);
                                if (lp.InlineImages.Count > 0)
                                {
                                    layoutCell.Images.AddRange(lp.InlineImages);
                                }
                            }
                            else if (item is LayoutImage li)
                            {
                                layoutCell.Images.Add(li);
                            }
                        }
                    }

                    rowModel.Cells.Add(layoutCell);
                }
                table.Rows.Add(rowModel);
            }

            // Without a grid, every column gets weight 1, and the column count is the widest row's
            // span total. Example: a row of 3 cells and a row of 2 cells, one spanning 2, give 3
            // equal columns.
            if (table.ColumnWeights.Count == 0 && table.Rows.Count > 0)
            {
                int maxCols = table.Rows.Max(r => r.Cells.Sum(c => Math.Max(1, c.ColSpan)));
                for (int i = 0; i < maxCols; i++) table.ColumnWeights.Add(1.0);
            }

            return table;
        }

        /// <summary>
        /// Null for an absent, none or nil border; otherwise the spec from ParseBorderSpec.
        /// </summary>
        private static LayoutBorderSpec? ParseTableBorderOrNull(BorderType? border, StyleCache cache)
        {
            if (border == null) return null;
            if (border.Val?.Value == BorderValues.None || border.Val?.Value == BorderValues.Nil) return null;
            return ParseBorderSpec(border, cache);
        }

        /// <summary>
        /// Parses an invariant-culture number of twips and returns points: 360 gives 18pt. Negative
        /// values pass through, so callers can receive negative indents.
        /// </summary>
        private static bool TryParseTwips(string? val, out double pt)
        {
            pt = 0;
            if (string.IsNullOrWhiteSpace(val)) return false;
            if (double.TryParse(val, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double twips))
            {
                pt = twips / 20.0;
                return true;
            }
            return false;
        }

        #endregion

        #region Layout & PDF Engine

        /// <summary>
        /// Accepts exactly six hex digits, with an optional '#' and surrounding spaces, as an
        /// opaque color. Anything else, including 3- or 8-digit forms, returns null.
        /// </summary>
        private static XColor? ParseHexColor(string? hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return null;
            string clean = hex!.Trim().TrimStart('#');
            if (clean.Length == 6 &&
                int.TryParse(clean.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int r) &&
                int.TryParse(clean.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int g) &&
                int.TryParse(clean.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int b))
            {
                return XColor.FromArgb(r, g, b);
            }
            return null;
        }

        /// <summary>
        /// Single pass over the items with one vertical cursor y, in points from the page top.
        /// StartNewPage is the only place pages are created. It disposes the previous XGraphics,
        /// resets y to the top margin and stamps the header and footer. The first page is created
        /// before any item, and the last XGraphics is disposed before saving.
        /// </summary>
        private static void RenderLayoutToPdf(string title, PageSetup setup, List<LayoutItem> items, string outputPdfPath)
        {
            using var pdf = new PdfDocument();
            pdf.Info.Title = title;
            pdf.Info.Creator = "Órbita Docs";

            var fonts = new FontPool();
            // One small font serves both the header and the footer.
            XFont headerFont = fonts.Resolve("Segoe UI", 8.5, false, false);
            var headerBrush = new XSolidBrush(XColor.FromArgb(100, 116, 139));

            PdfPage? currentPage = null;
            XGraphics? gfx = null;
            double y = setup.MarginTopPt;

            // Width between the margins, never below 60pt. pageBottom is the y that body content
            // must not cross.
            double usableWidth = Math.Max(60, setup.WidthPt - setup.MarginLeftPt - setup.MarginRightPt);
            double pageBottom = setup.HeightPt - setup.MarginBottomPt;

            (XGraphics, double) StartNewPage()
            {
                gfx?.Dispose();
                currentPage = pdf.AddPage();
                currentPage.Width = XUnit.FromPoint(setup.WidthPt);
                currentPage.Height = XUnit.FromPoint(setup.HeightPt);
                gfx = XGraphics.FromPdfPage(currentPage);
                y = setup.MarginTopPt;

                if (!string.IsNullOrWhiteSpace(setup.HeaderText))
                {
                    // The header baseline sits 8pt below the header distance, but at least 8pt
                    // above the top margin and never above 14pt. Example with defaults: min(54 −
                    // 8, 24 + 8) = 32, so the 14pt-high box starts at 22.
                    double headerY = Math.Max(14, Math.Min(setup.MarginTopPt - 8, setup.HeaderDistPt + 8));
                    // PageCount already includes the page just added, so the mark reads 1 on the
                    // first page.
                    gfx.DrawString(setup.HeaderText.Replace(PageNumberMark.ToString(), pdf.PageCount.ToString()), headerFont, headerBrush,
                        new XRect(setup.MarginLeftPt, headerY - 10, usableWidth, 14), XStringFormats.TopLeft);
                }

                if (!string.IsNullOrWhiteSpace(setup.FooterText))
                {
                    // The footer sits footer-distance above the page edge, but at least 10pt below
                    // pageBottom and at most 14pt from the edge. With A4 defaults, pageBottom is
                    // 787.89, max(797.89, 817.89) = 817.89, and the box starts at 809.89.
                    double footerY = Math.Min(setup.HeightPt - 14, Math.Max(pageBottom + 10, setup.HeightPt - setup.FooterDistPt));
                    gfx.DrawString(setup.FooterText.Replace(PageNumberMark.ToString(), pdf.PageCount.ToString()), headerFont, headerBrush,
                        new XRect(setup.MarginLeftPt, footerY - 8, usableWidth, 14), XStringFormats.TopCenter);
                }

                // Returns the graphics and y for RenderTable, which keeps its own cursor.
                return (gfx!, y);
            }

            try
            {
                StartNewPage();

                foreach (var item in items)
                {
                    if (item is LayoutPageBreak)
                    {
                        StartNewPage();
                        continue;
                    }

                    if (item is LayoutImage imgBlock)
                    {
                        if (imgBlock.PngBytes.Length == 0) continue;

                        // Images are fitted into the text width and the full body height of a
                        // page, keeping their aspect ratio.
                        ScaleImageToBox(imgBlock.WidthPt, imgBlock.HeightPt, usableWidth, pageBottom - setup.MarginTopPt, out double drawW, out double drawH);
                        y += imgBlock.SpaceBeforePt;

                        // A block that does not fit moves to a new page unless the cursor is
                        // within 4pt of the top margin. There it is drawn anyway and overflows,
                        // because a new page would start at the same spot. Lines and table rows
                        // use the same test.
                        if (y + drawH > pageBottom && y > setup.MarginTopPt + 4)
                        {
                            StartNewPage();
                        }

                        double x = setup.MarginLeftPt;
                        // Alignment shifts the image within the text width. Left and Justify both
                        // draw it at the margin.
                        if (imgBlock.Align == RichAlign.Center) x += Math.Max(0, (usableWidth - drawW) * 0.5);
                        else if (imgBlock.Align == RichAlign.Right) x += Math.Max(0, usableWidth - drawW);

                        // Each image is decoded from its PNG bytes at draw time, and the image and
                        // stream are disposed after drawing.
                        using var ms = new MemoryStream(imgBlock.PngBytes);
                        using var xImg = XImage.FromStream(ms);
                        gfx!.DrawImage(xImg, x, y, drawW, drawH);
                        y += drawH + imgBlock.SpaceAfterPt;
                    }
                    else if (item is LayoutParagraph para)
                    {
                        if (para.PageBreakBefore && y > setup.MarginTopPt + 4)
                        {
                            StartNewPage();
                        }

                        // x is where text starts. availWidth is floored at 40pt so that very large
                        // indents still leave room for text.
                        double x = setup.MarginLeftPt + para.IndentLeftPt;
                        double availWidth = Math.Max(40, usableWidth - para.IndentLeftPt - para.IndentRightPt);

                        var wrappedLines = WrapParagraph(gfx!, para, availWidth, fonts);

                        // Paragraphs with no text and no decoration only advance y by their
                        // spacing. This is how empty spacer paragraphs take up room.
                        if (wrappedLines.Count == 0 && para.BackgroundColor == null && para.BottomBorder == null && para.LeftBorder == null)
                        {
                            y += para.SpaceBeforePt + para.SpaceAfterPt;
                            continue;
                        }

                        y += para.SpaceBeforePt;

                        // Decorated but empty paragraphs, such as horizontal rules, draw a 6pt
                        // strip starting 6pt left of the indent.
                        if (wrappedLines.Count == 0)
                        {
                            double minRowH = 6;
                            if (y + minRowH > pageBottom && y > setup.MarginTopPt + 4)
                            {
                                StartNewPage();
                            }

                            DrawParagraphDecorations(gfx!, para, setup.MarginLeftPt + Math.Max(0, para.IndentLeftPt - 6), y, availWidth + 6, minRowH);
                            y += minRowH + para.SpaceAfterPt;
                            continue;
                        }

                        // Each line is checked against the page bottom on its own, so a paragraph
                        // can split across pages between any two lines.
                        for (int i = 0; i < wrappedLines.Count; i++)
                        {
                            var line = wrappedLines[i];

                            if (y + line.LineHeightPt > pageBottom && y > setup.MarginTopPt + 4)
                            {
                                StartNewPage();
                            }

                            // The background band starts 4pt left of the indent and is 8pt wider
                            // than the text box, but never wider than the full text width.
                            double drawX = setup.MarginLeftPt + Math.Max(0, para.IndentLeftPt - 4);
                            double rowW = Math.Min(usableWidth, availWidth + 8);

                            if (para.BackgroundColor != null)
                            {
                                gfx!.DrawRectangle(new XSolidBrush(para.BackgroundColor.Value), drawX, y, rowW, line.LineHeightPt);
                            }
                            if (para.LeftBorder != null)
                            {
                                // The left bar is drawn 6pt left of the indent, 2pt outside the
                                // shaded band's left edge.
                                double lineX = setup.MarginLeftPt + Math.Max(0, para.IndentLeftPt - 6);
                                gfx!.DrawLine(new XPen(para.LeftBorder.Color, para.LeftBorder.WidthPt), lineX, y, lineX, y + line.LineHeightPt);
                            }

                            DrawWrappedLine(gfx!, para, line, x, y, availWidth, fonts);

                            y += line.LineHeightPt;

                            // The bottom border goes 2pt under the last line, and 4pt is added to
                            // y so the following spacing starts below it.
                            if (i == wrappedLines.Count - 1 && para.BottomBorder != null)
                            {
                                double lineY = y + 2;
                                gfx!.DrawLine(new XPen(para.BottomBorder.Color, para.BottomBorder.WidthPt),
                                    setup.MarginLeftPt + para.IndentLeftPt, lineY,
                                    setup.MarginLeftPt + usableWidth - para.IndentRightPt, lineY);
                                y += 4;
                            }
                        }
                        y += para.SpaceAfterPt;
                    }
                    else if (item is LayoutTable tableBlock)
                    {
                        // RenderTable reads y once, moves its own copy and writes it back at the
                        // end. StartNewPage also updates this method's gfx, so items after a table
                        // that crossed pages draw on the new page.
                        RenderTable(tableBlock, gfx!, setup, usableWidth, pageBottom, fonts, StartNewPage, () => y, (newY) => y = newY);
                    }
                }
            }
            finally
            {
                gfx?.Dispose();
            }

            // Ensures the saved document has at least one page.
            if (pdf.PageCount == 0) pdf.AddPage();
            pdf.Save(outputPdfPath);
        }

        /// <summary>
        /// Draws background, left border and bottom border around one rectangle. It is used only
        /// for paragraphs that produced no wrapped lines.
        /// </summary>
        private static void DrawParagraphDecorations(XGraphics gfx, LayoutParagraph para, double x, double y, double w, double h)
        {
            if (para.BackgroundColor != null)
            {
                gfx.DrawRectangle(new XSolidBrush(para.BackgroundColor.Value), x, y, w, h);
            }
            if (para.LeftBorder != null)
            {
                gfx.DrawLine(new XPen(para.LeftBorder.Color, para.LeftBorder.WidthPt), x, y, x, y + h);
            }
            if (para.BottomBorder != null)
            {
                gfx.DrawLine(new XPen(para.BottomBorder.Color, para.BottomBorder.WidthPt), x, y + h, x + w, y + h);
            }
        }

        /// <summary>
        /// Scales down only, never up. Sizes of 1pt or less default to 120×90, the smaller of the
        /// two ratios is used, and an image already inside the box keeps its size. Example: 800×400
        /// into 487×733 scales by 0.609 to about 487×244. Results are floored at 4pt.
        /// </summary>
        private static void ScaleImageToBox(double origW, double origH, double maxW, double maxH, out double outW, out double outH)
        {
            double w = origW > 1 ? origW : 120;
            double h = origH > 1 ? origH : 90;
            double scale = 1.0;
            if (w > maxW) scale = Math.Min(scale, maxW / w);
            if (h > maxH) scale = Math.Min(scale, maxH / h);
            outW = Math.Max(4, w * scale);
            outH = Math.Max(4, h * scale);
        }

        /// <summary>
        /// Greedy line breaking over the paragraph's tokens. A word that does not fit moves whole
        /// to the next line, and a single word wider than a line is split character by character. A
        /// paragraph without text gets no lines, which the renderers use to detect empty
        /// paragraphs.
        /// </summary>
        private static List<WrappedLine> WrapParagraph(XGraphics gfx, LayoutParagraph para, double boxWidth, FontPool fonts)
        {
            var styledTokens = TokenizeRuns(gfx, para.Runs, fonts);
            var lines = new List<WrappedLine>();

            if (styledTokens.Count == 0) return lines;

            bool isFirstLine = true;
            var current = new WrappedLine { IsFirstLine = true };
            var firstOffset = para.FirstLineIndentPt;

            // A negative first-line indent, which is a hanging indent, widens the first line unless
            // a list marker occupies the hanging space. The result is floored at 20pt.
            double GetAvailWidth(bool first) => Math.Max(20, boxWidth - (first && string.IsNullOrEmpty(para.ListMarker) ? firstOffset : 0));

            // Closes the current line, trimming trailing spaces from both tokens and width, and
            // sets the height from the largest font on the line. Example: 10.5pt text with
            // multiplier 1.18 gives 12.39pt; 8pt text would give 9.44pt and is raised to the 11pt
            // minimum. An empty line uses 10.5pt.
            void FinalizeLine(bool hardBreak)
            {
                while (current.Tokens.Count > 0 && current.Tokens[current.Tokens.Count - 1].IsWhitespace)
                {
                    current.ContentWidthPt -= current.Tokens[current.Tokens.Count - 1].WidthPt;
                    current.Tokens.RemoveAt(current.Tokens.Count - 1);
                }

                double maxFs = current.Tokens.Count > 0 ? current.Tokens.Max(t => t.FontSizePt) : 10.5;
                current.MaxFontSizePt = maxFs;
                current.LineHeightPt = para.ExactLineHeightPt.HasValue
                    ? para.ExactLineHeightPt.Value
                    : Math.Max(11, maxFs * para.LineSpacingMult);
                current.EndsWithHardBreak = hardBreak;
                lines.Add(current);

                isFirstLine = false;
                current = new WrappedLine { IsFirstLine = false };
            }

            foreach (var tk in styledTokens)
            {
                // Each newline ends the current line even if it is empty, so two breaks in a row
                // produce a blank line.
                if (tk.IsHardBreak)
                {
                    FinalizeLine(true);
                    continue;
                }

                double availWidth = GetAvailWidth(isFirstLine);

                if (tk.IsWhitespace)
                {
                    // Spaces at the start of a line are dropped.
                    if (current.Tokens.Count == 0) continue;

                    if (current.ContentWidthPt + tk.WidthPt <= availWidth)
                    {
                        current.Tokens.Add(tk);
                        current.ContentWidthPt += tk.WidthPt;
                    }
                    else
                    {
                        // A space that would overflow ends the line and is itself discarded.
                        FinalizeLine(false);
                    }
                    continue;
                }

                if (current.ContentWidthPt + tk.WidthPt <= availWidth)
                {
                    current.Tokens.Add(tk);
                    current.ContentWidthPt += tk.WidthPt;
                }
                else
                {
                    if (current.Tokens.Count > 0)
                    {
                        FinalizeLine(false);
                        // After a break the width is recomputed for a following line, because the
                        // first line's indent can make it wider or narrower.
                        availWidth = GetAvailWidth(false);
                    }

                    // Only words wider than a whole line are split. A one-character token is
                    // placed even when it overflows.
                    if (tk.WidthPt > availWidth && tk.Text.Length > 1)
                    {
                        string remaining = tk.Text;
                        while (remaining.Length > 0)
                        {
                            availWidth = GetAvailWidth(isFirstLine);
                            // canFit grows while the next longer prefix still fits, so each chunk
                            // holds at least one character and the loop always advances. Each full
                            // chunk closes its line, and the final remainder stays open for the
                            // tokens that follow.
                            int canFit = 1;
                            while (canFit < remaining.Length)
                            {
                                double testW = gfx.MeasureString(remaining.Substring(0, canFit + 1), tk.Font).Width;
                                if (testW > availWidth) break;
                                canFit++;
                            }

                            string chunk = remaining.Substring(0, canFit);
                            remaining = remaining.Substring(canFit);
                            double chunkW = gfx.MeasureString(chunk, tk.Font).Width;

                            current.Tokens.Add(new StyledToken
                            {
                                Text = chunk,
                                Font = tk.Font,
                                FontSizePt = tk.FontSizePt,
                                TextColor = tk.TextColor,
                                HighlightColor = tk.HighlightColor,
                                Underline = tk.Underline,
                                Strike = tk.Strike,
                                WidthPt = chunkW
                            });
                            current.ContentWidthPt += chunkW;

                            if (remaining.Length > 0) FinalizeLine(false);
                        }
                    }
                    else
                    {
                        current.Tokens.Add(tk);
                        current.ContentWidthPt += tk.WidthPt;
                    }
                }
            }

            // The trailing line is added when it has tokens, or when no line exists yet, as for a
            // paragraph of only spaces. A paragraph ending in a hard break gets no extra empty
            // line.
            if (current.Tokens.Count > 0 || lines.Count == 0)
            {
                FinalizeLine(true);
            }

            // Only the final line is marked last. Lines ending in a hard break are already
            // excluded from justification through EndsWithHardBreak.
            if (lines.Count > 0)
                lines[lines.Count - 1].IsLastLine = true;

            return lines;
        }

        /// <summary>
        /// Splits every run into alternating stretches of spaces and non-spaces, plus one
        /// hard-break token per newline (CR, LF or CRLF). Only the space character counts as
        /// whitespace, so other whitespace stays inside words.
        /// </summary>
        private static List<StyledToken> TokenizeRuns(XGraphics gfx, List<LayoutRun> runs, FontPool fonts)
        {
            var tokens = new List<StyledToken>();
            foreach (var r in runs)
            {
                if (string.IsNullOrEmpty(r.Text)) continue;

                var font = fonts.Resolve(r.FontFamily, r.FontSizePt, r.Bold, r.Italic);
                string normalized = r.Text.Replace("\r\n", "\n").Replace('\r', '\n');

                int i = 0;
                while (i < normalized.Length)
                {
                    if (normalized[i] == '\n')
                    {
                        // The break token is never placed on a line, so it does not affect line
                        // height.
                        tokens.Add(new StyledToken { IsHardBreak = true, Font = font, FontSizePt = r.FontSizePt, TextColor = r.TextColor });
                        i++;
                        continue;
                    }

                    bool isWs = normalized[i] == ' ';
                    int start = i;
                    while (i < normalized.Length && normalized[i] != '\n' && (normalized[i] == ' ') == isWs) i++;
                    string chunk = normalized.Substring(start, i - start);

                    double w;
                    if (isWs)
                    {
                        // Space width is measured between two letters, minus the width of the
                        // letters alone, with a floor of 2.2pt per space. For example, three
                        // spaces are never narrower than 6.6pt.
                        w = Math.Max(2.2 * chunk.Length, gfx.MeasureString("a" + chunk + "a", font).Width - gfx.MeasureString("aa", font).Width);
                    }
                    else
                    {
                        w = gfx.MeasureString(chunk, font).Width;
                    }

                    tokens.Add(new StyledToken
                    {
                        Text = chunk,
                        IsWhitespace = isWs,
                        Font = font,
                        FontSizePt = r.FontSizePt,
                        TextColor = r.TextColor,
                        HighlightColor = r.HighlightColor,
                        Underline = r.Underline,
                        Strike = r.Strike,
                        WidthPt = w
                    });
                }
            }
            return tokens;
        }

        /// <summary>
        /// Draws one line at lineTopY. Without justification, tokens are batched into stretches of
        /// identical formatting and drawn as single strings. With justification, each token is
        /// drawn separately so extra width can follow each space.
        /// </summary>
        private static void DrawWrappedLine(XGraphics gfx, LayoutParagraph para, WrappedLine line, double boxX, double lineTopY, double boxWidth, FontPool fonts)
        {
            // On the first line, the first-line indent moves the start; a hanging indent moves it
            // left of the box.
            double x = boxX + (line.IsFirstLine ? para.FirstLineIndentPt : 0);
            double availWidth = Math.Max(20, boxWidth - (line.IsFirstLine ? para.FirstLineIndentPt : 0));

            // A list marker is drawn at the hanging position, in bold, at the first token's size
            // and color; the text then starts at the box's left edge with the full box width.
            // Example: indent 36 with first-line -14 puts the marker at 22pt and the text at 36pt
            // from the margin.
            if (line.IsFirstLine && !string.IsNullOrEmpty(para.ListMarker))
            {
                var firstTk = line.Tokens.FirstOrDefault();
                double markerFontSize = firstTk?.FontSizePt ?? 10.5;
                var markerFont = fonts.Resolve("Segoe UI", markerFontSize, true, false);
                var markerBrush = new XSolidBrush(firstTk == null ? XColor.FromArgb(30, 41, 59) : firstTk.TextColor);
                double markerY = lineTopY + Math.Max(8.5, line.MaxFontSizePt * 0.92);
                gfx.DrawString(para.ListMarker, markerFont, markerBrush, new XPoint(x, markerY));
                x = boxX;
                availWidth = boxWidth;
            }

            double extraPerSpace = 0;
            int spaceCount = line.Tokens.Count(t => t.IsWhitespace);

            if (para.Align == RichAlign.Center)
            {
                x += Math.Max(0, (availWidth - line.ContentWidthPt) * 0.5);
            }
            else if (para.Align == RichAlign.Right)
            {
                x += Math.Max(0, availWidth - line.ContentWidthPt);
            }
            else if (para.Align == RichAlign.Justify && !line.IsLastLine && !line.EndsWithHardBreak && spaceCount > 0)
            {
                // Justify stretches only lines that are not last, do not end in a hard break and
                // contain spaces, and only when the gap is under 45% of the width. Example: width
                // 400, content 380 and 4 spaces give 5pt extra per space; content 200 leaves the
                // line ragged.
                double delta = availWidth - line.ContentWidthPt;
                if (delta > 0 && delta < availWidth * 0.45)
                {
                    extraPerSpace = delta / spaceCount;
                }
            }

            // The baseline sits 92% of the largest font size below the line top, at least 8.5pt:
            // 10.5pt text gives 9.66pt.
            double baselineY = lineTopY + Math.Max(8.5, line.MaxFontSizePt * 0.92);
            double curX = x;

            if (extraPerSpace <= 0.001)
            {
                int i = 0;
                while (i < line.Tokens.Count)
                {
                    var t = line.Tokens[i];
                    var sb = new System.Text.StringBuilder(t.Text);
                    double batchW = t.WidthPt;

                    int j = i + 1;
                    while (j < line.Tokens.Count)
                    {
                        var nt = line.Tokens[j];
                        // Any difference in font, color, decoration or highlight starts a new
                        // batch.
                        if (nt.Font != t.Font || nt.TextColor != t.TextColor ||
                            nt.Underline != t.Underline || nt.Strike != t.Strike || nt.HighlightColor != t.HighlightColor)
                        {
                            break;
                        }
                        sb.Append(nt.Text);
                        batchW += nt.WidthPt;
                        j++;
                    }

                    string batchStr = sb.ToString();
                    // The drawn width is the larger of the summed token widths and a fresh
                    // measurement of the joined string. Batches of only spaces use the summed
                    // widths.
                    double measuredBatchW = string.IsNullOrWhiteSpace(batchStr) ? batchW : Math.Max(batchW, gfx.MeasureString(batchStr, t.Font).Width);

                    if (t.HighlightColor is { } hcol)
                    {
                        // The highlight covers the line height minus 1.5pt, starting 1pt below the
                        // line top.
                        gfx.DrawRectangle(new XSolidBrush(hcol), curX, lineTopY + 1, batchW, line.LineHeightPt - 1.5);
                    }

                    if (batchStr.Length > 0)
                    {
                        gfx.DrawString(batchStr, t.Font, new XSolidBrush(t.TextColor), new XPoint(curX, baselineY));

                        if (!string.IsNullOrWhiteSpace(batchStr))
                        {
                            if (t.Underline)
                            {
                                double uy = baselineY + Math.Max(1.2, t.FontSizePt * 0.12);
                                gfx.DrawLine(new XPen(t.TextColor, Math.Max(0.5, t.FontSizePt * 0.06)), curX, uy, curX + measuredBatchW, uy);
                            }
                            if (t.Strike)
                            {
                                double sy = baselineY - t.FontSizePt * 0.28;
                                gfx.DrawLine(new XPen(t.TextColor, Math.Max(0.5, t.FontSizePt * 0.06)), curX, sy, curX + measuredBatchW, sy);
                            }
                        }
                    }

                    curX += string.IsNullOrWhiteSpace(batchStr) ? batchW : measuredBatchW;
                    i = j;
                }
                return;
            }

            foreach (var tk in line.Tokens)
            {
                // Spaces absorb the extra justification width, while word tokens keep their
                // measured width.
                double tkWDraw = tk.WidthPt + (tk.IsWhitespace ? extraPerSpace : 0);

                if (tk.HighlightColor is { } hv)
                {
                    gfx.DrawRectangle(new XSolidBrush(hv), curX, lineTopY + 1, tkWDraw, line.LineHeightPt - 1.5);
                }

                gfx.DrawString(tk.Text, tk.Font, new XSolidBrush(tk.TextColor), new XPoint(curX, baselineY));

                if (!tk.IsWhitespace)
                {
                    if (tk.Underline)
                    {
                        double uy = baselineY + Math.Max(1.2, tk.FontSizePt * 0.12);
                        gfx.DrawLine(new XPen(tk.TextColor, Math.Max(0.5, tk.FontSizePt * 0.06)), curX, uy, curX + tk.WidthPt, uy);
                    }
                    if (tk.Strike)
                    {
                        double sy = baselineY - tk.FontSizePt * 0.28;
                        gfx.DrawLine(new XPen(tk.TextColor, Math.Max(0.5, tk.FontSizePt * 0.06)), curX, sy, curX + tk.WidthPt, sy);
                    }
                }

                curX += tkWDraw;
            }
        }

        /// <summary>
        /// Draws a table row by row from the current y and never splits a row. A row that does not
        /// fit goes to a new page, where the leading header rows are drawn again first. Each row's
        /// height is computed by wrapping every cell before drawing, and the same wraps are reused
        /// to draw it. The final y plus SpaceAfterPt is handed back through setY.
        /// </summary>
        private static void RenderTable(LayoutTable table, XGraphics initialGfx, PageSetup setup, double usableWidth, double pageBottom, FontPool fonts, Func<(XGraphics, double)> startNewPage, Func<double> getY, Action<double> setY)
        {
            if (table.Rows.Count == 0) return;

            XGraphics gfx = initialGfx;
            double y = getY() + table.SpaceBeforePt;

            // Column widths are the usable width split by weight. Example: weights 100 and 300 on
            // 480pt give 120pt and 360pt. weightSum is floored at 1.
            int totalCols = Math.Max(1, table.ColumnWeights.Count);
            double weightSum = Math.Max(1, table.ColumnWeights.Sum());
            double[] colWidths = table.ColumnWeights.Count > 0
                ? table.ColumnWeights.Select(w => usableWidth * (w / weightSum)).ToArray()
                : new[] { usableWidth };

            // Only the unbroken run of header rows at the top repeats; a header-flagged row
            // further down does not.
            var repeatingHeaderRows = new List<LayoutTableRow>();
            foreach (var row in table.Rows)
            {
                if (!row.IsHeader) break;
                repeatingHeaderRows.Add(row);
            }

            for (int r = 0; r < table.Rows.Count; r++)
            {
                var row = table.Rows[r];

                // Row height is the tallest cell, at least 14pt or the row's minimum. A cell's
                // height is its padding plus, per paragraph, space before and the lines, plus
                // space after except on the last paragraph, plus each image scaled to at most
                // 240pt tall with 4pt after it. Returns one plan per cell, in cell order.
                double CalcRowHeight(XGraphics g, LayoutTableRow tRow, out List<(int colStart, double cellW, List<List<WrappedLine>> parWraps)> cellPlans)
                {
                    cellPlans = new List<(int colStart, double cellW, List<List<WrappedLine>> parWraps)>(tRow.Cells.Count);
                    double maxH = Math.Max(14, tRow.MinHeightPt);
                    int colCursor = 0;

                    foreach (var cell in tRow.Cells)
                    {
                        // A span is clamped to the columns left. A cell beyond the grid gets no
                        // column width and falls back to 30pt.
                        int cSpan = Math.Clamp(cell.ColSpan, 1, Math.Max(1, totalCols - colCursor));
                        double cellW = 0;
                        for (int cs = 0; cs < cSpan; cs++) { if (colCursor + cs < totalCols) cellW += colWidths[colCursor + cs]; }
                        if (cellW <= 0) cellW = 30;

                        double innerW = Math.Max(10, cellW - cell.PadLeftPt - cell.PadRightPt);
                        double calcH = cell.PadTopPt + cell.PadBottomPt;
                        var parWraps = new List<List<WrappedLine>>(cell.Paragraphs.Count);

                        // Continuation cells add only padding, so merged content above them does
                        // not make later rows taller.
                        if (!cell.IsVerticallyMergedContinue)
                        {
                            for (int p = 0; p < cell.Paragraphs.Count; p++)
                            {
                                var cp = cell.Paragraphs[p];
                                var wraps = WrapParagraph(g, cp, Math.Max(10, innerW - cp.IndentLeftPt - cp.IndentRightPt), fonts);
                                parWraps.Add(wraps);
                                calcH += cp.SpaceBeforePt;
                                foreach (var w in wraps) calcH += w.LineHeightPt;
                                if (p < cell.Paragraphs.Count - 1) calcH += cp.SpaceAfterPt;
                            }
                            foreach (var img in cell.Images)
                            {
                                ScaleImageToBox(img.WidthPt, img.HeightPt, innerW, 240, out double dW, out double dH);
                                calcH += dH + 4;
                            }
                        }
                        maxH = Math.Max(maxH, calcH);
                        cellPlans.Add((colCursor, cellW, parWraps));
                        colCursor += cSpan;
                    }
                    return maxH;
                }

                // The plans are measured on the current page's graphics and reused when the row
                // moves to a new page.
                double rowH = CalcRowHeight(gfx, row, out var cellPlans);

                // Uses the same page-fit rule as other blocks. On the new page, header rows are
                // redrawn when the current row is not itself one of them, and each header row is
                // drawn only if it fits.
                if (y + rowH > pageBottom && y > setup.MarginTopPt + 4)
                {
                    var newPage = startNewPage();
                    gfx = newPage.Item1;
                    y = newPage.Item2;

                    if (r >= repeatingHeaderRows.Count)
                    {
                        foreach (var hRow in repeatingHeaderRows)
                        {
                            double hRowH = CalcRowHeight(gfx, hRow, out var hCellPlans);
                            if (y + hRowH <= pageBottom)
                            {
                                RenderRowBackgroundAndContent(gfx, hRow, y, hRowH, hCellPlans);
                                y += hRowH;
                            }
                        }
                    }
                }

                RenderRowBackgroundAndContent(gfx, row, y, rowH, cellPlans);
                y += rowH;
            }

            setY(y + table.SpaceAfterPt);

            // Draws each cell left to right: background, then content from the plan, then borders
            // on top so the content cannot cover them. plans[cIdx] matches Cells because
            // CalcRowHeight adds exactly one plan per cell in the same order.
            void RenderRowBackgroundAndContent(XGraphics g, LayoutTableRow tRow, double rowY, double rowH, List<(int colStart, double cellW, List<List<WrappedLine>> parWraps)> plans)
            {
                double cursorX = setup.MarginLeftPt;
                for (int cIdx = 0; cIdx < tRow.Cells.Count; cIdx++)
                {
                    var cell = tRow.Cells[cIdx];
                    var plan = plans[cIdx];
                    double cellW = plan.cellW;

                    if (cell.BackgroundColor is { } bg)
                        g.DrawRectangle(new XSolidBrush(bg), cursorX, rowY, cellW, rowH);

                    if (!cell.IsVerticallyMergedContinue)
                    {
                        double curY = rowY + cell.PadTopPt;
                        double innerStartX = cursorX + cell.PadLeftPt;
                        double contentW = Math.Max(10, cellW - cell.PadLeftPt - cell.PadRightPt);

                        for (int p = 0; p < cell.Paragraphs.Count; p++)
                        {
                            var cp = cell.Paragraphs[p];
                            var parWraps = plan.parWraps[p];

                            curY += cp.SpaceBeforePt;
                            foreach (var lnItem in parWraps)
                            {
                                DrawWrappedLine(g, cp, lnItem, innerStartX + cp.IndentLeftPt, curY, Math.Max(10, contentW - cp.IndentLeftPt - cp.IndentRightPt), fonts);
                                curY += lnItem.LineHeightPt;
                            }
                            if (p < cell.Paragraphs.Count - 1) curY += cp.SpaceAfterPt;
                        }

                        foreach (var img in cell.Images)
                        {
                            if (img.PngBytes.Length == 0) continue;
                            // Cell images are fitted to the content width and to the height left
                            // in the row, at least 16pt, and drawn at the cell's left edge below
                            // the paragraphs.
                            ScaleImageToBox(img.WidthPt, img.HeightPt, contentW, Math.Max(16, rowH - (curY - rowY) - cell.PadBottomPt), out double dW, out double dH);
                            using var ms = new MemoryStream(img.PngBytes);
                            using var xImg = XImage.FromStream(ms);
                            g.DrawImage(xImg, innerStartX, curY, dW, dH);
                            curY += dH + 4;
                        }
                    }

                    // Borders are drawn per cell, so an edge shared by two cells is stroked by
                    // both.
                    if (cell.TopBorder is { } tb) g.DrawLine(new XPen(tb.Color, tb.WidthPt), cursorX, rowY, cursorX + cellW, rowY);
                    if (cell.BottomBorder is { } bb) g.DrawLine(new XPen(bb.Color, bb.WidthPt), cursorX, rowY + rowH, cursorX + cellW, rowY + rowH);
                    if (cell.LeftBorder is { } lb) g.DrawLine(new XPen(lb.Color, lb.WidthPt), cursorX, rowY, cursorX, rowY + rowH);
                    if (cell.RightBorder is { } rb) g.DrawLine(new XPen(rb.Color, rb.WidthPt), cursorX + cellW, rowY, cursorX + cellW, rowY + rowH);

                    // Cells advance by their planned width; a row whose spans do not fill the grid
                    // leaves its right side empty.
                    cursorX += cellW;
                }
            }
        }

        #endregion
    }
}
