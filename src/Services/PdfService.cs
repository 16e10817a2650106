using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace TaldeBex.Services;

/// <summary>Opciones de numeración de páginas.</summary>
public sealed class PageNumberOptions
{
    public PageNumberPosition Position { get; set; }
    /// <summary>
    /// {0} is the page number and {1} the page total, as used by string.Format.
    /// </summary>
    public string Format { get; set; } = "Página {0} de {1}";
    public double FontSize { get; set; } = 10.0;
    public string HexColor { get; set; } = "#475569";
    /// <summary>
    /// Distance from the page edge, in points.
    /// </summary>
    public double MarginPt { get; set; } = 26.0;
    /// <summary>
    /// The number shown on the first page; the pages after it count up from this value.
    /// </summary>
    public int StartNumber { get; set; } = 1;
}

/// <summary>Opciones de marca de agua (imagen o texto).</summary>
public sealed class WatermarkOptions
{
    public byte[]? ImageBytes { get; set; }
    public string Text { get; set; } = "CONFIDENCIAL";
    public double FontSize { get; set; } = 48.0;
    public string HexColor { get; set; } = "#0EA5E9";
    /// <summary>
    /// Opacity as a byte runs from 0 to 255, so the default of 75 is about 29 percent.
    /// </summary>
    public byte Opacity { get; set; } = 75;
    /// <summary>
    /// Rotation in degrees; the negative default tilts the text the opposite way from a positive
    /// angle.
    /// </summary>
    public double RotationDeg { get; set; } = -38.0;
}

/// <summary>Zona a tapar o pixelar, en coordenadas normalizadas 0..1 dentro de su página.</summary>
public sealed record PdfRedactionRect(int PageIndex, double NormX, double NormY, double NormW, double NormH, bool Pixelate = false);

/// <summary>
/// Un bloque de texto detectado en un PDF, en coordenadas normalizadas 0..1
/// dentro de su página (igual que <see cref="PdfRedactionRect"/>).
/// </summary>
public sealed class PdfDetectedTextBlock
{
    /// <summary>Índice 0-based de la página a la que pertenece el bloque.</summary>
    public int PageIndex { get; init; }
    /// <summary>Esquina izquierda del bloque, en fracción de la anchura de página.</summary>
    public double NormX { get; init; }
    /// <summary>Esquina superior del bloque, en fracción de la altura de página (origen arriba-izquierda).</summary>
    public double NormY { get; init; }
    /// <summary>Anchura del bloque, en fracción de la anchura de página.</summary>
    public double NormW { get; init; }
    /// <summary>Altura del bloque, en fracción de la altura de página.</summary>
    public double NormH { get; init; }
    /// <summary>Texto del bloque.</summary>
    public string Text { get; init; } = "";
    /// <summary>Tamaño de fuente estimado, en puntos (pt).</summary>
    public double FontSizePt { get; init; } = 11.0;
    /// <summary>Negrita estimada.</summary>
    public bool Bold { get; init; }
    /// <summary>Cursiva estimada.</summary>
    public bool Italic { get; init; }
    /// <summary>Color del texto, "#RRGGBB".</summary>
    public string TextHexColor { get; init; } = "#0F172A";
    /// <summary>Color de fondo detrás del bloque, "#RRGGBB".</summary>
    public string BgHexColor { get; init; } = "#FFFFFF";
}
