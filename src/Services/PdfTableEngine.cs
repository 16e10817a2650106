/*
 * Converts PDF pages into spreadsheet tables. Each page's letters are read through PdfPig and
 * mapped into a top-left, y-down view geometry, then grouped into baseline rows and words
 * (TableToken); vertical drawn segments are collected as rules. DetectTemplate finds column
 * splitters from horizontal gaps shared across rows and from those rules, and can set a header
 * band automatically. BuildGrid assigns each page's tokens to columns, and ExportXlsx or ExportCsv
 * writes the grids, with TryParseNumber turning cell text into numbers under a BR or US locale.
 * Pages with no text can be filled from OCR word boxes; to take part in column detection, this has
 * to happen before DetectTemplate.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;
using ClosedXML.Excel;

namespace TaldeBex.Services;

// =================================================================
//  PdfTableEngine: "Tabela → Excel" para fichas fiscais em PDF.
//
//  - Reconstrução de texto: glifos → remoção de glifos duplicados
//    (bold por repetição) → palavras → linhas agrupadas por baseline.
//  - Meridianos (segmentos verticais desenhados) por página.
//  - Detecção de separadores de coluna pelos vãos entre palavras e
//    pelos meridianos, com banda de cabeçalho automática opcional.
//  - Grade por página, conversão de números (BR/US, moeda, %),
//    exportação para XLSX e CSV.
//  - OCR das páginas sem texto (PDFs escaneados).
// =================================================================
public static class PdfTableEngine
{
    // ---------------------------------------------------------------
    // Geometria de página VIEW (origem no canto superior-esquerdo,
    // y para baixo, crop aplicado, rotação tratada).
    // ---------------------------------------------------------------
    private readonly struct Geo
    {
        /// <summary>
        /// OriginX/OriginY are the crop box's lower-left corner in PDF space. W/H are the view
        /// size, swapped for quarter turns. _uw/_uh keep the unrotated crop size that Map mirrors
        /// against.
        /// </summary>
        public readonly double OriginX, OriginY, W, H;
        public readonly int Rotation;
        private readonly double _uw, _uh;

        /// <summary>
        /// Both crop dimensions are clamped to at least 1, so a degenerate crop box still gives a
        /// non-zero page size.
        /// </summary>
        public Geo(Page page)
        {
            var box = page.CropBox.Bounds; // NÃO page.Width/Height: seguem o MediaBox
            OriginX = box.Left; OriginY = box.Bottom;
            double uw = Math.Max(1, box.Width), uh = Math.Max(1, box.Height);
            // Normalizes any rotation into 0..359, so -90 becomes ((-90 % 360) + 360) % 360 = 270.
            int rot = ((page.Rotation.Value % 360) + 360) % 360;
            Rotation = rot;
            if (rot == 90 || rot == 270) { W = uh; H = uw; }
            else { W = uw; H = uh; }
            _uw = uw; _uh = uh;
        }

        /// <summary>
        /// Makes the point relative to the crop origin, then applies the rotation case. In the
        /// default case y is flipped so it grows downward: with a crop height of 842, a point 800
        /// above the crop bottom maps to y = 42. Any angle other than 90, 180 or 270 takes the
        /// default branch.
        /// </summary>
        public (double x, double y) Map(double x, double y)
        {
            double dx = x - OriginX, dy = y - OriginY;
            switch (Rotation)
            {
                case 90: return (dy, dx);
                case 180: return (_uw - dx, dy);
                case 270: return (_uh - dy, _uw - dx);
                default: return (dx, _uh - dy);
            }
        }
    }

    /// <summary>
    /// Mutable per-letter record in view coordinates. Bold can be set again later, when a duplicate
    /// of this glyph is dropped.
    /// </summary>
    private sealed class Glyph
    {
        public string Value = "";
        public double Left, Right, Top, Bottom, Baseline, FontSize;
        public bool Bold;
    }

    // Teto de tokens por página (escudo): acima disso o PDF é lixo/gerado e a
    // extração para de acumular palavras.
    private const int MaxTokensPerPage = 250000;

    // ---------------------------------------------------------------
    // Extração — glifos normalizados → remoção de duplicatas → palavras
    // → linhas ordenadas por baseline.
    // ---------------------------------------------------------------
    public static List<TablePageData> ExtractAll(string pdfPath, bool removeDuplicateGlyphs, int maxPages = 2000)
    {
        // The document is opened once and pages are read in order. Reading stops after maxPages
        // pages have been added.
        var result = new List<TablePageData>();
        using var doc = PdfDocument.Open(pdfPath);
        foreach (var page in doc.GetPages())
        {
            if (result.Count >= maxPages) break;
            result.Add(ExtractPage(page, removeDuplicateGlyphs));
        }
        return result;
    }

    /// <summary>
    /// Opens the file on every call, so extracting many pages one at a time means reopening the
    /// document each time.
    /// </summary>
    public static TablePageData ExtractPage(string pdfPath, int pageNumber, bool removeDuplicateGlyphs)
    {
        using var doc = PdfDocument.Open(pdfPath);
        return ExtractPage(doc.GetPage(pageNumber), removeDuplicateGlyphs);
    }

    /// <summary>
    /// Reconstrução de texto da página:
    /// - remove glifos sobrepostos (bold em PDF = mesmo glifo repetido),
    ///   marcando a palavra como bold;
    /// - vão de 50% da largura média do char → fecha palavra;
    /// - agrupa glifos em linhas pelo baseline.
    /// Coordenadas na geometria VIEW (crop e rotação aplicados).
    /// </summary>
    public static TablePageData ExtractPage(Page page, bool removeDuplicateGlyphs)
    {
        // Width and Height are stored in view geometry, so a page with a 90 or 270 rotation
        // reports its crop height as its width.
        var geo = new Geo(page);
        var data = new TablePageData { PageNumber = page.Number, Width = geo.W, Height = geo.H };

        var glyphs = new List<Glyph>();
        foreach (var letter in page.Letters)
        {
            // Past one million glyphs the remaining letters are ignored. This keeps the later
            // per-row work bounded.
            if (glyphs.Count >= 1_000_000) break; // malformado: encerra sem loop quadrático
            var value = letter.Value ?? "";
            if (value.Length == 0) continue;
            // Both rectangle corners and both baseline ends are mapped. Left/Right come from the
            // baseline's x range and Top/Bottom from the glyph rectangle. Min/max are used because
            // rotation can reverse the order of the mapped ends.
            var r = letter.GlyphRectangle;
            var p1 = geo.Map(r.Left, r.Bottom);
            var p2 = geo.Map(r.Right, r.Top);
            var b1 = geo.Map(letter.StartBaseLine.X, letter.StartBaseLine.Y);
            var b2 = geo.Map(letter.EndBaseLine.X, letter.EndBaseLine.Y);
            // The size falls back from FontSize to PointSize and then to 10, so every glyph has a
            // positive size for the tolerances that follow.
            double fontSize = letter.FontSize > 0 ? letter.FontSize : (letter.PointSize > 0 ? letter.PointSize : 10);
            string font = letter.FontName ?? "";
            // Bold is first guessed from the font name: any name containing Bold, Black or Heavy,
            // ignoring case.
            glyphs.Add(new Glyph
            {
                Value = value,
                Left = Math.Min(b1.x, b2.x),
                Right = Math.Max(b1.x, b2.x),
                Top = Math.Min(p1.y, p2.y),
                Bottom = Math.Max(p1.y, p2.y),
                Baseline = b1.y,
                FontSize = fontSize,
                Bold = font.Contains("Bold", StringComparison.OrdinalIgnoreCase)
                    || font.Contains("Black", StringComparison.OrdinalIgnoreCase)
                    || font.Contains("Heavy", StringComparison.OrdinalIgnoreCase),
            });
        }

        if (glyphs.Count > 0)
        {
            // Median returns the upper middle of the sorted list, so sizes [8, 10, 12, 14] give
            // 12.
            data.MedianFontSize = Median(glyphs.Select(g => g.FontSize).ToList());

            // ordena pelo baseline (y) e agrupa em linhas
            glyphs.Sort((p, q) => p.Baseline.CompareTo(q.Baseline));
            var rawRows = new List<List<Glyph>>();
            List<Glyph> rowGlyphs = null;
            double rowBaseline = 0;
            foreach (var glyph in glyphs)
            {
                // A glyph joins the current row when its baseline is within max(1.2, 0.35 × its
                // font size) of the row's running mean; for a 10pt glyph that is 3.5. Because
                // glyphs are sorted by baseline, a row is never reopened once a glyph falls
                // outside it.
                if (rowGlyphs != null && Math.Abs(glyph.Baseline - rowBaseline) <= Math.Max(1.2, 0.35 * glyph.FontSize))
                {
                    rowGlyphs.Add(glyph);
                    // Incremental mean. A row at 100 that takes a glyph at 101 gets a count of 2
                    // and a mean of 100.5.
                    rowBaseline += (glyph.Baseline - rowBaseline) / rowGlyphs.Count;
                }
                else
                {
                    rowGlyphs = new List<Glyph> { glyph };
                    rawRows.Add(rowGlyphs);
                    rowBaseline = glyph.Baseline;
                }
            }

            // rowIndex advances only for rows that produced tokens, so RowIndex values are dense
            // from 0 to RowCount-1.
            int rowIndex = 0;
            foreach (var raw in rawRows)
            {
                // Left-to-right order is required twice: the duplicate lookback only scans recent
                // neighbours, and BuildTokens measures gaps from the previous glyph's right edge.
                raw.Sort((p, q) => p.Left.CompareTo(q.Left));
                // The row list is changed in place, so BuildTokens sees only the kept glyphs.
                if (removeDuplicateGlyphs) data.DuplicateGlyphsRemoved += DropDuplicateGlyphs(raw);
                var tokens = BuildTokens(raw);
                if (tokens.Count == 0) continue;
                foreach (var token in tokens) token.RowIndex = rowIndex;
                rowIndex++;
                data.Tokens.AddRange(tokens);
                // The cap is checked after a whole row is added, so a page can end slightly above
                // MaxTokensPerPage. RowCount still matches the rows that were kept.
                if (data.Tokens.Count >= MaxTokensPerPage) break;
            }
            data.RowCount = rowIndex;
        }

        // Meridianos tolerantes a falha: numa página malformada o documento
        // segue SEM meridianos.
        try { data.Rules = ExtractVerticalRules(page, geo); }
        catch { data.Rules = new List<TableRule>(); }

        // When rule extraction throws, the page keeps its tokens but has an empty rule list.
        return data;
    }

    /// <summary>Remove glifo repetido na mesma posição (artefato de bold).</summary>
    private static int DropDuplicateGlyphs(List<Glyph> sortedRow)
    {
        // Each glyph is compared with at most the last four kept glyphs. A match needs the same
        // text, a left offset below xTol and a baseline offset below yTol. Example: a 10pt glyph 6
        // wide gives xTol = max(1.5, 0.7) = 1.5 and yTol = 1.0, so the same letter drawn again 0.4
        // to the right is dropped.
        var kept = new List<Glyph>(sortedRow.Count);
        int dropped = 0;
        foreach (var g in sortedRow)
        {
            bool duplicate = false;
            double fs = Math.Max(1, g.FontSize);
            // tolerância: 7% do tamanho da fonte em x, 10% em y
            double xTol = Math.Max(0.25 * (g.Right - g.Left), 0.07 * fs);
            double yTol = 0.1 * fs;
            for (int k = kept.Count - 1; k >= 0 && k >= kept.Count - 4; k--)
            {
                var other = kept[k];
                // Scanning backwards, kept glyphs only move further left. Once one is more than a
                // font size away, no older glyph can match.
                if (g.Left - other.Left > fs) break;
                if (other.Value == g.Value && Math.Abs(g.Left - other.Left) < xTol && Math.Abs(g.Baseline - other.Baseline) < yTol)
                {
                    duplicate = true;
                    other.Bold = true; // repetição do glifo = bold
                    break;
                }
            }
            if (duplicate) dropped++;
            else kept.Add(g);
        }
        // The row is rewritten only when something was dropped. The count returned is added to the
        // page's DuplicateGlyphsRemoved.
        if (dropped > 0)
        {
            sortedRow.Clear();
            sortedRow.AddRange(kept);
        }
        return dropped;
    }

    /// <summary>Agrupa glifos da linha em palavras.</summary>
    private static List<TableToken> BuildTokens(List<Glyph> row)
    {
        // These locals accumulate the word being built. Flush emits it as a token and resets the
        // state. CharRight stores one right edge per UTF-16 character: a multi-character glyph
        // repeats its Right for each character. This keeps CharRight.Length equal to Text.Length,
        // which BuildGrid checks before splitting a word.
        var tokens = new List<TableToken>();
        System.Text.StringBuilder sb = null;
        List<float> rights = null;
        double left = 0, right = 0, top = 0, bottom = 0, baseline = 0, fsSum = 0, widthSum = 0;
        int glyphCount = 0;
        bool bold = false;

        void Flush()
        {
            // Flushing with no pending text only resets the state, so repeated spaces create no
            // empty tokens.
            if (sb == null || sb.Length == 0) { sb = null; rights = null; glyphCount = 0; return; }
            tokens.Add(new TableToken
            {
                Text = sb.ToString(),
                Left = left,
                Right = right,
                Top = top,
                Bottom = bottom,
                Baseline = baseline / Math.Max(1, glyphCount),
                FontSize = fsSum / Math.Max(1, glyphCount),
                AvgCharWidth = widthSum / Math.Max(1, glyphCount),
                Bold = bold,
                CharRight = rights.ToArray()
            });
            sb = null; rights = null; glyphCount = 0;
        }

        Glyph prev = null;
        foreach (var g in row)
        {
            // A whitespace glyph ends the word and is never appended, so token text has no
            // embedded spaces that come from the font.
            if (string.IsNullOrWhiteSpace(g.Value))
            {
                // espaço da fonte encerra a palavra
                Flush();
                prev = g;
                continue;
            }

            // The width is clamped to 0.1 so zero-width glyphs still add to the average used for
            // the gap test.
            double charWidth = Math.Max(0.1, g.Right - g.Left);
            if (sb != null && prev != null)
            {
                // vão de 50% da largura média do caractere fecha a palavra
                double avgWidth = widthSum / Math.Max(1, glyphCount);
                // The threshold is half the average glyph width of the word so far, measured from
                // the word's furthest right edge. With glyphs 5 wide the threshold is 2.5, so a
                // glyph starting 3 units after the word ends begins a new word.
                double space = 0.5 * avgWidth;
                if (g.Left - right >= space)
                    Flush();
            }

            if (sb == null)
            {
                sb = new System.Text.StringBuilder();
                rights = new List<float>();
                left = g.Left;
                right = g.Right;
                top = g.Top;
                bottom = g.Bottom;
                baseline = 0;
                fsSum = 0;
                widthSum = 0;
                bold = false;
                glyphCount = 0;
            }

            sb.Append(g.Value);
            // One entry per character of the glyph's value keeps the per-character positions
            // aligned with the text.
            for (int i = 0; i < g.Value.Length; i++) rights.Add((float)g.Right);
            right = Math.Max(right, g.Right);
            top = Math.Min(top, g.Top);
            bottom = Math.Max(bottom, g.Bottom);
            baseline += g.Baseline;
            fsSum += g.FontSize;
            widthSum += charWidth;
            glyphCount++;
            bold |= g.Bold;
            prev = g;
        }
        Flush();
        return tokens;
    }

    // ---------------------------------------------------------------
    // Meridianos: segmentos verticais em geometria VIEW.
    // ---------------------------------------------------------------
    private const int MaxRulesPerPage = 20000;

    /// <summary>
    /// Collects near-vertical segments, tested after mapping into view geometry. On a page rotated
    /// 90 or 270, segments that are horizontal in PDF space can therefore become rules.
    /// </summary>
    private static List<TableRule> ExtractVerticalRules(Page page, Geo geo)
    {
        var rules = new List<TableRule>();
        void AddRule(double x1, double y1, double x2, double y2)
        {
            var a = geo.Map(x1, y1);
            var b = geo.Map(x2, y2);
            // A segment is kept only when its mapped ends differ by at most 0.8 in x and by at
            // least 12 in y. The rule's X is the midpoint of the two ends.
            if (Math.Abs(a.x - b.x) > 0.8 || Math.Abs(a.y - b.y) < 12) return;
            rules.Add(new TableRule { X = (a.x + b.x) / 2, Y1 = Math.Min(a.y, b.y), Y2 = Math.Max(a.y, b.y) });
        }

        foreach (var path in page.ExperimentalAccess.Paths)
        {
            // The cap is checked once per path, so the count can pass MaxRulesPerPage by one
            // path's segments before stopping.
            if (rules.Count > MaxRulesPerPage) break; // malformado/gerado: encerra
            // Paths that are neither stroked nor filled draw nothing visible and are skipped.
            if (!path.IsStroked && !path.IsFilled) continue;
            foreach (var subpath in path)
            {
                var bounds = subpath.GetBoundingRectangle();
                if (bounds != null)
                {
                    // A filled rectangle at most 2.5 wide and at least 12 tall becomes a vertical
                    // rule through its centre. Its line commands are then skipped, so the same
                    // border is not added twice.
                    var b = bounds.Value;
                    // retângulo fino (borda desenhada como path, sem comando de linha)
                    if (b.Width <= 2.5 && b.Height >= 12) { AddRule((b.Left + b.Right) / 2, b.Bottom, (b.Left + b.Right) / 2, b.Top); continue; }
                    // Thin horizontal rectangles are passed on as well. AddRule keeps one only if
                    // it comes out vertical after mapping.
                    if (b.Height <= 2.5 && b.Width >= 12) { AddRule(b.Left, (b.Top + b.Bottom) / 2, b.Right, (b.Top + b.Bottom) / 2); continue; }
                }
                foreach (var command in subpath.Commands)
                {
                    // Line commands are picked out by the runtime type name, and their ends are
                    // read through dynamic binding. A binding failure here reaches ExtractPage's
                    // catch, which leaves the page with no rules.
                    if (command.GetType().Name != "Line") continue;
                    dynamic line = command;
                    AddRule((double)line.From.X, (double)line.From.Y, (double)line.To.X, (double)line.To.Y);
                }
            }
        }
        return rules;
    }

    // ---------------------------------------------------------------
    // Template: separadores de coluna + cabeçalho/rodapé.
    //
    // `seed` fornece banda, deslocamento de página par e opções de export.
    // ---------------------------------------------------------------
    public static TableTemplate DetectTemplate(IReadOnlyList<TablePageData> pages, TableTemplate seed = null, bool autoBand = false)
    {
        // The seed's band, even-page offset and export options are copied. Splitters are always
        // detected again from the pages.
        var result = new TableTemplate();
        if (seed != null)
        {
            result.HeaderY = seed.HeaderY;
            result.FooterY = seed.FooterY;
            result.EvenPageOffsetX = seed.EvenPageOffsetX;
            result.RemoveDuplicateGlyphs = seed.RemoveDuplicateGlyphs;
            result.TrailingMinus = seed.TrailingMinus;
            result.Locale = seed.Locale;
            result.AllText = seed.AllText;
            result.SplitCrossedText = seed.SplitCrossedText;
            result.SingleSheet = seed.SingleSheet;
        }

        // 1) acumula a ocupação horizontal das palavras de cada linha e procura
        //    os intervalos livres;
        // 2) meridianos desenhados também posicionam separadores.
        var wordSpans = new List<(double a, double b)>(); // (esq., dir.) de cada palavra no eixo do template
        var rules = new List<TableRule>();

        int columnRowCount = 0;
        double minLeft = double.MaxValue, maxRight = double.MinValue;
        var fontSizes = new List<double>();
        var rowsRaw = new List<(double shift, List<TableToken> row)>();
        foreach (var p in pages)
        {
            // Only with a seed, even-numbered pages have the offset subtracted, which aligns them
            // with odd pages. An offset of 12 moves a token at Left 112 to 100.
            double shift = p.PageNumber % 2 == 0 && seed != null ? seed.EvenPageOffsetX : 0;
            // Tokens whose vertical centre lies outside the seed's header/footer band are excluded
            // before any counting.
            var inBand = p.Tokens.Where(t => InBand(t, result)).ToList();
            if (inBand.Count == 0) continue;
            // Each page's rows are kept separately, keyed by RowIndex and sorted left to right, so
            // gaps are measured inside one row.
            foreach (var group in inBand.GroupBy(t => t.RowIndex))
                rowsRaw.Add((shift, group.OrderBy(t => t.Left).ToList()));
            foreach (var t in inBand) fontSizes.Add(t.FontSize);
            // só meridianos que intersectam a banda do corpo
            foreach (var r in p.Rules)
            {
                // A rule counts if any part of it overlaps the band. Its x is shifted like the
                // tokens on that page.
                double bandTop = result.HeaderY ?? double.MinValue, bandBottom = result.FooterY ?? double.MaxValue;
                if (r.Y2 < bandTop || r.Y1 > bandBottom) continue;
                rules.Add(new TableRule { X = r.X - shift, Y1 = r.Y1, Y2 = r.Y2 });
            }
        }

        // Fewer than two rows give no splitters; the template is returned with only the copied
        // settings.
        if (rowsRaw.Count < 2) { result.Normalize(); return result; }

        double rowFont = Median(fontSizes);
        // minGap = max(4, 0.7 × median font size): 7 for 10pt text. A hard break needs two gaps of
        // at least 2 × minGap (14).
        double minGap = Math.Max(4, 0.7 * rowFont);
        Func<List<TableToken>, bool> hardBreak = row =>
        {
            int big = 0;
            for (int i = 1; i < row.Count; i++) if (row[i].Left - row[i - 1].Right >= 2 * minGap) big++;
            return big >= 2; // 3 palavras separadas = linha de tabela, não rótulo + valor isolado
        };
        // Se há linhas suficientes com dois vãos grandes (3+ palavras) — pelo
        // menos 3 e metade das linhas — só elas definem as colunas; senão,
        // todas as linhas contam.
        var hardBreakRows = rowsRaw.Where(r => hardBreak(r.row)).ToList();
        // Example: with 10 rows, 5 hard-break rows are used on their own, while 4 would fall back
        // to all 10 rows.
        var columnRows = hardBreakRows.Count >= 3 && hardBreakRows.Count >= rowsRaw.Count * 0.5
            ? hardBreakRows
            : rowsRaw;
        foreach (var (shift, row) in columnRows)
        {
            foreach (var t in row)
            {
                wordSpans.Add((t.Left - shift, t.Right - shift));
                minLeft = Math.Min(minLeft, t.Left - shift);
                maxRight = Math.Max(maxRight, t.Right - shift);
            }
        }
        columnRowCount = columnRows.Count;
        // Below 6 rows a gap must be completely free of words. Otherwise 4% of the rows (at least
        // 1) may cross it, so 50 rows tolerate 2 stray words in a column gap.
        int minColumnHits = columnRowCount < 6 ? 0 : Math.Max(1, (int)(columnRowCount * 0.04));
        var events = new List<(double x, int delta)>(wordSpans.Count * 2);
        foreach (var (a, b) in wordSpans)
        {
            events.Add((a, +1));
            events.Add((b, -1));
        }
        // The sweep sorts word starts and ends by x. At equal x, ends come before starts, and the
        // zero-width intervals between tied events are skipped below.
        events.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.delta.CompareTo(b.delta));
        var free = new List<(double x1, double x2)>();
        var zero = new List<(double x1, double x2)>();
        int active = 0;
        // After event i, active is the number of word spans covering the interval up to the next
        // event. Intervals with active at most minColumnHits go into free, merged when contiguous.
        // Fully empty intervals also go into zero.
        for (int i = 0; i < events.Count - 1; i++)
        {
            active += events[i].delta;
            double x1 = events[i].x, x2 = events[i + 1].x;
            if (x2 - x1 <= 0 || active > minColumnHits) continue;
            // estende o vão adjacente quando contíguo
            if (free.Count > 0 && Math.Abs(free[^1].x2 - x1) < 1e-6) free[^1] = (free[^1].x1, x2);
            else free.Add((x1, x2));

            if (active == 0)
            {
                if (zero.Count > 0 && Math.Abs(zero[^1].x2 - x1) < 1e-6) zero[^1] = (zero[^1].x1, x2);
                else zero.Add((x1, x2));
            }
        }

        // Rules shorter than max(30, 4.2 × median font) are ignored: 42 for 10pt. Their x
        // positions are sorted and de-duplicated below.
        double minRule = Math.Max(30, 3 * rowFont * 1.4);
        var ruleXs = rules.Where(r => r.Length >= minRule).Select(r => r.X).OrderBy(x => x).ToList();
        // An x within 1.5 of the last kept value is treated as the same rule line.
        var ruleXUnique = new List<double>();
        foreach (var rx in ruleXs)
            if (ruleXUnique.Count <= 0 || Math.Abs(ruleXUnique[^1] - rx) > 1.5) ruleXUnique.Add(rx);
        foreach (var (x1, x2) in free)
        {
            // The free intervals lie between the leftmost and rightmost word edges. A gap touching
            // either end is the table's outer margin, not a column boundary.
            if (x1 <= minLeft + 0.5 || x2 >= maxRight - 0.5) continue; // margens da página
            double gapWidth = x2 - x1;
            var rulesIn = ruleXUnique.Where(rx => rx >= x1 - 1 && rx <= x2 + 1).ToList();
            // A gap narrower than minGap survives only when a rule lies within 1 of it. Gaps under
            // 1.5 are always rejected.
            if (gapWidth < minGap && rulesIn.Count == 0) continue;
            if (gapWidth < 1.5) continue;
            // meio do vão / meio do vão totalmente livre / meridiano único no vão
            double mid = (x1 + x2) / 2;
            // With no empty sub-gap, FirstOrDefault yields (0, 0), whose zero width fails the next
            // test, so the plain midpoint is kept.
            var zeroInside = zero.Where(g => g.x1 >= x1 - 1e-6 && g.x2 <= x2 + 1e-6)
                                 .OrderByDescending(g => g.x2 - g.x1).FirstOrDefault();
            if (zeroInside.x2 - zeroInside.x1 >= Math.Max(2, 0.5 * minGap))
                mid = (zeroInside.x1 + zeroInside.x2) / 2;
            // Example: free gap 100–130 has midpoint 115. A fully empty part 110–126 (16 wide, ≥
            // 3.5 for minGap 7) moves it to 118. A single rule at 122 moves it to 122. Two or more
            // rules in the gap leave the earlier choice.
            if (rulesIn.Count == 1) mid = rulesIn[0];
            // Gaps come in increasing x, so splitters stay ascending. A candidate within 1 of the
            // previous splitter is dropped.
            if (result.Splitters.Count > 0 && mid - result.Splitters[^1] <= 1) continue;
            result.Splitters.Add(mid);
        }

        result.Normalize();

        // Banda explícita sempre vence qualquer auto-banda.
        if (autoBand && pages.Count == 1)
        {
            // Example: 4 splitters give 5 expected columns and denseCount = max(2, ceil(3.0)) = 3.
            // The first row on the page whose tokens fall in at least 3 distinct columns marks the
            // table start.
            if (!result.HeaderY.HasValue && result.Splitters.Count >= 1)
            {
                int expected = result.Splitters.Count + 1;
                int denseCount = Math.Max(2, (int)Math.Ceiling(expected * 0.6));
                var firstPageRows = pages[0].Tokens.GroupBy(t => t.RowIndex).OrderBy(g => g.Key).ToList();
                int firstDenseRow = -1;
                for (int ri = 0; ri < firstPageRows.Count; ri++)
                {
                    int cols = firstPageRows[ri].Select(t => ColumnOf(result, (t.Left + t.Right) / 2)).Distinct().Count();
                    // When the hard-break rows defined the columns, the first dense row must also
                    // be a hard-break row. ReferenceEquals tells which list was chosen.
                    if (cols >= denseCount && (!ReferenceEquals(columnRows, hardBreakRows) || hardBreak(firstPageRows[ri].OrderBy(t => t.Left).ToList())))
                    { firstDenseRow = ri; break; }
                }
                // If the very first row is already dense, nothing sits above the table and no
                // header is set. Otherwise HeaderY falls halfway between the previous row's lowest
                // bottom and the dense row's highest top.
                if (firstDenseRow > 0)
                {
                    double headerBottom = firstPageRows[firstDenseRow - 1].Max(t => t.Bottom);
                    double firstDenseTop = firstPageRows[firstDenseRow].Min(t => t.Top);
                    result.HeaderY = (headerBottom + firstDenseTop) / 2;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Counts the splitters at or left of x, so a point exactly on a splitter belongs to the column
    /// on its right. With splitters [100, 200], x = 150 gives column 1.
    /// </summary>
    private static int ColumnOf(TableTemplate tpl, double x)
    {
        int i = 0;
        while (i < tpl.Splitters.Count && tpl.Splitters[i] <= x) i++;
        return i;
    }

    private static bool InBand(TableToken t, TableTemplate tpl)
    {
        // With neither HeaderY nor FooterY set, every token is in band. The comparison uses the
        // token's vertical centre.
        if (tpl.HeaderY.HasValue && t.CenterY < tpl.HeaderY.Value) return false;
        if (tpl.FooterY.HasValue && t.CenterY > tpl.FooterY.Value) return false;
        return true;
    }

    /// <summary>Palavras cortadas por algum separador de coluna.</summary>
    public static List<TableToken> FindCrossedTokens(TablePageData page, TableTemplate tpl)
    {
        // Applies the even-page offset here without checking for a seed. Each token is reported at
        // most once, however many splitters cross it.
        var result = new List<TableToken>();
        double shift = page.PageNumber % 2 == 0 ? tpl.EvenPageOffsetX : 0;
        foreach (var token in page.Tokens)
        {
            if (!InBand(token, tpl)) continue;
            foreach (var splitter in tpl.Splitters)
            {
                double s = splitter + shift;
                // A splitter crosses a word only when it lies more than 0.3 inside both edges.
                // Splitters touching a word's edge are ignored.
                if (token.Left + 0.3 < s && s < token.Right - 0.3)
                {
                    result.Add(token);
                    break;
                }
            }
        }
        return result;
    }

    // ---------------------------------------------------------------
    // Grade por página (entrada do exportador)
    // ---------------------------------------------------------------
    public static TableSheetGrid BuildGrid(TablePageData page, TableTemplate tpl)
    {
        // Normalize runs on the template passed in, so the caller's template is changed. Splitters
        // are then moved onto this page's axis using the even-page offset.
        tpl.Normalize();
        double shift = page.PageNumber % 2 == 0 ? tpl.EvenPageOffsetX : 0;
        var splitters = tpl.Splitters.Select(s => s + shift).ToArray();
        int columns = splitters.Length + 1;

        var buckets = new SortedDictionary<int, List<(int col, TableToken tok, string text)>>();
        int hits = 0;
        foreach (var token in page.Tokens)
        {
            if (!InBand(token, tpl)) continue;
            int c1 = -1, c2 = -1;
            // c1 and c2 end up as the first and last splitter indices that cut the token, or stay
            // -1 when none does.
            for (int i = 0; i < splitters.Length; i++)
            {
                bool crossesSplitter = token.Left + 0.3 < splitters[i] && splitters[i] < token.Right - 0.3;
                if (!crossesSplitter) continue;
                if (c1 < 0) c1 = i;
                c2 = i;
            }
            if (!buckets.TryGetValue(token.RowIndex, out var tokens))
                buckets[token.RowIndex] = tokens = new List<(int, TableToken, string)>();

            if (c1 < 0)
            {
                // An uncut token goes to the column whose left splitter is at or before Left +
                // 0.3. With splitters [100, 200], a token at Left 99.8 lands in column 1.
                int col = 0;
                while (col < splitters.Length && splitters[col] <= token.Left + 0.3) col++;
                tokens.Add((col, token, token.Text));
                continue;
            }
            // hits counts tokens cut by at least one splitter and becomes the grid's HitCount.
            hits++;

            if (tpl.SplitCrossedText && token.CharRight.Length == token.Text.Length)
            {
                // divide a palavra nos separadores pelas posições dos glifos
                int charStart = 0;
                // Splitting starts in the column where the word begins. Characters whose right
                // edge is at or before each cutting splitter go to the current column, and the
                // rest move on. Example: splitter 100, token Left 94, CharRight [96, 98, 100, 102,
                // 104, 106] → "ABC" in column 0, "DEF" in column 1.
                int seg = 0;
                while (seg < splitters.Length && splitters[seg] <= token.Left + 0.3) seg++;
                for (int i = c1; i <= c2; i++)
                {
                    int charEnd = charStart;
                    while (charEnd < token.Text.Length && token.CharRight[charEnd] <= splitters[i]) charEnd++;
                    if (charEnd > charStart)
                    {
                        tokens.Add((seg, token, token.Text.Substring(charStart, charEnd - charStart)));
                        charStart = charEnd;
                    }
                    // The column advances even when no character fell before this splitter, so a
                    // later piece still lands right of every splitter already passed.
                    seg = i + 1;
                }
                if (charStart < token.Text.Length)
                    tokens.Add((seg, token, token.Text.Substring(charStart)));
            }
            else
            {
                // Without splitting, or when the per-character positions do not match the text
                // length, the whole word goes to the column holding its horizontal centre.
                double centerX = (token.Left + token.Right) / 2;
                int col = 0;
                while (col < splitters.Length && splitters[col] <= centerX) col++;
                tokens.Add((col, token, token.Text));
            }
        }

        var grid = new TableSheetGrid { PageNumber = page.PageNumber, HitCount = hits };
        // Colunas "Pular" nem entram na grade (e portanto no Excel): o usuário
        // marcou a coluna para não exportar.
        var kept = new List<int>();
        // Skip columns are left out, and the remaining columns are renumbered in order. map sends
        // an original column index to its kept index, or to -1.
        for (int c = 0; c < columns; c++)
        {
            if (tpl.ColumnTypes[c] == TableColumnType.Skip) continue;
            kept.Add(c);
            grid.ColumnTypes.Add(tpl.ColumnTypes[c]);
        }
        var map = new int[columns];
        for (int i = 0; i < map.Length; i++) map[i] = -1;
        for (int m = 0; m < kept.Count; m++) map[kept[m]] = m;
        foreach (var bucket in buckets.Values)
        {
            var cells = new string[kept.Count];
            var bold = new bool[kept.Count];
            bool any = false;
            // Pieces in one column are joined with single spaces in left-to-right order. A cell is
            // bold only when every piece in it is bold.
            foreach (var group in bucket.Where(x => map[x.col] >= 0).GroupBy(x => x.col))
            {
                string text = string.Join(" ", group.OrderBy(x => x.tok.Left).Select(x => x.text)).Trim();
                if (text.Length == 0) continue;
                cells[map[group.Key]] = text;
                bold[map[group.Key]] = group.All(x => x.tok.Bold);
                any = true;
            }
            // Rows with no non-empty kept cell are dropped, so grid rows need not line up with the
            // page's RowIndex values. Unfilled cells stay null.
            if (any)
            {
                grid.Rows.Add(cells);
                grid.BoldRows.Add(bold);
            }
        }

        return grid;
    }

    // ---------------------------------------------------------------
    // Números e locale: decide BR/US por evidência, trata negativo
    // (parênteses, sinal à esquerda ou à direita), percentual e moeda,
    // e devolve o formato de número do Excel.
    // ---------------------------------------------------------------
    private static readonly Regex CurrencyRx = new(@"^(?:R\$|US\$|USD|BRL|EUR|[$€£])\s*|\s*(?:R\$|US\$|USD|BRL|EUR|[$€£])$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Só dígitos, "." e ",", com pelo menos um dígito: pontuação pura fica texto.
    private static readonly Regex NumberBodyRx = new(@"^[\d.,]*\d[\d.,]*$", RegexOptions.Compiled);

    public static NumberLocale ResolveLocale(IEnumerable<string> samples)
    {
        // Votes BR or US per sample. "1.234,56" votes BR and "1,234.56" votes US. "0,5" votes BR
        // (not 3 decimals), "1,234" casts no vote, and "1.234.567" votes BR. A tie, including no
        // votes, gives Brazil.
        int us = 0, br = 0;
        foreach (var raw in samples)
        {
            // Samples are stripped with trailing-minus handling on, so "1.234,56-" still counts as
            // a number.
            string s = StripDecorations(raw, true, out _, out _, out _);
            if (!NumberBodyRx.IsMatch(s)) continue;
            int lastDot = s.LastIndexOf('.'), lastComma = s.LastIndexOf(',');
            int dots = s.Count(ch => ch == '.'), commas = s.Count(ch => ch == ',');
            if (dots > 0 && commas > 0)
            {
                if (lastComma > lastDot) br++; else us++;
            }
            else if (commas == 1 && dots == 0) { if (s.Length - lastComma - 1 != 3) br++; } // ",768"/",7" → BR
            else if (dots == 1 && commas == 0) { if (s.Length - lastDot - 1 != 3) us++; } // ".768"/".7" → US
            else if (dots > 1 && commas == 0) br++;
            else if (commas > 1 && dots == 0) us++;
        }
        return br >= us ? NumberLocale.Brazil : NumberLocale.US;
    }

    private static string StripDecorations(string raw, bool trailingMinus, out bool negative, out bool percent, out string currency)
    {
        negative = false;
        percent = false;
        currency = null;
        // Non-breaking spaces become spaces, and the Unicode minus and en dash become "-", before
        // any sign test.
        var s = raw.Trim().Replace('\u00A0', ' ').Replace('−', '-').Replace('–', '-');
        // Parentheses and a minus sign do not cancel each other: "(-5)" stays negative.
        if (s.StartsWith("(") && s.EndsWith(")") && s.Length > 2) { negative = true; s = s[1..^1].Trim(); }
        if (s.StartsWith("-")) { negative = true; s = s[1..].Trim(); }
        else if (s.StartsWith("+")) s = s[1..].Trim();
        if (trailingMinus && s.EndsWith("-") && s.Length > 1) { negative = true; s = s[..^1].Trim(); }

        // Currency is stripped both before and after the percent sign, and the first code found is
        // kept. "(R$ 1.234,56)" yields negative, currency "R$" and body "1.234,56".
        var mc = CurrencyRx.Match(s);
        if (mc.Success) { currency = mc.Value.Trim().ToUpperInvariant(); s = CurrencyRx.Replace(s, "").Trim(); }
        if (s.EndsWith("%")) { percent = true; s = s[..^1].Trim(); }
        mc = CurrencyRx.Match(s);
        if (mc.Success) { currency ??= mc.Value.Trim().ToUpperInvariant(); s = CurrencyRx.Replace(s, "").Trim(); }
        if (trailingMinus && s.EndsWith("-") && s.Length > 1) { negative = true; s = s[..^1].Trim(); }
        // Milhar com ESPAÇO ("1 234,56") vira milhar sem separador. Só na forma
        // canônica de milhar (grupos de 3); "12 34" fica texto.
        if (System.Text.RegularExpressions.Regex.IsMatch(s, @"^\d{1,3}( \d{3})+([.,]\d+)?$"))
            s = s.Replace(" ", "");
        return s;
    }

    /// <summary>Avalia o texto da célula como número (true = número, false = texto mantido).</summary>
    public static bool TryParseNumber(string raw, NumberLocale locale, bool trailingMinus, out double value, out string format)
    {
        value = 0;
        format = "General";
        // Empty text and text over 40 characters are never numbers. The format stays "General"
        // whenever false is returned.
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > 40) return false;
        var s = StripDecorations(raw, trailingMinus, out bool negative, out bool percent, out string currency);

        if (!NumberBodyRx.IsMatch(s)) return false;     // texto real fica texto
        // Leading-zero codes such as "0123" stay text. A lone "0" does not match and can still
        // parse.
        if (System.Text.RegularExpressions.Regex.IsMatch(s, @"^0\d+$")) return false; // zero à esquerda
        // Runs of 16 or more digits stay text.
        if (System.Text.RegularExpressions.Regex.IsMatch(s, @"^\d{16,}$")) return false; // identificador numérico longo (NSU/chave)

        // Locale automático assume pt-BR: "." = milhar, "," = decimal.
        if (locale == NumberLocale.Auto) locale = NumberLocale.Brazil;

        // Decides whether each separator is a decimal point or a digit-group mark from its count,
        // its position and the locale. For example, "1.234,56" has its last separator as ','.
        int dots = s.Count(c => c == '.');
        int commas = s.Count(c => c == ',');
        int lastDot = s.LastIndexOf('.'), lastComma = s.LastIndexOf(',');
        char decimalSep = '\0';
        bool grouped = false;

        if (dots > 0 && commas > 0)
        {
            // With both separators present, the last one is the decimal point. The integer part
            // must then be strictly grouped by 3: "12.34,5" is rejected as text.
            decimalSep = lastComma > lastDot ? ',' : '.';
            grouped = true;
            char groupSep = decimalSep == ',' ? '.' : ',';
            var intPart = s[..(decimalSep == ',' ? lastComma : lastDot)];
            // PT e EN exigem grupo de 3 dígitos em todo separador; qualquer
            // outro tamanho = identificador/texto (placa "00.123.45-6", CNPJ)
            if (!Regex.IsMatch(intPart, @"^\d{1,3}(\" + groupSep + @"\d{3})+$")) return false;
        }
        else if (commas > 0)
        {
            // Several commas mean US grouping with no decimals ("1,234,567"). A single comma
            // followed by exactly 3 digits, with 1–3 digits before it, is grouping only in US
            // ("1,234" → 1234). Otherwise it is a decimal ("1,5" → 1.5, and in Brazil "1,234" →
            // 1.234).
            if (commas > 1)
            {
                grouped = true;
                if (!Regex.IsMatch(s, @"^\d{1,3}(,\d{3})+$")) return false; // milhar com ","
            }
            else if (s.Length - lastComma - 1 == 3 && lastComma >= 1 && lastComma <= 3 && locale == NumberLocale.US)
                grouped = true; // "1,234": na locale EN é milhar; em PT é decimal
            else
                decimalSep = ',';
        }
        else if (dots > 0)
        {
            // Dots mirror the comma rules. In Brazil "1.234" → 1234, but "0.768" stays decimal
            // because its integer part is "0". In US "1.234" → 1.234.
            if (dots > 1)
            {
                grouped = true;
                if (!Regex.IsMatch(s, @"^\d{1,3}(\.\d{3})+$")) return false; // milhar com "."
            }
            else if (s.Length - lastDot - 1 == 3 && lastDot >= 1 && lastDot <= 3 && s[..lastDot] != "0" && locale == NumberLocale.Brazil)
                grouped = true; // "1.234": em PT é milhar
            else
                decimalSep = '.'; // "0.768", ".7", "1.5"
        }

        int decimals = 0;
        string norm;
        // Without a decimal point every separator is removed, so "1.234.567" becomes 1234567.
        if (decimalSep == '\0')
            norm = s.Replace(".", "").Replace(",", "");
        else
        {
            // Only the last decimal separator splits the text. An empty integer part becomes "0",
            // so ".7" → 0.7, and a missing fraction such as "12," is rejected.
            int sep = s.LastIndexOf(decimalSep);
            var intPart = s[..sep].Replace(".", "").Replace(",", "");
            var fracPart = s[(sep + 1)..];
            if (fracPart.Length == 0 || fracPart.Any(c => !char.IsDigit(c))) return false;
            if (intPart.Length == 0) intPart = "0";
            norm = intPart + "." + fracPart;
            decimals = fracPart.Length;
        }
        // The normalized text always uses "." as decimal, so it is parsed with the invariant
        // culture whatever the machine locale.
        if (!double.TryParse(norm, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double number)) return false;

        if (negative) number = -number;
        // A percentage is divided by 100 and gains two decimals so the displayed precision is
        // kept. "12,5%" → 0.125 with format "0.0%".
        if (percent) { number /= 100; decimals += 2; }
        // Grouped input keeps a thousands mask: "1.234,56" → "#,##0.00". Decimal places shown are
        // capped at 10.
        string numFormat = decimals > 0
            ? (grouped ? "#,##0." : "0.") + new string('0', Math.Min(decimals, 10))
            : (grouped ? "#,##0" : "0");
        if (percent)
            numFormat = decimals > 2 ? "0." + new string('0', Math.Min(decimals - 2, 10)) + "%" : "0%";
        else if (currency != null)
        {
            // Codes are mapped to display symbols, and unknown ones are shown as matched. Currency
            // masks are always grouped: "R$ 1.234,56" → "R$" #,##0.00 with the symbol in quotes.
            var sym = currency switch { "R$" or "BRL" => "R$", "US$" or "USD" => "$", "EUR" => "€", "£" => "£", _ => currency };
            numFormat = "\"" + sym + "\" " + (decimals > 0 ? "#,##0." + new string('0', Math.Min(decimals, 10)) : "#,##0");
        }
        value = number;
        format = numFormat;
        return true;
    }

    // ---------------------------------------------------------------
    // Exportação
    // ---------------------------------------------------------------
    public static List<TableSheetGrid> BuildAllGrids(IReadOnlyList<TablePageData> pages, TableTemplate tpl)
        => pages.Select(p => BuildGrid(p, tpl)).Where(g => g.Rows.Count > 0).ToList();

    public static TableExportResult ExportXlsx(IReadOnlyList<TableSheetGrid> grids, TableTemplate tpl, string outputPath)
    {
        var result = new TableExportResult();
        // An Auto locale is resolved once from every non-null cell of every grid, text columns
        // included. The same locale then applies to all sheets.
        var locale = tpl.Locale == NumberLocale.Auto ? ResolveLocale(grids.SelectMany(g => g.Rows).SelectMany(r => r).Where(c => c != null)) : tpl.Locale;
        using var workbook = new XLWorkbook();
        IXLWorksheet current = null;
        int currentRow = 0;
        // An export with no grids still gets one sheet named "Tabela".
        if (grids.Count == 0) workbook.AddWorksheet("Tabela");
        foreach (var grid in grids)
        {
            IXLWorksheet ws;
            int r;
            // In single-sheet mode each page's rows continue below the previous page's rows.
            // Otherwise each page gets its own sheet, named by page number, starting at the top.
            if (tpl.SingleSheet)
            {
                ws = current ??= workbook.AddWorksheet("Tabela");
                r = currentRow;
            }
            else
            {
                ws = workbook.AddWorksheet("Página " + grid.PageNumber);
                r = 0;
            }
            for (int ri = 0; ri < grid.Rows.Count; ri++)
            {
                var cells = grid.Rows[ri];
                var rowBold = ri < grid.BoldRows.Count ? grid.BoldRows[ri] : null;
                // r is incremented before writing, so worksheet rows start at 1 as ClosedXML cells
                // do. Columns are shifted by one for the same reason.
                r++;
                for (int c = 0; c < cells.Length; c++)
                {
                    var raw = cells[c];
                    if (raw == null) continue;
                    var cell = ws.Cell(r, c + 1);
                    if (rowBold != null && c < rowBold.Length && rowBold[c]) cell.Style.Font.Bold = true;
                    // grid.ColumnTypes follows the kept columns, so index c here matches the
                    // cell's position after Skip columns were removed.
                    bool textCol = tpl.AllText || (c < grid.ColumnTypes.Count && grid.ColumnTypes[c] == TableColumnType.Text);
                    if (!textCol && TryParseNumber(raw, locale, tpl.TrailingMinus, out double number, out string numberFormat))
                    {
                        cell.Value = number;
                        if (numberFormat != "General") cell.Style.NumberFormat.Format = numberFormat;
                        result.NumericCells++;
                    }
                    else
                    {
                        // Text cells get the "@" format, so Excel keeps values like "0123" as text
                        // instead of converting them.
                        cell.Value = raw; // texto original verbatim
                        cell.Style.NumberFormat.Format = "@";
                        result.TextCells++;
                    }
                }
            }
            result.Rows += grid.Rows.Count;
            if (tpl.SingleSheet) currentRow = r;
            else result.Sheets++;
        }

        // In single-sheet mode the per-page sheet counter is never incremented, so the count is
        // set to 1 here.
        if (tpl.SingleSheet && current != null) result.Sheets = 1;
        foreach (var ws in workbook.Worksheets)
        {
            try
            {
                int last = ws.LastRowUsed()?.RowNumber() ?? 0;
                // Column widths are fitted from at most the first 300 used rows and kept between 8
                // and 60. Any layout error is ignored.
                if (last > 0) ws.Columns().AdjustToContents(1, Math.Min(last, 300), 8, 60);
            }
            catch { /* layout de coluna é cosmético */ }
        }

        workbook.SaveAs(outputPath);
        return result;
    }

    public static TableExportResult ExportCsv(IReadOnlyList<TableSheetGrid> grids, TableTemplate tpl, string outputPath)
    {
        var result = new TableExportResult { Sheets = 1 };
        // Written as UTF-8 with a byte-order mark and ';' as separator. Cells are written as text,
        // with no number parsing or column-type handling.
        using var writer = new StreamWriter(outputPath, false, new UTF8Encoding(true));
        foreach (var grid in grids)
            foreach (var row in grid.Rows)
            {
                // Every cell, null ones included, passes through CsvCell, so each row has one
                // field per kept column.
                writer.WriteLine(string.Join(";", row.Select(CsvCell)));
                result.Rows++;
            }
        return result;
    }

    private static string CsvCell(string text)
    {
        // Null or empty cells become empty fields.
        if (string.IsNullOrEmpty(text)) return "";
        var s = text;
        // A value starting with +, -, = or @ gets a leading apostrophe unless it parses as a
        // Brazil-locale number. "-1.234,56" stays as it is, while "=SUM(A1)" becomes "'=SUM(A1)".
        if (s.Length > 0 && (s[0] == '+' || s[0] == '-' || s[0] == '=' || s[0] == '@')
            && !TryParseNumber(s, NumberLocale.Brazil, true, out _, out _)) s = "'" + s; // anti-formula-injection
        // Fields containing ';', a quote or a line break are quoted, with inner quotes doubled:
        // a"b → "a""b".
        if (s.Contains(';') || s.Contains('"') || s.Contains('\n') || s.Contains('\r'))
            s = "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }

    // ---------------------------------------------------------------
    // OCR (PDFs escaneados): palavras do OCR viram tokens da página
    // ---------------------------------------------------------------
    public static void FillPageFromOcr(TablePageData page, IReadOnlyList<PdfRenderHelper.OcrWordRect> words, double imageWidthPx, double imageHeightPx)
    {
        // Existing tokens and rules are always discarded, even when the OCR result turns out
        // empty.
        page.Tokens.Clear();
        page.Rules.Clear();
        if (words.Count == 0 || imageWidthPx <= 0 || imageHeightPx <= 0) { page.RowCount = 0; return; }
        // Pixel boxes are scaled to the page's view size. For a page 595 wide rendered 2200 px
        // wide, sx ≈ 0.27, so a 100 px word becomes about 27 units wide.
        double sx = page.Width / imageWidthPx, sy = page.Height / imageHeightPx;
        var raw = new List<TableToken>(words.Count);
        foreach (var w in words)
        {
            var text = (w.Text ?? "").Trim();
            if (text.Length == 0 || w.Width <= 0 || w.Height <= 0) continue;
            double left = w.X * sx, right = (w.X + w.Width) * sx;
            double top = w.Y * sy, bottom = (w.Y + w.Height) * sy;
            // OCR gives no per-character positions, so the box is divided evenly. Each character's
            // right edge is spaced at equal steps, which lets BuildGrid split crossed words.
            double charWidth = (right - left) / text.Length;
            var charRight = new float[text.Length];
            for (int i = 0; i < charRight.Length; i++) charRight[i] = (float)(left + charWidth * (i + 1));
            // The baseline is set 20% of the height above the bottom and the font size to 85% of
            // the height (at least 4). Bold is never set for OCR tokens.
            raw.Add(new TableToken
            {
                Text = text,
                Left = left,
                Right = right,
                Top = top,
                Bottom = bottom,
                Baseline = bottom - 0.2 * (bottom - top),
                FontSize = Math.Max(4, (bottom - top) * 0.85),
                AvgCharWidth = charWidth,
                CharRight = charRight
            });
            if (raw.Count >= MaxTokensPerPage) break; // escudo contra PDF gerado/lixo
        }
        if (raw.Count == 0) { page.RowCount = 0; return; }
        page.MedianFontSize = Median(raw.Select(t => t.FontSize).ToList());
        // Tokens are sorted by vertical centre. A token joins the current row when its centre is
        // within max(2, half its height) of the row's running mean, using the same incremental
        // mean as the glyph rows.
        raw.Sort((a, b) => a.CenterY.CompareTo(b.CenterY));
        int rowIndex = -1;
        double rowCenter = 0;
        int rowCount = 0;
        foreach (var token in raw)
        {
            if (rowIndex < 0 || Math.Abs(token.CenterY - rowCenter) > Math.Max(2, 0.5 * (token.Bottom - token.Top)))
            { rowIndex++; rowCenter = token.CenterY; rowCount = 1; }
            else { rowCount++; rowCenter += (token.CenterY - rowCenter) / rowCount; }
            token.RowIndex = rowIndex;
        }
        // Tokens are reordered by row and then left edge, matching the order extraction produces
        // for text pages.
        page.Tokens = raw.OrderBy(t => t.RowIndex).ThenBy(t => t.Left).ToList();
        page.RowCount = rowIndex + 1;
    }

    /// <summary>OCR das páginas sem texto (escaneados), limitado a maxPages. Página que falha fica vazia.</summary>
    public static async Task<int> OcrTextlessPagesAsync(string pdfPath, List<TablePageData> pages, int maxPages = 60)
    {
        int done = 0;
        // maxPages limits pages that gained tokens, not attempts. A page that yields no words does
        // not use up the limit.
        for (int index = 0; index < pages.Count && done < maxPages; index++)
        {
            if (pages[index].Tokens.Count > 0) continue;
            try
            {
                // The list position is passed as the render page index, so pages must hold the
                // document's pages in order starting at the first.
                byte[] png = await PdfRenderHelper.RenderPageToPngBytesAsync(pdfPath, (uint)index, 2200);
                // The PNG is decoded only to learn its pixel size for scaling the OCR boxes. A
                // failed decode skips the page.
                using var bmp = SkiaSharp.SKBitmap.Decode(png);
                if (bmp == null) continue;
                var words = await PdfRenderHelper.OcrImageBytesDetailedAsync(png);
                FillPageFromOcr(pages[index], words, bmp.Width, bmp.Height);
                if (pages[index].Tokens.Count > 0) done++;
            }
            catch { /* página não renderizável: fica vazia */ }
        }
        return done;
    }

    private static double Median(List<double> values)
    {
        // An empty list gives 10, the same default size ExtractPage uses for glyphs with no size.
        if (values.Count == 0) return 10;
        var sorted = values.OrderBy(v => v).ToList();
        // For an even count this takes the upper of the two middle values.
        return sorted[sorted.Count / 2];
    }
}
