using System.Drawing;

namespace TaldeBex.Services;

/// <summary>
/// Opções de uma gravação, copiadas pela janela do gravador no momento do início. Os padrões
/// seguem os da janela (30 fps, cursor e cliques visíveis).
/// </summary>
public sealed class ScreenRecordingOptions
{
    /// <summary>Physical screen pixels. Empty means the whole virtual screen.</summary>
    public Rectangle CaptureRect { get; set; }
    /// <summary>Clamped by ScreenRecorderService to 5..60.</summary>
    public int Fps { get; set; } = 30;
    public bool OutputGif { get; set; }
    public bool CaptureCursor { get; set; } = true;
    public bool HighlightClicks { get; set; } = true;
    /// <summary>Null lets ScreenRecorderService pick a unique name in the output folder.</summary>
    public string? OutputPath { get; set; }
}
