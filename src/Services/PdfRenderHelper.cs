/*
 * Turns PDF files into page images, OCR text, and structured text with layout. Windows.Data.Pdf
 * renders a page to image bytes at a chosen pixel width, with the height taken from the page's
 * aspect ratio. Those bytes are returned, written to disk (optionally re-encoded as JPEG by
 * SkiaSharp), or passed to Windows.Media.Ocr. PdfPig supplies positioned words and embedded
 * images: words are grouped into rows by nearby baselines, split into segments at wide horizontal
 * gaps, and segment left edges are clustered into column anchors that place text into table cells.
 * The rich extractor also builds formatted spans per row, flips PdfPig's bottom-up coordinates to
 * top-down points, merges images in, and falls back to raw text or OCR on pages without words.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TaldeBex.Services
{
    /// <summary>
    /// Stateless static helpers; every public entry point reopens the PDF from its path, so calls
    /// can be made in any order.
    /// </summary>
    public static class PdfRenderHelper
    {
        /// <summary>
        /// Renders one zero-based page to an in-memory encoded image. The height follows the page's
        /// aspect ratio: a 612×792pt page at the default width of 1600 gives 1600 × 1.294 = 2070.6,
        /// rounded to 2071 pixels. Indexes at or past the page count throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static async Task<byte[]> RenderPageToPngBytesAsync(string pdfPath, uint pageIndex, uint targetWidth = 1600)
        {
            // StorageFile needs an absolute path, so relative paths are resolved against the
            // current directory first.
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(pdfPath));
            var pdfDoc = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
            if (pageIndex >= pdfDoc.PageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex));

            using var page = pdfDoc.GetPage(pageIndex);
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();

            // The Math.Max keeps a zero-width page from dividing by zero, and the Math.Max in
            // DestinationHeight keeps the output at least one pixel tall.
            double ratio = page.Size.Height / Math.Max(1.0, page.Size.Width);
            // An opaque white background makes unpainted areas render as white paper rather than
            // as transparent pixels.
            var options = new Windows.Data.Pdf.PdfPageRenderOptions
            {
                DestinationWidth = targetWidth,
                DestinationHeight = (uint)Math.Max(1, Math.Round(targetWidth * ratio)),
                BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
            };

            await page.RenderToStreamAsync(stream, options);
            // Rendering leaves the position at the end of the stream, so without rewinding the
            // copy below would read nothing.
            stream.Seek(0);
            // Wraps the WinRT stream as a .NET Stream so that CopyToAsync into a MemoryStream can
            // collect the bytes.
            using var winrtStream = stream.AsStreamForRead();
            
            using var ms = new MemoryStream();
            await winrtStream.CopyToAsync(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Applies the same per-page rendering as the single-page method to every page, at a
        /// default width of 1500. List index i holds page i, and the capacity is preset to the page
        /// count.
        /// </summary>
        public static async Task<List<byte[]>> RenderAllPagesToPngBuffersAsync(
            string pdfPath, uint targetWidth = 1500)
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(pdfPath));
            var pdfDoc = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
            var results = new List<byte[]>((int)pdfDoc.PageCount);

            for (uint i = 0; i < pdfDoc.PageCount; i++)
            {
                using var page = pdfDoc.GetPage(i);
                using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();

                double ratio = page.Size.Height / Math.Max(1.0, page.Size.Width);
                var options = new Windows.Data.Pdf.PdfPageRenderOptions
                {
                    DestinationWidth = targetWidth,
                    DestinationHeight = (uint)Math.Max(1, Math.Round(targetWidth * ratio)),
                    BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
                };

                await page.RenderToStreamAsync(stream, options);
                stream.Seek(0);
                using var winrtStream = stream.AsStreamForRead();
                using var ms = new MemoryStream();
                await winrtStream.CopyToAsync(ms);
                results.Add(ms.ToArray());
            }
            return results;
        }

        /// <summary>
        /// Loads the whole document only to read its page count.
        /// </summary>
        public static async Task<int> GetPageCountAsync(string pdfPath)
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(pdfPath));
            var pdfDoc = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
            return (int)pdfDoc.PageCount;
        }

        /// <summary>
        /// Writes each rendered page to outputDir and returns the paths in page order. ".jpg" or
        /// ".jpeg" (any case) selects JPEG at jpegQuality; any other targetExt writes PNG.
        /// overwrite decides whether existing files are replaced or new numbered names are chosen.
        /// </summary>
        public static async Task<List<string>> RenderAllPagesToImagesAsync(string pdfPath, string outputDir, string baseName, string targetExt, int jpegQuality, bool overwrite, uint widthPx = 1800)
        {
            var paths = new List<string>();
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(pdfPath));
            var pdfDoc = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);

            for (uint i = 0; i < pdfDoc.PageCount; i++)
            {
                using var page = pdfDoc.GetPage(i);
                using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                
                double ratio = page.Size.Height / Math.Max(1.0, page.Size.Width);
                var options = new Windows.Data.Pdf.PdfPageRenderOptions
                {
                    DestinationWidth = widthPx,
                    DestinationHeight = (uint)Math.Max(1, Math.Round(widthPx * ratio)),
                    BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
                };

                await page.RenderToStreamAsync(stream, options);
                stream.Seek(0);
                
                // Only multi-page documents get a suffix: baseName "report" with three pages
                // yields report_page_1 through report_page_3, while a one-page document stays
                // "report".
                string pageBaseName = pdfDoc.PageCount == 1 ? baseName : $"{baseName}_page_{i + 1}";
                // The extension test here must agree with isJpg below so that a file's name
                // matches its encoding.
                string destPath = GetUniquePath(outputDir, pageBaseName, targetExt.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || targetExt.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ? ".jpg" : ".png", overwrite);
                
                // Use .NET stream from WinRT
                using var readStream = stream.AsStreamForRead();
                
                bool isJpg = targetExt.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || targetExt.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
                
                if (isJpg)
                {
                    // Convert to JPG using SkiaSharp
                    using var bitmap = SkiaSharp.SKBitmap.Decode(readStream);
                    // The JPEG path decodes the rendered bytes into a bitmap and re-encodes them
                    // with SkiaSharp at the caller's quality.
                    using var image = SkiaSharp.SKImage.FromBitmap(bitmap);
                    using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, jpegQuality);
                    using var fileStream = File.Create(destPath);
                    data.SaveTo(fileStream);
                }
                else
                {
                    // Save as PNG
                    using var fileStream = File.Create(destPath);
                    // The PNG path copies the renderer's output straight to disk without
                    // re-encoding, so jpegQuality has no effect here.
                    await readStream.CopyToAsync(fileStream);
                }

                // A path is recorded only after its file was written, so an exception leaves out
                // the page that failed and all later pages.
                paths.Add(destPath);
            }
            return paths;
        }

        /// <summary>
        /// Word box from Windows OCR, given in pixels of the image passed to OCR, with X and Y at
        /// the top-left corner.
        /// </summary>
        public sealed record OcrWordRect(
            string Text,
            double X,
            double Y,
            double Width,
            double Height);

        /// <summary>
        /// Flattens OCR lines into their words and skips words that are whitespace only. When OCR
        /// is unavailable or fails, the result is an empty list rather than an exception.
        /// </summary>
        public static async Task<List<OcrWordRect>> OcrImageBytesDetailedAsync(byte[] pngBytes)
        {
            var words = new List<OcrWordRect>();
            // ConfigureAwait(false) lets the continuation run off the caller's context, which
            // TryOcrPdfPage relies on when it blocks on this task.
            var result = await RecognizeOcrAsync(pngBytes).ConfigureAwait(false);
            if (result == null) return words;

            foreach (var line in result.Lines)
            {
                foreach (var word in line.Words)
                {
                    var rect = word.BoundingRect;
                    if (!string.IsNullOrWhiteSpace(word.Text))
                    {
                        words.Add(new OcrWordRect(word.Text, rect.X, rect.Y, rect.Width, rect.Height));
                    }
                }
            }
            return words;
        }

        /// <summary>
        /// Returns one trimmed string per OCR line and drops lines that come out empty. Empty input
        /// or failed OCR yields an empty list.
        /// </summary>
        public static async Task<List<string>> OcrImageBytesToLinesAsync(byte[] pngBytes)
        {
            var lines = new List<string>();
            var result = await RecognizeOcrAsync(pngBytes).ConfigureAwait(false);
            if (result == null) return lines;

            foreach (var line in result.Lines)
            {
                var text = line.Text?.Trim() ?? string.Empty;
                if (text.Length > 0)
                    lines.Add(text);
            }
            return lines;
        }

        /// <summary>
        /// Returns null for empty input, when no recognizer can be created, or on any failure, and
        /// both public OCR methods turn null into an empty list. The engine uses the user profile
        /// languages first, then the first installed recognizer language.
        /// </summary>
        private static async Task<Windows.Media.Ocr.OcrResult?> RecognizeOcrAsync(byte[] pngBytes)
        {
            if (pngBytes == null || pngBytes.Length == 0) return null;

            Windows.Media.Ocr.OcrEngine? engine = null;
            try
            {
                engine = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
                if (engine == null)
                {
                    var lang = Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages.FirstOrDefault();
                    if (lang != null) engine = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(lang);
                }
                if (engine == null) return null;
            }
            catch { return null; }

            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();

            try
            {
                // Copies the caller's bytes into a WinRT stream, which BitmapDecoder needs as its
                // input.
                using (var writer = new Windows.Storage.Streams.DataWriter(stream))
                {
                    writer.WriteBytes(pngBytes);
                    await writer.StoreAsync();
                    // Detaching keeps the writer's disposal from closing the stream that the
                    // decoder reads next.
                    writer.DetachStream();
                }
                // StoreAsync leaves the position at the end, and the decoder must start reading
                // from the beginning.
                stream.Seek(0);

                // The decoder detects the image format from the bytes, so any format WIC can
                // decode works here, not only PNG.
                var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);

                // Converts to Bgra8, a pixel format the OCR engine accepts, whatever the source
                // format was.
                using var softwareBitmap = await decoder.GetSoftwareBitmapAsync(
                    Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                    Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);

                return await engine.RecognizeAsync(softwareBitmap);
            }
            catch { return null; }
        }

        // ── Structured PDF text extraction ────────────────────────────────────────
        // PdfPig is already a project dependency. This gives true row-by-row
        // text positioning that Windows.Data.Pdf render-to-stream cannot provide.

        /// <summary>One page's text extracted as ordered rows of cell-strings.</summary>
        public sealed class ExtractedPage
        {
            /// <summary>Each inner list = one visual row, cell-by-cell left-to-right.</summary>
            public List<List<string>> Rows { get; set; } = new();

            /// <summary>Plain-text lines (one string per visual row) — fallback for single-column PDFs.</summary>
            public List<string> Lines { get; set; } = new();

            /// <summary>
            /// Copied from PdfPig's page number, which counts from 1.
            /// </summary>
            public int PageNumber { get; set; }
        }

        /// <summary>
        /// Extracts every page as plain lines plus rows split into cells along shared column anchors.
        /// </summary>
        public static List<ExtractedPage> ExtractStructuredPages(string pdfPath)
        {
            // Returns one entry per page in document order, including pages without text, so index
            // k is page k + 1.
            var result = new List<ExtractedPage>();
            using var doc = UglyToad.PdfPig.PdfDocument.Open(pdfPath);
            foreach (var page in doc.GetPages())
            {
                var words = page.GetWords().ToList();
                var extracted = new ExtractedPage { PageNumber = page.Number };

                // Without positioned words, the page's whole text becomes a single line and a
                // single one-cell row. A page with no text at all still gets an empty entry.
                if (words.Count == 0)
                {
                    if (!string.IsNullOrWhiteSpace(page.Text))
                    {
                        extracted.Lines.Add(page.Text.Trim());
                        extracted.Rows.Add(new List<string> { page.Text.Trim() });
                    }
                    result.Add(extracted);
                    continue;
                }

                // ── Group into rows ──
                var byBottomDesc = words.OrderByDescending(w => w.BoundingBox.Bottom).ToList();
                // Words are sorted top-down (PDF y grows upward), and each word joins the first
                // group whose first word's bottom is within 4.5pt. Bottoms of 700, 698 and 690
                // give two rows: 698 joins 700, and 690 starts a new one. Comparing against the
                // group's first word stops a slow baseline drift from chaining rows together.
                var rowGroups = new List<List<UglyToad.PdfPig.Content.Word>>();
                foreach (var w in byBottomDesc)
                {
                    double wBottom = w.BoundingBox.Bottom;
                    var grp = rowGroups.FirstOrDefault(g => Math.Abs(g[0].BoundingBox.Bottom - wBottom) <= 4.5);
                    if (grp != null) grp.Add(w);
                    else rowGroups.Add(new List<UglyToad.PdfPig.Content.Word> { w });
                }

                var rowSegments = new List<List<RowSegment>>(rowGroups.Count);
                foreach (var rg in rowGroups)
                {
                    var ordered = rg.OrderBy(w => w.BoundingBox.Left).ToList();
                    // Lines always gets every row's words joined by single spaces, whether or not
                    // the page is laid out as a grid.
                    extracted.Lines.Add(string.Join(" ", ordered.Select(w => w.Text)));
                    rowSegments.Add(BuildRowSegments(ordered));
                }

                // Column anchors come only from rows that split into several segments.
                var anchors = ClusterColumnAnchors(rowSegments.Where(r => r.Count >= 2).SelectMany(r => r.Select(s => s.Left)));

                // Fewer than two anchors means no columns, and more than 24 is treated as noise.
                // In both cases each row keeps its own segments as cells without alignment.
                if (anchors.Count >= 2 && anchors.Count <= 24)
                {
                    foreach (var segs in rowSegments)
                    {
                        // A single wide segment is running text, not a table row.
                        if (segs.Count == 1 && segs[0].Right - segs[0].Left > page.Width * 0.45)
                        {
                            extracted.Rows.Add(new List<string> { segs[0].Text });
                            continue;
                        }

                        // Each segment goes to the anchor nearest its left edge, and segments that
                        // share an anchor are joined with a space.
                        var cells = Enumerable.Repeat(string.Empty, anchors.Count).ToList();
                        foreach (var seg in segs)
                        {
                            int nearest = FindNearestAnchor(seg.Left, anchors);
                            cells[nearest] = string.IsNullOrEmpty(cells[nearest]) ? seg.Text : cells[nearest] + " " + seg.Text;
                        }
                        while (cells.Count > 1 && string.IsNullOrEmpty(cells[^1])) cells.RemoveAt(cells.Count - 1);
                        // After the trailing empty cells are trimmed, a row has between one and
                        // anchors.Count cells.
                        extracted.Rows.Add(cells);
                    }
                }
                else
                {
                    // These rows vary in length, and their indexes do not line up across rows.
                    foreach (var segs in rowSegments)
                        extracted.Rows.Add(segs.Select(s => s.Text).ToList());
                }

                result.Add(extracted);
            }
            return result;
        }

        /// <summary>
        /// A run of consecutive words from one row that share font size, weight, slant and color.
        /// </summary>
        public sealed class RichPdfSpan
        {
            public string Text { get; set; } = "";
            /// <summary>
            /// Points, rounded to 0.1, or the page's median body size when the letter reports no
            /// usable size.
            /// </summary>
            public double FontSize { get; set; }
            public bool IsBold { get; set; }
            public bool IsItalic { get; set; }

            /// <summary>"#RRGGBB" hex, or null = inherit paragraph color (default/black).</summary>
            public string? HexColor { get; set; }
        }

        /// <summary>
        /// One positioned block on a page: a text row when Spans is filled, a table when IsTable is
        /// set and TableRows holds the grid, or an image when ImagePngBytes is set. TopPt is
        /// measured downward from the page top so that elements sort into reading order.
        /// </summary>
        public sealed class RichPdfElement
        {
            public double TopPt { get; set; }
            public double LeftPt { get; set; }
            public double RightPt { get; set; }
            public bool IsTable { get; set; }

            /// <summary>Aligned cells per inner list; index aligns to column anchors across consecutive table rows.</summary>
            public List<List<string>>? TableRows { get; set; }

            public List<RichPdfSpan> Spans { get; } = new();

            /// <summary>PNG bytes of an image that was found inline on the page (logo, chart, scan...).</summary>
            public byte[]? ImagePngBytes { get; set; }

            /// <summary>How wide, in points, the image occupies on the page — drives size derivation.</summary>
            public double ImageWidthPt { get; set; }

            /// <summary>How tall, in points, the image occupies on the page.</summary>
            public double ImageHeightPt { get; set; }
        }

        /// <summary>
        /// A page's size in points together with its elements, sorted by TopPt ascending.
        /// </summary>
        public sealed class RichPdfPage
        {
            public int PageNumber { get; set; }
            public double WidthPt { get; set; }
            public double HeightPt { get; set; }
            /// <summary>
            /// Median letter size of the page's words, left at 11.0 when no word has a size between
            /// 1 and 120pt.
            /// </summary>
            public double BodyMedianFontSize { get; set; }
            public List<RichPdfElement> Elements { get; } = new();
        }

        /// <summary>
        /// Extracts rich pages: vector/raster-extracted body only (no whole-page render).
        /// Scanned pages fall back to OCR lines merged with any embedded images.
        /// </summary>
        public static List<RichPdfPage> ExtractRichPages(string pdfPath, bool ocrFallbackIfEmpty = true)
        {
            // Produces one RichPdfPage per PDF page in document order. Word pages are split into
            // runs of table rows and paragraph rows, and wordless pages use raw text or OCR.
            var result = new List<RichPdfPage>();
            using var doc = UglyToad.PdfPig.PdfDocument.Open(pdfPath);
            foreach (var page in doc.GetPages())
            {
                var rich = new RichPdfPage
                {
                    PageNumber = page.Number,
                    WidthPt = page.Width,
                    HeightPt = page.Height,
                    BodyMedianFontSize = 11.0
                };

                // ── Embedded images (logos, charts, scan backgrounds, …) ──
                var images = ExtractPageImages(page);

                var words = page.GetWords().ToList();

                if (words.Count == 0)
                {
                    // No words found: fall back to the raw page text, else to OCR.
                    if (!string.IsNullOrWhiteSpace(page.Text))
                    {
                        // One element per non-empty text line, stacked from the top margin.
                        double oy = 40.0;
                        // Splitting on all three newline conventions turns every physical line
                        // into one element; blank lines are dropped here and whitespace-only lines
                        // by the trim check.
                        foreach (var l in page.Text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            var t = l.Trim();
                            if (t.Length == 0) continue;
                            // Raw text carries no positions, so lines are stacked with 40pt side
                            // margins at a 15pt step: the third kept line gets TopPt 70.
                            var el = new RichPdfElement { TopPt = oy, LeftPt = 40, RightPt = page.Width - 40 };
                            el.Spans.Add(new RichPdfSpan { Text = t, FontSize = 11.0 });
                            rich.Elements.Add(el);
                            oy += 15;
                        }
                    }
                    else if (ocrFallbackIfEmpty)
                    {
                        // PdfPig numbers pages from 1, while the renderer takes a zero-based
                        // index.
                        var ocrLines = TryOcrPdfPage(pdfPath, (uint)(page.Number - 1));
                        if (ocrLines.Count > 0)
                        {
                            // A single image covering most of the page is the scan itself;
                            // the OCR text replaces it. Other images are kept.
                            double pageArea = Math.Max(1.0, page.Width * page.Height);
                            // On a 612×792pt page the threshold is 0.8 × 484,704 = 387,763.2
                            // square points, so a full-page scan image is dropped and the OCR
                            // lines stand in for it.
                            if (images.Count == 1 && images[0].ImageWidthPt * images[0].ImageHeightPt >= pageArea * 0.8)
                                images.Clear();

                            double oy = 40.0;
                            foreach (var l in ocrLines)
                            {
                                var el = new RichPdfElement { TopPt = oy, LeftPt = 40, RightPt = page.Width - 40 };
                                el.Spans.Add(new RichPdfSpan { Text = l, FontSize = 11.0 });
                                rich.Elements.Add(el);
                                oy += 15;
                            }
                        }
                    }
                    // Remaining extracted images still go in, in reading order.
                    rich.Elements.AddRange(images);
                    // Images carry real positions while synthetic lines start at 40pt, so sorting
                    // interleaves them by TopPt.
                    rich.Elements.Sort((a, b) => a.TopPt.CompareTo(b.TopPt));
                    result.Add(rich);
                    continue;
                }

                // ── Body font-size stats ──
                var sizes = new List<double>();
                // Each letter prefers PointSize and falls back to FontSize when PointSize is not
                // positive. Sizes outside 1–120pt are ignored.
                foreach (var w in words)
                    foreach (var ltr in w.Letters)
                    {
                        double pointSize = ltr.PointSize > 0 ? ltr.PointSize : ltr.FontSize;
                        if (pointSize > 1.0 && pointSize < 120.0) sizes.Add(pointSize);
                    }
                if (sizes.Count > 0)
                {
                    sizes.Sort();
                    // Index Count/2 picks the upper middle for even counts: the sorted sizes [9,
                    // 10, 11, 12] give 11.
                    rich.BodyMedianFontSize = sizes[sizes.Count / 2];
                }

                // ── Group into rows ──
                var byBottomDesc = words.OrderByDescending(w => w.BoundingBox.Bottom).ToList();
                var rowGroups = new List<List<UglyToad.PdfPig.Content.Word>>();
                foreach (var w in byBottomDesc)
                {
                    double wBottom = w.BoundingBox.Bottom;
                    var grp = rowGroups.FirstOrDefault(g => Math.Abs(g[0].BoundingBox.Bottom - wBottom) <= 4.5);
                    if (grp != null) grp.Add(w);
                    else rowGroups.Add(new List<UglyToad.PdfPig.Content.Word> { w });
                }

                // Per-row data in top-down order: words from left to right, gap-split segments,
                // the flipped top, and the horizontal extent.
                var rowMeta = new List<(List<UglyToad.PdfPig.Content.Word> ordered, List<RowSegment> segs, double top, double left, double right)>(rowGroups.Count);

                foreach (var rg in rowGroups)
                {
                    var ordered = rg.OrderBy(w => w.BoundingBox.Left).ToList();
                    var segs = BuildRowSegments(ordered);

                    double top = ordered.Max(w => w.BoundingBox.Top);
                    // Flips to a top-down distance: on a 792pt page, a row whose tallest word top
                    // is at 750 gets TopPt 42. The clamp keeps text above the page edge at 0.
                    double topPt = Math.Max(0.0, page.Height - top);
                    double left = ordered[0].BoundingBox.Left;
                    double right = ordered.Max(w => w.BoundingBox.Right);
                    rowMeta.Add((ordered, segs, topPt, left, right));
                }

                // Walks the rows once. A run of at least two consecutive multi-segment rows
                // becomes one table, and every other row becomes a paragraph element.
                int i = 0;
                while (i < rowMeta.Count)
                {
                    // Column anchors are clustered from this run only, so separate tables on one
                    // page can have different columns.
                    if (rowMeta[i].segs.Count >= 2)
                    {
                        var tableRowStart = i;
                        var j = i + 1;
                        while (j < rowMeta.Count && rowMeta[j].segs.Count >= 2) j++;
                        int tableRowCount = j - tableRowStart;

                        // A lone multi-segment row falls through to the paragraph lane.
                        if (tableRowCount >= 2)
                        {
                            var meta = rowMeta.GetRange(tableRowStart, tableRowCount);
                            var allPositions = meta.SelectMany(r => r.segs.Select(s => s.Left));
                            var anchors = ClusterColumnAnchors(allPositions);

                            // When the anchor count is out of range, only row i becomes a
                            // paragraph. The next pass starts a new run at i + 1 and re-clusters
                            // the remaining rows.
                            if (anchors.Count >= 2 && anchors.Count <= 24)
                            {
                                var gridRows = new List<List<string>>(tableRowCount);
                                foreach (var (_, segs, _, _, _) in meta)
                                {
                                    var cells = Enumerable.Repeat(string.Empty, anchors.Count).ToList();
                                    foreach (var seg in segs)
                                    {
                                        int nearest = FindNearestAnchor(seg.Left, anchors);
                                        cells[nearest] = string.IsNullOrEmpty(cells[nearest]) ? seg.Text : cells[nearest] + " " + seg.Text;
                                    }
                                    // Trailing empty cells are kept here, so every row of a table
                                    // has exactly anchors.Count cells.
                                    gridRows.Add(cells);
                                }

                                // The table's box covers all its rows: the top of the first row
                                // and the widest left and right extents.
                                var tableEl = new RichPdfElement
                                {
                                    TopPt = meta[0].top,
                                    LeftPt = meta.Min(r => r.left),
                                    RightPt = meta.Max(r => r.right),
                                    IsTable = true,
                                    TableRows = gridRows
                                };
                                rich.Elements.Add(tableEl);
                                // Skips past every row the table consumed.
                                i = j;
                                continue;
                            }
                        }
                    }

                    // ── Paragraph lane: one text element per visual row ──
                    var (ordered, _, top, left, right) = rowMeta[i];
                    // The row's top and extent are shared by all its spans.
                    var para = new RichPdfElement { TopPt = top, LeftPt = left, RightPt = right };
                    BuildSpansForLine(ordered, rich.BodyMedianFontSize, para.Spans);
                    // A row whose words all have empty text yields no spans and is left out.
                    if (para.Spans.Count > 0) rich.Elements.Add(para);
                    i++;
                }

                // Merge in the extracted images for this page and sort everything back to reading order.
                rich.Elements.AddRange(images);
                // Images, tables and text rows all share the top-down TopPt scale, so one sort
                // restores reading order.
                rich.Elements.Sort((a, b) => a.TopPt.CompareTo(b.TopPt));

                result.Add(rich);
            }
            return result;
        }

        /// <summary>Pull embedded images off a PdfPig page and turn them into a PdfRenderHelper RichPdfElement each.</summary>
        private static List<RichPdfElement> ExtractPageImages(UglyToad.PdfPig.Content.Page page)
        {
            // Skips image masks and images smaller than 8 samples on either side, as well as
            // images whose bytes cannot be turned into PNG. Any exception ends the scan, and the
            // images collected up to that point are returned.
            var list = new List<RichPdfElement>();
            try
            {
                foreach (var img in page.GetImages())
                {
                    // image MASKS are 1-bit stencils used only as clipping — skip them, they're noise.
                    if (img.IsImageMask) continue;
                    if (img.WidthInSamples < 8 || img.HeightInSamples < 8) continue;

                    byte[]? pngBytes = TryExtractImagePngBytes(img);
                    if (pngBytes == null || pngBytes.Length == 0) continue;

                    // When the placement bounds are degenerate, the size comes from the sample
                    // count: 200 samples give 150pt.
                    double renderWidth = img.Bounds.Width > 1d ? img.Bounds.Width : img.WidthInSamples * 0.75;
                    double renderHeight = img.Bounds.Height > 1d ? img.Bounds.Height : img.HeightInSamples * 0.75;

                    // PdfPig bounds are bottom-up in PDF points — convert to top-down for our pipeline.
                    double topPt = Math.Max(0.0, page.Height - img.Bounds.Top);

                    // Horizontal bounds are used as given, since PdfPig's x axis already runs left
                    // to right.
                    list.Add(new RichPdfElement
                    {
                        TopPt = topPt,
                        LeftPt = img.Bounds.Left,
                        RightPt = img.Bounds.Right,
                        ImagePngBytes = pngBytes,
                        ImageWidthPt = renderWidth,
                        ImageHeightPt = renderHeight
                    });
                }
            }
            catch { }
            return list;
        }

        /// <summary>Pull PNG bytes off a PdfPig IPdfImage — prefer the already-encoded path, fall back to SkiaSharp raw decode.</summary>
        private static byte[]? TryExtractImagePngBytes(UglyToad.PdfPig.Content.IPdfImage img)
        {
            // Tries PdfPig's own PNG conversion first. Otherwise the raw stream bytes are decoded
            // by SkiaSharp, which only works when they are in an encoded format that Skia
            // recognizes. All failures return null, and the caller then skips the image.
            try
            {
                // 1) Let PdfPig produce a PNG directly when it can.
                if (img.TryGetPng(out byte[]? png) && png is { Length: > 0 })
                    return png;

                // 2) No ready PNG — decode raw samples with SkiaSharp and re-encode to PNG.
                byte[] raw = img.RawBytes.ToArray();
                if (raw.Length == 0) return null;

                using var bmp = SkiaSharp.SKBitmap.Decode(raw);
                if (bmp == null || bmp.Width <= 0 || bmp.Height <= 0) return null;
                using var skImg = SkiaSharp.SKImage.FromBitmap(bmp);
                using var encoded = skImg.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                return encoded.ToArray();
            }
            catch { }
            return null;
        }

        // ── Per-page OCR for pages where PdfPig found zero text_words ────────────
        // This is how scanned/image PDFs still become editable text lines:
        //   Windows.Data.Pdf → PDF page pixels → Windows.Media.Ocr → plain lines
        // No tesseract.exe or system-installed binaries — pure managed WinRT calls.

        /// <summary>
        /// Renders a single PDF page and returns its OCR text lines.
        /// Returns an empty list if the page index is out of range or rendering or OCR fails.
        /// </summary>
        private static List<string> TryOcrPdfPage(string pdfPath, uint pageIndex)
        {
            // Blocks on the async render and OCR so the synchronous extractor can call it. It
            // renders at 1600 pixels wide, and any exception, including a bad index, gives an
            // empty list.
            try
            {
                var pngTask = RenderPageToPngBytesAsync(pdfPath, pageIndex, 1600);
                pngTask.Wait();
                byte[] pngBytes = pngTask.Result;
                var ocrTask = OcrImageBytesToLinesAsync(pngBytes);
                ocrTask.Wait();
                return ocrTask.Result;
            }
            catch { return new List<string>(); }
        }

        // ── Helpers ───────────────────────────────────────────────────────────────

        private sealed record RowSegment(double Left, double Right, string Text);

        /// <summary>
        /// Splits a left-to-right ordered row wherever the gap between a word's left edge and the
        /// segment's right edge exceeds 12pt. If one word ends at 100, a next word starting at 115
        /// (gap 15) opens a new segment, while one starting at 108 joins. The right edge takes the
        /// maximum, so overlapping words never shrink a segment.
        /// </summary>
        private static List<RowSegment> BuildRowSegments(List<UglyToad.PdfPig.Content.Word> ordered)
        {
            const double ColumnGapPt = 12.0;
            var segs = new List<RowSegment>();
            if (ordered.Count == 0) return segs;

            double segLeft = ordered[0].BoundingBox.Left;
            double segRight = ordered[0].BoundingBox.Right;
            var texts = new List<string> { ordered[0].Text };

            for (int i = 1; i < ordered.Count; i++)
            {
                var w = ordered[i];
                double gap = w.BoundingBox.Left - segRight;
                if (gap > ColumnGapPt)
                {
                    segs.Add(new RowSegment(segLeft, segRight, string.Join(" ", texts)));
                    texts.Clear();
                    segLeft = w.BoundingBox.Left;
                }
                texts.Add(w.Text);
                segRight = Math.Max(segRight, w.BoundingBox.Right);
            }

            if (texts.Count > 0)
                segs.Add(new RowSegment(segLeft, segRight, string.Join(" ", texts)));

            return segs;
        }

        /// <summary>
        /// Sorts the left edges and starts a new anchor when a position lies more than 24pt past
        /// the last anchor; otherwise it averages the position into that anchor. The input 50, 60,
        /// 72, 200 gives 50 → 55 → 63.5, then a new anchor at 200, so the result is [63.5, 200].
        /// Because the anchor moves as positions are averaged in, each comparison uses the updated
        /// value.
        /// </summary>
        private static List<double> ClusterColumnAnchors(IEnumerable<double> leftPositions)
        {
            const double AnchorClusterToleranceLeft = 24.0;
            var anchors = new List<double>();
            foreach (var pos in leftPositions.OrderBy(v => v))
            {
                if (anchors.Count == 0 || pos - anchors[^1] > AnchorClusterToleranceLeft)
                    anchors.Add(pos);
                else
                    anchors[^1] = (anchors[^1] + pos) * 0.5;
            }
            return anchors;
        }

        /// <summary>
        /// Needs at least one anchor, which the callers' range check ensures. The strict comparison
        /// sends ties to the lower index.
        /// </summary>
        private static int FindNearestAnchor(double x, List<double> anchors)
        {
            int nearest = 0;
            double dist = Math.Abs(x - anchors[0]);
            for (int k = 1; k < anchors.Count; k++)
            {
                var d = Math.Abs(x - anchors[k]);
                if (d < dist) { dist = d; nearest = k; }
            }
            return nearest;
        }

        /// <summary>
        /// Formats each word by its first letter and appends it to the current span while size
        /// (within 0.4pt), bold, italic and color all match; otherwise a new span starts. Every
        /// word except index 0 is prefixed with a space, so when the first word is skipped for
        /// empty text, the first span begins with a space.
        /// </summary>
        private static void BuildSpansForLine(
            List<UglyToad.PdfPig.Content.Word> orderedWords,
            double fallbackFontSize,
            List<RichPdfSpan> output)
        {
            RichPdfSpan? current = null;

            for (int wi = 0; wi < orderedWords.Count; wi++)
            {
                var w = orderedWords[wi];
                if (string.IsNullOrEmpty(w.Text)) continue;

                var letter = w.Letters.FirstOrDefault();
                double size = fallbackFontSize;
                bool bold = false;
                bool italic = false;
                string? hex = null;

                if (letter != null)
                {
                    double ps = letter.PointSize > 0 ? letter.PointSize : letter.FontSize;
                    if (ps > 1.0 && ps < 120.0) size = Math.Round(ps, 1);

                    // Weight and slant are guessed from font-name substrings, case-insensitively:
                    // "Helvetica-BoldOblique" is both bold and italic.
                    string fn = (letter.FontName ?? string.Empty).ToLowerInvariant();
                    bold = fn.Contains("bold") || fn.Contains("black") || fn.Contains("heavy") ||
                           fn.Contains("semibold") || fn.Contains("demi");
                    italic = fn.Contains("italic") || fn.Contains("oblique") || fn.Contains("slant");
                    hex = TryGetLetterHexColor(letter);
                }

                // The space goes at the start of the word's text, so it stays inside whichever
                // span the word lands in.
                string wordText = wi == 0 ? w.Text : " " + w.Text;

                // Merge into the current span when formatting matches (font size within 0.4pt).
                if (current != null &&
                    Math.Abs(current.FontSize - size) <= 0.4 &&
                    current.IsBold == bold &&
                    current.IsItalic == italic &&
                    string.Equals(current.HexColor, hex, StringComparison.OrdinalIgnoreCase))
                {
                    current.Text += wordText;
                    continue;
                }

                // Sizes 10.0 and 10.3 stay in one span, while 10.0 and 10.5 start a new one.
                // Colors compare case-insensitively, and two null colors count as equal.
                current = new RichPdfSpan
                {
                    Text = wordText,
                    FontSize = size,
                    IsBold = bold,
                    IsItalic = italic,
                    HexColor = hex
                };
                output.Add(current);
            }
        }

        // PdfPig's IColor gives component values in 0..1 appropriate for the color space
        // (gray, CMYK, or sRGB). Convert whatever we get to RGB hex, bounded 0..255.
        private static string? TryGetLetterHexColor(UglyToad.PdfPig.Content.Letter letter)
        {
            // Scales each component by 255, rounds it, and clamps it to 0–255: (1, 0.5, 0) gives
            // 255, 128 (127.5 rounds to even), 0, so the result is "#FF8000". Any exception gives
            // null, meaning no color hint.
            try
            {
                var color = letter.Color;
                if (color == null) return null;
                // PatternColor tiles sub-colors; no single tint — no hint.
                if (color is UglyToad.PdfPig.Graphics.Colors.PatternColor) return null;

                var (r, g, b) = color.ToRGBValues();
                int ri = Math.Clamp((int)Math.Round(r * 255.0), 0, 255);
                int gi = Math.Clamp((int)Math.Round(g * 255.0), 0, 255);
                int bi = Math.Clamp((int)Math.Round(b * 255.0), 0, 255);
                return $"#{ri:X2}{gi:X2}{bi:X2}";
            }
            catch { return null; }
        }

        /// <summary>
        /// With overwrite set, or when the name is free, the plain name is returned. Otherwise the
        /// counter climbs until a free name appears: if report.png and "report (1).png" exist, the
        /// result is "report (2).png".
        /// </summary>
        private static string GetUniquePath(string dir, string baseName, string ext, bool overwrite)
        {
            string file = Path.Combine(dir, baseName + ext);
            if (overwrite || !File.Exists(file)) return file;
            int n = 1;
            while (File.Exists(file))
            {
                file = Path.Combine(dir, $"{baseName} ({n}){ext}");
                n++;
            }
            return file;
        }
    }
}
