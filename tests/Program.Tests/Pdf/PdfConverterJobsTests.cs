using PdfSharp.Pdf.IO;
using TaldeBex.Models;
using TaldeBex.Services;
using TaldeBex.Services.Converters;

namespace TaldeBex.Tests.Pdf;

/// <summary>The PDF jobs that live in PdfConverter itself, reached as the program reaches them.</summary>
public class PdfConverterJobsTests
{
    private static readonly UserSettings Quiet = new() { PlaySoundOnComplete = false, ShowToastOnComplete = false };

    [Fact]
    public void MergePdfFiles_JoinsPagesInOrder()
    {
        using var f = new PdfFiles();
        var r = PdfConverter.MergePdfFiles(new[] { f.Make("a.pdf", false, "um", "dois"), f.Make("b.pdf", false, "tres") }, Quiet);
        Assert.True(r.Success, r.Message);
        Assert.Equal(new[] { "um", "dois", "tres" }, PdfFiles.Text(r.OutputPath).Split('\n'));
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
        var slice = FileClassifier.GetAvailableCatalog(FileCategory.Pdf).Single(s => s.Id == "metadata");
        var r = await ConversionManager.Instance.ConvertAsync(src, slice, Quiet);
        Assert.True(r.Success, r.Message);
        using var clean = PdfReader.Open(r.OutputPath, PdfDocumentOpenMode.Import);
        Assert.Equal("", clean.Info.Author);
        Assert.Equal("", clean.Info.Title);
        // PDFsharp writes a fresh XMP packet on save; it must not carry the old values either.
        var raw = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(r.OutputPath));
        Assert.DoesNotContain("Fulano", raw);
        Assert.DoesNotContain("Segredo", raw);
    }
}
