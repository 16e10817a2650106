/*
 * Runs real conversion jobs end to end and checks the files they produce, using the same slice
 * lookup and manager call for each job. Each test writes or builds a small input in its own
 * temporary folder, then passes it to RunAsync, which picks the slice by id from FileClassifier,
 * runs ConversionManager.ConvertAsync and asserts both success and an output on disk. The output
 * is then opened with an independent reader (PdfPig, OpenXML, ClosedXML, TarReader or
 * MediaConverter's own WAV/AIFF readers) to check content rather than just existence. Failure
 * cases call ConvertAsync directly so that a failed result can be inspected instead of asserted
 * away.
 */
using System.Formats.Tar;
using System.IO.Compression;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using TaldeBex.Models;
using TaldeBex.Services;
using TaldeBex.Services.Converters;
using UglyToad.PdfPig;

namespace TaldeBex.Tests.Conversions;

/// <summary>
/// One job each, through ConversionManager.ConvertAsync with the slice FileClassifier builds, as the
/// wheel runs it.
/// </summary>
public class ConversionJobsTests
{
    /// <summary>
    /// Turns off the completion sound and toast so jobs run silently under test; one instance is
    /// shared by every job.
    /// </summary>
    private static readonly UserSettings Quiet = new() { PlaySoundOnComplete = false, ShowToastOnComplete = false };
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own fresh folder and
    /// output names such as tone.wav cannot collide across tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("jobs").FullName;

    internal static async Task<ConversionResult> RunAsync(string path, string sliceId, bool toolMode = false)
    {
        // Single throws if the classifier offers no slice with this id, or more than one, so a
        // missing conversion shows up as an exception here rather than as a wrong job; toolMode
        // selects the tool slices (cleancsv, extract, normalize, trim) instead of format targets.
        var slice = FileClassifier.GetSlices(path, toolMode).Single(s => s.Id == sliceId);
        var result = await ConversionManager.Instance.ConvertAsync(path, slice, Quiet);
        Assert.True(result.Success, result.ErrorMessage + " " + result.Message);
        // Either form is accepted because extract produces a folder while every other job produces
        // a single file.
        Assert.True(File.Exists(result.OutputPath) || Directory.Exists(result.OutputPath), result.OutputPath);
        return result;
    }

    /// <summary>
    /// Writes text with File.WriteAllText defaults and returns the full path inside this test's
    /// folder.
    /// </summary>
    private string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    private static string PdfText(string path)
    {
        using var pdf = PdfDocument.Open(path);
        // Joins every page's text with spaces, so a phrase split across a page boundary still
        // reads with a gap instead of running together.
        return string.Join(" ", pdf.GetPages().Select(p => p.Text));
    }

    [Fact]
    public async Task Markdown_ToPdf_KeepsTheText()
    {
        var md = Write("notes.md", "# Relatorio\n\nPrimeiro paragrafo com **negrito**.\n\n- item um\n");
        var result = await RunAsync(md, "pdf");
        var text = PdfText(result.OutputPath);
        Assert.Contains("Relatorio", text);
        Assert.Contains("negrito", text);

        // A dash with nothing after it is plain text, not a list item that never ends the paragraph.
        var emptyItem = Write("empty-item.md", "Antes\n- \nDepois\n");
        // Task.Run plus WaitAsync turns a conversion that never returns into a TimeoutException
        // after 30 seconds, instead of a hung test run.
        var done = await Task.Run(() => RunAsync(emptyItem, "pdf")).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Contains("Depois", PdfText(done.OutputPath));
    }

