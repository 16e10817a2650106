/*
 * Sets up a compression dialog for one or more PDF or image files, with two modes: a fixed quality
 * from the slider, or a target maximum size in KB. The first file decides whether the live
 * estimate is a real trial compression of a decoded sample bitmap or, for PDFs, just a summary of
 * the chosen settings. Radio, slider, text box and preset handlers share the _useExactTarget flag
 * and call UpdateEstimate. When the save button is clicked, every file is compressed in turn, each
 * result is reported to ConversionManager, and the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TaldeBex.Models;
using TaldeBex.Services;
using TaldeBex.Services.Converters;
using SkiaSharp;

namespace TaldeBex.UI.Tools;

/// <summary>
/// Dialog de compressão de PDF / imagem com 2 estratégias:
/// 1. Qualidade — comprime com a qualidade N escolhida.
/// 2. Tamanho exato — mira em um tamanho máximo de N KB.
/// Mostra a estimativa antes/depois em tempo real.
/// </summary>
public sealed class CompressWindow : Window
{
    /// <summary>
    /// Shared by every instance; Freeze makes the brush read-only, so it can be used across threads
    /// without copying.
    /// </summary>
    private static readonly Brush AccentBrush = CreateAccentBrush();

    private static Brush CreateAccentBrush()
    {
        var b = new SolidColorBrush(Color.FromRgb(0x02, 0x84, 0xC7));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Must hold at least one path: the constructor reads files[0] directly, so an empty list
    /// throws.
    /// </summary>
    private readonly IReadOnlyList<string> _files;
    /// <summary>
    /// Only the first file's extension sets this, so it drives the estimate only; OnCompressClicked
    /// checks each file's extension again.
    /// </summary>
    private readonly bool _isPdf;
    /// <summary>
    /// Decoded once from the first image and reused for every estimate; it stays null for PDFs and
    /// is disposed when the window closes.
    /// </summary>
    private readonly SKBitmap? _sampleBitmap;
    private readonly long _firstFileBytes;
    private bool _useExactTarget;

    private readonly RadioButton _qualityModeRadio;
    private readonly RadioButton _targetModeRadio;
    private readonly Slider _qualitySlider;
    private readonly TextBox _targetKbBox;
    private readonly TextBlock _estimateText;

    public CompressWindow(IReadOnlyList<string> files)
    {
        _files = files;
        _isPdf = Path.GetExtension(files[0]).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        _firstFileBytes = new FileInfo(files[0]).Length;

        if (!_isPdf)
        {
            _sampleBitmap = ImageConverter.DecodeAnyImage(files[0]);
        }

        ToolWindowShared.ConfigureWindow(this,
            title: "Comprimir / Tamanho Exato",
            width: 520, height: 440);

        // Assigned after ConfigureWindow, so it replaces any title that call set.
        Title = "Órbita Docs — Comprimir / Tamanho Exato";

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = files.Count > 1 ? $"Comprimir {files.Count} arquivos" : $"Comprimir {Path.GetFileName(files[0])}",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = ToolWindowShared.TextPrimary,
        });
        // The header sums the sizes of all files, while the estimate uses only the first file's
        // size.
        panel.Children.Add(new TextBlock
        {
            Text = $"Tamanho original: {ConversionResult.FormatBytes(_files.Sum(f => new FileInfo(f).Length))}",
            FontSize = 12.5,
            Foreground = ToolWindowShared.TextSecondary,
            Margin = new Thickness(0, 4, 0, 18),
        });

        // ---- Modo de compressão ----
        _qualityModeRadio = new RadioButton
        {
            Content = "Compressão Inteligente por Qualidade",
            IsChecked = true,
            Foreground = ToolWindowShared.TextPrimary,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        };
        // The handler is attached after IsChecked = true is set, so it does not fire during
        // construction.
        _qualityModeRadio.Checked += (_, _) => { _useExactTarget = false; UpdateEstimate(); };
        panel.Children.Add(_qualityModeRadio);

        var qLabel = ToolWindowShared.CreateSectionLabel("Qualidade: 70%", new Thickness(22, 0, 0, 4));
        // The 20–95 range bounds every quality value passed to the converters.
        _qualitySlider = new Slider { Minimum = 20, Maximum = 95, Value = 70, Margin = new Thickness(22, 0, 0, 16) };
        _qualitySlider.ValueChanged += (_, _) =>
        {
            qLabel.Text = $"Qualidade: {(int)_qualitySlider.Value}%";
            if (!_useExactTarget) UpdateEstimate();
        };
        panel.Children.Add(qLabel);
        panel.Children.Add(_qualitySlider);

        _targetModeRadio = new RadioButton
        {
            Content = "Mirar em um Tamanho Máximo Exato (KB)",
            Foreground = ToolWindowShared.TextPrimary,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        };
        _targetModeRadio.Checked += (_, _) => { _useExactTarget = true; UpdateEstimate(); };
        panel.Children.Add(_targetModeRadio);

        var exactRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 0, 0, 10) };
        // Default target is half the first file's size in KB, at least 50: a 400 KB file gives
        // 200, a 60 KB file gives 30, which is raised to 50.
        var defaultTarget = Math.Max(50, (int)(_firstFileBytes / 1024 / 2));
        _targetKbBox = ToolWindowShared.CreateDarkTextBox(defaultTarget.ToString(), width: 110);
        _targetKbBox.TextChanged += (_, _) => { if (_useExactTarget) UpdateEstimate(); };
        exactRow.Children.Add(_targetKbBox);
        exactRow.Children.Add(new TextBlock
        {
            Text = " KB máx.",
            Foreground = ToolWindowShared.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 12, 0),
        });
        // Values of 1024 and above are labelled in whole MB (1024 → "1 MB", 2048 → "2 MB").
        foreach (var preset in new[] { 100, 250, 500, 1024, 2048 })
        {
            // The radio is checked first, so _useExactTarget is already true when the text changes
            // and TextChanged also refreshes the estimate.
            var btn = ToolWindowShared.CreateSecondaryButton(preset >= 1024 ? $"{preset / 1024} MB" : $"{preset} KB",
                (_, _) => { _targetModeRadio.IsChecked = true; _targetKbBox.Text = preset.ToString(); UpdateEstimate(); },
                padding: new Thickness(8, 5, 8, 5));
            btn.FontSize = 11;
            btn.Margin = new Thickness(0, 0, 5, 0);
            exactRow.Children.Add(btn);
        }
        panel.Children.Add(exactRow);

        // ---- Estimativa ----
        var estimateBorder = new Border
        {
            Background = ToolWindowShared.CardBg,
            BorderBrush = ToolWindowShared.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 12, 0, 18),
        };
        _estimateText = new TextBlock
        {
            Text = "Calculando estimativa...",
            Foreground = AccentBrush,
            FontWeight = FontWeights.Bold,
            FontSize = 13.5,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        estimateBorder.Child = _estimateText;
        panel.Children.Add(estimateBorder);

        panel.Children.Add(ToolWindowShared.CreatePrimaryButton("Comprimir e Salvar", OnCompressClicked));

        Content = panel;
        Closed += (_, _) => _sampleBitmap?.Dispose();

        UpdateEstimate();
    }

    private void UpdateEstimate()
    {
        // Handlers wired earlier in the constructor could run before _estimateText is assigned, so
        // the method returns without work until then.
        if (_estimateText == null) return;

        long? targetBytes = null;
        // Text that is not numeric, or 5 KB and below, leaves targetBytes null even in target
        // mode, and quality mode is used instead; "300" gives 307200 bytes.
        if (_useExactTarget && long.TryParse(_targetKbBox.Text.Trim(), out var targetKb) && targetKb > 5)
        {
            targetBytes = targetKb * 1024L;
        }

        if (_isPdf)
        {
            // Para PDF, mostra apenas a configuração escolhida
            _estimateText.Text = targetBytes.HasValue
                ? $"Meta configurada: ≤ {ConversionResult.FormatBytes(targetBytes.Value)}"
                : $"Otimização Flate + Qualidade {(int)_qualitySlider.Value}%";
            return;
        }

        // Estimativa real para imagens, comprimindo a primeira imagem
        if (_sampleBitmap != null)
        {
            int manualQ = (int)_qualitySlider.Value;
            string ext = Path.GetExtension(_files[0]);
            // Runs a full trial compression on the UI thread on each refresh, so the estimate
            // reflects what the converter would really produce for the first file.
            var (compressed, format, usedQ, dw, dh) = ImageConverter.CompressImageSmart(_sampleBitmap, ext, targetBytes, manualQ);

            // The result is negative when the file shrinks: 1,000,000 → 400,000 bytes gives −60%.
            // Math.Max keeps an empty file from dividing by zero.
            double ratio = (double)(compressed.Length - _firstFileBytes) / Math.Max(1, _firstFileBytes) * 100.0;
            _estimateText.Text = $"{ConversionResult.FormatBytes(_firstFileBytes)} → {ConversionResult.FormatBytes(compressed.Length)} ({ratio:F0}%)  ·  {dw}×{dh}px @ Q{usedQ}";
        }
    }

    private async void OnCompressClicked(object sender, RoutedEventArgs e)
    {
        // Blocks further clicks while files are processed; it is never re-enabled because the
        // window closes at the end.
        IsEnabled = false;

        // The same parse rule as UpdateEstimate; settings are read once here, so edits made during
        // processing do not affect the run.
        long? targetBytes = null;
        if (_useExactTarget && long.TryParse(_targetKbBox.Text.Trim(), out var targetKb) && targetKb > 5)
        {
            targetBytes = targetKb * 1024L;
        }
        int manualQ = (int)_qualitySlider.Value;

        var settings = ConversionManager.Instance.Settings;

        // Files are processed one at a time; a failure in one is reported and the loop goes on to
        // the next.
        foreach (var file in _files)
        {
            try
            {
                string outDir = ImageConverter.ResolveOutputDir(file, settings);
                string baseName = Path.GetFileNameWithoutExtension(file);

                if (Path.GetExtension(file).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    // The PDF output name is reserved before compression, with the extension fixed
                    // to .pdf.
                    string outPath = ImageConverter.GetUniqueFilePath(outDir, baseName + "_compressed", ".pdf", settings.OverwriteExisting);
                    ConversionResult res = await TaldeBex.Services.Converters.PdfConverter.CompressPdfAsync(file, outPath, targetBytes, manualQ);
                    ConversionManager.Instance.ReportExternalResult(res);
                }
                else
                {
                    // Decoding and encoding run on a worker thread to keep the UI responsive; the
                    // result is reported back after the await.
                    ConversionResult res = await Task.Run(() =>
                    {
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        long orig = new FileInfo(file).Length;
                        using var srcBmp = ImageConverter.DecodeAnyImage(file);

                        var (compressed, fmt, usedQ, dw, dh) = ImageConverter.CompressImageSmart(srcBmp, Path.GetExtension(file), targetBytes, manualQ);
                        // The output extension comes from the format CompressImageSmart returned,
                        // which may differ from the source extension.
                        string outPath = ImageConverter.GetUniqueFilePath(outDir, baseName + "_compressed", fmt, settings.OverwriteExisting);
                        File.WriteAllBytes(outPath, compressed);
                        sw.Stop();
                        return new ConversionResult
                        {
                            Success = true, SourcePath = file, OutputPath = outPath,
                            OriginalSizeBytes = orig, OutputSizeBytes = compressed.Length,
                            Duration = sw.Elapsed,
                            Message = $"Comprimido ({ConversionResult.FormatBytes(compressed.Length)}, Q{usedQ}): {Path.GetFileName(outPath)}",
                        };
                    });
                    ConversionManager.Instance.ReportExternalResult(res);
                }
            }
            catch (Exception ex)
            {
                // A failed file produces a result with only the source path and message; no output
                // path or sizes are set.
                ConversionManager.Instance.ReportExternalResult(new ConversionResult
                {
                    Success = false, SourcePath = file,
                    Message = $"Falha ao comprimir {Path.GetFileName(file)}: {ex.Message}",
                });
            }
        }

        // Runs after every file has been reported, which in turn fires Closed and disposes the
        // sample bitmap.
        Close();
    }
}
