using TaldeBex.Models;
using TaldeBex.Services;

namespace TaldeBex.Tests.Conversions;

public class FileClassifierTests
{
    [Fact]
    public void Classify_UsesTheWholeSuffixAndIgnoresCase()
    {
        // Only a match on the whole double suffix makes "backup.TAR.GZ" an Archive. The upper-case
        // names show that matching ignores case.
        Assert.Equal(FileCategory.Archive, FileClassifier.Classify("backup.TAR.GZ"));
        Assert.Equal(FileCategory.Image, FileClassifier.Classify(@"C:\fotos\PHOTO.JPG"));
        Assert.Equal(FileCategory.Spreadsheet, FileClassifier.Classify("dados.csv"));
        // An unknown suffix falls back to Generic rather than failing.
        Assert.Equal(FileCategory.Generic, FileClassifier.Classify("setup.xyz"));
    }

    [Fact]
    public void GetSlices_BuildsTheFormatAndToolWheels()
    {
        var formats = FileClassifier.GetSlices("report.pdf", isToolMode: false);
        // The wheel is compared as a sequence, so the slice order is part of the contract.
        Assert.Equal(new[] { "docx", "pptx", "xlsx", "jpg", "png", "epub", "txt", "md" }, formats.Select(s => s.Id));
        Assert.All(formats, s => Assert.Equal(SliceType.FormatConversion, s.Type));
        Assert.Equal(".docx", formats[0].TargetExtension);

        // In tool mode two PDFs get the combining merge slice, and split is not offered.
        var tools = FileClassifier.GetSlices(new[] { "a.pdf", "b.pdf" }, isToolMode: true);
        Assert.Contains(tools, s => s.Id == "merge" && s.CombinesMultipleFiles);
        Assert.DoesNotContain(tools, s => s.Id == "split");
    }
}
