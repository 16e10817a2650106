using TaldeBex.Services;
using TaldeBex.Tests.Settings;

namespace TaldeBex.Tests.Install;

public class InstallServiceTests
{
    [Fact]
    public void IsNewer_ComparesVersionsNumerically()
    {
        // Parts compare as numbers: 10 > 9, although "1.10" sorts before "1.9" as text.
        Assert.True(InstallService.IsNewer("1.10", "1.9"));
        // A leading "v" and a "-beta" tail do not stop the parse.
        Assert.True(InstallService.IsNewer("v2.0-beta", "1.9.9"));
        // Missing trailing parts count as zero, so equal versions are not newer.
        Assert.False(InstallService.IsNewer("1.2", "1.2.0.0"));
        Assert.False(InstallService.IsNewer("1.0", "1.1"));
        // A version that will not parse never counts as newer.
        Assert.False(InstallService.IsNewer("2.0", "?"));
    }

    [Fact]
    public void IsSetupFileName_KnowsInstallersButNotUninstallers()
    {
        // Forward-slash paths and accented names are accepted. Uninstaller names and null are
        // rejected.
        Assert.True(InstallService.IsSetupFileName("/downloads/OrbitaDocs-Setup.exe"));
        Assert.True(InstallService.IsSetupFileName("Instalador Órbita Docs.exe"));
        Assert.False(InstallService.IsSetupFileName("AuraDrop.exe"));
        Assert.False(InstallService.IsSetupFileName("Desinstalar.exe"));
        Assert.False(InstallService.IsSetupFileName(null));
    }

    public sealed class Offer : IDisposable
    {
        /// <summary>
        /// These folders live for one test and are disposed after it. The first assert needs a
        /// state with no answer recorded yet.
        /// </summary>
        private readonly TempUserFolders _folders = new();

        public void Dispose() => _folders.Dispose();

        [Fact]
        public void LooseExe_IsOfferedUntilTheUserAnswers()
        {
            Assert.True(InstallService.ShouldOfferInstall());

            // Any answer, even a refusal, ends the offer.
            InstallService.RecordPromptAnswer(false);

            Assert.False(InstallService.ShouldOfferInstall());
        }
    }
}
