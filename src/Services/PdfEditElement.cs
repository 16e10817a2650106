/*
 * A mutable record for one overlay element on a page of the PDF editor. It holds the element's
 * place, an optional cover rectangle, text styling, stroke and fill settings, a point list and
 * optional image bytes. Clone copies it into a new instance.
 */
using System;
using System.Collections.Generic;

namespace TaldeBex.Services
{
    /// <summary>Unified annotation element for PDF editor overlay.</summary>
    public sealed class PdfEditElement
    {
        /// <summary>
        /// A fresh Guid is drawn for each new instance, but Clone copies this value, so a clone
        /// keeps the same Id as its source.
        /// </summary>
        public Guid Id { get; init; } = Guid.NewGuid();
        public int PageIndex { get; set; }
        public PdfEditElementKind Kind { get; init; }
        /// <summary>Top-left X, normalized 0..1 relative to page width.</summary>
        public double NormX { get; set; }
        /// <summary>Top-left Y, normalized 0..1 relative to page height.</summary>
        public double NormY { get; set; }
        public double NormW { get; set; }
        public double NormH { get; set; }
        /// <summary>Optional opaque cover rect (fill underneath). Same coordinate space as <see cref="NormX"/>.</summary>
        public double CoverNormX { get; set; }
        public double CoverNormY { get; set; }
        public double CoverNormW { get; set; }
        public double CoverNormH { get; set; }
        public string CoverHexColor { get; set; } = "#FFFFFF";

        /// <summary>Raster/annotation fill (e.g. highlighter), `#RRGGBB`.</summary>
        public string? FillHexColor { get; set; }

        public string Text { get; set; } = string.Empty;
        public string FontFamily { get; set; } = "Arial";
        public double FontSizePt { get; set; } = 12;
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public string TextAlignment { get; set; } = "Left";
        public bool AutoWrap { get; set; }
        public double LineHeightMultiplier { get; set; } = 1.22;

        public double BorderStrokeWidthPt { get; set; }
        public string? BorderHexColor { get; set; }
        public string StrokeHexColor { get; set; } = "#0F172A";
        /// <summary>
        /// Stored as a byte, so it ranges from 0 to 255; the default is 255, the top of that range.
        /// </summary>
        public byte Opacity { get; set; } = 255;
        public double StrokeWidthPt { get; set; } = 2;
        /// <summary>
        /// The setter is init-only, but the list itself stays mutable, so points can still be added
        /// or removed after construction.
        /// </summary>
        public List<(double nx, double ny)> PointsNorm { get; init; } = new();
        public byte[]? ImageBytes { get; set; }

        /// <summary>
        /// Clone builds a new PointsNorm list, so editing the clone's points leaves the source
        /// unchanged. ImageBytes is assigned by reference, so both instances share one array.
        /// </summary>
        public PdfEditElement Clone()
            => new()
            {
                Id = Id,
                PageIndex = PageIndex,
                Kind = Kind,
                NormX = NormX,
                NormY = NormY,
                NormW = NormW,
                NormH = NormH,
                CoverNormX = CoverNormX,
                CoverNormY = CoverNormY,
                CoverNormW = CoverNormW,
                CoverNormH = CoverNormH,
                CoverHexColor = CoverHexColor,
                Text = Text,
                FontFamily = FontFamily,
                FontSizePt = FontSizePt,
                Bold = Bold,
                Italic = Italic,
                Underline = Underline,
                TextAlignment = TextAlignment,
                AutoWrap = AutoWrap,
                LineHeightMultiplier = LineHeightMultiplier,
                BorderStrokeWidthPt = BorderStrokeWidthPt,
                BorderHexColor = BorderHexColor,
                StrokeHexColor = StrokeHexColor,
                FillHexColor = FillHexColor,
                Opacity = Opacity,
                StrokeWidthPt = StrokeWidthPt,
                PointsNorm = new List<(double nx, double ny)>(PointsNorm),
                ImageBytes = ImageBytes
            };
    }
}
