namespace TaldeBex.Services;

/// <summary>
/// Free is the first member, so an unset tier reads as Free.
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
