/*
 * Carries the outcome of one conversion: a success flag, source and output paths, user and error
 * messages, elapsed time, byte sizes and how many inputs it covered, plus helpers that turn the
 * sizes into display text.
 */
namespace TaldeBex.Models;

public class ConversionResult
{
    public bool Success { get; set; }
    public string SourcePath { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public TimeSpan Duration { get; set; }
    public long OriginalSizeBytes { get; set; }
    public long OutputSizeBytes { get; set; }
    public int BatchCount { get; set; } = 1;

    public string SizeSummary
    {
        get
        {
            // Empty when either size is zero or negative. For example, 2000 bytes shrinking to
            // 1500 gives (1500 - 2000) / 2000 * 100 = -25, shown as "-25%", while growth gets an
            // explicit "+".
            if (OriginalSizeBytes <= 0 || OutputSizeBytes <= 0) return string.Empty;
            double ratio =
                (double)(OutputSizeBytes - OriginalSizeBytes) / OriginalSizeBytes * 100;
            string sign = ratio <= 0 ? $"{ratio:F0}%" : $"+{ratio:F0}%";
            return $"{FormatBytes(OriginalSizeBytes)} → {FormatBytes(OutputSizeBytes)} ({sign})";
        }
    }

    public static string FormatBytes(long bytes)
    {
        // Each step divides by 1024 and switches unit below the next 1024. For example, 1536 bytes
        // gives "1.5 KB" and 5,242,880 bytes gives "5.00 MB".
        if (bytes < 1024) return $"{bytes} B";
        double kb = bytes / 1024.0;
        if (kb < 1024) return $"{kb:F1} KB";
        double mb = kb / 1024.0;
        if (mb < 1024) return $"{mb:F2} MB";
        return $"{mb / 1024.0:F2} GB";
    }
}
