/*
 * Exercises the PDF jobs of PdfPowerTools from start to finish. Each test builds small source PDFs
 * through the PdfFiles helper, runs one job into an output path from the same helper, and checks
 * the returned Success flag, with Message as the failure text. It then reopens the output with
 * PdfSharp or PdfPig to read back text, rotation, images or raw bytes. The helper is disposed by
 * `using` when each test ends, so no test shares files with another.
 */
using System.Text;
using System.Xml.Linq;
using PdfSharp.Pdf.IO;
using TaldeBex.Services;

namespace TaldeBex.Tests.Pdf;

/// <summary>The PDF jobs, called as PdfConverter.ExecutePdfToolAsync and the PDF windows call them.</summary>
public class PdfPowerToolsTests
{
    [Fact]
    public void AddPageNumbers_LabelsEveryPageWithItsNumberAndTotal()
    {
        using var f = new PdfFiles();
        // The third argument is null, and the job still labels each page against the total of two,
        // in the "Página N de 2" form asserted below.
        var r = PdfPowerTools.AddPageNumbers(f.Make("a.pdf", false, "um", "dois"), f.At("n.pdf"), null);
        Assert.True(r.Success, r.Message);
        var text = PdfFiles.Text(f.At("n.pdf"));
        Assert.Contains("Página 1 de 2", text);
        Assert.Contains("Página 2 de 2", text);
    }

    [Fact]
    public void AddWatermark_DrawsTheDefaultText()
    {
        using var f = new PdfFiles();
        // With null as the third argument, the text drawn is "CONFIDENCIAL", which the assertion
        // treats as the default.
        var r = PdfPowerTools.AddWatermark(f.Make("a.pdf", false, "um"), f.At("w.pdf"), null);
        Assert.True(r.Success, r.Message);
        Assert.Contains("CONFIDENCIAL", PdfFiles.Text(f.At("w.pdf")));
    }

    [Fact]
    public void RotatePdf_TurnsAllPages()
    {
        using var f = new PdfFiles();
        // The angle 90 and the "all" selector must reach both pages; each page's Rotate value is
        // read back below.
        var r = PdfPowerTools.RotatePdf(f.Make("a.pdf", false, "um", "dois"), f.At("r.pdf"), 90, "all");
        Assert.True(r.Success, r.Message);
        using var doc = PdfReader.Open(f.At("r.pdf"), PdfDocumentOpenMode.Import);
        Assert.All(doc.Pages.Cast<PdfSharp.Pdf.PdfPage>(), p => Assert.Equal(90, p.Rotate));
    }

    [Fact]
    public void ProtectThenUnlock_NeedsTheRightPassword()
    {
        using var f = new PdfFiles();
        // A fresh 16-character password is used on every run, so the test depends on no fixed
        // value.
        string pwd = PdfPowerTools.GenerateRandomPassword(16);
        var r = PdfPowerTools.ProtectPdf(f.Make("a.pdf", false, "segredo"), f.At("p.pdf"), pwd, null, allowPrint: true, allowCopy: false);
        Assert.True(r.Success, r.Message);
        // Opening without a password must throw. Dispose only runs if the open unexpectedly
        // succeeds.
        Assert.ThrowsAny<Exception>(() => PdfReader.Open(f.At("p.pdf"), PdfDocumentOpenMode.Import).Dispose());

        // A wrong password must fail and, as the next line checks, leave no output file behind.
        Assert.False(PdfPowerTools.UnlockPdf(f.At("p.pdf"), f.At("bad.pdf"), "errada").Success);
        Assert.False(File.Exists(f.At("bad.pdf")));
        Assert.True(PdfPowerTools.UnlockPdf(f.At("p.pdf"), f.At("u.pdf"), pwd).Success);
        Assert.Contains("segredo", PdfFiles.Text(f.At("u.pdf")));
    }

    [Fact]
    public void SignPdf_StampsImageAndCaptionOnTheChosenPage()
    {
        using var f = new PdfFiles();
        // Position and width are page fractions from 0 to 1 rather than points. pageIndex is
        // zero-based, so the stamp is checked on PdfPig's one-based page 1.
        var r = PdfPowerTools.SignPdf(f.Make("a.pdf", false, "um", "dois"), f.At("s.pdf"), PdfFiles.Png(360, 110),
            pageIndex: 0, normX: 0.66, normY: 0.84, normWidth: 0.26, signerCaption: "Rubrica de teste");
        Assert.True(r.Success, r.Message);
        using var doc = UglyToad.PdfPig.PdfDocument.Open(f.At("s.pdf"));
        Assert.Single(doc.GetPage(1).GetImages());
        Assert.Contains("Rubrica de teste", doc.GetPage(1).Text);
        // Page 2 must have no image, which shows the stamp went only to the chosen page.
        Assert.Empty(doc.GetPage(2).GetImages());
    }

