/*
 * Compares two PDFs into a single report, finds editable text boxes on a page, and writes user
 * edits into a new PDF. ComparePdfsAsync extracts structured text from both files, switches a file
 * to OCR when it has no text lines, builds diff entries and renders them as a report.
 * DetectEditableTextBlocksAsync runs the PdfPig vector detector first and falls back to Windows
 * OCR only when that detector finds nothing. ApplyPdfEdits copies the kept pages plus any blank
 * pages into a new document, maps original page indexes to output indexes, and draws each edit
 * through RenderEditElement. Every block and edit uses 0–1 coordinates with a top-left origin.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Serialization;
using SkiaSharp;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Word = UglyToad.PdfPig.Content.Word;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using DocumentFormat.OpenXml.Presentation;

using ClosedXML.Excel;
using Windows.Media.Ocr;
using Windows.Graphics.Imaging;
using WinRT;
using Windows.Globalization;
using WindowsRect = Windows.Foundation.Rect;
using Windows.UI.Text;
using TaldeBex.Models;

namespace TaldeBex.Services;

public static partial class PdfPowerTools
{
    // ─── Comparar PDFs em um documento único ────────────────────────────
    public static async Task<ConversionResult> ComparePdfsAsync(string pdfPathA, string pdfPathB, string outputPath)
    {
        // Both values are taken before the try block so the failure result can still report
        // elapsed time; only file A's size is recorded.
        var sw = Stopwatch.StartNew();
        long origSize = GetFileSizeSafe(pdfPathA);
        try
        {
            // Extraction runs on the thread pool, one file after the other.
            var pagesA = await Task.Run(() => PdfRenderHelper.ExtractStructuredPages(pdfPathA));
            var pagesB = await Task.Run(() => PdfRenderHelper.ExtractStructuredPages(pdfPathB));

            // OCR replaces a file's pages only when no page has a line; All is true for an empty
            // list, so a file with zero extracted pages also goes to OCR.
            if (pagesA.All(p => p.Lines.Count == 0)) pagesA = await ExtractOcrPagesAsync(pdfPathA);
            if (pagesB.All(p => p.Lines.Count == 0)) pagesB = await ExtractOcrPagesAsync(pdfPathB);

            // The added and removed counts come back as out values and feed both the report and
            // the success message.
            var diffEntries = BuildDiffEntries(pagesA, pagesB, out var addedCount, out var removedCount);

            // The report needs both source paths and both page counts as well as the diff entries.
            await Task.Run(() => RenderDiffReportPdf(pdfPathA, pdfPathB, pagesA.Count, pagesB.Count, addedCount, removedCount, diffEntries, outputPath));

            sw.Stop();
            return SuccessResult(
                pdfPathA,
                outputPath,
                origSize,
                sw,
                $"Comparação gerada (+{addedCount} / -{removedCount} alterações): {Path.GetFileName(outputPath)}",
                1);
        }
        catch (Exception ex) { return FailureResult(pdfPathA, sw, "Falha ao comparar PDFs", ex); }
    }
    // ─── Reconhecimento de bloco de texto editável estilo AvPad ───────────
    public static List<PdfDetectedTextBlock> DetectEditableTextBlocks(
        string pdfPath, int pageIndex, SKBitmap? renderedPage = null)
    {
        // A missing file or a negative index gives an empty list rather than an exception, and so
        // does any error inside the try block.
        var blocks = new List<PdfDetectedTextBlock>();
        if (!File.Exists(pdfPath) || pageIndex < 0) return blocks;

        try
        {
            // PdfPig numbers pages from 1, so the zero-based pageIndex is shifted by one here and
            // in the bounds check.
            using var doc = UglyToad.PdfPig.PdfDocument.Open(pdfPath);
            if (pageIndex + 1 > doc.NumberOfPages) return blocks;

            var page = doc.GetPage(pageIndex + 1);
            // The floor of 1 keeps the later divisions by page width and height finite.
            double pw = Math.Max(1, page.Width);
            double ph = Math.Max(1, page.Height);

            var words = page.GetWords().ToList();
            if (words.Count == 0) return blocks;

            // 1. Agrupa as palavras em linhas brutas com tolerância vertical (Bottom)
            var rawLines = new List<List<Word>>();
            // PDF y grows upward, so a descending Bottom puts the top of the page first. A word
            // joins the first line whose first word has a Bottom within 3.5 pt; it is compared
            // with line[0], not with a running average. Example: bottoms 700, 698 and 696 give two
            // lines, because 698 is 2 pt from 700 but 696 is 4 pt away.
            foreach (var word in words.OrderByDescending(x => x.BoundingBox.Bottom).ThenBy(x => x.BoundingBox.Left))
            {
                double wordBottom = word.BoundingBox.Bottom;
                var targetLine = rawLines.FirstOrDefault(line =>
                    Math.Abs(line[0].BoundingBox.Bottom - wordBottom) <= 3.5);

                if (targetLine != null)
                {
                    targetLine.Add(word);
                }
                else
                {
                    rawLines.Add(new List<Word> { word });
                }
            }

            // 2. Para cada linha bruta, sub-segmenta a linha em blocos de texto independentes
            // com base em distâncias horizontais (gaps de espaço largo = colunas ou caixas separadas)
            foreach (var line in rawLines)
            {
                // Each raw line was created with one word, so wordsInLine[0] always exists.
                var wordsInLine = line.OrderBy(w => w.BoundingBox.Left).ToList();
                var currentSegment = new List<Word>();
                // lastRight keeps the largest right edge seen so far, so a word that overlaps a
                // wider earlier word does not create a false gap.
                double lastRight = wordsInLine[0].BoundingBox.Right;

                currentSegment.Add(wordsInLine[0]);

                for (int i = 1; i < wordsInLine.Count; i++)
                {
                    var currentWord = wordsInLine[i];
                    // Example: lastRight 200 and next Left 220 give a gap of 20, which is above
                    // 14, so the words before it are flushed as their own block.
                    double gap = currentWord.BoundingBox.Left - lastRight;

                    // Se o gap horizontal é maior que 14 pontos (ex: coluna em CV ou tabela), quebramos o bloco
                    if (gap > 14.0)
                    {
                        // FlushSegment captures currentSegment and clears it after emitting a
                        // block, so the current word starts a new segment.
                        FlushSegment();
                    }

                    currentSegment.Add(currentWord);
                    lastRight = Math.Max(lastRight, currentWord.BoundingBox.Right);
                }

                // Flush do último segmento da linha
                FlushSegment();

                // Turns the gathered words into one block with a normalised box, a font size, a
                // style and colours; segments that hold only whitespace are dropped.
                void FlushSegment()
                {
                    if (currentSegment.Count == 0) return;

                    string text = string.Join(" ", currentSegment.Select(w => w.Text)).Trim();
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        currentSegment.Clear();
                        return;
                    }

                    // PdfPig boxes have a bottom-left origin, so the top of the segment is the
                    // largest Top and its bottom is the smallest Bottom.
                    double left = currentSegment.Min(w => w.BoundingBox.Left);
                    double right = currentSegment.Max(w => w.BoundingBox.Right);
                    double bottom = currentSegment.Min(w => w.BoundingBox.Bottom);
                    double top = currentSegment.Max(w => w.BoundingBox.Top);

                    // The y axis is flipped to a top-left origin. Example: top 800 on a page 842
                    // pt high gives ny ≈ 0.05. Capping nx and ny at 0.99 keeps 1 − nx and 1 − ny
                    // at 0.01 or more, so the width and height clamps never get a minimum above
                    // their maximum.
                    double nx = Math.Clamp(left / pw, 0d, 0.99d);
                    double ny = Math.Clamp(1d - (top / ph), 0d, 0.99d);
                    double nw = Math.Clamp((right - left) / pw, 0.008d, 1d - nx);
                    double nh = Math.Clamp((top - bottom) / ph, 0.010d, 1d - ny);

                    // Extração de fontes para CADA PALAVRA individual através das letras reais do PdfPig
                    var letters = currentSegment.SelectMany(w => w.Letters).ToList();
                    // The size is the mean letter point size, clamped to 6–72. With no letters it
                    // is 0.88 of the box height, clamped to 7–48; for example, a height of 12
                    // gives 10.56.
                    double fontSize = letters.Count > 0
                        ? Math.Clamp(letters.Average(l => l.PointSize), 6d, 72d)
                        : Math.Clamp((top - bottom) * 0.88, 7d, 48d);

                    // Extração de fonte e detecção de propriedades (Bold / Italic) real do arquivo PDF
                    string fontNamesSample = string.Join(" ", letters.Take(8).Select(l => l.FontName ?? string.Empty));
                    bool isBold = fontNamesSample.Contains("Bold", StringComparison.OrdinalIgnoreCase) ||
                                  fontNamesSample.Contains("Black", StringComparison.OrdinalIgnoreCase) ||
                                  fontNamesSample.Contains("Heavy", StringComparison.OrdinalIgnoreCase) ||
                                  fontNamesSample.Contains("Semibold", StringComparison.OrdinalIgnoreCase);
                    bool isItalic = fontNamesSample.Contains("Italic", StringComparison.OrdinalIgnoreCase) ||
                                    fontNamesSample.Contains("Oblique", StringComparison.OrdinalIgnoreCase);

                    // ── Extração completa e integrada de dados reais vetoriais ──
                    string textHex = "#0F172A";
                    string bgHex;

                    if (letters.Count > 0)
                    {
                        try
                        {
                            var color = letters[0].Color;
                            if (color != null)
                            {
                                var (r, g, b) = color.ToRGBValues();
                                byte r255 = (byte)Math.Clamp((int)Math.Round(r * 255.0), 0, 255);
                                byte g255 = (byte)Math.Clamp((int)Math.Round(g * 255.0), 0, 255);
                                byte b255 = (byte)Math.Clamp((int)Math.Round(b * 255.0), 0, 255);
                                textHex = $"#{r255:X2}{g255:X2}{b255:X2}";
                            }
                        }
                        catch { textHex = "#0F172A"; }
                    }

                    // The background is sampled from the rendered bitmap inside the normalised
                    // box; renderedPage may be null here.
                    bgHex = SamplePaperBackgroundHex(renderedPage, nx, ny, nw, nh);

                    // 3. Cria o registro DIRETO com as fontes do PDF de cada segmento (sem o método segmentador de cores)
                    blocks.Add(new PdfDetectedTextBlock
                    {
                        PageIndex = pageIndex,
                        Text = text,
                        NormX = nx,
                        NormY = ny,
                        NormW = nw,
                        NormH = nh,
                        FontSizePt = Math.Round(fontSize, 1),
                        Bold = isBold,
                        Italic = isItalic,
                        TextHexColor = textHex,
                        BgHexColor = bgHex
                    });

                    // Limpa o segmento atual para iniciar a coleta da próxima coluna/bloco na mesma linha física
                    currentSegment.Clear();
                }
            }
        }
        catch { }

        // Blocks added before an exception are still returned.
        return blocks;
    }
    // ─── Reconhecimento de bloco de texto editável estilo AvPad (COM FALLBACK OCR) ───────────
    public static async Task<List<PdfDetectedTextBlock>> DetectEditableTextBlocksAsync(
        string sourcePath, int pageIndex, SKBitmap? renderedPage = null)
    {
        // 1. Vai primeiro na leitura vetorial ultrarrápida e precisa do PdfPig
        var vectorBlocks = await Task.Run(() => DetectEditableTextBlocks(sourcePath, pageIndex, renderedPage));

        // Se bateu e achou caixas editáveis nativas do PDF, retorna e sai daqui
        if (vectorBlocks.Count > 0) return vectorBlocks;
        // This point is reached only when the vector pass found nothing; these guards match the
        // synchronous method and return that empty list.
        if (!File.Exists(sourcePath) || pageIndex < 0) return vectorBlocks;

        // tempBmp holds only a bitmap decoded in this method, so the finally block never disposes
        // the caller's renderedPage.
        SKBitmap? tempBmp = null;
        try
        {
            // 2. Garante que temos um bitmap para passar no motor OCR (se for PDF digital/imagem escaneada pura)
            var bmp = renderedPage;
            byte[] pngBytes;

            // With no preview bitmap, the page is rendered to PNG by PdfRenderHelper and decoded,
            // so the same bytes serve OCR and the bitmap serves background sampling.
            if (bmp == null)
            {
                // Re-renderiza o PDF em alta resolução para o Windows OCR se não foi fornecido
                pngBytes = await PdfRenderHelper.RenderPageToPngBytesAsync(sourcePath, (uint)pageIndex, 1800);
                tempBmp = SKBitmap.Decode(pngBytes);
                bmp = tempBmp;
            }
            else
            {
                // Usa a imagem renderizada que já veio do preview (reencapsula em memória)
                using var img = SKImage.FromBitmap(bmp);
                // A caller's bitmap is re-encoded as PNG, because the OCR call takes PNG bytes.
                using var data = img.Encode(SKEncodedImageFormat.Png, 100);
                pngBytes = data.ToArray();
            }

            // A failed decode or a tiny image ends the OCR path with the empty vector result.
            if (bmp == null || bmp.Width < 4 || bmp.Height < 4) return vectorBlocks;

            // These A4 point sizes stay in use if PdfSharp cannot open the file or the index is
            // past the last page; errors here are swallowed.
            double pageW = 595.28;
            double pageH = 841.89;

            try
            {
                using var doc = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Import);
                if (pageIndex < doc.PageCount)
                {
                    var size = GetVisualPageSize(doc.Pages[pageIndex]);
                    pageW = size.Width;
                    pageH = size.Height;
                }
            }
            catch { }

            // 3. Roda o Windows OCR se o documento for uma imagem turva/scan/sem camadas vetoriais
            var engine = CreateOcrEngine();
            // Only the recognised image width, height and lines are used from the result.
            var (_, rawW, rawH, ocrLines, _) = await RecognizePngAsync(engine, pngBytes);

            double imgW = Math.Max(1d, rawW);
            double imgH = Math.Max(1d, rawH);
            // imgScaleX is image pixels per PDF point, so the gap below is 14 pt in pixels, never
            // under 14 px. Example: 1800 px over 595.28 pt gives about 3.02, so the gap is about
            // 42 px.
            double imgScaleX = imgW / Math.Max(1, pageW);
            // Gap horizontal mínimo para separar colunas/caixas independentes na mesma linha
            double ocrSegmentGap = Math.Max(14, 14.0 * imgScaleX);
            List<PdfDetectedTextBlock> ocrBlocks = new();
            foreach (var ocrLine in ocrLines)
            {
                if (ocrLine.Words.Count == 0) continue;

                // ORDER BY crucial para não embaralhar as palavras da mesma linha e do mesmo rótulo G1 -> G2 -> G3
                var sortedWords = ocrLine.Words.OrderBy(w => w.Bounds.X).ToList();
                var currentSegment = new List<OcrWordData>();
                // The running maximum right edge keeps overlapping words from creating false gaps.
                double lastRight = sortedWords[0].Bounds.X + sortedWords[0].Bounds.Width;

                currentSegment.Add(sortedWords[0]);

                for (int i = 1; i < sortedWords.Count; i++)
                {
                    var w = sortedWords[i];
                    double gap = w.Bounds.X - lastRight;

                    if (gap > ocrSegmentGap)
                        CommitOcrSegment();

                    currentSegment.Add(w);
                    lastRight = Math.Max(lastRight, w.Bounds.X + w.Bounds.Width);
                }
                CommitOcrSegment();

                // Mirrors FlushSegment for OCR words and works in image pixels instead of PDF
                // points.
                void CommitOcrSegment()
                {
                    if (currentSegment.Count == 0) return;

                    string text = string.Join(" ", currentSegment.Select(w => w.Text)).Trim();
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        currentSegment.Clear();
                        return;
                    }

                    // OCR bounds already have a top-left origin, so no y flip is needed: top is
                    // the smallest Y and bottom the largest Y plus height.
                    double left = currentSegment.Min(w => w.Bounds.X);
                    double top = currentSegment.Min(w => w.Bounds.Y);
                    double right = currentSegment.Max(w => w.Bounds.X + w.Bounds.Width);
                    double bottom = currentSegment.Max(w => w.Bounds.Y + w.Bounds.Height);

                    // The same 0.99 caps keep the width and height clamp ranges valid.
                    double x = Math.Clamp(left / imgW, 0d, 0.99d);
                    double y = Math.Clamp(top / imgH, 0d, 0.99d);
                    double nw = Math.Clamp((right - left) / imgW, 0.008d, 1d - x);
                    double nh = Math.Clamp((bottom - top) / imgH, 0.010d, 1d - y);
                    // Pixel height is converted to points with pageH / imgH, then scaled by 0.88.
                    // Example: 40 px on a 2546 px image of an 841.89 pt page gives about 13.2 pt,
                    // then about 11.6.
                    double fontSize = Math.Clamp((bottom - top) * pageH / imgH * 0.88, 7d, 48d);

                    // Faz a amostragem instantânea do fundo cinza/testo do papel na área do segmento
                    string bgHex = SamplePaperBackgroundHex(bmp, x, y, nw, nh);

                    // OCR gives no font style or colour, so these blocks get fixed Bold and Italic
                    // values and a fixed text colour.
                    ocrBlocks.Add(new PdfDetectedTextBlock
                    {
                        PageIndex = pageIndex,
                        Text = text,
                        NormX = x,
                        NormY = y,
                        NormW = nw,
                        NormH = nh,
                        FontSizePt = Math.Round(fontSize, 1),
                        Bold = false,
                        Italic = false,
                        TextHexColor = "#0F28FF",
                        BgHexColor = bgHex
                    });

                    currentSegment.Clear();
                }
            }
            // The OCR list is returned even when it is empty; any exception returns the empty
            // vector list instead.
            return ocrBlocks;
        }
        catch { return vectorBlocks; }
        finally
        {
            // Only a bitmap decoded in this method is released.
            tempBmp?.Dispose();
        }
    }

    // ─── Aplicar edições interativas no PDF (texto, branco e anotações) ───

    public static ConversionResult ApplyPdfEdits(
        string sourcePath,
        string outputPath,
        IReadOnlyList<PdfEditElement> edits,
        int extraBlankPages = 0,
        Dictionary<int, int>? pageRotationsDeg = null,
        HashSet<int>? deletedOriginalPages = null)
    {
        // Timing and original size are captured before the try block so they are available to the
        // failure result.
        var sw = Stopwatch.StartNew();
        long origSize = GetFileSizeSafe(sourcePath);
        try
        {
            // pageIndexMap: página original → índice final depois de excluir páginas do sumário
            var pageIndexMap = new Dictionary<int, int>();

            // Import mode lets pages be copied into outputDoc through AddPage.
            using var inputRead = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Import);
            using var outputDoc = new PdfSharp.Pdf.PdfDocument();
            CopyBasicInfo(inputRead, outputDoc);

            // Adiciona apenas as páginas que NÃO foram excluídas no sumário, aplicando rotação quando solicitada
            for (int i = 0; i < inputRead.PageCount; i++)
            {
                // Deleted pages get no map entry, so the edits aimed at them are filtered out
                // below.
                if (deletedOriginalPages != null && deletedOriginalPages.Contains(i)) continue;

                var addedPage = outputDoc.AddPage(inputRead.Pages[i]);
                if (pageRotationsDeg != null && pageRotationsDeg.TryGetValue(i, out int rotDeg) && rotDeg != 0)
                {
                    // The rotation is normalised to 0–359 and added to the page's existing Rotate.
                    // Example: −90 becomes 270 and 450 becomes 90.
                    int norm = ((rotDeg % 360) + 360) % 360;
                    addedPage.Rotate = (addedPage.Rotate + norm) % 360;
                }
                // Maps an original index to its output index. Example: with three pages and page 1
                // deleted, the map is {0→0, 2→1}.
                pageIndexMap[i] = outputDoc.PageCount - 1;
            }

            // Páginas em branco vêm automaticamente como visual A4 portrait no PdfPig/PdfEditElement
            for (int i = 0; i < extraBlankPages; i++)
            {
                // Blank pages take indexes after the last source page, so edits and deletions can
                // refer to them in the same index space.
                int origIdx = inputRead.PageCount + i;
                if (deletedOriginalPages != null && deletedOriginalPages.Contains(origIdx)) continue;

                var page = outputDoc.AddPage();
                page.Size = PdfSharp.PageSize.A4;
                if (pageRotationsDeg != null && pageRotationsDeg.TryGetValue(origIdx, out int rotDeg) && rotDeg != 0)
                {
                    int norm = ((rotDeg % 360) + 360) % 360;
                    page.Rotate = (page.Rotate + norm) % 360;
                }
                pageIndexMap[origIdx] = outputDoc.PageCount - 1;
            }

            // If every page was deleted, one blank A4 page is added; it has no map entry, so no
            // edit is drawn on it.
            if (outputDoc.PageCount == 0) outputDoc.AddPage().Size = PdfSharp.PageSize.A4;

            // Edits are filtered to mapped pages and grouped by output page, so each page opens
            // one XGraphics. GroupBy keeps input order, so later edits paint over earlier ones.
            foreach (var group in edits.Where(el => pageIndexMap.ContainsKey(el.PageIndex)).GroupBy(el => pageIndexMap[el.PageIndex]))
            {
                var targetPage = outputDoc.Pages[group.Key];
                // The graphics context is disposed at the end of each page's loop, before the
                // document is saved.
                using var gfx = XGraphics.FromPdfPage(targetPage);
                // Edits are drawn in the visual width and height returned by BeginVisualPageDraw,
                // which is where the normalised coordinates are scaled.
                var (visualW, visualH) = BeginVisualPageDraw(gfx, targetPage);
                foreach (var el in group) RenderEditElement(gfx, el, visualW, visualH);
            }

            // The page count is read before saving and reported in the result.
            int savedPages = outputDoc.PageCount;

            SaveDocumentSafe(outputDoc, sourcePath, outputPath);
            sw.Stop();
            return SuccessResult(sourcePath, outputPath, origSize, sw,
                $"PDF editado salvo ({edits.Count} alteração(ões)): {Path.GetFileName(outputPath)}",
                savedPages);
        }
        catch (Exception ex) { return FailureResult(sourcePath, sw, "Falha ao aplicar edições no PDF", ex); }
    }

    /// <summary>
    /// Scales one edit's normalised coordinates by pw and ph and draws it according to its Kind.
    /// Colours go through ParseXColor with an alpha byte, and a Kind with no matching case draws
    /// nothing.
    /// </summary>
    private static void RenderEditElement(XGraphics gfx, PdfEditElement el, double pw, double ph)
    {
        switch (el.Kind)
        {
            // ── Substituir texto: apaga original + escreve novo na mesma posição ──
            case PdfEditElementKind.ReplaceText:
            {
                // Apaga a área original COM MARGEM generosa para não deixar ghost text
                double cx = el.CoverNormX * pw - 1.5;
                // The cover box grows by 1.5 pt on every side, with a minimum of 4 pt. Example:
                // CoverNormW 0.1 on a 595 pt page gives 59.5 + 3 = 62.5 pt.
                double cy = el.CoverNormY * ph - 1.5;
                double cw = Math.Max(4, el.CoverNormW * pw + 3);
                double ch = Math.Max(4, el.CoverNormH * ph + 3);
// The cover uses alpha 255 whatever Opacity is, so the original text stays hidden under it.
var coverBrush = new XSolidBrush(ParseXColor(el.CoverHexColor, 255));
                gfx.DrawRectangle(coverBrush, cx, cy, cw, ch);
                // The border frames the new text box (Norm values, with the same padding as the
                // Text case) rather than the cover area, and falls back to StrokeHexColor when
                // BorderHexColor is blank.
                if (el.BorderStrokeWidthPt > 0)
                {
                    var coverBorderPen = new XPen(ParseXColor(string.IsNullOrWhiteSpace(el.BorderHexColor) ? el.StrokeHexColor : el.BorderHexColor, el.Opacity), el.BorderStrokeWidthPt);
                    gfx.DrawRectangle(coverBorderPen, el.NormX * pw - 2, el.NormY * ph - 1, Math.Max(16, el.NormW * pw + 4), Math.Max(14, el.NormH * ph + 2));
                }
                // The text is drawn last so it sits on top of the cover.
                if (!string.IsNullOrEmpty(el.Text)) DrawTextWithWrap(gfx, el, pw, ph);
                break;
            }

            // ── Apagar: apenas retângulo sólido branco ───────────────────────────
            case PdfEditElementKind.Whiteout:
            {
                // The fill falls back to white when FillHexColor is blank and uses the edit's
                // Opacity, with a minimum size of 2 pt.
                var brush = new XSolidBrush(ParseXColor(string.IsNullOrWhiteSpace(el.FillHexColor) ? "#FFFFFF" : el.FillHexColor, el.Opacity));
                gfx.DrawRectangle(brush, el.NormX * pw, el.NormY * ph,
                    Math.Max(2, el.NormW * pw), Math.Max(2, el.NormH * ph));
                break;
            }

            // ── Texto: composição com caixa de texto interna no editor ────────
            case PdfEditElementKind.Text:
            {
                // The box is padded by 2 pt horizontally and 1 pt vertically, with a minimum of 16
                // × 14 pt, so the fill and border surround the text.
                double tx = el.NormX * pw - 2;
                double ty = el.NormY * ph - 1;
                double tw = Math.Max(16, el.NormW * pw + 4);
                double th = Math.Max(14, el.NormH * ph + 2);

                // The fill is optional; a blank colour leaves the page showing through.
                var fillHex = el.FillHexColor;
                if (!string.IsNullOrWhiteSpace(fillHex))
                {
                    var brush = new XSolidBrush(ParseXColor(fillHex, el.Opacity));
                    gfx.DrawRectangle(brush, tx, ty, tw, th);
                }
                if (el.BorderStrokeWidthPt > 0)
                {
                    var textBorderColor = ParseXColor(string.IsNullOrWhiteSpace(el.BorderHexColor) ? el.StrokeHexColor : el.BorderHexColor, el.Opacity);
                    var borderPen = new XPen(textBorderColor, el.BorderStrokeWidthPt);
                    gfx.DrawRectangle(borderPen, tx, ty, tw, th);
                }
                if (!string.IsNullOrEmpty(el.Text))
                    DrawTextWithWrap(gfx, el, pw, ph);
                break;
            }

            // ── Grifar: retângulo semitransparente sobre o trecho selecionado ─
            case PdfEditElementKind.Highlight:
            {
                // Highlight alpha is kept between 30 and 145, so an opacity of 255 becomes 145 and
                // 10 becomes 30.
                byte opa = Math.Min((byte)145, Math.Max((byte)30, el.Opacity));
                var hlBrush = new XSolidBrush(ParseXColor(el.StrokeHexColor, opa));
                gfx.DrawRectangle(hlBrush,
                    el.NormX * pw, el.NormY * ph,
                    Math.Max(4, el.NormW * pw), Math.Max(4, el.NormH * ph));
                break;
            }

            // ── Retângulo vazado / caixa ─────────────────────────────────────────
            case PdfEditElementKind.Rect:
            {
                double x = el.NormX * pw;
                double y = el.NormY * ph;
                double w = Math.Max(2, el.NormW * pw);
                double h = Math.Max(2, el.NormH * ph);
                if (!string.IsNullOrWhiteSpace(el.FillHexColor))
                    gfx.DrawRectangle(new XSolidBrush(ParseXColor(el.FillHexColor, el.Opacity)), x, y, w, h);
                // The fill is drawn before the outline so the outline stays visible. The outline
                // is drawn in every case, with a width of at least 0.5 pt.
                var rpen = new XPen(ParseXColor(el.StrokeHexColor, el.Opacity), Math.Max(0.5, el.StrokeWidthPt));
                gfx.DrawRectangle(rpen, x, y, w, h);
                break;
            }

            // ── Elipse ───────────────────────────────────────────────────────────
            case PdfEditElementKind.Ellipse:
            {
                // Same rules as the rectangle: an optional fill first, then an outline at least
                // 0.5 pt wide.
                double x = el.NormX * pw;
                double y = el.NormY * ph;
                double w = Math.Max(2, el.NormW * pw);
                double h = Math.Max(2, el.NormH * ph);
                if (!string.IsNullOrWhiteSpace(el.FillHexColor))
                    gfx.DrawEllipse(new XSolidBrush(ParseXColor(el.FillHexColor, el.Opacity)), x, y, w, h);
                var epen = new XPen(ParseXColor(el.StrokeHexColor, el.Opacity), Math.Max(0.5, el.StrokeWidthPt));
                gfx.DrawEllipse(epen, x, y, w, h);
                break;
            }

            // ── Linha / Seta ─────────────────────────────────────────────────────
            case PdfEditElementKind.Arrow:
            case PdfEditElementKind.Line:
            {
                // With two or more points, the first and last points are used and the middle ones
                // are ignored. Otherwise the box diagonal is used; for example, (0.1, 0.1, 0.2, 0)
                // gives a line from (0.1, 0.1) to (0.3, 0.1).
                var p0 = el.PointsNorm.Count >= 2 ? new XPoint(el.PointsNorm[0].nx * pw, el.PointsNorm[0].ny * ph)
                                                   : new XPoint(el.NormX * pw, el.NormY * ph);
                var p1 = el.PointsNorm.Count >= 2 ? new XPoint(el.PointsNorm[^1].nx * pw, el.PointsNorm[^1].ny * ph)
                                                   : new XPoint((el.NormX + el.NormW) * pw, (el.NormY + el.NormH) * ph);

                var lineColor = ParseXColor(el.StrokeHexColor, el.Opacity);
                // Stroke width is at least 0.8 pt, and this same width is passed to DrawArrowHead.
                double strokeWidth = Math.Max(0.8, el.StrokeWidthPt);
                gfx.DrawLine(new XPen(lineColor, strokeWidth) { LineCap = PdfSharp.Drawing.XLineCap.Round }, p0, p1);
                // Only the Arrow kind adds a head; Line stops after the shaft.
                if (el.Kind == PdfEditElementKind.Arrow) DrawArrowHead(gfx, p0, p1, lineColor, null, strokeWidth, strokeWidth);
                break;
            }

            // ── Caneta livre ─────────────────────────────────────────────────────
            case PdfEditElementKind.Pen:
                // Strokes with fewer than two points draw nothing.
                if (el.PointsNorm.Count >= 2)
                {
                    // The whole point list is drawn as one polyline with round caps and joins.
                    var xpts = el.PointsNorm.Select(pt => new XPoint(pt.nx * pw, pt.ny * ph)).ToArray();
                    var ppen = new XPen(ParseXColor(el.StrokeHexColor, el.Opacity), Math.Max(0.8, el.StrokeWidthPt))
                    { LineCap = PdfSharp.Drawing.XLineCap.Round, LineJoin = PdfSharp.Drawing.XLineJoin.Round };
                    gfx.DrawLines(ppen, xpts);
                }
                break;

            // ── Imagem (PNG/JPEG) ────────────────────────────────────────────────
            case PdfEditElementKind.Image:
                // Image edits with null or empty bytes are skipped.
                if (el.ImageBytes != null && el.ImageBytes.Length > 0)
                {
                    // Opacity below 250 makes ApplyOpacityToImagePng rewrite the image; otherwise
                    // it goes through ToTrustedPng.
                    bool needsOpacity = el.Opacity < 250;
                    // PdfSharp aceita PNG, JPEG, BMP, GIF, TIFF nativamente via XImage
                    // Aplica opacidade  reescrevendo o PNG com alpha se necessário
                    byte[] imgBytes = needsOpacity
                        ? ApplyOpacityToImagePng(el.ImageBytes, el.Opacity)
                        : ToTrustedPng(el.ImageBytes);

                    using var ms = new MemoryStream(imgBytes);
                    // Acesso direto PdfSharp.Drawing.XImage usando nome completo para evitar conflito com Word.Image do PdfPig
                    using var xImg = PdfSharp.Drawing.XImage.FromStream(ms);
                    // The image is stretched to the edit box, with a minimum of 6 pt on each side.
                    gfx.DrawImage(xImg,
                        el.NormX * pw, el.NormY * ph,
                        Math.Max(6, el.NormW * pw), Math.Max(6, el.NormH * ph));
                }
                break;
        }
    }
}
