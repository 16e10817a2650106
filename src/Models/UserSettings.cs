/*
 * Holds the user's choices for conversion quality, completion feedback, output placement, gesture
 * modifiers, parallelism, custom wheels, global hotkeys, tray and startup behaviour, each with its
 * default set in the initializer.
 */
namespace TaldeBex.Models;

public enum TriggerKeyOption
{
    Shift,
    Ctrl,
    Alt,
    AltShift
}

public class UserSettings
{
    public int JpegQuality { get; set; } = 90;
    public int WebpQuality { get; set; } = 85;
    public bool PlaySoundOnComplete { get; set; } = true;
    public bool ShowToastOnComplete { get; set; } = true;
    /// <summary>Saved next to the source file unless this folder is set.</summary>
    public string CustomOutputFolder { get; set; } = string.Empty;
    public bool GesturesEnabled { get; set; } = true;
    /// <summary>
    /// Has no initializer, so it defaults to Shift, the first enum member, while ToolModifier
    /// defaults to AltShift.
    /// </summary>
    public TriggerKeyOption FormatModifier { get; set; }
    public TriggerKeyOption ToolModifier { get; set; } = TriggerKeyOption.AltShift;
    
    /// <summary>
    /// The processor count is clamped into 2..6, so a 1-core machine gets 2 and a 16-core machine
    /// gets 6.
    /// </summary>
    public int MaxParallelism { get; set; } = Math.Clamp(Environment.ProcessorCount, 2, 6);

    /// <summary>
    /// Passed to ImageConverter.GetUniqueFilePath when a converter picks its output name.
    /// </summary>
    public bool OverwriteExisting { get; set; } = false;
    public bool OpenContainingFolderOnComplete { get; set; } = false;
    
    public Dictionary<string, List<string>> CustomFormatWheels { get; set; } = new();
    public Dictionary<string, List<string>> CustomToolWheels { get; set; } = new();

    public bool EnableGlobalHotkeys { get; set; } = true;
    public string PrintHotkey { get; set; } = "Alt+S";
    public string RecordHotkey { get; set; } = "Alt+R";
    public string OcrScreenHotkey { get; set; } = "Alt+T";
    public string ClipboardActionHotkey { get; set; } = "Alt+V";

    public bool CloseToTray { get; set; } = false;

    public int SettingsVersion { get; set; } = 0;

    /// <summary>Start TaldeBex with Windows.</summary>
    public bool StartWithWindows { get; set; } = false;
}
