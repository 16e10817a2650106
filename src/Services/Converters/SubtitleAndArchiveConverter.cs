/*
 * Converts subtitles between SRT, VTT and plain text, and compresses, extracts or repacks ZIP, TAR
 * and gzip archives. ConvertAsync runs on a worker thread, resolves the output folder and the
 * file's category, then picks one path. The zip slice compresses the input or repacks a non-ZIP
 * archive, and the extract slice unpacks into a new folder. Other archives are repacked to the
 * target extension, and subtitles are rewritten as text. Every path returns a ConversionResult,
 * and an exception thrown inside ConvertAsync's try becomes a failed result. Output names come
 * from ImageConverter.GetUniqueFilePath, which receives the overwrite setting.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using TaldeBex.Models;

namespace TaldeBex.Services.Converters;

public class SubtitleAndArchiveConverter : IFileConverter
{
    /// <summary>
    /// Decides by category alone and ignores the extension. A Generic file therefore reaches
    /// ConvertAsync too, where any slice except zip or extract ends in the not-supported error.
    /// </summary>
    public bool CanHandle(string extension, FileCategory category)
    {
        return category is FileCategory.Subtitle or FileCategory.Archive or FileCategory.Generic;
    }

    public async Task<ConversionResult> ConvertAsync(string sourcePath, WheelSlice targetSlice, UserSettings settings)
    {
        return await Task.Run(() =>
        {
            var sw = Stopwatch.StartNew();
            // Zero when the path is not an existing file, such as a folder, and SizeSummary then
            // returns empty.
            long originalSize = File.Exists(sourcePath) ? new FileInfo(sourcePath).Length : 0;

            try
            {
                string dir = ImageConverter.ResolveOutputDir(sourcePath, settings);
                FileCategory cat = FileClassifier.Classify(sourcePath);

                // The zip slice is recognised by its Id or its target extension. A non-ZIP archive
                // such as data.tar.gz is repacked so its contents go into the ZIP. Anything else,
                // including a .zip or a plain file, becomes a one-entry ZIP through
                // CompressFilesToZip, which times itself.
                if (targetSlice.Id.Equals("zip", StringComparison.OrdinalIgnoreCase) || 
                    targetSlice.TargetExtension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    if (cat == FileCategory.Archive && !sourcePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        return RepackArchive(sourcePath, ".zip", dir, originalSize, sw, settings);
                    }
                    return CompressFilesToZip(new[] { sourcePath }, settings);
                }

                // Checked before the category tests, so extraction runs whatever FileClassifier
                // reports.
                if (targetSlice.Id.Equals("extract", StringComparison.OrdinalIgnoreCase))
                {
                    return ExtractArchive(sourcePath, dir, originalSize, sw);
                }

                if (cat == FileCategory.Archive)
                {
                    // The target extension is lower-cased because RepackArchive compares it
                    // exactly, so ".TAR" still matches ".tar".
                    return RepackArchive(sourcePath, targetSlice.TargetExtension.ToLowerInvariant(), dir, originalSize, sw, settings);
                }

                if (cat == FileCategory.Subtitle)
                {
                    return ConvertSubtitle(sourcePath, targetSlice.TargetExtension.ToLowerInvariant(), dir, originalSize, sw, settings);
                }

                // Reached by files that are neither archives nor subtitles when the slice is not
                // zip or extract. The catch below turns this into a failed result.
                throw new NotSupportedException($"Operação '{targetSlice.Label}' não suportada para este arquivo.");
            }
            catch (Exception ex)
            {
                sw.Stop();
                return new ConversionResult
                {
                    Success = false,
                    SourcePath = sourcePath,
                    ErrorMessage = ex.Message,
                    Duration = sw.Elapsed,
                    Message = $"Falha: {ex.Message}"
                };
            }
        });
    }

    /// <summary>Compress a batch of files/folders into one consolidated ZIP archive.</summary>
    public static ConversionResult CompressFilesToZip(IReadOnlyList<string> paths, UserSettings settings)
    {
        var sw = Stopwatch.StartNew();
        long totalSize = 0;

        try
        {
            // The first path sets both the output folder and the base name. Three inputs starting
            // with notes.txt give notes_archive_3.zip, while a single input keeps its own name.
            string firstPath = paths[0];
            string dir = ImageConverter.ResolveOutputDir(firstPath, settings);
            
            string baseName = paths.Count == 1 
                ? Path.GetFileNameWithoutExtension(firstPath) 
                : $"{Path.GetFileNameWithoutExtension(firstPath)}_archive_{paths.Count}";

            string outputPath = ImageConverter.GetUniqueFilePath(dir, baseName, ".zip", settings.OverwriteExisting);

            // If GetUniqueFilePath returns a path that already exists, that file is removed before
            // the new archive is created there.
            if (File.Exists(outputPath))
            {
                File.Delete(outputPath);
            }

            using (var fs = File.Create(outputPath))
            using (var archive = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // Paths that are neither an existing file nor an existing folder add nothing to
                // the archive or to totalSize.
                foreach (var path in paths)
                {
                    if (File.Exists(path))
                    {
                        // totalSize sums the uncompressed input bytes, so SizeSummary compares the
                        // whole input against the finished ZIP.
                        totalSize += new FileInfo(path).Length;
                        archive.CreateEntryFromFile(path, Path.GetFileName(path), CompressionLevel.Optimal);
                    }
                    else if (Directory.Exists(path))
                    {
                        // Trailing separators are trimmed first because GetFileName returns empty
                        // for a path like C:\photos\; trimmed, it gives "photos", and the folder's
                        // files are stored under photos/.
                        string folderRoot = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                        {
                            totalSize += new FileInfo(file).Length;
                            string relativePath = Path.GetRelativePath(path, file);
                            // Backslashes become forward slashes, the separator used in ZIP entry
                            // names.
                            string entryName = Path.Combine(folderRoot, relativePath).Replace('\\', '/');
                            archive.CreateEntryFromFile(file, entryName, CompressionLevel.Optimal);
                        }
                    }
                }
            }

            // The output size is read only after both using blocks have disposed the archive and
            // the stream, so the ZIP's closing directory is on disk.
            sw.Stop();
            return new ConversionResult
            {
                Success = true,
                SourcePath = firstPath,
                OutputPath = outputPath,
                OriginalSizeBytes = totalSize,
                OutputSizeBytes = new FileInfo(outputPath).Length,
                Duration = sw.Elapsed,
                BatchCount = paths.Count,
                Message = $"Compactado em {Path.GetFileName(outputPath)}"
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new ConversionResult
            {
                Success = false,
                SourcePath = paths[0],
                ErrorMessage = ex.Message,
                Duration = sw.Elapsed,
                Message = $"Falha ao criar ZIP: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Unpacks into a new folder beside the output, named after the archive without its extension.
    /// If that folder exists, a counter is added, as in photos, photos (1), photos (2).
    /// </summary>
    private static ConversionResult ExtractArchive(string archivePath, string parentDir, long origSize, Stopwatch sw)
    {
        string archiveBase = StripArchiveExtension(archivePath);
        string extractDir = Path.Combine(parentDir, archiveBase);
        int suffix = 1;
        while (Directory.Exists(extractDir))
        {
            extractDir = Path.Combine(parentDir, $"{archiveBase} ({suffix++})");
        }

        Directory.CreateDirectory(extractDir);

        // .tar.gz and .tgz are tested before the bare .gz case, so a compressed tarball is
        // unpacked as a tar and not just decompressed into one file.
        string lower = archivePath.ToLowerInvariant();
        try
        {
            if (lower.EndsWith(".zip"))
            {
                SafeArchiveExtractor.ExtractZip(archivePath, extractDir);
            }
            else if (lower.EndsWith(".tar.gz") || lower.EndsWith(".tgz"))
            {
                SafeArchiveExtractor.ExtractTarGz(archivePath, extractDir);
            }
            else if (lower.EndsWith(".tar"))
            {
                SafeArchiveExtractor.ExtractTarFile(archivePath, extractDir);
            }
            else if (lower.EndsWith(".gz"))
            {
                // Plain .gz file: decompress the single file
                SafeArchiveExtractor.DecompressGzipFile(archivePath, Path.Combine(extractDir, archiveBase));
            }
        }
        catch
        {
            // If extraction fails, the partly filled folder is removed on a best-effort basis and
            // the exception is rethrown for ConvertAsync to report.
            try { Directory.Delete(extractDir, true); } catch { }
            throw;
        }

        sw.Stop();
        // A folder has no single length, so the archive size is reported on both sides and
        // SizeSummary shows "0%".
        return new ConversionResult
        {
            Success = true,
            SourcePath = archivePath,
            OutputPath = extractDir,
            OriginalSizeBytes = origSize,
            OutputSizeBytes = origSize,
            Duration = sw.Elapsed,
            Message = $"Extraído para a pasta {Path.GetFileName(extractDir)}"
        };
    }

    private static ConversionResult RepackArchive(string archivePath, string targetExt, string dir, long origSize, Stopwatch sw, UserSettings settings)
    {
        // A GUID-named folder under the temp path keeps parallel repacks from sharing a staging
        // area.
        string tempExtractDir = Path.Combine(Path.GetTempPath(), $"taldebex_arc_{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempExtractDir);

        try
        {
            string lower = archivePath.ToLowerInvariant();
            if (lower.EndsWith(".zip"))
            {
                SafeArchiveExtractor.ExtractZip(archivePath, tempExtractDir);
            }
            else if (lower.EndsWith(".tar.gz") || lower.EndsWith(".tgz"))
            {
                SafeArchiveExtractor.ExtractTarGz(archivePath, tempExtractDir);
            }
            else if (lower.EndsWith(".tar"))
            {
                SafeArchiveExtractor.ExtractTarFile(archivePath, tempExtractDir);
            }
            else if (lower.EndsWith(".gz"))
            {
                // A plain .gz holds one stream, which is written as a single file named after the
                // archive without its extension.
                SafeArchiveExtractor.DecompressGzipFile(archivePath, Path.Combine(tempExtractDir, StripArchiveExtension(archivePath)));
            }

            // StripArchiveExtension drops the whole double extension, so data.tar.gz repacked to
            // ZIP becomes data.zip and not data.tar.zip.
            string baseName = StripArchiveExtension(archivePath);
            string outputPath = ImageConverter.GetUniqueFilePath(dir, baseName, targetExt, settings.OverwriteExisting);
            if (File.Exists(outputPath)) File.Delete(outputPath);

            if (targetExt == ".zip")
            {
                // includeBaseDirectory false puts the extracted items at the archive root instead
                // of under the temp folder's name.
                ZipFile.CreateFromDirectory(tempExtractDir, outputPath, CompressionLevel.Optimal, false);
            }
            else if (targetExt == ".tar")
            {
                TarFile.CreateFromDirectory(tempExtractDir, outputPath, includeBaseDirectory: false);
            }
            else if (targetExt == ".tar.gz" || targetExt == ".tgz")
            {
                // The using declarations dispose the gzip stream, then the file, when this block
                // ends, so the gzip trailer is flushed before FileInfo reads the size below.
                using var outFs = File.Create(outputPath);
                using var gzStream = new GZipStream(outFs, CompressionLevel.Optimal);
                TarFile.CreateFromDirectory(tempExtractDir, gzStream, includeBaseDirectory: false);
            }

            sw.Stop();
            return new ConversionResult
            {
                Success = true,
                SourcePath = archivePath,
                OutputPath = outputPath,
                OriginalSizeBytes = origSize,
                OutputSizeBytes = new FileInfo(outputPath).Length,
                Duration = sw.Elapsed,
                Message = $"Arquivo convertido para {Path.GetFileName(outputPath)}"
            };
        }
        finally
        {
            // The staging folder is removed whether the repack succeeds or throws, and errors
            // during cleanup are ignored.
            try { Directory.Delete(tempExtractDir, true); } catch { }
        }
    }

    private static ConversionResult ConvertSubtitle(string sourcePath, string targetExt, string dir, long origSize, Stopwatch sw, UserSettings settings)
    {
        string text = File.ReadAllText(sourcePath, Encoding.UTF8);
        string baseName = Path.GetFileNameWithoutExtension(sourcePath);
        string outputPath = ImageConverter.GetUniqueFilePath(dir, baseName, targetExt, settings.OverwriteExisting);

        if (targetExt == ".vtt")
        {
            // SRT puts a comma before the milliseconds and VTT a dot, so 00:01:02,500 becomes
            // 00:01:02.500.
            string converted = Regex.Replace(text, @"(\d{2}:\d{2}:\d{2}),(\d{3})", "$1.$2");
            // The WEBVTT header is added only if the text does not already start with it after
            // leading whitespace.
            if (!converted.TrimStart().StartsWith("WEBVTT", StringComparison.OrdinalIgnoreCase))
            {
                converted = "WEBVTT\n\n" + converted.TrimStart();
            }
            File.WriteAllText(outputPath, converted, Encoding.UTF8);
        }
        else if (targetExt == ".srt")
        {
            // Without Multiline, ^ matches only at the very start, so only a leading header line
            // and the line breaks after it are removed.
            string converted = Regex.Replace(text, @"^WEBVTT[^\r\n]*[\r\n]+", "", RegexOptions.IgnoreCase);
            // Reverses the VTT form, so 00:01:02.500 becomes 00:01:02,500.
            converted = Regex.Replace(converted, @"(\d{2}:\d{2}:\d{2})\.(\d{3})", "$1,$2");
            File.WriteAllText(outputPath, converted.TrimStart(), Encoding.UTF8);
        }
        else
        {
            // SRT/VTT to TXT
            var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            var sb = new StringBuilder();
            foreach (var line in lines)
            {
                // Only cue text is kept. Blank lines, the WEBVTT header, cue numbers and timing
                // lines containing --> are skipped, and any line that parses as an int counts as a
                // cue number.
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;
                if (trimmed.Equals("WEBVTT", StringComparison.OrdinalIgnoreCase)) continue;
                if (int.TryParse(trimmed, out _)) continue;
                if (trimmed.Contains("-->")) continue;

                // Tags are stripped from the kept lines, so "<i>Hi</i>" becomes "Hi".
                sb.AppendLine(Regex.Replace(trimmed, "<[^>]+>", ""));
            }
            File.WriteAllText(outputPath, sb.ToString(), Encoding.UTF8);
        }

        sw.Stop();
        return new ConversionResult
        {
            Success = true,
            SourcePath = sourcePath,
            OutputPath = outputPath,
            OriginalSizeBytes = origSize,
            OutputSizeBytes = new FileInfo(outputPath).Length,
            Duration = sw.Elapsed,
            Message = $"Legenda convertida para {Path.GetFileName(outputPath)}"
        };
    }

    /// <summary>
    /// Removes the two-part extensions as a whole: archive.tar.gz becomes archive and backup.tgz
    /// becomes backup. Other names lose only their last extension, so notes.zip becomes notes.
    /// </summary>
    private static string StripArchiveExtension(string path)
    {
        string name = Path.GetFileName(path);
        if (name.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase)) return name[..^7];
        if (name.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase)) return name[..^4];
        return Path.GetFileNameWithoutExtension(name);
    }
}