    [Fact]
    public async Task Docx_ToPdf_KeepsTheText()
    {
        var docx = Path.Combine(_dir, "letter.docx");
        using (var doc = WordprocessingDocument.Create(docx, WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new Document(new Body(
                new Paragraph(new Run(new Text("Carta de teste"))),
                new Paragraph(new Run(new RunProperties(new Bold()), new Text("Segunda linha")))));
        }
        var result = await RunAsync(docx, "pdf");
        Assert.Contains("Carta de teste", PdfText(result.OutputPath));

        // A footer's PAGE field shows each page's own number, not its instruction or Word's cached value.
        var numbered = Path.Combine(_dir, "numbered.docx");
        using (var doc = WordprocessingDocument.Create(numbered, WordprocessingDocumentType.Document))
        {
            var main = doc.AddMainDocumentPart();
            var footer = main.AddNewPart<FooterPart>();
            footer.Footer = new Footer(new Paragraph(new Run(new Text("Pagina ") { Space = SpaceProcessingModeValues.Preserve }),
                new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }), new Run(new FieldCode(" PAGE ")),
                new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }), new Run(new Text("1")),
                new Run(new FieldChar { FieldCharType = FieldCharValues.End })));
            // The page break before "Dois" forces a second page, and the field's cached result is
            // "1", so "Pagina 2" on page 2 can only come from computing the number per page.
            main.Document = new Document(new Body(
                new Paragraph(new Run(new Text("Um"))),
                new Paragraph(new Run(new Break { Type = BreakValues.Page }, new Text("Dois"))),
                new SectionProperties(new FooterReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(footer) })));
        }
        using var numberedPdf = PdfDocument.Open((await RunAsync(numbered, "pdf")).OutputPath);
        Assert.Equal(2, numberedPdf.NumberOfPages);
        Assert.Contains("Pagina 2", numberedPdf.GetPage(2).Text);
        Assert.DoesNotContain("PAGE", numberedPdf.GetPage(2).Text);
    }

    [Fact]
    public async Task Html_ToDocx_KeepsHeadingAndParagraph()
    {
        var html = Write("page.html", "<html><body><h1>Titulo</h1><p>Corpo do texto</p></body></html>");
        var result = await RunAsync(html, "docx");
        using var doc = WordprocessingDocument.Open(result.OutputPath, false);
        var body = doc.MainDocumentPart!.Document.Body!.InnerText;
        Assert.Contains("Titulo", body);
        Assert.Contains("Corpo do texto", body);

        // Text on both sides of an inline image is kept, each part once.
        var withImage = Write("image.html", "<p>antes <span><img src=\"nada.png\"></span> depois</p>");
        using var imageDoc = WordprocessingDocument.Open((await RunAsync(withImage, "docx")).OutputPath, false);
        var imageBody = imageDoc.MainDocumentPart!.Document.Body!.InnerText;
        // Exactly one match, so text that appears twice around the image fails just as text that
        // disappears does.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(imageBody, "antes"));
        Assert.Contains("depois", imageBody);
    }

    [Fact]
    public async Task Csv_ToXlsx_PutsCellsInPlace()
    {
        var csv = Write("data.csv", "nome,idade\nAna,31\nBruno,42\n");
        var result = await RunAsync(csv, "xlsx");
        using var wb = new XLWorkbook(result.OutputPath);
        var ws = wb.Worksheets.First();
        Assert.Equal("nome", ws.Cell(1, 1).GetString());
        Assert.Equal("Bruno", ws.Cell(3, 1).GetString());
        // GetString returns the cell's text form, so the check passes whether 42 was stored as a
        // number or as text.
        Assert.Equal("42", ws.Cell(3, 2).GetString());

        // A legacy .xls workbook (written by another program) keeps its cells and both sheets.
        var xls = Path.Combine(_dir, "sales.xls");
        // The fixture is read from the test output folder, so sales.xls must be copied to the
        // build output under Conversions.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Conversions", "sales.xls"), xls);
        using var fromXls = new XLWorkbook((await RunAsync(xls, "xlsx")).OutputPath);
        Assert.Equal("Cadeira", fromXls.Worksheet("Vendas").Cell(2, 1).GetString());
        Assert.Equal("150.5", fromXls.Worksheet("Vendas").Cell(2, 2).GetString());
        Assert.Equal("ok", fromXls.Worksheet("Notas").Cell(1, 1).GetString());
    }

    [Fact]
    public async Task Ods_ToCsv_KeepsColumnsAfterAMergedCell()
    {
        var ods = Path.Combine(_dir, "merged.ods");
        using (var archive = ZipFile.Open(ods, ZipArchiveMode.Create))
        using (var w = new StreamWriter(archive.CreateEntry("content.xml").Open()))
            w.Write("<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" " +
                    "xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\">" +
                    "<office:body><office:spreadsheet><table:table table:name=\"Dados\"><table:table-row>" +
                    "<table:table-cell table:number-columns-spanned=\"2\"><text:p>Juntas</text:p></table:table-cell>" +
                    "<table:covered-table-cell/><table:table-cell><text:p>C</text:p></table:table-cell>" +
                    "</table:table-row></table:table></office:spreadsheet></office:body></office:document-content>");
        var result = await RunAsync(ods, "csv");
        // The first cell spans two columns, followed by its covered cell and then "C"; keeping C
        // in the third column gives "Juntas,,C". A leading byte-order mark is removed before
        // comparing.
        Assert.Equal("Juntas,,C", File.ReadAllLines(result.OutputPath)[0].TrimStart('\uFEFF'));
    }

    [Fact]
    public async Task Xlsx_ToPdf_ShowsTheCells()
    {
        var xlsx = Path.Combine(_dir, "sheet.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Vendas");
            ws.Cell(1, 1).Value = "Produto";
            ws.Cell(2, 1).Value = "Cadeira";
            ws.Cell(2, 2).Value = 150;
            wb.SaveAs(xlsx);
        }
        var result = await RunAsync(xlsx, "pdf");
        var text = PdfText(result.OutputPath);
        Assert.Contains("Cadeira", text);
        Assert.Contains("150", text);
    }

    [Fact]
    public async Task CleanCsv_DropsEmptyAndDuplicateRows()
    {
        // Input rows are a,b / 1,2 / , / 1 , 2 / 3,4: the comma-only row is empty and "1 , 2"
        // matches "1,2" once spaces are trimmed, so only three rows should survive.
        var csv = Write("dirty.csv", "a,b\n1,2\n,\n1 , 2\n3,4\n");
        var result = await RunAsync(csv, "cleancsv", toolMode: true);
        // Blank lines are filtered out first, so a trailing newline in the output does not affect
        // the comparison.
        var lines = File.ReadAllLines(result.OutputPath).Where(l => l.Length > 0).ToArray();
        Assert.Equal(new[] { "a,b", "1,2", "3,4" }, lines.Select(l => l.TrimStart('\uFEFF')).ToArray());
    }

    [Fact]
    public async Task Epub_MadeFromMarkdown_ToTxtAndPdf()
    {
        var md = Write("book.md", "# Capitulo Um\n\nEra uma vez um conversor.\n");
        // The EPUB comes from the markdown job itself, so this test also depends on the epub slice
        // working.
        var epub = (await RunAsync(md, "epub")).OutputPath;

        var txt = await RunAsync(epub, "txt");
        Assert.Contains("Era uma vez um conversor.", File.ReadAllText(txt.OutputPath));
        var pdf = await RunAsync(epub, "pdf");
        Assert.Contains("conversor", PdfText(pdf.OutputPath));
    }

    [Fact]
    public async Task Srt_ToVtt_RewritesTimings()
    {
        var srt = Write("film.srt", "1\n00:00:01,500 --> 00:00:03,000\nOla mundo\n\n");
        var result = await RunAsync(srt, "vtt");
        var vtt = File.ReadAllText(result.OutputPath);
        Assert.StartsWith("WEBVTT", vtt);
        // VTT uses a dot before the milliseconds where SRT uses a comma, and the times must
        // otherwise stay exactly the same.
        Assert.Contains("00:00:01.500 --> 00:00:03.000", vtt);
        Assert.Contains("Ola mundo", vtt);
    }

    [Fact]
    public async Task Zip_ExtractAndRepackAsTarGz()
    {
        var zip = Path.Combine(_dir, "bundle.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var w = new StreamWriter(archive.CreateEntry("docs/readme.txt").Open()))
            w.Write("conteudo");

        var extracted = await RunAsync(zip, "extract", toolMode: true);
        // The search covers all subfolders because the test does not fix where under the output
        // folder docs/readme.txt ends up.
        var readme = Directory.GetFiles(extracted.OutputPath, "readme.txt", SearchOption.AllDirectories).Single();
        Assert.Equal("conteudo", File.ReadAllText(readme));

        var tgz = await RunAsync(zip, "tgz");
        // A .tgz is a tar stream inside gzip, so it is decompressed first and then read entry by
        // entry.
        using var reader = new TarReader(new GZipStream(File.OpenRead(tgz.OutputPath), CompressionMode.Decompress));
        var names = new List<string>();
        while (reader.GetNextEntry() is { } entry) names.Add(entry.Name);
        Assert.Contains(names, n => n.EndsWith("readme.txt"));

        // A plain .gz holds one file, which the new archive carries.
        var gz = Path.Combine(_dir, "notas.txt.gz");
        using (var w = new StreamWriter(new GZipStream(File.Create(gz), CompressionLevel.Optimal)))
            w.Write("conteudo gz");
        // The tar job writes an uncompressed tar, read directly here; the entry is named after the
        // .gz file minus its .gz suffix.
        using var tar = new TarReader(File.OpenRead((await RunAsync(gz, "tar")).OutputPath));
        var notes = tar.GetNextEntry()!;
        Assert.Equal("notas.txt", notes.Name);
        Assert.Equal("conteudo gz", new StreamReader(notes.DataStream!).ReadToEnd());
    }

    private string WriteTone(short peak)
    {
        // Two seconds of mono 8 kHz square wave at the given peak.
        var samples = Enumerable.Range(0, 16000).Select(i => (short)(i % 40 < 20 ? peak : -peak)).ToArray();
        var path = Path.Combine(_dir, "tone.wav");
        // Every call writes to the same tone.wav, so a test that needs two tones must copy the
        // first before calling again.
        MediaConverter.WriteWav16(new MediaConverter.PcmWave { Samples = samples, SampleRate = 8000, Channels = 1 }, path);
        return path;
    }

    [Fact]
    public async Task Wav_Normalize_RaisesPeakToMinusOneDb()
    {
        var result = await RunAsync(WriteTone(4000), "normalize", toolMode: true);
        var peak = MediaConverter.ReadWav16(result.OutputPath).Samples.Max(s => Math.Abs((int)s));
        // One dB below full scale is about 0.891 of 32767, roughly 29200; the accepted range 28834
        // to 29490 allows for rounding either side.
        Assert.InRange(peak, (int)(32767 * 0.88), (int)(32767 * 0.90));
    }

    [Fact]
    public async Task Wav_Trim_KeepsTheFirstHalf()
    {
        var result = await RunAsync(WriteTone(8000), "trim", toolMode: true);
        // The 2-second tone should come back as 1.0 s, compared to two decimal places.
        Assert.Equal(1.0, MediaConverter.ReadWav16(result.OutputPath).DurationSeconds, 2);
    }

    [Fact]
    public async Task Wav_ToAiff_KeepsTheSamples()
    {
        var wav = WriteTone(1234);
        var result = await RunAsync(wav, "aiff");
        // Comparing the raw sample arrays means any change in byte order, scaling or sample count
        // between WAV and AIFF fails the test.
        Assert.Equal(MediaConverter.ReadWav16(wav).Samples, MediaConverter.ReadAiff16(result.OutputPath).Samples);
    }

    [Fact]
    public async Task UnknownExtension_FailsWithTheConvertersOwnMessage()
    {
        var odd = Write("data.xyz", "???");
        // The pdf slice comes from an empty markdown file and is then applied to the .xyz file, so
        // the failure and its message must come from the converter, not from the classifier.
        var pdfSlice = FileClassifier.GetSlices(Write("any.md", ""), false).Single(s => s.Id == "pdf");
        var result = await ConversionManager.Instance.ConvertAsync(odd, pdfSlice, Quiet);
        Assert.False(result.Success);
        Assert.Contains("não suportada", result.ErrorMessage);
        // Checks that a failed job leaves no data.pdf next to the input.
        Assert.False(File.Exists(Path.Combine(_dir, "data.pdf")));

        // A binary Word 97 file has no reader: turning it into images fails instead of drawing its bytes.
        var doc = Path.Combine(_dir, "old.doc");
        // The file holds only these few header bytes and no document body.
        File.WriteAllBytes(doc, [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0, 0, 0xFF]);
        var png = await ConversionManager.Instance.ConvertAsync(doc, FileClassifier.GetSlices(doc, false).Single(s => s.Id == "png"), Quiet);
        Assert.False(png.Success);
        // The error message is expected to name the .doc extension instead of producing image
        // output.
        Assert.Contains(".doc", png.ErrorMessage);
    }
}
