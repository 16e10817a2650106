/*
 * Exercises PresentationConverter on a deck built by the test. BuildPptxFromSlidePngs makes one
 * picture slide per PNG. MakeDeck then edits slide 1 through the Open XML SDK, swapping its
 * picture for a filled title shape and a two-paragraph body placeholder, and sets a creator.
 * Convert wraps ConvertAsync with a WheelSlice whose Id also serves as the target extension, so
 * one helper covers PDF, PNG, Markdown, text and the compress and metadata tools. All files go
 * into one temp folder per test instance, which Dispose deletes recursively.
 */
using DocumentFormat.OpenXml.Packaging;
using SkiaSharp;
using TaldeBex.Models;
using TaldeBex.Services.Converters;
using UglyToad.PdfPig;
using P = DocumentFormat.OpenXml.Presentation;

namespace TaldeBex.Tests.Presentation;

public class PresentationConverterTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pptx").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Solid-color images let the pixel checks compare exact colors.
    /// </summary>
    private static byte[] Png(int w, int h, SKColor color)
    {
        using var bmp = new SKBitmap(w, h);
        bmp.Erase(color);
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Walks the slide ID list and resolves each relationship ID to its SlidePart, so the list
    /// follows presentation order.
    /// </summary>
    private static List<SlidePart> Slides(PresentationDocument doc) => doc.PresentationPart!.Presentation!.SlideIdList!
        .Elements<P.SlideId>().Select(id => (SlidePart)doc.PresentationPart.GetPartById(id.RelationshipId!)).ToList();

    /// <summary>
    /// Builds a shape from raw XML. ph goes into nvPr and fill into spPr, and the box sits at x
    /// 457200 EMU, 8229600 wide and 1371600 tall. At 914400 EMU per inch, that is 0.5", 9" and
    /// 1.5".
    /// </summary>
    private static P.Shape Shape(int id, long y, string ph, string fill, string paragraphs) => new(
        "<p:sp xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">"
        + $"<p:nvSpPr><p:cNvPr id=\"{id}\" name=\"s{id}\"/><p:cNvSpPr/><p:nvPr>{ph}</p:nvPr></p:nvSpPr>"
        + $"<p:spPr><a:xfrm><a:off x=\"457200\" y=\"{y}\"/><a:ext cx=\"8229600\" cy=\"1371600\"/></a:xfrm>{fill}</p:spPr>"
        + $"<p:txBody><a:bodyPr/>{paragraphs}</p:txBody></p:sp>");

    /// <summary>Slide 1: a green title and a bullet list (its picture removed); slide 2: a blue picture.</summary>
    private string MakeDeck()
    {
        string path = Path.Combine(_dir, "deck.pptx");
        PresentationConverter.BuildPptxFromSlidePngs(new[] { Png(160, 90, SKColors.Red), Png(160, 90, SKColors.Blue) }, path);
        using var doc = PresentationDocument.Open(path, true);
        var tree = Slides(doc)[0].Slide!.CommonSlideData!.ShapeTree!;
        // With the picture gone, slide 1's text and fill come only from the two shapes added next.
        tree.GetFirstChild<P.Picture>()!.Remove();
        tree.Append(Shape(3, 457200, "<p:ph type=\"title\"/>", "<a:solidFill><a:srgbClr val=\"00FF00\"/></a:solidFill>",
            "<a:p><a:r><a:t>Quarterly Review</a:t></a:r></a:p>"));
        // The body starts at y 2286000, below the title, which ends at 457200 + 1371600 = 1828800.
        tree.Append(Shape(4, 2286000, "<p:ph idx=\"1\"/>", "", "<a:p><a:r><a:t>Revenue up</a:t></a:r></a:p><a:p><a:r><a:t>Costs down</a:t></a:r></a:p>"));
        // A non-empty creator lets the metadata test tell the source apart from the cleaned copy.
        doc.PackageProperties.Creator = "Alice";
        return path;
    }

    private static Task<ConversionResult> Convert(string source, string id, SliceType type = SliceType.FormatConversion)
        => new PresentationConverter().ConvertAsync(source, new WheelSlice { Id = id, TargetExtension = "." + id, Type = type }, new UserSettings());

    [Fact]
    public async Task ToPdf_OnePagePerSlide_WithExtractableText()
    {
        var result = await Convert(MakeDeck(), "pdf");

        Assert.True(result.Success, result.ErrorMessage);
        using var pdf = PdfDocument.Open(result.OutputPath);
        Assert.Equal(2, pdf.NumberOfPages);
        string text = string.Join(" ", pdf.GetPage(1).GetWords().Select(w => w.Text));
        Assert.Contains("Quarterly Review", text);
        Assert.Contains("Costs down", text);
    }

    [Fact]
    public async Task ToPng_OneImagePerSlide_DrawsFillsAndPictures()
    {
        var result = await Convert(MakeDeck(), "png");

        Assert.True(result.Success, result.ErrorMessage);
        // One PNG per slide gives a batch of 2. OutputPath names the first image, and the second
        // is found by its file name.
        Assert.Equal(2, result.BatchCount);
        Assert.EndsWith("deck_slide_1.png", result.OutputPath);
        using var first = SKBitmap.Decode(result.OutputPath);
        using var second = SKBitmap.Decode(Path.Combine(_dir, "deck_slide_2.png"));
        Assert.Equal(1800, first.Width);
        // Title box starts at 0.5" from the left and top: a point just inside it is its fill.
        Assert.Equal(SKColors.Lime, first.GetPixel(first.Width * 40 / 960, first.Height * 38 / 540));
        // Slide 2 still holds only its blue picture, so its center pixel is blue.
        Assert.Equal(SKColors.Blue, second.GetPixel(second.Width / 2, second.Height / 2));
    }

    [Theory]
    [InlineData("md", "# Quarterly Review", "- Revenue up", "- Costs down")]
    [InlineData("txt", "Quarterly Review", "• Revenue up", "• Costs down")]
    public async Task ToMarkdownOrText_KeepsTitleAndBulletsInOrder(string target, string title, string bullet1, string bullet2)
    {
        var result = await Convert(MakeDeck(), target);

        Assert.True(result.Success, result.ErrorMessage);
        string text = File.ReadAllText(result.OutputPath);
        // A missing title gives −1 and fails a >= 0. A missing bullet also fails, because a strict
        // chain a < b < c starting from a >= 0 can never include −1.
        int a = text.IndexOf(title), b = text.IndexOf(bullet1), c = text.IndexOf(bullet2);
        Assert.True(a >= 0 && a < b && b < c, text);
    }

    [Fact]
    public async Task Compress_RepacksIntoAValidPresentation()
    {
        // Compress is a Tool slice, and its output name gets the "_compressed" suffix.
        var result = await Convert(MakeDeck(), "compress", SliceType.Tool);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.EndsWith("deck_compressed.pptx", result.OutputPath);
        using var doc = PresentationDocument.Open(result.OutputPath, false);
        // Both slides must still resolve through the slide list after repacking.
        Assert.Equal(2, Slides(doc).Count);
    }

    [Fact]
    public async Task Metadata_ClearsAuthorOnACopyOnly()
    {
        string source = MakeDeck();
        var result = await Convert(source, "metadata", SliceType.Tool);

        Assert.True(result.Success, result.ErrorMessage);
        // The copy's creator is cleared to an empty string.
        using (var copy = PresentationDocument.Open(result.OutputPath, false)) Assert.Equal("", copy.PackageProperties.Creator);
        // The source keeps the creator set in MakeDeck, so the tool changed only the copy.
        using var original = PresentationDocument.Open(source, false);
        Assert.Equal("Alice", original.PackageProperties.Creator);
    }

    [Fact]
    public void BuildPptxFromSlidePngs_OnePicturePerSlide_SizedLikeTheFirstPage()
    {
        string path = Path.Combine(_dir, "pages.pptx");
        // The first two images are portrait, 100 by 141, and the third is landscape, 141 by 100.
        PresentationConverter.BuildPptxFromSlidePngs(new[] { Png(100, 141, SKColors.White), Png(100, 141, SKColors.Gray), Png(141, 100, SKColors.Black) }, path);

        using var doc = PresentationDocument.Open(path, false);
        var slides = Slides(doc);
        Assert.Equal(3, slides.Count);
        Assert.All(slides, s => Assert.Single(s.Slide!.Descendants<P.Picture>()));
        var size = doc.PresentationPart!.Presentation!.SlideSize!;
        // Slide height over width equals the first image's 141/100 to two decimals, so the
        // landscape third image does not change the slide size.
        Assert.Equal(141.0 / 100, (double)size.Cy!.Value / size.Cx!.Value, 2);
    }

    [Fact]
    public async Task BinaryPpt_IsRefused()
    {
        string path = Path.Combine(_dir, "old.ppt");
        // Only these four bytes are written to a ".ppt" file, and the converter must refuse it.
        File.WriteAllBytes(path, new byte[] { 0xD0, 0xCF, 0x11, 0xE0 });

        var result = await Convert(path, "pdf");

        Assert.False(result.Success);
        Assert.Contains(".pptx", result.ErrorMessage);
    }
}
