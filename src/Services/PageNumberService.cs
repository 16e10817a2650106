/*
 * Lists where a page number can sit on a page and which regional number style to use, with Auto as
 * one choice.
 */
namespace TaldeBex.Services;

public enum PageNumberPosition
{
    BottomCenter,
    BottomRight,
    BottomLeft,
    TopCenter,
    TopRight,
    TopLeft,
}

public enum NumberLocale
{
    Auto,
    Brazil,
    US,
}
