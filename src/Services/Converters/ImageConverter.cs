using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Media.Imaging;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;
using Svg.Skia;
using TaldeBex.Models;
using WpfBitmapDecoder = System.Windows.Media.Imaging.BitmapDecoder;
using WpfBitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using WpfBitmapSource = System.Windows.Media.Imaging.BitmapSource;

namespace TaldeBex.Services.Converters;

/// <summary>
/// Conversões de imagem usando SkiaSharp (SKBitmap/SKCanvas), com WIC como apoio para formatos exóticos.
/// </summary>
public class ImageConverter : IFileConverter
{
    private static readonly string[] SupportedExtensions =
        { ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif", ".tiff", ".tif", ".ico", ".svg", ".heic", ".heif", ".avif" };

    public bool CanHandle(string extension, FileCategory category)
    {
        // An Unknown category is accepted whatever the extension. The extension list is only
        // checked for known categories.
        if (category == FileCategory.Unknown) return true;
        var ext = extension.ToLowerInvariant();
        return Array.Exists(SupportedExtensions, e => e == ext);
    }

    public async Task<ConversionResult> ConvertAsync(string sourcePath, WheelSlice targetSlice, UserSettings settings)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var originalSize = new FileInfo(sourcePath).Length;

        // Offload CPU/IO pesado para o ThreadPool.
        return await Task.Run(() =>
        {
            try
            {
                var dir = ResolveOutputDir(sourcePath, settings);
                var baseName = Path.GetFileNameWithoutExtension(sourcePath);

                if (targetSlice.Type == SliceType.Tool)
                {
                    return ExecuteImageToolHeadless(sourcePath, targetSlice.Id, dir, baseName, originalSize, sw, settings);
                }

                // The target extension may arrive with or without the leading dot; both forms
                // normalize to ".ext" in lower case.
                var targetExt = targetSlice.TargetExtension.StartsWith(".")
                    ? targetSlice.TargetExtension.ToLowerInvariant()
                    : "." + targetSlice.TargetExtension.ToLowerInvariant();
                var outputPath = GetUniqueFilePath(dir, baseName, targetExt, settings.OverwriteExisting);

                // Tool slices return earlier and decode the file themselves, so this decode runs
                // only for format conversions.
                using var bitmap = DecodeAnyImage(sourcePath);

                switch (targetExt)
                {
                    case ".pdf":
                        SaveBitmapsToPdf(new[] { bitmap }, outputPath);
                        break;

                    case ".ico":
                        SaveMultiSizeIco(bitmap, outputPath);
                        break;

                    case ".bmp":
                        SaveViaWicEncoder(bitmap, outputPath, new BmpBitmapEncoder());
                        break;

                    case ".gif":
                        SaveViaWicEncoder(bitmap, outputPath, new GifBitmapEncoder());
                        break;

                    case ".tif":
                    case ".tiff":
                        SaveViaWicEncoder(bitmap, outputPath, new TiffBitmapEncoder());
                        break;

                    case ".svg":
                        SaveWrappedSvg(bitmap, sourcePath, outputPath);
                        break;

                    default:
                        // Any target extension not handled above, including ".png", is encoded as
                        // PNG.
                        var skFormat = targetExt switch
                        {
                            ".jpg" or ".jpeg" => SKEncodedImageFormat.Jpeg,
                            ".webp" => SKEncodedImageFormat.Webp,
                            _ => SKEncodedImageFormat.Png,
                        };
                        // PNG is lossless in Skia, so the 100 only matters as a parameter value;
                        // JPEG and WebP take their quality from the user settings.
                        var quality = skFormat == SKEncodedImageFormat.Jpeg ? settings.JpegQuality
                            : skFormat == SKEncodedImageFormat.Webp ? settings.WebpQuality : 100;

                        // JPEG não suporta alpha — flatten sobre branco antes de codificar.
                        if (skFormat == SKEncodedImageFormat.Jpeg)
                        {
                            // The flattened copy is opaque, so transparent areas come out white
                            // instead of whatever colour the premultiplied pixels would give.
                            using var flat = FlattenOntoWhite(bitmap);
                            using var img = SKImage.FromBitmap(flat);
                            using var data = img.Encode(skFormat, quality);
                            using var fs = File.Create(outputPath);
                            data.SaveTo(fs);
                        }
                        else
                        {
                            // Converte SKBitmap → SKImage → encode → bytes
                            using var img = SKImage.FromBitmap(bitmap);
                            using var data = img.Encode(skFormat, quality);
                            using var fs = File.Create(outputPath);
                            data.SaveTo(fs);
                        }
                        break;
                }

                sw.Stop();
                var outSize = new FileInfo(outputPath).Length;
                // The output size is read back from disk after the encoder's stream has been
                // disposed, so it reflects the flushed file.
                return new ConversionResult
                {
                    Success = true, SourcePath = sourcePath, OutputPath = outputPath,
                    OriginalSizeBytes = originalSize, OutputSizeBytes = outSize,
                    Duration = sw.Elapsed, Message = $"Convertido para {Path.GetFileName(outputPath)}"
                };
            }
            catch (Exception ex)
            {
                // Every exception, including decode and I/O errors, is turned into a failed result
                // rather than propagated to the caller.
                sw.Stop();
                return new ConversionResult
                {
                    Success = false, SourcePath = sourcePath, ErrorMessage = ex.Message,
                    Duration = sw.Elapsed, Message = $"Falha na conversão: {ex.Message}"
                };
            }
        });
    }

    // ─── Decode universal via SkiaSharp (com fallback WIC para formatos exóticos) ─

