using TaldeBex.Models;
using TaldeBex.Services;

namespace TaldeBex.Tests.Hotkeys;

public class HotkeyAndDragHookTests
{
    [Fact]
    public void ParseHotkey_ReadsSettingsValues_AndRefusesDesativadoOrABareKey()
    {
        Assert.Equal((true, false, true, 'S'), HotkeyAndDragHook.ParseHotkey("Ctrl+Shift+S"));
        // A hotkey needs a modifier, so the disabled value and a bare key both parse to null.
        Assert.Null(HotkeyAndDragHook.ParseHotkey("Desativado"));
        Assert.Null(HotkeyAndDragHook.ParseHotkey("S"));
    }

    [Fact]
    public void ResolveMode_NeedsTheExactChord()
    {
        var hook = new HotkeyAndDragHook { FormatTrigger = TriggerKeyOption.Shift, ToolTrigger = TriggerKeyOption.AltShift };
        // False picks the format wheel, true picks the tool wheel, and null means no trigger
        // matched.
        Assert.False(hook.ResolveMode(ctrl: false, alt: false, shift: true));
        Assert.True(hook.ResolveMode(ctrl: false, alt: true, shift: true));
        // An extra Ctrl is enough to miss the Shift trigger, because only an exact chord counts.
        Assert.Null(hook.ResolveMode(ctrl: true, alt: false, shift: true));
    }
}
