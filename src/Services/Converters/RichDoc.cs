namespace TaldeBex.Services.Converters;

/// <summary>
/// A format-agnostic document model used as the bridge for conversions that
/// involve rich formats. It carries styling, tables and images between the
/// reading and the writing side of a conversion.
/// </summary>
public sealed class RichDocument
{
    public string Title { get; set; } = "";
    public System.Collections.Generic.List<RichBlock> Blocks { get; } = new();
}

/// <summary>
/// Base for every block kind; a document is a flat ordered list of these.
/// </summary>
public abstract class RichBlock { }

public sealed class RichParagraph : RichBlock
{
    public int HeadingLevel { get; set; }                  // 0 = body, 1..6 = H1..H6
    public string? ListMarker  { get; set; }               // "•" or "1."; null = no marker
    public int IndentLevel { get; set; }                   // 0..6
    public bool IsBlockquote { get; set; }
    public bool IsCodeBlock  { get; set; }
    public RichAlign Align { get; set; }
    public string? BgHexColor { get; set; }                // e.g. "#FFEE00", null = none
    public System.Collections.Generic.List<RichSpan> Spans { get; } = new();
}

public sealed class RichSpan
{
    public string Text { get; set; } = "";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public bool Strike { get; set; }
    public bool IsCode { get; set; }
    public string? FontFamily { get; set; }
    public double? FontSizePt { get; set; }
    public string? HexColor { get; set; }                  // "#RRGGBB", null = default
    public string? BgHexColor { get; set; }                // "#RRGGBB", null = none
}

public sealed class RichTableCell
{
    public System.Collections.Generic.List<RichParagraph> Paragraphs { get; } = new();
    public string? BgHexColor { get; set; }
    public bool IsHeader { get; set; }
    /// <summary>
    /// Number of grid columns this cell covers; 1 means no spanning.
    /// </summary>
    public int ColSpan { get; set; } = 1;
}

public sealed class RichTableRow
{
    public System.Collections.Generic.List<RichTableCell> Cells { get; } = new();
    public bool IsHeader { get; set; }
}

public sealed class RichTable : RichBlock
{
    public System.Collections.Generic.List<RichTableRow> Rows { get; } = new();
    /// <summary>
    /// Relative column widths; only their ratio to one another counts, so 1,1,2 gives the last
    /// column half the table width.
    /// </summary>
    public System.Collections.Generic.List<double> ColumnWeights { get; } = new();
}

public sealed class RichImageBlock : RichBlock
{
    /// <summary>
    /// Empty by default rather than null, so readers can take Length without a null check.
    /// </summary>
    public byte[] PngBytes { get; set; } = System.Array.Empty<byte>();
    public double WidthPt { get; set; }
    public double HeightPt { get; set; }
    /// <summary>
    /// Images default to centred, unlike paragraphs, which start with the enum's default value.
    /// </summary>
    public RichAlign Align { get; set; } = RichAlign.Center;
}

public sealed class RichPageBreak : RichBlock { }

public sealed class RichHorizontalRule : RichBlock { }
