/*
 * Converts spreadsheet files between XLSX, XLS, CSV, TSV, ODS and JSON inputs and XLSX, ODS, CSV,
 * TSV, JSON, HTML, Markdown and PDF outputs, and runs a small set of sheet tools. ConvertAsync
 * does the work on a background task. It either hands off to ExecuteSheetTool or reads the source
 * through LoadAllSheets into a list of SpreadsheetTab objects, which hold ragged rows of strings.
 * One writer per target extension then turns those tabs into a file, and the outcome becomes a
 * ConversionResult. The tab model is the only data the readers and writers share. Per-cell styles
 * come only from XLSX input, and only the PDF writer reads them. Output folders and unique file
 * names come from ImageConverter helpers.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using System.Xml.Linq;
using TaldeBex.Models;
using ClosedXML.Excel;
using PdfSharp.Pdf;
using PdfSharp.Drawing;

namespace TaldeBex.Services.Converters
{
    /// <summary>
    /// Has no instance state: the only field is a static read-only table, and every reader and
    /// writer gets all its input through parameters.
    /// </summary>
    public class SpreadsheetConverter : IFileConverter
    {
        /// <summary>
        /// Lowercase with a leading dot, because CanHandle lowercases the incoming extension before
        /// it compares. .xls is listed so it can be read as input, but ConvertAsync has no writer
        /// case for it as a target.
        /// </summary>
        private static readonly string[] SupportedExtensions = [".xlsx", ".xls", ".csv", ".tsv", ".ods", ".json"];

        /// <summary>Aba/estilo de célula herdado da origem (ClosedXML ou similar).</summary>
        public sealed class SpreadsheetTab
        {
            /// <summary>
            /// Fallback name for tabs built without one. ConvertAsync replaces it with the source
            /// base name when a read yields no tabs at all.
            /// </summary>
            public string Name { get; set; } = "Planilha1";
            /// <summary>
            /// Rows may differ in length. The XLSX, HTML, Markdown, JSON and PDF writers all treat
            /// row 0 as the header row.
            /// </summary>
            public List<List<string>> Rows { get; set; } = [];
            /// <summary>
            /// Indexed [row][column] in parallel with Rows. Only the XLSX reader fills it, so it
            /// stays null for every other source. An entry may itself be null, which means the cell
            /// has default formatting.
            /// </summary>
            public List<List<SpreadsheetCellStyle>>? CellStyles { get; set; }
        }

        /// <summary>
        /// Holds the formatting traits the PDF renderer can reproduce. A null color means "use the
        /// renderer's default", not "no color".
        /// </summary>
        public sealed class SpreadsheetCellStyle
        {
            /// <summary>Cor de fundo em hex (#112233).</summary>
            public string? BgHex { get; set; }

            /// <summary>Cor do texto em hex (#445566).</summary>
            public string? FgHex { get; set; }

            /// <summary>
            /// In the PDF, Bold and Italic together choose one of the four 8-point body fonts.
            /// </summary>
            public bool Bold { get; set; }
            public bool Italic { get; set; }

            /// <summary>Auto | Left | Center | Right</summary>
            public string HorizontalAlign { get; set; } = "Auto";
        }

        /// <summary>
        /// A Spreadsheet category match wins whatever the extension is. Otherwise the lookup
        /// ignores case, so ".XLSX" becomes ".xlsx" and matches. An extension without its dot, such
        /// as "xlsx", does not match.
        /// </summary>
        public bool CanHandle(string extension, FileCategory category)
        {
            if (category == FileCategory.Spreadsheet) return true;
            var ext = extension.ToLowerInvariant();
            return Array.Exists(SupportedExtensions, e => e == ext);
        }

        /// <summary>
        /// The file size is read before Task.Run and outside the try. If the source is missing,
        /// FileInfo.Length throws here, so the returned task faults instead of returning a failed
        /// ConversionResult.
        /// </summary>
        public async Task<ConversionResult> ConvertAsync(string sourcePath, WheelSlice targetSlice, UserSettings settings)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var originalSize = new FileInfo(sourcePath).Length;

            // Runs all blocking file I/O and library work on a pool thread. Every exception inside
            // becomes a result with Success = false.
            return await Task.Run(() =>
            {
                try
                {
                    string outputDir = ImageConverter.ResolveOutputDir(sourcePath, settings);
                    string baseName = Path.GetFileNameWithoutExtension(sourcePath);
                    string sourceExt = Path.GetExtension(sourcePath).ToLowerInvariant();

                    // Tool slices skip format conversion entirely. ExecuteSheetTool builds its own
                    // result and stops the shared stopwatch itself.
                    if (targetSlice.Type == SliceType.Tool)
                    {
                        return ExecuteSheetTool(sourcePath, targetSlice.Id, outputDir, baseName, sourceExt, originalSize, sw, settings);
                    }

                    // CONVERSÃO CLÁSSICA DE FORMATO DE PLANILHA
                    string targetExt = targetSlice.TargetExtension.StartsWith(".")
                        ? targetSlice.TargetExtension.ToLowerInvariant()
                        : "." + targetSlice.TargetExtension.ToLowerInvariant();

                    // The output name is picked from the base name and the target extension before
                    // the source is read. For CSV and TSV this path holds only the first tab.
                    string outputPath = ImageConverter.GetUniqueFilePath(outputDir, baseName, targetExt, settings.OverwriteExisting);
                    // Empty JSON, a JSON scalar root or an empty ODS can produce zero tabs. The
                    // added empty tab makes sure tabs[0] exists, and the CSV branch depends on
                    // that.
                    var tabs = LoadAllSheets(sourcePath, sourceExt);
                    if (tabs.Count == 0) tabs.Add(new SpreadsheetTab { Name = baseName });

                    // outputSize adds up the bytes of every file written. batchCount counts those
                    // files and grows only when extra CSV or TSV tabs are written.
                    long outputSize = 0;
                    int batchCount = 1;

                    switch (targetExt)
                    {
                        case ".xlsx":
                            SaveSheetsToXlsx(tabs, outputPath);
                            outputSize = new FileInfo(outputPath).Length;
                            break;

                        case ".ods":
                            SaveSheetsToOds(tabs, outputPath);
                            outputSize = new FileInfo(outputPath).Length;
                            break;

                        case ".csv":
                        case ".tsv":
                            // CSV is written with a UTF-8 byte order mark and TSV without one.
                            var delim = targetExt == ".tsv" ? "\t" : ",";
                            bool bom = targetExt == ".csv";
                            // The first tab is always written to outputPath, even when it has no
                            // rows.
                            SaveGridDelimited(tabs[0].Rows, outputPath, delim, bom);
                            outputSize = new FileInfo(outputPath).Length;
                            // Each remaining tab that has rows gets its own file named base_tab.
                            // For example, book.xlsx with tabs Sales, Costs and an empty Notes
                            // produces book.csv and book_Costs.csv. Notes is skipped, so
                            // batchCount is 2.
                            for (int i = 1; i < tabs.Count; i++)
                            {
                                if (tabs[i].Rows.Count == 0) continue;
                                string safe = SanitizeFileSegment(tabs[i].Name);
                                string extraPath = ImageConverter.GetUniqueFilePath(outputDir, $"{baseName}_{safe}", targetExt, settings.OverwriteExisting);
                                SaveGridDelimited(tabs[i].Rows, extraPath, delim, bom);
                                outputSize += new FileInfo(extraPath).Length;
                                batchCount++;
                            }
                            break;

                        case ".json":
                            SaveSheetsToJson(tabs, outputPath);
                            outputSize = new FileInfo(outputPath).Length;
                            break;

                        case ".html":
                            SaveSheetsToHtml(tabs, outputPath, baseName);
                            outputSize = new FileInfo(outputPath).Length;
                            break;

                        case ".md":
                            SaveSheetsToMarkdown(tabs, outputPath, baseName);
                            outputSize = new FileInfo(outputPath).Length;
                            break;

                        case ".pdf":
                            SaveSheetsToPdf(tabs, outputPath, baseName);
                            outputSize = new FileInfo(outputPath).Length;
                            break;

                        // Thrown inside the try, so an unknown target becomes a failed result
                        // whose message names the extension.
                        default:
                            throw new NotSupportedException($"Conversão de planilha para {targetExt} não suportada.");
                    }

                    sw.Stop();
                    // The note counts every loaded tab, including empty ones that the CSV, TSV or
                    // PDF paths did not write.
                    string tabsNote = tabs.Count > 1 ? $" ({tabs.Count} abas preservadas)" : string.Empty;

                    return new ConversionResult
                    {
                        Success = true,
                        SourcePath = sourcePath,
                        OutputPath = outputPath,
                        OriginalSizeBytes = originalSize,
                        OutputSizeBytes = outputSize,
                        Duration = sw.Elapsed,
                        BatchCount = batchCount,
                        Message = $"Planilha convertida para {Path.GetFileName(outputPath)}{tabsNote}"
                    };
                }
                catch (Exception ex)
                {
                    // OutputPath is left unset on failure. Files written before the exception
                    // remain on disk.
                    sw.Stop();
                    return new ConversionResult
                    {
                        Success = false,
                        SourcePath = sourcePath,
                        ErrorMessage = ex.Message,
                        Duration = sw.Elapsed,
                        Message = $"Falha na conversão de planilha: {ex.Message}"
                    };
                }
            });
        }

        // ── Leitura (todas as abas) ───────────────────────────────────────

        public static List<SpreadsheetTab> LoadAllSheets(string sourcePath, string ext)
        {
            // Dispatches on the extension, which must already be lowercase with a leading dot. Any
            // other value reaches the throw at the end.
            var tabs = new List<SpreadsheetTab>();

            if (ext == ".xlsx")
            {
                // Every worksheet becomes one tab. Each tab is the rectangle from A1 to the last
                // used row and column, so leading blank rows and columns stay as empty strings and
                // all rows in a sheet have the same width.
                using var wb = new XLWorkbook(sourcePath);
                foreach (var ws in wb.Worksheets)
                {
                    var tab = new SpreadsheetTab { Name = ws.Name, CellStyles = [] };
                    // A worksheet with no used cells gives 0 for both bounds and yields a tab with
                    // no rows.
                    int lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
                    int lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
                    for (int r = 1; r <= lastRow; r++)
                    {
                        var row = new List<string>(lastCol);
                        var rowStyles = new List<SpreadsheetCellStyle>(lastCol);
                        for (int c = 1; c <= lastCol; c++)
                        {
                            var cell = ws.Cell(r, c);
                            // Takes the text the cell's number format produces, not the raw stored
                            // value.
                            row.Add(cell.GetFormattedString(null));
                            // Styles are collected in step with the values, so CellStyles[r][c]
                            // always matches Rows[r][c].
                            rowStyles.Add(ExtractXlCellStyle(cell, wb));
                        }
                        tab.Rows.Add(row);
                        tab.CellStyles.Add(rowStyles);
                    }
                    tabs.Add(tab);
                }
                return tabs;
            }

            if (ext == ".csv" || ext == ".tsv")
            {
                // TSV always splits on tab characters. CSV picks semicolon or comma by sniffing
                // the first line.
                char delimiter = ext == ".tsv" ? '\t' : DetectCsvDelimiter(sourcePath);
                tabs.Add(new SpreadsheetTab
                {
                    Name = Path.GetFileNameWithoutExtension(sourcePath),
                    Rows = ParseDelimitedFile(sourcePath, delimiter)
                });
                return tabs;
            }

            if (ext == ".ods")
            {
                return ReadOdsSheets(sourcePath);
            }

            if (ext == ".json")
            {
                return ReadJsonSheets(sourcePath);
            }

            // ExcelDataReader exposes each worksheet as one result set. The do/while reads the
            // first sheet before NextResult moves on, and stops once no result set is left.
            if (ext == ".xls")
            {
                // Legacy BIFF workbooks name their text code page; .NET needs the provider for those.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                using var stream = File.OpenRead(sourcePath);
                using var reader = ExcelDataReader.ExcelReaderFactory.CreateBinaryReader(stream);
                do
                {
                    var tab = new SpreadsheetTab { Name = reader.Name };
                    // FieldCount is read again for each row. Values are turned into text with the
                    // invariant culture, so decimals use '.', and null cells become empty strings.
                    while (reader.Read())
                    {
                        var row = new List<string>(reader.FieldCount);
                        for (int c = 0; c < reader.FieldCount; c++)
                            row.Add(Convert.ToString(reader.GetValue(c), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
                        tab.Rows.Add(row);
                    }
                    tabs.Add(tab);
                } while (reader.NextResult());
                return tabs;
            }

            // Also reached for supported formats written in uppercase, because this method does
            // not normalise case itself.
            throw new NotSupportedException($"Formato de planilha '{ext}' não suportado.");
        }

        /// <summary>
        /// Returns null when the cell would look default in the PDF, so most cells cost no
        /// allocation. A cell with no fill pattern, a black font, no bold or italic and general
        /// alignment returns null.
        /// </summary>
        private static SpreadsheetCellStyle? ExtractXlCellStyle(IXLCell cell, XLWorkbook workbook)
        {
            var style = cell.Style;
            string? bg = style.Fill.PatternType == XLFillPatternValues.None
                ? null
                : ResolveXlColorHex(style.Fill.BackgroundColor, workbook);
            // A white fill is dropped, so the PDF's own header and zebra shading still shows
            // through on such cells.
            if (string.Equals(bg, "#FFFFFF", StringComparison.OrdinalIgnoreCase)) bg = null;

            string? fg = ResolveXlColorHex(style.Font.FontColor, workbook);
            // Black text is dropped because DrawRow already falls back to black.
            if (string.Equals(fg, "#000000", StringComparison.OrdinalIgnoreCase)) fg = null;

            // CenterContinuous counts as Center. Justify, Fill, General and any other value become
            // Auto, and DrawRow then aligns by content.
            var hAlign = style.Alignment.Horizontal switch
            {
                XLAlignmentHorizontalValues.Center or XLAlignmentHorizontalValues.CenterContinuous => "Center",
                XLAlignmentHorizontalValues.Left => "Left",
                XLAlignmentHorizontalValues.Right => "Right",
                _ => "Auto"
            };

            bool bold = style.Font.Bold;
            bool italic = style.Font.Italic;

            // DrawRow treats a null style the same as one holding only default values.
            if (bg is null && fg is null && !bold && !italic && hAlign == "Auto")
                return null;

            return new SpreadsheetCellStyle
            {
                BgHex = bg,
                FgHex = fg,
                Bold = bold,
                Italic = italic,
                HorizontalAlign = hAlign
            };
        }

        /// <summary>Converte XLColor em hex, resolvendo o tema do workbook quando ColorType == Theme.</summary>
        private static string? ResolveXlColorHex(XLColor xlColor, XLWorkbook workbook)
        {
            // Any failure while resolving a color is swallowed and yields null, which means the
            // renderer's default color.
            try
            {
                // ColorType 0 = cor RGB direta
                if (xlColor.ColorType == XLColorType.Color)
                {
                    var c = xlColor.Color;
                    // A fully transparent color counts as no color. Alpha is left out of the
                    // result, so R=255, G=0, B=16 gives "#FF0010".
                    if (c.A == 0) return null;
                    return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                }

                // ColorType 1 = cor de tema (ex: Accent1, Background1)
                // Resolve a cor real via tema do arquivo XLSX
                if (xlColor.ColorType == XLColorType.Theme)
                {
                    // Theme colors are looked up in the workbook's theme. If the lookup does not
                    // yield a plain RGB color, and for indexed colors, execution falls through to
                    // null.
                    var resolved = workbook.Theme.ResolveThemeColor(xlColor.ThemeColor);
                    if (resolved.ColorType == XLColorType.Color)
                    {
                        var c = resolved.Color;
                        return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>Converte hex (#RRGGBB) em XColor; null se vazio ou inválido.</summary>
        internal static XColor? ParseHexXColor(string? hex)
        {
            // Accepts surrounding whitespace and an optional '#'. Exactly six hex digits are
            // required, so three-digit or eight-digit forms return null. For example, "#0A0B0C"
            // gives r=10, g=11, b=12.
            if (string.IsNullOrWhiteSpace(hex)) return null;
            string h = hex.Trim().TrimStart('#');
            if (h.Length == 6
                && int.TryParse(h.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int r)
                && int.TryParse(h.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int g)
                && int.TryParse(h.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int b))
            {
                // Always produces an opaque color.
                return XColor.FromArgb(r, g, b);
            }
            return null;
        }

        /// <summary>
        /// The shape of the JSON decides the tabs. A root array gives one tab. A root object with
        /// array properties gives one tab per array property, and its other properties are ignored.
        /// An object with no arrays gives a Key/Value table. A scalar root or a blank file gives no
        /// tabs. Malformed JSON makes JsonDocument.Parse throw.
        /// </summary>
        private static List<SpreadsheetTab> ReadJsonSheets(string sourcePath)
        {
            var tabs = new List<SpreadsheetTab>();
            string text = File.ReadAllText(sourcePath, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(text)) return tabs;

            using var doc = JsonDocument.Parse(text);
            string sheetName = Path.GetFileNameWithoutExtension(sourcePath);

            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                tabs.Add(new SpreadsheetTab { Name = sheetName, Rows = JsonArrayToRows(doc.RootElement) });
            }
            else if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                var props = doc.RootElement.EnumerateObject().ToList();
                // A single array property is enough for the object to be read as named tables and
                // not as a Key/Value table.
                bool anyArray = props.Any(p => p.Value.ValueKind == JsonValueKind.Array);
                if (anyArray)
                {
                    foreach (var prop in props.Where(p => p.Value.ValueKind == JsonValueKind.Array))
                    {
                        tabs.Add(new SpreadsheetTab { Name = prop.Name, Rows = JsonArrayToRows(prop.Value) });
                    }
                }
                else
                {
                    // For example, {"a":1,"b":"x"} gives the rows [Key,Value], [a,1] and [b,x].
                    var rows = new List<List<string>> { new() { "Key", "Value" } };
                    foreach (var prop in props)
                    {
                        rows.Add(new() { prop.Name, JsonValToString(prop.Value) });
                    }
                    tabs.Add(new SpreadsheetTab { Name = sheetName, Rows = rows });
                }
            }

            return tabs;

            // The first element decides how the whole array is read. Items whose kind differs from
            // it are skipped in the object and array cases.
            List<List<string>> JsonArrayToRows(JsonElement arr)
            {
                var rows = new List<List<string>>();
                var items = arr.EnumerateArray().ToList();
                if (items.Count == 0) return rows;

                var first = items[0];
                if (first.ValueKind == JsonValueKind.Object)
                {
                    // Coleta todas as chaves em ordem de primeira ocorrência
                    var headers = new List<string>();
                    // The comparison is ordinal, so "Name" and "name" become two separate columns.
                    // Headers keep the order in which they first appear across all objects. For
                    // example, [{"a":1},{"b":2,"a":3}] gives the headers a,b and the rows [1,""]
                    // and [3,2].
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var item in items.Where(e => e.ValueKind == JsonValueKind.Object))
                    {
                        foreach (var prop in item.EnumerateObject())
                        {
                            if (seen.Add(prop.Name)) headers.Add(prop.Name);
                        }
                    }
                    rows.Add(headers);
                    foreach (var item in items.Where(e => e.ValueKind == JsonValueKind.Object))
                    {
                        var row = new List<string>(headers.Count);
                        foreach (var h in headers)
                        {
                            row.Add(item.TryGetProperty(h, out var val) ? JsonValToString(val) : string.Empty);
                        }
                        rows.Add(row);
                    }
                }
                else
                {
                    // An array of arrays becomes rows directly, with no header row made up. Rows
                    // keep their own lengths, and nested objects are kept as raw JSON text.
                    if (first.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in items.Where(e => e.ValueKind == JsonValueKind.Array))
                        {
                            rows.Add(item.EnumerateArray().Select(JsonValToString).ToList());
                        }
                    }
                    else
                    {
                        // An array of scalars becomes one column under a "Value" header. Items
                        // that are not scalars are stored as raw JSON.
                        rows.Add(["Value"]);
                        foreach (var item in items) rows.Add([JsonValToString(item)]);
                    }
                }
                return rows;
            }

            // Numbers keep their raw text, so 1.50 stays "1.50" and is not rounded through double.
            // Null becomes an empty string, and objects and arrays become their JSON text.
            string JsonValToString(JsonElement el) => el.ValueKind switch
            {
                JsonValueKind.String => el.GetString() ?? string.Empty,
                JsonValueKind.Number => el.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
                _ => el.GetRawText()
            };
        }

        /// <summary>
        /// Looks only at the first line. Semicolon wins only when it is strictly more frequent:
        /// "a;b;c,d" has 2 semicolons against 1 comma and gives ';'. A tie, or an empty file, gives
        /// ','. Delimiters inside quotes are counted as well.
        /// </summary>
        private static char DetectCsvDelimiter(string path)
        {
            using var reader = new StreamReader(path, Encoding.UTF8, true);
            string? firstLine = reader.ReadLine();
            if (string.IsNullOrEmpty(firstLine)) return ',';

            int countSemi = firstLine.Count(c => c == ';');
            int countComma = firstLine.Count(c => c == ',');

            return countSemi > countComma ? ';' : ',';
        }

        /// <summary>
        /// A single-pass state machine over the whole file. A quote switches quoted mode on
        /// anywhere in a field, not only at its start, so a"b"c reads as abc. Inside quotes,
        /// delimiters, CR and LF are literal text.
        /// </summary>
        private static List<List<string>> ParseDelimitedFile(string path, char delimiter)
        {
            string text = File.ReadAllText(path, Encoding.UTF8);
            var grid = new List<List<string>>();
            var currentRow = new List<string>();
            var currentVal = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                if (inQuotes)
                {
                    if (c == '"')
                    {
                        // A doubled quote inside quotes gives one literal quote, and the second
                        // quote is skipped.
                        if (i + 1 < text.Length && text[i + 1] == '"')
                        {
                            currentVal.Append('"');
                            i++; // Escape de aspas duplas
                        }
                        else
                        {
                            // A single quote closes quoted mode. Text after it still joins the
                            // same field until the next delimiter.
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        currentVal.Append(c);
                    }
                }
                else
                {
                    if (c == '"')
                    {
                        inQuotes = true;
                    }
                    else if (c == delimiter)
                    {
                        currentRow.Add(currentVal.ToString());
                        currentVal.Clear();
                    }
                    else if (c == '\n' || c == '\r')
                    {
                        // CRLF counts as one line break, and a lone CR or LF is also a break.
                        if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                        currentRow.Add(currentVal.ToString());
                        currentVal.Clear();
                        // A line that yields one empty field is a blank line and is dropped. A
                        // line of only delimiters, such as ",,", is kept as three empty fields.
                        if (currentRow.Count > 1 || (currentRow.Count == 1 && currentRow[0].Length > 0))
                        {
                            grid.Add(currentRow);
                        }
                        currentRow = new List<string>();
                    }
                    else
                    {
                        currentVal.Append(c);
                    }
                }
            }

            // Flushes a last line that has no trailing newline. "a,b" and "a,b\n" both yield the
            // single row [a,b], while "a," at the end of the file yields [a,""].
            if (currentVal.Length > 0 || currentRow.Count > 0)
            {
                currentRow.Add(currentVal.ToString());
                grid.Add(currentRow);
            }

            return grid;
        }

        // ── Escrita (todas as abas) ───────────────────────────────────────

        public static void SaveSheetsToXlsx(IReadOnlyList<SpreadsheetTab> sheets, string outputPath)
        {
            // Worksheet names are tracked without regard to case, because Excel does not allow two
            // sheets whose names differ only in case.
            using var wb = new XLWorkbook();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int s = 0; s < sheets.Count; s++)
            {
                var tab = sheets[s];
                // Adding to the set straight away makes later tabs with a clashing name get a
                // numbered suffix.
                string wsName = SanitizeWorksheetName(tab.Name, s + 1, used);
                used.Add(wsName);
                var ws = wb.Worksheets.Add(wsName);
                var grid = tab.Rows;

                for (int r = 0; r < grid.Count; r++)
                {
                    var row = grid[r];
                    for (int c = 0; c < row.Count; c++)
                    {
                        string raw = row[c];
                        // Inteiros com zero à esquerda (CEP, códigos) preservam texto; gerais viram número.
                        if (r > 0 && TryParseSpreadsheetNumber(raw, out var num))
                        {
                            ws.Cell(r + 1, c + 1).Value = num;
                        }
                        else
                        {
                            ws.Cell(r + 1, c + 1).Value = raw;
                        }

                        // The header is styled only when data rows follow it. A sheet with a
                        // single row stays unstyled.
                        if (r == 0 && grid.Count > 1)
                        {
                            ws.Cell(r + 1, c + 1).Style.Font.Bold = true;
                            ws.Cell(r + 1, c + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");
                        }
                    }
                }

                // Column widths are fitted to the first 200 rows at most, and each width is kept
                // between 8 and 60.
                if (grid.Count > 0)
                    ws.Columns().AdjustToContents(1, Math.Min(grid.Count, 200), 8d, 60d);
            }

            // A workbook needs at least one worksheet before it can be saved, which matters when
            // the caller passes no tabs.
            if (wb.Worksheets.Count == 0)
                wb.Worksheets.Add("Planilha1");

            wb.SaveAs(outputPath);
        }

        /// <summary>
        /// Also used by the PDF writer to decide right alignment. Blank text fails. A leading zero
        /// followed by a digit fails, so "007" stays text while "0.5" passes.
        /// </summary>
        public static bool TryParseSpreadsheetNumber(string raw, out double number)
        {
            number = 0;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            var t = raw.Trim();
            if (t.Length > 1 && t[0] == '0' && char.IsDigit(t[1])) return false;
            // The first try uses the invariant culture with Float style: sign, decimal point and
            // exponent are allowed, thousands separators are not.
            if (double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number))
                return true;
            // A fallback for comma decimals, used only when there are no spaces. With a dot
            // present, dots are taken as thousands separators, so "1.234,56" becomes 1234.56.
            // Without one, the comma becomes the point, so "3,5" becomes 3.5 and "1,234" becomes
            // 1.234.
            if (t.Contains(',') && !t.Contains(' '))
            {
                if (double.TryParse(t.Contains('.') ? t.Replace(".", "").Replace(',', '.') : t.Replace(',', '.'),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Characters Excel forbids are replaced with spaces. The base is cut to 28 characters, and
        /// a blank result falls back to "Página n" with a 1-based index.
        /// </summary>
        private static string SanitizeWorksheetName(string raw, int index, HashSet<string> used)
        {
            string baseName = string.IsNullOrWhiteSpace(raw) ? $"Página {index}" : raw.Trim();
            foreach (char ch in new[] { ':', '\\', '/', '?', '*', '[', ']' })
                baseName = baseName.Replace(ch, ' ');
            if (baseName.Length > 28) baseName = baseName.Substring(0, 28).Trim();
            if (string.IsNullOrWhiteSpace(baseName)) baseName = $"Página {index}";
            string name = baseName;
            int suffix = 2;
            // On a clash, " (2)", " (3)" and so on are appended, and the base is cut so the whole
            // name stays within 31 characters. For example, "Data" becomes "Data (2)" if "Data" is
            // taken.
            while (used.Contains(name))
            {
                var tail = $" ({suffix++})";
                name = baseName.Substring(0, Math.Min(baseName.Length, 31 - tail.Length)) + tail;
            }
            return name;
        }

        /// <summary>
        /// Quotes a field only when it contains the delimiter, a quote, CR or LF, and doubles any
        /// inner quotes, so a"b is written as "a""b". Rows are not padded to a common width.
        /// </summary>
        public static void SaveGridDelimited(List<List<string>> grid, string outputPath, string delimiter, bool emitBom)
        {
            var sb = new StringBuilder();
            foreach (var row in grid)
            {
                var escapedVals = row.Select(val =>
                {
                    if (val.Contains(delimiter) || val.Contains('"') || val.Contains('\n') || val.Contains('\r'))
                        return $"\"{val.Replace("\"", "\"\"")}\"";
                    return val;
                });
                // AppendLine ends each row with Environment.NewLine, so line endings follow the
                // platform the code runs on.
                sb.AppendLine(string.Join(delimiter, escapedVals));
            }

            var encoding = new UTF8Encoding(emitBom);
            // With emitBom set, UTF8Encoding writes a byte order mark at the start of the file.
            File.WriteAllText(outputPath, sb.ToString(), encoding);
        }

        /// <summary>
        /// Builds a minimal ODF package by hand from three entries: mimetype, manifest and
        /// content.xml. Every cell is typed as a string, so numbers become text and no formatting
        /// is written. A blank tab name becomes "PlanilhaN", using the tab's 1-based position.
        /// </summary>
        public static void SaveSheetsToOds(IReadOnlyList<SpreadsheetTab> sheets, string outputPath)
        {
            XNamespace officeNs = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
            XNamespace tableNs = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
            XNamespace textNs = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
            XNamespace manifestNs = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";

            var body = new XElement(officeNs + "spreadsheet");
            int sheetIdx = 1;
            foreach (var tab in sheets)
            {
                var table = new XElement(tableNs + "table",
                    new XAttribute(tableNs + "name", string.IsNullOrWhiteSpace(tab.Name) ? $"Planilha{sheetIdx}" : tab.Name));

                foreach (var row in tab.Rows)
                {
                    var odsRow = new XElement(tableNs + "table-row");
                    foreach (var val in row)
                    {
                        odsRow.Add(new XElement(tableNs + "table-cell",
                            new XAttribute(officeNs + "value-type", "string"),
                            new XElement(textNs + "p", val ?? string.Empty)));
                    }
                    table.Add(odsRow);
                }
                body.Add(table);
                sheetIdx++;
            }

            var contentDoc = new XDocument(
                new XDeclaration("1.0", "UTF-8", null),
                new XElement(officeNs + "document-content",
                    new XAttribute(XNamespace.Xmlns + "office", officeNs),
                    new XAttribute(XNamespace.Xmlns + "table", tableNs),
                    new XAttribute(XNamespace.Xmlns + "text", textNs),
                    new XAttribute(officeNs + "version", "1.2"),
                    new XElement(officeNs + "body", body)
                )
            );

            var manifestDoc = new XDocument(
                new XDeclaration("1.0", "UTF-8", null),
                new XElement(manifestNs + "manifest",
                    new XAttribute(XNamespace.Xmlns + "manifest", manifestNs),
                    new XAttribute(manifestNs + "version", "1.2"),
                    new XElement(manifestNs + "file-entry",
                        new XAttribute(manifestNs + "full-path", "/"),
                        new XAttribute(manifestNs + "media-type", "application/vnd.oasis.opendocument.spreadsheet")),
                    new XElement(manifestNs + "file-entry",
                        new XAttribute(manifestNs + "full-path", "content.xml"),
                        new XAttribute(manifestNs + "media-type", "text/xml"))
                )
            );

            // Any existing file at the target path is removed before the new archive is created.
            if (File.Exists(outputPath)) File.Delete(outputPath);
            using var fs = File.Create(outputPath);
            using var archive = new ZipArchive(fs, ZipArchiveMode.Create);

            // The ODF package format requires mimetype to be the first entry, stored without
            // compression, so it is written before anything else.
            var mimeEntry = archive.CreateEntry("mimetype", CompressionLevel.NoCompression);
            using (var writer = new StreamWriter(mimeEntry.Open(), new UTF8Encoding(false)))
            {
                writer.Write("application/vnd.oasis.opendocument.spreadsheet");
            }

            var manifestEntry = archive.CreateEntry("META-INF/manifest.xml", CompressionLevel.Optimal);
            using (var stream = manifestEntry.Open())
            {
                manifestDoc.Save(stream);
            }

            var contentEntry = archive.CreateEntry("content.xml", CompressionLevel.Optimal);
            using (var stream = contentEntry.Open())
            {
                contentDoc.Save(stream);
            }
        }

        /// <summary>
        /// Reads only content.xml. Cell text comes from text:p paragraphs, so the displayed text is
        /// used and typed office:value attributes are ignored.
        /// </summary>
        private static List<SpreadsheetTab> ReadOdsSheets(string sourcePath)
        {
            var tabs = new List<SpreadsheetTab>();
            using (var archive = ZipFile.OpenRead(sourcePath))
            {
                var entry = archive.GetEntry("content.xml") ?? throw new InvalidOperationException("Arquivo ODS inválido (content.xml ausente).");
                using var stream = entry.Open();
                var doc = XDocument.Load(stream);
                XNamespace tableNs = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
                XNamespace textNs = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";

                int sheetIdx = 1;
                foreach (var table in doc.Descendants(tableNs + "table"))
                {
                    // The fallback counter advances only for tables without a name, so those
                    // tables are numbered among themselves.
                    var tab = new SpreadsheetTab { Name = table.Attribute(tableNs + "name")?.Value ?? $"Planilha{sheetIdx++}" };
                    // Descendants also finds rows nested in row groups or header-row containers.
                    foreach (var row in table.Descendants(tableNs + "table-row"))
                    {
                        var rowVal = new List<string>();
                        foreach (var cell in row.Elements().Where(e => e.Name == tableNs + "table-cell" || e.Name == tableNs + "covered-table-cell"))
                        {
                            // A column repeat count is capped at 50 copies, so a very large repeat
                            // on trailing blank cells does not bloat the row. A missing or invalid
                            // count means 1.
                            int repeat = int.TryParse(cell.Attribute(tableNs + "number-columns-repeated")?.Value, out int r) ? Math.Min(r, 50) : 1;
                            // Several paragraphs in one cell are joined with "\n".
                            string val = string.Join("\n", cell.Elements(textNs + "p").Select(p => p.Value));
                            for (int i = 0; i < repeat; i++) rowVal.Add(val);
                        }
                        while (rowVal.Count > 0 && string.IsNullOrEmpty(rowVal[^1])) rowVal.RemoveAt(rowVal.Count - 1);
                        // Trailing empty cells are trimmed and fully empty rows are dropped, so
                        // blank rows in the middle vanish and later rows move up.
                        if (rowVal.Count > 0) tab.Rows.Add(rowVal);
                    }
                    tabs.Add(tab);
                }
            }
            return tabs;
        }

        private static void SaveSheetsToJson(IReadOnlyList<SpreadsheetTab> sheets, string outputPath)
        {
            var options = new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

            // One tab gives a top-level array of records. Several tabs give an object keyed by tab
            // name, and a later tab with the same name replaces an earlier one.
            if (sheets.Count == 1)
            {
                var records = GridToRecords(sheets[0].Rows);
                File.WriteAllText(outputPath, JsonSerializer.Serialize(records, options), Encoding.UTF8);
            }
            else
            {
                var dict = new Dictionary<string, List<Dictionary<string, string>>>();
                foreach (var sheet in sheets)
                {
                    dict[sheet.Name] = GridToRecords(sheet.Rows);
                }
                File.WriteAllText(outputPath, JsonSerializer.Serialize(dict, options), Encoding.UTF8);
            }

            // Row 0 supplies the keys, so a grid with fewer than two rows, even one holding a
            // header, gives an empty list. All values stay strings.
            List<Dictionary<string, string>> GridToRecords(List<List<string>> grid)
            {
                var records = new List<Dictionary<string, string>>();
                if (grid.Count < 2) return records;

                // A blank header becomes Column_n by 1-based position. For example, headers
                // ["id",""] with row ["7"] give {"id":"7","Column_2":""}.
                var headers = grid[0].Select((h, idx) => string.IsNullOrWhiteSpace(h) ? $"Column_{idx + 1}" : h.Trim()).ToList();
                for (int r = 1; r < grid.Count; r++)
                {
                    var record = new Dictionary<string, string>();
                    var row = grid[r];
                    for (int c = 0; c < headers.Count; c++)
                    {
                        // Cells past the header count are dropped, and a missing cell becomes "".
                        // If two headers are equal, the later column overwrites the earlier key.
                        record[headers[c]] = c < row.Count ? row[c] : string.Empty;
                    }
                    records.Add(record);
                }
                return records;
            }
        }

        /// <summary>
        /// Writes one self-contained page with inline CSS and script. Every title, tab name and
        /// cell value is HTML-encoded.
        /// </summary>
        private static void SaveSheetsToHtml(IReadOnlyList<SpreadsheetTab> sheets, string outputPath, string title)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'>");
            sb.AppendLine($"<title>{System.Net.WebUtility.HtmlEncode(title)}</title>");
            sb.AppendLine("<style>body{font-family:'Segoe UI',sans-serif;margin:32px;color:#0f172a;background:#f8fafc;}h1{margin-bottom:16px;}.tabs{display:flex;gap:8px;margin-bottom:16px;flex-wrap:wrap;}.tab-btn{padding:8px 16px;border-radius:8px;border:1px solid #cbd5e1;background:#fff;cursor:pointer;font-weight:600;}.tab-btn.active{background:#0ea5e9;color:#fff;border-color:#0ea5e9;}.sheet{background:#fff;padding:20px;border-radius:12px;box-shadow:0 1px 4px rgba(0,0,0,0.08);margin-bottom:24px;}table{border-collapse:collapse;width:100%;font-size:13px;}th,td{border:1px solid #cbd5e1;padding:9px 12px;text-align:left;}th{background:#f1f5f9;font-weight:700;}tr:nth-child(even) td{background:#f8fafc;}</style>");
            // showTab(i) shows only sheet i and highlights its button. showTab(-1) shows every
            // sheet and highlights the last button, which is the "Mostrar Todas" button added
            // after the tab buttons.
            sb.AppendLine("<script>function showTab(idx){document.querySelectorAll('.sheet').forEach((el,i)=>el.style.display=(idx===-1||i===idx)?'block':'none');document.querySelectorAll('.tab-btn').forEach((b,i)=>b.classList.toggle('active',i===idx||(idx===-1&&i===b.parentElement.children.length-1)));}</script>");
            sb.AppendLine($"</head><body><h1>{System.Net.WebUtility.HtmlEncode(title)}</h1>");

            // Tab buttons appear only for workbooks with more than one sheet, and the first button
            // starts out active.
            if (sheets.Count > 1)
            {
                sb.AppendLine("<div class='tabs'>");
                for (int s = 0; s < sheets.Count; s++)
                {
                    string activeClass = s == 0 ? " active" : "";
                    sb.AppendLine($"<button class='tab-btn{activeClass}' onclick='showTab({s})'>{System.Net.WebUtility.HtmlEncode(sheets[s].Name)}</button>");
                }
                sb.AppendLine("<button class='tab-btn' onclick='showTab(-1)'>Mostrar Todas</button>");
                sb.AppendLine("</div>");
            }

            for (int s = 0; s < sheets.Count; s++)
            {
                // Only the first sheet starts out visible, which matches the active button.
                string sheetDisplay = (sheets.Count > 1 && s > 0) ? " style='display:none'" : "";
                sb.AppendLine($"<div class='sheet'{sheetDisplay}><h3>{System.Net.WebUtility.HtmlEncode(sheets[s].Name)}</h3><table>");
                var grid = sheets[s].Rows;
                for (int r = 0; r < grid.Count; r++)
                {
                    // Row 0 goes into thead as th cells and then opens tbody. All later rows go
                    // into that tbody.
                    sb.AppendLine(r == 0 ? "<thead><tr>" : "<tr>");
                    string tag = r == 0 ? "th" : "td";
                    foreach (var val in grid[r])
                    {
                        sb.AppendLine($"<{tag}>{System.Net.WebUtility.HtmlEncode(val)}</{tag}>");
                    }
                    sb.AppendLine(r == 0 ? "</tr></thead><tbody>" : "</tr>");
                }
                // tbody is closed only if the header row opened it, so an empty sheet leaves a
                // bare table.
                if (grid.Count > 0) sb.AppendLine("</tbody>");
                sb.AppendLine("</table></div>");
            }

            sb.AppendLine("</body></html>");
            File.WriteAllText(outputPath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// The title becomes an H1. Sheet names appear as H2 only when there is more than one
        /// sheet. Neither is escaped for Markdown.
        /// </summary>
        private static void SaveSheetsToMarkdown(IReadOnlyList<SpreadsheetTab> sheets, string outputPath, string title)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"# {title}\n");

            foreach (var sheet in sheets)
            {
                if (sheets.Count > 1) sb.AppendLine($"## {sheet.Name}\n");
                var grid = sheet.Rows;
                if (grid.Count > 0)
                {
                    // Every row is padded to the widest row, because a Markdown table needs the
                    // same cell count on each line.
                    int cols = grid.Max(row => row.Count);
                    for (int r = 0; r < grid.Count; r++)
                    {
                        // Pipes are escaped and newlines become spaces, so a cell never breaks the
                        // table line.
                        var values = Enumerable.Range(0, cols).Select(c => c < grid[r].Count ? grid[r][c].Replace("|", "\\|").Replace("\n", " ") : "");
                        sb.AppendLine("| " + string.Join(" | ", values) + " |");
                        if (r == 0)
                        {
                            // The separator follows row 0, which makes the first row the table
                            // header.
                            sb.AppendLine("| " + string.Join(" | ", Enumerable.Repeat("---", cols)) + " |");
                        }
                    }
                    sb.AppendLine();
                }
            }
            File.WriteAllText(outputPath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Draws each tab as a table across as many pages as it needs. Styles from CellStyles
        /// override the default header and zebra look cell by cell.
        /// </summary>
        public static void SaveSheetsToPdf(IReadOnlyList<SpreadsheetTab> sheets, string outputPath, string workbookTitle)
        {
            using var document = new PdfDocument();
            document.Info.Title = workbookTitle;
            document.Info.Creator = "Órbita Docs";

            var fontBanner = new XFont("Arial", 12.5, XFontStyleEx.Bold);
            var fontMeta = new XFont("Arial", 8.5, XFontStyleEx.Regular);
            var fontHeader = new XFont("Arial", 8.5, XFontStyleEx.Bold);
            var fontBody = new XFont("Arial", 8.0, XFontStyleEx.Regular);
            var fontBodyBold = new XFont("Arial", 8.0, XFontStyleEx.Bold);
            var fontBodyItalic = new XFont("Arial", 8.0, XFontStyleEx.Italic);
            var fontBodyBoldItalic = new XFont("Arial", 8.0, XFontStyleEx.BoldItalic);
            var accentBrush = new XSolidBrush(XColor.FromArgb(6, 182, 212));
            var headerBg = new XSolidBrush(XColor.FromArgb(241, 245, 249));
            var zebraBg = new XSolidBrush(XColor.FromArgb(248, 250, 252));
            var gridPen = new XPen(XColor.FromArgb(203, 213, 225), 0.55);

            int renderedTabCount = 0;
            for (int sIdx = 0; sIdx < sheets.Count; sIdx++)
            {
                var tab = sheets[sIdx];
                var rows = tab.Rows;
                var styles = tab.CellStyles;
                // An empty tab is skipped only when there are several tabs and one has already
                // been drawn. The first tab is always drawn, so a workbook of empty tabs still
                // yields a placeholder page.
                if (rows.Count == 0 && sheets.Count > 1 && renderedTabCount > 0) continue;
                renderedTabCount++;

                // At most 14 columns are drawn. Four or more columns switch the page to landscape.
                int maxCols = rows.Count > 0 ? Math.Min(rows.Max(r => r.Count), 14) : 1;
                bool landscape = maxCols >= 4;

                // Each tab starts on a fresh page.
                var page = document.AddPage();
                if (landscape) page.Orientation = PdfSharp.PageOrientation.Landscape;
                var g = XGraphics.FromPdfPage(page);

                double margin = 28;
                double usableWidth = page.Width.Point - 2 * margin;
                // usableHeight is the lowest y a row may reach: the page height minus a 14-point
                // bottom gap. It is not a height measured from the top margin.
                double usableHeight = page.Height.Point - margin - 14;

                // Each column's weight is the length of its longest text in the first 100 rows,
                // with each length counted up to 42 and the weight kept between 5 and 38. For
                // example, lengths 2, 10 and 60 give weights 5, 10 and 38, so the columns get
                // 5/53, 10/53 and 38/53 of the usable width.
                double[] colWeights = new double[maxCols];
                int scanRows = Math.Min(rows.Count, 100);
                for (int c = 0; c < maxCols; c++)
                {
                    int maxChars = 4;
                    for (int r = 0; r < scanRows; r++)
                    {
                        if (c < rows[r].Count)
                        {
                            maxChars = Math.Max(maxChars, Math.Min(42, rows[r][c].Length));
                        }
                    }
                    colWeights[c] = Math.Clamp(maxChars, 5, 38);
                }

                // Weights are at least 5 each, so the sum is never below 1 and the division is
                // defined.
                double weightSum = Math.Max(1, colWeights.Sum());
                double[] colWidths = colWeights.Select(w => usableWidth * (w / weightSum)).ToArray();
                double rowHeight = 18.5;

                // The banner takes 24 points above the table.
                double topY = margin;
                DrawBanner(g, topY, false);
                topY += 24;

                // An empty tab gets a gray placeholder line under its banner, and its graphics
                // context is released before the next tab.
                if (rows.Count == 0)
                {
                    g.DrawString("(Aba vazia)", fontMeta, XBrushes.Gray, new XPoint(margin, topY + 12));
                    g.Dispose();
                    continue;
                }

                // At most 2000 rows are drawn per tab, and later rows are left out.
                int maxRows = Math.Min(rows.Count, 2000);
                for (int r = 0; r < maxRows; r++)
                {
                    // When the next row would pass the bottom limit, a new page is started with
                    // the same orientation and a "(cont.)" banner.
                    if (topY + rowHeight > usableHeight)
                    {
                        g.Dispose();
                        page = document.AddPage();
                        if (landscape) page.Orientation = PdfSharp.PageOrientation.Landscape;
                        g = XGraphics.FromPdfPage(page);
                        topY = margin;
                        DrawBanner(g, topY, true);
                        topY += 24;
                        // Row 0 is repeated as the header on continuation pages. When the break
                        // happens at row 0 itself, nothing is repeated because row 0 is drawn next
                        // anyway.
                        if (r > 0)
                        {
                            DrawRow(g, 0, rows[0], topY, true, false);
                            topY += rowHeight;
                        }
                    }

                    // Zebra shading falls on rows 1, 3, 5 and so on, counted on absolute row
                    // numbers, not per page.
                    DrawRow(g, r, rows[r], topY, r == 0, r > 0 && r % 2 == 1);
                    topY += rowHeight;
                }

                g.Dispose();

                // Reads sIdx and tab from the loop, so it always labels the tab being drawn. The
                // colored bar is 4×16 points, and the text baseline sits 13 points below topY.
                void DrawBanner(XGraphics gc, double topY, bool isContinuation)
                {
                    gc.DrawRectangle(accentBrush, margin, topY, 4, 16);
                    string bannerTxt = sheets.Count > 1
                        ? $"{workbookTitle}  ·  Aba {sIdx + 1}/{sheets.Count}: {tab.Name}" + (isContinuation ? " (cont.)" : "")
                        : workbookTitle + (isContinuation ? " (cont.)" : "");
                    gc.DrawString(bannerTxt, fontBanner, XBrushes.Black, new XPoint(margin + 10, topY + 13));
                }

                // rowIndex selects the style row, so a header repeated on a continuation page
                // keeps row 0's own styles. The steps are fill, border, truncation, font, color,
                // then alignment.
                void DrawRow(XGraphics gc, int rowIndex, List<string> row, double rowY, bool isHeader, bool isZebra)
                {
                    double cellX = margin;
                    // Tabs without styles, and rows past the style list, fall back to default
                    // drawing.
                    var rowStyles = (styles != null && rowIndex < styles.Count) ? styles[rowIndex] : null;

                    for (int c = 0; c < maxCols; c++)
                    {
                        double cw = colWidths[c];
                        string text = c < row.Count ? row[c] : string.Empty;
                        var cs = (rowStyles != null && c < rowStyles.Count) ? rowStyles[c] : null;

                        // ── Fundo da célula ────────────────────────────────
                        var cellBg = SpreadsheetConverter.ParseHexXColor(cs?.BgHex);
                        // A cell's own fill wins over header and zebra shading.
                        if (cellBg.HasValue)
                        {
                            gc.DrawRectangle(new XSolidBrush(cellBg.Value), cellX, rowY, cw, rowHeight);
                        }
                        else if (isHeader)
                        {
                            gc.DrawRectangle(headerBg, cellX, rowY, cw, rowHeight);
                        }
                        else if (isZebra)
                        {
                            gc.DrawRectangle(zebraBg, cellX, rowY, cw, rowHeight);
                        }

                        // The border is drawn after the fill so the fill does not hide it.
                        gc.DrawRectangle(gridPen, cellX, rowY, cw, rowHeight);

                        // Truncation uses a width estimate of about 4.5 points per character, not
                        // a measurement. For example, a 90-point column allows 20 characters, so a
                        // 25-character text becomes its first 19 characters plus "…".
                        int safeChars = Math.Max(3, (int)(cw / 4.5));
                        if (text.Length > safeChars)
                            text = text.Substring(0, Math.Max(1, safeChars - 1)) + "…";

                        // ── Estilo de fonte: bold/italic da célula ─────────
                        bool cellBold = isHeader || (cs?.Bold ?? false);
                        bool cellItalic = cs?.Italic ?? false;
                        // The header uses the 8.5-point bold font unless the cell is italic, in
                        // which case it uses the 8-point bold italic body font. Data cells choose
                        // among the four 8-point faces by bold and italic.
                        var activeFont = isHeader
                            ? (cellItalic ? fontBodyBoldItalic : fontHeader)
                            : cellBold
                                ? (cellItalic ? fontBodyBoldItalic : fontBodyBold)
                                : cellItalic ? fontBodyItalic : fontBody;

                        // ── Cor do texto: cor da célula ────────────────────
                        var cellFg = SpreadsheetConverter.ParseHexXColor(cs?.FgHex);
                        // Falls back to black when there is no valid cell color.
                        var textBrush = cellFg.HasValue ? (XBrush)new XSolidBrush(cellFg.Value) : XBrushes.Black;

                        // ── Alinhamento: Auto = número→direita, texto→esquerda ──
                        string hAlign = cs?.HorizontalAlign ?? "Auto";
                        // Auto aligns non-header numeric text to the right, using the same number
                        // rules as the XLSX writer, so "1.234,56" is right-aligned. Headers stay
                        // left unless explicitly styled.
                        bool alignRight = hAlign == "Right"
                                       || (hAlign == "Auto" && !isHeader && TryParseSpreadsheetNumber(text, out _));

                        // Centered and right-aligned text is measured and placed at least 3 points
                        // inside the cell's left edge. Right alignment leaves a 4-point right
                        // padding, and the baseline sits 12.5 points below the row top.
                        if (hAlign == "Center")
                        {
                            double textWidth = gc.MeasureString(text, activeFont).Width;
                            gc.DrawString(text, activeFont, textBrush,
                                new XPoint(Math.Max(cellX + 3, cellX + (cw - textWidth) * 0.5), rowY + 12.5));
                        }
                        else if (alignRight)
                        {
                            double textWidth = gc.MeasureString(text, activeFont).Width;
                            gc.DrawString(text, activeFont, textBrush,
                                new XPoint(Math.Max(cellX + 3, cellX + cw - textWidth - 4), rowY + 12.5));
                        }
                        else
                        {
                            gc.DrawString(text, activeFont, textBrush, new XPoint(cellX + 4, rowY + 12.5));
                        }

                        // Columns are laid side by side starting from the left margin, and their
                        // widths add up to the usable width.
                        cellX += cw;
                    }
                }
            }

            // A PDF with no pages cannot be saved, which matters when no tabs are passed in.
            if (document.PageCount == 0) document.AddPage();
            document.Save(outputPath);
        }

        // ── Ferramentas de Manipulação de Planilhas ───────────────────────

        private ConversionResult ExecuteSheetTool(string sourcePath, string toolId, string dir, string baseName, string ext, long originalSize, System.Diagnostics.Stopwatch sw, UserSettings settings)
        {
            // Tool ids are matched without regard to case. Exceptions from any case reach the
            // catch in ConvertAsync.
            switch (toolId.ToLowerInvariant())
            {
                case "cleancsv":
                {
                    // MULTI-ABA: CleanCsv remove linhas completamente vazias e linhas duplicadas
                    // em TODAS as abas de um XLSX/ODS. Para CSV/TSV simples, itera sobre a aba única.
                    var tabs = LoadAllSheets(sourcePath, ext);
                    // Counts both blank rows and duplicate rows across all tabs together.
                    int removed = 0;

                    foreach (var tab in tabs)
                    {
                        var cleanGrid = new List<List<string>>();
                        var seenRows = new HashSet<string>(StringComparer.Ordinal);

                        foreach (var row in tab.Rows)
                        {
                            // Cells are trimmed, and the trimmed values are what gets written, so
                            // surrounding whitespace is lost.
                            var trimmed = row.Select(c => c.Trim()).ToList();
                            bool isEmptyRow = trimmed.All(string.IsNullOrEmpty);
                            if (isEmptyRow) { removed++; continue; }

                            // Cells are joined with the 0x1F unit separator so different splits of
                            // the same text do not collide. For example, ["a,b"] and ["a","b"]
                            // would look the same joined with commas. Duplicates are checked per
                            // tab, and the first occurrence is kept.
                            string rowKey = string.Join("\x1F", trimmed);
                            if (seenRows.Add(rowKey))
                                cleanGrid.Add(trimmed);
                            else
                                removed++; // duplicata
                        }

                        tab.Rows = cleanGrid;
                    }

                    // XLSX and ODS keep their format and all tabs. Every other source is written
                    // as CSV with a byte order mark, from the first tab only.
                    string cleanExt = (ext == ".xlsx" || ext == ".ods") ? ext : ".csv";
                    string cleanPath = ImageConverter.GetUniqueFilePath(dir, baseName + "_cleaned", cleanExt, settings.OverwriteExisting);

                    if (cleanExt == ".xlsx") SaveSheetsToXlsx(tabs, cleanPath);
                    else if (cleanExt == ".ods") SaveSheetsToOds(tabs, cleanPath);
                    else SaveGridDelimited(tabs[0].Rows, cleanPath, ",", true);

                    sw.Stop();
                    return new ConversionResult
                    {
                        Success = true,
                        SourcePath = sourcePath,
                        OutputPath = cleanPath,
                        OriginalSizeBytes = originalSize,
                        OutputSizeBytes = new FileInfo(cleanPath).Length,
                        Duration = sw.Elapsed,
                        Message = $"Planilha limpa ({removed} linhas vazias/duplicadas removidas)"
                    };
                }

                // Every tab, empty ones included, is written as its own CSV with a byte order
                // mark. OutputPath points at the first file, and Success is false when the source
                // had no tabs.
                case "splitsheets":
                {
                    // Exporta TODAS as abas como arquivos CSV separados
                    var tabs = LoadAllSheets(sourcePath, ext);

                    string firstOutput = string.Empty;
                    long totalOutSize = 0;
                    int fCount = 0;

                    foreach (var tab in tabs)
                    {
                        fCount++;
                        // Tab names become part of file names, so characters that are invalid in
                        // file names are removed first.
                        string safeName = SanitizeFileSegment(tab.Name);
                        string outPath = ImageConverter.GetUniqueFilePath(dir, $"{baseName}_{safeName}", ".csv", settings.OverwriteExisting);
                        SaveGridDelimited(tab.Rows, outPath, ",", true);
                        if (fCount == 1) firstOutput = outPath;
                        totalOutSize += new FileInfo(outPath).Length;
                    }

                    sw.Stop();
                    return new ConversionResult
                    {
                        Success = fCount > 0,
                        SourcePath = sourcePath,
                        OutputPath = firstOutput,
                        OriginalSizeBytes = originalSize,
                        OutputSizeBytes = totalOutSize,
                        Duration = sw.Elapsed,
                        BatchCount = fCount,
                        Message = $"{fCount} abas exportadas em CSV!"
                    };
                }

                case "metadata":
                {
                    string cleanPath = ImageConverter.GetUniqueFilePath(dir, baseName + "_clean", ext, settings.OverwriteExisting);
                    // Only XLSX files are reopened and saved with the listed document properties
                    // cleared. Other formats are copied byte for byte, so the output matches the
                    // input.
                    if (ext == ".xlsx")
                    {
                        using var wb = new XLWorkbook(sourcePath);
                        wb.Properties.Author = string.Empty;
                        wb.Properties.LastModifiedBy = string.Empty;
                        wb.Properties.Company = string.Empty;
                        wb.Properties.Title = string.Empty;
                        wb.Properties.Subject = string.Empty;
                        wb.Properties.Keywords = string.Empty;
                        wb.Properties.Comments = string.Empty;
                        wb.Properties.Manager = string.Empty;
                        wb.SaveAs(cleanPath);
                    }
                    else
                    {
                        File.Copy(sourcePath, cleanPath, true);
                    }

                    sw.Stop();
                    return new ConversionResult
                    {
                        Success = true,
                        SourcePath = sourcePath,
                        OutputPath = cleanPath,
                        OriginalSizeBytes = originalSize,
                        OutputSizeBytes = new FileInfo(cleanPath).Length,
                        Duration = sw.Elapsed,
                        Message = $"Metadados limpos: {Path.GetFileName(cleanPath)}"
                    };
                }

                case "compress":
                {
                    string compPath = ImageConverter.GetUniqueFilePath(dir, baseName + "_compressed", ext, settings.OverwriteExisting);
                    // Only the zip-based formats are repacked. CSV, TSV, JSON and XLS are copied
                    // unchanged.
                    if (ext == ".xlsx" || ext == ".ods")
                    {
                        RepackZipOptimal(sourcePath, compPath);
                    }
                    else
                    {
                        File.Copy(sourcePath, compPath, true);
                    }

                    sw.Stop();
                    return new ConversionResult
                    {
                        Success = true,
                        SourcePath = sourcePath,
                        OutputPath = compPath,
                        OriginalSizeBytes = originalSize,
                        OutputSizeBytes = new FileInfo(compPath).Length,
                        Duration = sw.Elapsed,
                        Message = $"Planilha compactada: {Path.GetFileName(compPath)}"
                    };
                }

                // The result comes entirely from the archive helper. The stopwatch and size passed
                // in are not used on this path.
                case "zip":
                    return SubtitleAndArchiveConverter.CompressFilesToZip(new[] { sourcePath }, settings);

                default:
                    throw new NotSupportedException($"Ferramenta '{toolId}' não suportada.");
            }
        }

        private static string SanitizeFileSegment(string name)
        {
            // Splitting on the platform's invalid file-name characters and joining the parts
            // removes those characters, so "Q1/Q2" becomes "Q1Q2". An empty result falls back to
            // "Aba".
            string s = string.Concat(name.Split(Path.GetInvalidFileNameChars())).Trim();
            return string.IsNullOrEmpty(s) ? "Aba" : s;
        }

        /// <summary>
        /// Repacote ZIP OOXML/ODF com SmallestSize nas entradas e NoCompression no mimetype.
        /// </summary>
        public static void RepackZipOptimal(string sourceZipPath, string destZipPath)
        {
            // Any existing destination is removed so the new archive starts empty.
            if (File.Exists(destZipPath)) File.Delete(destZipPath);

            using var sourceZip = ZipFile.OpenRead(sourceZipPath);
            using var destStream = File.Create(destZipPath);
            using var destZip = new ZipArchive(destStream, ZipArchiveMode.Create);

            // Entries are copied in source order, so a mimetype entry that came first in the
            // source stays first.
            foreach (var entry in sourceZip.Entries)
            {
                // mimetype stays uncompressed, as the ODF package format requires. Every other
                // entry is recompressed at the smallest-size level.
                var level = entry.FullName == "mimetype" ? CompressionLevel.NoCompression : CompressionLevel.SmallestSize;
                var newEntry = destZip.CreateEntry(entry.FullName, level);
                using var inStream = entry.Open();
                using var outStream = newEntry.Open();
                // Only entry names and contents are carried over. Entry contents are copied
                // without being parsed.
                inStream.CopyTo(outStream);
            }
        }
    }
}
