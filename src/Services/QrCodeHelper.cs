using System.IO;
using System.Text;
using SkiaSharp;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace TaldeBex.Services;

/// <summary>
/// A code read from an image: its text and the format name ZXing gives it ("QR_CODE", ...).
/// </summary>
public sealed class DecodedCode
{
    public string Text { get; init; } = "";
    public string Format { get; init; } = "";
}

/// <summary>
/// QR Code: leitura (todas as variantes que o ZXing reconhece) e geração, sobre pixels crus do
/// SkiaSharp, sem System.Drawing.
/// </summary>
public static class QrCodeHelper
{
    /// <summary>
    /// Finds every code in the image, whatever its colour type. A failure gives an empty list.
    /// </summary>
    public static List<DecodedCode> DecodeFromBitmap(SKBitmap bmp)
    {
        var found = new List<DecodedCode>();
        try
        {
            // ZXing reads BGRA32; any other colour type is converted first.
            using var converted = bmp.ColorType == SKColorType.Bgra8888 ? null : bmp.Copy(SKColorType.Bgra8888);
            var src = converted ?? bmp;
            if (src == null || src.Width == 0 || src.Height == 0) return found;

            var luminance = new RGBLuminanceSource(src.Bytes, src.Width, src.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
            var reader = new BarcodeReaderGeneric
            {
                AutoRotate = true,
                Options = new DecodingOptions { TryHarder = true, CharacterSet = "UTF-8" }
            };
            var results = reader.DecodeMultiple(luminance);
            if (results == null) return found;
            foreach (var r in results)
            {
                if (r?.Text == null) continue;
                found.Add(new DecodedCode { Text = r.Text, Format = r.BarcodeFormat.ToString() });
            }
        }
        catch
        {
            // Uma imagem ilegível conta como "nenhum código".
        }
        return found;
    }

    /// <summary>
    /// A QR Code of the UTF-8 text, exactly size×size pixels, black on white.
    /// </summary>
    public static SKBitmap GenerateQrBitmap(string text, int size)
    {
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new QrCodeEncodingOptions
            {
                Width = size,
                Height = size,
                Margin = 2,
                CharacterSet = Encoding.UTF8.WebName
            }
        };
        var pixelData = writer.Write(text);

        var bitmap = new SKBitmap(new SKImageInfo(pixelData.Width, pixelData.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        System.Runtime.InteropServices.Marshal.Copy(pixelData.Pixels, 0, bitmap.GetPixels(), pixelData.Pixels.Length);
        if (bitmap.Width == size && bitmap.Height == size) return bitmap;

        // ZXing may round the module grid; the result is scaled to the exact size asked.
        using (bitmap)
            return bitmap.Resize(new SKImageInfo(size, size, SKColorType.Bgra8888, SKAlphaType.Premul), SKSamplingOptions.Default);
    }

    public static void SaveQrPng(string text, string outputPath, int size)
    {
        using var bitmap = GenerateQrBitmap(text, size);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        using var fs = File.Create(outputPath);
        data.SaveTo(fs);
    }
}
