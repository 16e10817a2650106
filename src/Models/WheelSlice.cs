/*
 * Describes one slice of a selection wheel: the action it stands for (a format conversion or a
 * tool), its target extension, its icon and flags, and its angular span and highlight state.
 */
namespace TaldeBex.Models;

public enum SliceType
{
    FormatConversion,
    Tool,
}

public class WheelSlice
{
    /// <summary>
    /// Matched case-insensitively by the archive converter, where "zip" and "extract" pick archive
    /// actions.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string ActionDescription { get; set; } = string.Empty;
    public string TargetExtension { get; set; } = string.Empty;
    public SliceType Type { get; set; }
    public string IconGlyph { get; set; }
    public bool OpensDialog { get; set; }
    public bool CombinesMultipleFiles { get; set; }

    public double StartAngle { get; set; }
    public double EndAngle { get; set; }
    public bool IsHighlighted { get; set; }
}
