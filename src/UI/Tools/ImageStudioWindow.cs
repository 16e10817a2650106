/*
 * Keeps one current bitmap plus a stack of earlier versions, and routes every edit through Apply,
 * which builds a new bitmap, pushes the old one and redraws the preview. Mouse drags on a
 * transparent canvas over the preview are mapped from preview DIPs to image pixels, then
 * dispatched by mode to crop, pixelated redaction, or rectangle and arrow annotation. Text
 * annotation uses a single click instead of a drag. Colour sliders only change the preview until
 * they are applied, either explicitly, on leaving the colour mode, or on save. Saving writes a new
 * PNG through the output settings, or hands source-less bitmaps to the capture service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SkiaSharp;
using TaldeBex.Models;
using TaldeBex.Services;
using TaldeBex.Services.Converters;
using Path = System.IO.Path;

namespace TaldeBex.UI.Tools;

/// <summary>
/// Estúdio de imagem: corte por retângulo arrastado, ajustes de cor, anotações (seta, retângulo,
/// texto) e censura pixelada de uma área arrastada. Cada operação cria uma nova versão da imagem
/// (com desfazer) e o resultado é salvo como cópia PNG; o arquivo original nunca é alterado.
/// </summary>
public sealed class ImageStudioWindow : Window
{
    /// <summary>
    /// Each entry pairs the key used by SetMode and the mouse handlers with its radio label and
    /// hint. A constructor mode missing from this table falls back to "annotate".
    /// </summary>
    private static readonly (string Mode, string Label, string Hint)[] Modes =
    {
        ("crop", "Cortar", "Arraste um retângulo sobre a imagem para cortar."),
        ("edit", "Ajustes de cor", "Mova os controles e aplique; salvar também aplica o que estiver ajustado."),
        ("annotate", "Anotar", "Seta e retângulo: arraste. Texto: clique onde ele deve começar."),
        ("redact", "Censurar", "Arraste sobre a área a censurar: ela fica pixelada de forma permanente."),
    };

    /// <summary>
    /// Swatch colours for annotations, with the first one as the starting colour. MarkSwatch finds
    /// the active swatch by comparing colour values, so each colour should appear only once.
    /// </summary>
    private static readonly SKColor[] Palette =
    {
        new(0xEF, 0x44, 0x44), new(0xF5, 0x9E, 0x0B), new(0x22, 0xC5, 0x5E),
        new(0x02, 0x84, 0xC7), SKColors.Black, SKColors.White,
    };

    /// <summary>
    /// Null when the window was built directly from a bitmap. OnSaveClicked uses this to choose
    /// between writing an edited copy and handing the image to the capture service.
    /// </summary>
    private readonly string? _sourceFile;
    /// <summary>
    /// Earlier versions, newest on top. Undo pops them back; there is no redo. Everything left on
    /// the stack is disposed when the window closes.
    /// </summary>
    private readonly Stack<SKBitmap> _undo = new();
    /// <summary>
    /// The current version. StrokeWidth and AnnotationFontSize are derived from its size, and Apply
    /// and Undo replace it.
    /// </summary>
    private SKBitmap _image;
    private string _mode;

    private readonly Image _preview;
    private readonly Canvas _overlay;
    private readonly Rectangle _dragRect;
    private readonly Line _dragLine;
    /// <summary>
    /// Drag start in overlay DIPs. It is non-null only between a drag's mouse-down and mouse-up,
    /// and that is what lets mouse-move update the guides.
    /// </summary>
    private Point? _dragStart;

    private readonly Dictionary<string, FrameworkElement> _modePanels = new();
    private readonly TextBlock _hint;
    private readonly Slider _brightness, _contrast, _saturation;
    private readonly TextBox _textBox;
    private readonly List<(Button Swatch, SKColor Color)> _swatches = new();
    private string _shape = "arrow";
    private SKColor _color = Palette[0];

    /// <summary>
    /// The chained constructor runs first, so SetMode and the first preview happen while
    /// _sourceFile is still null; neither of them reads it.
    /// </summary>
    public ImageStudioWindow(string file, string mode)
        : this(ImageConverter.DecodeAnyImage(file), Path.GetFileName(file), mode)
    {
        _sourceFile = file;
    }

    /// <summary>The window owns bitmap and disposes it (and every undo step) when it closes.</summary>
    public ImageStudioWindow(SKBitmap bitmap, string sourceLabel, string mode)
    {
        // The window takes ownership of this bitmap: Undo or the Closed handler disposes it.
        _image = bitmap;
        // An unknown mode opens the annotation tools, the callers' default.
        _mode = Array.Exists(Modes, m => m.Mode == mode) ? mode : "annotate";

        ToolWindowShared.ConfigureWindow(this, "Estúdio de Imagem — " + sourceLabel, 1080, 740);
        ResizeMode = ResizeMode.CanResize;

        // ---- Prévia com camada de arraste por cima ----
        _preview = new Image { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
        // The transparent background makes the whole canvas hit-testable, so clicks over the
        // picture reach the handlers. ClipToBounds keeps the guides from drawing outside the
        // picture.
        _overlay = new Canvas { Background = Brushes.Transparent, ClipToBounds = true, Cursor = Cursors.Cross };
        var guide = ToolWindowShared.TangerineBrush;
        // Both guides start collapsed. UpdateDragVisual shows only one of them at a time.
        _dragRect = new Rectangle { Stroke = guide, StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 4, 2 }, Visibility = Visibility.Collapsed };
        _dragLine = new Line { Stroke = guide, StrokeThickness = 3, Visibility = Visibility.Collapsed };
        _overlay.Children.Add(_dragRect);
        _overlay.Children.Add(_dragLine);
        _overlay.MouseLeftButtonDown += OnOverlayMouseDown;
        _overlay.MouseMove += OnOverlayMouseMove;
        _overlay.MouseLeftButtonUp += OnOverlayMouseUp;
        // The grid takes the image's rendered size, so the canvas covers exactly the picture.
        var stage = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The overlay is added after the image, so it sits on top and receives the mouse. DownOnly
        // means small images are shown at their own size, never enlarged.
        stage.Children.Add(_preview);
        stage.Children.Add(_overlay);
        var previewCard = new Border
        {
            Background = ToolWindowShared.CardBg, BorderBrush = ToolWindowShared.BorderSubtle, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(14), Child = stage,
        };

        // ---- Painel lateral: modos, opções do modo, desfazer e salvar ----
        var side = new StackPanel { Width = 270, Margin = new Thickness(18, 0, 0, 0) };
        side.Children.Add(new TextBlock { Text = sourceLabel, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = ToolWindowShared.TextPrimary, TextTrimming = TextTrimming.CharacterEllipsis });
        side.Children.Add(ToolWindowShared.CreateSectionLabel("Ferramenta"));
        foreach (var (m, label, _) in Modes)
        {
            // IsChecked is set before the Checked handler is attached, so building the radios
            // never calls SetMode.
            var radio = new RadioButton { Content = label, GroupName = "studioMode", IsChecked = m == _mode, Foreground = ToolWindowShared.TextPrimary, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
            radio.Checked += (_, _) => SetMode(m);
            side.Children.Add(radio);
        }
        _hint = new TextBlock { Foreground = ToolWindowShared.TextSecondary, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) };
        side.Children.Add(_hint);

        // Ajustes de cor: brilho -100..100 (±0,5 no canal), contraste e saturação em % (100 = original).
        var editPanel = new StackPanel();
        // Sliders snap to whole numbers. Every change, including the resets in ApplyAdjustments,
        // updates the caption and re-renders the preview.
        Slider AddSlider(string label, double min, double max, double value)
        {
            var caption = ToolWindowShared.CreateSectionLabel($"{label}: {value:F0}");
            var slider = new Slider { Minimum = min, Maximum = max, Value = value, IsSnapToTickEnabled = true, TickFrequency = 1 };
            slider.ValueChanged += (_, _) => { caption.Text = $"{label}: {slider.Value:F0}"; RefreshPreview(); };
            editPanel.Children.Add(caption);
            editPanel.Children.Add(slider);
            return slider;
        }
        // Brightness -100..100 is divided by 200 wherever it is used, giving -0.5..0.5. Contrast
        // and saturation are divided by 100, so 100 becomes the neutral factor 1.
        _brightness = AddSlider("Brilho", -100, 100, 0);
        _contrast = AddSlider("Contraste %", 0, 200, 100);
        _saturation = AddSlider("Saturação %", 0, 200, 100);
        var applyAdjust = ToolWindowShared.CreateSecondaryButton("Aplicar ajustes", (_, _) => ApplyAdjustments(), new Thickness(10, 6, 10, 6));
        applyAdjust.Margin = new Thickness(0, 10, 0, 0);
        editPanel.Children.Add(applyAdjust);
        // Only the colour and annotation modes have option panels. SetMode collapses every panel
        // whose key differs from the mode, so crop and redact show only the hint.
        _modePanels["edit"] = editPanel;

        // Anotações: forma, texto e cor.
        var annotatePanel = new StackPanel();
        annotatePanel.Children.Add(ToolWindowShared.CreateSectionLabel("Forma"));
        foreach (var (shape, label) in new[] { ("arrow", "Seta"), ("rect", "Retângulo"), ("text", "Texto") })
        {
            var radio = new RadioButton { Content = label, GroupName = "studioShape", IsChecked = shape == _shape, Foreground = ToolWindowShared.TextPrimary, Margin = new Thickness(0, 0, 0, 4) };
            // The shape is read at click or release time, not stored on earlier drafts.
            radio.Checked += (_, _) => _shape = shape;
            annotatePanel.Children.Add(radio);
        }
        annotatePanel.Children.Add(ToolWindowShared.CreateSectionLabel("Texto"));
        _textBox = ToolWindowShared.CreateDarkTextBox("Texto");
        annotatePanel.Children.Add(_textBox);
        annotatePanel.Children.Add(ToolWindowShared.CreateSectionLabel("Cor"));
        var swatchRow = new WrapPanel();
        foreach (var c in Palette)
        {
            var brush = new SolidColorBrush(Color.FromRgb(c.Red, c.Green, c.Blue));
            brush.Freeze();
            // Each handler captures its own palette colour. A click sets the active colour and
            // moves the thick border to this swatch.
            var swatch = ToolWindowShared.CreateStyledButton("", brush, brush, (_, _) => { _color = c; MarkSwatch(); }, new Thickness(13));
            swatch.Margin = new Thickness(0, 0, 6, 6);
            swatch.BorderBrush = ToolWindowShared.TextPrimary;
            _swatches.Add((swatch, c));
            swatchRow.Children.Add(swatch);
        }
        annotatePanel.Children.Add(swatchRow);
        _modePanels["annotate"] = annotatePanel;
        foreach (var panel in _modePanels.Values) side.Children.Add(panel);

        var undoBtn = ToolWindowShared.CreateSecondaryButton("↶ Desfazer", (_, _) => Undo(), new Thickness(10, 8, 10, 8));
        undoBtn.Margin = new Thickness(0, 18, 0, 8);
        side.Children.Add(undoBtn);
        side.Children.Add(ToolWindowShared.CreatePrimaryButton("Salvar cópia PNG", OnSaveClicked));

        var root = new DockPanel { Margin = new Thickness(20) };
        // The side panel is docked right, and the preview card, as the last child, fills the
        // remaining space.
        DockPanel.SetDock(side, Dock.Right);
        root.Children.Add(side);
        root.Children.Add(previewCard);
        Content = root;

        // Disposes the current bitmap and every undo step. Save closes the window only after its
        // file or capture call returns.
        Closed += (_, _) =>
        {
            _image.Dispose();
            foreach (var step in _undo) step.Dispose();
        };

        MarkSwatch();
        // _mode already equals the argument here, so the branch that applies pending adjustments
        // is skipped. This call only sets the hint, panels, cursor and first preview.
        SetMode(_mode);
    }

    // Traço e fonte acompanham o tamanho da imagem: 1920 px de lado maior dá traço 7,7 e fonte 48.
    private float StrokeWidth => Math.Max(3f, Math.Max(_image.Width, _image.Height) / 250f);
    /// <summary>
    /// Example: a 400 px image gives 400 / 40 = 10, so the 18 floor applies. Its stroke gives 1.6,
    /// so the floor of 3 applies.
    /// </summary>
    private float AnnotationFontSize => Math.Max(18f, Math.Max(_image.Width, _image.Height) / 40f);

    /// <summary>
    /// True when any slider is off its neutral value. Saving applies the adjustments only when this
    /// is true.
    /// </summary>
    private bool AdjustmentsPending => _brightness.Value != 0 || _contrast.Value != 100 || _saturation.Value != 100;

    private void SetMode(string mode)
    {
        // Leaving the colour tools keeps what the sliders show instead of dropping it.
        if (_mode == "edit" && mode != "edit") ApplyAdjustments();
        _mode = mode;
        // Callers pass only keys present in Modes, so Find always hits.
        _hint.Text = Array.Find(Modes, m => m.Mode == mode).Hint;
        foreach (var (m, panel) in _modePanels) panel.Visibility = m == mode ? Visibility.Visible : Visibility.Collapsed;
        // Colour mode shows a plain cursor because OnOverlayMouseDown ignores clicks in that mode.
        _overlay.Cursor = mode == "edit" ? Cursors.Arrow : Cursors.Cross;
        RefreshPreview();
    }

    private void MarkSwatch()
    {
        foreach (var (swatch, c) in _swatches) swatch.BorderThickness = new Thickness(c == _color ? 3 : 1);
    }

    /// <summary>
    /// In colour mode with pending values, a temporary adjusted copy is rendered and disposed at
    /// the end of the block. _image itself changes only when the adjustments are applied.
    /// </summary>
    private void RefreshPreview()
    {
        if (_mode == "edit" && AdjustmentsPending)
        {
            using var adjusted = ImageConverter.AdjustColors(_image, (float)_brightness.Value / 200f, (float)_contrast.Value / 100f, (float)_saturation.Value / 100f);
            _preview.Source = ToolWindowShared.ToBitmapSource(adjusted);
        }
        else
        {
            _preview.Source = ToolWindowShared.ToBitmapSource(_image);
        }
    }

    /// <summary>Replaces the image with the operation's result; the previous version goes to the undo stack.</summary>
    private void Apply(Func<SKBitmap, SKBitmap> operation)
    {
        // The operation runs before any state changes, so if it throws, the image and the undo
        // stack stay as they were. It must return a new bitmap because the input is kept for undo.
        var next = operation(_image);
        _undo.Push(_image);
        _image = next;
        RefreshPreview();
    }

    private void Undo()
    {
        if (_undo.Count == 0) return;
        // The current version can no longer be reached, since there is no redo, so it is released
        // here.
        _image.Dispose();
        _image = _undo.Pop();
        RefreshPreview();
    }

    private void ApplyAdjustments()
    {
        if (!AdjustmentsPending) return;
        // Uses the same factor mapping as RefreshPreview, so the applied result matches what the
        // preview showed.
        float b = (float)_brightness.Value / 200f, c = (float)_contrast.Value / 100f, s = (float)_saturation.Value / 100f;
        Apply(img => ImageConverter.AdjustColors(img, b, c, s));
        // Resetting to neutral is needed after the result becomes _image. Otherwise RefreshPreview
        // would apply the same adjustment a second time on top of it.
        _brightness.Value = 0;
        _contrast.Value = 100;
        _saturation.Value = 100;
    }

    /// <summary>Preview (DIP) to image pixels; the canvas has the rendered image's size.</summary>
    private SKPoint ToPixel(Point p) => new(
        (float)(Math.Clamp(p.X, 0, _overlay.ActualWidth) / _overlay.ActualWidth * _image.Width),
        (float)(Math.Clamp(p.Y, 0, _overlay.ActualHeight) / _overlay.ActualHeight * _image.Height));

    private void OnOverlayMouseDown(object sender, MouseButtonEventArgs e)
    {
        // The size check skips clicks before layout and guards ToPixel against dividing by zero.
        if (_mode == "edit" || _overlay.ActualWidth < 1 || _overlay.ActualHeight < 1) return;
        var pos = e.GetPosition(_overlay);
        if (_mode == "annotate" && _shape == "text")
        {
            var text = _textBox.Text.Trim();
            var at = ToPixel(pos);
            // Text is placed with a single click at the pixel under the cursor. Whitespace-only
            // text does nothing and starts no drag.
            if (text.Length > 0) Apply(img => ImageConverter.DrawText(img, text, at, _color, AnnotationFontSize));
            return;
        }
        _dragStart = pos;
        // Capturing the mouse keeps move and up events arriving when the drag leaves the picture.
        _overlay.CaptureMouse();
        UpdateDragVisual(pos);
    }

    private void OnOverlayMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragStart != null) UpdateDragVisual(e.GetPosition(_overlay));
    }

    private void UpdateDragVisual(Point pos)
    {
        var start = _dragStart!.Value;
        // Only the arrow annotation previews as a line. Crop, redact and rectangle all preview as
        // the dashed rectangle.
        bool arrow = _mode == "annotate" && _shape == "arrow";
        _dragLine.Visibility = arrow ? Visibility.Visible : Visibility.Collapsed;
        _dragRect.Visibility = arrow ? Visibility.Collapsed : Visibility.Visible;
        if (arrow)
        {
            _dragLine.X1 = start.X; _dragLine.Y1 = start.Y; _dragLine.X2 = pos.X; _dragLine.Y2 = pos.Y;
            return;
        }
        // The rectangle is normalised from any drag direction. Example: start (100,50), current
        // (40,80) gives left 40, top 50, size 60×30.
        Canvas.SetLeft(_dragRect, Math.Min(start.X, pos.X));
        Canvas.SetTop(_dragRect, Math.Min(start.Y, pos.Y));
        _dragRect.Width = Math.Abs(pos.X - start.X);
        _dragRect.Height = Math.Abs(pos.Y - start.Y);
    }

    private void OnOverlayMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Handles only drags that began on this canvas; text clicks never set _dragStart.
        if (_dragStart is not Point start) return;
        _dragStart = null;
        _overlay.ReleaseMouseCapture();
        _dragRect.Visibility = _dragLine.Visibility = Visibility.Collapsed;
        var end = e.GetPosition(_overlay);
        // A drag shorter than 4 DIP on both axes is a plain click and changes nothing.
        if (Math.Abs(end.X - start.X) < 4 && Math.Abs(end.Y - start.Y) < 4) return;

        // Example of ToPixel: an overlay 540 DIP wide over a 1080 px image maps x = 270 to pixel
        // 540. Points are clamped to the canvas first.
        SKPoint a = ToPixel(start), b = ToPixel(end);
        var rect = new SKRect(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        var color = _color;
        // Colour and stroke are read now, and the stroke is based on the image size before the
        // edit.
        float stroke = StrokeWidth;
        switch (_mode)
        {
            case "crop":
                // A drag along or outside an edge rounds to an empty area: nothing to crop.
                var area = SKRectI.Round(rect);
                if (area.Width < 1 || area.Height < 1) return;
                // The crop uses the rounded integer pixel rectangle.
                Apply(img => ImageConverter.CropBitmap(img, area));
                break;
            // Example: a rect starting at x = 200 on a 1000 px wide image gives a left fraction of
            // 0.2. Pixelation is drawn on a copy, so undo keeps the unredacted version.
            case "redact":
                // Same pixelation as the PDF redaction, with the box given as fractions of the image.
                Apply(img => ImageConverter.DrawOnCopy(img, canvas => PdfPowerTools.ApplyRedactionRectToBitmap(img, canvas,
                    new PdfRedactionRect(0, rect.Left / img.Width, rect.Top / img.Height, rect.Width / img.Width, rect.Height / img.Height, Pixelate: true))));
                break;
            // Any other annotate drag is an arrow. Text never reaches this switch because it is
            // handled on mouse-down.
            case "annotate" when _shape == "rect":
                Apply(img => ImageConverter.DrawRectangle(img, rect, color, stroke));
                break;
            case "annotate":
                Apply(img => ImageConverter.DrawArrow(img, a, b, color, stroke));
                break;
        }
    }

    private void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        // Slider values still pending are baked in before writing, so the saved file matches the
        // preview.
        ApplyAdjustments();
        if (_sourceFile == null)
        {
            // Captures (print/pin) have no source file: the capture service picks the folder and
            // reports the result.
            ScreenCaptureService.SaveCaptureToFile(_image, false);
            Close();
            return;
        }

        var sw = Stopwatch.StartNew();
        try
        {
            var settings = ConversionManager.Instance.Settings;
            string outDir = ImageConverter.ResolveOutputDir(_sourceFile, settings);
            // The output name is the source name plus "_edit" and ".png", placed in the folder
            // chosen from the settings. The OverwriteExisting setting is passed on when picking a
            // free path.
            string outPath = ImageConverter.GetUniqueFilePath(outDir, Path.GetFileNameWithoutExtension(_sourceFile) + "_edit", ".png", settings.OverwriteExisting);
            using (var img = SKImage.FromBitmap(_image))
            using (var data = img.Encode(SKEncodedImageFormat.Png, 100))
            using (var fs = File.Create(outPath))
                data.SaveTo(fs);
            sw.Stop();
            // The result carries both file sizes and the time spent encoding and writing.
            ConversionManager.Instance.ReportExternalResult(new ConversionResult
            {
                Success = true, SourcePath = _sourceFile, OutputPath = outPath,
                OriginalSizeBytes = new FileInfo(_sourceFile).Length, OutputSizeBytes = new FileInfo(outPath).Length,
                Duration = sw.Elapsed, Message = $"Imagem editada salva: {Path.GetFileName(outPath)}",
            });
            Close();
        }
        catch (Exception ex)
        {
            // The window stays open so the edits are not lost.
            ConversionManager.Instance.ReportExternalResult(new ConversionResult
            {
                Success = false, SourcePath = _sourceFile, ErrorMessage = ex.Message,
                Duration = sw.Elapsed, Message = "Falha ao salvar a imagem: " + ex.Message,
            });
        }
    }
}
