/*
 * Routes files chosen from a wheel slice through a license check, then to a tool window, a
 * combined multi-file job, or per-file conversion by the first registered converter that accepts
 * the file's extension and category. Per-file work runs either alone or in parallel with a bounded
 * degree, and each result reaches the two events through NotifyListeners. Completion feedback
 * (sound, progress toast, revealing the output in Explorer) is applied once per run through
 * FinalizeBatchNotification, except for ConvertAsync and ReportExternalResult, which apply their
 * own. InteractiveUiEnabled gates every window, toast and Explorer launch, so with it off results
 * flow only through the events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TaldeBex.Models;
using TaldeBex.Services.Converters;
using TaldeBex.UI;
using TaldeBex.UI.Tools;

namespace TaldeBex.Services
{
    public class ConversionManager
    {
        /// <summary>
        /// Built on first access to Instance; the default Lazy mode runs the factory once even
        /// under concurrent first access. The constructor stays public, so other instances can
        /// still be created directly.
        /// </summary>
        private static readonly Lazy<ConversionManager> _instance = new(() => new ConversionManager());
        public static ConversionManager Instance => _instance.Value;

        /// <summary>
        /// Order matters: ConvertInternalAsync stops at the first converter whose CanHandle accepts
        /// the file, so earlier entries win when several could handle the same extension.
        /// </summary>
        private readonly List<IFileConverter> _converters = new();

        /// <summary>Preferências ativas.</summary>
        public UserSettings Settings { get; set; } = new();

        /// <summary>
        /// Quando false (modo automação), não abre janelas de ferramentas nem toasts
        /// interativos — relata resultados via <see cref="ResultRecorded"/>.
        /// </summary>
        public bool InteractiveUiEnabled { get; set; } = true;

        /// <summary>Notificado uma vez por arquivo concluído (ou lote resumido).</summary>
        public event Action<ConversionResult, bool>? ResultRecorded;

        /// <summary>Notificado a cada resultado relatado.</summary>
        public event Action<ConversionResult>? ConversionCompleted;

        public ConversionManager()
        {
            _converters.Add(new ImageConverter());
            _converters.Add(new OfficeDocConverter());
            _converters.Add(new PresentationConverter());
            _converters.Add(new EpubConverter());
            _converters.Add(new SpreadsheetConverter());
            _converters.Add(new PdfConverter());
            _converters.Add(new MediaConverter());
            _converters.Add(new SubtitleAndArchiveConverter());
        }

        /// <summary>Aquece cache de fontes e PdfSharp em segundo plano (sem bloquear a UI).</summary>
        public static void WarmupCachesInBackground()
        {
            // Fire-and-forget: the returned Task is not kept, and the catch below swallows every
            // exception, so a failed warmup only means the first real use pays the cost.
            Task.Run(() =>
            {
                try
                {
                    SystemFontResolver.Instance.Warmup();
                    // The font object is built and discarded only to force font resolution ahead
                    // of the first PDF job.
                    _ = new PdfSharp.Drawing.XFont("Arial", 10, PdfSharp.Drawing.XFontStyleEx.Regular);
                }
                catch
                {
                    /* ignorar falhas de prewarm */
                }
            });
        }

        /// <summary>
        /// Returns true as soon as the license allows the action. Otherwise, in interactive mode,
        /// it shows the activation dialog and checks again with the same arguments, so an
        /// activation made in the dialog takes effect immediately. Any remaining denial is
        /// published as a failed result whose SourcePath holds the feature name, not a file path.
        /// </summary>
        public bool EnsureInteractiveOperationAllowed(string actionId, string featureDisplayName, int fileCount = 1, bool consumeFreeQuota = true)
        {
            LicenseCheckResult licCheck = LicenseManager.Instance.CheckOperationAllowed(actionId, fileCount, consumeFreeQuota);
            if (licCheck.Allowed)
                return true;

            if (InteractiveUiEnabled)
            {
                // Dispatcher.Invoke blocks the calling thread until the modal ShowDialog returns,
                // so the recheck below only runs after the window closes.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var window = new LicenseActivationWindow(featureDisplayName + " — " + licCheck.Reason);
                    window.ShowDialog();
                });

                licCheck = LicenseManager.Instance.CheckOperationAllowed(actionId, fileCount, consumeFreeQuota);
                if (licCheck.Allowed)
                    return true;
            }

            NotifyListeners(new ConversionResult
            {
                Success = false,
                SourcePath = featureDisplayName,
                ErrorMessage = licCheck.Reason,
                Message = licCheck.Reason
            }, suppressToast: false);
            return false;
        }

        // --- MOTORES DE CONVERSÃO ---

        public async Task ExecuteSliceAsync(IReadOnlyList<string> rawPaths, WheelSlice slice)
        {
            // Paths that are neither an existing file nor a directory are dropped silently; if
            // none remain, nothing is reported at all.
            var files = rawPaths.Where(p => File.Exists(p) || Directory.Exists(p)).ToArray();
            if (files.Length == 0) return;
            if (!EnsureInteractiveOperationAllowed(slice.Id, slice.Label, files.Length)) return;

            // Dialog slices open their tool window and stop here, except comparepdf with two or
            // more files, which falls through to the non-dialog paths below. With interactive UI
            // off, dialog slices always fall through.
            if (slice.OpensDialog && InteractiveUiEnabled)
            {
                // Abre janelas em forma de Tools Studio
                if (!slice.Id.Equals("comparepdf", StringComparison.OrdinalIgnoreCase) || files.Length < 2)
                {
                    Application.Current.Dispatcher.Invoke(() => OpenToolDialog(files, slice));
                    return;
                }
            }

            if (slice.CombinesMultipleFiles)
            {
                // The progress toast is created only when toasts are enabled and the UI is
                // interactive; a null hud makes FinalizeBatchNotification fall back to its own
                // toast rules.
                var combinedHud = Settings.ShowToastOnComplete && InteractiveUiEnabled
                    ? ToastNotification.ShowProgress($"Processando {files.Length} arquivo(s)...", slice.ActionDescription)
                    : null;
                // RunCombinedJobAsync produces one result for the whole set; listeners get it with
                // suppressToast true because the hud or FinalizeBatchNotification already shows
                // it.
                var combined = await RunCombinedJobAsync(files, slice);
                FinalizeBatchNotification(combinedHud, combined);
                NotifyListeners(combined, suppressToast: true);
                return;
            }

            // Processamento em Lote Instantâneo (Paralelismo Seguro usando TPL)
            var batchHud = Settings.ShowToastOnComplete && InteractiveUiEnabled
                ? ToastNotification.ShowProgress(
                    files.Length > 1 ? $"Convertendo 0 de {files.Length}..." : "Processando " + Path.GetFileName(files[0]) + "...",
                    slice.ActionDescription)
                : null;
            var swTotal = Stopwatch.StartNew();

            // A single file skips Parallel.ForEachAsync. Its own result is both sent to listeners
            // and used as the final notification, instead of a summary.
            if (files.Length == 1)
            {
                var single = await ConvertInternalAsync(files[0], slice, Settings);
                swTotal.Stop();
                NotifyListeners(single, suppressToast: true);
                FinalizeBatchNotification(batchHud, single);
                return;
            }

            // Keeps parallelism between 1 and 8: a setting of 0 runs one file at a time, and 12
            // runs eight.
            int maxP = Math.Clamp(Settings.MaxParallelism, 1, 8);
            int completed = 0;
            var resultsQueue = new ConcurrentQueue<ConversionResult>();

            // Each worker converts one file, queues its result and updates the shared counter. The
            // queue holds results in completion order, not input order.
            await Parallel.ForEachAsync(
                files,
                new ParallelOptions { MaxDegreeOfParallelism = maxP },
                async (file, _) =>
                {
                    var r = await ConvertInternalAsync(file, slice, Settings);
                    resultsQueue.Enqueue(r);
                    // Interlocked gives each worker a distinct count, so progress shows 1..N even
                    // when files finish at the same moment.
                    int done = Interlocked.Increment(ref completed);
                    batchHud?.UpdateProgress(done, files.Length, $"Convertendo {done} de {files.Length}: {Path.GetFileName(file)}");
                    // Each file's result goes to listeners as it finishes; only the summary below
                    // drives sound, toast and reveal.
                    NotifyListeners(r, suppressToast: true);
                });

            swTotal.Stop();
            var resultsArray = resultsQueue.ToArray();

            int successCount = resultsArray.Count(r => r.Success);
            // The last successful result in completion order supplies the output path to reveal;
            // if none succeeded, the first queued result is used so ErrorMessage carries a real
            // failure.
            var last = resultsArray.LastOrDefault(r => r.Success) ?? resultsArray.First();
            // With 3 files and 2 successes: Success is true, BatchCount is 2, sizes sum over the 2
            // successes only, and Message reads "2/3 arquivos processados". Duration is wall-clock
            // time for the whole batch.
            var summary = new ConversionResult
            {
                Success = successCount > 0,
                SourcePath = files[0],
                OutputPath = last.OutputPath,
                OriginalSizeBytes = resultsArray.Where(r => r.Success).Sum(r => r.OriginalSizeBytes),
                OutputSizeBytes = resultsArray.Where(r => r.Success).Sum(r => r.OutputSizeBytes),
                Duration = swTotal.Elapsed,
                BatchCount = successCount,
                ErrorMessage = last.ErrorMessage,
                Message = successCount == files.Length ? $"{successCount} arquivos processados em paralelo!" : $"{successCount}/{files.Length} arquivos processados"
            };

            FinalizeBatchNotification(batchHud, summary);
        }

        /// <summary>
        /// Applies the same completion effects as a batch to a result produced elsewhere, always
        /// letting listeners show a toast.
        /// </summary>
        public void ReportExternalResult(ConversionResult result)
        {
            if (result.Success && Settings.PlaySoundOnComplete)
                PlaySuccessSound();
            RevealIfConfigured(result);
            NotifyListeners(result, suppressToast: false);
        }

        /// <summary>
        /// Single-file entry point that may use settings other than Settings. The custom settings
        /// decide sound and toast suppression, but they are not used for revealing the output.
        /// </summary>
        public async Task<ConversionResult> ConvertAsync(string sourcePath, WheelSlice slice, UserSettings? customSettings = null)
        {
            var settings = customSettings ?? Settings;
            var result = await ConvertInternalAsync(sourcePath, slice, settings);

            if (result.Success && settings.PlaySoundOnComplete)
                PlaySuccessSound();

            NotifyListeners(result, suppressToast: !settings.ShowToastOnComplete);
            return result;
        }

        private async Task<ConversionResult> ConvertInternalAsync(string sourcePath, WheelSlice slice, UserSettings settings)
        {
            // zip is checked before id resolution and the converter list, so a single path is
            // zipped on a worker thread whatever its type.
            if (slice.Id.Equals("zip", StringComparison.OrdinalIgnoreCase))
                return await Task.Run(() => SubtitleAndArchiveConverter.CompressFilesToZip(new[] { sourcePath }, settings));

            // Fast variants map to their base action id. Matching is case-insensitive, but an
            // unmatched id keeps its original casing.
            string resolvedId = slice.Id.ToLowerInvariant() switch
            {
                "compress_fast" => "compress",
                "metadata_fast" => "metadata",
                "ocr_fast" => "ocrpdf",
                "pagenumbers_fast" => "pagenumbers",
                "watermark_fast" => "watermark",
                "rotatepdf_fast" => "rotatepdf",
                "crop_fast" => "crop",
                "addbg_fast" => "addbg",
                "qrcode_fast" => "qrcode",
                _ => slice.Id
            };
            // A copy is made only when the id changed (an ordinal comparison). OpensDialog is
            // forced false on the copy, so a converter sees the base action as a direct job rather
            // than a dialog one.
            var effective = resolvedId == slice.Id ? slice : new WheelSlice
            {
                Id = resolvedId,
                Label = slice.Label,
                ActionDescription = slice.ActionDescription,
                TargetExtension = slice.TargetExtension,
                Type = slice.Type,
                IconGlyph = slice.IconGlyph,
                OpensDialog = false,
                CombinesMultipleFiles = slice.CombinesMultipleFiles
            };

            var category = FileClassifier.Classify(sourcePath);
            var ext = Path.GetExtension(sourcePath).ToLowerInvariant();

            foreach (var converter in _converters)
            {
                if (converter.CanHandle(ext, category))
                    return await converter.ConvertAsync(sourcePath, effective, settings);
            }

            // Reached when no converter accepts the extension. An extensionless path gives an
            // empty ext in both messages.
            return new ConversionResult
            {
                Success = false,
                SourcePath = sourcePath,
                ErrorMessage = $"Nenhum conversor compatível encontrado para {ext}.",
                Message = $"Formato não suportado: {ext}"
            };
        }

        /// <summary>
        /// Picks the multi-file job by lowercase id. Any id not matched below, including comparepdf
        /// with fewer than two files, falls back to zipping all files.
        /// </summary>
        private async Task<ConversionResult> RunCombinedJobAsync(string[] files, WheelSlice slice)
        {
            var id = slice.Id.ToLowerInvariant();
            if (id == "pdf")
                return await Task.Run(() => ImageConverter.BuildPdfFromImageFiles(files, Settings));
            if (id == "collage")
                return await Task.Run(() => ImageConverter.BuildCollageFromFiles(files, Settings));
            if (id == "merge")
                return await Task.Run(() => PdfConverter.MergePdfFiles(files, Settings));
            if (id == "joinaudio" || id == "audiojoin")
                return await MediaConverter.JoinAudioFilesAsync(files, Settings);
            if (id == "comparepdf" && files.Length >= 2)
            {
                // The output folder and unique name come from the first file. For example, a.pdf
                // and b.pdf give a_vs_b_diff.pdf, unless OverwriteExisting allows reusing an
                // existing name.
                var outDir = ImageConverter.ResolveOutputDir(files[0], Settings);
                var baseName = Path.GetFileNameWithoutExtension(files[0]) + "_vs_" + Path.GetFileNameWithoutExtension(files[1]) + "_diff";
                var compareOut = ImageConverter.GetUniqueFilePath(outDir, baseName, ".pdf", Settings.OverwriteExisting);
                return await PdfPowerTools.ComparePdfsAsync(files[0], files[1], compareOut);
            }
            return await Task.Run(() => SubtitleAndArchiveConverter.CompressFilesToZip(files, Settings));
        }

        private static void OpenToolDialog(string[] files, WheelSlice slice)
        {
            // Image-studio and media-trim windows receive only files[0]; other windows receive the
            // whole array. An unknown id yields null and nothing opens.
            Window? toolWindow = slice.Id.ToLowerInvariant() switch
            {
                "addbg" => new AddBgWindow(files),
                "crop" => new ImageStudioWindow(files[0], slice.Id.ToLowerInvariant()),
                "edit" => new ImageStudioWindow(files[0], slice.Id.ToLowerInvariant()),
                "annotate" => new ImageStudioWindow(files[0], slice.Id.ToLowerInvariant()),
                "redact" => new ImageStudioWindow(files[0], slice.Id.ToLowerInvariant()),
                "compress" => new CompressWindow(files),
                "metadata" => new MetadataWindow(files),
                "organize" => new PdfOrganizerWindow(files),
                "editpdf" => new PdfEditorWindow(files[0]),  // edição real de texto PDF
                "pdftables" => new PdfTableStudioWindow(files[0]), // PDF → planilha (tabelas)
                "sign" or "ocrpdf" or "signpdf" or "protect" or "croppdf" or "watermark" or "unlockpdf" or "redactpdf" or "repairpdf" or "pagenumbers" or "protectpdf" or "comparepdf" or "ocr" =>
                    new PdfStudioWindow(files, slice.Id.ToLowerInvariant()),
                "qrcode" => new QrCodeWindow(files),          // QR code
                "trim" => new MediaTrimWindow(files[0], bleepMode: false),
                "bleep" => new MediaTrimWindow(files[0], bleepMode: true),
                "channels_studio" => new MediaTrimWindow(files[0], "channels"),
                _ => null
            };

            if (toolWindow != null)
            {
                // Show is non-modal, so this returns right after the window appears; the caller's
                // Dispatcher.Invoke does not wait for the tool to finish.
                toolWindow.Show();
                toolWindow.Activate();
            }
        }

        /// <summary>
        /// Sound depends only on success. The toast either completes the existing progress hud or,
        /// when there is none, appears only if toasts are enabled in interactive mode.
        /// </summary>
        private void FinalizeBatchNotification(ToastNotification? hud, ConversionResult summary)
        {
            if (summary.Success && Settings.PlaySoundOnComplete)
                PlaySuccessSound();

            if (hud != null)
                hud.CompleteWithResult(summary);
            else if (Settings.ShowToastOnComplete && InteractiveUiEnabled)
                ToastNotification.Show(summary);

            RevealIfConfigured(summary);
        }

        private void RevealIfConfigured(ConversionResult result)
        {
            // Only a successful result in interactive mode with the setting on opens Explorer.
            if (!InteractiveUiEnabled || !result.Success || !Settings.OpenContainingFolderOnComplete)
                return;
            RevealPathInExplorer(result.OutputPath);
        }

        /// <summary>
        /// A file is shown selected in its folder, and a directory is opened directly. A path that
        /// no longer exists does nothing, and launch errors are swallowed.
        /// </summary>
        public static void RevealPathInExplorer(string path)
        {
            try
            {
                if (File.Exists(path))
                    Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else if (Directory.Exists(path))
                    Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch
            {
                // ignorar
            }
        }

        /// <summary>
        /// Both events fire synchronously on the calling thread, which during a parallel batch is a
        /// worker thread, not the UI thread.
        /// </summary>
        private void NotifyListeners(ConversionResult result, bool suppressToast)
        {
            ResultRecorded?.Invoke(result, suppressToast);
            ConversionCompleted?.Invoke(result);
        }

        private static void PlaySuccessSound()
        {
            // Any failure to play the system sound is ignored, so a missing audio device never
            // fails a conversion.
            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
        }
    }
}
