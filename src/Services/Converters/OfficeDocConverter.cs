/*
 * Converts document files (DOCX, Markdown, HTML, plain text and RTF) to other document formats or
 * to page images, and runs file tools such as zipping, repacking or clearing DOCX properties.
 * ConvertAsync picks one of three paths from the target slice. Tool slices go to ExecuteDocTool.
 * Image targets first render a temporary PDF and then rasterize its pages through PdfRenderHelper.
 * All other targets go to ConvertFromDocx or ConvertFromTextOrMd. Markdown and HTML sources are
 * parsed by RichMarkupParser into a block model, which the renderers here serialize back through
 * BuildSpansHtml and BuildSpansMarkdown. Exceptions raised inside the try block come back as an
 * unsuccessful ConversionResult rather than being thrown.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using TaldeBex.Services.Converters;

namespace TaldeBex.Services.Converters;

public class OfficeDocConverter : IFileConverter
{
    /// <summary>
    /// Stored lowercase with a leading dot, because CanHandle lowercases the incoming extension and
    /// then compares it exactly.
    /// </summary>
    private static readonly string[] SupportedExtensions = { ".docx", ".doc", ".txt", ".md", ".markdown", ".rtf", ".html", ".htm" };

    public bool CanHandle(string extension, TaldeBex.Models.FileCategory category)
    {
        // A file in the Document category is accepted whatever its extension. The extension list
        // only decides for other categories; for example ".MD" is lowercased to ".md" and matches.
        if (category == TaldeBex.Models.FileCategory.Document) return true;
        string ext = extension.ToLowerInvariant();
        return Array.Exists(SupportedExtensions, e => e == ext);
    }

    public async Task<TaldeBex.Models.ConversionResult> ConvertAsync(string sourcePath, TaldeBex.Models.WheelSlice targetSlice, TaldeBex.Models.UserSettings settings)
    {
        var sw = Stopwatch.StartNew();
        // This is read before the try block, so an exception here reaches the caller instead of
        // becoming a failed result.
        long originalSize = new FileInfo(sourcePath).Length;

        try
        {
            var dir = ImageConverter.ResolveOutputDir(sourcePath, settings);
            string baseName = Path.GetFileNameWithoutExtension(sourcePath);
            string ext = Path.GetExtension(sourcePath).ToLowerInvariant();

            // Tool slices are routed by their Id, not by TargetExtension. The tool work is
            // synchronous, so it is pushed onto the thread pool.
            if (targetSlice.Type == TaldeBex.Models.SliceType.Tool)
            {
                return await Task.Run(() => ExecuteDocTool(sourcePath, targetSlice.Id, dir, baseName, ext, originalSize, sw, settings));
            }

            // Normalizes the target so the comparisons below match. For example, "PDF" becomes
            // ".pdf" and ".Docx" becomes ".docx".
            string targetExt = targetSlice.TargetExtension.StartsWith(".") ? targetSlice.TargetExtension.ToLowerInvariant() : "." + targetSlice.TargetExtension.ToLowerInvariant();

            // Conversão para imagem: gera um PDF temporário e renderiza suas páginas
            if (targetExt is ".png" or ".jpg" or ".jpeg")
            {
                // The Guid in "N" format is 32 hex digits without hyphens. This gives each
                // conversion its own temp file, even when several run at once.
                string tempPdf = Path.Combine(Path.GetTempPath(), $"auradrop_doc_{Guid.NewGuid():N}.pdf");
                try
                {
                    await Task.Run(() =>
                    {
                        // Each source type has its own PDF renderer. All of them write to tempPdf,
                        // which the rasterizing step below then reads.
                        if (ext == ".docx")
                        {
                            DocxRichPdfRenderer.RenderDocxToPdf(sourcePath, tempPdf, baseName);
                        }
                        else if (ext is ".md" or ".markdown")
                        {
                            var doc = RichMarkupParser.ParseMarkdown(File.ReadAllText(sourcePath, Encoding.UTF8), baseName);
                            RichMarkupParser.WriteRichPdf(doc, tempPdf);
                        }
                        else if (ext is ".html" or ".htm")
                        {
                            var doc = RichMarkupParser.ParseHtml(File.ReadAllText(sourcePath, Encoding.UTF8), baseName, Path.GetDirectoryName(sourcePath));
                            RichMarkupParser.WriteRichPdf(doc, tempPdf);
                        }
                        else if (ext is ".txt" or ".rtf")
                        {
                            // TXT and RTF are drawn as raw text. RTF control words are not
                            // interpreted here.
                            RenderTextToPdf(File.ReadAllText(sourcePath, Encoding.UTF8), tempPdf, baseName);
                        }
                        else
                        {
                            throw new NotSupportedException($"Formato de origem {ext} ainda não possui conversor direto.");
                        }
                    });

                    // JPEG quality and the overwrite setting are passed straight through. Images
                    // are written into dir and named from baseName.
                    var imagePaths = await PdfRenderHelper.RenderAllPagesToImagesAsync(tempPdf, dir, baseName, targetExt, settings.JpegQuality, settings.OverwriteExisting, 1800);
                    sw.Stop();

                    // If no page produced an image, the output path is empty and Success is false.
                    // OutputSizeBytes adds up the sizes of every image written.
                    string primary = imagePaths.FirstOrDefault() ?? string.Empty;
                    return new TaldeBex.Models.ConversionResult
                    {
                        Success = imagePaths.Count > 0,
                        SourcePath = sourcePath,
                        OutputPath = primary,
                        OriginalSizeBytes = originalSize,
                        OutputSizeBytes = imagePaths.Sum(p => new FileInfo(p).Length),
                        Duration = sw.Elapsed,
                        BatchCount = imagePaths.Count,
                        Message = $"Documento renderizado para {Path.GetFileName(primary)}"
                    };
                }
                finally
                {
                    // Runs even when rendering or rasterizing throws, so the temp PDF is removed
                    // either way. Delete errors are swallowed so that cleanup cannot replace the
                    // real result or exception.
                    try { if (File.Exists(tempPdf)) File.Delete(tempPdf); } catch { }
                }
            }

            // Conversão direta
            return await Task.Run(() =>
            {
                // The output path is fixed before any conversion work starts, and the converters
                // write straight to it.
                string outputPath = ImageConverter.GetUniqueFilePath(dir, baseName, targetExt, settings.OverwriteExisting);
                if (ext == ".docx")
                {
                    ConvertFromDocx(sourcePath, outputPath, targetExt);
                }
                else if (ext is ".txt" or ".md" or ".markdown" or ".html" or ".htm" or ".rtf")
                {
                    // HTML and RTF sources also take this route. ConvertFromTextOrMd tells them
                    // apart again by the source extension.
                    ConvertFromTextOrMd(sourcePath, outputPath, targetExt);
                }
                else
                {
                    throw new NotSupportedException($"Formato de origem {ext} ainda não possui conversor direto.");
                }

                sw.Stop();
                return new TaldeBex.Models.ConversionResult
                {
                    Success = true,
                    SourcePath = sourcePath,
                    OutputPath = outputPath,
                    OriginalSizeBytes = originalSize,
                    OutputSizeBytes = new FileInfo(outputPath).Length,
                    Duration = sw.Elapsed,
                    Message = $"Convertido para {Path.GetFileName(outputPath)}"
                };
            });
        }
        catch (Exception ex)
        {
            // Also catches exceptions thrown inside the awaited Task.Run bodies, including
            // NotSupportedException for unhandled formats. No output path is set on failure.
            sw.Stop();
            return new TaldeBex.Models.ConversionResult
            {
                Success = false,
                SourcePath = sourcePath,
                ErrorMessage = ex.Message,
                Duration = sw.Elapsed,
                Message = $"Falha na conversão de documento: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Dispatches on the normalized target extension. The ".txt" and ".epub" targets use flat text
    /// extraction and lose formatting. The ".md" and ".html" targets go through RichMarkupParser's
    /// DOCX exporters.
    /// </summary>
    private static void ConvertFromDocx(string sourcePath, string outputPath, string targetExt)
    {
        switch (targetExt)
        {
            case ".txt":
                File.WriteAllText(outputPath, ExtractTextFromDocx(sourcePath), Encoding.UTF8);
                break;
            case ".md":
                File.WriteAllText(outputPath, RichMarkupParser.ExportDocxToMarkdown(sourcePath), Encoding.UTF8);
                break;
            case ".html":
                File.WriteAllText(outputPath, RichMarkupParser.ExportDocxToHtml(sourcePath), Encoding.UTF8);
                break;
            case ".epub":
                // The whole document becomes one EPUB chapter titled with the file name. Each
                // non-empty extracted line becomes a paragraph, and a table row arrives as one
                // tab-joined line.
                var paragraphs = ExtractTextFromDocx(sourcePath).Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                string title = Path.GetFileNameWithoutExtension(sourcePath);
                EpubConverter.CreateEpub(title, "Órbita Docs", new[] { (title, paragraphs) }, outputPath);
                break;
            case ".pdf":
                DocxRichPdfRenderer.RenderDocxToPdf(sourcePath, outputPath, Path.GetFileNameWithoutExtension(sourcePath));
                break;
            default:
                // Thrown inside the Task.Run in ConvertAsync, so it ends up as a failed result
                // there.
                throw new NotSupportedException($"Conversão de DOCX para {targetExt} não suportada.");
        }
    }

    private static void ConvertFromTextOrMd(string sourcePath, string outputPath, string targetExt)
    {
        // The entire source is read as UTF-8 up front, so large files are held in memory.
        string sourceContent = File.ReadAllText(sourcePath, Encoding.UTF8);
        string extLower = Path.GetExtension(sourcePath).ToLowerInvariant();
        string baseName = Path.GetFileNameWithoutExtension(sourcePath);
        string? dir = Path.GetDirectoryName(sourcePath);
        
        bool isMarkdown = extLower is ".md" or ".markdown";
        bool isHtml = extLower is ".html" or ".htm";
        
        // rawText is the tag-stripped form for HTML and the unchanged content otherwise. Only the
        // plain-text outputs (TXT, EPUB, and the text fallbacks for DOCX and PDF) use it.
        string rawText = isHtml ? StripHtmlTags(sourceContent) : sourceContent;

        switch (targetExt)
        {
            case ".docx":
                if (isMarkdown)
                    RichMarkupParser.WriteRichDocx(RichMarkupParser.ParseMarkdown(sourceContent, baseName), outputPath);
                else if (isHtml)
                    RichMarkupParser.WriteRichDocx(RichMarkupParser.ParseHtml(sourceContent, baseName, dir), outputPath);
                else
                    CreateDocxFromText(rawText, outputPath);
                break;
            case ".pdf":
                if (isMarkdown)
                    RichMarkupParser.WriteRichPdf(RichMarkupParser.ParseMarkdown(sourceContent, baseName), outputPath);
                else if (isHtml)
                    RichMarkupParser.WriteRichPdf(RichMarkupParser.ParseHtml(sourceContent, baseName, dir), outputPath);
                else
                    RenderTextToPdf(rawText, outputPath, baseName);
                break;
            case ".txt":
                File.WriteAllText(outputPath, rawText, Encoding.UTF8);
                break;
            case ".md":
                // HTML → Markdown: convertido pelo caminho rich (preservando cabeçalhos/listas/tabelas), sem strip de estrutura.
                File.WriteAllText(outputPath, isHtml ? RenderRichDocumentToMarkdown(RichMarkupParser.ParseHtml(sourceContent, baseName, dir)) : sourceContent, Encoding.UTF8);
                break;
            case ".epub":
                var paragraphs = rawText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                EpubConverter.CreateEpub(baseName, "Órbita Docs", new[] { (baseName, paragraphs) }, outputPath);
                break;
            case ".html":
                // HTML to HTML is a plain copy of the content.
                if (isHtml)
                    File.WriteAllText(outputPath, sourceContent, Encoding.UTF8);
                else if (isMarkdown)
                    File.WriteAllText(outputPath, RenderRichDocumentToHtml(RichMarkupParser.ParseMarkdown(sourceContent, baseName)), Encoding.UTF8);
                else
                {
                    // Braces are doubled because the string is interpolated. The content is
                    // HTML-encoded so it shows as literal text. The pre element with pre-wrap
                    // keeps the original line breaks while still wrapping long lines.
                    string plainHtml = $"<!DOCTYPE html><html><head><meta charset='utf-8'><title>{System.Net.WebUtility.HtmlEncode(baseName)}</title><style>body{{font-family:'Segoe UI',sans-serif;max-width:800px;margin:40px auto;padding:20px;line-height:1.6;color:#1e293b;}}pre{{white-space:pre-wrap;font-family:inherit;}}</style></head><body><pre>{System.Net.WebUtility.HtmlEncode(sourceContent)}</pre></body></html>";
                    File.WriteAllText(outputPath, plainHtml, Encoding.UTF8);
                }
                break;
            default:
                throw new NotSupportedException($"Conversão para {targetExt} não suportada.");
        }
    }

    /// <summary>Emite HTML re-renderizando o modelo rico (preservando cabeçalhos, tabelas, listas, negrito).</summary>
    private static string RenderRichDocumentToHtml(RichDocument doc)
    {
        // Blocks are emitted in order. Any block type not matched below is skipped silently.
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'>");
        sb.AppendLine($"<title>{System.Net.WebUtility.HtmlEncode(doc.Title)}</title>");
        sb.AppendLine("<style>body{font-family:'Segoe UI',sans-serif;max-width:860px;margin:40px auto;padding:0 24px;line-height:1.65;color:#1e293b;}table{border-collapse:collapse;width:100%;margin:16px 0;}td,th{border:1px solid #cbd5e1;padding:8px 10px;}th{background:#f1f5f9;font-weight:700;}blockquote{border-left:4px solid #06b6d4;padding:8px 14px;background:#f8fafc;margin:12px 0;}code{background:#f1f5f9;padding:1px 5px;border-radius:4px;font-family:Consolas,monospace;}</style>");
        sb.AppendLine("</head><body>");
        foreach (var block in doc.Blocks)
        {
            switch (block)
            {
                case RichHorizontalRule: sb.AppendLine("<hr/>"); break;
                case RichParagraph p:
                {
                    string inner = BuildSpansHtml(p.Spans);
                    // A heading takes priority over blockquote, code and list flags. Heading
                    // levels outside 1–6 fall through to the other branches.
                    if (p.HeadingLevel >= 1 && p.HeadingLevel <= 6) sb.AppendLine($"<h{p.HeadingLevel}>{inner}</h{p.HeadingLevel}>");
                    else if (p.IsBlockquote) sb.AppendLine($"<blockquote>{inner}</blockquote>");
                    else if (p.IsCodeBlock) sb.AppendLine($"<pre><code>{inner}</code></pre>");
                    else if (!string.IsNullOrEmpty(p.ListMarker)) sb.AppendLine($"<p style='margin-left:{(p.IndentLevel + 1) * 18}px'>{System.Net.WebUtility.HtmlEncode(p.ListMarker)} {inner}</p>");
                    else sb.AppendLine($"<p>{inner}</p>");
                    break;
                }
                case RichTable t:
                    sb.AppendLine("<table>");
                    foreach (var row in t.Rows)
                    {
                        sb.AppendLine("<tr>");
                        // The tag is chosen per row, so a header row makes every one of its cells
                        // a th.
                        string cellTag = row.IsHeader ? "th" : "td";
                        foreach (var cell in row.Cells)
                        {
                            // Several paragraphs inside one cell are joined with line breaks
                            // inside that cell.
                            string cellInner = string.Join("<br/>", cell.Paragraphs.Select(cp => BuildSpansHtml(cp.Spans)));
                            sb.AppendLine($"<{cellTag}>{cellInner}</{cellTag}>");
                        }
                        sb.AppendLine("</tr>");
                    }
                    sb.AppendLine("</table>");
                    break;
            }
        }
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    /// <summary>Emite Markdown a partir do modelo rico — preserva cabeçalhos, tabelas, listas, negrito/itálico/código.</summary>
    internal static string RenderRichDocumentToMarkdown(RichDocument doc)
    {
        var sb = new StringBuilder();
        foreach (var block in doc.Blocks)
        {
            switch (block)
            {
                // AppendLine after "\n" leaves a blank line, which keeps the rule apart from the
                // next block.
                case RichHorizontalRule: sb.AppendLine("---\n"); break;
                case RichParagraph p:
                {
                    string body = BuildSpansMarkdown(p.Spans).Trim();
                    if (p.HeadingLevel >= 1 && p.HeadingLevel <= 6)
                        sb.AppendLine($"{new string('#', p.HeadingLevel)} {body}\n");
                    else if (p.IsBlockquote)
                        sb.AppendLine($"> {body}\n");
                    else if (!string.IsNullOrEmpty(p.ListMarker))
                        sb.AppendLine($"{new string(' ', p.IndentLevel * 2)}{(p.ListMarker == "•" ? "-" : p.ListMarker)} {body}");
                    else
                        sb.AppendLine($"{body}\n");
                    break;
                }
                case RichTable t:
                {
                    // An empty table emits nothing. This check also keeps Max below from running
                    // on an empty sequence.
                    if (t.Rows.Count == 0) break;
                    // The column count comes from the widest row. Shorter rows are padded with
                    // empty cells so every line has the same number of pipes.
                    int cols = t.Rows.Max(r => r.Cells.Count);
                    for (int r = 0; r < t.Rows.Count; r++)
                    {
                        // Cell paragraphs are joined with spaces, because a Markdown table cell
                        // must stay on one line. Pipes are escaped so that "a|b" does not split
                        // into two columns.
                        var cells = Enumerable.Range(0, cols).Select(c => c < t.Rows[r].Cells.Count
                            ? string.Join(" ", t.Rows[r].Cells[c].Paragraphs.Select(cp => BuildSpansMarkdown(cp.Spans).Trim())).Replace("|", "\\|") : "");
                        sb.AppendLine("| " + string.Join(" | ", cells) + " |");
                        // The separator always follows the first row, so row 0 becomes the header
                        // whatever its IsHeader flag says.
                        if (r == 0) sb.AppendLine("| " + string.Join(" | ", Enumerable.Repeat("---", cols)) + " |");
                    }
                    sb.AppendLine();
                    break;
                }
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// The order matters. Script and style elements are removed with their contents first. Then
    /// block tags become newlines, then all other tags are dropped. Entities are decoded last, so
    /// that an encoded "&amp;lt;b&amp;gt;" survives as text instead of being stripped as a tag.
    /// </summary>
    private static string StripHtmlTags(string html)
    {
        string res = html;
        // The \1 backreference requires the same closing tag name. The lazy match with Singleline
        // stops at the nearest closing tag, even across newlines.
        res = Regex.Replace(res, @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        // Only opening tags match, since "/" is not in the name group. Closing tags are removed by
        // the next pattern.
        res = Regex.Replace(res, @"<(br|p|div|h[1-6]|li|tr)[^>]*>", "\n", RegexOptions.IgnoreCase);
        res = Regex.Replace(res, @"<[^>]+>", "");
        return System.Net.WebUtility.HtmlDecode(res).Trim();
    }

    private static TaldeBex.Models.ConversionResult ExecuteDocTool(string sourcePath, string toolId, string dir, string baseName, string ext, long originalSize, Stopwatch sw, TaldeBex.Models.UserSettings settings)
    {
        // Zipping is handed off completely, and its result is returned as is.
        if (toolId.Equals("zip", StringComparison.OrdinalIgnoreCase))
        {
            return SubtitleAndArchiveConverter.CompressFilesToZip(new[] { sourcePath }, settings);
        }

        // The suffix is added to the base name while the source extension is kept. Unknown tool
        // ids get "_tool" and fall through to a plain copy below.
        string suffix = toolId.ToLowerInvariant() switch
        {
            "compress" => "_compressed",
            "metadata" => "_anonymized",
            _ => "_tool"
        };

        string outputPath = ImageConverter.GetUniqueFilePath(dir, baseName + suffix, ext, settings.OverwriteExisting);

        if (ext == ".docx")
        {
            if (toolId.Equals("compress", StringComparison.OrdinalIgnoreCase))
            {
                // For DOCX, "compress" rebuilds the ZIP package through SpreadsheetConverter
                // instead of copying it.
                SpreadsheetConverter.RepackZipOptimal(sourcePath, outputPath);
            }
            else
            {
                // The source is copied first and only the copy is edited, so the original file is
                // never opened for writing.
                File.Copy(sourcePath, outputPath, true);
                if (toolId.Equals("metadata", StringComparison.OrdinalIgnoreCase))
                {
                    using (var doc = WordprocessingDocument.Open(outputPath, true))
                    {
                        // Only the core properties assigned here are blanked, and Revision is
                        // reset to "1". Any property not set here stays as it was in the copy.
                        var props = doc.PackageProperties;
                        props.Creator = string.Empty;
                        props.LastModifiedBy = string.Empty;
                        props.Description = string.Empty;
                        props.Title = string.Empty;
                        props.Subject = string.Empty;
                        props.Keywords = string.Empty;
                        props.Category = string.Empty;
                        props.Revision = "1";
                        doc.Save();
                    }
                }
            }
        }
        else
        {
            // Non-DOCX files get an unchanged copy under the suffixed name, for every tool except
            // zip.
            File.Copy(sourcePath, outputPath, true);
        }

        sw.Stop();
        return new TaldeBex.Models.ConversionResult
        {
            Success = true,
            SourcePath = sourcePath,
            OutputPath = outputPath,
            OriginalSizeBytes = originalSize,
            OutputSizeBytes = new FileInfo(outputPath).Length,
            Duration = sw.Elapsed,
            Message = $"Documento processado: {Path.GetFileName(outputPath)}"
        };
    }

    /// <summary>
    /// Only direct children of the body are read. Each paragraph becomes one line. Each table row
    /// becomes its cells' trimmed text joined by tabs, followed by a blank line after the table. A
    /// missing body gives an empty string.
    /// </summary>
    private static string ExtractTextFromDocx(string docxPath)
    {
        var sb = new StringBuilder();
        using (var doc = WordprocessingDocument.Open(docxPath, false))
        {
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body == null) return string.Empty;

            foreach (var element in body.ChildElements)
            {
                if (element is Paragraph p)
                {
                    sb.AppendLine(p.InnerText);
                }
                else if (element is Table table)
                {
                    foreach (var row in table.Elements<TableRow>())
                    {
                        var cells = row.Elements<TableCell>().Select(c => c.InnerText.Trim());
                        sb.AppendLine(string.Join("\t", cells));
                    }
                    sb.AppendLine();
                }
            }
        }
        return sb.ToString();
    }

    private static void CreateDocxFromText(string text, string outputPath)
    {
        using (var doc = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document))
        {
            var mainPart = doc.AddMainDocumentPart();
            mainPart.Document = new Document();
            var body = mainPart.Document.AppendChild(new Body());

            // StringSplitOptions.None keeps empty lines, so blank lines in the text become empty
            // paragraphs.
            var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            foreach (var line in lines)
            {
                var p = body.AppendChild(new Paragraph());
                var run = p.AppendChild(new Run());
                // Preserve keeps leading and trailing spaces, which Word would otherwise collapse.
                var t = new Text(line) { Space = SpaceProcessingModeValues.Preserve };
                run.AppendChild(t);
            }
            doc.Save();
        }
    }

    /// <summary>
    /// Lays plain text out on as many pages as needed. It uses 42-point margins, a bold 16-point
    /// title, and 10.5-point body lines spaced 16.5 points apart, starting 30 points below the
    /// title.
    /// </summary>
    public static void RenderTextToPdf(string text, string outputPath, string title)
    {
        using var pdfDoc = new PdfDocument();
        pdfDoc.Info.Title = title;
        var titleFont = new XFont("Arial", 16, XFontStyleEx.Bold);
        var bodyFont = new XFont("Arial", 10.5, XFontStyleEx.Regular);

        var page = pdfDoc.AddPage();
        var gfx = XGraphics.FromPdfPage(page);

        double margin = 42;
        double y = margin;
        double lineHeight = 16.5;
        // The check happens before each line is drawn. Once y passes this limit, a new page starts
        // back at the top margin; on a page 842 points tall the limit is 800.
        double maxYOnPage = page.Height.Point - margin;

        gfx.DrawString(title, titleFont, XBrushes.Black, new XPoint(margin, y));
        y += 30;

        var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        // This is the usable width between the side margins; a 595-point-wide page gives 511
        // points. The width is computed once from the first page.
        double wrapWidth = page.Width.Point - 2 * margin;
        foreach (var line in lines)
        {
            foreach (var wrapped in WrapLine(gfx, line, bodyFont, wrapWidth))
            {
                if (y > maxYOnPage)
                {
                    // Each XGraphics is bound to one page, so the old one is disposed before
                    // drawing on the next page.
                    gfx.Dispose();
                    page = pdfDoc.AddPage();
                    gfx = XGraphics.FromPdfPage(page);
                    y = margin;
                }
                gfx.DrawString(wrapped, bodyFont, XBrushes.DarkSlateGray, new XPoint(margin, y));
                y += lineHeight;
            }
        }
        gfx.Dispose();
        pdfDoc.Save(outputPath);
    }

    private static IEnumerable<string> WrapLine(XGraphics gfx, string line, XFont font, double maxWidth)
    {
        // Empty lines and lines that already fit are returned unchanged, which skips the
        // word-by-word measuring.
        if (line.Length == 0 || gfx.MeasureString(line, font).Width <= maxWidth) { yield return line; yield break; }
        var current = new StringBuilder();
        foreach (var word in line.Split(' '))
        {
            // Greedy wrapping: each word is added to the current line while the measured width
            // still fits.
            var candidate = current.Length == 0 ? word : current + " " + word;
            if (gfx.MeasureString(candidate, font).Width <= maxWidth) { current.Clear().Append(candidate); continue; }
            if (current.Length > 0) { yield return current.ToString(); current.Clear(); }
            var rest = word;
            // A word wider than the line is cut at the longest prefix that fits. Because cut never
            // drops below 1, every pass makes progress. For example, a long URL is emitted in
            // width-sized pieces, and its final piece starts the next line.
            while (rest.Length > 1 && gfx.MeasureString(rest, font).Width > maxWidth)
            {
                int cut = rest.Length - 1;
                while (cut > 1 && gfx.MeasureString(rest.Substring(0, cut), font).Width > maxWidth) cut--;
                yield return rest.Substring(0, cut);
                rest = rest[cut..];
            }
            // The leftover piece, which fits, becomes the start of the new current line, so
            // following words can join it.
            current.Append(rest);
        }
        if (current.Length > 0) yield return current.ToString();
    }

    // ---------- Serialização rica para exportação (preserva markdown) ----------
    internal static string BuildSpansHtml(List<RichSpan> spans)
    {
        var sb = new StringBuilder();
        foreach (var sp in spans)
        {
            // Text is encoded before tags are added, so only the generated tags are markup. The
            // wrapping order puts code innermost and bold outermost; a bold, italic code span
            // becomes <strong><em><code>x</code></em></strong>.
            string s = System.Net.WebUtility.HtmlEncode(sp.Text).Replace("\n", "<br/>");
            if (sp.IsCode) s = "<code>" + s + "</code>";
            if (sp.Strike) s = "<s>" + s + "</s>";
            if (sp.Underline) s = "<u>" + s + "</u>";
            if (sp.Italic) s = "<em>" + s + "</em>";
            if (sp.Bold) s = "<strong>" + s + "</strong>";
            sb.Append(s);
        }
        return sb.ToString();
    }

    internal static string BuildSpansMarkdown(List<RichSpan> spans)
    {
        return string.Concat(spans.Select(sp =>
        {
            string s = sp.Text;
            // Whitespace-only spans are returned without markers, so spaces between styled spans
            // are not wrapped in asterisks.
            if (string.IsNullOrWhiteSpace(s)) return s;
            // Only the first matching style is applied, checked in order: code, then bold-italic,
            // bold, italic, strike. For example, a span that is both bold and struck gets only
            // "**", and underline has no Markdown form here.
            if (sp.IsCode) return "`" + s + "`";
            if (sp.Bold && sp.Italic) return "***" + s + "***";
            if (sp.Bold) return "**" + s + "**";
            if (sp.Italic) return "*" + s + "*";
            if (sp.Strike) return "~~" + s + "~~";
            return s;
        }));
    }
}
