/*
 * Works as a colour picker over a still image of the whole virtual desktop. The constructor reads
 * the bounds and captures the screen before the window is shown, so the overlay is not in the
 * picture. ApplyPhysicalBounds sizes the window to those bounds in DIPs and runs again once a
 * presentation source exists. Each mouse move is turned into physical screen pixels; UpdateAt then
 * samples the frozen bitmap, fills the magnifier, and refreshes the swatch, the texts and the card
 * position. _format chooses which ScreenCaptureService.FormatColor output is shown as selected and
 * copied. Copying closes the window first, then writes the clipboard and reports through
 * ConversionManager.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;
using TaldeBex.Models;
using TaldeBex.Services;
using Rectangle = System.Drawing.Rectangle;

namespace TaldeBex.UI.Tools;

/// <summary>
/// Conta-gotas da tela. Como o overlay de captura, congela a área de trabalho virtual antes de
/// abrir e cobre todos os monitores; uma lupa 12× segue o cursor com HEX, RGB e HSL do pixel
/// central. Clique copia o formato escolhido (Tab ou a roda do mouse alternam); Esc ou clique
/// direito cancelam.
/// </summary>
public sealed class ColorPickerOverlayWindow : Window
{
    /// <summary>
    /// Pixels taken on each side of the centre. 5 gives an 11×11 patch.
    /// </summary>
    private const int SampleHalf = 5;
    private const int SampleSpan = SampleHalf * 2 + 1; // 11x11 pixels around the cursor
    private const int Zoom = 12;                        // each pixel becomes a 12x12 DIP block
    /// <summary>
    /// The index into this array is passed straight to FormatColor, so this order must match that
    /// method's numbering.
    /// </summary>
    private static readonly string[] FormatNames = { "HEX", "RGB", "HSL" };

    /// <summary>
    /// Physical-pixel rectangle of the whole desktop. X and Y are negative when a monitor sits left
    /// of or above the primary one, so they are subtracted to get bitmap coordinates.
    /// </summary>
    private readonly Rectangle _virtualBounds;
    /// <summary>Owned by this window, disposed on Closed.</summary>
    private readonly SKBitmap _frozenScreen;
    private readonly Canvas _canvas;
    private readonly Border _card;
    private readonly WriteableBitmap _lensBmp;
    /// <summary>
    /// 11 × 11 × 4 = 484 BGRA bytes, reused on every move so no buffer is allocated per event.
    /// </summary>
    private readonly byte[] _lensBuffer = new byte[SampleSpan * SampleSpan * 4];
    private readonly Border _swatch;
    private readonly TextBlock[] _formatTexts = new TextBlock[FormatNames.Length];
    private readonly TextBlock _coordsText;
    private readonly SolidColorBrush _accent = CreateFrozenBrush(Color.FromRgb(2, 132, 199));
    /// <summary>
    /// Selected format, kept in 0..FormatNames.Length-1 by CycleFormat.
    /// </summary>
    private int _format;
    private SKColor _current;

    public ColorPickerOverlayWindow()
    {
        // Both calls run before Show, so the overlay is never part of its own snapshot.
        _virtualBounds = ScreenCaptureService.GetVirtualScreenBounds();
        _frozenScreen = ScreenCaptureService.CaptureFullVirtualScreen();

        Title = "Órbita Docs — Conta-Gotas";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Cursor = Cursors.Cross;
        Background = Brushes.Black;
        // No presentation source exists yet, so this first call uses a 1:1 scale.
        ApplyPhysicalBounds();

        var root = new Grid();
        // Fills a window sized to the same bounds, so the frozen image lines up with the live
        // desktop beneath it.
        var bgImage = new Image { Source = ToolWindowShared.ToBitmapSource(_frozenScreen), Stretch = Stretch.Fill, IsHitTestVisible = false };
        RenderOptions.SetBitmapScalingMode(bgImage, BitmapScalingMode.HighQuality);
        root.Children.Add(bgImage);
        _canvas = new Canvas { Background = Brushes.Transparent };
        root.Children.Add(_canvas);

        // An 11×11 bitmap at 96 dpi shown at 132×132 DIPs. NearestNeighbor keeps each pixel a
        // sharp 12×12 block.
        _lensBmp = new WriteableBitmap(SampleSpan, SampleSpan, 96, 96, PixelFormats.Bgra32, null);
        var lensImage = new Image { Source = _lensBmp, Width = SampleSpan * Zoom, Height = SampleSpan * Zoom, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(lensImage, BitmapScalingMode.NearestNeighbor);
        var lensGrid = new Grid();
        lensGrid.Children.Add(lensImage);
        // Outline of the centre block, the pixel whose colour is shown and copied.
        lensGrid.Children.Add(new Border { Width = Zoom + 2, Height = Zoom + 2, BorderBrush = _accent, BorderThickness = new Thickness(1.5) });

        var borderBrush = CreateFrozenBrush(Color.FromRgb(203, 213, 225));
        _swatch = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(6), BorderBrush = borderBrush, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 9, 0) };
        var formats = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        for (int i = 0; i < _formatTexts.Length; i++)
        {
            _formatTexts[i] = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 12 };
            formats.Children.Add(_formatTexts[i]);
        }
        var valuesRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        valuesRow.Children.Add(_swatch);
        valuesRow.Children.Add(formats);

        _coordsText = new TextBlock { Foreground = ToolWindowShared.TextSecondary, FontFamily = new FontFamily("Consolas"), FontSize = 11, Margin = new Thickness(0, 6, 0, 0) };
        var column = new StackPanel();
        column.Children.Add(new Border { CornerRadius = new CornerRadius(8), BorderBrush = borderBrush, BorderThickness = new Thickness(1), ClipToBounds = true, Child = lensGrid });
        column.Children.Add(valuesRow);
        column.Children.Add(_coordsText);
        column.Children.Add(new TextBlock
        {
            Text = "Clique copia · Tab/roda troca formato · Esc sai",
            Foreground = ToolWindowShared.TextSecondary,
            FontSize = 10.5,
            Margin = new Thickness(0, 2, 0, 0)
        });

        // Not hit-testable, so clicks and moves over the card still reach the window. Collapsed
        // until the first UpdateAt places it.
        _card = new Border
        {
            Background = CreateFrozenBrush(Color.FromArgb(245, 255, 255, 255)),
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
            Child = column
        };
        _canvas.Children.Add(_card);
        Content = root;

        SourceInitialized += (_, _) => ApplyPhysicalBounds();
        Loaded += (_, _) =>
        {
            ApplyPhysicalBounds();
            // Samples where the cursor already is, so the lens appears before any move. Activate
            // and Focus let KeyDown receive Esc, Enter and Tab.
            var p = System.Windows.Forms.Cursor.Position;
            UpdateAt(new System.Drawing.Point(p.X, p.Y));
            Activate();
            Focus();
        };
        MouseMove += (_, e) =>
        {
            // PointToScreen returns physical pixels, which are rounded to match the bitmap grid.
            var screen = _canvas.PointToScreen(e.GetPosition(_canvas));
            UpdateAt(new System.Drawing.Point((int)Math.Round(screen.X), (int)Math.Round(screen.Y)));
        };
        MouseLeftButtonDown += (_, _) => CopyAndClose();
        MouseRightButtonDown += (_, _) => Close();
        // Scrolling down (negative Delta) moves to the next format, and scrolling up to the
        // previous one.
        MouseWheel += (_, e) => CycleFormat(e.Delta < 0 ? 1 : -1);
        KeyDown += OnKeyDown;
        Closed += (_, _) => _frozenScreen.Dispose();
    }

    private void UpdateAt(System.Drawing.Point phys)
    {
        // Samples past the frozen image's edge repeat the border pixel.
        int cx = Math.Clamp(phys.X - _virtualBounds.X, 0, _frozenScreen.Width - 1);
        int cy = Math.Clamp(phys.Y - _virtualBounds.Y, 0, _frozenScreen.Height - 1);
        int i = 0;
        // Fills rows top to bottom, matching the 44-byte stride passed to WritePixels.
        for (int dy = -SampleHalf; dy <= SampleHalf; dy++)
        {
            int y = Math.Clamp(cy + dy, 0, _frozenScreen.Height - 1);
            for (int dx = -SampleHalf; dx <= SampleHalf; dx++)
            {
                var px = _frozenScreen.GetPixel(Math.Clamp(cx + dx, 0, _frozenScreen.Width - 1), y);
                _lensBuffer[i++] = px.Blue;
                _lensBuffer[i++] = px.Green;
                _lensBuffer[i++] = px.Red;
                // Alpha is forced opaque so the lens never shows through.
                _lensBuffer[i++] = 255;
            }
        }
        _lensBmp.WritePixels(new Int32Rect(0, 0, SampleSpan, SampleSpan), _lensBuffer, SampleSpan * 4, 0);

        // Same centre pixel as the lens's middle block, which is the one copied.
        _current = _frozenScreen.GetPixel(cx, cy);
        _swatch.Background = new SolidColorBrush(Color.FromRgb(_current.Red, _current.Green, _current.Blue));
        _coordsText.Text = $"{phys.X}, {phys.Y}";
        RefreshFormatTexts();

        // 24 DIPs below-right of the cursor, flipped to the other side near the window's edges.
        _card.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Converts back to DIPs, because Canvas positions are in DIPs.
        var dip = _canvas.PointFromScreen(new Point(phys.X, phys.Y));
        double left = dip.X + 24, top = dip.Y + 24;
        // E.g. near the right edge the card moves to the cursor's left, with a 20-DIP gap.
        if (left + _card.DesiredSize.Width > ActualWidth - 12) left = dip.X - _card.DesiredSize.Width - 20;
        if (top + _card.DesiredSize.Height > ActualHeight - 12) top = dip.Y - _card.DesiredSize.Height - 20;
        // Keeps the card at least 8 DIPs inside the top-left corner after flipping.
        Canvas.SetLeft(_card, Math.Max(8, left));
        Canvas.SetTop(_card, Math.Max(8, top));
        _card.Visibility = Visibility.Visible;
    }

    private void RefreshFormatTexts()
    {
        for (int i = 0; i < _formatTexts.Length; i++)
        {
            bool selected = i == _format;
            _formatTexts[i].Text = $"{(selected ? "▸" : " ")} {FormatNames[i]}  {ScreenCaptureService.FormatColor(i, _current.Red, _current.Green, _current.Blue)}";
            _formatTexts[i].Foreground = selected ? _accent : ToolWindowShared.TextPrimary;
            _formatTexts[i].FontWeight = selected ? FontWeights.Bold : FontWeights.Normal;
        }
    }

    private void CycleFormat(int step)
    {
        // Adding Length keeps the result non-negative: from 0 with step -1, (0 - 1 + 3) % 3 = 2.
        _format = (_format + step + FormatNames.Length) % FormatNames.Length;
        RefreshFormatTexts();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
        else if (e.Key == Key.Enter) CopyAndClose();
        else if (e.Key == Key.Tab)
        {
            // Handled, so Tab does not move keyboard focus away from the overlay.
            CycleFormat(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
            e.Handled = true;
        }
    }

    private void CopyAndClose()
    {
        // The text is built before Close so the copied value does not depend on the window still
        // being open.
        var text = ScreenCaptureService.FormatColor(_format, _current.Red, _current.Green, _current.Blue);
        Close();
        try
        {
            Clipboard.SetText(text);
            ConversionManager.Instance.ReportExternalResult(new ConversionResult
            {
                Success = true,
                BatchCount = 2,
                Message = "✦ Cor copiada: " + text,
                Duration = TimeSpan.FromMilliseconds(1)
            });
        }
        catch (Exception ex)
        {
            // The clipboard can be held open by another program.
            ConversionManager.Instance.ReportExternalResult(new ConversionResult
            {
                Success = false,
                ErrorMessage = ex.Message,
                Message = "Falha ao copiar a cor: " + ex.Message
            });
        }
    }

    /// <summary>
    /// Pixels físicos da área virtual para DIPs, como no overlay de captura. Antes de existir uma
    /// presentation source os valores ficam 1:1 e são corrigidos em SourceInitialized/Loaded.
    /// </summary>
    private void ApplyPhysicalBounds()
    {
        // With 150% scaling M11 is 1/1.5, so a 3840-pixel-wide desktop becomes 2560 DIPs.
        var m = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        Left = _virtualBounds.Left * m.M11;
        Top = _virtualBounds.Top * m.M22;
        Width = _virtualBounds.Width * m.M11;
        Height = _virtualBounds.Height * m.M22;
    }

    private static SolidColorBrush CreateFrozenBrush(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }
}
