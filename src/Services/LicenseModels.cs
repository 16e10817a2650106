/*
 * Defines the license tiers, the outcomes of an update check, and a flat record of the flags,
 * dates and values taken from a license key.
 */
namespace TaldeBex.Services;

/// <summary>
/// Free is member 0, so it is the value of any LicenseTier left unset, such as Tier on a new
/// DecodedLicenseInfo.
/// </summary>
public enum LicenseTier
{
    Free,
    Individual,
    Business25,
    Business50,
    Business100,
    EnterpriseUnlimited,
}

public enum UpdateCheckStatus
{
    NotLicensed,
    NoServer,
    UpToDate,
    Downloaded,
    Failed,
}

/// <summary>
/// What offline validation learnt of a key: a signed ADK1 certificate or a redemption code.
/// </summary>
public sealed class DecodedLicenseInfo
{
    public string NormalizedKey { get; set; } = "";
    public string SignedCertificateToken { get; set; } = "";
    public string LicenseeFromCert { get; set; } = "";
    public string BoundHardwareId { get; set; } = "";
    public string TierDisplayName { get; set; } = "";
    public bool IsSignedCertificate { get; set; }
    public bool IsRedemptionCode { get; set; }
    public bool IsLifetime { get; set; }
    public bool IsValidSignature { get; set; }
    public bool IsExpired { get; set; }
    public bool IsRevoked { get; set; }
    public bool IsHardwareMismatch { get; set; }
    public bool IsUnbound { get; set; }
    public bool IsLeaseExpired { get; set; }
    public LicenseTier Tier { get; set; }
    public int MaxSeats { get; set; }
    public int CustomerBatchId { get; set; }
    /// <summary>
    /// Nullable, so a date that was never set stays null instead of DateTime.MinValue.
    /// </summary>
    public DateTime? ExpiresUtc { get; set; }
    public DateTime? LeaseUntilUtc { get; set; }
}
