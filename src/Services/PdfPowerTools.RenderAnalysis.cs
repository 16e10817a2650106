using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;

namespace TaldeBex.Services;

/// <summary>
/// PdfPowerTools: PDF/A, nomes de seção, ponta de seta do editor e a leitura dos renders
/// (página em branco, réguas, gráficos soltos, negrito) da divisão automática e da reconstrução OCR.
/// </summary>
public static partial class PdfPowerTools
{
    // ---------------------------------------------------------------
    // PDF/A
    // ---------------------------------------------------------------

    /// <summary>
    /// Título (ou o nome do arquivo) e datas no Info, que o PDFsharp repete no manifesto XMP com o
    /// produtor; SetPdfA junta o OutputIntent GTS_PDFA1 com o perfil sRGB que o PDFsharp traz como
    /// recurso; o /ID sai sempre no trailer. O XMP é regerado ao salvar e diz sempre parte 1 /
    /// nível A, por isso a parte e o nível pedidos são escritos depois por StampPdfAIdentification.
    /// </summary>
    private static void ApplyPdfAComplianceMetadata(PdfDocument doc, string sourcePath, string part, string level)
    {
        if (string.IsNullOrWhiteSpace(doc.Info.Title))
            doc.Info.Title = Path.GetFileNameWithoutExtension(sourcePath);
        var now = DateTime.Now;
        if (doc.Info.CreationDate == default) doc.Info.CreationDate = now;
        doc.Info.ModificationDate = now;
        // PDF/A-1 assenta no PDF 1.4; a parte 2 aceita o 1.7 que o PDFsharp escreve.
        if (part == "1") doc.Version = 14;
        doc.SetPdfA();
    }

    /// <summary>
    /// Escreve no XMP do arquivo salvo a parte e o nível pedidos ("1"/"2", "A"/"B"). O pacote
    /// mantém o tamanho, para a tabela xref continuar certa: a troca é de um caractere por outro, e
    /// os valores que o PDFsharp deixa por escapar (um título "Contas &amp; notas" torna o XML
    /// inválido) são escapados no lugar da indentação, com espaços de enchimento no fim do pacote.
    /// </summary>
    private static void StampPdfAIdentification(string path, string part, string level)
    {
        byte[] bytes = File.ReadAllBytes(path);
        string raw = System.Text.Encoding.Latin1.GetString(bytes);
        // O XMP do catálogo é o último pacote: o PDFsharp cria-o depois dos outros objetos.
        int start = raw.LastIndexOf("<?xpacket begin", StringComparison.Ordinal);
        int end = start < 0 ? -1 : raw.IndexOf("<?xpacket end", start, StringComparison.Ordinal);
        if (end < 0) return;

        string xmp = System.Text.Encoding.UTF8.GetString(bytes, start, end - start)
            .Replace("<pdfaid:part>1</pdfaid:part>", $"<pdfaid:part>{part}</pdfaid:part>")
            .Replace("<pdfaid:conformance>A</pdfaid:conformance>", $"<pdfaid:conformance>{level}</pdfaid:conformance>");
        const string tags = "rdf:li|pdf:Producer|pdf:Keywords|xmp:CreatorTool";
        string escaped = Regex.Replace(xmp, $@"(?<=<(?:{tags})(?: [^>]*)?>).*?(?=</(?:{tags})>)",
            m => System.Security.SecurityElement.Escape(m.Value) ?? "");
        byte[] tidy = System.Text.Encoding.UTF8.GetBytes(Regex.Replace(escaped, @"\n[ \t]+", "\n"));
        byte[] packet = tidy.Length <= end - start
            ? tidy.Concat(Enumerable.Repeat((byte)' ', end - start - tidy.Length)).ToArray()
            : System.Text.Encoding.UTF8.GetBytes(xmp);
        if (packet.Length != end - start) return;
        packet.CopyTo(bytes, start);
        File.WriteAllBytes(path, bytes);
    }

    // ---------------------------------------------------------------
    // Nomes e desenho
    // ---------------------------------------------------------------

