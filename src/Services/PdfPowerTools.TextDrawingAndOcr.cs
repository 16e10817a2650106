/*
 * Draws editor text elements and OCR output onto PDF pages with PdfSharp, and runs Windows OCR on
 * SkiaSharp bitmaps. TryRecognizeBitmapLines upscales small bitmaps, encodes them as PNG,
 * recognizes them with an engine from CreateOcrEngine, and maps word boxes back to the caller's
 * pixel space. Both OCR writers take per-page results (PNG bytes, pixel size, lines) and turn
 * pixels into points using the page size of the source page at the same index.
 * WriteSearchableOcrPdf keeps the page image and overlays nearly transparent words through
 * DrawInvisibleOcrWords. WriteVectorReconstructedOcrPdf instead rebuilds each page as visible text
 * on white, grouping words into rows and column groups.
 */
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Annotations;
using WpfColor = System.Windows.Media.Color;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfPoint = System.Windows.Point;
using WpfCursors = System.Windows.Input.Cursors;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Security;
using TaldeBex.Editor;
using TaldeBex.Services;
using IOPath = System.IO.Path;

namespace TaldeBex.Services
{
    public static partial class PdfPowerTools
    {
        /// <summary>
        /// Renders one edit element as text. Position and box width come from normalized fractions
        /// times the page size in points, so NormX 0.1 on a 600 pt page gives x = 60. Lines are
        /// stacked from the top at fixed line-height steps.
        /// </summary>
        private static void DrawTextWithWrap(
            XGraphics gfx,
            PdfEditElement el,
            double pw,
            double ph)
        {
            // Font size is held to 5..120 pt, so a stored size of 200 draws at 120.
            double fontPt = Math.Clamp(el.FontSizePt, 5, 120);
            // The returned flag tells whether the chosen font already carries an underline, which
            // decides whether a line is drawn by hand below.
            var (xFont, usesSyntheticUnderline) = ResolveSafeEditFont(
                el.FontFamily,
                fontPt,
                el.Bold,
                el.Italic,
                el.Underline);

            var baseCol = ParseXColor(el.StrokeHexColor, el.Opacity);
            var brush = new XSolidBrush(baseCol);

            double x = el.NormX * pw;
            double y = el.NormY * ph;
            // The box is never narrower than 16 pt: NormW 0.01 on a 595 pt page gives 5.95, which
            // is raised to 16.
            double boxW = Math.Max(16, el.NormW * pw);
            // Multipliers of 0.5 or less, including an unset 0, fall back to 1.22, so 12 pt text
            // steps 14.64 pt per line.
            double lineSpacingMul = el.LineHeightMultiplier > 0.5 ? el.LineHeightMultiplier : 1.22;
            double lineHeightPt = fontPt * lineSpacingMul;

            // Windows line endings are folded to "\n" before splitting; a lone "\r" stays inside
            // its paragraph.
            var rawParas = el.Text.Replace("\r\n", "\n").Split('\n');

            var lines = new List<string>();
            foreach (var para in rawParas)
            {
                // Empty paragraphs stay as blank entries so later lines keep their vertical slot.
                if (string.IsNullOrEmpty(para))
                {
                    lines.Add(string.Empty);
                    continue;
                }

                // Only with AutoWrap is a paragraph broken to the box width; otherwise it becomes
                // one line that may run past the box.
                if (el.AutoWrap)
                    lines.AddRange(WrapText(gfx, para, xFont, boxW));
                else
                    lines.Add(para);
            }

            // A null alignment counts as Left, and any value other than Center or Right also draws
            // flush left.
            string align = (el.TextAlignment ?? "Left").Trim();

            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];
                // Blank lines draw nothing but still count in i, which pushes the next line down
                // by one line height.
                if (line.Length == 0)
                    continue;

                double w = gfx.MeasureString(line, xFont).Width;
                double drawX = x;
                // Centering example: boxW 200 and w 120 give drawX = x + 40; text wider than the
                // box gets a negative offset and spills left.
                if (align.Equals("Center", StringComparison.OrdinalIgnoreCase))
                    drawX = x + (boxW - w) * 0.5;
                else if (align.Equals("Right", StringComparison.OrdinalIgnoreCase))
                    drawX = x + (boxW - w);

