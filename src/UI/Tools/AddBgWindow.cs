/*
 * Each image is framed by a closure that CurrentRenderer builds from the current controls.
 * UpdatePreview runs that closure on the sample bitmap whenever a control changes. OnSaveClicked
 * takes one closure and runs it on every file, off the UI thread, and reports each result to
 * ConversionManager. The file constructor decodes the first file as the sample. The capture
 * constructor passes an empty file list, and that empty list is what later sends saving to
 * ScreenCaptureService. Both paths give the sample to the window, which disposes it on Closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SkiaSharp;
using TaldeBex.Models;
using TaldeBex.Services;
using TaldeBex.Services.Converters;

namespace TaldeBex.UI.Tools;

/// <summary>
/// Add BG / Moldura: põe cada imagem sobre um fundo de cor sólida ou gradiente, com margem, cantos
/// arredondados, sombra e proporção final (ImageConverter.RenderWithBackground). A prévia usa a
/// primeira imagem; salvar aplica as mesmas opções a todas e grava PNG.
/// </summary>
public sealed class AddBgWindow : Window
{
    /// <summary>
    /// Presets[0] fills the colour boxes at start and is also the fallback for text that does not
    /// parse. A preset whose start equals its end, such as Branco, ticks the solid box when
    /// clicked.
    /// </summary>
    private static readonly (string Name, string Start, string End)[] Presets =
    {
        // Aurora é o mesmo gradiente do "MOLDURA JÁ" direto.
        ("Aurora", "#06B6D4", "#4F46E5"), ("Pôr do sol", "#F97316", "#DB2777"), ("Menta", "#34D399", "#0EA5E9"),
        ("Grafite", "#1E293B", "#475569"), ("Branco", "#FFFFFF", "#FFFFFF"),
    };

    /// <summary>
    /// CurrentRenderer reads these entries by the combo's SelectedIndex, so this order must match
    /// the order in which the labels are added to the combo.
    /// </summary>
    private static readonly (string Label, double? Ratio)[] Aspects =
        { ("Livre", null), ("1:1", 1.0), ("4:3", 4 / 3.0), ("16:9", 16 / 9.0), ("9:16", 9 / 16.0), ("4:5", 0.8) };

    /// <summary>
    /// Empty for a capture. OnSaveClicked picks its save path from this count.
    /// </summary>
    private readonly IReadOnlyList<string> _files;
    /// <summary>
    /// Used to render every preview and disposed when the window closes, so it must not be used
    /// after Closed.
    /// </summary>
    private readonly SKBitmap _sample;
    private readonly Image _preview;
    private readonly TextBox _startBox, _endBox;
    private readonly CheckBox _solidCheck;
    private readonly Slider _padding, _radius, _shadow;
    private readonly ComboBox _aspectCombo;

    /// <summary>
    /// Needs at least one file because files[0] is decoded for the preview. Three files give the
    /// label "3 imagens", one file gives its name.
    /// </summary>
    public AddBgWindow(string[] files)
        : this(ImageConverter.DecodeAnyImage(files[0]), files.Length > 1 ? $"{files.Length} imagens" : Path.GetFileName(files[0]), files)
    {
    }

    /// <summary>A capture with no file: the window owns bitmap and disposes it when it closes.</summary>
    public AddBgWindow(SKBitmap bitmap, string sourceLabel)
        : this(bitmap, sourceLabel, Array.Empty<string>())
    {
    }

    private AddBgWindow(SKBitmap sample, string sourceLabel, IReadOnlyList<string> files)
    {
        _sample = sample;
        _files = files;

        ToolWindowShared.ConfigureWindow(this, "Add BG / Moldura — " + sourceLabel, 980, 660);

        _preview = new Image { Stretch = Stretch.Uniform };
        var previewCard = new Border
        {
            Background = ToolWindowShared.CardBg, BorderBrush = ToolWindowShared.BorderSubtle, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(14), Child = _preview,
        };

        var panel = new StackPanel { Width = 310, Margin = new Thickness(0, 0, 18, 0) };
        panel.Children.Add(new TextBlock { Text = "Fundo para " + sourceLabel, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = ToolWindowShared.TextPrimary, TextTrimming = TextTrimming.CharacterEllipsis });

        panel.Children.Add(ToolWindowShared.CreateSectionLabel("Fundo pronto"));
        var presetRow = new WrapPanel();
        panel.Children.Add(presetRow);

        panel.Children.Add(ToolWindowShared.CreateSectionLabel("Cores (hex): início → fim do gradiente"));
        var colorRow = new StackPanel { Orientation = Orientation.Horizontal };
        _startBox = ToolWindowShared.CreateDarkTextBox(Presets[0].Start, 120);
        _endBox = ToolWindowShared.CreateDarkTextBox(Presets[0].End, 120);
        colorRow.Children.Add(_startBox);
        colorRow.Children.Add(new TextBlock { Text = " → ", Foreground = ToolWindowShared.TextSecondary, VerticalAlignment = VerticalAlignment.Center });
        colorRow.Children.Add(_endBox);
        panel.Children.Add(colorRow);
        _solidCheck = new CheckBox { Content = "Cor sólida (só a primeira cor)", Foreground = ToolWindowShared.TextPrimary, Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(_solidCheck);

        // Captures panel and adds a caption plus a slider. Snapping to ticks of 1 keeps values
        // whole, and each change rewrites the caption and re-renders the preview.
        Slider AddSlider(string label, double max, double value)
        {
            var caption = ToolWindowShared.CreateSectionLabel($"{label}: {value:F0}");
            var slider = new Slider { Minimum = 0, Maximum = max, Value = value, IsSnapToTickEnabled = true, TickFrequency = 1 };
            slider.ValueChanged += (_, _) => { caption.Text = $"{label}: {slider.Value:F0}"; UpdatePreview(); };
            panel.Children.Add(caption);
            panel.Children.Add(slider);
            return slider;
        }
        // The margin is a share of each image's shorter side, so one setting suits images of any
        // size; 16% is close to the one sixth the direct "MOLDURA JÁ" uses.
        _padding = AddSlider("Margem (% do lado menor)", 50, 16);
        _radius = AddSlider("Cantos arredondados (px)", 80, 18);
        _shadow = AddSlider("Sombra (px)", 60, 22);

        panel.Children.Add(ToolWindowShared.CreateSectionLabel("Proporção final"));
        _aspectCombo = new ComboBox { Margin = new Thickness(0, 0, 0, 18) };
        foreach (var (label, _) in Aspects) _aspectCombo.Items.Add(label);
        _aspectCombo.SelectedIndex = 0;
        panel.Children.Add(_aspectCombo);

        // The button text carries the count, e.g. "Aplicar e Salvar 4 PNG" for four files.
        panel.Children.Add(ToolWindowShared.CreatePrimaryButton(files.Count > 1 ? $"Aplicar e Salvar {files.Count} PNG" : "Aplicar e Salvar PNG", OnSaveClicked));

        foreach (var (name, start, end) in Presets)
        {
            var btn = ToolWindowShared.CreateSecondaryButton(name, (_, _) =>
            {
                _startBox.Text = start;
                _endBox.Text = end;
                // Picking a preset with equal colours switches to solid mode, and any other preset
                // switches back to gradient.
                _solidCheck.IsChecked = start == end;
            }, new Thickness(8, 5, 8, 5));
            btn.Margin = new Thickness(0, 0, 6, 6);
            presetRow.Children.Add(btn);
        }
        // Each of these edits fires UpdatePreview. A preset click can fire it up to three times.
        _startBox.TextChanged += (_, _) => UpdatePreview();
        _endBox.TextChanged += (_, _) => UpdatePreview();
        _solidCheck.Checked += (_, _) => UpdatePreview();
        _solidCheck.Unchecked += (_, _) => UpdatePreview();
        _aspectCombo.SelectionChanged += (_, _) => UpdatePreview();

        var root = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(panel, Dock.Left);
        root.Children.Add(panel);
        root.Children.Add(previewCard);
        Content = root;

        // Frees the sample bitmap that both constructor paths hand over to the window.
        Closed += (_, _) => _sample.Dispose();
        UpdatePreview();
    }

    /// <summary>
    /// Reads the controls on the UI thread and returns the renderer, which can then run on any
    /// thread. A colour that does not parse falls back to the Aurora colours.
    /// </summary>
    private Func<SKBitmap, SKBitmap> CurrentRenderer()
    {
        // Text such as "abc!" fails TryParse and uses the Aurora start colour instead, so the
        // preview never throws on bad input.
        var start = SKColor.TryParse(_startBox.Text.Trim(), out var s) ? s : SKColor.Parse(Presets[0].Start);
        var end = _solidCheck.IsChecked == true ? start
            : SKColor.TryParse(_endBox.Text.Trim(), out var e) ? e : SKColor.Parse(Presets[0].End);
        // The slider value becomes a fraction: 16 gives 0.16, so a 1000×600 image gets round(600 ×
        // 0.16) = 96 px of margin.
        double paddingShare = _padding.Value / 100;
        float radius = (float)_radius.Value, shadow = (float)_shadow.Value;
        // Math.Max guards a SelectedIndex of -1, which a combo reports when nothing is selected.
        double? ratio = Aspects[Math.Max(0, _aspectCombo.SelectedIndex)].Ratio;
        // Only locals are captured, so the closure touches no controls and can run inside
        // Task.Run.
        return fg => ImageConverter.RenderWithBackground(fg, start, end, null,
            (int)Math.Round(Math.Min(fg.Width, fg.Height) * paddingShare), radius, shadow, ratio);
    }

    private void UpdatePreview()
    {
        // Handlers can fire while the constructor is still building the controls.
        if (_aspectCombo == null || _preview == null) return;
        // The whole sample is re-rendered on each change, and the rendered bitmap is disposed when
        // the method returns.
        using var rendered = CurrentRenderer()(_sample);
        _preview.Source = ToolWindowShared.ToBitmapSource(rendered);
    }

    private async void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        // Blocks a second click and all edits while saving. The window closes at the end instead
        // of being re-enabled.
        IsEnabled = false;
        // Taken once on the UI thread, so every file gets the same options.
        var render = CurrentRenderer();

        if (_files.Count == 0)
        {
            // Captures have no source file: the capture service picks the folder and reports.
            using var framed = render(_sample);
            ScreenCaptureService.SaveCaptureToFile(framed, false);
            Close();
            return;
        }

        var settings = ConversionManager.Instance.Settings;
        // Files run one after another: each Task.Run is awaited before the next file starts.
        foreach (var file in _files)
        {
            // Decoding, rendering and writing run off the UI thread; a file that fails is reported
            // and the others still run.
            var result = await Task.Run(() =>
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    using var src = ImageConverter.DecodeAnyImage(file);
                    using var framed = render(src);
                    string outDir = ImageConverter.ResolveOutputDir(file, settings);
                    // photo.jpg becomes photo_bg.png in the resolved folder. GetUniqueFilePath
                    // decides, using OverwriteExisting, whether an existing file is reused or the
                    // name changes.
                    string outPath = ImageConverter.GetUniqueFilePath(outDir, Path.GetFileNameWithoutExtension(file) + "_bg", ".png", settings.OverwriteExisting);
                    using (var img = SKImage.FromBitmap(framed))
                    using (var data = img.Encode(SKEncodedImageFormat.Png, 100))
                    using (var fs = File.Create(outPath))
                        data.SaveTo(fs);
                    sw.Stop();
                    return new ConversionResult
                    {
                        Success = true, SourcePath = file, OutputPath = outPath,
                        OriginalSizeBytes = new FileInfo(file).Length, OutputSizeBytes = new FileInfo(outPath).Length,
                        Duration = sw.Elapsed, Message = $"Fundo adicionado: {Path.GetFileName(outPath)}",
                    };
                }
                catch (Exception ex)
                {
                    // Elapsed still holds the time spent until the failure.
                    return new ConversionResult
                    {
                        Success = false, SourcePath = file, ErrorMessage = ex.Message,
                        Duration = sw.Elapsed, Message = "Falha ao adicionar fundo: " + ex.Message,
                    };
                }
            });
            // Runs back on the UI thread after the await, one report per file.
            ConversionManager.Instance.ReportExternalResult(result);
        }

        Close();
    }
}
