/*
 * Defines the data for turning laid-out page text into table sheets. TableTemplate holds sorted
 * column splitter x positions plus one column type per gap, and its methods keep those two lists
 * aligned. The page, token and rule types carry extracted page content, TableSheetGrid holds the
 * resulting cell text per page, and TableExportResult holds export counts.
 */
namespace TaldeBex.Services;

public sealed class TableTemplate
{
    public int Version { get; set; } = 1;
    public List<double> Splitters { get; set; } = new();
    public List<TableColumnType> ColumnTypes { get; set; } = new() { TableColumnType.Auto };
    public double? HeaderY { get; set; }
    public double? FooterY { get; set; }
    public double EvenPageOffsetX { get; set; }
    public NumberLocale Locale { get; set; }
    public bool RemoveDuplicateGlyphs { get; set; } = true;
    public bool TrailingMinus { get; set; } = true;
    public bool AllText { get; set; }
    public bool SplitCrossedText { get; set; }
    public bool SingleSheet { get; set; }
    /// <summary>
    /// Drops NaN and infinite splitters and sorts the rest ascending, keeping duplicates. It then
    /// pads with Auto or trims ColumnTypes to exactly Splitters.Count + 1 entries, so with no
    /// splitters there is one column.
    /// </summary>
    public void Normalize()
    {
        Splitters = Splitters.Where(x => !double.IsNaN(x) && !double.IsInfinity(x)).OrderBy(x => x).ToList();
        while (ColumnTypes.Count < Splitters.Count + 1)
            ColumnTypes.Add(TableColumnType.Auto);
        if (ColumnTypes.Count > Splitters.Count + 1)
            ColumnTypes.RemoveRange(Splitters.Count + 1, ColumnTypes.Count - Splitters.Count - 1);
    }

    /// <summary>
    /// The index counts splitters strictly below x, so a value equal to an existing splitter goes
    /// before it. The split column's type is duplicated onto both halves: splitters [100,200] with
    /// types [A,B,C] plus x=150 gives index 1, [100,150,200] and [A,B,B,C].
    /// </summary>
    public int AddSplitter(double x)
    {
        Normalize();
        var index = Splitters.Count(s => s < x);
        Splitters.Insert(index, x);
        ColumnTypes.Insert(index, ColumnTypes[index]);
        return index;
    }
    /// <summary>
    /// An out-of-range index is ignored. Removing the column right of the splitter means the merged
    /// column keeps the left column's type.
    /// </summary>
    public void RemoveSplitter(int index)
    {
        Normalize();
        if (index < 0 || index >= Splitters.Count) return;
        Splitters.RemoveAt(index);
        ColumnTypes.RemoveAt(index + 1);
    }

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    public static TableTemplate FromJson(string json)
    {
        var t = System.Text.Json.JsonSerializer.Deserialize<TableTemplate>(json) ?? new TableTemplate();
        // Keeps the first 500 in stored order, before Normalize filters and sorts them.
        if (t.Splitters.Count > 500) t.Splitters = t.Splitters.Take(500).ToList();
        t.Normalize(); return t;
    }
}

public sealed class TableToken
{
    public string Text { get; set; } = ""; public double Left { get; set; } public double Right { get; set; }
    public double Top { get; set; } public double Bottom { get; set; } public double Baseline { get; set; }
    public double FontSize { get; set; } public double AvgCharWidth { get; set; }
    public float[] CharRight { get; set; } = Array.Empty<float>();
    public bool Bold { get; set; }
    public int RowIndex { get; set; }
    public double CenterY => (Top + Bottom) / 2;
}
/// <summary>
/// Absolute value, so Y1 and Y2 may be in either order.
/// </summary>
public sealed class TableRule { public double X { get; set; } public double Y1 { get; set; } public double Y2 { get; set; } public double Length => Math.Abs(Y2 - Y1); }
public sealed class TablePageData
{
    public int PageNumber { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double MedianFontSize { get; set; } = 10;
    public List<TableToken> Tokens { get; set; } = new();
    public List<TableRule> Rules { get; set; } = new();
    public int RowCount { get; set; }
    public int DuplicateGlyphsRemoved { get; set; }
}
public sealed class TableSheetGrid
{
    public int PageNumber { get; set; }
    public List<string[]> Rows { get; set; } = new();
    public List<bool[]> BoldRows { get; set; } = new();
    public List<TableColumnType> ColumnTypes { get; set; } = new();
    /// <summary>
    /// Counts columns from ColumnTypes, not from the row arrays.
    /// </summary>
    public int ColumnCount => ColumnTypes.Count;
    public int HitCount { get; set; }
}

public sealed class TableExportResult { public int Sheets { get; set; } public int Rows { get; set; } public int NumericCells { get; set; } public int TextCells { get; set; } }
