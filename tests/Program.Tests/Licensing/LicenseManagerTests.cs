using System.Security.Cryptography;
using System.Text;
using TaldeBex.Services;

namespace TaldeBex.Tests.Licensing;

// Only paths that never save: saving needs Windows DPAPI.
public class LicenseManagerTests
{
    /// <summary>
    /// This is base64url without padding: '=' is dropped and "+/" become "-_".
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void Offline_RefusesBlankAndMalformedCertificate()
    {
        Assert.False(LicenseManager.TryValidateKeyOffline("  ", out _));
        // Even on refusal, info is filled in with IsValidSignature false.
        Assert.False(LicenseManager.TryValidateKeyOffline("ADK1.%%%.###", out var info));
        Assert.False(info.IsValidSignature);
    }

    [Fact]
    public void Offline_RefusesCertificateSignedByUntrustedKey()
    {
        // The payload is bound to this machine's fingerprint, so only the signature can cause the
        // refusal.
        string payload = B64Url(Encoding.UTF8.GetBytes(
            $"{{\"v\":1,\"tier\":\"Individual\",\"key\":\"\",\"boundHwid\":\"{LicenseManager.GetHardwareFingerprint()}\"}}"));
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signature covers the ASCII bytes of the encoded payload text. It uses a freshly
        // generated P-256 key, not the one the manager accepts.
        byte[] signature = ecdsa.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256);

        Assert.False(LicenseManager.TryValidateKeyOffline($"ADK1.{payload}.{B64Url(signature)}", out var info));
        Assert.False(info.IsValidSignature);
        // A refused certificate falls back to the Free tier.
        Assert.Equal(LicenseTier.Free, info.Tier);
    }

    [Fact]
    public void Offline_RedemptionCodeIsNormalisedButGrantsNothing()
    {
        // Spaces and lower case are accepted and regrouped as 4-4-4 upper case. Offline validation
        // still returns false for a code.
        Assert.False(LicenseManager.TryValidateKeyOffline("abcd efgh-jk23", out var info));
        Assert.True(info.IsRedemptionCode);
        Assert.Equal("ABCD-EFGH-JK23", info.NormalizedKey);

        // O and 1 are outside the code alphabet.
        Assert.False(LicenseManager.TryValidateKeyOffline("ABCD-EFGH-JKO1", out info));
        // A code with characters outside the alphabet is not a redemption code at all.
        Assert.False(info.IsRedemptionCode);
    }

    [Fact]
    public async Task AuraKeyFile_RefusesMissingFileAndFileWithoutCertificate()
    {
        // The same path is tried first while missing, then holding only a code without a
        // certificate.
        string path = Path.Combine(Directory.CreateTempSubdirectory("aurakey").FullName, "lic.aurakey");
        var (missingOk, missingMsg, _) = await LicenseManager.Instance.ActivateFromAuraKeyFileAsync(path);
        Assert.False(missingOk);
        Assert.Contains("não foi encontrado", missingMsg);

        File.WriteAllText(path, "ABCD-EFGH-JK23");
        var (ok, msg, _) = await LicenseManager.Instance.ActivateFromAuraKeyFileAsync(path);
        Assert.False(ok);
        Assert.Contains("não contém um certificado", msg);
    }

    [Fact]
    public void ToolAccess_FreshFreeState_ProTrialsAndDailyLimit()
    {
        var manager = LicenseManager.Instance;
        // The state file points to an empty temp folder so the check sees a fresh free state. It
        // is reset in finally because Instance is shared by every test.
        manager.StateFilePathOverride = Path.Combine(Directory.CreateTempSubdirectory("licstate").FullName, "state.dat");
        try
        {
            // "editpdf" is counted against the Pro trial uses, and "jpg2png" against the daily
            // free limit.
            Assert.Equal(new ToolAccessInfo(true, false, LicenseManager.ProTrialUsesPerDay, LicenseManager.ProTrialUsesPerDay), manager.GetToolAccess("editpdf"));
            Assert.Equal(new ToolAccessInfo(false, false, LicenseManager.DailyFreeLimit, LicenseManager.DailyFreeLimit), manager.GetToolAccess("jpg2png"));
        }
        finally
        {
            manager.StateFilePathOverride = null;
        }
    }
}
