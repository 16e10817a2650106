/*
 * Converts audio and video files and runs single-file audio and video tools, reporting most
 * failures as a ConversionResult rather than an exception. ConvertAsync picks a path from the
 * target slice. Tool slices go to the audio or video tool switch, GIF output is built from frame
 * thumbnails, and AIFF is read and written locally. Everything else goes to
 * TranscodeMediaFileAsync, which uses FFmpeg for a few container formats and the Windows
 * MediaTranscoder otherwise. Most audio tools share one pipeline: DecodeAudioToPcmAsync turns the
 * input into interleaved 16-bit samples in a PcmWave, a pure helper edits them, and WriteWav16
 * writes the result, with temporary WAV files bridging the transcoder and the PCM readers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Media.Transcoding;
using Windows.Media.MediaProperties;
using Windows.Storage;
using TaldeBex.Models;

namespace TaldeBex.Services.Converters
{
    /// <summary>
    /// Accepts every file classified as Audio or Video and keeps no fields, so calls on one
    /// instance share no state; the PCM, WAV, AIFF and transcoding helpers are public or private
    /// statics that other code can also call directly.
    /// </summary>
    public class MediaConverter : IFileConverter
    {
        /// <summary>
        /// The decision rests on the category alone and the extension argument is not consulted, so
        /// a target the transcoder cannot write is still accepted here and only surfaces later as a
        /// failed result from ConvertAsync.
        /// </summary>
        public bool CanHandle(string extension, FileCategory category)
        {
            return category == FileCategory.Audio || category == FileCategory.Video;
        }

        /// <summary>
        /// Routes one source file to a tool, GIF, AIFF or transcoder path by the slice and the
        /// classified category, then builds the result from the output file's size and the elapsed
        /// time; any exception inside the try becomes a result with Success false and the exception
        /// text.
        /// </summary>
        public async Task<ConversionResult> ConvertAsync(string sourcePath, WheelSlice targetSlice, UserSettings settings)
        {
            // The same stopwatch is handed to the tool methods, which stop it themselves before
            // building their results, so the reported duration covers the whole conversion.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Read before the try block, so a missing or unreadable source throws to the caller
            // instead of becoming a failed ConversionResult.
            long origSize = new FileInfo(sourcePath).Length;
            // The category is recomputed from the path here; it decides between audio and video
            // tools and whether a GIF target takes the frame-thumbnail route.
            var category = FileClassifier.Classify(sourcePath);

            try
            {
                string outDir = ImageConverter.ResolveOutputDir(sourcePath, settings);
                string baseName = Path.GetFileNameWithoutExtension(sourcePath);

                if (targetSlice.Type == SliceType.Tool)
                {
                    // Anything not classified as Audio is sent to the video tool switch, which
                    // throws NotSupportedException for unknown tool ids; that exception is caught
                    // below and reported as a failure.
                    return category == FileCategory.Audio
                        ? await ExecuteAudioToolAsync(sourcePath, targetSlice.Id, outDir, baseName, origSize, sw, settings)
                        : await ExecuteVideoToolAsync(sourcePath, targetSlice.Id, outDir, baseName, origSize, sw, settings);
                }

                // Normalizes the slice's extension to a lower-case form with a leading dot, for
                // example "MP3" becomes ".mp3" and ".WAV" becomes ".wav", so the comparisons below
                // and in TranscodeMediaFileAsync match.
                string targetExt = targetSlice.TargetExtension.StartsWith(".")
                    ? targetSlice.TargetExtension.ToLowerInvariant()
                    : "." + targetSlice.TargetExtension.ToLowerInvariant();

                // The helper is given the OverwriteExisting setting, so this path either reuses
                // the base name or is chosen to avoid an existing file; every branch below writes
                // to exactly this path.
                string outputPath = ImageConverter.GetUniqueFilePath(outDir, baseName, targetExt, settings.OverwriteExisting);

                // Only video sources become animated GIFs; an audio file with a .gif target falls
                // through to TranscodeMediaFileAsync and fails there as an unsupported format.
                if (category == FileCategory.Video && targetExt == ".gif")
                {
                    await ConvertVideoToAnimatedGifAsync(sourcePath, outputPath);
                }
                else if (targetExt is ".aiff" or ".aif")
                {
                    // AIFF output is written by the local writer from decoded PCM, so any readable
                    // input works: an MP3, for example, is transcoded to a temporary WAV, read
                    // into 16-bit samples, then written as big-endian AIFF.
                    var pcm = await DecodeAudioToPcmAsync(sourcePath);
                    await Task.Run(() => WriteAiff16(pcm, outputPath));
                }
                else
                {
                    // An AIFF source is first re-wrapped as a 16-bit WAV by the local reader and
                    // writer, and that WAV, not the original file, is what the copy or transcoder
                    // receives.
                    if (Path.GetExtension(sourcePath).ToLowerInvariant() is ".aiff" or ".aif")
                    {
                        // A fresh GUID in the temporary name keeps parallel conversions from
                        // writing the same temporary file.
                        string tempWav = Path.Combine(Path.GetTempPath(), $"auradrop_aiff_{Guid.NewGuid():N}.wav");
                        try
                        {
                            var pcm = await Task.Run(() => ReadAiff16(sourcePath));
                            await Task.Run(() => WriteWav16(pcm, tempWav));

                            if (targetExt == ".wav")
                            {
                                // For a WAV target the re-wrapped file already is the output, so
                                // it is copied over the chosen path with overwrite enabled instead
                                // of being transcoded again.
                                File.Copy(tempWav, outputPath, true);
                            }
                            else
                            {
                                await TranscodeMediaFileAsync(tempWav, outputPath, targetExt, VideoEncodingQuality.HD720p, AudioEncodingQuality.High);
                            }
                        }
                        finally
                        {
                            // A failure to delete the temporary file is swallowed so it cannot
                            // replace the conversion's own result or exception.
                            try
                            {
                                if (File.Exists(tempWav))
                                {
                                    File.Delete(tempWav);
                                }
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        // All remaining sources and targets go through the shared transcoder with
                        // 720p video and high audio quality; formats outside its list throw
                        // NotSupportedException, which the catch below turns into a failed result.
                        await TranscodeMediaFileAsync(sourcePath, outputPath, targetExt, VideoEncodingQuality.HD720p, AudioEncodingQuality.High);
                    }
                }

                sw.Stop();
                // OutputSizeBytes reads the file back from disk, so every branch above must have
                // created the output file before this point.
                return new ConversionResult
                {
                    Success = true,
                    SourcePath = sourcePath,
                    OutputPath = outputPath,
                    OriginalSizeBytes = origSize,
                    OutputSizeBytes = new FileInfo(outputPath).Length,
                    Duration = sw.Elapsed,
                    Message = $"Mídia convertida para {Path.GetFileName(outputPath)}"
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                // The failure result carries no output path or sizes; the exception text is placed
                // both in ErrorMessage and in the user-facing message.
                return new ConversionResult
                {
                    Success = false,
                    SourcePath = sourcePath,
                    ErrorMessage = ex.Message,
                    Duration = sw.Elapsed,
                    Message = $"Falha na mídia: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Holds decoded audio as interleaved 16-bit samples, frame by frame, so Samples.Length is
        /// frames times Channels; for stereo the order is L0, R0, L1, R1 and so on.
        /// </summary>
        public sealed class PcmWave
        {
            public short[] Samples { get; init; } = Array.Empty<short>();
            public int SampleRate { get; init; }
            public short Channels { get; init; }
            /// <summary>
            /// Divides the sample count by samples per second; 88200 samples at 44100 Hz stereo
            /// give 1.0 s. The Max(1, ...) keeps a zero rate or channel count from dividing by
            /// zero.
            /// </summary>
            public double DurationSeconds => (double)Samples.Length / Math.Max(1, SampleRate * Channels);
        }

        /// <summary>
        /// Returns a duration in seconds by the cheapest source available for the format: WAV and
        /// AIFF are fully decoded by the local readers, video uses the editing clip's duration, and
        /// other audio uses the file's music properties.
        /// </summary>
        public static async Task<double> GetMediaDurationSecondsAsync(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".wav")
            {
                // The whole file is read into memory just to count samples, so the cost grows with
                // the file's length.
                var pcm = await Task.Run(() => ReadWav16(path));
                return pcm.DurationSeconds;
            }
            if (ext is ".aiff" or ".aif")
            {
                var pcm = await Task.Run(() => ReadAiff16(path));
                return pcm.DurationSeconds;
            }

            // StorageFile lookups need an absolute path, so relative paths are expanded first.
            var storageFile = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
            if (FileClassifier.Classify(path) == FileCategory.Video)
            {
                var clip = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(storageFile);
                return clip.OriginalDuration.TotalSeconds;
            }

            var props = await storageFile.Properties.GetMusicPropertiesAsync();
            // When the music properties report no duration, 10 seconds is returned instead of
            // zero.
            return props.Duration.TotalSeconds > 0 ? props.Duration.TotalSeconds : 10;
        }

        /// <summary>
        /// Transcodes one file to the format named by targetExt, with optional trim and audio
        /// removal; FFmpeg is used only for the four container formats it checks for, and the
        /// Windows transcoder for everything else.
        /// </summary>
        public static async Task TranscodeMediaFileAsync(
            string sourcePath,
            string outputPath,
            string targetExt,
            VideoEncodingQuality videoQuality,
            AudioEncodingQuality audioQuality,
            TimeSpan? trimStart = null,
            TimeSpan? trimEnd = null,
            bool muteAudio = false)
        {
            string? ffmpegExe = FindFfmpegExecutable();
            // The "is ... or ..." pattern applies to targetExt alone, so this branch needs both an
            // FFmpeg executable and one of the four extensions; on this path the quality arguments
            // are not used.
            if (ffmpegExe != null && targetExt is ".mkv" or ".webm" or ".ogg" or ".opus")
            {
                await RunFfmpegAsync(ffmpegExe, sourcePath, outputPath, trimStart, trimEnd, muteAudio);
                return;
            }

            // Maps the extension to a built-in Windows encoding profile; ".aac" gets the same M4A
            // profile as ".m4a". Video quality matters only for the three video profiles and audio
            // quality only for the audio ones.
            MediaEncodingProfile profile = targetExt switch
            {
                ".mp4" => MediaEncodingProfile.CreateMp4(videoQuality),
                ".wmv" => MediaEncodingProfile.CreateWmv(videoQuality),
                ".avi" => MediaEncodingProfile.CreateAvi(videoQuality),
                ".mp3" => MediaEncodingProfile.CreateMp3(audioQuality),
                ".m4a" or ".aac" => MediaEncodingProfile.CreateM4a(audioQuality),
                ".wav" => MediaEncodingProfile.CreateWav(audioQuality),
                ".flac" => MediaEncodingProfile.CreateFlac(audioQuality),
                ".wma" => MediaEncodingProfile.CreateWma(audioQuality),
                _ => throw new NotSupportedException($"Formato '{targetExt}' requer FFmpeg instalado no sistema.")
            };

            // Dropping the audio part of the profile makes the transcoder write the output without
            // an audio stream.
            if (muteAudio)
                profile.Audio = null;

            await TranscodeWithProfileAsync(sourcePath, outputPath, profile, trimStart, trimEnd);
        }

        /// <summary>
        /// Runs the Windows MediaTranscoder with a ready-made profile; both paths are made absolute
        /// and the output file is created before the transcoder is prepared.
        /// </summary>
        private static async Task TranscodeWithProfileAsync(
            string sourcePath,
            string outputPath,
            MediaEncodingProfile profile,
            TimeSpan? trimStart = null,
            TimeSpan? trimEnd = null)
        {
            string fullSource = Path.GetFullPath(sourcePath);
            string fullOutput = Path.GetFullPath(outputPath);
            // The output folder is created first because the file creation on the next step fails
            // if its directory does not exist.
            Directory.CreateDirectory(Path.GetDirectoryName(fullOutput)!);

            // StorageFile.GetFileFromPathAsync only opens existing files, so an empty output file
            // is created and closed here before it is looked up.
            using (File.Create(fullOutput)) { }

            StorageFile sourceFile = await StorageFile.GetFileFromPathAsync(fullSource);
            StorageFile outputFile = await StorageFile.GetFileFromPathAsync(fullOutput);

            // Trim values are applied only when positive; null or zero leaves the transcoder's
            // defaults, so TimeSpan.Zero as a start means no start trim.
            var transcoder = new MediaTranscoder();
            if (trimStart.HasValue && trimStart.Value > TimeSpan.Zero)
                transcoder.TrimStartTime = trimStart.Value;
            if (trimEnd.HasValue && trimEnd.Value > TimeSpan.Zero)
                transcoder.TrimStopTime = trimEnd.Value;

            PrepareTranscodeResult prepare = await transcoder.PrepareFileTranscodeAsync(
                sourceFile,
                outputFile,
                profile);

            // A prepare step that cannot transcode is turned into an InvalidOperationException
            // that includes the transcoder's failure reason.
            if (!prepare.CanTranscode)
                throw new InvalidOperationException($"Não foi possível transcodificar ({prepare.FailureReason}).");

            await prepare.TranscodeAsync();
        }

        /// <summary>
        /// Decodes every file to PCM, brings them all to one sample rate and channel count,
        /// concatenates the samples in list order and writes one output named after the first file;
        /// failures come back as a result, not an exception.
        /// </summary>
        public static async Task<ConversionResult> JoinAudioFilesAsync(IReadOnlyList<string> files, UserSettings settings)
        {
            // Returns before the stopwatch and try, so this result has no source path or duration.
            if (files == null || files.Count == 0)
            {
                return new ConversionResult { Success = false, Message = "Nenhum arquivo de áudio fornecido." };
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            long origTotal = 0;

            try
            {
                // Files are decoded one after another and each file's size is added first, so if
                // decoding fails the failure result still reports the sizes counted so far.
                var decoded = new List<PcmWave>(files.Count);
                foreach (var file in files)
                {
                    origTotal += new FileInfo(file).Length;
                    decoded.Add(await DecodeAudioToPcmAsync(file));
                }

                // Any rate mismatch forces 44100 Hz, and any rate or channel mismatch forces
                // stereo. Two 48 kHz mono files keep 48 kHz mono; 48 kHz mono plus 48 kHz stereo
                // gives 48 kHz stereo; 44.1 kHz mono plus 48 kHz mono gives 44100 Hz stereo.
                bool rateMismatch = decoded.Any(w => w.SampleRate != decoded[0].SampleRate);
                bool needsMatch = rateMismatch |
                                  decoded.Any(w => w.Channels != decoded[0].Channels);
                int targetRate = rateMismatch ? 44100 : (decoded[0].SampleRate > 0 ? decoded[0].SampleRate : 44100);
                short targetChannels = (short)(needsMatch ? 2 : Math.Max((short)1, decoded[0].Channels));

                // The per-file rate and channel conversion is CPU work, so it runs on the thread
                // pool.
                var converted = await Task.Run(() => decoded
                    .Select(w => MatchPcmFormat(w, targetRate, targetChannels))
                    .ToList());

                // The output buffer is sized to the sum of the converted lengths, for example
                // 88200 and 44100 samples give 132300, and each part is copied right after the
                // previous one.
                short[] combinedSamples = new short[converted.Sum(w => w.Samples.Length)];
                int offset = 0;
                foreach (var w in converted)
                {
                    Array.Copy(w.Samples, 0, combinedSamples, offset, w.Samples.Length);
                    offset += w.Samples.Length;
                }

                var combined = new PcmWave
                {
                    SampleRate = targetRate,
                    Channels = targetChannels,
                    Samples = combinedSamples
                };

                // Folder, base name and format all come from the first file, and "_joined" is
                // appended to its name.
                string outDir = ImageConverter.ResolveOutputDir(files[0], settings);
                string baseName = Path.GetFileNameWithoutExtension(files[0]) + "_joined";
                string ext = Path.GetExtension(files[0]).ToLowerInvariant();
                // MP3 and M4A sources keep their format; any other first-file extension, including
                // AIFF, produces a WAV.
                string outExt = ext is ".mp3" or ".m4a" ? ext : ".wav";
                string outPath = ImageConverter.GetUniqueFilePath(outDir, baseName, outExt, settings.OverwriteExisting);

                if (outExt == ".wav")
                {
                    await Task.Run(() => WriteWav16(combined, outPath));
                }
                else
                {
                    // Compressed outputs are made by writing the joined PCM to a temporary WAV and
                    // transcoding that; the video quality argument is unused for these audio
                    // profiles.
                    string tempWav = Path.Combine(Path.GetTempPath(), $"auradrop_join_{Guid.NewGuid():N}.wav");
                    try
                    {
                        await Task.Run(() => WriteWav16(combined, tempWav));
                        await TranscodeMediaFileAsync(
                            tempWav,
                            outPath,
                            outExt,
                            VideoEncodingQuality.Vga,
                            AudioEncodingQuality.High);
                    }
                    finally
                    {
                        try
                        {
                            if (File.Exists(tempWav))
                            {
                                File.Delete(tempWav);
                            }
                        }
                        catch { }
                    }
                }

                sw.Stop();
                // BatchCount reports how many inputs were joined, and the message differs for one
                // file versus several.
                return new ConversionResult
                {
                    Success = true,
                    SourcePath = files[0],
                    OutputPath = outPath,
                    OriginalSizeBytes = origTotal,
                    OutputSizeBytes = new FileInfo(outPath).Length,
                    Duration = sw.Elapsed,
                    BatchCount = files.Count,
                    Message = files.Count > 1 ? $"{files.Count} áudios unidos: {Path.GetFileName(outPath)}" : $"Áudio consolidado: {Path.GetFileName(outPath)}"
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                // files[0] is safe here because the empty case returned earlier.
                return new ConversionResult
                {
                    Success = false,
                    SourcePath = files[0],
                    OriginalSizeBytes = origTotal,
                    ErrorMessage = ex.Message,
                    Duration = sw.Elapsed,
                    Message = $"Falha ao unir áudios: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Runs one named audio tool on a single file. Each case except join picks a suffixed
        /// output path, decodes and edits PCM on the thread pool, writes the result, stops the
        /// shared stopwatch and reports through BuildResult.
        /// </summary>
        private async Task<ConversionResult> ExecuteAudioToolAsync(string sourcePath, string toolId, string dir, string baseName, long origSize, System.Diagnostics.Stopwatch sw, UserSettings settings)
        {
            switch (toolId.ToLowerInvariant())
            {
                case "compress":
                    string outCompressed = ImageConverter.GetUniqueFilePath(dir, baseName + "_compressed", ".m4a", settings.OverwriteExisting);
                    // The M4A profile takes only the audio quality, so the Vga video setting has
                    // no effect here; Low audio quality gives the smaller file.
                    await TranscodeMediaFileAsync(sourcePath, outCompressed, ".m4a", VideoEncodingQuality.Vga, AudioEncodingQuality.Low);
                    sw.Stop();
                    return BuildResult(sourcePath, outCompressed, origSize, sw, "Áudio comprimido: " + Path.GetFileName(outCompressed));

                case "normalize":
                    var pcmNorm = await DecodeAudioToPcmAsync(sourcePath);
                    string outNorm = ImageConverter.GetUniqueFilePath(dir, baseName + "_normalized", ".wav", settings.OverwriteExisting);
                    await Task.Run(() =>
                    {
                        // A target ratio of 0.89 puts the new peak near 29163 of 32767, which is
                        // about -1 dBFS, the level named in the message.
                        NormalizePcmInPlace(pcmNorm.Samples, 0.89f);
                        WriteWav16(pcmNorm, outNorm);
                    });
                    sw.Stop();
                    return BuildResult(sourcePath, outNorm, origSize, sw, "Volume normalizado (-1 dBFS): " + Path.GetFileName(outNorm));

                case "channels":
                    var pcmCh = await DecodeAudioToPcmAsync(sourcePath);
                    // The suffix names the result layout: a two-channel source is written as mono,
                    // any other count as stereo by ToggleMonoStereo.
                    string suffix = pcmCh.Channels == 2 ? "_mono" : "_stereo";
                    string outCh = ImageConverter.GetUniqueFilePath(dir, baseName + suffix, ".wav", settings.OverwriteExisting);
                    await Task.Run(() => WriteWav16(ToggleMonoStereo(pcmCh), outCh));
                    sw.Stop();
                    return BuildResult(sourcePath, outCh, origSize, sw, $"Canais convertidos ({suffix.TrimStart('_')}): " + Path.GetFileName(outCh));

                case "visualize":
                    var pcmWave = await DecodeAudioToPcmAsync(sourcePath);
                    string outWaveform = ImageConverter.GetUniqueFilePath(dir, baseName + "_waveform", ".png", settings.OverwriteExisting);
                    // The source's file name is passed along so it can be drawn as the image's
                    // title.
                    await Task.Run(() => RenderWaveformPng(pcmWave, Path.GetFileName(sourcePath), outWaveform));
                    sw.Stop();
                    return BuildResult(sourcePath, outWaveform, origSize, sw, "Forma de onda gerada: " + Path.GetFileName(outWaveform));

                case "bleep":
                    var pcmBleep = await DecodeAudioToPcmAsync(sourcePath);
                    double dur = pcmBleep.DurationSeconds;
                    string outBleep = ImageConverter.GetUniqueFilePath(dir, baseName + "_bleep", ".wav", settings.OverwriteExisting);
                    await Task.Run(() =>
                    {
                        // The bleep covers the middle 30 % of the clip; for a 10 s file the tone
                        // replaces 3.5 s to 6.5 s on every channel.
                        ApplyBleepToneInPlace(pcmBleep, dur * 0.35, dur * 0.65);
                        WriteWav16(pcmBleep, outBleep);
                    });
                    sw.Stop();
                    return BuildResult(sourcePath, outBleep, origSize, sw, "Trecho censurado com bip: " + Path.GetFileName(outBleep));

                case "trim":
                    var pcmTrim = await DecodeAudioToPcmAsync(sourcePath);
                    double durTrim = pcmTrim.DurationSeconds;
                    string outTrim = ImageConverter.GetUniqueFilePath(dir, baseName + "_trimmed", ".wav", settings.OverwriteExisting);
                    // Keeps the first half of the audio, but never less than 0.2 s; a 10 s file
                    // keeps 0 to 5 s, while a 0.3 s file keeps 0 to 0.2 s.
                    await Task.Run(() => WriteWav16(TrimPcm(pcmTrim, 0, Math.Max(0.2, durTrim * 0.5)), outTrim));
                    sw.Stop();
                    return BuildResult(sourcePath, outTrim, origSize, sw, "Áudio cortado: " + Path.GetFileName(outTrim));

                case "reverse":
                    var pcmRev = await DecodeAudioToPcmAsync(sourcePath);
                    string outRev = ImageConverter.GetUniqueFilePath(dir, baseName + "_reversed", ".wav", settings.OverwriteExisting);
                    await Task.Run(() => { ReversePcmInPlace(pcmRev); WriteWav16(pcmRev, outRev); });
                    sw.Stop();
                    return BuildResult(sourcePath, outRev, origSize, sw, "Áudio invertido: " + Path.GetFileName(outRev));

                case "speed":
                    var pcmSpd = await DecodeAudioToPcmAsync(sourcePath);
                    string outSpd = ImageConverter.GetUniqueFilePath(dir, baseName + "_speed", ".wav", settings.OverwriteExisting);
                    // A fixed factor of 1.25 makes a 10 s clip about 8 s long; the sample rate is
                    // unchanged, so pitch rises along with speed.
                    await Task.Run(() => WriteWav16(ChangeSpeedPcm(pcmSpd, 1.25), outSpd));
                    sw.Stop();
                    return BuildResult(sourcePath, outSpd, origSize, sw, "Velocidade ajustada (1.25x): " + Path.GetFileName(outSpd));

                case "joinaudio":
                case "merge":
                    // With a single file the join only re-encodes it, and the returned result
                    // carries the join's own timing and sizes, not the stopwatch passed into this
                    // method.
                    return await JoinAudioFilesAsync(new[] { sourcePath }, settings);

                default:
                    // Unknown ids throw, and ConvertAsync's catch turns the exception into a
                    // failed result.
                    throw new NotSupportedException($"Ferramenta de áudio '{toolId}' não suportada.");
            }
        }

        /// <summary>
        /// Runs one named video tool on a single file, mostly by calling the transcoder with
        /// different qualities, trims or a muted profile; the snapshot case uses the editing API
        /// and the rotate case uses FFmpeg when it is found.
        /// </summary>
        private async Task<ConversionResult> ExecuteVideoToolAsync(string sourcePath, string toolId, string dir, string baseName, long origSize, System.Diagnostics.Stopwatch sw, UserSettings settings)
        {
            switch (toolId.ToLowerInvariant())
            {
                case "mute":
                    string outMute = ImageConverter.GetUniqueFilePath(dir, baseName + "_muted", ".mp4", settings.OverwriteExisting);
                    // muteAudio removes the audio part of the MP4 profile, so the output has a
                    // video stream only.
                    await TranscodeMediaFileAsync(sourcePath, outMute, ".mp4", VideoEncodingQuality.HD720p, AudioEncodingQuality.Medium, muteAudio: true);
                    sw.Stop();
                    return BuildResult(sourcePath, outMute, origSize, sw, "Áudio removido do vídeo: " + Path.GetFileName(outMute));

                case "compress":
                    string outCompressed = ImageConverter.GetUniqueFilePath(dir, baseName + "_compressed", ".mp4", settings.OverwriteExisting);
                    // Compression comes from re-encoding the video at the lower Vga quality with
                    // medium audio.
                    await TranscodeMediaFileAsync(sourcePath, outCompressed, ".mp4", VideoEncodingQuality.Vga, AudioEncodingQuality.Medium);
                    sw.Stop();
                    return BuildResult(sourcePath, outCompressed, origSize, sw, "Vídeo comprimido: " + Path.GetFileName(outCompressed));

                case "snapshot":
                    string outSnap = ImageConverter.GetUniqueFilePath(dir, baseName + "_snapshot", ".png", settings.OverwriteExisting);
                    var storageFileSnap = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(sourcePath));
                    var clip = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(storageFileSnap);
                    var comp = new Windows.Media.Editing.MediaComposition();
                    comp.Clips.Add(clip);
                    // The frame is taken at a quarter of the clip's length, capped at 1 s: a 2 s
                    // clip gives 0.5 s and a 60 s clip gives 1 s.
                    var timeSpan = TimeSpan.FromSeconds(Math.Min(1, clip.OriginalDuration.TotalSeconds * 0.25));
                    var thumb = await comp.GetThumbnailAsync(timeSpan, 1280, 0, Windows.Media.Editing.VideoFramePrecision.NearestFrame);
                    using (thumb)
                    using (var pngStream = thumb.AsStreamForRead())
                    {
                        // The thumbnail stream is decoded with SkiaSharp and re-encoded as PNG so
                        // the file on disk is always in PNG format.
                        using var skBitmap = SkiaSharp.SKBitmap.Decode(pngStream);
                        using var skImage = SkiaSharp.SKImage.FromBitmap(skBitmap);
                        using var pngData = skImage.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                        using var fs = File.Create(outSnap);
                        pngData.SaveTo(fs);
                    }
                    sw.Stop();
                    return BuildResult(sourcePath, outSnap, origSize, sw, "Snapshot capturado: " + Path.GetFileName(outSnap));

                case "split":
                    double dur = await GetMediaDurationSecondsAsync(sourcePath);
                    // The split point is half the measured duration; a 30 s video is cut into 0 to
                    // 15 s and 15 to 30 s.
                    double mid = dur / 2.0;
                    if (mid < 0.5) mid = 0.5; // Minimum split

                    string outPart1 = ImageConverter.GetUniqueFilePath(dir, baseName + "_part1", ".mp4", settings.OverwriteExisting);
                    string outPart2 = ImageConverter.GetUniqueFilePath(dir, baseName + "_part2", ".mp4", settings.OverwriteExisting);

                    // Both parts are full transcodes of the same source with different trim
                    // values, run one after the other.
                    await TranscodeMediaFileAsync(sourcePath, outPart1, ".mp4", VideoEncodingQuality.HD720p, AudioEncodingQuality.High, TimeSpan.Zero, TimeSpan.FromSeconds(mid));
                    await TranscodeMediaFileAsync(sourcePath, outPart2, ".mp4", VideoEncodingQuality.HD720p, AudioEncodingQuality.High, TimeSpan.FromSeconds(mid), TimeSpan.FromSeconds(dur));

                    sw.Stop();
                    // Only the first part's path goes into OutputPath; BatchCount and the size sum
                    // are the only signs of the second file.
                    var splitResult = BuildResult(sourcePath, outPart1, origSize, sw, "Vídeo dividido em 2 partes!");
                    splitResult.BatchCount = 2;
                    splitResult.OutputSizeBytes = new FileInfo(outPart1).Length + new FileInfo(outPart2).Length;
                    return splitResult;

                case "trim":
                    double originalDur = await GetMediaDurationSecondsAsync(sourcePath);
                    string outTrim = ImageConverter.GetUniqueFilePath(dir, baseName + "_trimmed", ".mp4", settings.OverwriteExisting);
                    // Keeps the first half of the video, never less than 0.5 s, by passing that
                    // length as the trim end.
                    await TranscodeMediaFileAsync(sourcePath, outTrim, ".mp4", VideoEncodingQuality.HD720p, AudioEncodingQuality.High, TimeSpan.Zero, TimeSpan.FromSeconds(Math.Max(0.5, originalDur * 0.5)));
                    sw.Stop();
                    return BuildResult(sourcePath, outTrim, origSize, sw, "Vídeo cortado: " + Path.GetFileName(outTrim));

                case "rotate":
                    string outRot = ImageConverter.GetUniqueFilePath(dir, baseName + "_rotated", ".mp4", settings.OverwriteExisting);
                    string? ff = FindFfmpegExecutable();
                    if (ff != null)
                    {
                        // The transpose=1 filter turns the picture 90 degrees clockwise, and -c:a
                        // copy passes the audio through without re-encoding it.
                        await RunFfmpegArgsAsync(ff, $"-y -i \"{sourcePath}\" -vf \"transpose=1\" -c:a copy \"{outRot}\"");
                    }
                    else
                    {
                        // Without FFmpeg, an MP4 profile is built and the value 90 is stored in
                        // its video properties under the GUID shown before the Windows transcoder
                        // runs.
                        var rotProfile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD720p);
                        rotProfile.Video.Properties[Guid.Parse("C380465D-2271-428C-9B83-ECEA3B4A85C1")] = 90u;
                        await TranscodeWithProfileAsync(sourcePath, outRot, rotProfile);
                    }
                    sw.Stop();
                    return BuildResult(sourcePath, outRot, origSize, sw, "Vídeo rotacionado +90°: " + Path.GetFileName(outRot));

                default:
                    throw new NotSupportedException($"Ferramenta de vídeo '{toolId}' não suportada.");
            }
        }

        /// <summary>
        /// Builds an animated GIF from evenly spaced frames of a video, at most 6 s of it and
        /// between 4 and 24 frames, each 480 pixels wide.
        /// </summary>
        public static async Task ConvertVideoToAnimatedGifAsync(string sourcePath, string outputPath, TimeSpan? trimStart = null, TimeSpan? trimEnd = null)
        {
            var sourceFile = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(sourcePath));
            var clip = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(sourceFile);
            var comp = new Windows.Media.Editing.MediaComposition();
            comp.Clips.Add(clip);

            // For a 10 s clip without trim, the span is capped at 6 s and 30 frames are clamped to
            // 24, taken 0.25 s apart; a 0.5 s clip gives 2.5, raised to 4 frames 0.125 s apart.
            double clipDur = Math.Max(0.3, clip.OriginalDuration.TotalSeconds);
            double startSec = Math.Clamp(trimStart?.TotalSeconds ?? 0, 0, Math.Max(0, clipDur - 0.1));
            // A trim end is used only when it lies after the start; otherwise the clip runs to its
            // end.
            double endSec = trimEnd.HasValue && trimEnd.Value.TotalSeconds > startSec
                ? Math.Min(clipDur, trimEnd.Value.TotalSeconds)
                : clipDur;
            double totalSec = Math.Min(6.0, Math.Max(0.3, endSec - startSec));
            int frameCount = Math.Clamp((int)(totalSec * 5), 4, 24);
            var timeSpans = Enumerable.Range(0, frameCount)
                .Select(i => TimeSpan.FromSeconds(startSec + totalSec * i / frameCount))
                .ToList();

            // The thumbnails come back in the same order as the requested times, which sets the
            // frame order of the GIF.
            var thumbs = await comp.GetThumbnailsAsync(timeSpans, 480, 0,
                Windows.Media.Editing.VideoFramePrecision.NearestFrame);

            var encoder = new System.Windows.Media.Imaging.GifBitmapEncoder();
            foreach (var stream in thumbs)
            {
                using (stream)
                {
                    // OnLoad makes the decoder copy the pixels immediately, so the frame stays
                    // valid after its stream is disposed at the end of the using block.
                    var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
                        stream.AsStreamForRead(),
                        System.Windows.Media.Imaging.BitmapCreateOptions.None,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    encoder.Frames.Add(decoder.Frames[0]);
                }
            }

            // Frames are added in time order and the encoder writes all of them into a single
            // file.
            using (var fs = File.Create(outputPath))
                encoder.Save(fs);
        }

        /// <summary>
        /// WAV and AIFF are parsed directly; any other input is first transcoded to a temporary
        /// 16-bit WAV by the Windows transcoder, which is then parsed and deleted.
        /// </summary>
        public static async Task<PcmWave> DecodeAudioToPcmAsync(string sourcePath)
        {
            string ext = Path.GetExtension(sourcePath).ToLowerInvariant();
            if (ext == ".wav")
                return await Task.Run(() => ReadWav16(sourcePath));
            if (ext is ".aiff" or ".aif")
                return await Task.Run(() => ReadAiff16(sourcePath));

            string tempWav = Path.Combine(Path.GetTempPath(), $"auradrop_pcm_{Guid.NewGuid():N}.wav");
            try
            {
                // ".wav" is not among the FFmpeg formats, so this always uses the Windows WAV
                // profile; the Vga video setting is ignored for it.
                await TranscodeMediaFileAsync(sourcePath, tempWav, ".wav", VideoEncodingQuality.Vga, AudioEncodingQuality.High);
                return await Task.Run(() => ReadWav16(tempWav));
            }
            finally
            {
                try
                {
                    if (File.Exists(tempWav))
                    {
                        File.Delete(tempWav);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Parses a RIFF WAV chunk by chunk, taking the format from the "fmt " chunk and the
        /// samples from the first "data" chunk, and converts them to 16-bit samples.
        /// </summary>
        public static PcmWave ReadWav16(string wavPath)
        {
            using var fs = File.OpenRead(wavPath);
            using var br = new BinaryReader(fs);
            if (System.Text.Encoding.ASCII.GetString(br.ReadBytes(4)) != "RIFF")
                throw new InvalidDataException("Cabeçalho RIFF WAV inválido.");

            // The RIFF size field is read past but not used; chunk walking relies on the real file
            // length instead.
            br.ReadInt32();
            if (System.Text.Encoding.ASCII.GetString(br.ReadBytes(4)) != "WAVE")
                throw new InvalidDataException("Formato WAVE inválido.");

            // Defaults apply when no "fmt " chunk precedes the data: 16-bit PCM, mono, 44100 Hz.
            short audioFormat = 1;
            short channels = 1;
            short bitsPerSample = 16;
            int sampleRate = 44100;
            byte[]? data = null;

            // Each pass needs 8 bytes for a chunk id and size; a shorter tail ends the walk.
            while (fs.Position + 8 <= fs.Length)
            {
                string chunkId = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));
                int chunkSize = br.ReadInt32();
                long chunkStart = fs.Position;
                // RIFF chunks with odd sizes carry one padding byte, so a 7-byte chunk occupies 8
                // bytes before the next id.
                long chunkEnd = chunkStart + chunkSize + (chunkSize & 1);

                // Only the first 16 bytes of "fmt " are read; extension bytes are skipped by the
                // jump to chunkEnd below.
                if (chunkId == "fmt ")
                {
                    audioFormat = br.ReadInt16();
                    channels = br.ReadInt16();
                    sampleRate = br.ReadInt32();
                    br.ReadInt32();
                    br.ReadInt16();
                    bitsPerSample = br.ReadInt16();
                }
                else if (chunkId == "data")
                {
                    // The read is capped at the bytes left in the file, so a data size larger than
                    // the file yields a shorter sample array rather than an error.
                    int safeSize = (int)Math.Min(chunkSize, fs.Length - fs.Position);
                    data = br.ReadBytes(safeSize);
                    break;
                }

                // Moves to the next chunk, clamped to the file end so a corrupt size stops the
                // loop.
                fs.Position = Math.Min(fs.Length, chunkEnd);
            }

            data ??= Array.Empty<byte>();

            short[] samples;
            // Raw bytes are copied straight into shorts, relying on the little-endian host order
            // to match WAV's little-endian samples; an odd trailing byte is dropped.
            if (audioFormat == 1 && bitsPerSample == 16)
            {
                samples = new short[data.Length / 2];
                Buffer.BlockCopy(data, 0, samples, 0, samples.Length * 2);
            }
            else if (audioFormat == 3 && bitsPerSample == 32)
            {
                // Float samples are scaled to 16 bits and clamped before the cast; 0.5 becomes
                // 16383 and 1.5 becomes 32767.
                int count = data.Length / 4;
                samples = new short[count];
                for (int i = 0; i < count; i++)
                {
                    float f = BitConverter.ToSingle(data, i * 4);
                    samples[i] = (short)Math.Clamp(f * 32767f, short.MinValue, short.MaxValue);
                }
            }
            else if (bitsPerSample == 8)
            {
                // Eight-bit WAV is unsigned around 128, so 128 maps to 0, 255 to 32512 and 0 to
                // -32768.
                samples = new short[data.Length];
                for (int i = 0; i < data.Length; i++)
                {
                    samples[i] = (short)((data[i] - 128) << 8);
                }
            }
            else
            {
                // Any other format falls back to reading the bytes as 16-bit little-endian
                // samples.
                samples = new short[data.Length / 2];
                Buffer.BlockCopy(data, 0, samples, 0, samples.Length * 2);
            }

            // The channel count is floored at 1 so later frame divisions cannot divide by zero.
            return new PcmWave
            {
                SampleRate = sampleRate,
                Channels = Math.Max((short)1, channels),
                Samples = samples
            };
        }

        /// <summary>
        /// Creates or truncates the output file and writes a complete 16-bit PCM WAV into it.
        /// </summary>
        public static void WriteWav16(PcmWave pcm, string outputPath)
        {
            using var fs = File.Create(outputPath);
            WriteWav16ToStream(pcm, fs);
        }

        /// <summary>Codifica PCM em um arquivo .wav na memória.</summary>
        public static byte[] EncodeWavToBytes(PcmWave wave)
        {
            if (wave == null) throw new ArgumentNullException(nameof(wave));
            // The capacity is exact: 44 header bytes plus 2 bytes per sample.
            using var ms = new MemoryStream(44 + wave.Samples.Length * 2);
            WriteWav16ToStream(wave, ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Writes the 44-byte RIFF header and the samples as 16-bit little-endian PCM; the writer
        /// leaves the stream open because the caller owns it.
        /// </summary>
        private static void WriteWav16ToStream(PcmWave pcm, Stream stream)
        {
            using var bw = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true);
            // Rates below 8000 Hz, including zero, are written as 8000 Hz, and a zero channel
            // count as 1.
            int sampleRate = Math.Max(8000, pcm.SampleRate);
            short channels = Math.Max((short)1, pcm.Channels);
            // For 44100 Hz stereo the byte rate is 44100 × 2 × 2 = 176400 and each frame is 4
            // bytes.
            int byteRate = sampleRate * channels * 2;
            short blockAlign = (short)(channels * 2);
            int dataSize = pcm.Samples.Length * 2;

            bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after its own field: the 36 remaining header bytes
            // plus the sample data.
            bw.Write(36 + dataSize);
            bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
            bw.Write(16);
            bw.Write((short)1);
            bw.Write(channels);
            bw.Write(sampleRate);
            bw.Write(byteRate);
            bw.Write(blockAlign);
            bw.Write((short)16);
            bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            bw.Write(dataSize);

            var buffer = new byte[dataSize];
            // Copying the shorts' bytes keeps host order, which is little-endian on Windows and
            // matches WAV.
            Buffer.BlockCopy(pcm.Samples, 0, buffer, 0, dataSize);
            bw.Write(buffer);
            bw.Flush();
        }

        /// <summary>Grava PCM em AIFF (big-endian 16-bit + COMM/SSND).</summary>
        public static void WriteAiff16(PcmWave pcm, string outputPath)
        {
            // AIFF stores a frame count, not a sample count: 1000 stereo samples give 500 frames
            // and 2000 sound bytes.
            int frameCount = pcm.Samples.Length / Math.Max(1, (int)pcm.Channels);
            int soundDataBytes = pcm.Samples.Length * 2;
            int ssndPayload = 8 + soundDataBytes;
            // The FORM size counts the form type, the COMM header and body, and the SSND header
            // and payload; for those 2000 bytes it is 4 + 8 + 18 + 8 + 2008 = 2046, making a
            // 2054-byte file.
            int formSize = 4 + 8 + 18 + 8 + ssndPayload;

            using var fs = File.Create(outputPath);
            Span<byte> wordBuf = stackalloc byte[4];
            Span<byte> shortBuf = stackalloc byte[2];

            fs.Write(System.Text.Encoding.ASCII.GetBytes("FORM"));
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(wordBuf, formSize);
            fs.Write(wordBuf);
            fs.Write(System.Text.Encoding.ASCII.GetBytes("AIFF"));

            // COMM chunk (18 bytes)
            fs.Write(System.Text.Encoding.ASCII.GetBytes("COMM"));
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(wordBuf, 18);
            fs.Write(wordBuf);
            System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(shortBuf, pcm.Channels);
            fs.Write(shortBuf);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(wordBuf, frameCount);
            fs.Write(wordBuf);
            System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(shortBuf, 16);
            fs.Write(shortBuf);
            // The sample rate is stored as an 80-bit extended float; a zero rate is written as ten
            // zero bytes.
            fs.Write(EncodeIeeeExtended80(pcm.SampleRate));

            // SSND chunk
            fs.Write(System.Text.Encoding.ASCII.GetBytes("SSND"));
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(wordBuf, ssndPayload);
            fs.Write(wordBuf);
            // Eight zero bytes fill the SSND offset and block size fields, so the samples start
            // right after them.
            fs.Write(new byte[8]);

            // AIFF samples are big-endian, so each short is swapped into the buffer before a
            // single write.
            var pcmBytes = new byte[soundDataBytes];
            for (int i = 0; i < pcm.Samples.Length; i++)
            {
                System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(
                    pcmBytes.AsSpan(i * 2, 2),
                    pcm.Samples[i]);
            }

            fs.Write(pcmBytes);
        }

        /// <summary>
        /// Reads the whole AIFF into memory and walks its chunks, taking channels and rate from
        /// COMM and big-endian 16-bit samples from SSND.
        /// </summary>
        public static PcmWave ReadAiff16(string aiffPath)
        {
            byte[] all = File.ReadAllBytes(aiffPath);
            if (all.Length < 12 || System.Text.Encoding.ASCII.GetString(all, 0, 4) != "FORM")
                throw new InvalidDataException("Arquivo AIFF inválido.");

            // Offset 12 skips the FORM tag, the form size and the form type.
            int offset = 12;
            short channels = 1;
            int sampleRate = 44100;
            short[] samples = Array.Empty<short>();

            while (offset + 8 <= all.Length)
            {
                string tag = System.Text.Encoding.ASCII.GetString(all, offset, 4);
                int size = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(all.AsSpan(offset + 4, 4));
                int dataStart = offset + 8;

                // The sample-size field of COMM is not read, so the sound data is always taken as
                // 16-bit.
                if (tag == "COMM" && dataStart + 18 <= all.Length)
                {
                    channels = System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(all.AsSpan(dataStart, 2));
                    // The rate's 10 bytes start 8 bytes into COMM, after channels (2), frame count
                    // (4) and sample size (2).
                    sampleRate = DecodeIeeeExtended80(all.AsSpan(dataStart + 8, 10));
                }
                else if (tag == "SSND" && dataStart + 8 <= all.Length)
                {
                    int ssndOffset = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(all.AsSpan(dataStart, 4));
                    int pcmStart = dataStart + 8 + ssndOffset;
                    // The byte count is bounded by both the chunk size and the file length, then
                    // floored at zero, so a truncated file yields fewer samples instead of an
                    // error.
                    int pcmBytes = Math.Min(size - 8 - ssndOffset, all.Length - pcmStart);
                    pcmBytes = Math.Max(0, pcmBytes);
                    samples = new short[pcmBytes / 2];
                    for (int i = 0; i < samples.Length; i++)
                    {
                        samples[i] = System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(all.AsSpan(pcmStart + i * 2, 2));
                    }
                }

                // As in RIFF, odd-sized chunks are followed by one padding byte before the next
                // tag.
                offset = dataStart + size + (size & 1);
            }

            return new PcmWave
            {
                SampleRate = Math.Max(8000, sampleRate),
                Channels = Math.Max((short)1, channels),
                Samples = samples
            };
        }

        /// <summary>
        /// Encodes a positive integer rate as an 80-bit extended float by shifting it left until
        /// bit 31 is set; for 44100 that takes 16 shifts, giving exponent 0x401E − 16 = 0x400E and
        /// mantissa 44100 &lt;&lt; 16.
        /// </summary>
        private static byte[] EncodeIeeeExtended80(int sampleRate)
        {
            var result = new byte[10];
            if (sampleRate <= 0)
                return result;

            int exponent = 0x401E;
            ulong mantissa = (ulong)sampleRate;
            while ((mantissa & 0x80000000UL) == 0)
            {
                mantissa <<= 1;
                exponent--;
            }

            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(0, 2), (ushort)exponent);
            // Only the top 32 bits of the 64-bit mantissa are written; the lower four bytes stay
            // zero, which is exact for any integer rate.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(2, 4), (uint)mantissa);
            return result;
        }

        /// <summary>
        /// Reads the exponent without its sign bit and the top 32 mantissa bits, then rounds and
        /// clamps the value to 8000–192000 Hz.
        /// </summary>
        private static int DecodeIeeeExtended80(ReadOnlySpan<byte> bytes)
        {
            int exponent = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(bytes[..2]) & 0x7FFF;
            uint mantissa = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(2, 4));
            // An all-zero field, as written for a zero rate, decodes as 44100 Hz.
            if (exponent == 0 && mantissa == 0)
                return 44100;

            // With the bias 16383 and the 31 bits below the leading one, 0x400E and 44100 << 16
            // give 44100 × 2^16 × 2^−16 = 44100.
            double rate = mantissa * Math.Pow(2, exponent - 16383 - 31);
            return Math.Clamp((int)Math.Round(rate), 8000, 192000);
        }

        /// <summary>
        /// Scales samples in place so the loudest one reaches targetPeakRatio of full scale.
        /// </summary>
        public static void NormalizePcmInPlace(short[] samples, float targetPeakRatio)
        {
            // Starting the peak at 1 keeps the gain finite for silence; all-zero samples simply
            // stay zero.
            int peak = 1;
            for (int i = 0; i < samples.Length; i++)
            {
                // short.MinValue has no positive short counterpart, so it counts as 32767.
                int abs = samples[i] == short.MinValue ? short.MaxValue : Math.Abs((int)samples[i]);
                if (abs > peak)
                    peak = abs;
            }

            // With ratio 0.89 and a peak of 16384, the gain is about 29162.6 / 16384 ≈ 1.78; a
            // quieter track is raised and a louder one lowered.
            float gain = (short.MaxValue * targetPeakRatio) / peak;
            for (int i = 0; i < samples.Length; i++)
            {
                double v = samples[i] * gain;
                samples[i] = (short)Math.Clamp(Math.Round(v), short.MinValue, short.MaxValue);
            }
        }

        /// <summary>
        /// Mixes two or more channels down to mono by averaging each frame, or duplicates mono into
        /// two identical channels.
        /// </summary>
        public static PcmWave ToggleMonoStereo(PcmWave src)
        {
            if (src.Channels >= 2)
            {
                int frames = src.Samples.Length / src.Channels;
                short[] mono = new short[frames];
                for (int i = 0; i < frames; i++)
                {
                    int sum = 0;
                    for (int c = 0; c < src.Channels; c++)
                        sum += src.Samples[i * src.Channels + c];
                    // Integer division truncates toward zero, so a frame of 3 and −4 averages to
                    // 0.
                    mono[i] = (short)(sum / src.Channels);
                }

                return new PcmWave { SampleRate = src.SampleRate, Channels = 1, Samples = mono };
            }

            // Mono [1, 2] becomes [1, 1, 2, 2], keeping the rate and doubling the sample count.
            short[] stereo = new short[src.Samples.Length * 2];
            for (int i = 0; i < src.Samples.Length; i++)
            {
                stereo[i * 2] = src.Samples[i];
                stereo[i * 2 + 1] = src.Samples[i];
            }

            return new PcmWave { SampleRate = src.SampleRate, Channels = 2, Samples = stereo };
        }

        /// <summary>
        /// Returns the frames between the two times as a new wave, with both ends clamped to the
        /// clip; an end before the start gives an empty wave.
        /// </summary>
        public static PcmWave TrimPcm(PcmWave src, double startSec, double endSec)
        {
            int totalFrames = src.Samples.Length / src.Channels;
            int startFrame = Math.Clamp((int)(startSec * src.SampleRate), 0, totalFrames);
            int endFrame = Math.Clamp((int)(endSec * src.SampleRate), startFrame, totalFrames);
            int sampleCount = (endFrame - startFrame) * src.Channels;
            var trimmed = new short[sampleCount];
            // Copying whole frames keeps channels interleaved correctly; for a 10 s stereo 44.1
            // kHz clip trimmed to 0–5 s that is 220500 frames or 441000 samples.
            Array.Copy(src.Samples, startFrame * src.Channels, trimmed, 0, sampleCount);
            return new PcmWave { SampleRate = src.SampleRate, Channels = src.Channels, Samples = trimmed };
        }

        /// <summary>
        /// Overwrites every channel of the frames in the range with a 1 kHz sine at amplitude
        /// 21000, about 64 % of full scale, starting at phase zero at the range start.
        /// </summary>
        public static void ApplyBleepToneInPlace(PcmWave pcm, double startSec, double endSec)
        {
            int totalFrames = pcm.Samples.Length / pcm.Channels;
            int startFrame = Math.Clamp((int)(startSec * pcm.SampleRate), 0, totalFrames);
            int endFrame = Math.Clamp((int)(endSec * pcm.SampleRate), startFrame, totalFrames);
            const double amp = 21000;
            const double freqHz = 1000;

            for (int i = startFrame; i < endFrame; i++)
            {
                double toneTimeSec = (double)(i - startFrame) / pcm.SampleRate;
                short val = (short)(Math.Sin(2.0 * Math.PI * freqHz * toneTimeSec) * amp);
                for (int c = 0; c < pcm.Channels; c++)
                    pcm.Samples[i * pcm.Channels + c] = val;
            }
        }

        /// <summary>
        /// Reverses frame order in place while keeping each frame's channel order; with 5 frames it
        /// swaps 0↔4 and 1↔3 and leaves frame 2.
        /// </summary>
        public static void ReversePcmInPlace(PcmWave pcm)
        {
            int channels = Math.Max(1, (int)pcm.Channels);
            int totalFrames = pcm.Samples.Length / channels;
            int half = totalFrames / 2;
            for (int i = 0; i < half; i++)
            {
                int left = i * channels;
                int right = (totalFrames - 1 - i) * channels;
                for (int c = 0; c < channels; c++)
                {
                    (pcm.Samples[left + c], pcm.Samples[right + c]) = (pcm.Samples[right + c], pcm.Samples[left + c]);
                }
            }
        }

        /// <summary>
        /// Changes speed by linear interpolation between neighbouring frames without changing the
        /// sample rate, so duration shrinks by the factor and pitch shifts with it.
        /// </summary>
        public static PcmWave ChangeSpeedPcm(PcmWave src, double speedFactor)
        {
            // The factor is limited to 0.25–4.0, and values within 0.001 of 1.0 return a copy of
            // the samples.
            double factor = Math.Clamp(speedFactor, 0.25, 4.0);
            int channels = Math.Max(1, (int)src.Channels);
            int inFrames = src.Samples.Length / channels;
            if (inFrames == 0)
                return new PcmWave { SampleRate = src.SampleRate, Channels = src.Channels, Samples = Array.Empty<short>() };

            if (Math.Abs(factor - 1.0) < 0.001)
                return new PcmWave { SampleRate = src.SampleRate, Channels = src.Channels, Samples = (short[])src.Samples.Clone() };

            // At 1.25, 44100 input frames give 35280 output frames; output frame 1 reads position
            // 1.25, blending frames 1 and 2 with weight 0.25.
            int outFrames = Math.Max(1, (int)Math.Round(inFrames / factor));
            short[] resampled = new short[outFrames * channels];
            for (int i = 0; i < outFrames; i++)
            {
                double srcPos = i * factor;
                int i0 = Math.Min(inFrames - 1, (int)srcPos);
                int i1 = Math.Min(inFrames - 1, i0 + 1);
                double t = srcPos - i0;
                for (int c = 0; c < channels; c++)
                {
                    short a = src.Samples[i0 * channels + c];
                    short b = src.Samples[i1 * channels + c];
                    int value = (int)Math.Round(a + (b - a) * t);
                    resampled[i * channels + c] = (short)Math.Clamp(value, short.MinValue, short.MaxValue);
                }
            }

            return new PcmWave { SampleRate = src.SampleRate, Channels = src.Channels, Samples = resampled };
        }

        /// <summary>
        /// Finds the first and last frames whose loudest channel reaches the threshold and returns
        /// their times with a short margin; empty input gives (0, 0) and input with nothing above
        /// the threshold gives the whole clip.
        /// </summary>
        public static (double startSec, double endSec) DetectNonSilentBounds(PcmWave wave, double thresholdDb = -42)
        {
            if (wave == null || wave.Samples.Length == 0 || wave.SampleRate <= 0)
                return (0, 0);

            int channels = Math.Max(1, (int)wave.Channels);
            int frames = wave.Samples.Length / channels;
            if (frames == 0)
                return (0, 0);

            double totalDuration = (double)frames / wave.SampleRate;
            // The dB threshold is clamped to −90..−3 and turned into a sample level; −42 dB gives
            // 32767 × 10^−2.1 ≈ 260.
            int threshold = Math.Max(1, (int)Math.Round(short.MaxValue * Math.Pow(10, Math.Clamp(thresholdDb, -90, -3) / 20.0)));

            int firstIndex = -1;
            for (int i = 0; i < frames; i++)
            {
                int frameBase = i * channels;
                for (int c = 0; c < channels; c++)
                {
                    short s = wave.Samples[frameBase + c];
                    int abs = s == short.MinValue ? short.MaxValue : Math.Abs((int)s);
                    if (abs >= threshold)
                    {
                        firstIndex = i;
                        break;
                    }
                }
                if (firstIndex >= 0) break;
            }

            if (firstIndex < 0)
            {
                return (0, totalDuration);
            }

            // The backward scan stops at the first loud frame from the end, or at firstIndex,
            // which is known to be loud.
            int lastIndex = firstIndex;
            for (int i = frames - 1; i >= firstIndex; i--)
            {
                int frameBase = i * channels;
                for (int c = 0; c < channels; c++)
                {
                    short s = wave.Samples[frameBase + c];
                    int abs = s == short.MinValue ? short.MaxValue : Math.Abs((int)s);
                    if (abs >= threshold)
                    {
                        lastIndex = i;
                        break;
                    }
                }
                if (lastIndex != firstIndex || i == firstIndex) break;
            }

            // The margin is 15 ms before and 25 ms after, 661 and 1102 frames at 44100 Hz, clamped
            // to the clip.
            int pad = (int)(wave.SampleRate * 0.015);
            int extra = (int)(wave.SampleRate * 0.025);
            int paddedStartFrame = Math.Max(0, firstIndex - pad);
            int paddedEndFrame = Math.Min(frames, lastIndex + 1 + extra);

            double start = (double)paddedStartFrame / wave.SampleRate;
            double end = (double)paddedEndFrame / wave.SampleRate;
            if (end <= start)
                end = Math.Min(totalDuration, start + Math.Min(0.1, totalDuration));

            return (start, end);
        }

        /// <summary>
        /// Replaces each range with a sine tone on all channels, with short linear fades at both
        /// ends; ranges may be given in either order and are clamped to the clip.
        /// </summary>
        public static void ApplyBleepRangesInPlace(PcmWave wave, IEnumerable<(double startSec, double endSec)> ranges, double freqHz = 1000)
        {
            if (wave == null || ranges == null || wave.Samples.Length == 0 || wave.SampleRate <= 0) return;

            int channels = Math.Max(1, (int)wave.Channels);
            int totalFrames = wave.Samples.Length / channels;
            if (totalFrames == 0) return;

            const double amp = 21000;
            freqHz = Math.Clamp(freqHz, 100d, 12000d);
            // The fade lasts about 3 ms but at most 128 frames: 132 frames at 44100 Hz is cut to
            // 128, while 8000 Hz gives 24.
            int fadeSamples = Math.Max(1, Math.Min((int)(wave.SampleRate * 0.003), 128));

            foreach (var range in ranges)
            {
                double rangeStart = Math.Min(range.startSec, range.endSec);
                double rangeEnd = Math.Max(range.startSec, range.endSec);
                int startFrame = Math.Clamp((int)Math.Round(rangeStart * wave.SampleRate), 0, totalFrames);
                int endFrame = Math.Clamp((int)Math.Round(rangeEnd * wave.SampleRate), startFrame, totalFrames);
                int frameLength = endFrame - startFrame;
                if (frameLength <= 0)
                    continue;

                // Fades never take more than a quarter of the range each, so a 100-frame range
                // fades over 25 frames.
                int fadeCount = Math.Min(fadeSamples, frameLength / 4);

                for (int frame = startFrame; frame < endFrame; frame++)
                {
                    int local = frame - startFrame;
                    double env = 1.0;
                    if (fadeCount > 0)
                    {
                        // The envelope rises from 0 on the first frame and falls back to 0 on the
                        // last frame of the range.
                        if (local < fadeCount)
                            env = local / (double)fadeCount;
                        else if (endFrame - 1 - frame < fadeCount)
                            env = (endFrame - 1 - frame) / (double)fadeCount;
                    }

                    // Time is measured from the range start, so each tone begins at phase zero.
                    double t = local / (double)wave.SampleRate;
                    short val = (short)Math.Clamp(Math.Round(Math.Sin(2.0 * Math.PI * freqHz * t) * amp * env), short.MinValue, short.MaxValue);
                    int baseIdx = frame * channels;
                    for (int c = 0; c < channels; c++)
                        wave.Samples[baseIdx + c] = val;
                }
            }
        }

        /// <summary>
        /// Builds mono or stereo from the first two channels with separate gains clamped to 0–4; a
        /// mono source feeds both sides, and channels past the second are ignored.
        /// </summary>
        public static PcmWave MixAudioChannelsPcm(PcmWave wave, bool monoOutput, double leftGain, double rightGain)
        {
            if (wave == null) throw new ArgumentNullException(nameof(wave));
            int channels = Math.Max(1, (int)wave.Channels);
            int frames = wave.Samples.Length / channels;
            double lGain = Math.Clamp(leftGain, 0.0, 4.0);
            double rGain = Math.Clamp(rightGain, 0.0, 4.0);

            if (frames == 0)
            {
                return new PcmWave { SampleRate = wave.SampleRate, Channels = monoOutput ? (short)1 : (short)2, Samples = Array.Empty<short>() };
            }

            if (monoOutput)
            {
                short[] mono = new short[frames];
                for (int i = 0; i < frames; i++)
                {
                    int frameBase = i * channels;
                    double left = wave.Samples[frameBase];
                    double right = channels >= 2 ? wave.Samples[frameBase + 1] : left;
                    // The two sides are averaged after gain; left 1000 and right 3000 with gains
                    // of 1 give 2000.
                    double mix = (left * lGain + right * rGain) * 0.5;
                    mono[i] = (short)Math.Clamp(Math.Round(mix), short.MinValue, short.MaxValue);
                }

                return new PcmWave { SampleRate = wave.SampleRate, Channels = 1, Samples = mono };
            }

            short[] stereo = new short[frames * 2];
            for (int i = 0; i < frames; i++)
            {
                int frameBase = i * channels;
                double left = wave.Samples[frameBase];
                double right = channels >= 2 ? wave.Samples[frameBase + 1] : left;
                stereo[i * 2] = (short)Math.Clamp(Math.Round(left * lGain), short.MinValue, short.MaxValue);
                stereo[i * 2 + 1] = (short)Math.Clamp(Math.Round(right * rGain), short.MinValue, short.MaxValue);
            }

            return new PcmWave { SampleRate = wave.SampleRate, Channels = 2, Samples = stereo };
        }

        /// <summary>
        /// Splits the frames into equal buckets and returns each bucket's absolute peak scaled to
        /// 0–1, from one channel if an index is given (clamped to the valid range) or from all
        /// channels otherwise.
        /// </summary>
        public static float[] ComputeWaveformPeaks(PcmWave wave, int bucketCount = 240, int? channelIndex = null)
        {
            int buckets = Math.Max(1, bucketCount);
            var peaks = new float[buckets];
            if (wave == null || wave.Samples.Length == 0)
            {
                return peaks;
            }

            int channels = Math.Max(1, (int)wave.Channels);
            int frames = wave.Samples.Length / channels;
            if (frames == 0)
            {
                return peaks;
            }

            int selectedChannel = channelIndex.HasValue
                ? Math.Clamp(channelIndex.Value, 0, channels - 1)
                : -1;

            for (int b = 0; b < buckets; b++)
            {
                // Bucket edges use 64-bit math to avoid overflow; 1000 frames in 240 buckets give
                // 0–4, 4–8 and so on, and with fewer frames than buckets each bucket gets at least
                // one frame.
                int start = (int)((long)b * frames / buckets);
                int end = (int)((long)(b + 1) * frames / buckets);
                if (end <= start)
                    end = Math.Min(frames, start + 1);

                int peak = 0;
                for (int i = start; i < end; i++)
                {
                    int frameBase = i * channels;
                    if (selectedChannel >= 0)
                    {
                        short s = wave.Samples[frameBase + selectedChannel];
                        int abs = s == short.MinValue ? short.MaxValue : Math.Abs((int)s);
                        if (abs > peak)
                            peak = abs;
                        continue;
                    }

                    for (int c = 0; c < channels; c++)
                    {
                        short s = wave.Samples[frameBase + c];
                        int abs = s == short.MinValue ? short.MaxValue : Math.Abs((int)s);
                        if (abs > peak)
                            peak = abs;
                    }
                }

                peaks[b] = Math.Clamp(peak / 32767f, 0f, 1f);
            }

            return peaks;
        }

        /// <summary>
        /// Converts one wave to the join's channel count and then to its sample rate by linear
        /// interpolation.
        /// </summary>
        private static PcmWave MatchPcmFormat(PcmWave src, int targetRate, short targetChannels)
        {
            int inChannels = Math.Max(1, (int)src.Channels);
            int inFrames = src.Samples.Length / inChannels;

            short[] converted;
            if (inChannels == targetChannels)
            {
                // When the channel count already matches, the source array itself is used, not a
                // copy.
                converted = src.Samples;
            }
            else if (targetChannels == 1)
            {
                converted = new short[inFrames];
                for (int i = 0; i < inFrames; i++)
                {
                    int sum = 0;
                    for (int c = 0; c < inChannels; c++)
                        sum += src.Samples[i * inChannels + c];
                    // Downmixing to mono averages all channels with truncating integer division.
                    converted[i] = (short)(sum / inChannels);
                }
            }
            else
            {
                converted = new short[inFrames * targetChannels];
                for (int i = 0; i < inFrames; i++)
                {
                    for (int c = 0; c < targetChannels; c++)
                    {
                        // Upmixing repeats the last source channel, so mono fills both stereo
                        // channels, while a source with more channels keeps its first two.
                        converted[i * targetChannels + c] = src.Samples[i * inChannels + Math.Min(c, inChannels - 1)];
                    }
                }
            }

            // Waves with the target rate, an unknown rate or no frames are only relabelled with
            // the target rate, without resampling.
            if (src.SampleRate == targetRate || src.SampleRate <= 0 || inFrames == 0)
            {
                return new PcmWave { SampleRate = targetRate, Channels = targetChannels, Samples = converted };
            }

            // From 48000 Hz to 44100 Hz the ratio is about 1.088, so 48000 frames become 44100,
            // each read between two source frames.
            double ratio = (double)src.SampleRate / targetRate;
            int outFrames = Math.Max(1, (int)Math.Round(inFrames / ratio));
            short[] resampled = new short[outFrames * targetChannels];

            for (int i = 0; i < outFrames; i++)
            {
                double srcIndex = i * ratio;
                int i0 = Math.Min(inFrames - 1, (int)srcIndex);
                int i1 = Math.Min(inFrames - 1, i0 + 1);
                double t = srcIndex - i0;
                for (int c = 0; c < targetChannels; c++)
                {
                    short a = converted[i0 * targetChannels + c];
                    short b = converted[i1 * targetChannels + c];
                    int value = (int)Math.Round(a + (b - a) * t);
                    resampled[i * targetChannels + c] = (short)Math.Clamp(value, short.MinValue, short.MaxValue);
                }
            }

            return new PcmWave { SampleRate = targetRate, Channels = targetChannels, Samples = resampled };
        }

        /// <summary>
        /// Draws a 1400×460 PNG with the file name, a rate, layout and duration line, and 180
        /// mirrored rounded bars whose heights follow the sample peaks.
        /// </summary>
        public static void RenderWaveformPng(PcmWave pcm, string fileName, string outputPath)
        {
            using var surface = SkiaSharp.SKSurface.Create(
                new SkiaSharp.SKImageInfo(1400, 460, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque));

            var canvas = surface.Canvas;
            canvas.Clear(new SkiaSharp.SKColor(15, 23, 42));

            using var titleFont = new SkiaSharp.SKFont(
                SkiaSharp.SKTypeface.FromFamilyName("Segoe UI", SkiaSharp.SKFontStyle.Bold),
                22f);

            using var subtitleFont = new SkiaSharp.SKFont(
                SkiaSharp.SKTypeface.FromFamilyName("Segoe UI"),
                15f);

            using var titlePaint = new SkiaSharp.SKPaint
            {
                Color = new SkiaSharp.SKColor(248, 250, 252),
                IsAntialias = true
            };

            using var subPaint = new SkiaSharp.SKPaint
            {
                Color = new SkiaSharp.SKColor(148, 163, 184),
                IsAntialias = true
            };

            canvas.DrawText(fileName, 44, 52, SkiaSharp.SKTextAlign.Left, titleFont, titlePaint);
            canvas.DrawText(
                $"{pcm.SampleRate} Hz · {(pcm.Channels == 1 ? "Mono" : "Estéreo")} · {pcm.DurationSeconds:F2}s",
                44,
                78,
                SkiaSharp.SKTextAlign.Left,
                subtitleFont,
                subPaint);

            using var barPaint = new SkiaSharp.SKPaint
            {
                IsAntialias = true,
                Shader = SkiaSharp.SKShader.CreateLinearGradient(
                    new SkiaSharp.SKPoint(0, 110),
                    new SkiaSharp.SKPoint(0, 420),
                    new[]
                    {
                        new SkiaSharp.SKColor(56, 189, 248),
                        new SkiaSharp.SKColor(99, 102, 241)
                    },
                    null,
                    SkiaSharp.SKShaderTileMode.Clamp)
            };

            float left = 44;
            float right = 1356;
            float centerY = 265;
            float maxHeight = 145;
            int bars = 180;
            // The 1312-pixel drawing width over 180 bars gives each bar a slot of about 7.29
            // pixels.
            float barWidth = (right - left) / bars;
            // The bar's drawn width is about 62 % of its slot, which leaves gaps between bars.
            float barDrawWidth = Math.Max(2, barWidth * 0.62f);
            // Hop counts interleaved samples, not frames, so each bar's peak spans all channels,
            // and samples past 180 × hop are left out.
            int hop = Math.Max(1, pcm.Samples.Length / bars);

            for (int i = 0; i < bars; i++)
            {
                int start = i * hop;
                int end = Math.Min(pcm.Samples.Length, start + hop);
                int peak = 0;
                for (int s = start; s < end; s++)
                {
                    int abs = pcm.Samples[s] == short.MinValue ? short.MaxValue : Math.Abs((int)pcm.Samples[s]);
                    if (abs > peak)
                        peak = abs;
                }

                // Every bar is at least 3 % of the maximum height, about 4.35 pixels on each side
                // of the centre line, so silent stretches stay visible.
                float normalized = Math.Max(0.03f, peak / 32767f);
                float barHeight = normalized * maxHeight;
                float x = left + i * barWidth;
                canvas.DrawRoundRect(
                    new SkiaSharp.SKRect(x, centerY - barHeight, x + barDrawWidth, centerY + barHeight),
                    barDrawWidth * 0.5f,
                    barDrawWidth * 0.5f,
                    barPaint);
            }

            using var image = surface.Snapshot();
            using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            using var outStream = File.Create(outputPath);
            data.SaveTo(outStream);
        }

        /// <summary>
        /// Builds a success result from the file written at outPath; the size read throws if that
        /// file is missing, and the callers' exceptions end up in ConvertAsync's catch.
        /// </summary>
        private static ConversionResult BuildResult(string src, string outPath, long orig, System.Diagnostics.Stopwatch sw, string msg) => new ConversionResult
        {
            Success = true,
            SourcePath = src,
            OutputPath = outPath,
            OriginalSizeBytes = orig,
            OutputSizeBytes = new FileInfo(outPath).Length,
            Duration = sw.Elapsed,
            Message = msg
        };

        /// <summary>
        /// Looks for ffmpeg.exe in the per-user AuraDrop folder, then the TaldeBex folder, then
        /// each PATH entry in order, and returns the first one that exists. PATH entries that are
        /// empty, relative or UNC (starting with \\) are skipped, and errors from malformed entries
        /// are swallowed so one bad entry does not stop the search. Returns null when nothing is
        /// found, and callers then fall back to the Windows transcoder.
        /// </summary>
        private static string? FindFfmpegExecutable()
        {
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string candidate = Path.Combine(localApp, "AuraDrop", "ffmpeg.exe");
            if (File.Exists(candidate))
            {
                return candidate;
            }

            string legacy = Path.Combine(localApp, "TaldeBex", "ffmpeg.exe");
            if (File.Exists(legacy))
            {
                return legacy;
            }

            string? pathValue = Environment.GetEnvironmentVariable("PATH");
            if (string.IsNullOrEmpty(pathValue))
                return null;

            foreach (string directory in pathValue.Split(Path.PathSeparator))
            {
                try
                {
                    // Surrounding spaces and quotes are removed so quoted PATH entries can still
                    // be matched.
                    string trimmed = directory.Trim().Trim('"');
                    if (trimmed.Length == 0 || !Path.IsPathFullyQualified(trimmed) || trimmed.StartsWith(@"\\", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    string executable = Path.Combine(trimmed, "ffmpeg.exe");
                    if (File.Exists(executable))
                    {
                        return executable;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Builds an FFmpeg command line from the trim and mute options, letting FFmpeg choose the
        /// output format from the destination's extension.
        /// </summary>
        private static async Task RunFfmpegAsync(
            string ffmpegExe,
            string src,
            string dst,
            TimeSpan? start,
            TimeSpan? end,
            bool mute)
        {
            var args = new System.Text.StringBuilder("-y ");

            // Placing -ss before -i makes FFmpeg seek in the input before decoding.
            if (start.HasValue && start.Value > TimeSpan.Zero)
                args.Append($"-ss {start.Value.TotalSeconds:F2} ");

            args.Append($"-i \"{src}\" ");

            if (end.HasValue && end.Value > TimeSpan.Zero)
            {
                // -t takes a length, not an end time; start 5 s and end 12 s give "-ss 5.00" and
                // "-t 7.00".
                var duration = (end.Value - (start ?? TimeSpan.Zero)).TotalSeconds;
                if (duration > 0)
                    args.Append($"-t {duration:F2} ");
            }

            if (mute)
                args.Append("-an ");

            args.Append($"\"{dst}\"");

            await RunFfmpegArgsAsync(ffmpegExe, args.ToString());
        }

        /// <summary>
        /// Starts FFmpeg without a window, waits for it to exit, and throws with its error output
        /// when the exit code is not zero.
        /// </summary>
        private static async Task RunFfmpegArgsAsync(string ffmpegExe, string arguments)
        {
            var psi = new System.Diagnostics.ProcessStartInfo(ffmpegExe, arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true
            };

            using var proc = System.Diagnostics.Process.Start(psi)
                ?? throw new InvalidOperationException("Falha ao iniciar FFmpeg.");
            // Standard error is read while the process runs, so a full pipe cannot block FFmpeg
            // before it exits.
            var errTask = proc.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync();

            if (proc.ExitCode != 0)
            {
                string err = await errTask;
                throw new InvalidOperationException($"FFmpeg retornou erro: {err}");
            }
        }
    }
}
