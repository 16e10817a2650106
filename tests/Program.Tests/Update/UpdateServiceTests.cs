/*
 * Tests UpdateService.Instance inside temp user folders, so no real update state or settings are
 * touched. A pending update whose signature does not verify must never be offered, and its folder
 * must be removed. A check without a paid licence must report NotLicensed before any server
 * contact.
 */
using TaldeBex.Services;
using TaldeBex.Tests.Settings;

namespace TaldeBex.Tests.Update;

public sealed class UpdateServiceTests : IDisposable
{
    private readonly TempUserFolders _folders = new();

    public void Dispose() => _folders.Dispose();

    [Fact]
    public void PendingUpdate_WithBadSignature_IsNeverOfferedAndIsDiscarded()
    {
        string dir = Path.Combine(_folders.Data, "AuraDrop", "updates");
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "update.exe"), [0x4D, 0x5A, 1, 2, 3]);
        File.WriteAllText(Path.Combine(dir, "update.json"),
            $"{{\"version\":\"99.0\",\"notes\":\"x\",\"signature\":\"{Convert.ToBase64String(new byte[64])}\"}}");

        Assert.Null(UpdateService.Instance.TryGetVerifiedPendingUpdate());
        // Rejection deletes the whole updates folder, not just its two files.
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public async Task Check_WithoutPaidLicence_StopsBeforeTheServer()
    {
        var result = await UpdateService.Instance.CheckAndDownloadAsync();

        Assert.Equal(UpdateCheckStatus.NotLicensed, result.Status);
    }
}
