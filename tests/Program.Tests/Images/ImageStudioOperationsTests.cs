using SkiaSharp;
using TaldeBex.Services;
using TaldeBex.Services.Converters;

namespace TaldeBex.Tests.Images;

public class ImageStudioOperationsTests
{
    /// <summary>
    /// Erase fills every pixel, so each test starts from one known colour.
    /// </summary>
    private static SKBitmap Solid(int w, int h, SKColor color)
    {
        var bmp = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        bmp.Erase(color);
        return bmp;
    }

    [Fact]
    public void CropBitmap_KeepsTheDraggedAreaClampedToTheImage()
    {
        using var src = Solid(10, 10, SKColors.White);
        src.SetPixel(6, 3, SKColors.Red);
        // The rectangle is clamped to 10×10, which gives 10-5 = 5 by 10-2 = 8. Source pixel (6,3)
        // lands at (6-5, 3-2) = (1,1).
        using var crop = ImageConverter.CropBitmap(src, new SKRectI(5, 2, 40, 40));
        Assert.Equal((5, 8), (crop.Width, crop.Height));
        Assert.Equal(SKColors.Red, crop.GetPixel(1, 1));
        // A rectangle wholly outside the image throws instead of giving an empty bitmap.
        Assert.Throws<ArgumentException>(() => ImageConverter.CropBitmap(src, new SKRectI(20, 20, 30, 30)));
    }

    [Fact]
    public void AdjustColors_AppliesSaturationContrastAndBrightnessOnAnUnitScale()
    {
        // Saturation 0 gives the luma 0.2886 of (200,40,40); contrast 2 around 0.5 gives 0.077;
        // brightness +0.1 gives 0.177, i.e. 45 in every channel.
        using var src = Solid(4, 4, new SKColor(200, 40, 40));
        using var outBmp = ImageConverter.AdjustColors(src, 0.1f, 2f, 0f);
        var p = outBmp.GetPixel(2, 2);
        // The range allows for rounding. Equal channels prove that saturation 0 removed the
        // colour.
        Assert.InRange(p.Red, 43, 47);
        Assert.Equal(p.Red, p.Green);
        Assert.Equal(p.Red, p.Blue);
    }

    [Fact]
    public void DrawArrow_DrawsShaftAndWideHeadOnACopy()
    {
        using var src = Solid(200, 100, SKColors.White);
        using var outBmp = ImageConverter.DrawArrow(src, new SKPoint(10, 50), new SKPoint(190, 50), SKColors.Red, 6);
        // A width of 6 around y = 50 covers roughly 47..53. So y = 42 is white on the shaft but
        // red inside the wider head.
        Assert.Equal(SKColors.Red, outBmp.GetPixel(100, 50));
        Assert.Equal(SKColors.Red, outBmp.GetPixel(165, 42));   // head is wider than the shaft
        Assert.Equal(SKColors.White, outBmp.GetPixel(100, 42));
        // The drawing goes onto a new bitmap and the source keeps its pixels.
        Assert.Equal(SKColors.White, src.GetPixel(100, 50));    // the source is never drawn on
    }

    [Fact]
    public void DrawRectangle_StrokesTheOutlineOnly()
    {
        using var src = Solid(100, 100, SKColors.White);
        using var outBmp = ImageConverter.DrawRectangle(src, new SKRect(20, 20, 80, 80), SKColors.Blue, 4);
        // The 4 px stroke straddles x = 20. The centre stays white because nothing is filled.
        Assert.Equal(SKColors.Blue, outBmp.GetPixel(20, 50));
        Assert.Equal(SKColors.White, outBmp.GetPixel(50, 50));
    }

    [Fact]
    public void DrawText_StartsBelowTheClickedPoint()
    {
        using var src = Solid(200, 100, SKColors.White);
        // The point is the top of the text, not its baseline. The 2 px slack below y = 40 allows
        // for antialiasing.
        using var outBmp = ImageConverter.DrawText(src, "TESTE", new SKPoint(10, 40), SKColors.Black, 30);
        int inkAbove = 0, inkBelow = 0;
        for (int y = 0; y < 100; y++)
            for (int x = 0; x < 200; x++)
                if (outBmp.GetPixel(x, y).Red < 128) { if (y < 38) inkAbove++; else inkBelow++; }
        Assert.Equal(0, inkAbove);
        Assert.True(inkBelow > 100);
    }

    [Fact]
    public void PixelatedRedaction_AveragesCellsInsideTheAreaOnly()
    {
        // The studio's redaction: PDF redaction cells drawn on a copy of the image.
        using var src = new SKBitmap(60, 60, SKColorType.Bgra8888, SKAlphaType.Premul);
        // Alternating black and white averages to mid grey, hence the range of 100..155.
        for (int y = 0; y < 60; y++)
            for (int x = 0; x < 60; x++)
                src.SetPixel(x, y, (x + y) % 2 == 0 ? SKColors.Black : SKColors.White);
        using var outBmp = ImageConverter.DrawOnCopy(src, canvas => PdfPowerTools.ApplyRedactionRectToBitmap(src, canvas,
            new PdfRedactionRect(0, 0, 0, 0.5, 0.5, Pixelate: true)));
        // Pixels in one cell share the cell's average.
        Assert.Equal(outBmp.GetPixel(0, 0), outBmp.GetPixel(1, 0));
        Assert.InRange(outBmp.GetPixel(0, 0).Red, 100, 155);
        Assert.Equal(SKColors.Black, outBmp.GetPixel(40, 40));
        Assert.Equal(SKColors.White, outBmp.GetPixel(41, 40));
    }
}
