/*
 * Names the three ways OCR results can be applied to a PDF: a selectable overlay, a cleaned scan
 * made selectable, or a vector reconstruction of the page.
 */
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text.Json;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Drawing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace TaldeBex.Services;

public enum PdfOcrMode
{
    SelectableOverlay,
    CleanScanSelectable,
    VectorReconstruct,
}
