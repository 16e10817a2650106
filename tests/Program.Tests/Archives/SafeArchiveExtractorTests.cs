using System.IO.Compression;
using TaldeBex.Services.Converters;

namespace TaldeBex.Tests.Archives;

public class SafeArchiveExtractorTests
{
    [Fact]
    public void ExtractZip_RefusesEntryThatEscapesTheTarget()
    {
        var dir = Directory.CreateTempSubdirectory("safezip").FullName;
        var zipPath = Path.Combine(dir, "evil.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            using var w = new StreamWriter(zip.CreateEntry("../escaped.txt").Open());
            w.Write("x");
        }

        var target = Path.Combine(dir, "out");
        Assert.Throws<InvalidDataException>(() => SafeArchiveExtractor.ExtractZip(zipPath, target));
        Assert.False(File.Exists(Path.Combine(dir, "escaped.txt")));
    }
}
