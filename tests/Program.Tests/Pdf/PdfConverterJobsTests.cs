using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using TaldeBex.Models;
using TaldeBex.Services;
using TaldeBex.Services.Converters;
using TaldeBex.Tests.Conversions;

namespace TaldeBex.Tests.Pdf;

/// <summary>The PDF jobs that live in PdfConverter itself, reached as the program reaches them.</summary>
public class PdfConverterJobsTests
{
    /// <summary>
    /// This turns off the completion sound and toast so jobs run silently in tests.
    /// </summary>
    private static readonly UserSettings Quiet = new() { PlaySoundOnComplete = false, ShowToastOnComplete = false };

    [Fact]
    public void MergePdfFiles_JoinsPagesInOrder()
    {
        using var f = new PdfFiles();
        var r = PdfConverter.MergePdfFiles(new[] { f.Make("a.pdf", false, "um", "dois"), f.Make("b.pdf", false, "tres") }, Quiet);
        Assert.True(r.Success, r.Message);
        // Text joins pages with "\n", so splitting checks both the page count and the order.
        Assert.Equal(new[] { "um", "dois", "tres" }, PdfFiles.Text(r.OutputPath).Split('\n'));
    }

    [Fact]
    public async Task ToDocx_BulletInASpanOfItsOwn_KeepsTheItemText()
    {
        using var f = new PdfFiles();
        using (var doc = new PdfSharp.Pdf.PdfDocument())
        {
            using (var gfx = XGraphics.FromPdfPage(doc.AddPage()))
            {
                // A bullet in another colour is a span of its own.
                var font = new XFont("Arial", 11);
                // The red bullet at x = 60 and the black item text at x = 72 come out as separate
                // spans.
                gfx.DrawString("•", font, XBrushes.Red, 60, 100);
                gfx.DrawString("Primeiro item", font, XBrushes.Black, 72, 100);
            }
            doc.Save(f.At("lista.pdf"));
        }
        var r = await ConversionJobsTests.RunAsync(f.At("lista.pdf"), "docx");
        using var word = WordprocessingDocument.Open(r.OutputPath, false);
        Assert.Contains("Primeiro item", word.MainDocumentPart!.Document.Body!.InnerText);
    }

    [Fact]
    public async Task ToTxt_UnreadablePdf_Fails()
    {
        using var f = new PdfFiles();
        // The file has a PDF header but no readable body. The job must report failure rather than
        // write empty text.
        File.WriteAllText(f.At("quebrado.pdf"), "%PDF-1.4 isto nao e um PDF");
        // The slice comes from FileClassifier, as the wheel would pick it.
        var slice = FileClassifier.GetSlices(f.At("quebrado.pdf"), false).Single(s => s.Id == "txt");
        var r = await ConversionManager.Instance.ConvertAsync(f.At("quebrado.pdf"), slice, Quiet);
        Assert.False(r.Success, r.Message);
    }

    [Fact]
    public async Task MetadataTool_StripsInfoAndXmp()
    {
        using var f = new PdfFiles();
        var src = f.Make("a.pdf", false, "um");
        using (var doc = PdfReader.Open(src, PdfDocumentOpenMode.Modify))
        {
            doc.Info.Author = "Fulano";
            doc.Info.Title = "Segredo";
            doc.Save(src);
        }
        // Metadata is a tool, so it is taken from the catalog rather than from the format slices.
        var slice = FileClassifier.GetAvailableCatalog(FileCategory.Pdf).Single(s => s.Id == "metadata");
        var r = await ConversionManager.Instance.ConvertAsync(src, slice, Quiet);
        Assert.True(r.Success, r.Message);
        using var clean = PdfReader.Open(r.OutputPath, PdfDocumentOpenMode.Import);
        // Cleared Info entries read back as empty strings.
        Assert.Equal("", clean.Info.Author);
        Assert.Equal("", clean.Info.Title);
        // PDFsharp writes a fresh XMP packet on save; it must not carry the old values either.
        var raw = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(r.OutputPath));
        Assert.DoesNotContain("Fulano", raw);
        Assert.DoesNotContain("Segredo", raw);
    }
}
