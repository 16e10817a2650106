using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TaldeBex.Services;

/// <summary>
/// Auto-atualização do .exe publicado: com licença paga, verifica periodicamente o servidor de
/// atualizações, baixa a versão nova, confere a assinatura do dono e só então avisa (UpdateReady).
/// Só um download verificado é instalado: a assinatura é conferida de novo antes de trocar o .exe.
/// </summary>
public sealed class UpdateService
{
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private int _checksStarted;

    public static UpdateService Instance { get; } = new();

    public event Action<PendingUpdate>? UpdateReady;

    internal static string UpdatesDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AuraDrop", "updates");

    private static string PackagePath => Path.Combine(UpdatesDir, "update.exe");
    private static string ManifestPath => Path.Combine(UpdatesDir, "update.json");

    /// <summary>
    /// Só o .exe único publicado (single-file: Assembly.Location vazio) se substitui sozinho;
    /// rodando pelo dotnet ou de uma pasta de build com DLLs soltas, não.
    /// </summary>
    public static bool IsSelfUpdatableBuild =>
        OperatingSystem.IsWindows()
        && string.IsNullOrEmpty(typeof(UpdateService).Assembly.Location)
        && Environment.ProcessPath?.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Apaga o .exe antigo que a troca deixou (ver InstallService.ReplaceExecutable).</summary>
    public static void CleanupAfterUpdate()
    {
        try
        {
            if (Environment.ProcessPath is not { } exe)
                return;
            bool replaced = false;
            foreach (string old in Directory.GetFiles(Path.GetDirectoryName(exe)!, Path.GetFileName(exe) + ".*.old"))
            {
                replaced = true;
                try
                {
                    File.Delete(old);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // O processo antigo ainda está saindo: fica para o próximo início.
                }
            }
            // A cópia instalada acabou de ser trocada: "Aplicativos e recursos" mostra a versão nova.
            if (replaced && InstallService.IsRunningFromInstallDir)
                InstallService.RegisterUninstallEntry(exe);
        }
        catch (Exception ex)
        {
            Debug.WriteLine("CleanupAfterUpdate: " + ex.Message);
        }
    }

    /// <summary>
    /// A atualização já baixada, se for mais nova que esta versão e o .exe conferir com a
    /// assinatura; senão descarta o que houver e devolve null.
    /// </summary>
    public PendingUpdate? TryGetVerifiedPendingUpdate()
    {
        if (!File.Exists(ManifestPath))
            return null;
        try
        {
            var update = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(ManifestPath), JsonOptions);
            if (update != null && IsNewerAndAuthentic(update, File.ReadAllBytes(PackagePath)))
                return update;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        DiscardPending();
        return null;
    }

    /// <summary>Troca o .exe em execução pelo baixado e o relança com --after-update. Null = sucesso.</summary>
    public string? InstallAndRelaunch(PendingUpdate update)
    {
        if (!IsSelfUpdatableBuild || Environment.ProcessPath is not { } exe)
            return "Esta cópia do Órbita Docs não se atualiza sozinha.";
        try
        {
            // Conferido de novo aqui: só os bytes que acabam de passar na assinatura são gravados.
            byte[] package = File.ReadAllBytes(PackagePath);
            if (!IsNewerAndAuthentic(update, package))
            {
                DiscardPending();
                return "A atualização baixada não passou na verificação de assinatura e foi descartada.";
            }
            InstallService.ReplaceExecutable(exe, package);
            DiscardPending();
            Process.Start(new ProcessStartInfo(exe, "--after-update")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe)!
            });
            return null;
        }
        catch (Exception ex)
        {
            return "Falha ao instalar a atualização: " + ex.Message;
        }
    }

    public void StartBackgroundChecks()
    {
        // Uma vez por processo, e só no build que consegue se substituir.
        if (!IsSelfUpdatableBuild || Interlocked.Exchange(ref _checksStarted, 1) == 1)
            return;

        _ = Task.Run(async () =>
        {
            await Task.Delay(FirstCheckDelay).ConfigureAwait(false);
            while (true)
            {
                UpdateCheckResult result;
                try
                {
                    result = await CheckAndDownloadAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Update check: " + ex.Message);
                    result = new UpdateCheckResult(UpdateCheckStatus.Failed);
                }

                if (result.Update != null)
                {
                    UpdateReady?.Invoke(result.Update);
                    return;
                }
                // Sem servidor nesta versão não há o que repetir; sem licença, sim (pode ser ativada).
                if (result.Status == UpdateCheckStatus.NoServer)
                    return;
                await Task.Delay(CheckInterval).ConfigureAwait(false);
            }
        });
    }

    internal async Task<UpdateCheckResult> CheckAndDownloadAsync()
    {
        // Só licença paga válida recebe atualizações (o certificado é reconferido a cada leitura).
        if (LicenseManager.Instance.CurrentState.Tier == LicenseTier.Free)
            return new UpdateCheckResult(UpdateCheckStatus.NotLicensed);
        string server = LicenseManager.Instance.GetUpdateServerUrl();
        if (server.Length == 0)
            return new UpdateCheckResult(UpdateCheckStatus.NoServer);

        string current = InstallService.CurrentVersion;
        var latest = await Http.GetFromJsonAsync<PendingUpdate>(
            $"{server}/update/latest?version={Uri.EscapeDataString(current)}", JsonOptions).ConfigureAwait(false);
        if (latest == null || !InstallService.IsNewer(latest.Version, current))
            return new UpdateCheckResult(UpdateCheckStatus.UpToDate);
        if (!Uri.TryCreate(latest.Url, UriKind.Absolute, out Uri? url) || url.Scheme != Uri.UriSchemeHttps)
            return new UpdateCheckResult(UpdateCheckStatus.Failed);

        byte[] package = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
        // Um download que não confere com a assinatura nem é guardado.
        if (!IsNewerAndAuthentic(latest, package))
            return new UpdateCheckResult(UpdateCheckStatus.Failed);

        Directory.CreateDirectory(UpdatesDir);
        await File.WriteAllBytesAsync(PackagePath, package).ConfigureAwait(false);
        await File.WriteAllTextAsync(ManifestPath, JsonSerializer.Serialize(latest, JsonOptions)).ConfigureAwait(false);
        return new UpdateCheckResult(UpdateCheckStatus.Downloaded, latest);
    }

    /// <summary>
    /// A assinatura cobre a versão e o SHA-256 do .exe: nem outro arquivo nem outra versão (por
    /// exemplo um downgrade rotulado como novo) passam.
    /// </summary>
    private static bool IsNewerAndAuthentic(PendingUpdate update, byte[] package)
    {
        if (!InstallService.IsNewer(update.Version, InstallService.CurrentVersion))
            return false;
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(update.Signature);
        }
        catch (FormatException)
        {
            return false;
        }
        string signed = $"AURADROP-UPDATE|{update.Version}|{Convert.ToHexString(SHA256.HashData(package))}";
        return LicenseManager.VerifyUpdateSignature(Encoding.UTF8.GetBytes(signed), signature);
    }

    private static void DiscardPending()
    {
        try
        {
            if (Directory.Exists(UpdatesDir))
                Directory.Delete(UpdatesDir, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
