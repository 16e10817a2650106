/*
 * Supplies the app's vector icons and a logo drawn in code, in several raster forms. Each path
 * string is parsed once into a frozen WPF Geometry by a static property initializer, and
 * GetCategoryIcon maps a short key to one of those geometries. RenderLogoBitmap draws the logo
 * with SkiaSharp onto a square premultiplied BGRA bitmap, and all three output methods start from
 * it. WriteMultiSizeIco packs PNG renderings of several sizes into an .ico file. CreateGdiTrayIcon
 * copies a 32-pixel rendering into a GDI Icon, and CreateWpfLogoImage wraps the pixels in a frozen
 * WriteableBitmap. Every call renders anew, and no raster output is cached.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace TaldeBex.UI;

public static class BrandAssets
{
    // ── Flat geometry data strings ────────────────────────────────

    public const string IconOrbitalData = "M14.33,3.31 A9,9 0 0,1 20.69,9.67 M20.69,14.33 A9,9 0 0,1 14.33,20.69 M9.67,20.69 A9,9 0 0,1 3.31,14.33 M3.31,9.67 A9,9 0 0,1 9.67,3.31 M9.6,8.8 H12.9 L14.4,10.3 V15.2 H9.6 Z";
    public const string IconPdfData  = "M6,2 H14 L19,7 V20 A2,2 0 0,1 17,22 H6 A2,2 0 0,1 4,20 V4 A2,2 0 0,1 6,2 Z M13,3.5 V8 H17.5 M7.5,13 H15.5 M7.5,16.5 H13.5";
    public const string IconDocData  = "M6,2 H14 L19,7 V20 A2,2 0 0,1 17,22 H6 A2,2 0 0,1 4,20 V4 A2,2 0 0,1 6,2 Z M7.5,11 H15.5 M7.5,14.5 H15.5 M7.5,18 H12";
    public const string IconImageData    = "M4,4 H20 A2,2 0 0,1 22,6 V18 A2,2 0 0,1 20,20 H4 A2,2 0 0,1 2,18 V6 A2,2 0 0,1 4,4 Z M8.5,10 A1.5,1.5 0 1,0 8.5,7 A1.5,1.5 0 0,0 8.5,10 Z M5,17 L10,12 L13.5,15.5 L16.5,12.5 L20,17 Z";
    public const string IconAudioData    = "M9,18 V6 L20,4 V16 M9,18 A2.5,2.5 0 1,1 4,18 A2.5,2.5 0 0,1 9,18 Z M20,16 A2.5,2.5 0 1,1 15,16 A2.5,2.5 0 0,1 20,16 Z";
    public const string IconShieldData = "M12,2 L20,5.5 V11.5 C20,16.8 16.6,20.8 12,22 C7.4,20.8 4,16.8 4,11.5 V5.5 Z M9.5,12.2 L11.3,14 L15,10";
    public const string IconSparklesData = "M12,2 L13.9,8.1 L20,10 L13.9,11.9 L12,18 L10.1,11.9 L4,10 L10.1,8.1 Z M18.5,15 L19.3,17.2 L21.5,18 L19.3,18.8 L18.5,21 L17.7,18.8 L15.5,18 L17.7,17.2 Z";
    public const string IconScissorsData = "M6,7 A3,3 0 1,0 6,1 A3,3 0 0,0 6,7 Z M6,23 A3,3 0 1,0 6,17 A3,3 0 0,0 6,23 Z M8.2,5.8 L20,17.5 M8.2,18.2 L20,6.5";
    public const string IconSignatureData = "M3,17.5 C5.5,13 7.5,13 9,16 C10.2,18.4 11.8,13.5 13.5,13.5 C15,13.5 15.5,16.5 17.5,16.5 L21,16.5 M14.5,6.5 L17.5,3.5 L20.5,6.5 L11.5,15.5 L8.5,15.5 L8.5,12.5 Z";
    public const string IconCheckData = "M4.5,12.5 L9.5,17.5 L19.5,6.5";
    public const string IconMinData = "M5,12 H19";
    public const string IconMaxData = "M5,5 H19 V19 H5 Z";
    public const string IconCloseData = "M6,6 L18,18 M18,6 L6,18";
    public const string IconHomeData = "M3,10.5 L12,3 L21,10.5 V20 A1.5,1.5 0 0,1 19.5,21.5 H14.5 V15 H9.5 V21.5 H4.5 A1.5,1.5 0 0,1 3,20 Z";
    public const string IconGridData = "M3,3 H10 V10 H3 Z M14,3 H21 V10 H14 Z M3,14 H10 V21 H3 Z M14,14 H21 V21 H14 Z";
    public const string IconCameraData   = "M4,7 H7.5 L9.2,4.5 H14.8 L16.5,7 H20 A2,2 0 0,1 22,9 V18 A2,2 0 0,1 20,20 H4 A2,2 0 0,1 2,18 V9 A2,2 0 0,1 4,7 Z M12,17 A3.5,3.5 0 1,0 12,10 A3.5,3.5 0 0,0 12,17 Z";
    public const string IconVideoData    = "M3,6.5 H15 A2,2 0 0,1 17,8.5 V15.5 A2,2 0 0,1 15,17.5 H3 A2,2 0 0,1 1,15.5 V8.5 A2,2 0 0,1 3,6.5 Z M17,10.2 L22.5,7.2 V16.8 L17,13.8 Z";
    public const string IconKeyData      = "M15,4.5 A4.5,4.5 0 1,0 19.5,9 A4.5,4.5 0 0,0 15,4.5 Z M11.8,12.2 L4,20 M6,18 L8.5,20.5 M8.5,15.5 L11,18";
    public const string IconSettingsData = "M12,15 A3,3 0 1,0 12,9 A3,3 0 0,0 12,15 Z M19.4,15 A1.65,1.65 0 0,0 19.7,16.8 L19.8,16.9 A2,2 0 1,1 17,19.7 L16.9,19.6 A1.65,1.65 0 0,0 15.1,19.3 A1.65,1.65 0 0,0 14,20.8 V21 A2,2 0 1,1 10,21 V20.9 A1.65,1.65 0 0,0 8.9,19.4 A1.65,1.65 0 0,0 7.1,19.7 L7,19.8 A2,2 0 1,1 4.2,17 L4.3,16.9 A1.65,1.65 0 0,0 4.6,15.1 A1.65,1.65 0 0,0 3.1,14 H3 A2,2 0 1,1 3,10 H3.1 A1.65,1.65 0 0,0 4.6,8.9 A1.65,1.65 0 0,0 4.3,7.1 L4.2,7 A2,2 0 1,1 7,4.2 L7.1,4.3 A1.65,1.65 0 0,0 8.9,4.6 H9 A1.65,1.65 0 0,0 10,3.1 V3 A2,2 0 1,1 14,3 V3.1 A1.65,1.65 0 0,0 15,4.6 A1.65,1.65 0 0,0 16.8,4.3 L16.9,4.2 A2,2 0 1,1 19.7,7 L19.6,7.1 A1.65,1.65 0 0,0 19.3,8.9 V9 A1.65,1.65 0 0,0 20.8,10 H21 A2,2 0 1,1 21,14 H20.9 A1.65,1.65 0 0,0 19.4,15 Z";
    public const string IconSearchData   = "M10.5,17 A6.5,6.5 0 1,0 10.5,4 A6.5,6.5 0 0,0 10.5,17 Z M15.2,15.2 L20.5,20.5";
    public const string IconClipboardData = "M9,4 H15 A1,1 0 0,1 16,5 V7 H8 V5 A1,1 0 0,1 9,4 Z M8,5.5 H6 A2,2 0 0,0 4,7.5 V19.5 A2,2 0 0,0 6,21.5 H18 A2,2 0 0,0 20,19.5 V7.5 A2,2 0 0,0 18,5.5 H16";
    public const string IconEyedropperData = "M18.5,3.5 A2.1,2.1 0 0,1 21.5,6.5 L18.8,9.2 L20,10.4 L18.5,11.9 L17.3,10.7 L9.5,18.5 L5,19.5 L6,15 L13.8,7.2 L12.6,6 L14.1,4.5 L15.3,5.7 Z";
    public const string IconLockData     = "M6,11 H18 A2,2 0 0,1 20,13 V20 A2,2 0 0,1 18,22 H6 A2,2 0 0,1 4,20 V13 A2,2 0 0,1 6,11 Z M8,11 V7.5 A4,4 0 0,1 16,7.5 V11 M12,15.5 V17.5";

    /// <summary>
    /// Frees the unmanaged icon handle that Bitmap.GetHicon creates in CreateGdiTrayIcon.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);

    // Pre-parsed frozen geometries
    public static Geometry IconOrbital  { get; } = ParseFrozen(IconOrbitalData);
    /// <summary>
    /// These initializers run when the class is first used, so a malformed data string would throw
    /// there and leave the whole class unusable through a TypeInitializationException.
    /// </summary>
    public static Geometry IconPdf     { get; } = ParseFrozen(IconPdfData);
    public static Geometry IconDoc     { get; } = ParseFrozen(IconDocData);
    public static Geometry IconImage   { get; } = ParseFrozen(IconImageData);
    public static Geometry IconAudio   { get; } = ParseFrozen(IconAudioData);
    public static Geometry IconShield  { get; } = ParseFrozen(IconShieldData);
    public static Geometry IconSparkles{ get; } = ParseFrozen(IconSparklesData);
    public static Geometry IconScissors{ get; } = ParseFrozen(IconScissorsData);
    public static Geometry IconSignature{ get; } = ParseFrozen(IconSignatureData);
    public static Geometry IconCheck     { get; } = ParseFrozen(IconCheckData);
    public static Geometry IconMin       { get; } = ParseFrozen(IconMinData);
    public static Geometry IconMax       { get; } = ParseFrozen(IconMaxData);
    public static Geometry IconClose     { get; } = ParseFrozen(IconCloseData);
    public static Geometry IconHome      { get; } = ParseFrozen(IconHomeData);
    public static Geometry IconGrid      { get; } = ParseFrozen(IconGridData);
    public static Geometry IconCamera    { get; } = ParseFrozen(IconCameraData);
    public static Geometry IconVideo     { get; } = ParseFrozen(IconVideoData);
    public static Geometry IconKey       { get; } = ParseFrozen(IconKeyData);
    public static Geometry IconSettings  { get; } = ParseFrozen(IconSettingsData);
    public static Geometry IconSearch    { get; } = ParseFrozen(IconSearchData);
    public static Geometry IconClipboard { get; } = ParseFrozen(IconClipboardData);
    public static Geometry IconEyedropper{ get; } = ParseFrozen(IconEyedropperData);
    public static Geometry IconLock      { get; } = ParseFrozen(IconLockData);

    // ── Runtime geometry factory ──────────────────────────────────

    private static Geometry ParseFrozen(string data)
    {
        // Geometry.Parse throws a FormatException on invalid path markup.
        var g = Geometry.Parse(data);
        // A frozen geometry is immutable, so the same instance can be shared by many elements and
        // across threads.
        g.Freeze();
        return g;
    }

    // ── Helpers ───────────────────────────────────────────────────

    public static Geometry GetCategoryIcon(string key)
    {
        // Matching is exact and case-sensitive, and null or any unlisted key falls through to
        // IconOrbital.
        return key switch
        {
            "pdf"       => IconPdf,
            "doc"       => IconDoc,
            "image"     => IconImage,
            "audio"     => IconAudio,
            "shield"    => IconShield,
            "sparkles"  => IconSparkles,
            "scissors"  => IconScissors,
            "signature" => IconSignature,
            _           => IconOrbital,
        };
    }

    // ── Programmatic raster rendering via SkiaSharp ──────────

    public static SKBitmap RenderLogoBitmap(int size)
    {
        // Sizes below 16 are raised to 16, so 0 or a negative value yields a 16×16 bitmap. The
        // caller owns the returned bitmap and must dispose it.
        size = Math.Max(16, size);

        // BGRA with premultiplied alpha matches GDI Format32bppPArgb and WPF Pbgra32, so the other
        // methods can copy the raw bytes unchanged.
        var bmp = new SKBitmap(size, size, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(SKColors.Transparent);

        // The drawing uses a 64-unit design space, and this factor maps it to pixels: size 32
        // gives s = 0.5 and size 256 gives s = 4.
        float s = size / 64f;
        canvas.Scale(s);

        // Rounded rect background with linear gradient
        using (var bgPaint = new SKPaint
        {
            IsAntialias = true,
            Shader = SKShader.CreateLinearGradient(
                new SKPoint(0, 0), new SKPoint(64, 64),
                new[]
                {
                    new SKColor(56, 189, 248),   // sky-400
                    new SKColor(2, 132, 199),     // sky-600
                },
                new[] { 0f, 1f },
                SKShaderTileMode.Clamp),
        })
        {
            // A corner radius of 14 design units is scaled together with the tile.
            canvas.DrawRoundRect(new SKRect(0, 0, 64, 64), 14, 14, bgPaint);
        }

        // Inner mark, inset and scaled down within the 64×64 tile
        canvas.Save();
        // Translating by 5 and scaling by 0.84375 shrinks the 64-unit mark to 54 units, leaving a
        // 5-unit margin on each side (5 + 54 + 5 = 64).
        canvas.Translate(5, 5);
        canvas.Scale(0.84375f);

        using var fillPaint = new SKPaint
        {
            IsAntialias = true,
            Color = SKColors.White,
            Style = SKPaintStyle.Fill,
        };

        using var accentPaint = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(12, 74, 110),
            Style = SKPaintStyle.Fill,
        };

        // ── Orbital ring (eight segments, the first one accented) ──
        var outerRect = new SKRect(2.5f, 2.5f, 61.5f, 61.5f);
        // Both rectangles are centred on (32,32), so the ring band runs from radius 16.5 out to
        // radius 29.5.
        var innerRect = new SKRect(15.5f, 15.5f, 48.5f, 48.5f);

        for (int i = 0; i < 8; i++)
        {
            // Segment centres sit every 45° starting at the top (−90°). Each segment starts 19°
            // before its centre and sweeps 38°, which leaves a 7° gap. For i = 0 the segment runs
            // from −109° to −71°, so it is centred on the top.
            float startAngle = -90f + (i * 45f) - 22.5f + 3.5f;
            float segSweep = 38f;

            using var seg = new SKPath();
            // Passing true starts a new contour at the outer arc's start point. The inner arc then
            // runs backwards with a negative sweep, so the line between the two arcs and Close
            // form one annular wedge.
            seg.ArcTo(outerRect, startAngle, segSweep, true);
            seg.ArcTo(innerRect, startAngle + segSweep, -segSweep, false);
            seg.Close();
            // Only the top segment uses the dark accent colour, and the other seven are white.
            canvas.DrawPath(seg, i == 0 ? accentPaint : fillPaint);
        }

        // ── Document outline (white stroke) ──

        using var whitePage = new SKPath();
        // The page outline has straight edges with a cut top-right corner and three corners
        // rounded to a radius of 1.5.
        whitePage.MoveTo(27f, 23.5f);
        whitePage.LineTo(34f, 23.5f);
        whitePage.LineTo(38f, 27.5f);
        whitePage.LineTo(38f, 40f);
        // Angle 0 of this 3×3 rectangle is (38,40), where the previous line ends, and the 90°
        // sweep ends at (36.5,41.5) on the bottom edge.
        whitePage.ArcTo(new SKRect(35f, 38.5f, 38f, 41.5f), 0, 90, false);
        whitePage.LineTo(27f, 41.5f);
        whitePage.ArcTo(new SKRect(25.5f, 38.5f, 28.5f, 41.5f), 90, 90, false);
        whitePage.LineTo(25.5f, 25f);
        whitePage.ArcTo(new SKRect(25.5f, 23.5f, 28.5f, 26.5f), 180, 90, false);
        whitePage.Close();

        using var wPaint = new SKPaint
        {
            IsAntialias = true,
            Color = SKColors.White,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2.2f,
            StrokeJoin = SKStrokeJoin.Round,
        };
        // The outline is stroked, not filled, so the ring behind it stays visible through the
        // page.
        canvas.DrawPath(whitePage, wPaint);

        // Fold corner: M34,23.5 V27.5 H38
        using var foldPath = new SKPath();
        // The fold is a separate open path, so the stroke does not close it back to its start.
        foldPath.MoveTo(34f, 23.5f);
        foldPath.LineTo(34f, 27.5f);
        foldPath.LineTo(38f, 27.5f);
        canvas.DrawPath(foldPath, wPaint);

        // Restore pops the inset transform pushed by Save, and the canvas is disposed when the
        // method returns.
        canvas.Restore();

        return bmp;
    }

    public static void WriteMultiSizeIco(string outputPath)
    {
        // Sizes: 16, 32, 48, 64, 256 (all PNG-encoded)
        int[] sizes = { 16, 32, 48, 64, 256 };

        // Each entry pairs a pixel size with its PNG-encoded bytes, in the order the directory and
        // image data are written.
        var entries = new List<(int size, byte[] data)>(sizes.Length);
        foreach (var s in sizes)
        {
            // The bitmap and image are disposed each iteration, and only the encoded byte array is
            // kept.
            using var bmp = RenderLogoBitmap(s);
            using var img = SKImage.FromBitmap(bmp);
            using SKData encoded = img.Encode(SKEncodedImageFormat.Png, 100);
            entries.Add((s, encoded.ToArray()));
        }

        // When outputPath is a bare file name, dir is empty and no directory is created.
        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        // File.Create overwrites any existing file at this path.
        using var fs = File.Create(outputPath);
        using var bw = new BinaryWriter(fs);

        // ICO header
        bw.Write((ushort)0);       // reserved
        // Type 1 marks an icon file, and the count that follows tells readers how many 16-byte
        // directory entries come next.
        bw.Write((ushort)1);       // ICO type
        bw.Write((ushort)entries.Count);

        // Directory entries (16 bytes each) + data
        int dirSize = 6 + 16 * entries.Count;
        // Image data begins right after the 6-byte header and the directory. With five sizes that
        // is 6 + 16×5 = 86.
        int currentOffset = dirSize;

        foreach (var (size, data) in entries)
        {
            // The width field is one byte, so 256 (or any larger size) is stored as 0, which icon
            // readers take as 256.
            byte w = size >= 256 ? (byte)0 : (byte)size; // 0 = 256 in ICO spec
            byte h = w;
            bw.Write(w);           // Width
            bw.Write(h);           // Height
            bw.Write((byte)0);     // ColorCount (0 = no palette)
            bw.Write((byte)0);     // Reserved
            bw.Write((ushort)1);   // Planes
            bw.Write((ushort)32);  // BitCount
            // Byte length and absolute file offset of this image. For example, the first image
            // sits at 86 and the second at 86 plus the first image's length.
            bw.Write((uint)data.Length);
            bw.Write((uint)currentOffset);
            // Offsets accumulate in directory order, which matches the write order of the data
            // loop below.
            currentOffset += data.Length;
        }

        // Write all image data
        foreach (var (_, data) in entries)
            bw.Write(data);
    }

    // ── GDI tray icon ─────────────────────────────────────────

    public static Icon CreateGdiTrayIcon()
    {
        // Render at 32×32 first (good fidelity for tray), then convert to Icon
        using var bmp = RenderLogoBitmap(32);

        // On little-endian Windows, Format32bppPArgb lays out each pixel as B, G, R, A with
        // premultiplied alpha, the same as Skia's Bgra8888 Premul.
        using var gdiBitmap = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        var rect = new System.Drawing.Rectangle(0, 0, 32, 32);
        var bmpData = gdiBitmap.LockBits(rect, ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            // This relies on the rendered bitmap having exactly 32 rows, which holds because 32 is
            // above the 16-pixel minimum.
            int bytes = bmp.RowBytes * 32;
            var bgraPixels = new byte[bytes];
            Marshal.Copy(bmp.GetPixels(), bgraPixels, 0, bytes);
            // Copy row by row handling stride alignment
            if (bmpData.Stride == bmp.RowBytes)
            {
                // When both strides match, the whole buffer is copied in one call.
                Marshal.Copy(bgraPixels, 0, bmpData.Scan0, bytes);
            }
            else
            {
                // Otherwise each row is copied at its own stride, copying only as many bytes as
                // the narrower row holds.
                for (int y = 0; y < 32; y++)
                    Marshal.Copy(bgraPixels, y * bmp.RowBytes,
                        IntPtr.Add(bmpData.Scan0, y * bmpData.Stride),
                        Math.Min(bmp.RowBytes, bmpData.Stride));
            }
        }
        finally { gdiBitmap.UnlockBits(bmpData); }

        // GetHicon allocates an unmanaged icon handle that must be freed.
        var hIcon = gdiBitmap.GetHicon();
        try
        {
            // An Icon made by FromHandle does not own the handle, so a clone is returned and the
            // original handle can be destroyed right after.
            return (Icon)Icon.FromHandle(hIcon).Clone();
        }
        finally
        {
            // Runs even if cloning throws, so the handle from GetHicon is always released.
            DestroyIcon(hIcon);
        }
    }

    /// <summary>Render the logo into a WPF-compatible BitmapSource (BGRA32).</summary>
    public static ImageSource CreateWpfLogoImage(int size = 64)
    {
        // The same clamping applies here, so a size below 16 produces a 16×16 image.
        using var bmp = RenderLogoBitmap(size);

        // Ensure Bgra8888 color type
        using var converted = bmp.ColorType != SKColorType.Bgra8888
            ? bmp.Copy(SKColorType.Bgra8888)
            : null;

        // converted is null when the bitmap is already Bgra8888, in which case the rendered bitmap
        // is used directly.
        var src = converted ?? bmp;
        // At 96 DPI one pixel equals one device-independent unit, so the image's layout size
        // equals its pixel size.
        var wb = new WriteableBitmap(src.Width, src.Height, 96, 96, PixelFormats.Pbgra32, null);
        // The buffer size is RowBytes × Height and the stride is RowBytes. WritePixels copies the
        // data, so the Skia bitmaps can be disposed afterwards.
        wb.WritePixels(new Int32Rect(0, 0, src.Width, src.Height),
            src.GetPixels(), src.RowBytes * src.Height, src.RowBytes);
        // Freezing makes the bitmap read-only, so it can be used from threads other than the one
        // that created it.
        wb.Freeze();
        return wb;
    }
}
