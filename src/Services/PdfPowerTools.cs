/*
 * Applies page-level edits to PDF files and reports each outcome as a ConversionResult: page
 * numbers, watermarks, password protection and removal, a visual signature stamp, raster redaction
 * and offline OCR export. Apart from password generation and saving, each working method follows
 * one shape: it starts a stopwatch and records the source size, opens the document, changes or
 * rebuilds pages, saves, and returns SuccessResult, or FailureResult with a Portuguese message
 * when anything throws. The drawing tools open the file with OpenImportedCopy and lay out against
 * the sizes returned by BeginVisualPageDraw. The password tools open with PdfReader and save
 * through SaveModernDocumentSafe. Redaction and OCR rasterize pages through PdfRenderHelper and
 * edit the bitmaps with SkiaSharp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using TaldeBex.Models;
using WinRT;

namespace TaldeBex.Services;

public static partial class PdfPowerTools
{
    // ------------------------------------------------------------------ PAGE NUMBERS

    public static ConversionResult AddPageNumbers(string sourcePath, string outputPath,
                                                  PageNumberOptions? options = null)
    {
        // A null options object falls back to the defaults, so callers may pass nothing.
        options ??= new PageNumberOptions();
        var sw = Stopwatch.StartNew();
        // The size is read before anything is written, so SuccessResult gets the input size even
        // when the output replaces the source.
        long origSize = GetFileSizeSafe(sourcePath);
        try
        {
            using var document = OpenImportedCopy(sourcePath);
            int pages = document.PageCount;
            // Font size and margin are clamped to fixed point ranges: a FontSize of 100 draws at
            // 72, and a MarginPt of 0 becomes 4.
            double fontSize = Math.Clamp(options.FontSize, 6, 72);
            double margin   = Math.Clamp(options.MarginPt, 4, 180);
            var font = new XFont("Arial", fontSize, XFontStyleEx.Regular, UnicodeFontOpts);
            var brush = new XSolidBrush(ParseXColor(options.HexColor, null));
            // Any position not listed, BottomCenter included, maps to bottom-centre alignment.
            var format = options.Position switch
            {
                PageNumberPosition.BottomLeft  => XStringFormats.BottomLeft,
                PageNumberPosition.BottomRight => XStringFormats.BottomRight,
                PageNumberPosition.TopLeft     => XStringFormats.TopLeft,
                PageNumberPosition.TopCenter   => XStringFormats.TopCenter,
                PageNumberPosition.TopRight    => XStringFormats.TopRight,
                _                              => XStringFormats.BottomCenter
            };
            for (int i = 0; i < pages; i++)
            {
                var page = document.Pages[i];
                // Numbering starts at StartNumber rather than 1, so StartNumber 5 on a 3-page file
                // gives 5, 6 and 7, while the total passed to the formatter stays 3.
                int number = options.StartNumber + i;
                string label = FormatPageLabel(options.Format, number, pages);
                using var gfx = XGraphics.FromPdfPage(page);
                // Layout uses the width and height returned here, not the raw page box.
                var (pw, ph) = BeginVisualPageDraw(gfx, page);
                // The label is aligned inside a box inset by the margin on every side, and each
                // side of the box is at least 20 pt: a 300 pt wide page with a 180 pt margin gives
                // 300 - 360 = -60, which is floored to 20.
                var rect = new XRect(margin, margin, Math.Max(20, pw - 2 * margin),
                                                     Math.Max(20, ph - 2 * margin));
                // The chosen format pins the label to that corner or edge of the inset box.
                gfx.DrawString(label, font, brush, rect, format);
            }
            SaveDocumentSafe(document, sourcePath, outputPath);
            sw.Stop();
            return SuccessResult(sourcePath, outputPath, origSize, sw,
                $"Numeração adicionada ({pages} págs): {Path.GetFileName(outputPath)}",
                outputPages: pages);
        }
        catch (Exception ex)
        {
            return FailureResult(sourcePath, sw, "Falha ao numerar páginas", ex);
        }
    }

    // ------------------------------------------------------------------ WATERMARK

    public static ConversionResult AddWatermark(string sourcePath, string outputPath,
                                                WatermarkOptions? options = null)
    {
        options ??= new WatermarkOptions();
        var sw = Stopwatch.StartNew();
        long origSize = GetFileSizeSafe(sourcePath);
        try
        {
            using var document = OpenImportedCopy(sourcePath);

            // Apply opacity to the image once (if any) — drawn per page.
            byte[]? imageBytesEffective = options.ImageBytes is { Length: > 0 }
                ? ApplyOpacityToImagePng(options.ImageBytes, options.Opacity)
                : null;
            // The text path gets its opacity through the brush colour, while an image gets it
            // baked into its PNG bytes before the loop.
            var brush = new XSolidBrush(ParseXColor(options.HexColor, options.Opacity));
            // Watermark text is bold, with its size clamped to 8–200 pt.
            double fontSize = Math.Clamp(options.FontSize, 8, 200);
            var font = new XFont("Arial", fontSize, XFontStyleEx.Bold, UnicodeFontOpts);
            // Blank or whitespace-only text falls back to the built-in default.
            string text = string.IsNullOrWhiteSpace(options.Text) ? "CONFIDENCIAL" : options.Text;

            for (int i = 0; i < document.PageCount; i++)
            {
                var page = document.Pages[i];
                using var gfx = XGraphics.FromPdfPage(page);
                var (width, height) = BeginVisualPageDraw(gfx, page);
                // Saving the graphics state first lets Restore undo the translate and rotate
                // before the next step.
                var save = gfx.Save();
                // Moving the origin to the page centre makes the rotation pivot there, and
                // anything drawn around (0,0) ends up centred.
                gfx.TranslateTransform(width / 2.0, height / 2.0);
                gfx.RotateTransform(options.RotationDeg);
                if (imageBytesEffective != null)
                {
                    using var ms = new MemoryStream(imageBytesEffective);
                    using var image = XImage.FromStream(ms);
                    // The image must fit a square whose side is 55% of the shorter page side. On a
                    // 600 × 800 pt page maxSide is 330; a 1000 × 500 px image gets scale min(0.33,
                    // 0.66) = 0.33 and is drawn at 330 × 165.
                    double maxSide = Math.Min(width, height) * 0.55;
                    // Math.Max(1, …) keeps a zero pixel dimension from dividing by zero.
                    double scale = Math.Min(maxSide / Math.Max(1, image.PixelWidth),
                                            maxSide / Math.Max(1, image.PixelHeight));
                    double drawW = image.PixelWidth * scale;
                    double drawH = image.PixelHeight * scale;
                    // Offsetting by half the drawn size centres the image on the rotated origin.
                    gfx.DrawImage(image, -drawW / 2.0, -drawH / 2.0, drawW, drawH);
                }
                else
                {
                    // Center alignment around the origin centres the text on the page before
                    // rotation takes effect.
                    gfx.DrawString(text, font, brush, new XPoint(0, 0), XStringFormats.Center);
                }
                gfx.Restore(save);
            }
            // The page count is read before saving, for the result message.
            int pages = document.PageCount;
            SaveDocumentSafe(document, sourcePath, outputPath);
            sw.Stop();
            return SuccessResult(sourcePath, outputPath, origSize, sw,
                "Marca d'água aplicada: " + Path.GetFileName(outputPath),
                outputPages: pages);
        }
        catch (Exception ex)
        {
            return FailureResult(sourcePath, sw, "Falha ao aplicar marca d'água", ex);
        }
    }

    // ------------------------------------------------------------------ PROTECT / UNLOCK

    /// <summary>
    /// Encrypt with AES-256 (security handler V5).
    /// </summary>
    public static ConversionResult ProtectPdf(string sourcePath, string outputPath,
                                              string userPassword,
                                              string? ownerPassword = null,
                                              bool allowPrint = true,
                                              bool allowCopy = false)
    {
        var sw = Stopwatch.StartNew();
        long origSize = GetFileSizeSafe(sourcePath);
        try
        {
            // An empty opening password is turned into an exception, so it reaches FailureResult
            // with this message.
            if (string.IsNullOrEmpty(userPassword))
                throw new ArgumentException("Informe uma senha de abertura para proteger o PDF.");
            // Modify mode is used because the encryption is applied to this document itself rather
            // than to imported pages.
            using var document = PdfReader.Open(sourcePath,
                                                 PdfDocumentOpenMode.Modify,
                                                 options: null);
            var sec = document.SecuritySettings;
            sec.UserPassword = userPassword;
            // A blank owner password is replaced by a random 32-character one that is never
            // returned, so this call gives the caller no owner password.
            sec.OwnerPassword = string.IsNullOrWhiteSpace(ownerPassword)
                ? GenerateRandomPassword(32) : ownerPassword;
            // The print flag drives both normal and full-quality printing and the copy flag drives
            // content extraction, while modifying, annotating, assembling and form filling are
            // always denied.
            sec.PermitPrint = allowPrint;
            sec.PermitFullQualityPrint = allowPrint;
            sec.PermitExtractContent = allowCopy;
            sec.PermitModifyDocument = false;
            sec.PermitAnnotations = false;
            sec.PermitAssembleDocument = false;
            sec.PermitFormsFill = false;
            // Encryption is configured after the permissions, and encryptMetadata also encrypts
            // the document metadata.
            document.SecurityHandler.SetEncryptionToV5(encryptMetadata: true);
            int pages = document.PageCount;
            // The document is saved through SaveModernDocumentSafe, not SaveDocumentSafe.
            SaveModernDocumentSafe(document, sourcePath, outputPath);
            sw.Stop();
            return SuccessResult(sourcePath, outputPath, origSize, sw,
                "PDF protegido com senha (AES-256): " + Path.GetFileName(outputPath),
                outputPages: pages);
        }
        catch (Exception ex)
        {
            return FailureResult(sourcePath, sw, "Falha ao proteger PDF", ex);
        }
    }

    /// <summary>
    /// Remove a senha de abertura reescrevendo o PDF sem criptografia.
    /// </summary>
    public static ConversionResult UnlockPdf(string sourcePath, string outputPath,
                                             string password)
    {
        var sw = Stopwatch.StartNew();
        long origSize = GetFileSizeSafe(sourcePath);
        try
        {
            // Abrir com a senha fornecida.
            using var input = PdfReader.Open(sourcePath, password, PdfDocumentOpenMode.Import);
            // A fresh document carries none of the source's security settings, so pages imported
            // into it are written without the opening password.
            using var output = new PdfDocument();
            for (int i = 0; i < input.PageCount; i++)
                output.AddPage(input.Pages[i]);
            // Preserva informações de metadados conhecidas.
            output.Info.Title = input.Info.Title;
            // Only Title, Author, Subject and Keywords are carried over, and other Info entries
            // are dropped.
            output.Info.Author = input.Info.Author;
            output.Info.Subject = input.Info.Subject;
            output.Info.Keywords = input.Info.Keywords;
            int pages = output.PageCount;
            SaveModernDocumentSafe(output, sourcePath, outputPath);
            sw.Stop();
            return SuccessResult(sourcePath, outputPath, origSize, sw,
                "Senha removida do PDF: " + Path.GetFileName(outputPath),
                outputPages: pages);
        }
        catch (Exception ex)
        {
            // A wrong password and any other failure produce this same message.
            return FailureResult(sourcePath, sw,
                "Senha atual incorreta ou falha ao remover senha do PDF", ex);
        }
    }

    /// <summary>Generate a strong cryptographically-random password.</summary>
    public static string GenerateRandomPassword(int length = 16)
    {
        // Length is clamped to 8–128, so the default 16 and the 32 used by ProtectPdf pass
        // unchanged, while 4 becomes 8.
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789"; // no I/l/O/0
        var buffer = new char[Math.Clamp(length, 8, 128)];
        for (int i = 0; i < buffer.Length; i++)
            buffer[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        return new string(buffer);
    }
    
    /// <summary>
    /// Writes a document to outputPath, creating the target folder, and handles the case where the
    /// output path is also the source path.
    /// </summary>
    static void SaveModernDocumentSafe(PdfDocument doc, string sourcePath, string outputPath)
    {
        // The path is made absolute before taking its directory, so a bare file name resolves
        // against the current directory.
        var dir = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Paths that differ only in letter case count as the same file.
        if (!string.Equals(Path.GetFullPath(sourcePath),
                           Path.GetFullPath(outputPath),
                           StringComparison.OrdinalIgnoreCase))
        {
            // Different files — direct save
            doc.Save(outputPath);
            return;
        }
        // Same file — atomic swap via temp
        string tmp = outputPath + ".tmp";
        // The document is written to a sibling file ("a.pdf" becomes "a.pdf.tmp"), and moving it
        // with overwrite then replaces the source.
        doc.Save(tmp);
        File.Move(tmp, outputPath, overwrite: true);
    }

    // ------------------------------------------------------------------ SIGN / INITIAL

    public static ConversionResult SignPdf(string sourcePath, string outputPath,
                                           byte[] signaturePngBytes,
                                           int pageIndex, // -1 = every page
                                           double normX, double normY, double normWidth,
                                           string? signerCaption = null)
    {
        var sw = Stopwatch.StartNew();
        long origSize = GetFileSizeSafe(sourcePath);
        try
        {
            // A null or empty image is rejected before any PDF work starts.
            if (signaturePngBytes == null || signaturePngBytes.Length == 0)
                throw new ArgumentException("A imagem da assinatura está vazia.");

            // Decoding checks that the bytes are an image and supplies the pixel size, and it
            // throws if they can't be decoded.
            using var bmp = SkiaSharp.SKBitmap.Decode(signaturePngBytes)
                ?? throw new InvalidOperationException("Não foi possível decodificar a assinatura PNG.");
            // The aspect ratio is height over width, taken from the first decode, so a 400 × 100
            // px signature gives 0.25. Math.Max guards against zero width.
            double aspect = (double)bmp.Height / Math.Max(1, bmp.Width);
            // The bytes drawn on the pages are the ones returned by ToTrustedPng, not the caller's
            // input.
            signaturePngBytes = ToTrustedPng(signaturePngBytes);

            using var document = OpenImportedCopy(sourcePath);
            // Position and width are fractions of the visual page: the origin is kept at or below
            // 96%, and the width stays within 4–95%.
            double localX = Math.Clamp(normX,  0.0, 0.96);
            double localY = Math.Clamp(normY,  0.0, 0.96);
            double localW = Math.Clamp(normWidth, 0.04, 0.95);

            var captionFont = new XFont("Arial", 7.5, XFontStyleEx.Regular, UnicodeFontOpts);
            var captionBrush = new XSolidBrush(ParseXColor("#475569", null));

            // A negative pageIndex stamps every page. Otherwise the index is clamped to the last
            // page, so index 25 in a 10-page file stamps page index 9.
            int firstPage = pageIndex < 0 ? 0 : Math.Clamp(pageIndex, 0, Math.Max(0, document.PageCount - 1));
            int lastPage  = pageIndex < 0 ? document.PageCount - 1 : firstPage;

            for (int i = firstPage; i <= lastPage; i++)
            {
                var page = document.Pages[i];
                using var gfx = XGraphics.FromPdfPage(page);
                var (pw, ph) = BeginVisualPageDraw(gfx, page);
                // On a 595 pt wide page with localW 0.25, drawW is 148.75 and drawH is 37.19
                // (aspect 0.25). With normX 0.9, x would be 535.5, but it is capped at 595 -
                // 148.75 = 446.25, so the image stays on the page.
                double drawW = pw * localW;
                double drawH = drawW * aspect;
                double x = Math.Min(pw * localX, Math.Max(0, pw - drawW));
                double y = Math.Min(ph * localY, Math.Max(0, ph - drawH));
                // Each page gets its own stream and XImage from the same bytes.
                using var ms = new MemoryStream(signaturePngBytes);
                using var image = XImage.FromStream(ms);
                gfx.DrawImage(image, x, y, drawW, drawH);
                if (!string.IsNullOrWhiteSpace(signerCaption))
                {
                    // The caption sits 2 pt below the image but no lower than 12 pt above the page
                    // bottom, in a box at least 140 pt wide.
                    gfx.DrawString(signerCaption, captionFont, captionBrush,
                        new XRect(x, Math.Min(ph - 12, y + drawH + 2), Math.Max(drawW, 140), 14),
                        XStringFormats.TopLeft);
                }
            }
            int pages = document.PageCount;
            SaveDocumentSafe(document, sourcePath, outputPath);
            sw.Stop();
            return SuccessResult(sourcePath, outputPath, origSize, sw,
                "Rubrica visual aplicada (não é assinatura digital): " + Path.GetFileName(outputPath),
                outputPages: pages);
        }
        catch (Exception ex)
        {
            return FailureResult(sourcePath, sw, "Falha ao assinar PDF", ex);
        }
    }

    // ------------------------------------------------------------------ REDACT (permanent)

    /// <summary>
    /// Permanent visual redaction: each page that has redaction rects is rasterized, the
    /// rects are painted over the bitmap and the page is replaced by that image (PNG), so
    /// the original content under the rects is not kept. Other pages are copied as-is.
    /// </summary>
    public static async Task<ConversionResult> RedactPdfAsync(string sourcePath, string outputPath,
                                                              IReadOnlyList<PdfRedactionRect> redactions)
    {
        var sw = Stopwatch.StartNew();
        long origSize = GetFileSizeSafe(sourcePath);
        try
        {
            // A null list counts as empty. Grouping by page index means each page is rendered
            // once, however many rects it has.
            var byPage = (redactions ?? Array.Empty<PdfRedactionRect>())
                         .GroupBy(r => r.PageIndex)
                         .ToDictionary(g => g.Key, g => g.ToList());

            // Import mode lets the source pages be added to the new output document.
            using var srcDoc = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Import);
            using var outDoc = new PdfDocument();
            CopyBasicInfo(srcDoc, outDoc);

            // Redacted pages are rasterized 2000 px wide.
            const uint rasterWidthPx = 2000;
            for (int i = 0; i < srcDoc.PageCount; i++)
            {
                // A page index with no rects is copied untouched.
                if (!byPage.TryGetValue(i, out var pageRects) || pageRects.Count == 0)
                {
                    // No redaction on this page — copy as-is (preserves native text).
                    outDoc.AddPage(srcDoc.Pages[i]);
                    continue;
                }
                // Pages are rendered from the file path by index, 2000 px wide, not from srcDoc.
                var pngBytes = await PdfRenderHelper.RenderPageToPngBytesAsync(sourcePath, (uint)i, rasterWidthPx);
                using (var skBmp = SkiaSharp.SKBitmap.Decode(pngBytes)
                                       ?? throw new InvalidOperationException($"Falha ao rasterizar página {i + 1} para censura."))
                {
                    // The rects are painted in list order by ApplyRedactionRectToBitmap.
                    using (var canvas = new SkiaSharp.SKCanvas(skBmp))
                    {
                        foreach (var r in pageRects)
                            ApplyRedactionRectToBitmap(skBmp, canvas, r);
                        // canvas disposal flushes its commands to the backing bitmap
                    }
                    // The snapshot is taken only after the canvas scope has closed.
                    using var snapshot = SkiaSharp.SKImage.FromBitmap(skBmp);
                    using var data = snapshot.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                    // The bitmap is encoded as PNG, so the redacted page is lossless; the rects
                    // burned into the pixels are all that remains of the covered content.
                    byte[] redactedPngBytes = data.ToArray();

                    // A new blank page takes the original's place, sized to the source page's
                    // visual dimensions from GetVisualPageSize.
                    var pdfPage = outDoc.AddPage();
                    var (visualWidth, visualHeight) = GetVisualPageSize(srcDoc.Pages[i]);
                    pdfPage.Width  = XUnit.FromPoint(visualWidth);
                    pdfPage.Height = XUnit.FromPoint(visualHeight);
                    using var gfx = XGraphics.FromPdfPage(pdfPage);
                    using var embedded = XImage.FromStream(new MemoryStream(redactedPngBytes));
                    // The image is stretched over the whole page, so this page no longer has
                    // selectable text.
                    gfx.DrawImage(embedded, 0, 0, visualWidth, visualHeight);
                }
            }

            int pages = outDoc.PageCount;
            SaveDocumentSafe(outDoc, sourcePath, outputPath);
            sw.Stop();
            // The count is the number of distinct page indexes in the input rects.
            int redactedPages = byPage.Count;
            return SuccessResult(sourcePath, outputPath, origSize, sw,
                $"Censura permanente aplicada ({redactedPages} pág(s) rasterizada(s)): {Path.GetFileName(outputPath)}",
                outputPages: pages);
        }
        catch (Exception ex)
        {
            return FailureResult(sourcePath, sw, "Falha ao censurar PDF", ex);
        }
    }

    // ------------------------------------------------------------------ OCR (offline Windows.Media.Ocr)

    /// <summary>
    /// Extract text from scanned PDF (or any image-only document) via native offline
    /// Windows OCR into a searchable PDF (overlay mode).
    /// </summary>
    public static Task<ConversionResult> OcrPdfAsync(string sourcePath, string outputPath)
        => OcrPdfAsync(sourcePath, outputPath, PdfOcrMode.SelectableOverlay);

    /// <summary>
    /// Extract text from scanned PDF (or any image-only document) via native offline
    /// Windows OCR into a searchable PDF using the given mode.
    /// </summary>
    public static Task<ConversionResult> OcrPdfAsync(string sourcePath, string outputPath, PdfOcrMode mode)
        => OcrPdfAsync(sourcePath, outputPath, ".pdf", mode);

    /// <summary>
    /// Format-aware OCR entry point. <paramref name="targetFormat"/> accepts: ".pdf", ".txt", ".md", ".docx".
    /// Native offline recognition via <c>Windows.Media.Ocr</c>.
    /// </summary>
    public static async Task<ConversionResult> OcrPdfAsync(string sourcePath, string outputPath,
                                                           string targetFormat,
                                                           PdfOcrMode mode = PdfOcrMode.SelectableOverlay)
    {
        var sw = Stopwatch.StartNew();
        long origSize = GetFileSizeSafe(sourcePath);
        try
        {
            // The format is normalised to a lowercase dotted extension: blank gives ".pdf", "TXT"
            // gives ".txt", and ".DOCX" gives ".docx".
            string ext = string.IsNullOrWhiteSpace(targetFormat)
                ? ".pdf"
                : (targetFormat.StartsWith('.') ? targetFormat.ToLowerInvariant()
                                                : "." + targetFormat.ToLowerInvariant());

            // One engine is created and reused for every page.
            var engine = CreateOcrEngine();
            // The page count comes from the same renderer that rasterizes the pages, so the loop
            // indexes match.
            int pageCount = await PdfRenderHelper.GetPageCountAsync(sourcePath);

            // Block 1: Extract recognized lines for each page
            var pageResults = new List<(byte[] pngBytes, int width, int height, List<OcrLineData> lines, string fullText)>(pageCount);
            // PDF output renders 2200 px wide because the image becomes the visible page;
            // text-only formats use 1800 px, which costs less to run through OCR.
            uint renderWidthPx = (uint)(ext == ".pdf" ? 2200 : 1800);
            // Pages are rendered and recognised one at a time, with each step awaited before the
            // next.
            for (uint pageIndex = 0; pageIndex < (uint)pageCount; pageIndex++)
            {
                var pngBytes = await PdfRenderHelper.RenderPageToPngBytesAsync(
                    sourcePath, pageIndex, renderWidthPx);
                
                // Pre-process for clean-scan mode if target is PDF
                if (ext == ".pdf" && mode == PdfOcrMode.CleanScanSelectable)
                {
                    // Clean-scan enhancement runs only for PDF output, and if decoding fails the
                    // unmodified render is kept.
                    using (var bmp = SkiaSharp.SKBitmap.Decode(pngBytes))
                    {
                        if (bmp != null)
                        {
                            // The enhanced bitmap replaces pngBytes, so recognition and any later
                            // PDF writing both use the cleaned image.
                            using var enhancedBmp = EnhanceScannedDocumentBitmap(bmp);
                            using var snapshot = SkiaSharp.SKImage.FromBitmap(enhancedBmp);
                            using var data = snapshot.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                            pngBytes = data.ToArray();
                        }
                    }
                }

                // Each page result holds the image bytes, its pixel size, the recognised lines and
                // the full text.
                pageResults.Add(await RecognizePngAsync(engine, pngBytes));
            }

            // Block 2: Write to output in requested format
            string titleSafe = Path.GetFileNameWithoutExtension(sourcePath);
            // An unknown format reaches the default branch only after all pages have been through
            // OCR.
            switch (ext)
            {
                case ".txt":
                {
                    // Plain UTF-8 text, one recognized line per line.
                    var sb = new StringBuilder();
                    for (int p = 0; p < pageResults.Count; p++)
                    {
                        // Page headers appear only when there is more than one page.
                        if (pageResults.Count > 1) sb.AppendLine($"=== Página {p + 1} ===");
                        foreach (var line in pageResults[p].lines) sb.AppendLine(line.Text);
                        sb.AppendLine();
                    }
                    File.WriteAllText(outputPath, sb.ToString(), Encoding.UTF8);
                    break;
                }
                case ".md":
                {
                    var sb = new StringBuilder();
                    // The heading is the source file name, and each page gets its own subheading.
                    sb.AppendLine($"# {titleSafe}");
                    sb.AppendLine();
                    for (int p = 0; p < pageResults.Count; p++)
                    {
                        sb.AppendLine($"## Página {p + 1}");
                        sb.AppendLine();
                        foreach (var line in pageResults[p].lines)
                        {
                            sb.AppendLine(line.Text);
                            // A blank line after each recognised line makes every line its own
                            // Markdown paragraph.
                            sb.AppendLine();
                        }
                    }
                    File.WriteAllText(outputPath, sb.ToString(), Encoding.UTF8);
                    break;
                }
                case ".docx":
                {
                    // Word output is built by WriteOcrDocx from the same page results.
                    WriteOcrDocx(pageResults, outputPath, titleSafe);
                    break;
                }
                case ".pdf":
                {
                    // VectorReconstruct uses its own writer, while SelectableOverlay and
                    // CleanScanSelectable both go through WriteSearchableOcrPdf.
                    if (mode == PdfOcrMode.VectorReconstruct)
                    {
                        WriteVectorReconstructedOcrPdf(sourcePath, pageResults, outputPath);
                    }
                    else
                    {
                        WriteSearchableOcrPdf(sourcePath, pageResults, outputPath);
                    }
                    break;
                }
                default:
                {
                    // The exception is thrown inside the try, so it becomes a FailureResult.
                    throw new NotSupportedException($"Formato de saída OCR '{ext}' não suportado.");
                }
            }

            sw.Stop();
            // The word total adds up the Words of every recognised line on every page.
            int totalWords = pageResults.Sum(p => p.lines.Sum(l => l.Words.Count));
            // A mode tag is added to the message only for PDF output.
            string label = ext == ".pdf" 
                ? (mode == PdfOcrMode.CleanScanSelectable ? " [Scan Limpo]" : mode == PdfOcrMode.VectorReconstruct ? " [Vetorial]" : " [Overlay]")
                : string.Empty;
            return SuccessResult(sourcePath, outputPath, origSize, sw,
                $"OCR{label} concluído ({pageCount} págs, {totalWords} palavras): {Path.GetFileName(outputPath)}",
                outputPages: pageCount);
        }
        catch (Exception ex)
        {
            return FailureResult(sourcePath, sw, "Falha no OCR offline", ex);
        }
    }
}
