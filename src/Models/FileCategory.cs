/*
 * File groups that converters match on in CanHandle to decide whether they take an input.
 */
namespace TaldeBex.Models;

public enum FileCategory
{
    Image,
    Document,
    Spreadsheet,
    Presentation,
    Pdf,
    Epub,
    Audio,
    Video,
    Subtitle,
    Archive,
    Generic,
    Unknown
}
