/*
 * Drives PdfEditorViewModel on generated PDFs and checks the saved output by reading it back with
 * PdfPig. MakePdf writes one line "Contrato antigo N" per page. The first test adds a text element
 * and a rectangle and replaces a detected text block. The second covers page rotation, adding a
 * blank page, deletion and undo. Outputs are saved beside the source inside each test's own temp
 * folder.
 */
using PdfSharp.Drawing;
using TaldeBex.Services;
using TaldeBex.ViewModels;
using UglyToad.PdfPig;

namespace TaldeBex.Tests.PdfEdit;

public class PdfEditorTests
{
    /// <summary>
    /// Each call makes a new temp subfolder. Page i carries the number i+1, so pages can be told
    /// apart later by the last character of their text.
    /// </summary>
    private static string MakePdf(int pages = 1)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("pdfedit").FullName, "doc.pdf");
        using var doc = new PdfSharp.Pdf.PdfDocument();
        for (int i = 0; i < pages; i++)
        {
            using var gfx = XGraphics.FromPdfPage(doc.AddPage());
            gfx.DrawString("Contrato antigo " + (i + 1), new XFont("Arial", 14), XBrushes.Black, 72, 100);
        }
        doc.Save(path);
        return path;
    }

    [Fact]
    public async Task TextRectAndReplacedBlock_AreWrittenToThePage()
    {
        var src = MakePdf();
        var vm = new PdfEditorViewModel(src);
        // Detection on page 0 must find exactly the one drawn line as a single block.
        var block = Assert.Single(await PdfPowerTools.DetectEditableTextBlocksAsync(src, 0));
        Assert.Equal("Contrato antigo 1", block.Text);

        // Element geometry is given in page fractions (NormX, NormY, NormW, NormH), not points.
        vm.Add(new PdfEditElement { Kind = PdfEditElementKind.Text, NormX = 0.1, NormY = 0.5, NormW = 0.4, NormH = 0.03, Text = "Nota adicionada" });
        vm.Add(new PdfEditElement { Kind = PdfEditElementKind.Rect, NormX = 0.1, NormY = 0.7, NormW = 0.3, NormH = 0.1, StrokeHexColor = "#EF4444" });
        vm.ReplaceBlock(block, "Contrato novo");
        var outPath = Path.Combine(Path.GetDirectoryName(src)!, "out.pdf");
        var result = vm.Save(outPath);

        Assert.True(result.Success, result.ErrorMessage);
        using var pdf = PdfDocument.Open(outPath);
        var page = pdf.GetPage(1);
        // Words are matched one at a time, so "novo" and "adicionada" are found inside the longer
        // strings they were written in.
        var words = page.GetWords().Select(w => w.Text).ToList();
        Assert.Contains("novo", words);
        Assert.Contains("adicionada", words);
        // O texto antigo continua no conteúdo, mas fica sob uma cobertura branca opaca desenhada depois.
        var old = page.GetWords().First(w => w.Text == "antigo").BoundingBox;
        // A filled path whose bounds contain the old word's box on all four sides is the cover
        // hiding the original text.
        Assert.Contains(page.Paths, p => p.IsFilled && p.GetBoundingRectangle() is { } r
            && r.Left <= old.Left && r.Right >= old.Right && r.Bottom <= old.Bottom && r.Top >= old.Top);
        // The rectangle element appears as a path that is stroked but not filled.
        Assert.Contains(page.Paths, p => p.IsStroked && !p.IsFilled);
    }

    [Fact]
    public void PageOperations_RotateDeleteAndBlank_ReachTheSavedFile_AndUndoRevertsThem()
    {
        var src = MakePdf(pages: 2);
        var vm = new PdfEditorViewModel(src);
        var rect = new PdfEditElement { Kind = PdfEditElementKind.Rect, PageIndex = 0, NormX = 0, NormY = 0, NormW = 0.2, NormH = 0.1 };
        vm.Add(rect);
        vm.RotatePage(0);
        // The blank page takes index 2, after the original pages 0 and 1.
        Assert.Equal(2, vm.AddBlankPage());
        // Deleting index 1 drops the original second page, leaving the rotated page 0 and the
        // blank page.
        Assert.True(vm.DeletePage(1));
        // girada 90° no sentido horário, a caixa do canto superior esquerdo vai para o direito
        Assert.Equal((0.9, 0.0, 0.1, 0.2), (Math.Round(rect.NormX, 6), rect.NormY, rect.NormW, rect.NormH));

        var outPath = Path.Combine(Path.GetDirectoryName(src)!, "out.pdf");
        Assert.True(vm.Save(outPath).Success);
        using (var pdf = PdfDocument.Open(outPath))
        {
            Assert.Equal(2, pdf.NumberOfPages);
            Assert.Equal(90, pdf.GetPage(1).Rotation.Value);
            Assert.EndsWith("1", pdf.GetPage(1).Text); // a página 2 original foi excluída
            // The blank page must carry no letters at all.
            Assert.Empty(pdf.GetPage(2).Letters);
        }

        // The two undos revert the delete and then the added blank page, so the visible pages
        // return to 0 and 1.
        vm.Undo();
        vm.Undo();
        Assert.Equal(new[] { 0, 1 }, vm.VisiblePages);
        // With two visible pages one can be deleted, but the one left after that cannot.
        Assert.True(vm.DeletePage(0));
        Assert.False(vm.DeletePage(1)); // a última página visível fica
    }
}
