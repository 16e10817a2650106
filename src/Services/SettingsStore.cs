using System.IO;
using System.Security;
using System.Text.Json;
using Microsoft.Win32;
using TaldeBex.Models;

namespace TaldeBex.Services;

/// <summary>
/// Configurações do usuário: um JSON na pasta de dados do usuário, ao lado do estado da licença
/// (%APPDATA%\AuraDrop). Arquivo ausente ou corrompido dá os valores padrão.
/// </summary>
public static class SettingsStore
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "AuraDrop";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    internal static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AuraDrop");

    internal static string SettingsPath => Path.Combine(DataDir, "settings.json");

    public static UserSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new UserSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new UserSettings();
    }

    public static void Save(UserSettings settings)
    {
        try
        {
            // Grava num temporário e troca: uma queda no meio nunca deixa um JSON pela metade.
            Directory.CreateDirectory(DataDir);
            string temp = SettingsPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, JsonOptions));
            File.Move(temp, SettingsPath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Chave Run do usuário atual: abre o .exe instalado (ou o atual, se não instalado) com --tray,
    /// que o App lê para iniciar escondido na bandeja.
    /// </summary>
    public static void ApplyStartWithWindows(bool enable)
    {
        try
        {
            using RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (!enable)
                run.DeleteValue(RunValueName, false);
            else if ((InstallService.IsInstalled ? InstallService.InstalledExePath : Environment.ProcessPath) is { } exe)
                run.SetValue(RunValueName, $"\"{exe}\" --tray");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
        }
    }
}
