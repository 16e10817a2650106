using System.Runtime.CompilerServices;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;
using TaldeBex.Services;

namespace TaldeBex.Tests.Pdf;

/// <summary>Small PDFs made with PDFsharp in a temp folder that is deleted on Dispose.</summary>
internal sealed class PdfFiles : IDisposable
{
    // The program's font resolver is set by its module initializer.
    static PdfFiles() => RuntimeHelpers.RunModuleConstructor(typeof(PdfPowerTools).Module.ModuleHandle);

    public string Dir { get; } = Directory.CreateTempSubdirectory("pdftools").FullName;

    public string At(string name) => Path.Combine(Dir, name);

    /// <summary>One A5 page per text line; with withImage, a 40×30 PNG is drawn on page 1.</summary>
    public string Make(string name, bool withImage, params string[] pages)
    {
        using var doc = new PdfDocument();
        foreach (var text in pages)
        {
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(420);
            page.Height = XUnit.FromPoint(595);
            using var gfx = XGraphics.FromPdfPage(page);
            gfx.DrawString(text, new XFont("Arial", 14), XBrushes.Black, 40, 80);
            if (withImage && doc.PageCount == 1)
                gfx.DrawImage(XImage.FromStream(new MemoryStream(Png(40, 30))), 40, 120, 80, 60);
        }
        doc.Save(At(name));
        return At(name);
    }

    public static byte[] Png(int w, int h)
    {
        using var bmp = new SKBitmap(w, h);
        bmp.Erase(SKColors.OrangeRed);
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    public static string Text(string pdf)
    {
        using var doc = UglyToad.PdfPig.PdfDocument.Open(pdf);
        return string.Join("\n", doc.GetPages().Select(p => p.Text));
    }

    public void Dispose() => Directory.Delete(Dir, true);
}
