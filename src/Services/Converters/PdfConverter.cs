/*
 * Converts a PDF into images, a PPTX deck, XLSX/ODS workbooks, CSV, EPUB, TXT, Markdown, HTML or
 * DOCX, and runs single-file PDF tools such as split, metadata stripping, compression, OCR,
 * protection and signing. ConvertAsync is the entry point. Tool slices go to ExecutePdfToolAsync,
 * and image and PPTX targets go through the page renderers. The remaining targets share one list
 * of ExtractedPage objects, built by structured extraction and rebuilt from rich extraction for
 * text formats when it holds no lines. ConvertAsync and MergePdfFiles catch exceptions and return
 * a failed ConversionResult. The other paths let exceptions reach their caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Drawing;
using SkiaSharp;
using System.Linq;
using static TaldeBex.Services.PdfRenderHelper;
using TaldeBex.Models;

namespace TaldeBex.Services.Converters
{
    /// <summary>
    /// Has no fields, so each call depends only on its arguments and the static helpers it calls.
    /// </summary>
    public class PdfConverter : IFileConverter
    {
        /// <summary>
        /// The category test runs first; only when the category is not Pdf is the extension
        /// compared, ignoring case, so "x.PDF" matches.
        /// </summary>
        public bool CanHandle(string extension, FileCategory category) =>
            category == FileCategory.Pdf ||
            extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase);

        public async Task<ConversionResult> ConvertAsync(string sourcePath, WheelSlice targetSlice, UserSettings settings)
        {
            // Started before any work so Duration covers directory resolution too; the tool path
            // receives this same instance and stops it itself where it builds its own result.
            var sw = Stopwatch.StartNew();
            // Read outside the try block, so a missing source file throws out of ConvertAsync
            // rather than becoming a failed result.
            var originalSize = new FileInfo(sourcePath).Length;

            try
            {
                var dir = ImageConverter.ResolveOutputDir(sourcePath, settings);
                var baseName = Path.GetFileNameWithoutExtension(sourcePath);

                // A Tool slice skips all extension handling; the slice Id alone picks the
                // operation.
                if (targetSlice.Type == SliceType.Tool)
                    return await ExecutePdfToolAsync(sourcePath, targetSlice.Id, dir, baseName, originalSize, sw, settings);

                // Normalizes the target so "PNG", ".Png" and "png" all become ".png" before the
                // comparisons below.
                var targetExt = targetSlice.TargetExtension.StartsWith(".")
                    ? targetSlice.TargetExtension.ToLowerInvariant()
                    : "." + targetSlice.TargetExtension.ToLowerInvariant();

                // Every page becomes its own image file at a target width of 1800; ".jpeg" is
                // handled together with ".jpg", and the JPEG quality setting is passed even for
                // PNG output.
                if (targetExt is ".png" or ".jpg" or ".jpeg")
                {
                    var imgs = await RenderAllPagesToImagesAsync(sourcePath, dir, baseName,
                        targetExt, settings.JpegQuality, settings.OverwriteExisting, 1800u);
                    sw.Stop();
                    // OutputSizeBytes sums all rendered files, but OutputPath holds only the first
                    // one, or an empty string when nothing was rendered, in which case Success is
                    // false.
                    var totalSize = imgs.Sum(p => new FileInfo(p).Length);
                    var firstImg = imgs.FirstOrDefault() ?? string.Empty;
                    return new ConversionResult
                    {
                        Success = imgs.Count > 0, SourcePath = sourcePath,
                        OutputPath = firstImg,
                        OriginalSizeBytes = originalSize, OutputSizeBytes = totalSize,
                        Duration = sw.Elapsed, BatchCount = imgs.Count,
                        Message = imgs.Count == 1
                            ? $"PDF renderizado para {Path.GetFileName(firstImg)}"
                            : $"PDF renderizado em {imgs.Count} imagens ({targetExt.TrimStart('.').ToUpperInvariant()})"
                    };
                }

                if (targetExt == ".pptx")
                {
                    // The output path is reserved before rendering, so the file name is settled
                    // before any page work starts.
                    var outPptx = ImageConverter.GetUniqueFilePath(dir, baseName, ".pptx", settings.OverwriteExisting);
                    // Pages are kept as in-memory PNG buffers at width 1600 instead of files; each
                    // buffer becomes one slide, so BatchCount equals the page count.
                    var pagePngs = await RenderAllPagesToPngBuffersAsync(sourcePath, targetWidth: 1600u);
                    await Task.Run(() => PresentationConverter.BuildPptxFromSlidePngs(pagePngs, outPptx));
                    sw.Stop();
                    return new ConversionResult
                    {
                        Success = true, SourcePath = sourcePath, OutputPath = outPptx,
                        OriginalSizeBytes = originalSize,
                        OutputSizeBytes = new FileInfo(outPptx).Length,
                        Duration = sw.Elapsed, BatchCount = pagePngs.Count,
                        Message = $"PDF convertido em {pagePngs.Count} slides: {Path.GetFileName(outPptx)}"
                    };
                }

                // Holds the shared page model that the spreadsheet, CSV, EPUB and text writers
                // read from Lines and Rows.
                List<ExtractedPage> extractedPages;
                if (targetExt == ".docx")
                {
                    // DOCX output reads rich pages itself in the switch below, so structured
                    // extraction is skipped and the list stays empty.
                    extractedPages = new List<ExtractedPage>();
                }
                else
                {
                    extractedPages = await Task.Run(() => ExtractStructuredPages(sourcePath));
                }

                // Only the text-like formats get this fallback; CSV, XLSX and ODS keep whatever
                // structured extraction returned, even if it is empty.
                if (targetExt is ".txt" or ".md" or ".html" or ".epub")
                {
                    // Triggers when there are no pages or every page has zero lines; if rich
                    // extraction also finds nothing, the empty structured result is kept.
                    if (extractedPages.Count == 0 || extractedPages.All(p => p.Lines.Count == 0))
                    {
                        var richPages = await Task.Run(() => ExtractRichPages(sourcePath, true));
                        if (richPages.Count > 0)
                            extractedPages = ConvertRichPagesToExtractedPages(richPages);
                    }
                }

                // All file writing runs on the thread pool; the awaited task rethrows any
                // exception into the catch block below.
                return await Task.Run(() =>
                {
                    var outPath = ImageConverter.GetUniqueFilePath(dir, baseName, targetExt, settings.OverwriteExisting);

                    switch (targetExt)
                    {
                        case ".docx":
                            // The DOCX path ignores extractedPages and builds a rich document from
                            // freshly extracted rich pages, named after the source file.
                            var richPages = ExtractRichPages(sourcePath, true);
                            var doc = RichMarkupParser.FromExtractedPdfPages(richPages, baseName);
                            RichMarkupParser.WriteRichDocx(doc, outPath);
                            break;
                        case ".xlsx":
                            // The table engine is tried first; when it reports false, the per-page
                            // rows are written as one tab per page instead.
                            if (!TryExportXlsxWithTableEngine(sourcePath, outPath))
                            {
                                ExportPagesToMultiTabSpreadsheet(extractedPages, outPath, false);
                            }
                            break;
                        case ".ods":
                            // ODS always uses the simple per-page tab export and never the table
                            // engine.
                            ExportPagesToMultiTabSpreadsheet(extractedPages, outPath, true);
                            break;
                        case ".csv":
                            ExportToCsv(extractedPages, outPath);
                            break;
                        case ".epub":
                            ExportToEpub(extractedPages, outPath, baseName);
                            break;
                        case ".txt":
                            File.WriteAllText(outPath, FlattenText(extractedPages, baseName), Encoding.UTF8);
                            break;
                        case ".md":
                            File.WriteAllText(outPath, BuildMarkdown(extractedPages, baseName), Encoding.UTF8);
                            break;
                        case ".html":
                            File.WriteAllText(outPath, BuildHtml(extractedPages, baseName), Encoding.UTF8);
                            break;
                        default:
                            // Reached only for an unsupported extension; the exception becomes a
                            // failed result through the outer catch.
                            throw new NotSupportedException($"Conversão de PDF para {targetExt} não suportada.");
                    }

                    sw.Stop();
                    // The suffix applies only to XLSX or ODS with more than one extracted page and
                    // counts extractedPages, not the table engine's grids; e.g. 3 pages give " (3
                    // páginas → 3 abas)".
                    var extra = targetExt is ".xlsx" or ".ods" && extractedPages.Count > 1
                        ? $" ({extractedPages.Count} páginas → {extractedPages.Count} abas)"
                        : string.Empty;
                    return new ConversionResult
                    {
                        Success = true, SourcePath = sourcePath, OutputPath = outPath,
                        OriginalSizeBytes = originalSize,
                        OutputSizeBytes = new FileInfo(outPath).Length,
                        Duration = sw.Elapsed,
                        Message = $"PDF convertido para {Path.GetFileName(outPath)}{extra}"
                    };
                });
            }
            catch (Exception ex)
            {
                // Any failure, including unsupported targets and exceptions from tools, ends here
                // with Success false, no OutputPath and the exception text in both ErrorMessage
                // and Message.
                sw.Stop();
                return new ConversionResult
                {
                    Success = false, SourcePath = sourcePath,
                    ErrorMessage = ex.Message, Duration = sw.Elapsed,
                    Message = $"Falha na conversão do PDF: {ex.Message}"
                };
            }
        }
        /// <summary>
        /// Returns true only when the table engine built at least one grid and wrote the workbook.
        /// It returns false when there are no pages, when every page is still without tokens after
        /// OCR, or when no grids result. Any exception also gives false after an attempt to delete
        /// partial output, so the fallback exporter starts without a half-written file.
        /// </summary>
        private static bool TryExportXlsxWithTableEngine(string sourcePath, string outputPath)
        {
            try
            {
                // Reads at most 500 pages, with the duplicate-glyph removal option turned on.
                var pages = PdfTableEngine.ExtractAll(sourcePath, removeDuplicateGlyphs: true, maxPages: 500);
                if (pages.Count == 0)
                    return false;

                if (pages.Any(p => p.Tokens.Count == 0))
                {
                    // OCR runs only when some page has no tokens; the async call is blocked on
                    // synchronously because this method is synchronous and already runs inside
                    // Task.Run.
                    Task.Run(() => PdfTableEngine.OcrTextlessPagesAsync(sourcePath, pages, 60)).GetAwaiter().GetResult();
                }

                // Checked again after OCR, so a document whose pages all remain without tokens
                // falls back to the simple exporter.
                if (pages.All(p => p.Tokens.Count == 0))
                    return false;

                // The template is detected from the first 40 pages only and then applied to every
                // page; auto banding is requested only for a single-page document.
                var sample = pages.Take(40).ToList();
                var template = PdfTableEngine.DetectTemplate(sample, null, autoBand: pages.Count == 1);
                var grids = PdfTableEngine.BuildAllGrids(pages, template);
                if (grids.Count == 0)
                    return false;

                PdfTableEngine.ExportXlsx(grids, template, outputPath);
                return true;
            }
            catch
            {
                // The cleanup has its own try so a delete failure, such as a locked file, cannot
                // escape and the caller still gets false.
                try
                {
                    if (File.Exists(outputPath)) File.Delete(outputPath);
                }
                catch
                {
                    // ignore
                }
                return false;
            }
        }
        /// <summary>
        /// Writes one tab per page, named "Página N" after the page number and filled from
        /// page.Rows. An empty page list still yields a single "Página 1" tab with no rows set, so
        /// the workbook always has at least one sheet.
        /// </summary>
        private static void ExportPagesToMultiTabSpreadsheet(List<ExtractedPage> pages, string outputPath, bool asOds)
        {
            var tabs = new List<SpreadsheetConverter.SpreadsheetTab>();
            if (pages.Count == 0)
            {
                tabs.Add(new SpreadsheetConverter.SpreadsheetTab { Name = "Página 1" });
            }
            else
            {
                foreach (var page in pages)
                {
                    tabs.Add(new SpreadsheetConverter.SpreadsheetTab
                    {
                        Name = $"Página {page.PageNumber}",
                        Rows = page.Rows
                    });
                }
            }

            if (asOds)
                SpreadsheetConverter.SaveSheetsToOds(tabs, outputPath);
            else
                SpreadsheetConverter.SaveSheetsToXlsx(tabs, outputPath);
        }

        /// <summary>
        /// Builds one chapter per page from page.Lines. A single page is titled with the document
        /// title instead of "Página N". With no pages, one chapter is written whose only paragraph
        /// is the title.
        /// </summary>
        private static void ExportToEpub(List<ExtractedPage> pages, string outputPath, string title)
        {
            var chapters = new List<(string Title, List<string> Paragraphs)>();
            if (pages.Count == 0)
            {
                chapters.Add((title, new List<string> { title }));
            }
            else
            {
                foreach (var page in pages)
                {
                    var chapterTitle = pages.Count == 1 ? title : $"Página {page.PageNumber}";
                    chapters.Add((chapterTitle, page.Lines));
                }
            }

            EpubConverter.CreateEpub(title, "Órbita Docs", chapters, outputPath);
        }

        /// <summary>
        /// Appends every page of every input, in list order, into a new document. The first path
        /// supplies the output folder, the "_merged" base name and SourcePath, so the list must
        /// hold at least one entry; pdfFiles[0] is read in the catch block as well.
        /// </summary>
        public static ConversionResult MergePdfFiles(IReadOnlyList<string> pdfFiles, UserSettings settings)
        {
            var sw = Stopwatch.StartNew();
            long totalSize = 0;
            try
            {
                using var merged = new PdfSharp.Pdf.PdfDocument();
                int pages = 0;
                foreach (var pdf in pdfFiles)
                {
                    // OriginalSizeBytes becomes the sum of all input sizes, not just the first
                    // file.
                    totalSize += new FileInfo(pdf).Length;
                    // Import mode is what PdfSharp requires for a document whose pages are copied
                    // into another document.
                    using var src = PdfSharp.Pdf.IO.PdfReader.Open(pdf, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                    for (int i = 0; i < src.PageCount; i++)
                    {
                        merged.AddPage(src.Pages[i]);
                        pages++;
                    }
                }
                var outDir = ImageConverter.ResolveOutputDir(pdfFiles[0], settings);
                var baseName = Path.GetFileNameWithoutExtension(pdfFiles[0]) + "_merged";
                var outPath = ImageConverter.GetUniqueFilePath(outDir, baseName, ".pdf", settings.OverwriteExisting);
                // Content stream compression is switched on just before saving so the merged file
                // is written compressed.
                merged.Options.CompressContentStreams = true;
                merged.Save(outPath);
                sw.Stop();
                return new ConversionResult
                {
                    Success = true, SourcePath = pdfFiles[0], OutputPath = outPath,
                    OriginalSizeBytes = totalSize,
                    OutputSizeBytes = new FileInfo(outPath).Length,
                    Duration = sw.Elapsed, BatchCount = pdfFiles.Count,
                    Message = $"{pdfFiles.Count} PDFs unidos ({pages} págs): {Path.GetFileName(outPath)}"
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                return new ConversionResult
                {
                    Success = false, SourcePath = pdfFiles[0],
                    ErrorMessage = ex.Message, Duration = sw.Elapsed,
                    Message = $"Falha ao juntar PDFs: {ex.Message}"
                };
            }
        }

        // ─── COMPRESSÃO REAL ────────────────────────────────────────────────────
        public static async Task<ConversionResult> CompressPdfAsync(
            string sourcePath, string outputPath, long? targetMaxBytes, int rasterQuality = 68)
        {
            // Works in two stages: a resave with compressed content streams, then, only if a
            // positive size target is given and still exceeded, a rebuild of every page as a JPEG
            // image that overwrites the first output. Exceptions are not caught here and reach the
            // caller. The result is not checked against the target again, so Success is true
            // whatever the final size.
            var sw = Stopwatch.StartNew();
            var originalSize = new FileInfo(sourcePath).Length;

            await Task.Run(() =>
            {
                using var doc = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Modify);
                doc.Options.CompressContentStreams = true;
                doc.Options.NoCompression          = false;
                // The first stage writes straight to outputPath; the raster stage below reuses and
                // replaces that same file.
                doc.Save(outputPath);
            });

            var compressedSize = new FileInfo(outputPath).Length;
            if (targetMaxBytes.HasValue && targetMaxBytes.Value > 0 && compressedSize > targetMaxBytes.Value)
            {
                var pageCount = await PdfRenderHelper.GetPageCountAsync(sourcePath);
                // Reserves 4096 bytes of the target and splits the rest evenly across pages, with
                // at least 15 KiB per page; e.g. a 1,000,000-byte target over 10 pages gives
                // 99,590 bytes each, while 100,000 over 20 pages gives 4,795, raised to 15,360.
                // Math.Max(1, ...) keeps a zero page count from dividing by zero.
                var perPageBudget = Math.Max(15 * 1024, (targetMaxBytes.Value - 4096) / Math.Max(1, pageCount));
                using var rebuilt = new PdfDocument();
                rebuilt.Options.CompressContentStreams = true;

                for (uint i = 0; i < (uint)pageCount; i++)
                {
                    // Each page is rendered 1240 pixels wide. This caps the pixel count
                    // before the JPEG compression tries to fit the page budget.
                    var rendered = await PdfRenderHelper.RenderPageToPngBytesAsync(sourcePath, i, targetWidth: 1240);
                    using var skBmp = SKBitmap.Decode(rendered);
                    // Only the encoded bytes, the first tuple item, are used from the compressor.
                    var imgBytes = ImageConverter.CompressImageSmart(skBmp, ".jpg", perPageBudget, rasterQuality).Item1;
                    var page = rebuilt.AddPage();
                    // Pages wider than tall are switched to landscape; the image is then stretched
                    // to the full page box, so its aspect is not kept unless it matches the page.
                    if (skBmp.Width > skBmp.Height)
                        page.Orientation = PdfSharp.PageOrientation.Landscape;
                    using var gfx = XGraphics.FromPdfPage(page);
                    using var xImg = XImage.FromStream(new MemoryStream(imgBytes));
                    gfx.DrawImage(xImg, 0, 0, page.Width.Point, page.Height.Point);
                }

                // Rasterized pages carry images only, so the rebuilt file replaces the text and
                // vector content of the first stage's output.
                rebuilt.Save(outputPath);
            }

            sw.Stop();
            var final = new FileInfo(outputPath).Length;
            return new ConversionResult
            {
                Success = true, SourcePath = sourcePath, OutputPath = outputPath,
                OriginalSizeBytes = originalSize, OutputSizeBytes = final,
                Duration = sw.Elapsed, Message = $"PDF comprimido: {Path.GetFileName(outputPath)}"
            };
        }
        //Ferramentas do PDF
        private async Task<ConversionResult> ExecutePdfToolAsync(string sourcePath, string toolId,
            string dir, string baseName, long originalSize, Stopwatch sw, UserSettings settings)
        {
            // Tool ids are matched ignoring case. Only split, metadata and autosplitpdf build
            // their result from the shared stopwatch here; the other branches return whatever
            // result the called helper builds.
            switch (toolId.ToLowerInvariant())
            {
                case "split":
                    return await Task.Run(() =>
                    {
                        // Opened in Import mode so single pages can be copied into new documents.
                        using var doc = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Import);
                        int total = doc.PageCount;
                        string firstOut = string.Empty;
                        long totalSize = 0;
                        // Writes one file per page with a 1-based "_page_N" suffix. OutputPath is
                        // the first file, so a zero-page document gives an empty OutputPath,
                        // BatchCount 0 and Success true.
                        for (int i = 0; i < total; i++)
                        {
                            using var newDoc = new PdfDocument();
                            newDoc.AddPage(doc.Pages[i]);
                            var outPath = ImageConverter.GetUniqueFilePath(
                                dir, $"{baseName}_page_{i + 1}", ".pdf", settings.OverwriteExisting);
                            newDoc.Save(outPath);
                            if (i == 0) firstOut = outPath;
                            totalSize += new FileInfo(outPath).Length;
                        }
                        sw.Stop();
                        return new ConversionResult
                        {
                            Success = true, SourcePath = sourcePath, OutputPath = firstOut,
                            OriginalSizeBytes = originalSize,
                            OutputSizeBytes = totalSize,
                            Duration = sw.Elapsed, BatchCount = total,
                            Message = $"PDF dividido em {total} páginas!"
                        };
                    });

                case "metadata":
                    return await Task.Run(() =>
                    {
                        var outPath = ImageConverter.GetUniqueFilePath(dir, $"{baseName}_clean", ".pdf", settings.OverwriteExisting);
                        using var doc = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Modify);
                        // Blanks five document-info fields and then removes the catalog's
                        // /Metadata entry, which holds the separate XMP metadata stream.
                        doc.Info.Author   = string.Empty;
                        doc.Info.Title    = string.Empty;
                        doc.Info.Subject  = string.Empty;
                        doc.Info.Keywords = string.Empty;
                        doc.Info.Creator  = string.Empty;
                        doc.Internals.Catalog.Elements.Remove("/Metadata");
                        doc.Save(outPath);
                        sw.Stop();
                        return new ConversionResult
                        {
                            Success = true, SourcePath = sourcePath, OutputPath = outPath,
                            OriginalSizeBytes = originalSize,
                            OutputSizeBytes = new FileInfo(outPath).Length,
                            Duration = sw.Elapsed,
                            Message = $"Metadados do PDF removidos: {Path.GetFileName(outPath)}"
                        };
                    });

                case "compress":
                    var compressPath = ImageConverter.GetUniqueFilePath(dir, baseName + "_compressed", ".pdf", settings.OverwriteExisting);
                    // No size target is passed, so only the compressed resave stage runs and pages
                    // are never rasterized.
                    return await CompressPdfAsync(sourcePath, compressPath, null);

                case "merge":
                case "organize": // Organize reutiliza a geração de uma única cópia (na falta de UI de ordenação visual)
                    // Both ids pass a one-element list, so the output is a copy of the source
                    // named "<base>_merged".
                    return MergePdfFiles(new[] { sourcePath }, settings);

                case "pagenumbers":
                {
                    var outPath = ImageConverter.GetUniqueFilePath(dir, baseName + "_numbered", ".pdf", settings.OverwriteExisting);
                    return await Task.Run(() => PdfPowerTools.AddPageNumbers(sourcePath, outPath, null));
                }

                case "watermark":
                {
                    var outPath = ImageConverter.GetUniqueFilePath(dir, baseName + "_watermark", ".pdf", settings.OverwriteExisting);
                    return await Task.Run(() => PdfPowerTools.AddWatermark(sourcePath, outPath, null));
                }

                case "rotatepdf":
                {
                    var outPath = ImageConverter.GetUniqueFilePath(dir, baseName + "_rotated", ".pdf", settings.OverwriteExisting);
                    // Rotates by 90 with the page selector "all".
                    return await Task.Run(() => PdfPowerTools.RotatePdf(sourcePath, outPath, 90, "all"));
                }

                case "croppdf":
                {
                    var outPath = ImageConverter.GetUniqueFilePath(dir, baseName + "_cropped", ".pdf", settings.OverwriteExisting);
                    // Passes 24 for each of the four margins.
                    return await Task.Run(() => PdfPowerTools.CropPdfMargins(sourcePath, outPath, 24, 24, 24, 24));
                }

                // The three OCR modes differ only in the PdfOcrMode value and the output suffix:
                // "_ocr", "_ocr_clean" and "_ocr_vector".
                case "ocrpdf":
                case "ocr":
                {
                    var outPath = ImageConverter.GetUniqueFilePath(dir, baseName + "_ocr", ".pdf", settings.OverwriteExisting);
                    return await PdfPowerTools.OcrPdfAsync(sourcePath, outPath, PdfOcrMode.SelectableOverlay);
                }

                case "ocrclean":
                {
                    var outPath = ImageConverter.GetUniqueFilePath(dir, baseName + "_ocr_clean", ".pdf", settings.OverwriteExisting);
                    return await PdfPowerTools.OcrPdfAsync(sourcePath, outPath, PdfOcrMode.CleanScanSelectable);
                }

                case "ocrreconstruct":
                {
                    var outPath = ImageConverter.GetUniqueFilePath(dir, baseName + "_ocr_vector", ".pdf", settings.OverwriteExisting);
                    return await PdfPowerTools.OcrPdfAsync(sourcePath, outPath, PdfOcrMode.VectorReconstruct);
                }

                case "pdfa":
                {
                    var outPath = ImageConverter.GetUniqueFilePath(dir, baseName + "_pdfa", ".pdf", settings.OverwriteExisting);
                    return await PdfPowerTools.ConvertToPdfAAsync(sourcePath, outPath, "2B");
                }

                case "autosplitpdf":
                {
                    // Splitting on blank pages and on QR codes are both enabled, and the helper
                    // writes directly into dir.
                    var outFiles = await PdfPowerTools.AutoSplitPdfByBlankOrQrAsync(
                        sourcePath, dir, splitOnBlank: true, splitOnQr: true);
                    sw.Stop();
                    // Listed files that no longer exist are left out of the size sum; Success is
                    // false when the helper returns no files.
                    var outSize = outFiles.Where(File.Exists).Sum(f => new FileInfo(f).Length);
                    var firstOut = outFiles.FirstOrDefault() ?? string.Empty;
                    return new ConversionResult
                    {
                        Success = outFiles.Count > 0, SourcePath = sourcePath, OutputPath = firstOut,
                        OriginalSizeBytes = originalSize, OutputSizeBytes = outSize,
                        Duration = sw.Elapsed, BatchCount = outFiles.Count,
                        Message = outFiles.Count > 0
                            ? $"Auto-Split gerou {outFiles.Count} arquivo(s) PDF!"
                            : "Nenhuma página gerada no Auto-Split."
                    };
                }

                // These use the OcrPdfAsync overload that also takes an output extension, writing
                // DOCX or TXT instead of PDF.
                case "ocr_docx":
                    var ocrDocxPath = ImageConverter.GetUniqueFilePath(dir, baseName + "_ocr", ".docx", settings.OverwriteExisting);
                    return await PdfPowerTools.OcrPdfAsync(sourcePath, ocrDocxPath, ".docx", PdfOcrMode.SelectableOverlay);

                case "ocr_txt":
                    var ocrTxtPath = ImageConverter.GetUniqueFilePath(dir, baseName + "_ocr", ".txt", settings.OverwriteExisting);
                    return await PdfPowerTools.OcrPdfAsync(sourcePath, ocrTxtPath, ".txt", PdfOcrMode.SelectableOverlay);


                // Both ids call the same repair routine with false as its last argument and write
                // a file with the "_edited" suffix.
                case "repairpdf":
                case "editpdf":
                {
                    var outPath = ImageConverter.GetUniqueFilePath(dir, baseName + "_edited", ".pdf", settings.OverwriteExisting);
                    return await PdfPowerTools.RepairAndFlattenPdfAsync(sourcePath, outPath, false);
                }
                case "extractimages":
                {
                    return await Task.Run(() => PdfPowerTools.ExtractEmbeddedImages(sourcePath, dir, baseName, settings.OverwriteExisting));
                }

                case "protectpdf":
                {
                    var outPath = ImageConverter.GetUniqueFilePath(dir, baseName + "_protected", ".pdf", settings.OverwriteExisting);
                    // A 16-character password is generated per call; appending it to the message
                    // only on success makes the result message the only place it appears.
                    var generatedPassword = PdfPowerTools.GenerateRandomPassword(16);
                    var result = await Task.Run(() => PdfPowerTools.ProtectPdf(
                        sourcePath, outPath, generatedPassword,
                        null, allowPrint: true, allowCopy: false));
                    if (result.Success)
                        result.Message += $" — senha gerada: {generatedPassword} (guarde-a; ela não é salva em lugar nenhum)";
                    return result;
                }

                case "redactpdf":
                {
                    var outPath = ImageConverter.GetUniqueFilePath(dir, baseName + "_redacted", ".pdf", settings.OverwriteExisting);
                    // An empty rectangle array is passed, so no manual regions are supplied to the
                    // redaction routine.
                    var manualRects = Array.Empty<PdfRedactionRect>();
                    return await PdfPowerTools.RedactPdfAsync(sourcePath, outPath, manualRects);
                }

                case "signpdf":
                {
                    var outPath = ImageConverter.GetUniqueFilePath(dir, baseName + "_signed", ".pdf", settings.OverwriteExisting);
                    // The stamp is drawn fresh for every call and placed on the first page (index
                    // 0) with the fixed position and width values below.
                    var stampPng = CreateDefaultSignatureStampPng();
                    return await Task.Run(() => PdfPowerTools.SignPdf(
                        sourcePath, outPath, stampPng,
                        pageIndex: 0, normX: 0.66, normY: 0.84, normWidth: 0.26,
                        signerCaption: "Rubrica visual aplicada via Órbita Docs"));
                }

                default:
                    // Thrown inside ConvertAsync's try, so the caller receives a failed result
                    // rather than an exception.
                    throw new NotSupportedException($"Ferramenta '{toolId}' não suportada para PDF.");
            }
        }
        /// <summary>
        /// Draws a 360×110 transparent bitmap with a rounded, filled and outlined card inset 4
        /// pixels from each edge. Two lines of text are drawn on the card, and the bitmap is
        /// returned as PNG bytes.
        /// </summary>
        private static byte[] CreateDefaultSignatureStampPng()
        {
            const int w = 360;
            const int h = 110;
            using var bmp = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var canvas = new SKCanvas(bmp);
            canvas.Clear(SKColors.Transparent);

            using var card = new SKPaint { Color = new SKColor(14, 165, 233, 24), IsAntialias = true, Style = SKPaintStyle.Fill };
            using var stroke = new SKPaint { Color = new SKColor(14, 165, 233, 220), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 3f };
            var rect = new SKRoundRect(new SKRect(4, 4, w - 4, h - 4), 12, 12);
            canvas.DrawRoundRect(rect, card);
            canvas.DrawRoundRect(rect, stroke);

            using var titleFont = new SKFont(SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold), 24);
            using var bodyFont = new SKFont(SKTypeface.FromFamilyName("Arial", SKFontStyle.Normal), 14);
            using var dark = new SKPaint { Color = new SKColor(15, 23, 42, 245), IsAntialias = true };
            using var accent = new SKPaint { Color = new SKColor(14, 165, 233, 245), IsAntialias = true };
            canvas.DrawText("ASSINADO", 24, 48, SKTextAlign.Left, titleFont, dark);
            canvas.DrawText("Órbita Docs", 24, 78, SKTextAlign.Left, bodyFont, accent);

            using var image = SKImage.FromBitmap(bmp);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }

        // ─── HELPERS ────────────────────────────────────────────────────────
        private static List<ExtractedPage> ConvertRichPagesToExtractedPages(List<RichPdfPage> richPages)
        {
            // Maps rich elements into the shared page model. Each table row goes to Rows unchanged
            // and to Lines as its non-blank cells joined with " | ", so ["A", "", "B"] becomes "A
            // | B". Any other element with spans becomes one trimmed line and a one-cell row.
            // Pages with no usable elements are still kept, empty.
            var result = new List<ExtractedPage>(richPages.Count);
            foreach (var rp in richPages)
            {
                var ep = new ExtractedPage { PageNumber = rp.PageNumber };
                foreach (var el in rp.Elements)
                {
                    if (el.IsTable && el.TableRows != null)
                    {
                        foreach (var row in el.TableRows)
                        {
                            ep.Rows.Add(row);
                            var line = string.Join(" | ", row.Where(c => !string.IsNullOrWhiteSpace(c)));
                            // A row whose cells are all blank is kept in Rows but adds no line.
                            if (!string.IsNullOrWhiteSpace(line))
                                ep.Lines.Add(line);
                        }
                    }
                    else if (el.Spans.Count > 0)
                    {
                        var text = string.Concat(el.Spans.Select(s => s.Text)).Trim();
                        if (text.Length > 0)
                        {
                            ep.Lines.Add(text);
                            ep.Rows.Add(new List<string> { text });
                        }
                    }
                }
                result.Add(ep);
            }
            return result;
        }

        private static string FlattenText(List<ExtractedPage> pages, string fallbackTitle)
        {
            var sb = new StringBuilder();
            foreach (var p in pages)
            {
                foreach (var line in p.Lines)
                    sb.AppendLine(line);
                // A blank line separates pages only when there are several pages.
                if (pages.Count > 1) sb.AppendLine();
            }
            // The placeholder appears only when nothing at all was written; two pages without
            // lines still emit two blank lines, so they get no placeholder.
            if (sb.Length == 0)
                sb.AppendLine($"[Documento PDF sem camada de texto selecionável: {fallbackTitle}]");
            return sb.ToString();
        }
        private static string BuildMarkdown(List<ExtractedPage> pages, string title)
        {
            var sb = new StringBuilder();
            // The explicit "\n" plus AppendLine leaves a blank line after the title heading.
            sb.AppendLine($"# {title}\n");
            foreach (var p in pages)
            {
                // Page headings are added only for multi-page documents; each line is followed by
                // a blank line so it renders as its own paragraph, and its text is written without
                // Markdown escaping.
                if (pages.Count > 1) sb.AppendLine($"## Página {p.PageNumber}\n");
                foreach (var line in p.Lines)
                {
                    sb.AppendLine(line);
                    sb.AppendLine();
                }
            }
            return sb.ToString();
        }

        private static string BuildHtml(List<ExtractedPage> pages, string title)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'>");
            // The title is HTML-encoded both here and in the h1, so characters such as "<" or "&"
            // in a file name cannot break the markup.
            sb.AppendLine($"<title>{System.Net.WebUtility.HtmlEncode(title)}</title>");
            sb.AppendLine("<style>body{font-family:'Segoe UI',sans-serif;max-width:820px;margin:40px auto;padding:0 20px;line-height:1.65;color:#1e293b;}section{margin-bottom:32px;padding-bottom:20px;border-bottom:1px solid #e2e8f0;}</style>");
            sb.AppendLine($"</head><body><h1>{System.Net.WebUtility.HtmlEncode(title)}</h1>");
            foreach (var p in pages)
            {
                // Every page gets its own section, even a single page; the "Página N" heading is
                // added only when there are several pages.
                sb.AppendLine("<section>");
                if (pages.Count > 1) sb.AppendLine($"<h3>Página {p.PageNumber}</h3>");
                foreach (var line in p.Lines)
                {
                    // Encode primeiro, depois envolver em <p> — garante que tags HTML na saída do OCR são escapadas
                    sb.AppendLine($"<p>{System.Net.WebUtility.HtmlEncode(line)}</p>");
                }
                sb.AppendLine("</section>");
            }
            sb.AppendLine("</body></html>");
            return sb.ToString();
        }

        private static void ExportToCsv(List<ExtractedPage> pages, string outputPath)
        {
            var sb = new StringBuilder();
            // Rows of all pages are written one after another with no page separator, and each row
            // keeps its own cell count.
            foreach (var p in pages)
            {
                foreach (var row in p.Rows)
                {
                    // A value is quoted when it contains a comma, a double quote or a line feed,
                    // and inner quotes are doubled; e.g. He said "hi" becomes "He said ""hi""".
                    var escaped = row.Select(v =>
                        (v.Contains(',') || v.Contains('"') || v.Contains('\n'))
                            ? "\"" + v.Replace("\"", "\"\"") + "\"" : v);
                    sb.AppendLine(string.Join(",", escaped));
                }
            }
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            File.WriteAllText(outputPath, sb.ToString(), new UTF8Encoding(true));
        }
    }
}