    [Fact]
    public void ExtractEmbeddedImages_WritesEachImageAndFailsWhenThereIsNone()
    {
        using var f = new PdfFiles();
        // The true flag here and false on "b.pdf" are the only difference between the success case
        // and the failure case below.
        var r = PdfPowerTools.ExtractEmbeddedImages(f.Make("a.pdf", true, "um"), f.At("img"), "a", false);
        Assert.True(r.Success, r.Message);
        var file = Assert.Single(Directory.GetFiles(f.At("img")));
        // The single extracted file must decode as a 40 by 30 pixel image.
        using (var bmp = SkiaSharp.SKBitmap.Decode(file))
            Assert.Equal((40, 30), (bmp.Width, bmp.Height));

        // A source made with false yields a failed result.
        Assert.False(PdfPowerTools.ExtractEmbeddedImages(f.Make("b.pdf", false, "dois"), f.At("none"), "b", false).Success);
    }

    [Fact]
    public async Task ConvertToPdfA_WritesAskedPartAndLevelWithSrgbIntentAndId()
    {
        using var f = new PdfFiles();
        // "2B" asks for part 2, conformance B, as read back from the XMP below. The title comes
        // from the file name, which includes an "&".
        var r = await PdfPowerTools.ConvertToPdfAAsync(f.Make("Contas & notas.pdf", false, "um"), f.At("a.pdf"), "2B");
        Assert.True(r.Success, r.Message);
        byte[] bytes = File.ReadAllBytes(f.At("a.pdf"));
        // Latin-1 maps each byte to exactly one char, so string offsets equal byte offsets. That
        // lets the positions found in this string be reused to slice the byte array below.
        string raw = Encoding.Latin1.GetString(bytes);
        Assert.Contains("/S/GTS_PDFA1", raw);
        Assert.Contains("/DestOutputProfile", raw);
        Assert.Contains("/ID[", raw);

        // The XMP is well-formed even with "&" in the title taken from the file name.
        int start = raw.LastIndexOf("<x:xmpmeta"), end = raw.IndexOf("</x:xmpmeta>", start) + 12;
        // The slice is decoded as UTF-8, unlike the Latin-1 scan, so non-ASCII characters in the
        // packet parse correctly.
        var xmp = XDocument.Parse(Encoding.UTF8.GetString(bytes, start, end - start));
        XNamespace pdfaid = "http://www.aiim.org/pdfa/ns/id/", dc = "http://purl.org/dc/elements/1.1/";
        Assert.Equal("2", xmp.Descendants(pdfaid + "part").Single().Value);
        Assert.Equal("B", xmp.Descendants(pdfaid + "conformance").Single().Value);
        Assert.Equal("Contas & notas", xmp.Descendants(dc + "title").Single().Value);
        // The packet kept its size: the file still opens and reads.
        using var doc = PdfReader.Open(f.At("a.pdf"), PdfDocumentOpenMode.Import);
        // The document Info title must match the XMP dc:title.
        Assert.Equal("Contas & notas", doc.Info.Title);
        Assert.Contains("um", PdfFiles.Text(f.At("a.pdf")));
    }

    [Fact]
    public async Task ComparePdfs_CountsAddedAndRemovedLines()
    {
        using var f = new PdfFiles();
        // The two files differ by one line each way, so the message counts one added and one
        // removed line, and the report PDF carries the new line's text.
        var r = await PdfPowerTools.ComparePdfsAsync(f.Make("a.pdf", false, "linha antiga"), f.Make("b.pdf", false, "linha nova"), f.At("c.pdf"));
        Assert.True(r.Success, r.Message);
        Assert.Contains("+1 / -1", r.Message);
        Assert.Contains("linha nova", PdfFiles.Text(f.At("c.pdf")));
    }

    [Fact]
    public void SplitPdfByRanges_EveryNMakesPartsOfNPages()
    {
        using var f = new PdfFiles();
        // "every:2" over three pages gives one part with pages 1–2 and one part with page 3.
        var r = PdfPowerTools.SplitPdfByRanges(f.Make("a.pdf", false, "1", "2", "3"), f.At("parts"), "a", "every:2", false);
        Assert.True(r.Success, r.Message);
        // Sorting by file name gives a fixed order for comparing against { 2, 1 }.
        var counts = Directory.GetFiles(f.At("parts")).Order()
            .Select(p => { using var d = PdfReader.Open(p, PdfDocumentOpenMode.Import); return d.PageCount; });
        Assert.Equal(new[] { 2, 1 }, counts);
    }
}
