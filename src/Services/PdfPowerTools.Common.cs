/*
 * Shared helpers for the partial PdfPowerTools class: hex colour parsing for PdfSharp drawing,
 * image format detection from header bytes, building ConversionResult objects, and local Windows
 * OCR over PNG bytes. Callers start a Stopwatch and pass it to SuccessResult or FailureResult.
 * FailureResult stops it, while SuccessResult only reads Elapsed. RecognizePngAsync returns pixel
 * dimensions together with the word rectangles, so callers can map OCR positions onto a page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using TaldeBex.Models;

namespace TaldeBex.Services
{
    public static partial class PdfPowerTools
    {
        /// <summary>
        /// Accepts RRGGBB or AARRGGBB hex, ignoring surrounding whitespace and leading '#'
        /// characters; for example "#FF8000" yields R=255, G=128, B=0 at alpha 255.
        /// </summary>
        private static XColor ParseXColor(string hex, byte? alphaOverride = null)
        {
            var t = (hex ?? string.Empty).Trim().TrimStart('#');
            // When given, the override also replaces the alpha parsed from an eight-digit string.
            var a = alphaOverride ?? (byte)255;
            if (t.Length == 6 &&
                byte.TryParse(t.Substring(0, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var r6) &&
                byte.TryParse(t.Substring(2, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var g6) &&
                byte.TryParse(t.Substring(4, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var b6))
            {
                return XColor.FromArgb(a, r6, g6, b6);
            }

            if (t.Length == 8 &&
                byte.TryParse(t.Substring(0, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var aa) &&
                byte.TryParse(t.Substring(2, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var r8) &&
                byte.TryParse(t.Substring(4, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var g8) &&
                byte.TryParse(t.Substring(6, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var b8))
            {
                // For example, "80FF0000" with an override of 255 comes out fully opaque rather
                // than alpha 128.
                return XColor.FromArgb(alphaOverride ?? aa, r8, g8, b8);
            }

            // Null, empty, wrongly sized or non-hex input never throws; it falls back to RGB
            // 14,165,233 with the chosen alpha.
            return XColor.FromArgb(a, 14, 165, 233);
        }

        /// <summary>Pick image extension from leading bytes (JPEG / PNG / GIF / WebP).</summary>
        private static string? DetectImageExtension(byte[] raw)
        {
            // Each check first tests the length so the indexed bytes exist; the checks run in
            // order and the first match wins.
            if (raw.Length >= 3 && raw[0] == 0xFF && raw[1] == 0xD8 && raw[2] == 0xFF) return ".jpg";
            // Requires eight bytes but compares only the first four signature bytes.
            if (raw.Length >= 8 && raw[0] == 0x89 && raw[1] == 0x50 && raw[2] == 0x4E && raw[3] == 0x47) return ".png";
            if (raw.Length >= 6 && raw[0] == 0x47 && raw[1] == 0x49 && raw[2] == 0x46) return ".gif";
            // WebP is a RIFF container, so bytes 0-3 and the form type at offsets 8-11 are both
            // checked.
            if (raw.Length >= 12 && raw[0] == 0x52 && raw[1] == 0x49 && raw[2] == 0x46 && raw[3] == 0x46 &&
                raw[8] == 0x57 && raw[9] == 0x45 && raw[10] == 0x42 && raw[11] == 0x50)
                return ".webp";
            // Unrecognised data, including an empty array, gives null, so callers must handle a
            // missing extension.
            return null;
        }

        /// <summary>
        /// A missing file reports 0 instead of throwing, so a result can still be built when no
        /// output was written.
        /// </summary>
        private static long GetFileSizeSafe(string path) =>
            File.Exists(path) ? new FileInfo(path).Length : 0L;

        /// <summary>
        /// The stopwatch is not stopped here; Duration is its elapsed time at the moment of the
        /// call. outputPages is stored as BatchCount.
        /// </summary>
        private static ConversionResult SuccessResult(
            string sourcePath, string outputPath, long origSize,
            Stopwatch sw, string message, int outputPages = 1) =>
            new()
            {
                Success = true,
                SourcePath = sourcePath,
                OutputPath = outputPath,
                OriginalSizeBytes = origSize,
                OutputSizeBytes = GetFileSizeSafe(outputPath),
                Duration = sw.Elapsed,
                BatchCount = outputPages,
                Message = message
            };

        private static ConversionResult FailureResult(
            string sourcePath, Stopwatch sw, string prefix, Exception ex)
        {
            // Stopping first makes Duration the time until the failure. The ConversionResult's
            // OutputPath and sizes are left at their defaults.
            sw.Stop();
            return new()
            {
                Success = false,
                SourcePath = sourcePath,
                ErrorMessage = ex.Message,
                Duration = sw.Elapsed,
                Message = $"{prefix}: {ex.Message}"
            };
        }

        // Non ASCII strings need explicit Unicode encoding
        private static readonly XPdfFontOptions UnicodeFontOpts =
            new(PdfFontEncoding.Unicode);

        /// <summary>
        /// Bounds come from the OCR word's BoundingRect, in pixels of the recognised bitmap.
        /// </summary>
        internal sealed record OcrWordData(string Text, Windows.Foundation.Rect Bounds);
        internal sealed record OcrLineData(string Text, List<OcrWordData> Words);

        private sealed record DiffEntry(DiffKind Kind, string Text);
        private enum DiffKind { Context, Added, Removed, SectionHeader }

        /// <summary>Local Windows.Media.Ocr: PNG bytes + pixel size + lines.</summary>
        private static async Task<(byte[] PngBytes, int Width, int Height, List<OcrLineData> Lines, string FullText)> RecognizePngAsync(Windows.Media.Ocr.OcrEngine engine, byte[] pngBytes)
        {
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await stream.WriteAsync(pngBytes.AsBuffer());
            // Writing leaves the stream position at the end, so it is rewound before the decoder
            // reads it.
            stream.Seek(0);

            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
            // The decoded pixel size is returned so callers can scale word bounds to page units.
            int pw = (int)decoder.PixelWidth, ph = (int)decoder.PixelHeight;
            // The bitmap is converted to premultiplied Bgra8, a format OcrEngine.RecognizeAsync
            // accepts.
            using var softwareBitmap = await decoder.GetSoftwareBitmapAsync(
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);

            var ocrResult = await engine.RecognizeAsync(softwareBitmap);

            var lines = new List<OcrLineData>(ocrResult.Lines.Count);
            foreach (var line in ocrResult.Lines)
            {
                var words = line.Words
                    .Select(w => new OcrWordData(w.Text, w.BoundingRect))
                    .ToList();
                lines.Add(new OcrLineData(line.Text, words));
            }

            // The same input array is returned as is, alongside the recognised lines and full
            // text.
            return (pngBytes, pw, ph, lines, ocrResult.Text);
        }
    }
}
