namespace TaldeBex.Services;

/// <summary>Resultado de uma verificação de atualização; Update só vem com Downloaded.</summary>
public sealed record UpdateCheckResult(UpdateCheckStatus Status, PendingUpdate? Update = null);

/// <summary>
/// Versão nova anunciada pelo servidor (JSON de /update/latest) e, depois de baixada e conferida,
/// guardada ao lado do .exe baixado até ser instalada.
/// </summary>
public sealed class PendingUpdate
{
    public string Version { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>Endereço HTTPS do .exe novo.</summary>
    public string Url { get; set; } = "";
    /// <summary>ECDSA P-256 (P1363, base64) de "AURADROP-UPDATE|versão|SHA-256 do .exe em hex".</summary>
    public string Signature { get; set; } = "";
}
