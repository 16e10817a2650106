/*
 * Implements page-level PDF operations and a scanned-image cleanup routine as static methods that
 * read a source PDF from disk and write new files. The synchronous editors open the source, change
 * rotation, page boxes or page order, save through SaveDocumentSafe, and report through
 * SuccessResult or FailureResult. Every method that returns a ConversionResult catches any
 * exception into a failed result that still carries the time elapsed since its Stopwatch started.
 * The async methods rasterize pages through PdfRenderHelper and decode them with SkiaSharp, either
 * to run OCR, to find blank or QR-coded separator pages, or to rebuild documents from images. No
 * fields are shared between calls; each method opens and disposes the documents it reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PdfSharp.Drawing;

namespace TaldeBex.Services;

/// <summary>
/// Ferramentas avançadas de PDF ("PDF Power Tools") estilo Stirling-PDF,
/// 100% local: rotação, recorte de margens, divisão por intervalo,
/// conversão PDF/A e extração de imagens embutidas.
/// </summary>
public static partial class PdfPowerTools
{
    // ---------------------------------------------------------------
    // Scanner document enhancement
    // ---------------------------------------------------------------

    public static SkiaSharp.SKBitmap EnhanceScannedDocumentBitmap(SkiaSharp.SKBitmap source)
    {
        // A null bitmap is rejected before anything else, because every later pass reads its size
        // and pixels.
        if (source is null) throw new ArgumentNullException(nameof(source));

        // Processing runs in four passes: shrink the page, take a local maximum to wipe out ink,
        // enlarge the result into a smooth paper-background map, then divide each pixel by that
        // map and push light tones to white. The output has the same width and height as the
        // source.
        int width = source.Width;
        int height = source.Height;

        // Converting to Bgra8888 lets every later pass read blue, green and red at fixed offsets
        // 0, 1 and 2 of a 4-byte pixel, and working on a copy leaves the caller's bitmap
        // unchanged.
        using var working = source.ColorType == SkiaSharp.SKColorType.Bgra8888
            ? source.Copy()
            : source.Copy(SkiaSharp.SKColorType.Bgra8888);

        // Reduced size copy used to estimate the paper background
        int smallW = Math.Max(16, width / 16);
        // Each axis shrinks by a factor of 16 but not below 16 pixels: a scan 1600 pixels wide
        // gives 100, while one 160 pixels wide gives 16 rather than 10.
        int smallH = Math.Max(16, height / 16);
        // Drawing the working copy into this small opaque bitmap with linear filtering scales it
        // down, so the max filter below touches far fewer pixels.
        using var denoised = new SkiaSharp.SKBitmap(smallW, smallH, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque);
        using (var canvas = new SkiaSharp.SKCanvas(denoised))
        using (var srcImg = SkiaSharp.SKImage.FromBitmap(working))
        {
            canvas.DrawImage(srcImg, new SkiaSharp.SKRect(0, 0, smallW, smallH), new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear), null);
        }

        // Apply a per-channel max filter (radius 2) to remove tiny text
        using var smallBackground = new SkiaSharp.SKBitmap(smallW, smallH, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque);

        // Pixels are addressed as y * RowBytes + x * 4 rather than y * width * 4, so any padding
        // at the end of a row is stepped over.
        var denoisedSpan = denoised.GetPixelSpan();
        var smallBackgroundSpan = smallBackground.GetPixelSpan();

        int denRb = denoised.RowBytes;
        int sgRb = smallBackground.RowBytes;

        for (int y = 0; y < smallH; y++)
        {
            // The 5x5 window is clamped at the borders, so edge pixels use a smaller window
            // instead of reading outside the bitmap; at x = 0 the window spans columns 0 to 2.
            int y0 = Math.Max(0, y - 2);
            int y1 = Math.Min(smallH - 1, y + 2);
            
            for (int x = 0; x < smallW; x++)
            {
                int x0 = Math.Max(0, x - 2);
                int x1 = Math.Min(smallW - 1, x + 2);
                
                // Keeping the brightest value per channel in the window erases strokes narrower
                // than the window, because a dark text pixel is replaced by the lighter paper
                // beside it; what remains approximates the paper colour and lighting.
                byte maxBlue = 0;
                byte maxGreen = 0;
                byte maxRed = 0;
                for (int ny = y0; ny <= y1; ny++)
                {
                    int rowOff = ny * denRb;
                    for (int nx = x0; nx <= x1; nx++)
                    {
                        int pIdx = rowOff + nx * 4;
                        // Bgra8888 holds blue, green and red at offsets 0, 1 and 2.
                        byte blue = denoisedSpan[pIdx];
                        byte green = denoisedSpan[pIdx + 1];
                        byte red = denoisedSpan[pIdx + 2];
                        if (blue > maxBlue) maxBlue = blue;
                        if (green > maxGreen) maxGreen = green;
                        if (red > maxRed) maxRed = red;
                    }
                }

                int outIdx = y * sgRb + x * 4;
                smallBackgroundSpan[outIdx] = maxBlue;
                smallBackgroundSpan[outIdx + 1] = maxGreen;
                smallBackgroundSpan[outIdx + 2] = maxRed;
                // Alpha is set to 255 to match the SKAlphaType.Opaque declared for this bitmap.
                smallBackgroundSpan[outIdx + 3] = 255;
            }
        }

        // Upscale compact background map with a very large Gaussian blur sigma (10f)
        using var background = new SkiaSharp.SKBitmap(width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque);
        // Stretching the small map back to full size with linear sampling and a blur sigma of 10
        // turns the blocky max-filter result into a gradual background, so neighbouring output
        // pixels are divided by smoothly changing values.
        using (var canvas = new SkiaSharp.SKCanvas(background))
        using (var srcImg = SkiaSharp.SKImage.FromBitmap(smallBackground))
        using (var paint = new SkiaSharp.SKPaint { ImageFilter = SkiaSharp.SKImageFilter.CreateBlur(10f, 10f) })
        {
            canvas.DrawImage(srcImg, new SkiaSharp.SKRect(0, 0, width, height), new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear), paint);
        }

        // This bitmap is not in a using block: it is returned, and the caller owns it and must
        // dispose it.
        var enhanced = new SkiaSharp.SKBitmap(width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque);
        var workSpan = working.GetPixelSpan();
        var bgSpan = background.GetPixelSpan();
        var enhSpan = enhanced.GetPixelSpan();

        int workRb = working.RowBytes;
        int bgRb = background.RowBytes;
        int enhRb = enhanced.RowBytes;

        for (int y = 0; y < height; y++)
        {
            // Row offsets are computed separately for each bitmap because each one has its own
            // RowBytes.
            int wRowOff = y * workRb;
            int bgRowOff = y * bgRb;
            int enhRowOff = y * enhRb;
            
            for (int x = 0; x < width; x++)
            {
                int wPIdx = wRowOff + x * 4;
                int bgPIdx = bgRowOff + x * 4;
                int enhPIdx = enhRowOff + x * 4;

                int workBlue = workSpan[wPIdx];
                int workGreen = workSpan[wPIdx + 1];
                int workRed = workSpan[wPIdx + 2];

                // Background level with a floor to avoid dividing by very dark values
                int bgBlue = Math.Max(48, (int)bgSpan[bgPIdx]);
                int bgGreen = Math.Max(48, (int)bgSpan[bgPIdx + 1]);
                int bgRed = Math.Max(48, (int)bgSpan[bgPIdx + 2]);

                // Dividing by the background stretches each channel so the local paper tone maps
                // to 255: 180 over a background of 200 gives 180*255/200 = 229. The floor of 48
                // caps the gain at about 5.3x; over a background of 20, a value of 40 gives
                // 40*255/48 = 212 instead of 510, and Math.Min clips anything brighter than its
                // background to 255.
                int lumBlue = Math.Min(255, (workBlue * 255) / bgBlue);
                int lumGreen = Math.Min(255, (workGreen * 255) / bgGreen);
                int lumRed = Math.Min(255, (workRed * 255) / bgRed);
                // The weights 77/150/29 over 256 are the usual 0.30/0.59/0.11 luminance weights for
                // red, green and blue. For example, all three channels at 200 give
                // (200*256)>>8 = 200.
                int lum = (lumRed * 77 + lumGreen * 150 + lumBlue * 29) >> 8;

                // A luminance of 216 or more becomes pure white, which flattens the remaining
                // paper texture.
                if (lum >= 216)
                {
                    enhSpan[enhPIdx] = 255;
                    enhSpan[enhPIdx + 1] = 255;
                    enhSpan[enhPIdx + 2] = 255;
                }
                else if (lum <= 145)
                {
                    // Deep shadows/ink remain dark, retaining 82% of the normalized value
                    enhSpan[enhPIdx] = (byte)Math.Clamp((lumBlue * 82) / 100, 0, 255);
                    // Integer math truncates here: a normalized 100 becomes 8200/100 = 82, and
                    // results stay between 0 and 209.
                    enhSpan[enhPIdx + 1] = (byte)Math.Clamp((lumGreen * 82) / 100, 0, 255);
                    enhSpan[enhPIdx + 2] = (byte)Math.Clamp((lumRed * 82) / 100, 0, 255);
                }
                else
                {
                    // factor runs from 0 at luminance 145 to just under 1 near 216, so this branch
                    // equals the dark branch (x * 0.82) at its lower end and approaches 255 at its
                    // upper end, keeping the tone curve continuous. With all channels at 180:
                    // factor = 35/71 ≈ 0.49, darkPreserve ≈ 0.998, and the result is 179.6 + 0.49
                    // * 75.4 ≈ 217.
                    double factor = (lum - 145.0) / (216.0 - 145.0);
                    // The midtones/paper background are whitened progressively, while
                    // ink is retained (82% + up to 36% shift towards white)
                    double darkPreserve = 0.82 + (factor * 0.36);
                    enhSpan[enhPIdx] = (byte)Math.Clamp((int)Math.Round(lumBlue * darkPreserve + factor * (255.0 - lumBlue * darkPreserve)), 0, 255);
                    enhSpan[enhPIdx + 1] = (byte)Math.Clamp((int)Math.Round(lumGreen * darkPreserve + factor * (255.0 - lumGreen * darkPreserve)), 0, 255);
                    enhSpan[enhPIdx + 2] = (byte)Math.Clamp((int)Math.Round(lumRed * darkPreserve + factor * (255.0 - lumRed * darkPreserve)), 0, 255);
                }

                // Every output pixel is written as opaque, whichever branch produced its colour.
                enhSpan[enhPIdx + 3] = 255;
            }
        }

        return enhanced;
    }

    /// <summary>
    /// Runs OCR over every page in order, reusing one engine for all pages: each page is rendered
    /// to PNG at a target width of 1800 and passed to RecognizePngAsync. The list holds one entry
    /// per page with 1-based page numbers; Lines keeps the recognized line texts, and Rows wraps
    /// each line as a one-cell row. Exceptions from rendering or recognition are not caught here.
    /// </summary>
    public static async Task<List<PdfRenderHelper.ExtractedPage>> ExtractOcrPagesAsync(string sourcePath)
    {
        var engine = CreateOcrEngine();
        int n = await PdfRenderHelper.GetPageCountAsync(sourcePath);

        var results = new List<PdfRenderHelper.ExtractedPage>(n);
        // The page index is unsigned because the render helper takes a uint; a page count of zero
        // yields an empty list.
        for (uint i = 0; i < (uint)n; i++)
        {
            byte[] pngBytes = await PdfRenderHelper.RenderPageToPngBytesAsync(sourcePath, i, 1800);
            var ocrData = await RecognizePngAsync(engine, pngBytes);

            results.Add(new PdfRenderHelper.ExtractedPage
            {
                PageNumber = (int)i + 1,
                Lines = ocrData.Lines.Select(l => l.Text).ToList(),
                Rows = ocrData.Lines.Select(l => new List<string> { l.Text }).ToList()
            });
        }

        return results;
    }

    // ---------------------------------------------------------------
    // Rotate / Set-Rotation
    // ---------------------------------------------------------------

    public static Models.ConversionResult RotatePdf(string sourcePath, string outputPath, int degrees, string scope = "all")
    {
        // The stopwatch and original size are captured before the try block, so FailureResult can
        // still report timing if opening or saving throws.
        var sw = Stopwatch.StartNew();
        long orig = GetFileSizeSafe(sourcePath);
        try
        {
            // Any angle is folded into 0..359, negatives included: -90 gives ((-90 % 360) + 360) %
            // 360 = 270, and 450 gives 90. Values that are not multiples of 90 pass through
            // unchanged.
            int d = ((degrees % 360) + 360) % 360;
            // Scope accepts English and Portuguese words, with or without the accent on ímpares; a
            // null, empty or unrecognized scope reaches the default arm and rotates every page.
            string sc = (scope ?? "all").Trim().ToLowerInvariant();

            using var src = OpenImportedCopy(sourcePath);
            int total = src.PageCount;
            int targeted = 0;

            for (int i = 0; i < total; i++)
            {
                int pageNumber = i + 1;
                bool applies = sc switch
                {
                    "even" or "pares" => pageNumber % 2 == 0,
                    "odd" or "impares" or "ímpares" => pageNumber % 2 == 1,
                    _ => true
                };
                if (!applies) continue;

                var page = src.Pages[i];
                // The angle is added to the page's existing rotation rather than replacing it, so
                // a page already at 270 turned by 180 ends at 90.
                page.Rotate = (page.Rotate + d) % 360;
                // Only rotated pages are counted for the message, while total still goes into the
                // result's page count.
                targeted++;
            }

            SaveDocumentSafe(src, sourcePath, outputPath);
            sw.Stop();

            return SuccessResult(
                sourcePath,
                outputPath,
                orig,
                sw,
                $"{targeted} pág(s) girada(s) {d}°: {Path.GetFileName(outputPath)}",
                total);
        }
        catch (Exception ex)
        {
            return FailureResult(sourcePath, sw, "Falha ao girar páginas do PDF", ex);
        }
    }

    // ---------------------------------------------------------------
    // Crop margins
    // ---------------------------------------------------------------

    public static Models.ConversionResult CropPdfMargins(string sourcePath, string outputPath, double leftPt, double topPt, double rightPt, double bottomPt)
    {
        var sw = Stopwatch.StartNew();
        long orig = GetFileSizeSafe(sourcePath);
        try
        {
            // Negative margins are clamped to zero so they cannot push the box outward.
            double l = Math.Max(0d, leftPt);
            double t = Math.Max(0d, topPt);
            double r = Math.Max(0d, rightPt);
            double b = Math.Max(0d, bottomPt);

            using var src = OpenImportedCopy(sourcePath);
            for (int i = 0; i < src.PageCount; i++)
            {
                var page = src.Pages[i];
                // An unset CropBox falls back to MediaBox, so margins are measured from the area
                // the page shows.
                var sourceRect = page.CropBox.IsZero ? page.MediaBox : page.CropBox;

                // Taking the min and max of both corners makes the arithmetic below work even for
                // boxes stored with swapped corners.
                double minX = Math.Min(sourceRect.X1, sourceRect.X2);
                double maxX = Math.Max(sourceRect.X1, sourceRect.X2);
                double minY = Math.Min(sourceRect.Y1, sourceRect.Y2);
                double maxY = Math.Max(sourceRect.Y1, sourceRect.Y2);

                // PDF user space has y growing upward, so the bottom margin raises the lower edge
                // and the top margin lowers the upper edge.
                double newX1 = minX + l;
                double newX2 = maxX - r;
                double newY1 = minY + b;
                double newY2 = maxY - t;

                // Garante retângulo mínimo válido
                const double minSize = 36d; // 0.5 inch
                // If the margins leave less than 36 points on an axis, that axis becomes a
                // 36-point span centred on the original box: on a 612-point-wide page with 300
                // points cut from each side, the width would be 12, so X becomes 288..324 instead.
                // Each axis is checked independently.
                if (newX2 - newX1 < minSize)
                {
                    double mid = (minX + maxX) / 2d;
                    newX1 = mid - minSize / 2d;
                    newX2 = mid + minSize / 2d;
                }
                if (newY2 - newY1 < minSize)
                {
                    double mid = (minY + maxY) / 2d;
                    newY1 = mid - minSize / 2d;
                    newY2 = mid + minSize / 2d;
                }

                var newBox = new PdfSharp.Pdf.PdfRectangle(new PdfSharp.Drawing.XPoint(newX1, newY1), new PdfSharp.Drawing.XPoint(newX2, newY2));
                // Setting MediaBox as well as CropBox makes the trimmed area the full page size.
                page.CropBox = newBox;
                page.MediaBox = newBox;
            }

            int pages = src.PageCount;
            SaveDocumentSafe(src, sourcePath, outputPath);
            sw.Stop();

            return SuccessResult(
                sourcePath, outputPath, orig, sw,
                $"Margens recortadas ({pages} págs): {Path.GetFileName(outputPath)}", pages);
        }
        catch (Exception ex)
        {
            return FailureResult(sourcePath, sw, "Falha ao recortar margens do PDF", ex);
        }
    }

    // ---------------------------------------------------------------
    // Split by page ranges (extract one chunk as a single new PDF).
    // ---------------------------------------------------------------

    public static Models.ConversionResult SplitPdfByRanges(string sourcePath, string outputDir, string baseName, string rangeSpec, bool overwrite)
    {
        var sw = Stopwatch.StartNew();
        long orig = GetFileSizeSafe(sourcePath);
        try
        {
            // CreateDirectory does nothing if the folder already exists. The source is opened in
            // Import mode because PDFsharp only lets pages from such a document be added to
            // another document.
            Directory.CreateDirectory(outputDir);
            using var srcDoc = PdfSharp.Pdf.IO.PdfReader.Open(sourcePath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            int pageCount = srcDoc.PageCount;

            string trimmedSpec = (rangeSpec ?? string.Empty).Trim();
            // A spec beginning with every: (in any letter case) cuts the document into consecutive
            // parts of N pages; any other text is parsed as a range list.
            if (trimmedSpec.StartsWith("every:", StringComparison.OrdinalIgnoreCase))
            {
                // Substring(6) drops the every: prefix; a non-number, zero or a negative step
                // throws, and the catch below turns that into a failed result.
                if (!int.TryParse(trimmedSpec.Substring(6).Trim(), out int step) || step < 1)
                    throw new ArgumentException("Informe um número válido para 'every:N' (ex: every:2).");

                string firstPath = string.Empty;
                long totalBytes = 0L;
                int partCount = 0;
                // With 10 pages and a step of 3 the parts hold pages 1-3, 4-6, 7-9 and 10, so the
                // last part may be shorter and partCount ends at 4.
                for (int chunkStart = 0; chunkStart < pageCount; chunkStart += step)
                {
                    partCount++;
                    using var partDoc = new PdfSharp.Pdf.PdfDocument();
                    int chunkEnd = Math.Min(pageCount, chunkStart + step);
                    for (int idx = chunkStart; idx < chunkEnd; idx++)
                        partDoc.AddPage(srcDoc.Pages[idx]);

                    partDoc.Options.CompressContentStreams = true;
                    // Parts are named baseName_part_1, baseName_part_2 and so on in page order,
                    // and the overwrite flag is passed through to GetUniqueFilePath.
                    string dst = Converters.ImageConverter.GetUniqueFilePath(outputDir, $"{baseName}_part_{partCount}", ".pdf", overwrite);
                    partDoc.Save(dst);
                    if (partCount == 1)
                        firstPath = dst;
                    totalBytes += new FileInfo(dst).Length;
                }

                sw.Stop();
                // OutputPath points at the first part only, while OutputSizeBytes sums every part
                // and BatchCount reports how many were written. A source with no pages writes
                // nothing yet still returns success with an empty OutputPath.
                return new Models.ConversionResult
                {
                    Success = true,
                    SourcePath = sourcePath,
                    OutputPath = firstPath,
                    OriginalSizeBytes = orig,
                    OutputSizeBytes = totalBytes,
                    Duration = sw.Elapsed,
                    BatchCount = partCount,
                    Message = $"PDF dividido em {partCount} parte(s) (a cada {step} pág(s))."
                };
            }
            // The parsed list is used directly as zero-based indices into srcDoc.Pages, and the
            // output keeps whatever order and repeats it contains.
            List<int> selected = ParseRangeSpec(trimmedSpec, pageCount);
            if (selected.Count == 0)
                throw new ArgumentException($"Nenhuma página válida encontrada no intervalo '{trimmedSpec}' (PDF tem {pageCount} págs).");

            using var outDoc = new PdfSharp.Pdf.PdfDocument();
            foreach (int idx in selected)
                outDoc.AddPage(srcDoc.Pages[idx]);

            outDoc.Options.CompressContentStreams = true;
            // A range list writes one file, named after baseName with a _pages suffix.
            string outPath = Converters.ImageConverter.GetUniqueFilePath(outputDir, baseName + "_pages", ".pdf", overwrite);
            outDoc.Save(outPath);
            sw.Stop();

            return SuccessResult(
                sourcePath, outPath, orig, sw,
                $"Extraída(s) {selected.Count} página(s): {Path.GetFileName(outPath)}",
                selected.Count);
        }
        catch (Exception ex)
        {
            return FailureResult(sourcePath, sw, "Falha ao dividir PDF por intervalo", ex);
        }
    }

    /// <summary>
    /// Splits a scanned batch into separate PDFs at separator pages: with the flags on, a blank
    /// page ends the current document and is dropped, and a page with a QR code starts a new
    /// document named after the code's text. It returns the written paths in order, or an empty
    /// list when the source does not exist or has no pages. Unlike the other operations, it does
    /// not catch exceptions, so rendering or saving failures reach the caller.
    /// </summary>
    public static async Task<List<string>> AutoSplitPdfByBlankOrQrAsync(string sourcePath, string outputDir, bool splitOnBlank = true, bool splitOnQr = true)
    {
        Directory.CreateDirectory(outputDir);
        var generated = new List<string>();

        if (!File.Exists(sourcePath))
            return generated;

        string baseName = Path.GetFileNameWithoutExtension(sourcePath);

        using var srcDoc = PdfSharp.Pdf.IO.PdfReader.Open(sourcePath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        int pageCount = srcDoc.PageCount;
        if (pageCount == 0)
            return generated;

        // Open UglyToad.PdfPig to verify native text layers page-by-page
        UglyToad.PdfPig.PdfDocument? pigDoc = null;
        // PdfPig is opened here only to detect a text layer; if opening fails, pigDoc stays null
        // and every page is judged from its image alone.
        try
        {
            pigDoc = UglyToad.PdfPig.PdfDocument.Open(sourcePath);
        }
        catch
        {
            // Best effort
        }

        try
        {
            // 1. Analyze pages: determine which are blank and which contain QR codes
            var pageInfo = new List<(bool IsBlank, string? QrLabel)>(pageCount);
            for (int i = 0; i < pageCount; i++)
            {
                bool isBlank = false;
                string? qrLabel = null;

                bool hasNativeText = false;
                try
                {
                    // A page with any extracted words is not tested for blankness, so lightly
                    // printed text pages are not taken as separators. An error on a single page
                    // leaves hasNativeText false.
                    if (pigDoc != null && i + 1 <= pigDoc.NumberOfPages)
                    {
                        var pigPage = pigDoc.GetPage(i + 1);
                        hasNativeText = pigPage.GetWords().Any();
                    }
                }
                catch { }

                // Pages are rendered at a target width of 700, smaller than the 1800 used for OCR
                // and flattening, and the one decoded bitmap serves both checks.
                byte[] pngBytes = await PdfRenderHelper.RenderPageToPngBytesAsync(sourcePath, (uint)i, 700);
                using (var bmp = SkiaSharp.SKBitmap.Decode(pngBytes))
                {
                    if (bmp != null && bmp.Width > 0 && bmp.Height > 0)
                    {
                        if (splitOnBlank && !hasNativeText)
                            isBlank = IsBlankPageBitmap(bmp);

                        // QR decoding is skipped on blank pages. A code whose format name contains
                        // QR is preferred, otherwise the first decoded code of any format is used,
                        // and its text goes through SanitizeFileNameSegment before it becomes a
                        // file name.
                        if (splitOnQr && !isBlank)
                        {
                            var codes = QrCodeHelper.DecodeFromBitmap(bmp);
                            var qrCode = codes.FirstOrDefault(c => c.Format.Contains("QR", StringComparison.OrdinalIgnoreCase))
                                      ?? codes.FirstOrDefault();
                            if (qrCode != null && !string.IsNullOrWhiteSpace(qrCode.Text))
                            {
                                qrLabel = SanitizeFileNameSegment(qrCode.Text);
                            }
                        }
                    }
                }
                
                pageInfo.Add((isBlank, qrLabel));
            }

            // 2. Segment page indices into sections
            var sections = new List<(string? FileName, List<int> PageIndices)>();
            var currentIndices = new List<int>();
            string? currentFileName = null;

            // Example with pages [text, text, blank, QR X, text]: the blank page closes section
            // (null, [0, 1]) and is left out, the QR page opens section X with index 3, and the
            // last page joins it, giving (X, [3, 4]).
            for (int i = 0; i < pageCount; i++)
            {
                var (isBlank, qrLabel) = pageInfo[i];

                if (isBlank && splitOnBlank)
                {
                    // Blank page divides documents: end the current section (exclude blank page)
                    if (currentIndices.Count > 0)
                    {
                        sections.Add((currentFileName, currentIndices));
                        currentIndices = new List<int>();
                        // The name is cleared after a blank separator, so the next section gets a
                        // numbered name unless it begins with a QR page.
                        currentFileName = null;
                    }
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(qrLabel) && splitOnQr)
                {
                    // QR code mark divides documents: end current section and start a new named section
                    if (currentIndices.Count > 0)
                    {
                        sections.Add((currentFileName, currentIndices));
                        currentIndices = new List<int>();
                    }
                    // The QR page is kept as the first page of its new section; two QR pages in a
                    // row give a section that holds only the first of them.
                    currentFileName = qrLabel;
                    currentIndices.Add(i);
                }
                else
                {
                    currentIndices.Add(i);
                }
            }

            // The pages after the last separator are flushed as a final section.
            if (currentIndices.Count > 0)
            {
                sections.Add((currentFileName, currentIndices));
            }

            // If no sections were created (e.g. all pages blank), fallback to a single copy
            if (sections.Count == 0 && pageCount > 0)
            {
                // When every page is blank, the whole document, blank pages included, is written
                // as one part instead of writing nothing.
                sections.Add((null, Enumerable.Range(0, pageCount).ToList()));
            }

            // 3. Save each section as its own PDF file
            int partNum = 0;
            foreach (var (fileName, indices) in sections)
            {
                partNum++;
                // partNum counts every section, named or not, so unnamed files can skip numbers:
                // if section 2 is QR-named, the next unnamed section becomes baseName_part_3.
                string targetBase = !string.IsNullOrWhiteSpace(fileName) ? fileName! : $"{baseName}_part_{partNum}";
                // Overwrite is passed as false for every section, including QR-named ones.
                string targetPath = Converters.ImageConverter.GetUniqueFilePath(outputDir, targetBase, ".pdf", overwrite: false);

                using var outDoc = new PdfSharp.Pdf.PdfDocument();
                outDoc.Options.CompressContentStreams = true;

                foreach (int pageIdx in indices)
                {
                    var srcPage = srcDoc.Pages[pageIdx];
                    // Import the page directly, keeping native selectable text.
                    outDoc.AddPage(srcPage);
                }

                outDoc.Save(targetPath);
                generated.Add(targetPath);
            }
        }
        finally
        {
            // The PdfPig document is released in finally, so it is closed even when rendering or
            // saving throws.
            pigDoc?.Dispose();
        }

        return generated;
    }

    // ---------------------------------------------------------------
    // PDF/A conversion
    // ---------------------------------------------------------------

    public static Models.ConversionResult ConvertToPdfA(string sourcePath, string outputPath, string conformance = "2B")
        => Task.Run(() => ConvertToPdfAAsync(sourcePath, outputPath, conformance)).GetAwaiter().GetResult();

    public static async Task<Models.ConversionResult> ConvertToPdfAAsync(string sourcePath, string outputPath, string conformance = "2B")
    {
        var sw = Stopwatch.StartNew();
        long orig = GetFileSizeSafe(sourcePath);
        try
        {
            // Conformance parsing looks only at the first and last characters after trimming and
            // upper-casing: 1a gives part 1 level A, 1B gives part 1 level B, and anything else,
            // such as 3U, falls back to part 2 level B. Null is treated as 2B.
            string normalized = (conformance ?? "2B").Trim().ToUpperInvariant();
            string pdfaPart = normalized.StartsWith("1", StringComparison.Ordinal) ? "1" : "2";
            string pdfaLevel = normalized.EndsWith("A", StringComparison.Ordinal) ? "A" : "B";

            bool usedRasterFallback = false;
            PdfSharp.Pdf.PdfDocument doc;
            try
            {
                // If PDFsharp cannot open the source, the catch rebuilds the document from
                // rendered page images, and the result message notes this.
                doc = OpenImportedCopy(sourcePath);
            }
            catch
            {
                // PDFSharp still fails on a few malformed but real-world scans/fax PDFs.
                // Fallback rebuilds the document from rasterized pages.
                usedRasterFallback = true;
                doc = new PdfSharp.Pdf.PdfDocument();

                int pageCount = await PdfRenderHelper.GetPageCountAsync(sourcePath);
                // Each page is rendered at a target width of 2200; a PNG that fails to decode
                // throws, and the outer catch turns that into a failed conversion.
                for (uint i = 0; i < (uint)pageCount; i++)
                {
                    byte[] pngBytes = await PdfRenderHelper.RenderPageToPngBytesAsync(sourcePath, i, targetWidth: 2200);
                    using var bmp = SkiaSharp.SKBitmap.Decode(pngBytes)
                        ?? throw new InvalidOperationException($"Falha ao rasterizar página {i + 1} para PDF/A.");

                    var page = doc.AddPage();
                    const double a4W = 595.28;
                    // Width is fixed at 595.28 points and height follows the image's aspect ratio:
                    // a 2200x3111 render gives 595.28*3111/2200 ≈ 841.8 points. Math.Max(1, width)
                    // keeps a zero-width bitmap from dividing by zero.
                    double a4H = a4W * bmp.Height / Math.Max(1, bmp.Width);
                    page.Width = PdfSharp.Drawing.XUnit.FromPoint(a4W);
                    page.Height = PdfSharp.Drawing.XUnit.FromPoint(a4H);
                    using var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
                    // The PNG bytes are read again from memory for PDFsharp, and the image is
                    // stretched to fill the whole page.
                    using var xImg = PdfSharp.Drawing.XImage.FromStream(new MemoryStream(pngBytes));
                    gfx.DrawImage(xImg, 0, 0, a4W, a4H);
                }
            }

            // The using block disposes whichever document was produced, whether opened or rebuilt.
            using (doc)
            {
                // Metadata goes onto the in-memory document before saving, while
                // StampPdfAIdentification takes the output path, so it has to run after
                // SaveDocumentSafe has written the file.
                ApplyPdfAComplianceMetadata(doc, sourcePath, pdfaPart, pdfaLevel);

                int pageCount = doc.PageCount;
                SaveDocumentSafe(doc, sourcePath, outputPath);
                StampPdfAIdentification(outputPath, pdfaPart, pdfaLevel);
                sw.Stop();

                string suffix = usedRasterFallback ? " (reconstrução HD)" : string.Empty;
                return SuccessResult(
                    sourcePath,
                    outputPath,
                    orig,
                    sw,
                    $"PDF/A-{pdfaPart}{pdfaLevel} gerado{suffix} ({pageCount} págs): {Path.GetFileName(outputPath)}",
                    pageCount);
            }
        }
        catch (Exception ex)
        {
            return FailureResult(sourcePath, sw, "Falha ao converter para PDF/A", ex);
        }
    }

    // ---------------------------------------------------------------
    // Extract embedded images
    // ---------------------------------------------------------------

    public static Models.ConversionResult ExtractEmbeddedImages(string sourcePath, string outputDir, string baseName, bool overwrite)
    {
        var sw = Stopwatch.StartNew();
        long orig = GetFileSizeSafe(sourcePath);
        try
        {
            Directory.CreateDirectory(outputDir);
            var saved = new List<string>();
            long totalBytes = 0;

            // Images are read through PdfPig, and the image counter restarts at 1 on each page, so
            // names follow the pattern baseName_p3_img2.
            using var doc = UglyToad.PdfPig.PdfDocument.Open(sourcePath);
            foreach (var page in doc.GetPages())
            {
                int idx = 0;
                foreach (var img in page.GetImages())
                {
                    idx++;
                    string stem = $"{baseName}_p{page.Number}_img{idx}";

                    // Preferencial: PdfPig converte direto para PNG quando possível.
                    if (img.TryGetPng(out byte[]? png) && png is { Length: > 0 })
                    {
                        // The PNG that PdfPig produced is written as is.
                        string path = Converters.ImageConverter.GetUniqueFilePath(outputDir, stem, ".png", overwrite);
                        File.WriteAllBytes(path, png);
                        saved.Add(path);
                        totalBytes += png.Length;
                        continue;
                    }

                    // Fallback: usa RawBytes com detecção do formato.
                    byte[] raw = img.RawBytes.ToArray();
                    // Raw data under 8 bytes is skipped without trying detection or decoding.
                    if (raw.Length < 8) continue;

                    // When DetectImageExtension recognizes the bytes, they are written unchanged
                    // with that extension; otherwise Skia gets one attempt to decode them and
                    // re-encode them as PNG.
                    string ext = DetectImageExtension(raw);
                    if (ext is not null)
                    {
                        string path = Converters.ImageConverter.GetUniqueFilePath(outputDir, stem, ext, overwrite);
                        File.WriteAllBytes(path, raw);
                        saved.Add(path);
                        totalBytes += raw.Length;
                        continue;
                    }

                    // Última tentativa: decodificar e re-encodar via Skia em PNG.
                    using var skBmp = SkiaSharp.SKBitmap.Decode(raw);
                    // An image Skia cannot decode is skipped and not counted in the result.
                    if (skBmp is null) continue;
                    using var skImg = SkiaSharp.SKImage.FromBitmap(skBmp);
                    using var skData = skImg.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                    byte[] reencoded = skData.ToArray();
                    string outPath = Converters.ImageConverter.GetUniqueFilePath(outputDir, stem, ".png", overwrite);
                    File.WriteAllBytes(outPath, reencoded);
                    saved.Add(outPath);
                    totalBytes += reencoded.Length;
                }
            }

            sw.Stop();

            // When no image could be saved, the method returns Success = false with the same text
            // in ErrorMessage and Message, without throwing.
            if (saved.Count == 0)
            {
                return new Models.ConversionResult
                {
                    Success = false,
                    SourcePath = sourcePath,
                    OriginalSizeBytes = orig,
                    Duration = sw.Elapsed,
                    ErrorMessage = "Nenhuma imagem embutida encontrada neste PDF.",
                    Message = "Nenhuma imagem embutida encontrada neste PDF."
                };
            }

            // OutputPath names the first saved file, while OutputSizeBytes and BatchCount cover
            // every saved image.
            return new Models.ConversionResult
            {
                Success = true,
                SourcePath = sourcePath,
                OutputPath = saved[0],
                OriginalSizeBytes = orig,
                OutputSizeBytes = totalBytes,
                Duration = sw.Elapsed,
                BatchCount = saved.Count,
                Message = $"{saved.Count} imagem(ns) embutida(s) extraída(s)!"
            };
        }
        catch (Exception ex)
        {
            return FailureResult(sourcePath, sw, "Falha ao extrair imagens do PDF", ex);
        }
    }

    // ---------------------------------------------------------------
    // Repair PDF (remove corrompidos) e achatar/Flatten (converte cada página para imagem)
    // ---------------------------------------------------------------

    public static async Task<Models.ConversionResult> RepairAndFlattenPdfAsync(string sourcePath, string outputPath, bool flattenToRaster = false)
    {
        var sw = Stopwatch.StartNew();
        long orig = GetFileSizeSafe(sourcePath);
        try
        {
            // Without flattening, the document is reopened and saved with content-stream
            // compression on, and this synchronous PDFsharp work runs through Task.Run so the
            // awaiting caller is not blocked.
            if (!flattenToRaster)
            {
                // Reparar e Otimizar (regrava o documento com compressão)
                await Task.Run(() =>
                {
                    using var doc = OpenImportedCopy(sourcePath);
                    doc.Options.CompressContentStreams = true;
                    doc.Options.NoCompression = false;
                    SaveDocumentSafe(doc, sourcePath, outputPath);
                });

                sw.Stop();
                return SuccessResult(sourcePath, outputPath, orig, sw, $"Estrutura do PDF reparada e otimizada: {Path.GetFileName(outputPath)}", 1);
            }

            // Achatar / Flatten (rasteriza todas as páginas como imagem PNG, removendo anotações e links)
            using var srcDoc = PdfSharp.Pdf.IO.PdfReader.Open(sourcePath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            // Flattening builds a new document whose pages hold only images, so annotations, links
            // and selectable text from the source are not carried over.
            using var flatDoc = new PdfSharp.Pdf.PdfDocument();
            flatDoc.Options.CompressContentStreams = true;
            flatDoc.Options.NoCompression = false;

            CopyBasicInfo(srcDoc, flatDoc);
            for (int i = 0; i < srcDoc.PageCount; i++)
            {
                // Each page is rendered at a target width of 1800, and the new page takes its
                // point size from GetVisualPageSize of the matching source page, so the image is
                // stretched to the source page's visible dimensions.
                byte[] pngBytes = await PdfRenderHelper.RenderPageToPngBytesAsync(sourcePath, (uint)i, targetWidth: 1800);
                var newPage = flatDoc.AddPage();
                var (pageW, pageH) = GetVisualPageSize(srcDoc.Pages[i]);
                newPage.Width = XUnit.FromPoint(pageW);
                newPage.Height = XUnit.FromPoint(pageH);
                using var gfx = XGraphics.FromPdfPage(newPage);
                using var xImg = XImage.FromStream(new System.IO.MemoryStream(pngBytes));
                gfx.DrawImage(xImg, 0, 0, pageW, pageH);
            }

            int totalPages = flatDoc.PageCount;
            SaveDocumentSafe(flatDoc, sourcePath, outputPath);
            sw.Stop();

            return SuccessResult(sourcePath, outputPath, orig, sw, $"PDF achatado (Flatten) ({totalPages} págs): {Path.GetFileName(outputPath)}", totalPages);
        }
        catch (Exception ex)
        {
            return FailureResult(sourcePath, sw, "Falha ao reparar/achatar PDF", ex);
        }
    }
}
