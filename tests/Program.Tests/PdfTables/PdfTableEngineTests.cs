/*
 * Checks PdfTableEngine's path from a PDF to an Excel sheet. ExtractAll reads the page content,
 * and DetectTemplate infers column splitters. BuildAllGrids cuts the content into cells using a
 * template, and ExportXlsx writes them, after which ClosedXML reads the sheet back. MakeTablePdf
 * draws a header and six rows in three columns, and the tests cover detected columns, number
 * parsing, and per-column types kept through a JSON round trip of the template.
 */
using ClosedXML.Excel;
using PdfSharp.Drawing;
using TaldeBex.Services;

namespace TaldeBex.Tests.PdfTables;

public class PdfTableEngineTests
{
    // Uma página com cabeçalho e seis linhas em três colunas (x = 60, 260, 420).
    private static string MakeTablePdf()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("pdftables").FullName, "tabela.pdf");
        using var doc = new PdfSharp.Pdf.PdfDocument();
        var page = doc.AddPage();
        using (var gfx = XGraphics.FromPdfPage(page))
        {
            var font = new XFont("Arial", 10);
            string[][] rows =
            {
                new[] { "Produto", "Qtd", "Valor" },
                new[] { "Caneta", "12", "1.234,50" },
                new[] { "Caderno", "3", "15,90" },
                new[] { "Borracha", "40", "0,75" },
                new[] { "Lapis", "7", "2,10" },
                new[] { "Regua", "1", "4,00" },
                new[] { "Cola", "0123", "8,20" },
            };
            double[] xs = { 60, 260, 420 };
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < 3; c++)
                    gfx.DrawString(rows[r][c], font, XBrushes.Black, xs[c], 100 + r * 18);
        }
        doc.Save(path);
        return path;
    }

    private static IXLWorksheet Export(string pdf, TableTemplate tpl, out TableExportResult result)
    {
        // Extraction uses the template's RemoveDuplicateGlyphs setting, so the grids come from
        // text read the way the template expects.
        var pages = PdfTableEngine.ExtractAll(pdf, tpl.RemoveDuplicateGlyphs);
        var xlsx = Path.ChangeExtension(pdf, ".xlsx");
        result = PdfTableEngine.ExportXlsx(PdfTableEngine.BuildAllGrids(pages, tpl), tpl, xlsx);
        return new XLWorkbook(xlsx).Worksheet(1);
    }

    [Fact]
    public void DetectThenExport_PutsCellsInTheirColumns()
    {
        var pdf = MakeTablePdf();
        var tpl = PdfTableEngine.DetectTemplate(PdfTableEngine.ExtractAll(pdf, true));
        // Three columns need two splitters between them.
        Assert.Equal(2, tpl.Splitters.Count);

        var ws = Export(pdf, tpl, out var result);

        // Seven rows: the header plus six data rows.
        Assert.Equal(7, result.Rows);
        Assert.Equal("Produto", ws.Cell(1, 1).GetString());
        Assert.Equal("Caneta", ws.Cell(2, 1).GetString());
        Assert.Equal(12d, ws.Cell(2, 2).GetDouble());
        // "1.234,50" uses a dot for thousands and a comma for decimals, so it reads as 1234.5.
        Assert.Equal(1234.5d, ws.Cell(2, 3).GetDouble());
        Assert.Equal(0.75d, ws.Cell(4, 3).GetDouble());
        // zero à esquerda fica texto
        Assert.Equal("0123", ws.Cell(7, 2).GetString());
        // "0.768" é decimal também em pt-BR, não milhar
        Assert.True(PdfTableEngine.TryParseNumber("0.768", NumberLocale.Auto, false, out var value, out _));
        Assert.Equal(0.768d, value);
    }

    [Fact]
    public void SavedTemplate_TextAndSkipColumnsShapeTheSheet()
    {
        var pdf = MakeTablePdf();
        var tpl = PdfTableEngine.DetectTemplate(PdfTableEngine.ExtractAll(pdf, true));
        // Index 0 (Produto) is dropped and index 1 (Qtd) is forced to text, so the sheet starts
        // with the quantity column.
        tpl.ColumnTypes[0] = TableColumnType.Skip;
        tpl.ColumnTypes[1] = TableColumnType.Text;
        // Exporting with the template reloaded from JSON shows that both column types survive
        // serialization.
        var loaded = TableTemplate.FromJson(tpl.ToJson());

        var ws = Export(pdf, loaded, out _);

        Assert.Equal("Qtd", ws.Cell(1, 1).GetString());
        // Forcing the column to text keeps "12" as a text cell instead of the number 12.
        Assert.Equal(XLDataType.Text, ws.Cell(2, 1).DataType);
        Assert.Equal("12", ws.Cell(2, 1).GetString());
        // Valor moves to column 2 and still parses as a number: row 3 holds "15,90".
        Assert.Equal(15.9d, ws.Cell(3, 2).GetDouble());
        // With one column skipped, only two columns are written, so column 3 stays empty.
        Assert.True(ws.Cell(2, 3).IsEmpty());
    }
}