    /// <summary>
    /// Decoder híbrido em cascata:
    /// 0. .svg → Svg.Skia rasterizado em alta resolução
    /// 1. File.OpenRead → SKBitmap.Decode (sem File.ReadAllBytes — evita array duplicado)
    /// 2. File.OpenRead → WIC fallback (HEIC/HEIF/AVIF/TIFF exóticos que Skia não decodifica nativamente)
    /// </summary>
    public static SKBitmap DecodeAnyImage(string sourcePath)
    {
        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();

        // PRIORIDADE 0: extensão .svg → Svg.Skia devolve um SKPicture, rasterizado para SKBitmap
        // de alta resolução para preservar qualidade do preview e da saída de conversão.
        if (ext == ".svg")
        {
            using var skSvg = new SKSvg();
            var pic = skSvg.Load(sourcePath);
            // If Svg.Skia returns no picture, decoding falls through to Skia and then WIC on the
            // same file, and those decoders get the raw SVG bytes.
            if (pic is not null)
            {
                var bounds = pic.CullRect;
                const float renderScale = 1024f;
                // A cull rect of 1 px or less (empty or degenerate) falls back to 512 on that
                // axis.
                float svgW = bounds.Width > 1 ? bounds.Width : 512f;
                float svgH = bounds.Height > 1 ? bounds.Height : 512f;
                // The longer side is scaled up to at least 1024 px, and the drawing is never
                // scaled down. Example: a 256×128 viewBox gives scale 4 and a 1024×512 bitmap. A
                // 2048×1000 drawing keeps scale 1.
                float scale = Math.Max(1f, renderScale / Math.Max(svgW, svgH));
                int outW = Math.Max(1, (int)Math.Round(svgW * scale));
                int outH = Math.Max(1, (int)Math.Round(svgH * scale));

                var bmp = new SKBitmap(outW, outH, SKColorType.Bgra8888, SKAlphaType.Premul);
                using var canvas = new SKCanvas(bmp);
                canvas.Clear(SKColors.Transparent);
                canvas.Scale(scale);
                canvas.DrawPicture(pic);
                return bmp;
            }
        }

        // PRIORIDADE 1: decode via stream — não aloca `byte[]` do tamanho do arquivo inteiro.
        using (var fs = File.OpenRead(sourcePath))
        {
            // SKBitmap.Decode returns null instead of throwing for unsupported formats, and that
            // null is what triggers the WIC fallback below.
            var bitmap = SKBitmap.Decode(fs);
            if (bitmap is not null) return bitmap;
        }

        // FALLBACK: WIC carregado via stream.
        using var stream = File.OpenRead(sourcePath);
        // Only the first frame is used, so multi-frame TIFF or GIF input becomes a single image.
        // OnLoad reads all pixels before the stream is disposed at the end of this method.
        var frame = WpfBitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
        int w = converted.PixelWidth, h = converted.PixelHeight;
        int stride = w * 4;
        // This is a tightly packed buffer: stride is width × 4 with no row padding. Example: a
        // 100×50 image needs 20000 bytes.
        byte[] pixels = new byte[stride * h];
        converted.CopyPixels(pixels, stride, 0);

        var skBitmap = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, skBitmap.GetPixels(), pixels.Length);
        return skBitmap;
    }

    /// <summary>
    /// Flatten alpha sobre fundo branco — usado antes de codificar para JPEG (formato sem alpha).
    /// Cria um SKBitmap novo opaco em vez de mutar o original.
    /// </summary>
    public static SKBitmap FlattenOntoWhite(SKBitmap source)
    {
        // Opaque alpha type means the alpha written by DrawBitmap is ignored; the white Clear
        // supplies the base colour for any translucent pixels.
        var flattened = new SKBitmap(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using var canvas = new SKCanvas(flattened);
        canvas.Clear(SKColors.White);
        canvas.DrawBitmap(source, 0, 0);
        return flattened;
    }

    /// <summary>
    /// Reaproveita o encoder WPF (BMP/GIF/TIFF) a partir dos pixels BGRA32 do SKBitmap.
    /// </summary>
    private static void SaveViaWicEncoder(SKBitmap bitmap, string outputPath, System.Windows.Media.Imaging.BitmapEncoder encoder)
    {
        // Bgra8888 do Skia corresponde ao Bgra32 do WPF — copia só quando o formato difere.
        using var converted = bitmap.ColorType == SKColorType.Bgra8888
            ? null
            : bitmap.Copy(SKColorType.Bgra8888);

        // The pointer handed to WPF must stay valid until encoder.Save runs, which is why both
        // bitmaps live until the method returns.
        var source = converted ?? bitmap;
        // BitmapSource.Create copies the buffer, and RowBytes is used as the stride so that padded
        // rows stay aligned.
        var wpfBmp = WpfBitmapSource.Create(
            source.Width, source.Height, 96, 96,
            source.AlphaType == SKAlphaType.Premul ? System.Windows.Media.PixelFormats.Pbgra32 : System.Windows.Media.PixelFormats.Bgra32, null,
            source.GetPixels(),
            source.RowBytes * source.Height,
            source.RowBytes);

        encoder.Frames.Add(WpfBitmapFrame.Create(wpfBmp));
        using var fs = File.Create(outputPath);
        encoder.Save(fs);
    }

    /// <summary>
    /// SVG de saída: se source é .svg, copia. Caso contrário, embute o raster como data URI base64
    /// dentro de um vetor SVG (envelope vetorial wrapping raster — não é vetorização automática).
    /// </summary>
    private static void SaveWrappedSvg(SKBitmap bitmap, string sourcePath, string outputPath)
    {
        // For SVG sources the original file is copied unchanged, and the rasterized bitmap is
        // ignored.
        if (Path.GetExtension(sourcePath).Equals(".svg", StringComparison.OrdinalIgnoreCase))
        {
            // The copy always overwrites; GetUniqueFilePath has already decided whether an
            // existing file may be replaced.
            File.Copy(sourcePath, outputPath, true);
        }
        else
        {
            using var img = SKImage.FromBitmap(bitmap);
            using var data = img.Encode(SKEncodedImageFormat.Png, 100);
            var b64 = Convert.ToBase64String(data.ToArray());
            // The pixel size of the raster is used for both the canvas and the viewBox, so the
            // embedded image maps 1:1 to SVG units.
            var svgContent =
                $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{bitmap.Width}\" height=\"{bitmap.Height}\" viewBox=\"0 0 {bitmap.Width} {bitmap.Height}\">\n" +
                $"  <image width=\"{bitmap.Width}\" height=\"{bitmap.Height}\" href=\"data:image/png;base64,{b64}\"/>\n" +
                $"</svg>";
            System.IO.File.WriteAllText(outputPath, svgContent, Encoding.UTF8);
        }
    }

    // ─── PDF Generation (PDFsharp + SkiaSharp interop via PNG buffer) ─────────────

    /// <summary>
    /// Salva lista de SKBitmaps em um PDF, uma página por imagem, centralizada via XGraphics
    /// e escalonada para caber sem distorcer. Devolve o total de palavras reconhecidas por OCR.
    /// </summary>
    public static int SaveBitmapsToPdf(IReadOnlyList<SKBitmap> bitmaps, string outputPath)
    {
        int totalOcrWords = 0;
        using var pdf = new PdfDocument();

        foreach (var bitmap in bitmaps)
        {
            var page = pdf.AddPage();
            // Orientação retrato por padrão; força landscape só se imagem for substancialmente mais larga do que alta.
            if (bitmap.Width > bitmap.Height * 1.15)
            {
                page.Orientation = PageOrientation.Landscape;
            }

            using var gfx = XGraphics.FromPdfPage(page);

            // Skia → PNG em memória → XImage
            using var image = SKImage.FromBitmap(bitmap);
            using var encoded = image.Encode(SKEncodedImageFormat.Png, 100)!;
            // The stream is not disposed here because XImage may read from it lazily until the PDF
            // is saved.
            var pngStream = new MemoryStream(encoded.ToArray());
            using var xImage = XImage.FromStream(pngStream);

            // Centralizar imagem mantendo aspect ratio + margem 20pt
            double margin = 20;
            double availW = page.Width.Point - margin * 2;
            double availH = page.Height.Point - margin * 2;
            // The image fits inside a 20 pt margin on every side and may be scaled up as well as
            // down. Example: a 100×100 image on an A4 page (about 595×842 pt) is scaled 5.55× to
            // about 555 pt wide.
            double scale = Math.Min(availW / bitmap.Width, availH / bitmap.Height);
            double drawWidth = bitmap.Width * scale;
            double drawHeight = bitmap.Height * scale;
            double x = (page.Width.Point - drawWidth) / 2;
            double y = (page.Height.Point - drawHeight) / 2;

            gfx.DrawImage(xImage, x, y, drawWidth, drawHeight);

            // OCR + camada de texto invisível por cima da imagem, nas mesmas coordenadas do desenho.
            var ocrLines = PdfPowerTools.TryRecognizeBitmapLines(bitmap);
            // The OCR words get the same scale and offset as the drawn image, so the invisible
            // text lies over the matching pixels.
            totalOcrWords += PdfPowerTools.DrawInvisibleOcrWords(gfx, ocrLines, scale, scale, x, y);
        }

        // If bitmaps is empty, a document with no pages is saved.
        pdf.Save(outputPath);
        return totalOcrWords;
    }

    /// <summary>
    /// Versão mass-aware: aceita múltiplos arquivos de imagem (PNG/JPG/WEBP/BMP/GIF/TIFF/ICO/SVG/HEIC).
    /// Cada um vira uma página; arquivo de saída único com sufixo "_bundle_N" quando ≥ 2.
    /// </summary>
    public static ConversionResult BuildPdfFromImageFiles(IReadOnlyList<string> files, UserSettings settings)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long originalSize = 0;
        var bitmaps = new List<SKBitmap>();
        try
        {
            // If any file fails to decode, the catch block runs, and finally disposes the bitmaps
            // that were already decoded.
            foreach (var f in files)
            {
                originalSize += new FileInfo(f).Length;
                bitmaps.Add(DecodeAnyImage(f));
            }

            // files must not be empty. files[0] is also read in the catch block, so an empty list
            // throws out of the method instead of returning a failed result.
            var dir = ResolveOutputDir(files[0], settings);
            // Example: three files starting with "a.png" produce "a_bundle_3.pdf".
            var baseName = files.Count == 1
                ? Path.GetFileNameWithoutExtension(files[0])
                : $"{Path.GetFileNameWithoutExtension(files[0])}_bundle_{files.Count}";
            var outputPath = GetUniqueFilePath(dir, baseName, ".pdf", settings.OverwriteExisting);

            SaveBitmapsToPdf(bitmaps, outputPath);

            sw.Stop();
            var outSize = new FileInfo(outputPath).Length;
            return new ConversionResult
            {
                Success = true, SourcePath = files[0], OutputPath = outputPath,
                OriginalSizeBytes = originalSize, OutputSizeBytes = outSize,
                Duration = sw.Elapsed, BatchCount = files.Count,
                Message = files.Count > 1
                    ? $"{files.Count} imagens combinadas em {Path.GetFileName(outputPath)}"
                    : $"Convertido para {Path.GetFileName(outputPath)}"
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new ConversionResult
            {
                Success = false, SourcePath = files[0], ErrorMessage = ex.Message,
                Duration = sw.Elapsed, Message = $"Falha ao gerar PDF: {ex.Message}"
            };
        }
        finally
        {
            foreach (var b in bitmaps) b.Dispose();
        }
    }

    /// <summary>
    /// Colagem (collage) de N imagens em uma grade PNG sobre fundo claro.
    /// Layout dinâmico: calcula grade ideal (ex: 2x2, 3x3, 3x2...) e desenha cantos arredondados.
    /// </summary>
    public static ConversionResult BuildCollageFromFiles(IReadOnlyList<string> files, UserSettings settings)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long originalSize = 0;
        var original = new List<SKBitmap>();
        try
        {
            foreach (var f in files)
            {
                originalSize += new FileInfo(f).Length;
                original.Add(DecodeAnyImage(f));
            }

            int n = original.Count;
            // The grid is the smallest near-square one that fits n. Example: n = 5 gives 3 columns
            // and 2 rows; n = 1 gives 1×1.
            int cols = (int)Math.Ceiling(Math.Sqrt(n));
            int rows = (int)Math.Ceiling(n / (double)cols);

            int tileSize = 640;
            int gap = 28;

            // Each tile has a gap on every side. Example: for 3 columns, the width is 28 + 3 × 668
            // = 2032 px.
            int totalWidth = gap + cols * (tileSize + gap);
            int totalHeight = gap + rows * (tileSize + gap);

            // The surface size grows with the image count. SKSurface.Create can return null for
            // sizes it cannot allocate, and the next line would then throw, which the catch block
            // turns into a failed result.
            using var outSurface = SKSurface.Create(new SKImageInfo(totalWidth, totalHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
            var canvas = outSurface.Canvas;
            canvas.Clear(new SKColor(248, 250, 252)); // bg lighter card background

            for (int i = 0; i < n; i++)
            {
                int rIdx = i / cols;
                int cIdx = i % cols;

                float px = gap + cIdx * (tileSize + gap);
                float py = gap + rIdx * (tileSize + gap);

                var destRect = new SKRect(px, py, px + tileSize, py + tileSize);

                // Save/Restore limits each rounded clip to a single tile; without them the clips
                // would intersect and hide later tiles.
                canvas.Save();
                using var rRect = new SKRoundRect(destRect, 20, 20);
                canvas.ClipRoundRect(rRect, antialias: true);

                // Resize com fill center
                var bitmap = original[i];
                // Max chooses cover scaling: the tile is completely filled and the overflow is cut
                // off by the clip. Example: a 1280×640 image is scaled by 1.0 and 320 px is
                // trimmed from each side.
                float scale = Math.Max((float)tileSize / bitmap.Width, (float)tileSize / bitmap.Height);
                float scaledW = bitmap.Width * scale;
                float scaledH = bitmap.Height * scale;
                float offsetX = px + (tileSize - scaledW) * 0.5f;
                float offsetY = py + (tileSize - scaledH) * 0.5f;

                canvas.DrawBitmap(bitmap, new SKRect(offsetX, offsetY, offsetX + scaledW, offsetY + scaledH), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                canvas.Restore();
            }

            var dir = ResolveOutputDir(files[0], settings);
            var baseName = $"{Path.GetFileNameWithoutExtension(files[0])}_collage";
            var outputPath = GetUniqueFilePath(dir, baseName, ".png", settings.OverwriteExisting);

            using var snapshot = outSurface.Snapshot();
            using var data = snapshot.Encode(SKEncodedImageFormat.Png, 100);
            using var fs = File.Create(outputPath);
            data.SaveTo(fs);

            sw.Stop();
            var outSize = new FileInfo(outputPath).Length;
            return new ConversionResult
            {
                Success = true, SourcePath = files[0], OutputPath = outputPath,
                OriginalSizeBytes = originalSize, OutputSizeBytes = outSize,
                Duration = sw.Elapsed, BatchCount = n,
                Message = $"Colagem criada ({n} imagens): {Path.GetFileName(outputPath)}"
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new ConversionResult
            {
                Success = false, SourcePath = files[0], ErrorMessage = ex.Message,
                Duration = sw.Elapsed, Message = $"Falha ao criar colagem: {ex.Message}"
            };
        }
        finally
        {
            foreach (var b in original) b.Dispose();
        }
    }

    // ─── Background Renderer (Gradient / Custom + Shadow + Clipping) ──────

    /// <summary>Renderiza o foreground com um fundo decorativo + padding + borda arredondada suave + sombra difusa
    /// + alinhamento de proporção (Aspect Ratio Target).</summary>
    public static SKBitmap RenderWithBackground(
        SKBitmap foreground,
        SKColor gradStart, SKColor gradEnd,
        SKBitmap? customBg,
        int paddingPx,
        float cornerRadiusPx,
        float shadowSigmaPx,
        double? targetAspectRatio = null)
    {
        int outBaseW = foreground.Width + paddingPx * 2;
        int outBaseH = foreground.Height + paddingPx * 2;

        int outW = outBaseW;
        int outH = outBaseH;

        // Aplicar Aspect Ratio (e.g. 16:9, 4:3, 1:1) preenchendo bordas proporcionalmente
        if (targetAspectRatio.HasValue && targetAspectRatio.Value > 0)
        {
            double requiredRatio = targetAspectRatio.Value;
            double currentRatio = outW / (double)outH;

            // The canvas is only ever enlarged, never cropped, so the foreground always fits.
            // Example: with 1000×500 and a 1:1 target, the height becomes 1000.
            if (currentRatio < requiredRatio)
            {
                outW = (int)Math.Round(outH * requiredRatio);
            }
            else
            {
                outH = (int)Math.Round(outW / requiredRatio);
            }
        }

        // The output is opaque, so a background must cover every pixel. The branches below do that
        // with a cover fill, a Clear or a full rectangle.
        var output = new SKBitmap(outW, outH, SKColorType.Bgra8888, SKAlphaType.Opaque);

        using var canvas = new SKCanvas(output);

        // 1) Fundo: custom image scale-center-fill, ou Gradient diagonal
        if (customBg is not null)
        {
            // The custom background is cover-scaled and centred; edges that overflow fall outside
            // the canvas.
            float bgScale = Math.Max((float)outW / customBg.Width, (float)outH / customBg.Height);
            float scaledBgW = customBg.Width * bgScale;
            float scaledBgH = customBg.Height * bgScale;
            float bgOffsetX = (outW - scaledBgW) * 0.5f;
            float bgOffsetY = (outH - scaledBgH) * 0.5f;

            canvas.DrawBitmap(
                customBg,
                new SKRect(bgOffsetX, bgOffsetY, bgOffsetX + scaledBgW, bgOffsetY + scaledBgH),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        }
        else if (gradStart == gradEnd)
        {
            canvas.Clear(gradStart);
        }
        else
        {
            using var paint = new SKPaint { IsAntialias = true };
            paint.Shader = SKShader.CreateLinearGradient(
                new SKPoint(0, 0),
                new SKPoint(outW, outH),
                new[] { gradStart, gradEnd },
                null,
                SKShaderTileMode.Clamp);

            canvas.DrawRect(new SKRect(0, 0, outW, outH), paint);
        }

        // 2) Posicionar o retângulo do foreground no centro
        float fgX = (outW - foreground.Width) * 0.5f;
        float fgY = (outH - foreground.Height) * 0.5f;
        var destRect = new SKRect(fgX, fgY, fgX + foreground.Width, fgY + foreground.Height);

        using var clipRect = new SKRoundRect(destRect, cornerRadiusPx, cornerRadiusPx);

        // Desenhar sombra suave subtil FORA do clip
        if (shadowSigmaPx > 0.5f)
        {
            using var shadowPaint = new SKPaint
            {
                IsAntialias = true,
                Color = new SKColor(0, 0, 0, 105),
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, shadowSigmaPx)
            };
            var shadowRect = destRect;
            // The shadow drops down by 45% of sigma. Example: sigma 22 moves it 9.9 px.
            shadowRect.Offset(0, shadowSigmaPx * 0.45f);
            using var shadowClip = new SKRoundRect(shadowRect, cornerRadiusPx, cornerRadiusPx);
            canvas.DrawRoundRect(shadowClip, shadowPaint);
        }

        // 3) Foreground com bordas arredondadas (clip antialiased)
        canvas.Save();
        canvas.ClipRoundRect(clipRect, antialias: true);

        canvas.DrawBitmap(foreground, destRect, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));

        canvas.Restore();

        return output;
    }

    // ─── Image Studio: corte, ajustes de cor e anotações (sempre numa cópia BGRA nova) ──

    /// <summary>Recorta a área pedida, limitada à imagem.</summary>
    public static SKBitmap CropBitmap(SKBitmap source, SKRectI area)
    {
        area = SKRectI.Intersect(area, new SKRectI(0, 0, source.Width, source.Height));
        if (area.Width < 1 || area.Height < 1) throw new ArgumentException("A área de corte está fora da imagem.");
        var output = new SKBitmap(area.Width, area.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(output);
        canvas.Clear(SKColors.Transparent);
        canvas.DrawBitmap(source, -area.Left, -area.Top);
        return output;
    }

    /// <summary>Brilho (-1..1, somado a cada canal), contraste e saturação (fatores, 1 = sem mudança).</summary>
    public static SKBitmap AdjustColors(SKBitmap source, float brightness, float contrast, float saturation)
    {
        // Saturação mistura cada canal com a luminância (mesmos pesos do P&B); o contraste escala em
        // torno do cinza médio 0,5 e o brilho desloca. Skia usa a translação na escala 0..1.
        float[] luma = { 0.21f, 0.72f, 0.07f };
        var m = new float[20];
        for (int row = 0; row < 3; row++)
        {
            for (int col = 0; col < 3; col++)
                m[row * 5 + col] = contrast * ((1 - saturation) * luma[col] + (row == col ? saturation : 0));
            m[row * 5 + 4] = 0.5f * (1 - contrast) + brightness;
        }
        m[18] = 1;
        using var paint = new SKPaint { ColorFilter = SKColorFilter.CreateColorMatrix(m) };
        return DrawOnCopy(source, null, paint);
    }

    /// <summary>Seta de from até to, com ponta triangular cheia proporcional à espessura.</summary>
    public static SKBitmap DrawArrow(SKBitmap source, SKPoint from, SKPoint to, SKColor color, float strokeWidth) =>
        DrawOnCopy(source, canvas =>
        {
            float dx = to.X - from.X, dy = to.Y - from.Y, len = MathF.Sqrt(dx * dx + dy * dy);
            if (len < 1) return;
            float ux = dx / len, uy = dy / len, head = Math.Min(len, strokeWidth * 4 + 8);
            float bx = to.X - ux * head, by = to.Y - uy * head, half = head * 0.55f;
            using var paint = new SKPaint { Color = color, IsAntialias = true, StrokeWidth = strokeWidth, StrokeCap = SKStrokeCap.Round };
            // A haste termina na base da ponta, para a ponta ficar aguda mesmo com traço grosso.
            canvas.DrawLine(from.X, from.Y, bx, by, paint);
            using var builder = new SKPathBuilder();
            builder.AddPoly(new[] { to, new SKPoint(bx - uy * half, by + ux * half), new SKPoint(bx + uy * half, by - ux * half) }, true);
            using var path = builder.Detach();
            paint.Style = SKPaintStyle.Fill;
            canvas.DrawPath(path, paint);
        });

    /// <summary>Contorno de retângulo (só o traço; o interior fica visível).</summary>
    public static SKBitmap DrawRectangle(SKBitmap source, SKRect rect, SKColor color, float strokeWidth) =>
        DrawOnCopy(source, canvas =>
        {
            using var paint = new SKPaint { Color = color, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = strokeWidth };
            canvas.DrawRect(rect, paint);
        });

    /// <summary>Uma linha de texto com o canto superior esquerdo em topLeft.</summary>
    public static SKBitmap DrawText(SKBitmap source, string text, SKPoint topLeft, SKColor color, float fontSize) =>
        DrawOnCopy(source, canvas =>
        {
            using var font = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold), fontSize);
            using var paint = new SKPaint { Color = color, IsAntialias = true };
            // DrawText posiciona pela linha de base: desce o ascent (negativo) a partir do topo.
            canvas.DrawText(text, topLeft.X, topLeft.Y - font.Metrics.Ascent, SKTextAlign.Left, font, paint);
        });

    /// <summary>Copia source para um BGRA novo (com paint opcional) e desenha por cima.</summary>
    internal static SKBitmap DrawOnCopy(SKBitmap source, Action<SKCanvas>? draw, SKPaint? paint = null)
    {
        var output = new SKBitmap(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(output);
        canvas.Clear(SKColors.Transparent);
        canvas.DrawBitmap(source, 0, 0, paint);
        draw?.Invoke(canvas);
        return output;
    }

    // ─── Smart Remove-Background — Edge-connected flood-fill + soft alpha feather ────
    //
    // Algoritmo:
    //   1) Amostras do perímetro (linhas/colunas da borda) → mediana RGB = cor de fundo dominante.
    //   2) Máscara de fundo = flood-fill BFS CONECTADO desde a borda.
    //      Pixels internos da foreground que coincidem com a cor do fundo NÃO viram
    //      transparentes (ex.: olhos brancos, dentes, reflexos).
    //   3) Feather de borda: pixels da foreground vizinhos ao fundo têm o alpha reduzido
    //      conforme o número de vizinhos de fundo e a distância à cor do fundo.
    //   4) Output em premul BGRA8888 (alphaType Premul).
    //
    // Quando edgeFloodFill = false, cai no modo "global mask" (threshold RGB direto na imagem inteira).
    // Modo global é mais rápido mas pode apagar pixels internos da foreground que coincidem com o fundo.

    /// <summary>
    /// Remove o fundo de uma imagem PNG/JPG/WEBP/BMP/GIF usando detecção de fundo a partir da borda
    /// (flood-fill BFS 4-conectado + feather de anti-aliasing).
    /// Preserva cores, silhuetas e pixels internos da foreground que coincidem com o fundo.
    /// </summary>
    /// <param name="source">Imagem de origem (qualquer SKBitmap, qualquer cor/alpha).</param>
    /// <param name="tolerance">Distância RGB máxima aceitável (0..441) para considerar um pixel como fundo.
    /// Default 36.</param>
    /// <param name="edgeFloodFill">true (default) = flood-fill conectado desde a borda — preserva detalhes internos.
    /// false = threshold RGB direto na imagem inteira.</param>
    /// <returns>Novo SKBitmap PREMUL BGRA com alpha reduzido nas bordas do sujeito.</returns>
    public static SKBitmap RemoveBackgroundSmart(SKBitmap source, float tolerance = 36, bool edgeFloodFill = true)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));

        int w = source.Width;
        int h = source.Height;
        // A source with zero size gives a transparent 1×1 bitmap instead of continuing.
        if (w <= 0 || h <= 0) return new SKBitmap(Math.Max(1, w), Math.Max(1, h), SKColorType.Bgra8888, SKAlphaType.Premul);

        int pixels = w * h;
        int stride = w * 4;

        // 1) Lê os pixels em buffer BGRA UNPREMUL — assim a comparação de cor é consistente,
        // independentemente de alpha ou da cor base do canvas.
        var bgra = new byte[pixels * 4];
        var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        // The buffer is pinned so that Skia can write straight into it through a raw pointer, and
        // it is unpinned in finally even if reading throws.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(bgra, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            using var src = source.PeekPixels();
            // Reading into an Unpremul info makes Skia un-premultiply, so colour distances are
            // measured on straight RGB.
            if (src is null || !src.ReadPixels(info, handle.AddrOfPinnedObject(), stride, 0, 0))
            {
                using var img = SKImage.FromBitmap(source);
                if (!img.ReadPixels(info, handle.AddrOfPinnedObject(), stride, 0, 0))
                {
                    // Último fallback: copia direta e força formato.
                    using var copy = source.Copy(SKColorType.Bgra8888);
                    // This last path copies bytes with no alpha conversion, so they may be
                    // premultiplied, and it assumes the copy's rows are packed at width × 4.
                    System.Runtime.InteropServices.Marshal.Copy(copy.GetPixels(), bgra, 0, bgra.Length);
                }
            }
        }
        finally { handle.Free(); }

        // 2) Estima a cor de fundo via MEDIANA do perímetro (linhas/colunas externas).
        var (bgR, bgG, bgB) = EstimatePerimeterMedianRgb(bgra, w, h);

        // 3) Gera a máscara booleana de fundo: edge-connected flood-fill OU threshold global.
        var isBg = ClassifyBackgroundMask(bgra, w, h, bgR, bgG, bgB, tolerance, edgeFloodFill);

        // 4) Constrói output premul BGRA com feather de borda.
        var outBytes = new byte[pixels * 4];
        // outBytes starts zeroed, and ApplyEdgeFeatherAndPremul depends on that: background pixels
        // are skipped and stay at (0,0,0,0).
        ApplyEdgeFeatherAndPremul(bgra, outBytes, isBg, w, h, bgR, bgG, bgB, tolerance);

        // 5) Cria SKBitmap de saída PREMUL (alphaType = Premul).
        var outBmp = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        System.Runtime.InteropServices.Marshal.Copy(outBytes, 0, outBmp.GetPixels(), outBytes.Length);
        return outBmp;
    }

    /// <summary>
    /// Estima a cor de fundo dominante do perímetro da imagem via mediana RGB.
    /// Mais robusta que amostragem de 4 cantos: detecta cor de fundo mesmo se foreground tocar cantos,
    /// e ignora amostras quase transparentes.
    /// </summary>
    private static (byte r, byte g, byte b) EstimatePerimeterMedianRgb(byte[] bgra, int w, int h)
    {
        var rSamples = new List<byte>(2 * (w + h) + 4);
        var gSamples = new List<byte>(2 * (w + h) + 4);
        var bSamples = new List<byte>(2 * (w + h) + 4);

        // BGRA: [0]=B, [1]=G, [2]=R, [3]=A

        void TrySample(int idx)
        {
            int o = idx * 4;
            byte a = bgra[o + 3];
            // Alpha 15 or less counts as transparent throughout: here, in the mask and in the
            // seeding.
            if (a <= 15) return; // pula pixels quase-transparentes (não são fundo real)
            bSamples.Add(bgra[o]);
            gSamples.Add(bgra[o + 1]);
            rSamples.Add(bgra[o + 2]);
        }

        // Linha superior + inferior
        for (int x = 0; x < w; x++)
        {
            TrySample(x);
            // The h > 1 and w > 1 guards stop a single row or column from being sampled twice as
            // both opposite edges.
            if (h > 1) TrySample((h - 1) * w + x);
        }
        // Coluna esquerda + direita (sem repetir cantos)
        for (int y = 1; y < h - 1; y++)
        {
            TrySample(y * w);
            if (w > 1) TrySample(y * w + (w - 1));
        }

        // Garante pelo menos os cantos para imagens muito pequenas.
        TrySample(0);
        TrySample(w - 1);
        TrySample((h - 1) * w);
        TrySample((h - 1) * w + (w - 1));

        // If the whole perimeter is near-transparent, white is used as the background colour.
        if (rSamples.Count == 0) return (255, 255, 255);

        rSamples.Sort();
        gSamples.Sort();
        bSamples.Sort();
        // Each channel is sorted separately, so the result is a per-channel median and may be a
        // colour that no single border pixel has.
        int mid = rSamples.Count / 2;
        return (rSamples[mid], gSamples[mid], bSamples[mid]);
    }

    /// <summary>
    /// Classifica pixels como fundo (true) ou foreground (false).
    /// Modo edge-flood: BFS 4-conectado desde a borda — preserva silhuetas + detalhes internos.
    /// Modo global: threshold RGB direto em todos os pixels.
    /// </summary>
    private static bool[] ClassifyBackgroundMask(byte[] bgra, int w, int h, byte medR, byte medG, byte medB,
                                                 float tolerance, bool edgeFloodFill)
    {
        int pixels = w * h;

        bool[] isBg = new bool[pixels];

        // The tolerance is clamped to at least 1, so a zero or negative value still matches exact
        // colours.
        float tol = MathF.Max(1f, tolerance);

        if (!edgeFloodFill)
        {
            // Modo global: threshold direto na imagem inteira.
            // Vantagem: instantâneo, O(N). Desvantagem: pode apagar detalhes internos da foreground.
            for (int i = 0; i < pixels; i++)
            {
                int o = i * 4;
                byte a = bgra[o + 3];
                if (a <= 15) { isBg[i] = true; continue; }
                float dist = RgbDist(bgra[o + 2], bgra[o + 1], bgra[o], medR, medG, medB);
                if (dist <= tol) isBg[i] = true;
            }
            return isBg;
        }

        // -------------------------------------------------------------
        // Edge-connected flood-fill BFS (4-conectado) adaptativo a gradientes.
        // -------------------------------------------------------------
        var queue = new int[pixels];
        var seedIdx = new int[pixels]; // índice da semente de origem de cada pixel, para suportar banding suave
        int head = 0, tail = 0;

        void TrySeedBorder(int idx)
        {
            if (isBg[idx]) return;
            int o = idx * 4;
            byte a = bgra[o + 3];
            if (a <= 15)
            {
                isBg[idx] = true; seedIdx[idx] = idx; queue[tail++] = idx;
                return;
            }
            float dist = RgbDist(bgra[o + 2], bgra[o + 1], bgra[o], medR, medG, medB);
            if (dist <= tol)
            {
                isBg[idx] = true; seedIdx[idx] = idx; queue[tail++] = idx;
            }
        }

        // Sementes de borda = pixels próximos da mediana OU transparentes
        for (int x = 0; x < w; x++)
        {
            TrySeedBorder(x);
            if (h > 1) TrySeedBorder((h - 1) * w + x);
        }
        for (int y = 1; y < h - 1; y++)
        {
            TrySeedBorder(y * w);
            if (w > 1) TrySeedBorder(y * w + (w - 1));
        }

        // Propagação 4-conectada com suporte a declive de iluminação sutil (Banding/Vignette)
        float neighborStepMax = MathF.Max(12f, tol * 0.65f); // escalado dinamicamente com a tolerância
        // The limit against the seed stops a chain of small steps from drifting across a slow
        // gradient into the foreground.
        float seedDistMax = tol * 1.35f;                     // limite estrito baseado na base da borda

        while (head < tail)
        {
            int current = queue[head++];

            int cx = current % w;
            int cy = current / w;
            int cIdx = current * 4;

            byte curB = bgra[cIdx];
            byte curG = bgra[cIdx + 1];
            byte curR = bgra[cIdx + 2];

            // A border seed is its own seed; every pixel reached from it inherits that seed index,
            // which anchors the drift check.
            int sIdx = seedIdx[current];
            int sIdxO = sIdx * 4;
            byte seedB = bgra[sIdxO];
            byte seedG = bgra[sIdxO + 1];
            byte seedR = bgra[sIdxO + 2];

            void TryVisit(int nIdx)
            {
                if (isBg[nIdx]) return;
                int nIdxO = nIdx * 4;
                byte nextB = bgra[nIdxO];
                byte nextG = bgra[nIdxO + 1];
                byte nextR = bgra[nIdxO + 2];

                // A near-transparent pixel becomes a new seed for itself, so a fill that crosses a
                // transparent region restarts its drift from that pixel.
                if (bgra[nIdxO + 3] <= 15)
                {
                    isBg[nIdx] = true; seedIdx[nIdx] = nIdx; queue[tail++] = nIdx;
                    return;
                }

                float distMedian = RgbDist(nextR, nextG, nextB, medR, medG, medB);
                float distCurrent = RgbDist(nextR, nextG, nextB, curR, curG, curB);
                float distSeed = RgbDist(nextR, nextG, nextB, seedR, seedG, seedB);

                // A pixel is background if it is close to the border median, or if it is both a
                // small step from its neighbour and still near its seed.
                if (distMedian <= tol || (distCurrent <= neighborStepMax && distSeed <= seedDistMax))
                {
                    isBg[nIdx] = true;
                    seedIdx[nIdx] = sIdx;
                    queue[tail++] = nIdx;
                }
            }

            if (cx > 0) TryVisit(current - 1);
            if (cx + 1 < w) TryVisit(current + 1);
            if (cy > 0) TryVisit(current - w);
            if (cy + 1 < h) TryVisit(current + w);
        }

        return isBg;
    }

    /// <summary>
    /// Aplica feathering de borda + saída PREMUL:
    /// - Fundo: alpha 0 (buffer de saída já zerado).
    /// - Foreground vizinho direto do fundo: alpha reduzido conforme nº de vizinhos de fundo e distância à cor do fundo.
    /// - Vizinho diagonal do fundo: alpha × 0.85; fundo a 2 pixels de distância: alpha × 0.94.
    /// </summary>
    private static void ApplyEdgeFeatherAndPremul(
        byte[] srcBgra, byte[] outBgra, bool[] isBg, int w, int h,
        byte medR, byte medG, byte medB, float tolerance)
    {
        // featherDist is the colour distance at which the edge fade reaches its weakest. At tol 36
        // it is 64.8, and it is never below 10.
        float featherDist = MathF.Max(10f, tolerance * 1.8f);

        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                int i = row + x;
                int o = i * 4;

                if (isBg[i]) continue; // alpha 0 já inicializado

                byte r = srcBgra[o + 2];
                byte g = srcBgra[o + 1];
                byte b = srcBgra[o];
                byte a = srcBgra[o + 3];

                // A pixel that is fully transparent but not background stays zero in the output.
                if (a == 0) continue;

                // Checar vizinhança 4-direta de fundo
                int touchDir = 0;
                if (x > 0    && isBg[i - 1])   touchDir++;
                if (x + 1 < w && isBg[i + 1])  touchDir++;
                if (y > 0    && isBg[i - w])   touchDir++;
                if (y + 1 < h && isBg[i + w])  touchDir++;

                // Checar vizinhança diagonal (para pegar corners arredondados duros na imagem local)
                int touchDiag = 0;
                // Diagonal and two-step checks run only when the closer tests found nothing, so
                // each pixel gets at most one reduction.
                if (touchDir == 0)
                {
                    if (x > 0     && y > 0     && isBg[i - w - 1]) touchDiag++;
                    if (x + 1 < w && y > 0     && isBg[i - w + 1]) touchDiag++;
                    if (x > 0     && y + 1 < h && isBg[i + w - 1]) touchDiag++;
                    if (x + 1 < w && y + 1 < h && isBg[i + w + 1]) touchDiag++;
                }

                // Vizinhança frouxa de fundo (2-passos em qualquer direção 4-direta)
                bool anyNearbyBg = false;
                if (touchDir == 0 && touchDiag == 0)
                {
                    anyNearbyBg =
                        (x > 1 && isBg[i - 2]) || (x + 2 < w && isBg[i + 2]) ||
                        (y > 1 && isBg[i - 2 * w]) || (y + 2 < h && isBg[i + 2 * w]);
                }

                byte alpha = a;

                if (touchDir > 0)
                {
                    // Each background neighbour on a side takes 14% off. Example: one side gives
                    // 0.86; four sides give 0.44.
                    float oneMinus = 1f - touchDir * 0.14f;
                    float distWeight = Math.Clamp(RgbDist(r, g, b, medR, medG, medB) / featherDist, 0.35f, 1f);
                    // Colours near the background fade more. Example: one side touching with
                    // distWeight 0.35 gives 0.86 × 0.7075 ≈ 0.61 of the alpha, and the result is
                    // clamped to the range 0.25–0.9.
                    float reduction = Math.Clamp(oneMinus * (0.55f + 0.45f * distWeight), 0.25f, 0.9f);
                    alpha = (byte)Math.Clamp((int)Math.Round(a * reduction), 0, 255);
                }
                else if (touchDiag > 0)
                {
                    alpha = (byte)Math.Clamp((int)Math.Round(a * 0.85f), 0, 255);
                }
                else if (anyNearbyBg)
                {
                    alpha = (byte)Math.Clamp((int)Math.Round(a * 0.94f), 0, 255);
                }

                if (alpha != 0)
                {
                    if (alpha == 255)
                    {
                        outBgra[o] = b;
                        outBgra[o + 1] = g;
                        outBgra[o + 2] = r;
                        outBgra[o + 3] = 255;
                    }
                    else
                    {
                        // This premultiplies with rounding. Example: r = 200 at alpha 128 gives
                        // (25600 + 127) / 255 = 100.
                        outBgra[o] = (byte)((b * alpha + 127) / 255);
                        outBgra[o + 1] = (byte)((g * alpha + 127) / 255);
                        outBgra[o + 2] = (byte)((r * alpha + 127) / 255);
                        outBgra[o + 3] = alpha;
                    }
                }
                // se alpha resultante for 0, o pixel permanece limpo (0,0,0,0)
            }
        }
    }

    /// <summary>
    /// This is the Euclidean RGB distance, from 0 up to about 441.7 between black and white.
    /// </summary>
    private static float RgbDist(byte r1, byte g1, byte b1, byte r2, byte g2, byte b2)
    {
        int dr = r1 - r2;
        int dg = g1 - g2;
        int db = b1 - b2;
        return MathF.Sqrt(dr * dr + dg * dg + db * db);
    }

    // ─── Smart Compression — Target-Size Dynamic ─────

    /// <summary>
    /// Comprime imagem em WebP (se a origem for WebP) ou em JPEG com flatten sobre branco.
    /// Se targetMaxBytes for informado (ex: 300 KB), executa uma cascata dinâmica:
    /// 1) Tenta primeiro na resolução original.
    /// 2) Se ultrapassar, aplica downscale proporcional de resolução mantendo aspect ratio (1.0, 0.85, 0.70, 0.55, 0.40, 0.25).
    /// 3) Em cada escala, busca binária na qualidade (15..95) pela maior qualidade que cabe no limite.
    /// </summary>
    public static (byte[] Data, string Extension, int Quality, int OutWidth, int OutHeight) CompressImageSmart(
        SKBitmap source, string sourceExt, long? targetMaxBytes, int manualQuality = 72)
    {
        // Mantém WebP quando a origem é WebP; caso contrário, JPEG.
        bool sourceWasWebp = sourceExt.Equals(".webp", StringComparison.OrdinalIgnoreCase);
        var skFormat = sourceWasWebp ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Jpeg;
        string ext = sourceWasWebp ? ".webp" : ".jpg";

        // JPEG não suporta alpha — flatten sobre branco antes da codificação.
        using SKBitmap? flat = skFormat == SKEncodedImageFormat.Jpeg ? FlattenOntoWhite(source) : null;
        // Only JPEG is flattened; WebP output keeps its alpha channel.
        var initial = flat ?? source;

        // With no target, or a target of zero or less, the image is encoded once at manualQuality
        // with no search.
        if (targetMaxBytes is null or <= 0)
        {
            using var img = SKImage.FromBitmap(initial);
            using var data = img.Encode(skFormat, manualQuality);
            return (data.ToArray(), ext, manualQuality, initial.Width, initial.Height);
        }

        long safeTarget = targetMaxBytes.Value;

        // Cascata dinâmica de escala dimensional (resolução original tentada primeiro)
        double[] scales = { 1.00, 0.85, 0.70, 0.55, 0.40, 0.25 };
        byte[]? bestData = null;
        int bestQuality = 50;
        int bestW = initial.Width;
        int bestH = initial.Height;

        foreach (var scale in scales)
        {
            // Each scaled side is kept at 16 px or more, so tiny images may be slightly upscaled
            // at the smaller scales.
            int currentW = Math.Max(16, (int)Math.Round(initial.Width * scale));
            int currentH = Math.Max(16, (int)Math.Round(initial.Height * scale));

            using SKBitmap? scaledBmp = scale >= 0.999
                ? null
                : initial.Resize(new SKImageInfo(currentW, currentH), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));

            var target = scaledBmp ?? initial;
            using var img = SKImage.FromBitmap(target);

            // Busca binária da qualidade ideal (15..95)
            int lo = 15, hi = 95;
            byte[]? scaleData = null;
            int scaleQuality = lo;

            // The binary search assumes that encoded size grows with quality. It runs about 7
            // encodes over the range 15–95 and keeps the highest quality that fits.
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                using var data = img.Encode(skFormat, mid);
                var bytes = data.ToArray();

                // Guarda o último blob da escala como fallback caso até a escala mínima falhe
                bestData = bytes;
                bestQuality = mid;
                bestW = currentW;
                bestH = currentH;

                if (bytes.Length <= safeTarget)
                {
                    scaleData = bytes;
                    scaleQuality = mid;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }

            if (scaleData is not null)
            {
                // The first scale with any fitting quality wins, so a larger resolution is
                // preferred over a higher quality.
                return (scaleData, ext, scaleQuality, currentW, currentH);
            }
        }

        return (bestData ?? Array.Empty<byte>(), ext, bestQuality, bestW, bestH);
    }

    // ─── Image-tool executor (compress, metadata, qrcode, bgtools, removebg, etc.) ─

    /// <summary>Executa ferramentas de imagem com saída real renderizada via SkiaSharp.</summary>
    private ConversionResult ExecuteImageToolHeadless(string sourcePath, string toolId,
        string dir, string baseName, long originalSize, System.Diagnostics.Stopwatch sw, UserSettings settings)
    {
        var srcExt = Path.GetExtension(sourcePath).ToLowerInvariant();
        // SVG sources and sources with no extension are treated as PNG, so tools that pick a
        // format from the extension fall back to PNG.
        if (string.IsNullOrEmpty(srcExt) || srcExt == ".svg") srcExt = ".png";

        using var bmp = DecodeAnyImage(sourcePath);

        switch (toolId.ToLowerInvariant())
        {
            case "compress":
            {
                // Compress always uses the manual quality of 70, with no size target.
                var (data, ext, compQuality, _, _) = CompressImageSmart(bmp, srcExt, null, 70);
                var outPath = GetUniqueFilePath(dir, $"{baseName}_compressed", ext, settings.OverwriteExisting);
                File.WriteAllBytes(outPath, data);
                sw.Stop();
                return BuildToolSuccess(sourcePath, outPath, originalSize, sw, $"Imagem comprimida ({compQuality}%): {Path.GetFileName(outPath)}");
            }

            case "metadata":
            {
                // Re-encode limpo para remover metadados EXIF/GPS
                string ext = srcExt == ".jpg" || srcExt == ".jpeg" ? ".jpg" : (srcExt == ".webp" ? ".webp" : ".png");
                var outPath = GetUniqueFilePath(dir, $"{baseName}_clean", ext, settings.OverwriteExisting);
                var skFmt = ext == ".jpg" ? SKEncodedImageFormat.Jpeg : (ext == ".webp" ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Png);
                using var img = SKImage.FromBitmap(bmp);
                // Encoding the decoded pixels writes no metadata, and EXIF orientation is not
                // applied, so rotated photos keep their raw orientation.
                using var data = img.Encode(skFmt, 95);
                using var fs = File.Create(outPath);
                data.SaveTo(fs);
                sw.Stop();
                return BuildToolSuccess(sourcePath, outPath, originalSize, sw, $"Metadados EXIF removidos: {Path.GetFileName(outPath)}");
            }

            case "resize":
            case "edit":
            {
                // Integer halving rounds down, and each side is kept at 1 px or more. Example:
                // 801×1 becomes 400×1.
                int w2 = Math.Max(1, bmp.Width / 2), h2 = Math.Max(1, bmp.Height / 2);
                var outPath = GetUniqueFilePath(dir, $"{baseName}_50pct", ".png", settings.OverwriteExisting);
                using var resized = bmp.Resize(new SKImageInfo(w2, h2), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                using var img = SKImage.FromBitmap(resized);
                using var data = img.Encode(SKEncodedImageFormat.Png, 100);
                using var fs = File.Create(outPath);
                data.SaveTo(fs);
                sw.Stop();
                return BuildToolSuccess(sourcePath, outPath, originalSize, sw, $"Redimensionada 50%: {Path.GetFileName(outPath)}");
            }

            case "grayscale":
            {
                var outPath = GetUniqueFilePath(dir, $"{baseName}_bw", ".png", settings.OverwriteExisting);
                // Skia may return a null surface for huge images, in which case the next line
                // throws and the caller reports a failure.
                using var surface = SKSurface.Create(new SKImageInfo(bmp.Width, bmp.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
                using var paint = new SKPaint { ColorFilter = SKColorFilter.CreateColorMatrix(new float[]
                {
                    0.21f, 0.72f, 0.07f, 0, 0,
                    0.21f, 0.72f, 0.07f, 0, 0,
                    0.21f, 0.72f, 0.07f, 0, 0,
                    0,     0,     0,     1, 0
                })};
                surface.Canvas.DrawBitmap(bmp, 0, 0, paint);
                using var img = surface.Snapshot();
                using var data = img.Encode(SKEncodedImageFormat.Png, 100);
                using var fs = File.Create(outPath);
                data.SaveTo(fs);
                sw.Stop();
                return BuildToolSuccess(sourcePath, outPath, originalSize, sw, $"Convertido para P&B: {Path.GetFileName(outPath)}");
            }

            case "crop":
            {
                int cropSide = Math.Min(bmp.Width, bmp.Height);
                int cx = (bmp.Width - cropSide) / 2, cy = (bmp.Height - cropSide) / 2;
                var outPath = GetUniqueFilePath(dir, $"{baseName}_square", ".png", settings.OverwriteExisting);
                using var cropped = new SKBitmap();
                // ExtractSubset shares the pixels of bmp, so cropped must not outlive bmp.
                bmp.ExtractSubset(cropped, new SKRectI(cx, cy, cx + cropSide, cy + cropSide));
                using var img = SKImage.FromBitmap(cropped);
                using var data = img.Encode(SKEncodedImageFormat.Png, 100);
                using var fs = File.Create(outPath);
                data.SaveTo(fs);
                sw.Stop();
                return BuildToolSuccess(sourcePath, outPath, originalSize, sw, $"Cortada 1:1: {Path.GetFileName(outPath)}");
            }

            case "addbg":
            {
                // The padding is one sixth of the shorter side, with a minimum of 32 px. Example:
                // a 600×900 image gets 100 px.
                int padding = Math.Max(32, Math.Min(bmp.Width, bmp.Height) / 6);
                using var withBg = RenderWithBackground(bmp,
                    new SKColor(0x06, 0xB6, 0xD4), new SKColor(0x4F, 0x46, 0xE5),
                    null, padding, 18f, 22f);
                var outPath = GetUniqueFilePath(dir, $"{baseName}_bg", ".png", settings.OverwriteExisting);
                using var img = SKImage.FromBitmap(withBg);
                using var data = img.Encode(SKEncodedImageFormat.Png, 100);
                using var fs = File.Create(outPath);
                data.SaveTo(fs);
                sw.Stop();
                return BuildToolSuccess(sourcePath, outPath, originalSize, sw, $"Fundo Aurora adicionado: {Path.GetFileName(outPath)}");
            }

            case "removebg":
            case "rembg":
            {
                // RemoveBackgroundSmart: edge flood-fill BFS conectado desde a borda + feather suave de borda.
                // Preserva cores e detalhes internos da foreground. Tolerância 36.
                using var noBg = RemoveBackgroundSmart(bmp, tolerance: 36, edgeFloodFill: true);
                var outPath = GetUniqueFilePath(dir, $"{baseName}_nobg", ".png", settings.OverwriteExisting);
                using var img = SKImage.FromBitmap(noBg);
                using var data = img.Encode(SKEncodedImageFormat.Png, 100);
                using var fs = File.Create(outPath);
                data.SaveTo(fs);
                sw.Stop();
                return BuildToolSuccess(sourcePath, outPath, originalSize, sw, $"Fundo removido: {Path.GetFileName(outPath)}");
            }

            case "collage":
            {
                // Aplicado a um único arquivo, cria colagem 1x1.
                return BuildCollageFromFiles(new[] { sourcePath }, settings);
            }

            case "qrcode":
            {
                var codes = QrCodeHelper.DecodeFromBitmap(bmp);
                var outPath = GetUniqueFilePath(dir, $"{baseName}_qr", ".txt", settings.OverwriteExisting);
                var content = codes.Count > 0
                    ? string.Join(Environment.NewLine, codes.ConvertAll(c => $"[{c.Format}] {c.Text}"))
                    : "Nenhum QR Code detectado na imagem.";
                File.WriteAllText(outPath, content, Encoding.UTF8);
                sw.Stop();
                return BuildToolSuccess(sourcePath, outPath, originalSize, sw, codes.Count > 0
                    ? $"QR lido: {codes[0].Text}"
                    : "Nenhum QR Code encontrado");
            }

            default:
                throw new NotSupportedException($"Ferramenta '{toolId}' não suportada.");
        }
    }

    private static ConversionResult BuildToolSuccess(string sourcePath, string outputPath, long originalSize, System.Diagnostics.Stopwatch sw, string msg)
    {
        return new ConversionResult
        {
            Success = true, SourcePath = sourcePath, OutputPath = outputPath,
            OriginalSizeBytes = originalSize,
            OutputSizeBytes = new FileInfo(outputPath).Length,
            Duration = sw.Elapsed, Message = msg
        };
    }

    /// <summary>
    /// ICO multi-size (32/64/256px) escrito manualmente byte a byte:
    /// SKBitmap redimensionado → SKImage → Encode(Png). Cada imagem comprimida individualmente em PNG.
    /// Layout de arquivo: ICONDIR (6) → N×ICONDIRENTRY (16) → N blobs PNG.
    /// </summary>
    private static void SaveMultiSizeIco(SKBitmap original, string outputPath)
    {
        int[] sizes = { 32, 64, 256 };
        var pngBlobs = new List<byte[]>();

        foreach (var sz in sizes)
        {
            // Non-square sources are stretched to square. If Resize returns null, the original
            // pixels are encoded at their own size, while the directory entry still records sz.
            using var resized = original.Resize(new SKImageInfo(sz, sz), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            using var img = SKImage.FromBitmap(resized ?? original);
            using var data = img.Encode(SKEncodedImageFormat.Png, 100);
            pngBlobs.Add(data.ToArray());
        }

        using var fs = File.Create(outputPath);
        using var writer = new BinaryWriter(fs);

        writer.Write((short)0);          // reserved
        writer.Write((short)1);          // type = icon
        writer.Write((short)sizes.Length);

        // The first image starts right after the 6-byte header and the 16-byte entries. Example: 3
        // entries give offset 54.
        int offset = 6 + 16 * sizes.Length;
        for (int i = 0; i < sizes.Length; i++)
        {
            int sz = sizes[i];
            var blob = pngBlobs[i];

            // In an ICO entry, a width or height byte of 0 means 256 px.
            writer.Write((byte)(sz >= 256 ? 0 : sz));
            writer.Write((byte)(sz >= 256 ? 0 : sz));
            writer.Write((byte)0);          // colorCount
            writer.Write((byte)0);          // reserved
            writer.Write((short)1);         // planes
            writer.Write((short)32);        // bitsPerPixel
            writer.Write(blob.Length);      // imageSize
            writer.Write(offset);           // imageOffset

            offset += blob.Length;
        }

        foreach (var blob in pngBlobs) writer.Write(blob);
    }

    // ─── Output path resolution ───────────────────────────────────────────────────

    public static string ResolveOutputDir(string sourcePath, UserSettings settings)
    {
        // A custom folder overrides the source folder. The path is not validated here, and
        // CreateDirectory in GetUniqueFilePath creates it.
        if (!string.IsNullOrWhiteSpace(settings.CustomOutputFolder))
            return settings.CustomOutputFolder;
        // GetDirectoryName returns null for root paths; the executable's folder is used in that
        // case.
        return Path.GetDirectoryName(sourcePath) ?? AppContext.BaseDirectory;
    }

    public static string GetUniqueFilePath(string dir, string baseName, string ext, bool overwrite)
    {
        Directory.CreateDirectory(dir);
        var target = Path.Combine(dir, baseName + ext);
        // With overwrite set, the plain name is always returned even if the file exists.
        if (overwrite || !File.Exists(target)) return target;

        int n = 1;
        // The check and the later create are separate steps, so two conversions running at once
        // can pick the same name. Example: "a.png" and "a (1).png" exist, so "a (2).png" is
        // returned.
        while (File.Exists(target))
        {
            target = Path.Combine(dir, $"{baseName} ({n}){ext}");
            n++;
        }
        return target;
    }
}
