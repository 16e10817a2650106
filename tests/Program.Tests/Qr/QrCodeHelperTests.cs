/*
 * Round-trips a QR code through QrCodeHelper. SaveQrPng writes text with non-ASCII characters into
 * a 300-pixel PNG. DecodeFromBitmap must read the same text from the color bitmap and from an
 * 8-bit gray copy, and must return an empty list for a plain white image.
 */
using SkiaSharp;
using TaldeBex.Services;

namespace TaldeBex.Tests.Qr;

public class QrCodeHelperTests
{
    [Fact]
    public void SavedQr_DecodesBackToTheSameText_AlsoFromGrayPixels()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("qr").FullName, "qr.png");
        const string text = "Chave PIX: órbita@exemplo.com ✓";
        QrCodeHelper.SaveQrPng(text, path, size: 300);

        using var bmp = SKBitmap.Decode(path);
        Assert.Equal((300, 300), (bmp.Width, bmp.Height));
        var code = Assert.Single(QrCodeHelper.DecodeFromBitmap(bmp));
        Assert.Equal(text, code.Text);
        Assert.Contains("QR", code.Format);

        // The Gray8 copy checks decoding on single-channel pixels.
        using var gray = bmp.Copy(SKColorType.Gray8);
        Assert.Equal(text, Assert.Single(QrCodeHelper.DecodeFromBitmap(gray)).Text);
    }

    [Fact]
    public void ImageWithoutCode_GivesEmptyList()
    {
        using var bmp = new SKBitmap(200, 200);
        bmp.Erase(SKColors.White);
        Assert.Empty(QrCodeHelper.DecodeFromBitmap(bmp));
    }
}
