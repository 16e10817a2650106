/*
 * Defines the serializable shapes for license data: the persisted license profile with its usage
 * and lockout counters, a corporate seat ledger, a subset of counters kept as an anchor payload, a
 * wrapper pairing a Base64 payload with an HMAC hex string, the signed certificate payload, and
 * the activation API's reply. The types hold only data. Apart from cloning the profile, no logic
 * lives here, so callers must fill, sign, check and parse them.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaldeBex.Services;

/// <summary>Serialized license profile.</summary>
public sealed class LicenseState
{
    /// <summary>
    /// Unlike the other string properties, this one has no initializer, so a freshly constructed
    /// state holds null here rather than an empty string.
    /// </summary>
    public string LicenseKey { get; set; }
    public string SignedCertificateToken { get; set; } = "";
    public LicenseTier Tier { get; set; }
    public string LicenseeName { get; set; } = "";
    public DateTime ActivatedAtUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public int CustomerBatchId { get; set; }
    /// <summary>
    /// Defaults to one seat, so a profile deserialized without this field still counts as a
    /// single-seat license.
    /// </summary>
    public int MaxSeats { get; set; } = 1;
    /// <summary>Hardware id registered on the corporate ledger.</summary>
    public string HardwareId { get; set; } = "";
    /// <summary>Shared folder path for the corporate ledger. Empty = not corporate.</summary>
    public string CorporateSeatLedgerFolder { get; set; } = "";
    /// <summary>Last-used API base URL for this license.</summary>
    public string ActivationApiUrl { get; set; } = "";
    /// <summary>Heartbeat token issued on activation.</summary>
    public string SeatToken { get; set; } = "";
    /// <summary>
    /// The day marker and the count are stored side by side, so the count can be tied to the day it
    /// was taken for.
    /// </summary>
    public int DailyOperationsDateYmd { get; set; }
    public int DailyOperationsUsed { get; set; }
    public long MaxObservedUtcTicks { get; set; }
    public int FailedActivationAttempts { get; set; }
    public long LockoutUntilUtcTicks { get; set; }
    /// <summary>Per-day trial use counts per Pro tool.</summary>
    public Dictionary<string, int> ProTrialUses { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public int ProTrialDateYmd { get; set; }
    public long LastServerCheckUtcTicks { get; set; }
    /// <summary>Persisted server-side activation notice.</summary>
    public string LicenseNotice { get; set; } = "";

    /// <summary>
    /// Copies every property into a new instance. The trial dictionary is rebuilt as a new
    /// case-insensitive map, so changes to the copy's counts leave the original untouched, and a
    /// null map becomes an empty one.
    /// </summary>
    internal LicenseState Clone() => new()
    {
        LicenseKey = LicenseKey,
        SignedCertificateToken = SignedCertificateToken,
        Tier = Tier,
        LicenseeName = LicenseeName,
        ActivatedAtUtc = ActivatedAtUtc,
        ExpiresUtc = ExpiresUtc,
        CustomerBatchId = CustomerBatchId,
        MaxSeats = MaxSeats,
        HardwareId = HardwareId,
        CorporateSeatLedgerFolder = CorporateSeatLedgerFolder,
        ActivationApiUrl = ActivationApiUrl,
        DailyOperationsDateYmd = DailyOperationsDateYmd,
        DailyOperationsUsed = DailyOperationsUsed,
        MaxObservedUtcTicks = MaxObservedUtcTicks,
        FailedActivationAttempts = FailedActivationAttempts,
        LockoutUntilUtcTicks = LockoutUntilUtcTicks,
        SeatToken = SeatToken,
        ProTrialDateYmd = ProTrialDateYmd,
        ProTrialUses = new Dictionary<string, int>(ProTrialUses ?? new(), StringComparer.OrdinalIgnoreCase),
        LastServerCheckUtcTicks = LastServerCheckUtcTicks,
        LicenseNotice = LicenseNotice
    };
}

/// <summary>
/// RequiredTier is carried alongside RequiresUpgrade, so a denial can name the tier the caller
/// would need.
/// </summary>
public sealed record LicenseCheckResult(bool Allowed, string Reason, bool RequiresUpgrade, LicenseTier RequiredTier);

/// <summary>Per-day trial usage summary for a Pro tool (used by the UI).</summary>
public sealed record ToolAccessInfo(bool IsProTool, bool Unlocked, int Remaining, int Limit);

internal sealed class CorporateSeatEntry
{
    public string HardwareId { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public DateTime ActivatedAtUtc { get; set; }
}

/// <summary>
/// Bundles the seat list with the batch, seat limit, key hash and a hex signature, so the whole
/// ledger can be written and read as one JSON document.
/// </summary>
internal sealed class CorporateLedgerEnvelope
{
    public int Version { get; set; } = 2;
    public int BatchId { get; set; }
    public int MaxSeats { get; set; }
    public string KeyHash { get; set; } = string.Empty;
    public DateTime UpdatedAtUtc { get; set; }
    public List<CorporateSeatEntry> Seats { get; set; } = new();
    public string SignatureHex { get; set; } = string.Empty;
}

/// <summary>
/// Repeats the counter and lockout fields of LicenseState, so these values can be stored and
/// compared apart from the profile.
/// </summary>
internal sealed class SecurityAnchorPayload
{
    public int DailyOperationsDateYmd { get; set; }
    public int DailyOperationsUsed { get; set; }
    public long MaxObservedUtcTicks { get; set; }
    public int FailedActivationAttempts { get; set; }
    public long LockoutUntilUtcTicks { get; set; }
    public int ProTrialDateYmd { get; set; }
    /// <summary>
    /// This has no initializer, unlike LicenseState's copy, so it stays null when the JSON omits
    /// it.
    /// </summary>
    public Dictionary<string, int> ProTrialUses { get; set; }
}

internal sealed class ProtectedStateEnvelope
{
    public int Version { get; set; } = 2;
    public string PayloadB64 { get; set; } = string.Empty;
    public string HmacHex { get; set; } = string.Empty;
}

/// <summary>
/// The attributes bind each property to a short camelCase JSON key. The three date fields stay
/// strings, so any parsing is left to the reader.
/// </summary>
internal sealed class AuraKeyCertPayload
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("tier")]
    public string Tier { get; set; } = string.Empty;

    [JsonPropertyName("maxSeats")]
    public int MaxSeats { get; set; }

    [JsonPropertyName("batchId")]
    public int BatchId { get; set; }

    [JsonPropertyName("licensee")]
    public string Licensee { get; set; }

    [JsonPropertyName("boundHwid")]
    public string BoundHwid { get; set; }

    [JsonPropertyName("expiresUtc")]
    public string ExpiresUtc { get; set; }

    [JsonPropertyName("issuedUtc")]
    public string IssuedUtc { get; set; }

    [JsonPropertyName("leaseUtc")]
    public string LeaseUtc { get; set; }

    [JsonPropertyName("v")]
    public int Version { get; set; }
}

/// <summary>
/// The attributes bind the API's lowercase JSON keys. The reference-typed fields are left null when
/// the reply omits them.
/// </summary>
internal sealed class ApiActivationResponse
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("message")] public string Message { get; set; }
    [JsonPropertyName("error")] public string Error { get; set; }
    [JsonPropertyName("signedCertificate")] public string SignedCertificate { get; set; }
    [JsonPropertyName("seatToken")] public string SeatToken { get; set; }
    [JsonPropertyName("code")] public string Code { get; set; }
}
