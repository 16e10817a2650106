/*
 * Kinds of elements the PDF editor can place: text, replacement text, highlights, pen strokes,
 * shapes, whiteout and images.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace TaldeBex.Services;

public enum PdfEditElementKind
{
    Text,
    ReplaceText,
    Highlight,
    Pen,
    Rect,
    Ellipse,
    Arrow,
    Line,
    Whiteout,
    Image,
}
