/*
 * Capture entry modes: the standard interactive flow, direct OCR, or picking a region only.
 */
using System.Media;
using System.Windows;
using System.Windows.Controls;
using TaldeBex.Models;

namespace TaldeBex.UI.Tools;

public enum CaptureQuickMode
{
    StandardInteractive,
    DirectOcrSniper,
    RegionPickerOnly
}
