/*
 * Private helpers for a static PDF toolkit. They write OCR lines into a Word document, black out
 * or pixelate normalized rectangles on a page bitmap, and build and render a line-level comparison
 * report between two PDFs. They also parse page-range text and wrap PdfSharp and SkiaSharp
 * routines for copying, rotation-aware drawing, saving and re-encoding images. The comparison
 * flows from BuildDiffEntries, which calls ComputeLineDiff once per page index and tallies
 * additions and removals, into RenderDiffReportPdf, which lays entries out with WrapText.
 * BeginVisualPageDraw changes the graphics transform, so it has to come before any drawing on that
 * XGraphics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace TaldeBex.Services
{
/// <summary>Utilitários de PDF avançados: marcas d’água, cabeçalho/rodapé, validar/OCR, dividir, proteger, editar metadados.</summary>
public static partial class PdfPowerTools
{
    // ---------------- DOCX ----------------

    private static void WriteOcrDocx(
        List<(byte[] bytes, int w, int h, List<OcrLineData> lines, string fullText)> pageResults,
        string outputPath, string title)
    {
        // Only each page's OCR lines are written; the image bytes, sizes and fullText in each
        // tuple are not used here. The using disposes the package, which completes the file on
        // disk.
        using var doc = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);
        var mainPart = doc.AddMainDocumentPart();
        mainPart.Document = new Document();
        // FontSize values are in half-points, so the title's "32" is 16 pt and the page heading's
        // "24" is 12 pt.
        var body = mainPart.Document.AppendChild(new Body());

        // Title paragraph
        body.AppendChild(new Paragraph(
            new Run(
                new RunProperties(new Bold(), new FontSize { Val = "32" }),
                new Text(title)
            )));

        // Per-page content
        for (int pi = 0; pi < pageResults.Count; pi++)
        {
            // Page headings, numbered from 1, appear only for multi-page results; a single page
            // goes straight from the title to its lines.
            if (pageResults.Count > 1)
            {
                body.AppendChild(new Paragraph(
                    new Run(
                        new RunProperties(new Bold(), new FontSize { Val = "24" }),
                        new Text($"Página {pi + 1}")
                    )));
            }

            foreach (var line in pageResults[pi].lines)
            {
                // Each OCR line becomes its own paragraph. Preserve keeps leading, trailing and
                // repeated spaces that Word would otherwise drop.
                body.AppendChild(new Paragraph(
                    new Run(
                        new Text(line.Text) { Space = SpaceProcessingModeValues.Preserve }
                    )));
            }

            // Page break after each page except last
            if (pi < pageResults.Count - 1)
                body.AppendChild(new Paragraph(new Run(new Break { Type = BreakValues.Page })));
        }

        mainPart.Document.Save();
    }

    // ---------------- PII redaction ----------------

    internal static void ApplyRedactionRectToBitmap(SKBitmap bmp, SKCanvas canvas, PdfRedactionRect r)
    {
        // Converts the 0–1 fractions of the rectangle into pixels, flooring the origin and ceiling
        // the size so partly covered pixels are included. The clamps keep the origin inside the
        // bitmap and the size between 1 and the distance to the right or bottom edge. Example:
        // width 1000, NormX 0.25, NormW 0.1 gives bx 250 and bw 100, while NormX 1.2 gives bx 999
        // and bw 1.
        int bx = Math.Clamp((int)Math.Floor(r.NormX * bmp.Width), 0, bmp.Width - 1);
        int by = Math.Clamp((int)Math.Floor(r.NormY * bmp.Height), 0, bmp.Height - 1);
        int bw = Math.Clamp((int)Math.Ceiling(r.NormW * bmp.Width), 1, bmp.Width - bx);
        int bh = Math.Clamp((int)Math.Ceiling(r.NormH * bmp.Height), 1, bmp.Height - by);

        if (!r.Pixelate)
        {
            using var paint = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Fill };
            canvas.DrawRect(new SKRect(bx, by, bx + bw, by + bh), paint);
            return;
        }

        // Cell size is one sixth of the shorter side but never below 14 px. A 120×60 region gives
        // 60/6 = 10, raised to 14, while a 300×240 region gives 40.
        int cell = Math.Max(14, Math.Min(bw, bh) / 6);
        using var fill = new SKPaint { Style = SKPaintStyle.Fill };
        for (int py = by; py < by + bh; py += cell)
        {
            // The last row and column of cells are trimmed so no block extends past the redaction
            // area.
            int cellH = Math.Min(cell, by + bh - py);
            for (int px = bx; px < bx + bw; px += cell)
            {
                int cellW = Math.Min(cell, bx + bw - px);
                // Colour sums are accumulated as long, and each block is painted with the
                // truncated mean of the pixels read from bmp. The three-argument SKColor is fully
                // opaque.
                long sumR = 0, sumG = 0, sumB = 0, count = 0;
                for (int yy = py; yy < py + cellH; yy++)
                    for (int xx = px; xx < px + cellW; xx++)
                    {
                        var c = bmp.GetPixel(xx, yy);
                        sumR += c.Red; sumG += c.Green; sumB += c.Blue; count++;
                    }
                if (count == 0) continue;
                fill.Color = new SKColor((byte)(sumR / count), (byte)(sumG / count), (byte)(sumB / count));
                canvas.DrawRect(new SKRect(px, py, px + cellW, py + cellH), fill);
            }
        }
    }

    // ---------------- Compare (diff report) ----------------

    private static List<DiffEntry> BuildDiffEntries(
        List<PdfRenderHelper.ExtractedPage> pagesA, List<PdfRenderHelper.ExtractedPage> pagesB,
        out int addedCount, out int removedCount)
    {
        // Pages are paired by index. When one document is longer, its extra pages are diffed
        // against an empty list, so they show up entirely as Added or Removed.
        var entries = new List<DiffEntry>();
        addedCount = 0;
        removedCount = 0;

        int pageCount = Math.Max(pagesA.Count, pagesB.Count);
        for (int pi = 0; pi < pageCount; pi++)
        {
            var linesA = pi < pagesA.Count ? pagesA[pi].Lines : new List<string>();
            var linesB = pi < pagesB.Count ? pagesB[pi].Lines : new List<string>();

            var pageEntries = ComputeLineDiff(linesA, linesB);
            // All returns true for an empty sequence, so a page index with no lines on either side
            // counts as unchanged and, through the next check, adds nothing at all.
            bool unchanged = pageEntries.All(d => d.Kind == DiffKind.Context);

            if (unchanged)
            {
                if (linesA.Count > 0 || linesB.Count > 0)
                    entries.Add(new DiffEntry(DiffKind.SectionHeader, $"Página {pi + 1} — Idêntica ({linesA.Count} linha(s))"));
                continue;
            }

            // Only changed pages get a plain header and contribute to the added and removed
            // totals.
            entries.Add(new DiffEntry(DiffKind.SectionHeader, $"Página {pi + 1}"));
            foreach (var d in pageEntries)
            {
                if (d.Kind == DiffKind.Added) addedCount++;
                else if (d.Kind == DiffKind.Removed) removedCount++;
                entries.Add(d);
            }
        }

        // The list is empty only when every page index was empty in both documents, or both
        // documents had no pages.
        if (entries.Count == 0)
            entries.Add(new DiffEntry(DiffKind.Context, "Nenhuma diferença textual encontrada entre os documentos."));

        return entries;
    }

    private static List<DiffEntry> ComputeLineDiff(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        // Returns the lines of a and b in order, each marked Context, Removed or Added, using
        // ordinal string equality.
        int m = a.Count, n = b.Count;

        // Very large pages: fall back to a set-based comparison to avoid quadratic memory blowup.
        if (m * n > 250000)
        {
            // This path ignores order and counts. Every line of a is listed as Context or Removed
            // depending on whether b contains it anywhere, then lines of b absent from a are
            // appended as Added. Example: a = [x, y], b = [y, z] gives Removed x, Context y, Added
            // z.
            var entries = new List<DiffEntry>();
            var setB = new HashSet<string>(b, StringComparer.Ordinal);
            var setA = new HashSet<string>(a, StringComparer.Ordinal);
            foreach (var line in a)
                entries.Add(new DiffEntry(setB.Contains(line) ? DiffKind.Context : DiffKind.Removed, line));
            foreach (var line in b)
                if (!setA.Contains(line)) entries.Add(new DiffEntry(DiffKind.Added, line));
            return entries;
        }

        // lcs[i, j] holds the length of the longest common subsequence of a[i..] and b[j..]. The
        // extra row and column stay zero and act as the empty-suffix base case.
        int[,] lcs = new int[m + 1, n + 1];
        for (int i = m - 1; i >= 0; i--)
            for (int j = n - 1; j >= 0; j--)
                lcs[i, j] = a[i] == b[j] ? 1 + lcs[i + 1, j + 1] : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

        var result = new List<DiffEntry>();
        int x = 0, y = 0;
        // The walk follows the table. On a tie it emits Removed before Added, so within a change
        // deletions precede insertions. Example: a = [p, q], b = [p, r] gives Context p, then at
        // (1,1) lcs[2,1] = 0 ≥ lcs[1,2] = 0, so Removed q, then Added r from the trailing loop.
        while (x < m && y < n)
        {
            if (a[x] == b[y])
            {
                result.Add(new DiffEntry(DiffKind.Context, a[x]));
                x++; y++;
            }
            else if (lcs[x + 1, y] >= lcs[x, y + 1])
            {
                result.Add(new DiffEntry(DiffKind.Removed, a[x])); x++;
            }
            else
            {
                result.Add(new DiffEntry(DiffKind.Added, b[y])); y++;
            }
        }
        while (x < m) result.Add(new DiffEntry(DiffKind.Removed, a[x++]));
        while (y < n) result.Add(new DiffEntry(DiffKind.Added, b[y++]));
        return result;
    }

    private static void RenderDiffReportPdf(
        string pdfPathA, string pdfPathB, int countA, int countB,
        int addedCount, int removedCount, List<DiffEntry> entries, string outputPath)
    {
        using var doc = new PdfDocument();
        doc.Info.Title = "Órbita Docs — Relatório de Comparação de PDF";
        doc.Info.Author = "Órbita Docs";

        var fontTitle = new XFont("Arial", 15, XFontStyleEx.Bold, UnicodeFontOpts);
        var fontSub = new XFont("Arial", 9.5, XFontStyleEx.Regular, UnicodeFontOpts);
        var fontHeader = new XFont("Arial", 10.5, XFontStyleEx.Bold, UnicodeFontOpts);
        var fontBody = new XFont("Arial", 9, XFontStyleEx.Regular, UnicodeFontOpts);

        var brushDark = new XSolidBrush(ParseXColor("#0F172A"));
        var brushMuted = new XSolidBrush(ParseXColor("#475569"));
        var brushRemovedText = new XSolidBrush(ParseXColor("#B91C1C"));
        var brushRemovedBg = new XSolidBrush(ParseXColor("#FEE2E2"));
        var brushAddedText = new XSolidBrush(ParseXColor("#15803D"));
        var brushAddedBg = new XSolidBrush(ParseXColor("#DCFCE7"));
        var brushSectionBg = new XSolidBrush(ParseXColor("#F1F5F9"));
        var brushAccent = new XSolidBrush(ParseXColor("#0EA5E9"));

        PdfPage page = doc.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        XGraphics gfx = XGraphics.FromPdfPage(page);
        // Content spans the A4 width minus 40 pt margins on each side, and y is the running top
        // position, starting at the 40 pt top margin.
        double width = page.Width.Point - 80;
        double y = 40;

        // The local function reassigns the captured page, gfx and y, so all later drawing lands on
        // the new page. The old graphics are disposed before the next page's graphics are created.
        void NewPage()
        {
            gfx.Dispose();
            page = doc.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            gfx = XGraphics.FromPdfPage(page);
            y = 40;
        }

        // Header
        gfx.DrawRectangle(brushAccent, 40, y, 4, 46);
        gfx.DrawString("Órbita Docs — Relatório de Comparação de PDF", fontTitle, brushDark, new XPoint(52, y + 16));
        gfx.DrawString($"A: {Path.GetFileName(pdfPathA)} ({countA} pág)   vs   B: {Path.GetFileName(pdfPathB)} ({countB} pág)",
            fontSub, brushMuted, new XPoint(52, y + 32));
        gfx.DrawString($"Resumo: +{addedCount} adicionada(s)   ·   -{removedCount} removida(s)   ·   Gerado em {DateTime.Now:yyyy-MM-dd HH:mm}",
            fontSub, brushMuted, new XPoint(52, y + 45));
        // The header block with accent bar, title, file names, counts and timestamp occupies 64
        // pt.
        y += 64;

        foreach (var entry in entries)
        {
            // Section headers get no prefix; context lines get two spaces so they align with the
            // "+ " and "- " lines.
            string prefix = entry.Kind switch
            {
                DiffKind.Added => "+ ",
                DiffKind.Removed => "- ",
                DiffKind.Context => "  ",
                _ => string.Empty
            };
            string displayText = prefix + entry.Text;

            var font = entry.Kind == DiffKind.SectionHeader ? fontHeader : fontBody;
            // The 14 pt reduction leaves room for the 6–8 pt text indent inside the coloured band.
            var lines = WrapText(gfx, displayText, font, width - 14);
            double lineHeight = entry.Kind == DiffKind.SectionHeader ? 18 : 13.5;
            // A body entry wrapped to 2 lines is 2 × 13.5 + 3 = 30 pt tall, and a one-line header
            // is 18 + 8 = 26 pt.
            double blockHeight = lines.Count * lineHeight + (entry.Kind == DiffKind.SectionHeader ? 8 : 3);

            // A new page starts when the whole block would cross the 40 pt bottom margin, so
            // blocks are not split across pages.
            if (y + blockHeight > page.Height.Point - 40) NewPage();

            if (entry.Kind == DiffKind.SectionHeader)
            {
                // Headers get a 4 pt gap above, a band 2 pt shorter than the block, and 2 pt more
                // after it.
                y += 4;
                gfx.DrawRectangle(brushSectionBg, 40, y, width, blockHeight - 2);
                for (int i = 0; i < lines.Count; i++)
                    gfx.DrawString(lines[i], font, brushDark, new XPoint(48, y + 14 + i * lineHeight));
                y += blockHeight + 2;
            }
            else
            {
                var bg = entry.Kind switch
                {
                    DiffKind.Added => brushAddedBg,
                    DiffKind.Removed => brushRemovedBg,
                    _ => null
                };
                var fg = entry.Kind switch
                {
                    DiffKind.Added => brushAddedText,
                    DiffKind.Removed => brushRemovedText,
                    _ => brushMuted
                };

                // Context entries have no background band and use the muted text colour.
                if (bg != null) gfx.DrawRectangle(bg, 40, y, width, blockHeight);
                for (int i = 0; i < lines.Count; i++)
                    gfx.DrawString(lines[i], font, fg, new XPoint(46, y + 10.5 + i * lineHeight));
                y += blockHeight;
            }
        }

        gfx.Dispose();
        // Content streams are compressed when the report is written.
        doc.Options.CompressContentStreams = true;
        doc.Save(outputPath);
    }

    /// <summary>
    /// Greedy word wrap measured with the report's font. Splitting on single spaces turns runs of
    /// spaces into empty tokens, which rejoin as extra spaces on the line.
    /// </summary>
    private static List<string> WrapText(XGraphics gfx, string text, XFont font, double maxWidth)
    {
        // Empty text yields one empty line so the caller still reserves one line height.
        if (string.IsNullOrEmpty(text))
            return new List<string> { string.Empty };

        var result = new List<string>();
        string[] tokens = text.Split(' ');
        var current = new System.Text.StringBuilder();

        foreach (var token in tokens)
        {
            string candidate = current.Length == 0 ? token : $"{current} {token}";
            if (gfx.MeasureString(candidate, font).Width <= maxWidth)
            {
                current.Clear();
                current.Append(candidate);
                continue;
            }

            // The candidate overflowed, so the line built so far is emitted and the token starts a
            // new line.
            if (current.Length > 0)
            {
                result.Add(current.ToString());
                current.Clear();
            }

            if (gfx.MeasureString(token, font).Width <= maxWidth)
            {
                current.Append(token);
                continue;
            }

            // Word alone is wider than the line: split it by characters.
            int start = 0;
            while (start < token.Length)
            {
                int len = 1;
                while (start + len < token.Length &&
                       gfx.MeasureString(token.Substring(start, len + 1), font).Width <= maxWidth)
                    len++;
                result.Add(token.Substring(start, len));
                start += len;
            }
        }

        if (current.Length > 0) result.Add(current.ToString());
        return result;
    }

    // ---------------- Split helpers ----------------

    private static List<int> ParseRangeSpec(string spec, int totalPages)
    {
        // Returns zero-based page indices in the order given, keeping duplicates. Unparsable parts
        // and pages outside 1..totalPages are skipped. Example with 4 pages: "1-3, 5, 4-2" gives
        // [0, 1, 2, 3, 2, 1].
        var indices = new List<int>();
        foreach (var part in spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (part.Contains('-'))
            {
                // The text is split only at the first dash. "1-2-3" gives bounds "1" and "2-3",
                // which fail to parse, and "-3" gives an empty first bound, so both are ignored.
                var bounds = part.Split('-', 2, StringSplitOptions.TrimEntries);
                if (int.TryParse(bounds[0], out int start) && int.TryParse(bounds[1], out int end))
                {
                    // A descending range such as 4-2 walks backwards and yields pages 4, 3, 2.
                    int step = start <= end ? 1 : -1;
                    for (int p = start; step > 0 ? p <= end : p >= end; p += step)
                        if (p >= 1 && p <= totalPages) indices.Add(p - 1);
                }
            }
            else
            {
                if (int.TryParse(part, out int p) && p >= 1 && p <= totalPages)
                    indices.Add(p - 1);
            }
        }
        return indices;
    }

    // ---------------- PdfSharp helpers ----------------

    /// <summary>Abre um PDF em modo Import e devolve uma cópia editável com as páginas e os metadados básicos.</summary>
    private static PdfDocument OpenImportedCopy(string sourcePath)
    {
        // Pages of an Import-mode document are brought into the new document by AddPage. The
        // source is then disposed, so the returned document does not depend on the open source
        // file.
        using var src = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Import);
        var doc = new PdfDocument();
        for (int i = 0; i < src.PageCount; i++)
            doc.AddPage(src.Pages[i]);
        CopyBasicInfo(src, doc);
        return doc;
    }

    /// <summary>
    /// Only these five fields are carried over; other Info entries, such as the producer and dates,
    /// keep the new document's values.
    /// </summary>
    private static void CopyBasicInfo(PdfDocument src, PdfDocument dst)
    {
        dst.Info.Title = src.Info.Title;
        dst.Info.Author = src.Info.Author;
        dst.Info.Subject = src.Info.Subject;
        dst.Info.Keywords = src.Info.Keywords;
        dst.Info.Creator = src.Info.Creator;
    }

    /// <summary>Dimensões da página após considerar a rotação (largura/altura "visuais").</summary>
    private static (double Width, double Height) GetVisualPageSize(PdfPage page)
    {
        double w = page.Width.Point, h = page.Height.Point;
        // Normalizes Rotate into 0..359, so -90 becomes 270. Any value that is not 90 or 270 keeps
        // the unrotated size.
        int r = ((page.Rotate % 360) + 360) % 360;
        return (r == 90 || r == 270) ? (h, w) : (w, h);
    }

    /// <summary>Aplica a transformação correspondente à rotação da página para que o desenho aconteça em
    /// espaço de coordenadas "visual" (orientação em que o usuário vê a página no visualizador).
    /// Devolve o par (largura, altura) do espaço de coordenadas ativo após a transformação.</summary>
    private static (double w, double h) BeginVisualPageDraw(XGraphics gfx, PdfPage page)
    {
        double w = page.Width.Point, h = page.Height.Point;
        int r = ((page.Rotate % 360) + 360) % 360;
        // Each case moves the viewer's top-left corner to the origin. For 90, the
        // translate-then-rotate maps the visual point (0, 0) to page point (0, h), and visual x
        // runs up the page. Transforms accumulate on gfx, so this should run once per graphics
        // object before drawing.
        switch (r)
        {
            case 90:
                gfx.TranslateTransform(0, h);
                gfx.RotateTransform(-90);
                return (h, w);
            case 180:
                gfx.TranslateTransform(w, h);
                gfx.RotateTransform(180);
                return (w, h);
            case 270:
                gfx.TranslateTransform(w, 0);
                gfx.RotateTransform(90);
                return (h, w);
            default:
                return (w, h);
        }
    }

    /// <summary>Salva em arquivo temporário e substitui o original (padrão mais seguro que salvar por cima do arquivo aberto).</summary>
    private static void SaveDocumentSafe(PdfDocument doc, string sourcePath, string outputPath)
    {
        // The output directory is created if missing. The paths are compared without case, so
        // targets differing only in letter case also take the temporary-file route.
        doc.Options.CompressContentStreams = true;
        string? dir = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        bool sameTarget = string.Equals(
            Path.GetFullPath(sourcePath), Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase);

        if (!sameTarget)
        {
            doc.Save(outputPath);
            return;
        }

        // Saving to a sibling temporary file first leaves the original untouched if Save throws.
        // The Move then replaces it in one step on the same volume.
        string temp = outputPath + ".tmp";
        doc.Save(temp);
        File.Move(temp, outputPath, overwrite: true);
    }

    /// <summary>Re-encoda imagens para PNG via SkiaSharp, evitando formatos que o PdfSharp possa rejeitar.</summary>
    internal static byte[] ToTrustedPng(byte[] imageBytes)
    {
        // Decode returns null for data it cannot recognize, and that is turned into an exception
        // here rather than passing null on.
        using var skBitmap = SKBitmap.Decode(imageBytes) ?? throw new InvalidOperationException("Não foi possível decodificar a imagem.");
        using var image = SKImage.FromBitmap(skBitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Aplica "opacidade" a uma imagem com canal alfa: multiplica o alfa de cada pixel pelo fator informado,
    /// produzindo um PNG onde a opacidade fica embutida nos próprios pixels.</summary>
    private static byte[] ApplyOpacityToImagePng(byte[] imageBytes, byte opacity)
    {
        using var skBitmap = SKBitmap.Decode(imageBytes) ?? throw new InvalidOperationException("Não foi possível decodificar a imagem de marca d'água.");
        // The paint colour's alpha scales each source pixel's alpha as the image is drawn. With
        // opacity 128, a fully opaque pixel ends at about half alpha, and premultiplied storage
        // scales its colour channels to match.
        using var outBitmap = new SKBitmap(skBitmap.Width, skBitmap.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(outBitmap))
        {
            // Clearing to transparent makes pixels not covered by the drawn image fully
            // transparent.
            canvas.Clear(SKColors.Transparent);
            using var paint = new SKPaint { Color = new SKColor(255, 255, 255, opacity) };
            using var image = SKImage.FromBitmap(skBitmap);
            var rect = new SKRect(0, 0, skBitmap.Width, skBitmap.Height);
            canvas.DrawImage(image, rect, rect, SKSamplingOptions.Default, paint);
        }

        using var finalImage = SKImage.FromBitmap(outBitmap);
        using var data = finalImage.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Formata o rótulo de página; usa "n / total" quando o formato está vazio ou é inválido.</summary>
    private static string FormatPageLabel(string format, int pageNum, int total)
    {
        // Placeholder {0} is the page number and {1} the total, formatted with the current
        // culture. Example: "Página {0} de {1}" for page 3 of 10 gives "Página 3 de 10", and a
        // format such as "{2}" throws FormatException and falls back to "3 / 10".
        if (string.IsNullOrWhiteSpace(format))
            return $"{pageNum} / {total}";

        try
        {
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, format, pageNum, total);
        }
        catch (FormatException)
        {
            return $"{pageNum} / {total}";
        }
    }
}
}
