/*
 * Checks SettingsStore saving and loading against temp folders from TempUserFolders, which
 * redirects the user config and data locations through environment variables and restores them on
 * Dispose. One test round-trips several fields and a custom wheel list; the other writes truncated
 * JSON and expects defaults back.
 */
using TaldeBex.Models;
using TaldeBex.Services;

namespace TaldeBex.Tests.Settings;

public sealed class SettingsStoreTests : IDisposable
{
    private readonly TempUserFolders _folders = new();

    public void Dispose() => _folders.Dispose();

    [Fact]
    public void Save_ThenLoad_RoundTripsInTheUserDataFolder()
    {
        var settings = new UserSettings { JpegQuality = 55, FormatModifier = TriggerKeyOption.Ctrl, StartWithWindows = true };
        settings.CustomFormatWheels["pdf"] = ["docx", "png"];

        SettingsStore.Save(settings);
        var loaded = SettingsStore.Load();

        Assert.True(File.Exists(Path.Combine(_folders.Config, "AuraDrop", "settings.json")));
        Assert.Equal(55, loaded.JpegQuality);
        Assert.Equal(TriggerKeyOption.Ctrl, loaded.FormatModifier);
        Assert.True(loaded.StartWithWindows);
        Assert.Equal(["docx", "png"], loaded.CustomFormatWheels["pdf"]);
    }

    [Fact]
    public void Load_CorruptFile_GivesDefaults()
    {
        Directory.CreateDirectory(Path.Combine(_folders.Config, "AuraDrop"));
        // The JSON lacks its closing brace, so it cannot be parsed. JpegQuality is compared with a
        // fresh UserSettings rather than a fixed number.
        File.WriteAllText(Path.Combine(_folders.Config, "AuraDrop", "settings.json"), "{ \"JpegQuality\": 5");

        Assert.Equal(new UserSettings().JpegQuality, SettingsStore.Load().JpegQuality);
    }
}