    /// <summary>
    /// Texto (de um QR) como nome de arquivo: sem os caracteres que o Windows recusa nem os de
    /// controlo, sem pontos e espaços nas pontas, até 80 caracteres. Vazio quer dizer "sem nome".
    /// </summary>
    private static string SanitizeFileNameSegment(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (char c in text)
            if (!char.IsControl(c) && "<>:\"/\\|?*".IndexOf(c) < 0) sb.Append(c);
        string s = sb.ToString().Trim(' ', '.');
        if (s.Length > 80) s = s[..(char.IsHighSurrogate(s[79]) ? 79 : 80)].Trim(' ', '.');
        return s;
    }

    /// <summary>
    /// Ponta preenchida em <paramref name="tip"/>, na direção from→tip: comprimento de 4× headSize
    /// (mínimo 6 pt), base com metade disso para cada lado. Sem fillColor, preenche com a cor do traço.
    /// </summary>
    private static void DrawArrowHead(XGraphics gfx, XPoint from, XPoint tip, XColor color, XColor? fillColor,
        double strokeWidth, double headSize)
    {
        double dx = tip.X - from.X, dy = tip.Y - from.Y, len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 0.01) return;
        double ux = dx / len, uy = dy / len, head = Math.Max(6, headSize * 4), half = head * 0.5;
        var bx = tip.X - ux * head;
        var by = tip.Y - uy * head;
        var points = new[] { tip, new XPoint(bx - uy * half, by + ux * half), new XPoint(bx + uy * half, by - ux * half) };
        gfx.DrawPolygon(new XPen(color, strokeWidth) { LineJoin = XLineJoin.Round },
            new XSolidBrush(fillColor ?? color), points, XFillMode.Winding);
    }

    // ---------------------------------------------------------------
    // Leitura dos renders
    // ---------------------------------------------------------------

    /// <summary>
    /// Página quase sem tinta. Conta células de 10 px com 8 ou mais pixels escuros, fora de 6% de
    /// margem (sombras e furos do scan): pontos soltos de ruído não enchem uma célula, e até uma
    /// célula em mil (mínimo 3) ainda conta como papel.
    /// </summary>
    private static bool IsBlankPageBitmap(SKBitmap bmp)
    {
        var area = new SKRectI(bmp.Width * 6 / 100, bmp.Height * 6 / 100, bmp.Width * 94 / 100, bmp.Height * 94 / 100);
        var ink = ReadInkMask(bmp, area, 140, colour: true);
        int w = area.Width, h = area.Height, cw = (w + 9) / 10, ch = (h + 9) / 10;
        var cells = new int[cw * ch];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (ink[y * w + x]) cells[y / 10 * cw + x / 10]++;
        int inked = 0;
        foreach (int n in cells) if (n >= 8) inked++;
        return inked <= Math.Max(3, cells.Length / 1000);
    }

    /// <summary>
    /// Réguas do original: passagens escuras horizontais longas (12% da largura, falhas até 2 px)
    /// e finas (até ~0,4% da altura) fora das caixas das palavras. Em pontos: linha média, início e fim.
    /// </summary>
    private static IEnumerable<(double yPt, double xPt, double xEndPt)> DetectHorizontalDividerRules(
        SKBitmap bmp, List<OcrWordData> words, double pxToPtX, double pxToPtY)
    {
        int w = bmp.Width, h = bmp.Height, minLen = Math.Max(24, w * 12 / 100), maxThick = Math.Max(3, h / 250);
        var ink = ReadInkMask(bmp, new SKRectI(0, 0, w, h), 128, colour: false);
        ClearWordBoxes(ink, w, h, words, 2);

        var rules = new List<(double, double, double)>();
        var open = new List<(int y0, int y1, int x0, int x1)>();
        for (int y = 0; y <= h; y++)
        {
            var runs = new List<(int x0, int x1)>();
            int start = -1, last = -1;
            for (int x = 0; y < h && x <= w; x++)
            {
                if (x < w && ink[y * w + x]) { if (start < 0) start = x; last = x; continue; }
                if (start < 0 || (x < w && x - last <= 2)) continue;
                if (last + 1 - start >= minLen) runs.Add((start, last + 1));
                start = -1;
            }

            // Uma passagem que toca a régua aberta na linha de cima alarga-a; a régua que não
            // continua fecha e só fica se for fina (um bloco cheio não é régua).
            var next = new List<(int y0, int y1, int x0, int x1)>();
            foreach (var r in open)
            {
                int k = runs.FindIndex(run => run.x0 < r.x1 && run.x1 > r.x0);
                if (k >= 0)
                {
                    next.Add((r.y0, y, Math.Min(r.x0, runs[k].x0), Math.Max(r.x1, runs[k].x1)));
                    runs.RemoveAt(k);
                }
                else if (r.y1 - r.y0 + 1 <= maxThick)
                    rules.Add(((r.y0 + r.y1 + 1) * 0.5 * pxToPtY, r.x0 * pxToPtX, r.x1 * pxToPtX));
            }
            foreach (var run in runs) next.Add((y, y, run.x0, run.x1));
            open = next;
        }
        return rules;
    }

    /// <summary>
    /// Gráficos soltos (logotipos, carimbos, assinaturas, fotos): tinta ou cor fora das palavras,
    /// em células de 8 px ligadas através de falhas de até uma célula. Cada grupo de pelo menos
    /// 24×24 px e menos de 60% da página sai em PNG, com as palavras que o cruzem cobertas de
    /// branco (o texto é redesenhado à parte), e posicionado em pontos.
    /// </summary>
    private static IEnumerable<(double x, double y, double w, double h, byte[] pngBytes)> ExtractIsolatedGraphicRegions(
        SKBitmap bmp, List<OcrWordData> words, double pxToPtX, double pxToPtY)
    {
        const int cell = 8;
        int w = bmp.Width, h = bmp.Height, cw = (w + cell - 1) / cell, ch = (h + cell - 1) / cell;
        var ink = ReadInkMask(bmp, new SKRectI(0, 0, w, h), 170, colour: true);
        ClearWordBoxes(ink, w, h, words, 3);
        var count = new int[cw * ch];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (ink[y * w + x]) count[y / cell * cw + x / cell]++;

        var result = new List<(double, double, double, double, byte[])>();
        var seen = new bool[count.Length];
        var stack = new Stack<int>();
        using var white = new SKPaint { Color = SKColors.White };
        for (int first = 0; first < count.Length; first++)
        {
            if (seen[first] || count[first] < 3) continue;
            int minX = cw, minY = ch, maxX = -1, maxY = -1;
            seen[first] = true;
            stack.Push(first);
            while (stack.Count > 0)
            {
                int c = stack.Pop(), cx = c % cw, cy = c / cw;
                minX = Math.Min(minX, cx); maxX = Math.Max(maxX, cx);
                minY = Math.Min(minY, cy); maxY = Math.Max(maxY, cy);
                for (int ny = Math.Max(0, cy - 2); ny <= Math.Min(ch - 1, cy + 2); ny++)
                    for (int nx = Math.Max(0, cx - 2); nx <= Math.Min(cw - 1, cx + 2); nx++)
                    {
                        int n = ny * cw + nx;
                        if (!seen[n] && count[n] >= 3) { seen[n] = true; stack.Push(n); }
                    }
            }

            var box = new SKRectI(minX * cell, minY * cell, Math.Min(w, (maxX + 1) * cell), Math.Min(h, (maxY + 1) * cell));
            if (box.Width < 24 || box.Height < 24 || (long)box.Width * box.Height > (long)w * h * 6 / 10) continue;

            using var crop = new SKBitmap(box.Width, box.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using (var canvas = new SKCanvas(crop))
            {
                canvas.DrawBitmap(bmp, box, new SKRect(0, 0, box.Width, box.Height));
                foreach (var word in words)
                    canvas.DrawRect((float)(word.Bounds.X - box.Left), (float)(word.Bounds.Y - box.Top),
                        (float)word.Bounds.Width, (float)word.Bounds.Height, white);
            }
            using var image = SKImage.FromBitmap(crop);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            result.Add((box.Left * pxToPtX, box.Top * pxToPtY, box.Width * pxToPtX, box.Height * pxToPtY, data.ToArray()));
        }
        return result;
    }

    /// <summary>
    /// Negrito pelo peso do traço na caixa (normalizada 0..1): a mediana das passagens horizontais
    /// de tinta (a grossura das hastes) sobre o corpo em pixels, que na chamada é 84% da altura da
    /// caixa. Arial regular fica perto de 0,09 em e o negrito de 0,15; letra abaixo de 9 pt engrossa
    /// com o desfoque do render e pede mais. Pouca tinta (menos de 12% da caixa) nunca é negrito.
    /// </summary>
    private static bool InferIsBoldFromBitmap(SKBitmap bmp, double nx, double ny, double nw, double nh, double fontSizePt)
    {
        int x0 = Math.Clamp((int)(nx * bmp.Width), 0, bmp.Width), y0 = Math.Clamp((int)(ny * bmp.Height), 0, bmp.Height);
        int x1 = Math.Clamp((int)Math.Ceiling((nx + nw) * bmp.Width), x0, bmp.Width);
        int y1 = Math.Clamp((int)Math.Ceiling((ny + nh) * bmp.Height), y0, bmp.Height);
        int w = x1 - x0, h = y1 - y0;
        if (w < 4 || h < 6) return false;

        var ink = ReadInkMask(bmp, new SKRectI(x0, y0, x1, y1), 128, colour: false);
        var runs = new List<int>();
        int inkCount = 0;
        for (int y = 0; y < h; y++)
        {
            int run = 0;
            for (int x = 0; x <= w; x++)
            {
                if (x < w && ink[y * w + x]) { run++; inkCount++; }
                else if (run > 0) { runs.Add(run); run = 0; }
            }
        }
        if (runs.Count < 4 || inkCount < w * h * 0.12) return false;
        runs.Sort();
        double stem = runs[runs.Count / 2] / (h * 0.84);
        return stem >= (fontSizePt < 9 ? 0.135 : 0.12);
    }

    /// <summary>
    /// Máscara de tinta de uma área do render, de qualquer SKColorType: mais escuro que darkBelow
    /// ou, com colour, cor bem saturada (carimbos, logotipos). Transparente conta como papel.
    /// </summary>
    private static bool[] ReadInkMask(SKBitmap bmp, SKRectI area, int darkBelow, bool colour)
    {
        using var converted = bmp.ColorType == SKColorType.Bgra8888 ? null : bmp.Copy(SKColorType.Bgra8888);
        var src = converted ?? bmp;
        var px = src.GetPixelSpan();
        int w = area.Width, rb = src.RowBytes;
        var mask = new bool[w * area.Height];
        for (int y = 0; y < area.Height; y++)
            for (int x = 0; x < w; x++)
            {
                int i = (area.Top + y) * rb + (area.Left + x) * 4;
                int b = px[i], g = px[i + 1], r = px[i + 2];
                if (px[i + 3] < 128) continue;
                int lum = (r * 299 + g * 587 + b * 114) / 1000;
                mask[y * w + x] = lum < darkBelow ||
                                  (colour && Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) > 90);
            }
        return mask;
    }

    /// <summary>Apaga da máscara as caixas das palavras, alargadas em pad px.</summary>
    private static void ClearWordBoxes(bool[] mask, int w, int h, List<OcrWordData> words, int pad)
    {
        foreach (var word in words)
        {
            int x0 = Math.Clamp((int)word.Bounds.X - pad, 0, w), y0 = Math.Clamp((int)word.Bounds.Y - pad, 0, h);
            int x1 = Math.Clamp((int)Math.Ceiling(word.Bounds.X + word.Bounds.Width) + pad, x0, w);
            int y1 = Math.Clamp((int)Math.Ceiling(word.Bounds.Y + word.Bounds.Height) + pad, y0, h);
            for (int y = y0; y < y1; y++) Array.Clear(mask, y * w + x0, x1 - x0);
        }
    }
}
