using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TaldeBex.Services;

public sealed class InstallResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string? InstalledExe { get; set; }
}

/// <summary>
/// Instalação por usuário, sem administrador: copia o .exe em execução para
/// %LOCALAPPDATA%\Programs\AuraDrop, cria os atalhos pedidos e registra em "Aplicativos e
/// recursos" com "&lt;exe&gt; --uninstall". Licença e configurações ficam em %APPDATA%\AuraDrop e
/// sobrevivem à desinstalação.
/// </summary>
public static class InstallService
{
    private const string ExeName = "AuraDrop.exe";
    private const string DisplayName = "Órbita Docs";
    private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AuraDrop";
    private const string NeverAnswer = "never";

    public static string InstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "AuraDrop");

    internal static string InstalledExePath => Path.Combine(InstallDir, ExeName);

    public static bool IsInstalled => File.Exists(InstalledExePath);

    public static string? InstalledVersion => IsInstalled ? FileVersionInfo.GetVersionInfo(InstalledExePath).FileVersion : null;

    internal static string CurrentVersion => typeof(InstallService).Assembly.GetName().Version?.ToString() ?? "0";

    public static bool IsRunningFromInstallDir =>
        Environment.ProcessPath is { } exe
        && string.Equals(Path.GetDirectoryName(Path.GetFullPath(exe)), Path.GetFullPath(InstallDir), StringComparison.OrdinalIgnoreCase);

    // Resposta à oferta de instalar do .exe solto: "never", ou o caminho do .exe que ouviu "agora não".
    private static string PromptAnswerPath => Path.Combine(SettingsStore.DataDir, "install-prompt.txt");

    private static string[] ShortcutPaths =>
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), DisplayName + ".lnk"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), DisplayName + ".lnk")
    ];

    /// <summary>
    /// Nome de instalador: "Setup", "Install", "Instalar", "Instalador"… ("Uninstall" e
    /// "Desinstalar" não contam).
    /// </summary>
    public static bool IsSetupFileName(string? path) =>
        !string.IsNullOrEmpty(path)
        && Regex.IsMatch(Path.GetFileNameWithoutExtension(path), "setup|(?<!un|des)instal", RegexOptions.IgnoreCase);

    /// <summary>True quando a versão a é posterior a b. "1.2" e "1.2.0.0" são iguais; o que não se lê dá false.</summary>
    public static bool IsNewer(string a, string b) => ParseVersion(a) is { } x && ParseVersion(b) is { } y && x > y;

    private static Version? ParseVersion(string text)
    {
        // Sufixos como "-beta", "+build" ou " (texto)" são ignorados.
        string core = text.Trim().TrimStart('v', 'V').Split('-', '+', ' ')[0];
        if (!Version.TryParse(core.Contains('.') ? core : core + ".0", out Version? v))
            return null;
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }

    /// <summary>
    /// Oferece instalar ao .exe solto uma vez: não depois de "não perguntar mais", nem de novo ao
    /// mesmo arquivo que ouviu "agora não", nem quando já há versão igual ou mais nova instalada.
    /// </summary>
    public static bool ShouldOfferInstall()
    {
        if (Environment.ProcessPath is not { } exe || IsRunningFromInstallDir)
            return false;

        string answer = "";
        try
        {
            if (File.Exists(PromptAnswerPath))
                answer = File.ReadAllText(PromptAnswerPath).Trim();
        }
        catch (IOException)
        {
        }
        if (answer == NeverAnswer || string.Equals(answer, exe, StringComparison.OrdinalIgnoreCase))
            return false;

        return InstalledVersion is not { } installed || IsNewer(CurrentVersion, installed);
    }

    public static void RecordPromptAnswer(bool never)
    {
        try
        {
            Directory.CreateDirectory(SettingsStore.DataDir);
            File.WriteAllText(PromptAnswerPath, never ? NeverAnswer : Environment.ProcessPath ?? "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <param name="sourceExe">O .exe a instalar; null = o que está rodando.</param>
    public static InstallResult Install(string? sourceExe, bool desktopShortcut, bool startMenuShortcut, bool startWithWindows)
    {
        string? source = sourceExe ?? Environment.ProcessPath;
        if (source == null || !File.Exists(source))
            return new InstallResult { Message = "Não foi possível localizar o executável do Órbita Docs para instalar." };

        try
        {
            string exe = InstalledExePath;
            Directory.CreateDirectory(InstallDir);
            // Reinstalar a partir da cópia instalada só refaz atalhos e registro.
            if (!string.Equals(Path.GetFullPath(source), exe, StringComparison.OrdinalIgnoreCase))
                ReplaceExecutable(exe, File.ReadAllBytes(source));

            string[] shortcuts = ShortcutPaths;
            if (desktopShortcut)
                CreateShortcut(shortcuts[0], exe);
            if (startMenuShortcut)
                CreateShortcut(shortcuts[1], exe);

            RegisterUninstallEntry(exe);

            var settings = SettingsStore.Load();
            settings.StartWithWindows = startWithWindows;
            SettingsStore.Save(settings);
            SettingsStore.ApplyStartWithWindows(startWithWindows);

            return new InstallResult
            {
                Success = true,
                InstalledExe = exe,
                Message = $"Órbita Docs {FileVersionInfo.GetVersionInfo(exe).FileVersion} instalado em {InstallDir}."
            };
        }
        catch (Exception ex)
        {
            return new InstallResult { Message = "Falha ao instalar: " + ex.Message };
        }
    }

    /// <summary>
    /// Remove atalhos, partida automática, registro e a pasta de instalação. A licença fica sempre;
    /// removeUserData apaga só as configurações e a resposta à oferta de instalar.
    /// </summary>
    public static InstallResult Uninstall(bool removeUserData)
    {
        try
        {
            SettingsStore.ApplyStartWithWindows(false);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, false);
            string[] files = removeUserData ? [.. ShortcutPaths, SettingsStore.SettingsPath, PromptAnswerPath] : ShortcutPaths;
            foreach (string file in files)
            {
                if (File.Exists(file))
                    File.Delete(file);
            }
            if (Directory.Exists(UpdateService.UpdatesDir))
                Directory.Delete(UpdateService.UpdatesDir, true);

            if (IsRunningFromInstallDir)
            {
                // O .exe em execução não pode apagar a própria pasta: um cmd oculto a apaga
                // depois que este processo sai.
                Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping 127.0.0.1 -n 4 >nul & rmdir /s /q \"{InstallDir}\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
            }
            else if (Directory.Exists(InstallDir))
            {
                Directory.Delete(InstallDir, true);
            }

            return new InstallResult
            {
                Success = true,
                Message = removeUserData
                    ? "O Órbita Docs foi removido. Sua licença foi mantida."
                    : "O Órbita Docs foi removido. Sua licença e suas configurações foram mantidas."
            };
        }
        catch (Exception ex)
        {
            return new InstallResult { Message = "Falha ao desinstalar: " + ex.Message };
        }
    }

    /// <summary>
    /// O Windows não deixa sobrescrever um .exe em execução, mas deixa renomeá-lo: o atual vira
    /// "&lt;exe&gt;.&lt;ticks&gt;.old" (apagado no próximo início, ver UpdateService.CleanupAfterUpdate)
    /// e o novo toma o lugar.
    /// </summary>
    internal static void ReplaceExecutable(string target, byte[] content)
    {
        string temp = target + ".new";
        File.WriteAllBytes(temp, content);
        if (File.Exists(target))
            File.Move(target, $"{target}.{DateTime.UtcNow.Ticks}.old");
        File.Move(temp, target);
    }

    /// <summary>Entrada em "Aplicativos e recursos" (HKCU, sem administrador).</summary>
    internal static void RegisterUninstallEntry(string exe)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKeyPath);
        key.SetValue("DisplayName", DisplayName);
        key.SetValue("DisplayVersion", FileVersionInfo.GetVersionInfo(exe).FileVersion ?? CurrentVersion);
        key.SetValue("DisplayIcon", exe);
        key.SetValue("InstallLocation", InstallDir);
        key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
        key.SetValue("QuietUninstallString", $"\"{exe}\" --uninstall --silent");
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        key.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    private static void CreateShortcut(string lnkPath, string exe)
    {
        // Atalho .lnk pelo WScript.Shell (COM, presente em todo Windows).
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)!)!;
        dynamic link = shell.CreateShortcut(lnkPath);
        link.TargetPath = exe;
        link.WorkingDirectory = Path.GetDirectoryName(exe);
        link.IconLocation = exe + ",0";
        link.Description = DisplayName;
        link.Save();
    }
}