                // With TopLeft format, drawY is the top of the line, not its baseline.
                double drawY = y + i * lineHeightPt;
                gfx.DrawString(line, xFont, brush, new XPoint(drawX, drawY), XStringFormats.TopLeft);

                // The hand-drawn underline is only added when the font did not accept an underline
                // style, so it is never doubled.
                if (el.Underline && !usesSyntheticUnderline)
                {
                    // Underline sits 1.04 font sizes below the line top and is 6.5% of the size
                    // thick, at least 0.6 pt; 12 pt text gives 0.78 pt at 12.48 pt down.
                    var lineY = drawY + fontPt * 1.04;
                    var underlineWidth = Math.Max(0.6, fontPt * 0.065);
                    gfx.DrawLine(
                        new XPen(baseCol, underlineWidth),
                        drawX,
                        lineY,
                        drawX + w,
                        lineY);
                }
            }
        }

        /// <summary>
        /// Builds a font by trying the requested family, then Segoe UI, then Arial, and for each a
        /// falling list of styles; the first XFont constructor that does not throw wins. The
        /// last-resort Arial Regular outside the loop is not guarded.
        /// </summary>
        private static (XFont Font, bool UsesSyntheticUnderline) ResolveSafeEditFont(
            string? family,
            double sizePt,
            bool bold,
            bool italic,
            bool underline)
        {
            // Maps the two flags to one style: both give BoldItalic, otherwise Bold, Italic or
            // Regular.
            var baseStyle = bold && italic
                ? XFontStyleEx.BoldItalic
                : bold ? XFontStyleEx.Bold
                : italic ? XFontStyleEx.Italic
                : XFontStyleEx.Regular;
            var requestedStyle = underline
                ? baseStyle | XFontStyleEx.Underline
                : baseStyle;

            // A null or blank family becomes Arial, in which case Arial appears twice among the
            // candidates.
            var requestedFamily = string.IsNullOrWhiteSpace(family)
                ? "Arial"
                : family.Trim();
            var familyCandidates = new[]
            {
                requestedFamily,
                "Segoe UI",
                "Arial"
            };

            foreach (var candidateFamily in familyCandidates)
            {
                // Underlined requests try underline+style, then the plain style, then Regular;
                // non-underlined Regular is tried once, and other styles fall back to Regular.
                foreach (var candidateStyle in underline
                             ? new[] { requestedStyle, baseStyle, XFontStyleEx.Regular }
                             : baseStyle == XFontStyleEx.Regular
                                 ? new[] { XFontStyleEx.Regular }
                                 : new[] { baseStyle, XFontStyleEx.Regular })
                {
                    try
                    {
                        var font = new XFont(candidateFamily, sizePt, candidateStyle, UnicodeFontOpts);
                        // font.Underline reflects the style that succeeded, so when underline had
                        // to be dropped the caller gets false and draws the line itself.
                        return (font, font.Underline);
                    }
                    catch
                    {
                    }
                }
            }

            return (new XFont("Arial", sizePt, XFontStyleEx.Regular, UnicodeFontOpts), false);
        }

        /// <summary>
        /// Estimates the paper color around a normalized rectangle by sampling a ring 3 px outside
        /// it and taking a per-channel median, returned as "#RRGGBB". Null bitmaps, bitmaps under 4
        /// px on a side, or any error yield white.
        /// </summary>
        private static string SamplePaperBackgroundHex(SkiaSharp.SKBitmap bmp, double nx, double ny, double nw, double nh)
        {
            // Amostra um anel ao redor do rect para não misturar texto escuro com papel.
            if (bmp == null || bmp.Width < 4 || bmp.Height < 4)
                return "#FFFFFF";

            try
            {
                // Normalized edges become pixel indices: nx 0.5 on a 200 px wide bitmap gives x0 =
                // 100; all four are clamped into the bitmap.
                int x0 = (int)Math.Round(nx * bmp.Width);
                int y0 = (int)Math.Round(ny * bmp.Height);
                int x1 = (int)Math.Round((nx + nw) * bmp.Width);
                int y1 = (int)Math.Round((ny + nh) * bmp.Height);
                x0 = Math.Clamp(x0, 0, bmp.Width - 1);
                x1 = Math.Clamp(x1, 0, bmp.Width - 1);
                y0 = Math.Clamp(y0, 0, bmp.Height - 1);
                y1 = Math.Clamp(y1, 0, bmp.Height - 1);

                // The outer ring lies 3 px beyond the rectangle, clamped at the bitmap edges.
                int pad = 3;
                int ox0 = Math.Clamp(x0 - pad, 0, bmp.Width - 1);
                int ox1 = Math.Clamp(x1 + pad, 0, bmp.Width - 1);
                int oy0 = Math.Clamp(y0 - pad, 0, bmp.Height - 1);
                int oy1 = Math.Clamp(y1 + pad, 0, bmp.Height - 1);

                var samples = new List<SkiaSharp.SKColor>();
                // Five evenly spaced columns on the top and bottom ring rows: x0 10 and x1 50
                // sample x = 10, 20, 30, 40, 50, giving 10 samples.
                for (int i = 0; i <= 4; i++)
                {
                    int x = x0 + (int)Math.Round((x1 - x0) * (i / 4.0));
                    samples.Add(bmp.GetPixel(x, oy0));
                    samples.Add(bmp.GetPixel(x, oy1));
                }
                // Three interior rows on the left and right ring columns skip the corners already
                // covered, adding 6 samples for 16 in total.
                for (int j = 1; j <= 3; j++)
                {
                    int y = y0 + (int)Math.Round((y1 - y0) * (j / 4.0));
                    samples.Add(bmp.GetPixel(ox0, y));
                    samples.Add(bmp.GetPixel(ox1, y));
                }

                // Mediana-ish: pega clareza dominante do fundo.
                var rr = samples.Select(c => c.Red).OrderBy(v => v).ElementAt(samples.Count / 2);
                // Each channel is sorted on its own and index 8 of the 16 is taken, so the result
                // can mix channels from different samples.
                var gg = samples.Select(c => c.Green).OrderBy(v => v).ElementAt(samples.Count / 2);
                var bb = samples.Select(c => c.Blue).OrderBy(v => v).ElementAt(samples.Count / 2);
                // Alpha is dropped; only the three color channels are formatted as two-digit hex.
                return $"#{rr:X2}{gg:X2}{bb:X2}";
            }
            catch
            {
                return "#FFFFFF";
            }
        }

        /// <summary>
        /// Runs Windows OCR on a bitmap and returns lines whose word boxes are in that bitmap's
        /// pixel coordinates. Bitmaps under 8 px on a side and any failure, including no OCR
        /// language, produce an empty list.
        /// </summary>
        internal static List<OcrLineData> TryRecognizeBitmapLines(
            SkiaSharp.SKBitmap bitmap)
        {
            if (bitmap == null || bitmap.Width < 8 || bitmap.Height < 8)
                return new List<OcrLineData>();

            try
            {
                // The async work runs on the thread pool and is waited on synchronously, so its
                // continuations do not need the caller's synchronization context.
                return Task.Run(async () =>
                {
                    var engine = CreateOcrEngine();
                    int maxDimension = (int)global::Windows.Media.Ocr.OcrEngine.MaxImageDimension;
                    int largestSide = Math.Max(bitmap.Width, bitmap.Height);
                    // Images whose longest side is under 1600 px are doubled, and the scale is
                    // capped so that side stays within the engine limit; a side already over the
                    // limit gives a scale below 1 and shrinks the image.
                    double scale = largestSide < 1600 ? 2.0 : 1.0;
                    scale = Math.Min(scale, maxDimension / (double)largestSide);
                    SkiaSharp.SKBitmap? resized = null;

                    try
                    {
                        var workBitmap = bitmap;
                        // A scale within 0.01 of 1 skips resizing and recognizes the caller's
                        // bitmap directly.
                        if (Math.Abs(scale - 1.0) > 0.01)
                        {
                            // Each scaled side is floored and kept at least 8 px.
                            int w = Math.Max(8, (int)Math.Floor(bitmap.Width * scale));
                            int h = Math.Max(8, (int)Math.Floor(bitmap.Height * scale));
                            resized = bitmap.Resize(
                                new SkiaSharp.SKImageInfo(w, h, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul),
                                new SkiaSharp.SKSamplingOptions(SkiaSharp.SKCubicResampler.Mitchell));
                            // If Resize returns null, recognition continues on the original
                            // bitmap.
                            if (resized != null)
                                workBitmap = resized;
                        }

                        using var image = SkiaSharp.SKImage.FromBitmap(workBitmap);
                        using var encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                        // Only the fourth element of the result tuple, the recognized lines, is
                        // used here.
                        var (_, _, _, recognizedForScaled, _) = await RecognizePngAsync(engine, encoded.ToArray());
                        // The back-scale factor comes from widths alone: 1200 px scaled to 2400
                        // gives 0.5, halving every word box, and the same factor is applied
                        // vertically.
                        double invScale = (double)bitmap.Width / Math.Max(1, workBitmap.Width);

                        // When no resize happened the lines are returned unchanged; otherwise each
                        // word box is rebuilt in original pixels.
                        return Math.Abs(invScale - 1.0) < 0.0001
                            ? recognizedForScaled
                            : recognizedForScaled.Select(l => new OcrLineData(
                                l.Text,
                                l.Words.Select(w => new OcrWordData(
                                    w.Text,
                                    new Windows.Foundation.Rect(
                                        w.Bounds.X * invScale,
                                        w.Bounds.Y * invScale,
                                        w.Bounds.Width * invScale,
                                        w.Bounds.Height * invScale))).ToList()))
                                .ToList();
                    }
                    finally
                    {
                        // Only the resized copy is disposed here; the input bitmap stays with the
                        // caller.
                        resized?.Dispose();
                    }
                }).GetAwaiter().GetResult();
            }
            catch
            {
                // OCR engine ausente, idioma não instalado ou falha momentânea.
                return new List<OcrLineData>();
            }
        }

        /// <summary>
        /// Overlays OCR words as text at alpha 1 of 255, so the page looks unchanged while text is
        /// still present. Each word's box is mapped to points, its font size set to 86% of the box
        /// height (1..72 pt), and its width stretched to the box; the count of drawn words is
        /// returned.
        /// </summary>
        internal static int DrawInvisibleOcrWords(
            XGraphics gfx,
            IEnumerable<OcrLineData> lines,
            double pxToPtX,
            double pxToPtY,
            double offsetX = 0,
            double offsetY = 0)
        {
            var invisibleBrush = new XSolidBrush(XColor.FromArgb(1, 0, 0, 0));
            int count = 0;
            foreach (var line in lines)
            {
                foreach (var word in line.Words)
                {
                    if (string.IsNullOrWhiteSpace(word.Text))
                        continue;
                    double x = offsetX + word.Bounds.X * pxToPtX;
                    double y = offsetY + word.Bounds.Y * pxToPtY;
                    // Example: a 100 x 20 px box with factors 0.5 gives 50 pt width and a 10 pt
                    // height, so the font is 8.6 pt.
                    double targetWidth = Math.Max(1, word.Bounds.Width * pxToPtX);
                    double fontSize = Math.Max(1, word.Bounds.Height * pxToPtY) * 0.86;
                    fontSize = Math.Clamp(fontSize, 1, 72);
                    var font = new XFont("Arial", fontSize, XFontStyleEx.Regular, UnicodeFontOpts);
                    double baseWidth = gfx.MeasureString(word.Text, font).Width;
                    // If 8.6 pt text measures 40 pt against a 50 pt box, scaleX is 1.25; the
                    // stretch is limited to 0.2..5.
                    double scaleX = Math.Clamp(targetWidth / Math.Max(0.1, baseWidth), 0.2, 5.0);
                    // Saving and restoring per word keeps each translate and scale from adding
                    // onto the next word.
                    var state = gfx.Save();
                    gfx.TranslateTransform(x, y);
                    gfx.ScaleTransform(scaleX, 1);
                    gfx.DrawString(word.Text, font, invisibleBrush, new XPoint(0, 0), XStringFormats.TopLeft);
                    gfx.Restore(state);
                    ++count;
                }
            }
            return count;
        }

        /// <summary>
        /// Picks an OCR engine in order: user profile languages, then pt-BR, then en-US, then any
        /// installed recognizer language. With none it throws InvalidOperationException, which
        /// TryRecognizeBitmapLines turns into an empty result.
        /// </summary>
        private static global::Windows.Media.Ocr.OcrEngine CreateOcrEngine()
        {
            var engine = global::Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine != null)
                return engine;
            foreach (var languageTag in new[] { "pt-BR", "en-US" })
            {
                try
                {
                    engine = global::Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(
                        new global::Windows.Globalization.Language(languageTag));
                    if (engine != null)
                        return engine;
                }
                catch
                {
                    // Idioma opcional ausente; continua para outro idioma.
                }
            }

            // Unlike the tagged languages above, failures in this loop are not caught here.
            foreach (var language in global::Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages)
            {
                engine = global::Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(language);
                if (engine != null)
                    return engine;
            }

            throw new InvalidOperationException(
                "Nenhum pacote de idioma OCR do Windows está disponível no sistema.");
        }

        /// <summary>
        /// Builds a new PDF with one page per OCR result, drawing the page image full size and
        /// overlaying invisible words. The source is opened only to read page sizes and basic info.
        /// </summary>
        private static void WriteSearchableOcrPdf(
            string sourcePath,
            List<(
                byte[] PngBytes,
                int WidthPx,
                int HeightPx,
                List<OcrLineData> Lines,
                string FullText)> pageResults,
            string outputPath)
        {
            using var source = PdfReader.Open(
                sourcePath,
                PdfDocumentOpenMode.Import);
            using var document = new PdfDocument();
            document.Options.CompressContentStreams = true;
            CopyBasicInfo(source, document);

            for (int index = 0; index < pageResults.Count; index++)
            {
                var result = pageResults[index];
                // Pages beyond the source's count fall back to 595 pt width with height from the
                // pixel aspect: 1000 x 1414 px gives 595 x 841.33 pt.
                var (widthPt, heightPt) = index < source.PageCount
                    ? GetVisualPageSize(source.Pages[index])
                    : (595d, 595d * result.HeightPx / Math.Max(1.0, result.WidthPx));
                var page = document.AddPage();
                page.Width = XUnit.FromPoint(widthPt);
                page.Height = XUnit.FromPoint(heightPt);

                using var gfx = XGraphics.FromPdfPage(page);
                // The PNG is stretched to the whole page, so image pixels and word boxes share the
                // same pixel-to-point factors.
                using (var image = XImage.FromStream(new System.IO.MemoryStream(result.PngBytes)))
                    gfx.DrawImage(image, 0, 0, widthPt, heightPt);

                // Factors are points per pixel on each axis, with pixel sizes floored at 1 to
                // avoid division by zero.
                DrawInvisibleOcrWords(
                    gfx,
                    result.Lines,
                    widthPt / Math.Max(1, result.WidthPx),
                    heightPt / Math.Max(1, result.HeightPx));
            }

            SaveDocumentSafe(document, sourcePath, outputPath);
        }

        /// <summary>
        /// Rebuilds each page as vector text on a white background instead of the scan. Divider
        /// rules and graphic regions found in the decoded PNG are redrawn, then words are grouped
        /// into visual rows, each row split into groups at wide gaps, and every group drawn as
        /// Arial text sized from its height.
        /// </summary>
        private static void WriteVectorReconstructedOcrPdf(
            string sourcePath,
            List<(
                byte[] PngBytes,
                int WidthPx,
                int HeightPx,
                List<OcrLineData> Lines,
                string FullText)> pageResults,
            string outputPath)
        {
            using var source = PdfReader.Open(
                sourcePath,
                PdfDocumentOpenMode.Import);
            using var document = new PdfDocument();
            document.Options.CompressContentStreams = true;
            CopyBasicInfo(source, document);

            // Text and rules use fixed dark colors rather than colors taken from the scan.
            var inkBrush = new XSolidBrush(ParseXColor("#0F172A"));
            var rulePen = new XPen(ParseXColor("#334155"), 0.8);

            for (int index = 0; index < pageResults.Count; index++)
            {
                var result = pageResults[index];
                var (widthPt, heightPt) = index < source.PageCount
                    ? GetVisualPageSize(source.Pages[index])
                    : (595d, 595d * result.HeightPx / Math.Max(1.0, result.WidthPx));
                var page = document.AddPage();
                page.Width = XUnit.FromPoint(widthPt);
                page.Height = XUnit.FromPoint(heightPt);

                using var gfx = XGraphics.FromPdfPage(page);
                // The white rectangle is the whole background; the scanned image itself is never
                // drawn on this page.
                gfx.DrawRectangle(XBrushes.White, 0, 0, widthPt, heightPt);

                double pxToPtX = widthPt / Math.Max(1, result.WidthPx);
                double pxToPtY = heightPt / Math.Max(1, result.HeightPx);
                // If the PNG cannot be decoded, rules, graphic regions and bitmap bold detection
                // are all skipped.
                using var sourceBitmap = SkiaSharp.SKBitmap.Decode(result.PngBytes);
                var words = result.Lines
                    .SelectMany(l => l.Words)
                    .Where(w => !string.IsNullOrWhiteSpace(w.Text))
                    .ToList();

                // Preserva régua tipográfica detectada visualmente no original.
                if (sourceBitmap != null)
                {
                    var rules = DetectHorizontalDividerRules(
                        sourceBitmap,
                        words,
                        pxToPtX,
                        pxToPtY);
                    foreach (var (yPt, xPt, xEndPt) in rules)
                        gfx.DrawLine(rulePen, xPt, yPt, xEndPt, yPt);

                    foreach (var (x, y, w, h, pngBytes) in ExtractIsolatedGraphicRegions(
                                 sourceBitmap, words, pxToPtX, pxToPtY))
                    {
                        using var graphic = XImage.FromStream(
                            new System.IO.MemoryStream(pngBytes));
                        gfx.DrawImage(graphic, x, y, w, h);
                    }
                }

                var rows = new List<List<OcrWordData>>();
                // Words go in order of vertical center, then x, each joining the first row whose
                // averaged center and height pass IsSameVisualLine, so a row's center shifts as
                // words join it.
                foreach (var word in words.OrderBy(w => w.Bounds.Y + w.Bounds.Height * 0.5)
                             .ThenBy(w => w.Bounds.X))
                {
                    double centerY = (word.Bounds.Y + word.Bounds.Height * 0.5) * pxToPtY;
                    // Word and row heights below 6 pt are treated as 6 pt for the same-line test.
                    double hPt = Math.Max(6, word.Bounds.Height * pxToPtY);
                    var row = rows.FirstOrDefault(candidate =>
                    {
                        double rowY = candidate.Average(w => (w.Bounds.Y + w.Bounds.Height * 0.5) * pxToPtY);
                        double rowH = Math.Max(6, candidate.Average(w => w.Bounds.Height * pxToPtY));
                        return StructuredTableText.IsSameVisualLine(
                            centerY,
                            hPt,
                            rowY,
                            rowH);
                    });

                    if (row != null) row.Add(word);
                    else rows.Add(new List<OcrWordData> { word });
                }

                foreach (var row in rows)
                {
                    var ordered = row.OrderBy(w => w.Bounds.X).ToList();
                    var wordGroups = new List<List<OcrWordData>>();
                    // Every row starts with one word, so ordered[0] always exists.
                    var currentGroup = new List<OcrWordData> { ordered[0] };
                    double currentRight = (ordered[0].Bounds.X + ordered[0].Bounds.Width) * pxToPtX;
                    for (int i = 1; i < ordered.Count; i++)
                    {
                        double left = ordered[i].Bounds.X * pxToPtX;
                        // A gap over 26 pt from the furthest right edge so far starts a new group:
                        // right edge 100 and next left 130 give a 30 pt gap and a split.
                        if (left - currentRight > 26)
                        {
                            wordGroups.Add(currentGroup);
                            currentGroup = new List<OcrWordData>();
                        }

                        currentGroup.Add(ordered[i]);
                        currentRight = Math.Max(
                            currentRight,
                            (ordered[i].Bounds.X + ordered[i].Bounds.Width) * pxToPtX);
                    }
                    wordGroups.Add(currentGroup);

                    foreach (var group in wordGroups)
                    {
                        var text = string.Join(
                            " ",
                            group.Select(w => w.Text)).Trim();
                        if (string.IsNullOrEmpty(text))
                            continue;

                        double x = group.Min(w => w.Bounds.X) * pxToPtX;
                        double y = group.Min(w => w.Bounds.Y) * pxToPtY;
                        double right = group.Max(w => w.Bounds.X + w.Bounds.Width) * pxToPtX;
                        double bottom = group.Max(w => w.Bounds.Y + w.Bounds.Height) * pxToPtY;
                        double groupWidth = Math.Max(6, right - x);
                        double groupHeight = Math.Max(8, bottom - y);
                        // Font size is 84% of the group height, held to 7.5..28 pt; a 20 pt group
                        // gives 16.8 pt, which is bold by the 14.5 threshold without checking the
                        // bitmap.
                        double fontSize = Math.Clamp(groupHeight * 0.84, 7.5, 28);
                        bool bold = fontSize >= 14.5 ||
                                    (sourceBitmap != null &&
                                     InferIsBoldFromBitmap(
                                         sourceBitmap,
                                         x / widthPt,
                                         y / heightPt,
                                         groupWidth / widthPt,
                                         groupHeight / heightPt,
                                         fontSize));

                        var font = new XFont(
                            "Arial",
                            fontSize,
                            bold ? XFontStyleEx.Bold : XFontStyleEx.Regular,
                            UnicodeFontOpts);
                        // A title is a row with a single group, more than 14% margin on both sides
                        // and its center within 4.5% of the page center: on a 600 pt page x > 84,
                        // right < 516 and center within 27 pt of 300.
                        bool isTitle = wordGroups.Count == 1 &&
                                       x > widthPt * 0.14 &&
                                       widthPt - right > widthPt * 0.14 &&
                                       Math.Abs((x + groupWidth * 0.5) - widthPt * 0.5) <= widthPt * 0.045;
                        if (isTitle)
                        {
                            gfx.DrawString(
                                text,
                                font,
                                inkBrush,
                                new XPoint(widthPt * 0.5, y),
                                XStringFormats.TopCenter);
                            continue;
                        }

                        // Fonte real prevalece; escala apenas quando o PDF original
                        // apresenta trilhas excessivamente condensadas.
                        double textWidth = gfx.MeasureString(text, font).Width;
                        // Only text wider than 115% of its group is squeezed, to no less than
                        // 0.78: 130 pt text in 100 pt gives 0.77, raised to 0.78, while 110 pt
                        // text is left at 1.0.
                        double scaleX = textWidth > groupWidth * 1.15
                            ? Math.Clamp(groupWidth / textWidth, 0.78, 1.0)
                            : 1.0;
                        // Translating before scaling keeps the group's x position unscaled; only
                        // the glyph widths shrink.
                        if (scaleX < 0.99)
                        {
                            var state = gfx.Save();
                            gfx.TranslateTransform(x, y);
                            gfx.ScaleTransform(scaleX, 1);
                            gfx.DrawString(
                                text,
                                font,
                                inkBrush,
                                new XPoint(0, 0),
                                XStringFormats.TopLeft);
                            gfx.Restore(state);
                        }
                        else
                        {
                            gfx.DrawString(
                                text,
                                font,
                                inkBrush,
                                new XPoint(x, y),
                                XStringFormats.TopLeft);
                        }
                    }
                }
            }

            SaveDocumentSafe(document, sourcePath, outputPath);
        }
    }
}

namespace TaldeBex.Editor
{
    /// <summary>
    /// Regras de agrupamento de palavras OCR em linhas visuais de tabela.
    /// </summary>
    internal static class StructuredTableText
    {
        /// <summary>
        /// True quando os centros verticais ficam a menos de uma fração das alturas (mesma linha visual).
        /// </summary>
        public static bool IsSameVisualLine(double centerY, double height, double otherCenterY, double otherHeight)
            => Math.Abs(centerY - otherCenterY) <= Math.Min(height, otherHeight) * 0.5;
    }
}
