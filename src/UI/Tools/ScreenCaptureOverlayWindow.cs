/*
 * Shows a topmost, borderless window over the whole virtual desktop. It displays a screenshot
 * frozen at construction and lets the user pick a region by dragging, or by clicking the window
 * under the cursor. Mouse handlers turn canvas DIP positions into physical screen pixels and keep
 * the selection in physical pixels in _currentPhysRect. They convert back to DIPs only to draw the
 * dim cutout, border, size badge, magnifier and action pill. On release, _mode decides what
 * happens: hand the rectangle to a callback, run OCR and close, or lock the selection and offer
 * actions that crop the frozen screenshot. The screenshot is disposed when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using SkiaSharp;
using TaldeBex.Services;
using TaldeBex.Models;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Path = System.Windows.Shapes.Path;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Windows.Size;

namespace TaldeBex.UI.Tools
{
    public sealed class ScreenCaptureOverlayWindow : Window
    {
        /// <summary>
        /// An odd size, so UpdateMagnifier samples the same number of pixels on each side of the
        /// cursor. The buffer size, the bitmap size and the WritePixels stride are all derived from
        /// this value.
        /// </summary>
        private const int MagnifierSampleSpan = 17; // 17x17 center sample
        private const int MagnifierZoom = 8;        // Expanded magnification

        /// <summary>
        /// Chooses the hint text, whether windows under the cursor are highlighted, and what
        /// OnMouseLeftButtonUp does with a finished selection.
        /// </summary>
        private readonly CaptureQuickMode _mode;
        /// <summary>
        /// Invoked only in RegionPickerOnly mode, after Close, with the clipped physical rectangle;
        /// when null, the picked region is simply dropped.
        /// </summary>
        private readonly Action<Rectangle>? _onRegionPicked;
        /// <summary>
        /// Physical pixel bounds of the virtual screen. Subtracting its X and Y maps a screen point
        /// to a pixel of _frozenScreen: with X = -1920 and Y = 0, the screen point (-1900, 10)
        /// becomes bitmap pixel (20, 10).
        /// </summary>
        private readonly Rectangle _virtualBounds;
        /// <summary>
        /// Read by every crop and magnifier sample, so what the user sees never changes while the
        /// overlay is open. The Closed handler disposes it, which is why each action crops before
        /// calling Close.
        /// </summary>
        private readonly SKBitmap _frozenScreen;
        /// <summary>
        /// Filled in OnSourceInitialized and passed to every hover lookup; it is zero before that.
        /// </summary>
        private nint _hwnd;

        /// <summary>
        /// True only between a left press and its release, while this window holds mouse capture.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Set only in the default mode once a selection is accepted. While it is set, hover
        /// tracking stops, Enter and Ctrl+C copy, and the action pill stays visible.
        /// </summary>
        private bool _hasLockedSelection;
        /// <summary>
        /// Set while OCR runs, so mouse presses, moves and keyboard copies are ignored. Escape and
        /// right-click still close the window.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Anchor of the current drag in physical screen pixels; NormalizePhysicalRect pairs it
        /// with the moving cursor point.
        /// </summary>
        private System.Drawing.Point _dragStartPhys;
        /// <summary>
        /// The rectangle CreateSelectedCropBitmap crops. A press sets it to 1 × 1, each move
        /// updates it, and the release clips it to _virtualBounds.
        /// </summary>
        private Rectangle _currentPhysRect;
        /// <summary>
        /// Last window rectangle found under the cursor while not dragging, unclipped; the release
        /// handler uses it to turn a plain click into a window selection.
        /// </summary>
        private Rectangle? _hoveredWindowPhys;

        private readonly Grid _rootGrid;
        private readonly Canvas _hudCanvas;
        private readonly Path _dimOverlay;
        /// <summary>
        /// Together with _cutoutDimGeo under the EvenOdd rule, the region inside the outer
        /// rectangle but outside the cutout is filled, leaving the selection undimmed. An empty
        /// cutout dims the whole screen.
        /// </summary>
        private readonly RectangleGeometry _outerDimGeo;
        private readonly RectangleGeometry _cutoutDimGeo;
        private readonly GeometryGroup _dimGroup;
        
        private readonly Border _selectionBorder;
        private readonly Border _sizeBadge;
        private readonly TextBlock _sizeBadgeText;
        private readonly Border _hintPill;
        private readonly TextBlock _hintText;

        private readonly Border _magnifierCard;
        private readonly Image _magnifierImage;
        /// <summary>
        /// A 17 × 17 Bgra32 bitmap that UpdateMagnifier rewrites in full from _magnifierBuffer,
        /// which holds 17 × 17 × 4 = 1156 bytes.
        /// </summary>
        private readonly WriteableBitmap _magnifierBmp;
        private readonly byte[] _magnifierBuffer;
        private readonly Border _magnifierSwatch;
        private readonly TextBlock _magnifierHexText;
        private readonly TextBlock _magnifierCoordsText;

        private readonly Border _actionPill;

        public ScreenCaptureOverlayWindow(CaptureQuickMode mode = CaptureQuickMode.StandardInteractive, Action<Rectangle>? onRegionPicked = null)
        {
            _mode = mode;
            _onRegionPicked = onRegionPicked;
            _virtualBounds = ScreenCaptureService.GetVirtualScreenBounds();
            // Taken here, before this window can be shown. Every later pixel read uses this bitmap
            // rather than the live screen.
            _frozenScreen = ScreenCaptureService.CaptureFullVirtualScreen();

            Title = "Órbita Docs — Captura de Tela";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // The window paints the frozen screenshot itself, so it can stay opaque.
            AllowsTransparency = false;
            Topmost = true;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Cursor = Cursors.Cross;
            Background = Brushes.Black;

            // First estimate of the bounds in DIPs, from the system DPI: a 3840-pixel-wide desktop
            // at 144 DPI (scale 1.5) gives Width 2560. ApplyPhysicalBoundsToWindow corrects this
            // once a presentation source exists.
            var (dpiScaleX, dpiScaleY) = GetSystemDpiScale();
            Left = _virtualBounds.Left / dpiScaleX;
            Top = _virtualBounds.Top / dpiScaleY;
            Width = _virtualBounds.Width / dpiScaleX;
            Height = _virtualBounds.Height / dpiScaleY;

            _rootGrid = new Grid { Background = Brushes.Black };

            // Stretched over the whole window, which spans the virtual bounds, so the image lines
            // up with the real screen underneath.
            var bgImage = new Image
            {
                Source = ToolWindowShared.ToBitmapSource(_frozenScreen),
                Stretch = Stretch.Fill,
                IsHitTestVisible = false
            };
            RenderOptions.SetBitmapScalingMode(bgImage, BitmapScalingMode.HighQuality);
            _rootGrid.Children.Add(bgImage);

            // Native GPU dimming layer composite
            _outerDimGeo = new RectangleGeometry(new Rect(0, 0, Width, Height));
            _cutoutDimGeo = new RectangleGeometry(Rect.Empty);
            _dimGroup = new GeometryGroup { FillRule = FillRule.EvenOdd };
            _dimGroup.Children.Add(_outerDimGeo);
            _dimGroup.Children.Add(_cutoutDimGeo);

            _dimOverlay = new Path
            {
                Fill = CreateFrozenBrush(Color.FromArgb(128, 15, 23, 42)),
                Data = _dimGroup,
                IsHitTestVisible = false
            };
            _rootGrid.Children.Add(_dimOverlay);

            // A Transparent background, unlike a null one, makes the canvas hit-testable. The
            // image, dim layer and HUD parts all have IsHitTestVisible false, so mouse positions
            // are read against this canvas.
            _hudCanvas = new Canvas { Background = Brushes.Transparent };
            _rootGrid.Children.Add(_hudCanvas);

            _selectionBorder = new Border
            {
                BorderBrush = CreateFrozenBrush(Color.FromRgb(2, 132, 199)),
                BorderThickness = new Thickness(2),
                Background = Brushes.Transparent,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            _hudCanvas.Children.Add(_selectionBorder);

            _sizeBadgeText = new TextBlock
            {
                Foreground = ToolWindowShared.TextPrimary,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Consolas")
            };
            _sizeBadge = new Border
            {
                Background = CreateFrozenBrush(Color.FromArgb(245, 255, 255, 255)),
                BorderBrush = CreateFrozenBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(9, 4, 9, 4),
                Child = _sizeBadgeText,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            _hudCanvas.Children.Add(_sizeBadge);

            // The hint text depends on the mode; any mode other than the two named ones gets the
            // general drag-or-click instruction.
            string instruction = mode switch
            {
                CaptureQuickMode.DirectOcrSniper => "OCR Sniper: Arraste sobre o texto para copiar automaticamente · Esc para sair",
                CaptureQuickMode.RegionPickerOnly => "Arraste para escolher a área de gravação (ou clique em uma janela) · Esc para cancelar",
                _ => "Arraste para selecionar · Clique numa janela para capturar · Esc para cancelar"
            };
            _hintText = new TextBlock
            {
                Text = instruction,
                Foreground = ToolWindowShared.TextPrimary,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold
            };
            _hintPill = new Border
            {
                Background = CreateFrozenBrush(Color.FromArgb(245, 255, 255, 255)),
                BorderBrush = CreateFrozenBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(16, 8, 16, 8),
                Child = _hintText,
                IsHitTestVisible = false
            };
            _hudCanvas.Children.Add(_hintPill);

            // Setup Magnifier Elements
            int diameter = 136; 
            _magnifierBmp = new WriteableBitmap(MagnifierSampleSpan, MagnifierSampleSpan, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            _magnifierBuffer = new byte[MagnifierSampleSpan * MagnifierSampleSpan * 4];
            
            _magnifierImage = new Image
            {
                Source = _magnifierBmp,
                Width = diameter,
                Height = diameter,
                Stretch = Stretch.Fill
            };
            // NearestNeighbor keeps each block a flat color instead of blending neighbors, so the
            // center pixel stays readable.
            RenderOptions.SetBitmapScalingMode(_magnifierImage, BitmapScalingMode.NearestNeighbor);

            var zoomCellGrid = new Grid
            {
                Width = diameter,
                Height = diameter
            };
            zoomCellGrid.Children.Add(_magnifierImage);
            
            // Center indicator rectangle inside magnifier grid
            var centerPixel = new Border
            {
                Width = 10,
                Height = 10,
                BorderBrush = CreateFrozenBrush(Color.FromRgb(2, 132, 199)),
                BorderThickness = new Thickness(1.5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            zoomCellGrid.Children.Add(centerPixel);

            var magLensClipBorder = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderBrush = CreateFrozenBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                Child = zoomCellGrid
            };

            _magnifierSwatch = new Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(4),
                BorderBrush = CreateFrozenBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 7, 0)
            };

            _magnifierHexText = new TextBlock
            {
                Text = "#000000",
                Foreground = ToolWindowShared.TextPrimary,
                FontFamily = new FontFamily("Consolas"),
                FontWeight = FontWeights.Bold,
                FontSize = 12
            };

            _magnifierCoordsText = new TextBlock
            {
                Text = "0, 0",
                Foreground = ToolWindowShared.TextSecondary,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 0)
            };

            var linePanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 7, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            linePanel.Children.Add(_magnifierSwatch);
            linePanel.Children.Add(_magnifierHexText);

            var byColumnPanel = new StackPanel();
            byColumnPanel.Children.Add(magLensClipBorder);
            byColumnPanel.Children.Add(linePanel);
            byColumnPanel.Children.Add(_magnifierCoordsText);

            // Starts hidden; UpdateMagnifier shows it, and several handlers collapse it again.
            _magnifierCard = new Border
            {
                Background = CreateFrozenBrush(Color.FromArgb(245, 255, 255, 255)),
                BorderBrush = CreateFrozenBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
                Child = byColumnPanel
            };
            _hudCanvas.Children.Add(_magnifierCard);

            // Built once and only moved and shown or hidden afterward.
            _actionPill = BuildQuickActionPill();
            _actionPill.Visibility = Visibility.Collapsed;
            _hudCanvas.Children.Add(_actionPill);

            Content = _rootGrid;

            // SourceInitialized fires before Loaded, so the window handle and device transform are
            // known before the loaded layout runs.
            SourceInitialized += OnSourceInitialized;
            Loaded += OnLoaded;
            MouseLeftButtonDown += OnMouseLeftButtonDown;
            MouseMove += OnMouseMove;
            MouseLeftButtonUp += OnMouseLeftButtonUp;
            // Right-click closes the window at any time, including while OCR is running.
            MouseRightButtonDown += (_, _) => Close();
            KeyDown += OnKeyDown;

            // Disposes the screenshot once, on close; crops already taken are separate bitmaps.
            Closed += (_, _) => _frozenScreen.Dispose();
        }

        /// <summary>
        /// Builds the row of actions shown under a locked selection. Each action crops
        /// _currentPhysRect from the frozen screenshot. Only the OCR button can leave the window
        /// open afterward, and only when OCR throws.
        /// </summary>
        private Border BuildQuickActionPill()
        {
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            panel.Children.Add(CreatePillButton("Editar / Anotar", true, (_, _) => OpenInImageStudio()));
            panel.Children.Add(CreatePillButton("Moldura (Add BG)", false, (_, _) => OpenInAddBg()));
            // RunOcrOnSelectionAsync checks _isBusy itself, so a second press during OCR does
            // nothing.
            panel.Children.Add(CreatePillButton("OCR Texto", false, async (_, _) => await RunOcrOnSelectionAsync()));
            panel.Children.Add(CreatePillButton("Fixar (Pin)", false, (_, _) => PinSelection()));
            panel.Children.Add(CreatePillButton("Copiar", false, (_, _) => CopySelectionAndClose()));
            panel.Children.Add(CreatePillButton("PNG", false, (_, _) => SaveSelectionAndClose(false)));
            panel.Children.Add(CreatePillButton("PDF", false, (_, _) => SaveSelectionAndClose(true)));
            panel.Children.Add(CreatePillButton("✕", false, (_, _) => Close(), isDanger: true));

            return new Border
            {
                Background = CreateFrozenBrush(Color.FromArgb(248, 255, 255, 255)),
                BorderBrush = CreateFrozenBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(8, 6, 8, 6),
                Child = panel,
                Cursor = Cursors.Arrow,
                Effect = new DropShadowEffect { Color = System.Windows.Media.Color.FromRgb(15, 23, 42), BlurRadius = 18, ShadowDepth = 4, Opacity = 0.22 }
            };
        }

        private static System.Windows.Controls.Button CreatePillButton(string label, bool isPrimary, System.Windows.RoutedEventHandler onClick, bool isDanger = false)
        {
            // isPrimary takes precedence: a button flagged both primary and danger gets the accent
            // gradient. Non-primary danger buttons are red, and every other button uses the
            // secondary background.
            System.Windows.Media.Brush bg = isPrimary ? ToolWindowShared.AccentGradientBrush : (isDanger ? CreateFrozenBrush(Color.FromRgb(220, 38, 38)) : ToolWindowShared.SecondaryBtnBg);
            System.Windows.Media.Brush fg = isPrimary || isDanger ? Brushes.White : ToolWindowShared.TextPrimary;
            var btn = ToolWindowShared.CreateStyledButton(label, bg, fg, onClick, new Thickness(10, 6, 10, 6));
            btn.FontSize = 12;
            btn.Margin = new Thickness(3, 0, 3, 0);

            if (isPrimary)
            {
                // Only primary buttons swap brushes on hover; leaving restores the base gradient.
                btn.MouseEnter += (_, _) => btn.Background = ToolWindowShared.AccentHoverGradientBrush;
                btn.MouseLeave += (_, _) => btn.Background = ToolWindowShared.AccentGradientBrush;
            }

            return btn;
        }

        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            // The handle exists from this event on, and PresentationSource now has a composition
            // target whose device transform ApplyPhysicalBoundsToWindow can use.
            _hwnd = new WindowInteropHelper(this).Handle;
            ApplyPhysicalBoundsToWindow();
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // Applied again now that layout has run, then the outer dim rectangle is matched to
            // the real client size so the dimming covers every pixel.
            ApplyPhysicalBoundsToWindow();
            _outerDimGeo.Rect = new Rect(0, 0, ActualWidth, ActualHeight);

            // The primary screen's bounds are treated as physical screen coordinates and mapped
            // into the canvas. If there is no primary screen, the whole virtual screen is used
            // instead.
            var primaryPhysBounds = System.Windows.Forms.Screen.PrimaryScreen?.Bounds ?? _virtualBounds;
            var topLeft = _hudCanvas.PointFromScreen(new System.Windows.Point(primaryPhysBounds.Left, primaryPhysBounds.Top));
            var bottomRight = _hudCanvas.PointFromScreen(new System.Windows.Point(primaryPhysBounds.Right, primaryPhysBounds.Bottom));
            // The width is floored at 300 DIPs so the centering math still has room if the mapped
            // width comes out small.
            double primaryDipWidth = Math.Max(300, bottomRight.X - topLeft.X);

            _hintPill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Centers the hint on the primary monitor: a 1920-DIP-wide primary at canvas X 0 with
            // a 600-DIP pill gives X = (1920 − 600) / 2 = 660. It is then kept at least 12 DIPs
            // from the top-left.
            double pillX = topLeft.X + ((primaryDipWidth - _hintPill.DesiredSize.Width) * 0.5);
            double pillY = topLeft.Y + 18.0;
            Canvas.SetLeft(_hintPill, Math.Max(12, pillX));
            Canvas.SetTop(_hintPill, Math.Max(12, pillY));

            // Activation and focus let KeyDown receive Escape as soon as the overlay appears.
            Activate();
            Focus();
        }

        /// <summary>
        /// Sets the window bounds from the physical virtual bounds. TransformFromDevice maps device
        /// pixels to DIPs: at 150% scaling M11 is 1/1.5, so 3840 pixels become 2560 DIPs. Without a
        /// composition target, the physical numbers are used unchanged as DIPs.
        /// </summary>
        private void ApplyPhysicalBoundsToWindow()
        {
            var source = PresentationSource.FromVisual(this);
            if (source?.CompositionTarget is { } target)
            {
                var m = target.TransformFromDevice;
                Left = _virtualBounds.Left * m.M11;
                Top = _virtualBounds.Top * m.M22;
                Width = _virtualBounds.Width * m.M11;
                Height = _virtualBounds.Height * m.M22;
                return;
            }

            Left = _virtualBounds.Left;
            Top = _virtualBounds.Top;
            Width = _virtualBounds.Width;
            Height = _virtualBounds.Height;
        }

        private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape is checked first, so it closes the window even while busy or mid-drag.
            if (e.Key == Key.Escape)
            {
                Close();
                return;
            }

            if (_hasLockedSelection && !_isBusy)
            {
                // Enter or Ctrl+C copies only a locked selection and only while no OCR is running;
                // other keys are ignored.
                if (e.Key == Key.Enter || (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)))
                {
                    CopySelectionAndClose();
                }
            }
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_isBusy) return;

            // A press inside the visible action pill's measured bounds does not start a new
            // selection, so the locked rectangle survives clicks on the buttons.
            if (_hasLockedSelection && _actionPill.Visibility == Visibility.Visible)
            {
                var pointInPill = e.GetPosition(_actionPill);
                if (pointInPill.X >= 0 && pointInPill.Y >= 0 && pointInPill.X <= _actionPill.ActualWidth && pointInPill.Y <= _actionPill.ActualHeight)
                {
                    return;
                }
            }

            // Any other press throws away a locked selection and starts a fresh drag, hiding the
            // pill and the hint.
            _hasLockedSelection = false;
            _actionPill.Visibility = Visibility.Collapsed;
            _hintPill.Visibility = Visibility.Collapsed;
            Cursor = Cursors.Cross;

            _isDragging = true;
            _dragStartPhys = DipToPhysicalPoint(e.GetPosition(_hudCanvas));
            // Starting with a 1 × 1 rectangle lets the border, badge and magnifier appear on the
            // press itself, before any movement.
            _currentPhysRect = new Rectangle(_dragStartPhys.X, _dragStartPhys.Y, 1, 1);

            // Capture keeps move and release events coming to this window during the drag.
            CaptureMouse();
            UpdateMagnifier(_dragStartPhys);
            RenderSelectionVisuals(_currentPhysRect, showSize: true);
        }

        /// <summary>
        /// While dragging, resizes the selection and moves the magnifier. With a locked selection,
        /// does nothing. Otherwise, in every mode except DirectOcrSniper, it highlights the window
        /// under the cursor; in DirectOcrSniper it shows the magnifier when no window is
        /// highlighted.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_isBusy) return;

            var dipPos = e.GetPosition(_hudCanvas);
            var physPos = DipToPhysicalPoint(dipPos);

            if (_isDragging)
            {
                _currentPhysRect = NormalizePhysicalRect(_dragStartPhys, physPos);
                RenderSelectionVisuals(_currentPhysRect, showSize: true);
                UpdateMagnifier(physPos);
                return;
            }

            if (_hasLockedSelection) return;

            if (_mode != CaptureQuickMode.DirectOcrSniper)
            {
                _hoveredWindowPhys = ScreenCaptureService.TryGetWindowBoundsUnderPoint(physPos.X, physPos.Y, _hwnd);
                if (_hoveredWindowPhys.HasValue)
                {
                    var clippedWindowRect = Rectangle.Intersect(_hoveredWindowPhys.Value, _virtualBounds);
                    // Windows smaller than 24 × 24 after clipping to the desktop are not
                    // highlighted, and the cursor falls through to the empty state below.
                    if (clippedWindowRect.Width >= 24 && clippedWindowRect.Height >= 24)
                    {
                        RenderSelectionVisuals(clippedWindowRect, showSize: true);
                        _magnifierCard.Visibility = Visibility.Collapsed;
                        return;
                    }
                }
            }

            // Clearing the hovered window here means a later click without a highlight is not
            // taken as a window pick.
            _hoveredWindowPhys = null;
            RenderSelectionVisuals(Rectangle.Empty, showSize: false);

            if (_mode == CaptureQuickMode.DirectOcrSniper)
            {
                UpdateMagnifier(physPos);
            }
            else
            {
                _magnifierCard.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Decides what a finished press-and-release means, then acts on it by mode. The checks run
        /// in order: was it a click or a drag, is the result at least 4 × 4, then which mode. Tiny
        /// results reset to the hint and wait for a new try.
        /// </summary>
        private async void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging || _isBusy) return;
            _isDragging = false;
            ReleaseMouseCapture();
            _magnifierCard.Visibility = Visibility.Collapsed;

            var endPhys = DipToPhysicalPoint(e.GetPosition(_hudCanvas));
            var selectedPhys = NormalizePhysicalRect(_dragStartPhys, endPhys);

            // A release counts as a click only when both sides are under 8 pixels: (100,100) to
            // (103,105) gives 3 × 5 and is a click, but (100,100) to (400,104) gives 300 × 4 and
            // stays a drag.
            if (selectedPhys.Width < 8 && selectedPhys.Height < 8)
            {
                if (_mode != CaptureQuickMode.DirectOcrSniper && _hoveredWindowPhys.HasValue && 
                    _hoveredWindowPhys.Value.Width >= 24 && _hoveredWindowPhys.Value.Height >= 24)
                {
                    // A click on a highlighted window selects that window's rectangle, clipped to
                    // the desktop.
                    _currentPhysRect = Rectangle.Intersect(_hoveredWindowPhys.Value, _virtualBounds);
                }
                else
                {
                    _currentPhysRect = Rectangle.Empty;
                    RenderSelectionVisuals(Rectangle.Empty, showSize: false);
                    _hintPill.Visibility = Visibility.Visible;
                    return;
                }
            }
            else
            {
                _currentPhysRect = Rectangle.Intersect(selectedPhys, _virtualBounds);
            }

            // Rejects results too thin to crop: the 300 × 4 drag above passes, while a window
            // clipped to 3 pixels high does not.
            if (_currentPhysRect.Width < 4 || _currentPhysRect.Height < 4)
            {
                RenderSelectionVisuals(Rectangle.Empty, showSize: false);
                _hintPill.Visibility = Visibility.Visible;
                return;
            }

            if (_mode == CaptureQuickMode.RegionPickerOnly)
            {
                // The rectangle is passed to the callback only after the overlay has closed.
                var capturedRect = _currentPhysRect;
                Close();
                _onRegionPicked?.Invoke(capturedRect);
                return;
            }

            if (_mode == CaptureQuickMode.DirectOcrSniper)
            {
                // Sniper mode never locks a selection; the OCR call closes the window whatever its
                // outcome.
                await ExecuteDirectOcrSniperAndCloseAsync();
                return;
            }

            // Default mode: the selection stays on screen with an arrow cursor and the action
            // pill, and waits for a button, Enter, Ctrl+C or a new press.
            _hasLockedSelection = true;
            Cursor = Cursors.Arrow;
            RenderSelectionVisuals(_currentPhysRect, showSize: true);
            PositionQuickActionPill(_currentPhysRect);
        }

        /// <summary>
        /// Runs OCR on the selection for sniper mode and always closes in finally, whether text was
        /// found, none was found, or an exception was caught. _isBusy is never cleared because the
        /// window closes.
        /// </summary>
        private async Task ExecuteDirectOcrSniperAndCloseAsync()
        {
            _isBusy = true;
            _hintText.Text = "Reconhecendo texto com Windows OCR...";
            _hintPill.Visibility = Visibility.Visible;

            try
            {
                // The crop is disposed when the try block ends, after recognition has finished
                // with it.
                using var crop = CreateSelectedCropBitmap();
                var recognizedText = (await ScreenCaptureService.RecognizeTextAsync(crop)).Trim();
                
                if (!string.IsNullOrWhiteSpace(recognizedText))
                {
                    Clipboard.SetText(recognizedText);
                    // The preview flattens line breaks to spaces and keeps 52 characters: an
                    // 80-character result shows its first 52 characters followed by an ellipsis.
                    // The full text still goes to the clipboard.
                    string compactPreview = recognizedText.Replace("\r", " ").Replace("\n", " ");
                    if (compactPreview.Length > 52)
                    {
                        compactPreview = compactPreview[..52] + "…";
                    }

                    ConversionManager.Instance.ReportExternalResult(new ConversionResult
                    {
                        Success = true,
                        BatchCount = 2,
                        Message = $"✦ OCR copiado ({recognizedText.Length} chars): {compactPreview}",
                        Duration = TimeSpan.FromMilliseconds(1)
                    });
                }
                else
                {
                    ConversionManager.Instance.ReportExternalResult(new ConversionResult
                    {
                        Success = false,
                        ErrorMessage = "Nenhum texto legível encontrado na área selecionada.",
                        Message = "OCR Sniper: nenhum texto encontrado."
                    });
                }
            }
            catch (Exception ex)
            {
                ConversionManager.Instance.ReportExternalResult(new ConversionResult
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    Message = "Falha no OCR Sniper: " + ex.Message
                });
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Runs OCR on the locked selection from the action pill. Success and the no-text case
        /// close the window. An exception clears _isBusy and leaves the overlay open with the
        /// selection, so another action can still be chosen.
        /// </summary>
        private async Task RunOcrOnSelectionAsync()
        {
            // Guards against a second OCR start while the first is still awaiting.
            if (_isBusy) return;
            _isBusy = true;

            try
            {
                using var crop = CreateSelectedCropBitmap();
                var recognizedText = (await ScreenCaptureService.RecognizeTextAsync(crop)).Trim();
                
                if (!string.IsNullOrWhiteSpace(recognizedText))
                {
                    Clipboard.SetText(recognizedText);
                    // The same 52-character preview rule as sniper mode, but this message leaves
                    // out the character count.
                    string compactPreview = recognizedText.Replace("\r", " ").Replace("\n", " ");
                    if (compactPreview.Length > 52)
                    {
                        compactPreview = compactPreview[..52] + "…";
                    }

                    ConversionManager.Instance.ReportExternalResult(new ConversionResult
                    {
                        Success = true,
                        BatchCount = 2,
                        Message = "✦ OCR copiado: " + compactPreview,
                        Duration = TimeSpan.FromMilliseconds(1)
                    });
                }
                else
                {
                    ConversionManager.Instance.ReportExternalResult(new ConversionResult
                    {
                        Success = false,
                        ErrorMessage = "Nenhum texto encontrado na seleção.",
                        Message = "Nenhum texto encontrado."
                    });
                }
                Close();
            }
            catch (Exception ex)
            {
                _isBusy = false;
                ConversionManager.Instance.ReportExternalResult(new ConversionResult
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    Message = "Erro OCR: " + ex.Message
                });
            }
        }

        private void OpenInImageStudio()
        {
            // The crop is taken before Close because closing disposes _frozenScreen. It is then
            // passed to the new window without being disposed here.
            var snapshot = CreateSelectedCropBitmap();
            Close();
            var studio = new ImageStudioWindow(snapshot, "print", "annotate");
            studio.Show();
            studio.Activate();
        }

        private void OpenInAddBg()
        {
            // Same crop-then-close order as OpenInImageStudio; the bitmap goes to the new window
            // undisposed.
            var snapshot = CreateSelectedCropBitmap();
            Close();
            var addBg = new AddBgWindow(snapshot, "print");
            addBg.Show();
            addBg.Activate();
        }

        private void PinSelection()
        {
            // Same crop-then-close order; the pinned window receives the bitmap.
            var snapshot = CreateSelectedCropBitmap();
            Close();
            var pinned = new PinnedCaptureWindow(snapshot);
            pinned.Show();
            pinned.Activate();
        }

        private void CopySelectionAndClose()
        {
            // This crop is disposed when the method returns, after the clipboard call and Close.
            using var snapshot = CreateSelectedCropBitmap();
            ScreenCaptureService.CopyBitmapToClipboard(snapshot);
            Close();
        }

        private void SaveSelectionAndClose(bool asPdf)
        {
            // asPdf picks the format passed to SaveCaptureToFile; the crop is disposed when the
            // method returns.
            using var snapshot = CreateSelectedCropBitmap();
            ScreenCaptureService.SaveCaptureToFile(snapshot, asPdf, null);
            Close();
        }

        /// <summary>
        /// Copies _currentPhysRect out of the frozen screenshot into a new bitmap owned by the
        /// caller. The origin is clamped inside the bitmap, and the size is clamped to between 1
        /// and what remains. With X = -1920, a rectangle at -1900 that is 5000 wide on a 3840-wide
        /// bitmap gives offset 20 and width 3820. An empty rectangle yields a 1 × 1 crop.
        /// </summary>
        private SKBitmap CreateSelectedCropBitmap()
        {
            int offsetX = Math.Clamp(_currentPhysRect.X - _virtualBounds.X, 0, _frozenScreen.Width - 1);
            int offsetY = Math.Clamp(_currentPhysRect.Y - _virtualBounds.Y, 0, _frozenScreen.Height - 1);
            int captureWidth = Math.Clamp(_currentPhysRect.Width, 1, _frozenScreen.Width - offsetX);
            int captureHeight = Math.Clamp(_currentPhysRect.Height, 1, _frozenScreen.Height - offsetY);

            var crop = new SKBitmap(captureWidth, captureHeight, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var canvas = new SKCanvas(crop);
            using var srcImage = SKImage.FromBitmap(_frozenScreen);
            // Source and destination have the same size and nearest sampling is used, so pixels
            // are copied one to one.
            canvas.DrawImage(srcImage, new SKRect(offsetX, offsetY, offsetX + captureWidth, offsetY + captureHeight), new SKRect(0, 0, captureWidth, captureHeight), new SKSamplingOptions(SKFilterMode.Nearest), null);
            return crop;
        }

        /// <summary>
        /// Draws a physical rectangle as the undimmed cutout plus border, and optionally the size
        /// badge. Empty or non-positive rectangles clear all three, which is how callers hide the
        /// selection.
        /// </summary>
        private void RenderSelectionVisuals(Rectangle physRect, bool showSize)
        {
            if (physRect.IsEmpty || physRect.Width <= 0 || physRect.Height <= 0)
            {
                _cutoutDimGeo.Rect = Rect.Empty;
                _selectionBorder.Visibility = Visibility.Collapsed;
                _sizeBadge.Visibility = Visibility.Collapsed;
                return;
            }

            var dipRect = PhysicalToDipRect(physRect);
            _cutoutDimGeo.Rect = dipRect;

            _selectionBorder.Width = dipRect.Width;
            _selectionBorder.Height = dipRect.Height;
            Canvas.SetLeft(_selectionBorder, dipRect.Left);
            Canvas.SetTop(_selectionBorder, dipRect.Top);
            _selectionBorder.Visibility = Visibility.Visible;

            if (showSize)
            {
                // The badge reports physical pixels, not DIPs, so it matches the size of the crop.
                _sizeBadgeText.Text = $"{physRect.Width} × {physRect.Height} px";
                _sizeBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

                // Keeps the badge 6 DIPs from the left and right edges. Math.Max stops the upper
                // limit from dropping below 6 when the badge is wider than the window.
                double badgeX = Math.Clamp(dipRect.Left, 6, Math.Max(6, ActualWidth - _sizeBadge.DesiredSize.Width - 6));
                double badgeY = dipRect.Top - _sizeBadge.DesiredSize.Height - 8;
                // When there is no room above the selection, the badge moves 8 DIPs inside its top
                // edge, capped so it stays 6 DIPs above the window bottom.
                if (badgeY < 6) badgeY = Math.Min(dipRect.Top + 8, ActualHeight - _sizeBadge.DesiredSize.Height - 6);

                Canvas.SetLeft(_sizeBadge, badgeX);
                Canvas.SetTop(_sizeBadge, badgeY);
                _sizeBadge.Visibility = Visibility.Visible;
            }
            else
            {
                _sizeBadge.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Places the action pill centered under the selection, kept 10 DIPs from the side edges.
        /// If it doesn't fit below, it goes above. If that also fails, it goes inside the
        /// selection's bottom: for a full-height 1080 selection and a 40-high pill, below gives
        /// 1090, above gives -50, so Y = max(10, 1080 − 40 − 12) = 1028.
        /// </summary>
        private void PositionQuickActionPill(Rectangle physRect)
        {
            var dipRect = PhysicalToDipRect(physRect);

            _actionPill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double actionWidth = _actionPill.DesiredSize.Width;
            double actionHeight = _actionPill.DesiredSize.Height;

            double x = dipRect.Left + ((dipRect.Width - actionWidth) * 0.5);
            x = Math.Clamp(x, 10, Math.Max(10, ActualWidth - actionWidth - 10));

            double y = dipRect.Bottom + 10;
            if (y + actionHeight > ActualHeight - 10)
            {
                y = dipRect.Top - actionHeight - 10;
            }
            if (y < 10)
            {
                y = Math.Max(10, dipRect.Bottom - actionHeight - 12);
            }

            Canvas.SetLeft(_actionPill, x);
            Canvas.SetTop(_actionPill, y);
            _actionPill.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Fills the magnifier with the 17 × 17 pixels around a physical screen point. It then
        /// shows the center color and coordinates, and places the card beside the cursor. The point
        /// is clamped into the bitmap, and each sample is clamped again, so near an edge the border
        /// pixels repeat to fill the lens.
        /// </summary>
        private void UpdateMagnifier(System.Drawing.Point physPt)
        {
            int relativeX = Math.Clamp(physPt.X - _virtualBounds.X, 0, _frozenScreen.Width - 1);
            int relativeY = Math.Clamp(physPt.Y - _virtualBounds.Y, 0, _frozenScreen.Height - 1);

            // With a span of 17, half is 8, so dy and dx each run from -8 to 8: 17 rows of 17
            // samples, written row by row from the top.
            int half = MagnifierSampleSpan / 2;
            int bufferIndex = 0;

            for (int dy = -half; dy <= half; dy++)
            {
                int sampleY = Math.Clamp(relativeY + dy, 0, _frozenScreen.Height - 1);
                for (int dx = -half; dx <= half; dx++)
                {
                    int sampleX = Math.Clamp(relativeX + dx, 0, _frozenScreen.Width - 1);
                    var pixel = _frozenScreen.GetPixel(sampleX, sampleY);

                    _magnifierBuffer[bufferIndex++] = pixel.Blue;
                    _magnifierBuffer[bufferIndex++] = pixel.Green;
                    _magnifierBuffer[bufferIndex++] = pixel.Red;
                    // Bytes follow the Bgra32 order; alpha is forced to 255 so the lens is always
                    // opaque.
                    _magnifierBuffer[bufferIndex++] = 255;
                }
            }

            // The stride is one row in bytes: 17 × 4 = 68.
            _magnifierBmp.WritePixels(new Int32Rect(0, 0, MagnifierSampleSpan, MagnifierSampleSpan), _magnifierBuffer, MagnifierSampleSpan * 4, 0);

            var center = _frozenScreen.GetPixel(relativeX, relativeY);
            _magnifierSwatch.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(center.Red, center.Green, center.Blue));
            // Upper-case two-digit hex per channel, e.g. red 2, green 132, blue 199 gives #0284C7.
            _magnifierHexText.Text = $"#{center.Red:X2}{center.Green:X2}{center.Blue:X2}";
            // Shows the physical screen coordinates, not the bitmap-relative ones used for
            // sampling.
            _magnifierCoordsText.Text = $"{physPt.X}, {physPt.Y}";

            _magnifierCard.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double magCardWidth = _magnifierCard.DesiredSize.Width;
            double magCardHeight = _magnifierCard.DesiredSize.Height;

            var cursorDipPos = _hudCanvas.PointFromScreen(new System.Windows.Point(physPt.X, physPt.Y));
            // The card sits 24 DIPs right of and below the cursor. On either axis where it would
            // come within 12 DIPs of the window edge, it flips to 20 DIPs on the other side. It
            // never goes closer than 8 DIPs to the top-left.
            double magLeft = cursorDipPos.X + 24;
            double magTop = cursorDipPos.Y + 24;

            if (magLeft + magCardWidth > ActualWidth - 12) magLeft = cursorDipPos.X - magCardWidth - 20;
            if (magTop + magCardHeight > ActualHeight - 12) magTop = cursorDipPos.Y - magCardHeight - 20;

            Canvas.SetLeft(_magnifierCard, Math.Max(8, magLeft));
            Canvas.SetTop(_magnifierCard, Math.Max(8, magTop));
            _magnifierCard.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Converts a canvas DIP point to rounded physical screen pixels. With a presentation
        /// source, PointToScreen does the conversion. Otherwise the system DPI scale and virtual
        /// origin are used: (100, 50) at scale 1.5 with origin (-1920, 0) gives (-1770, 75).
        /// </summary>
        private System.Drawing.Point DipToPhysicalPoint(System.Windows.Point dipPt)
        {
            if (PresentationSource.FromVisual(this) is { } source)
            {
                var screenPhys = _hudCanvas.PointToScreen(dipPt);
                return new System.Drawing.Point((int)Math.Round(screenPhys.X), (int)Math.Round(screenPhys.Y));
            }

            var (scaleX, scaleY) = GetSystemDpiScale();
            return new System.Drawing.Point(
                _virtualBounds.Left + (int)Math.Round(dipPt.X * scaleX),
                _virtualBounds.Top + (int)Math.Round(dipPt.Y * scaleY));
        }

        /// <summary>
        /// Maps both physical corners into canvas DIPs; Rect built from two points orders them, so
        /// the result has non-negative size.
        /// </summary>
        private Rect PhysicalToDipRect(Rectangle phys)
        {
            var tl = _hudCanvas.PointFromScreen(new System.Windows.Point(phys.Left, phys.Top));
            var br = _hudCanvas.PointFromScreen(new System.Windows.Point(phys.Right, phys.Bottom));
            return new Rect(tl, br);
        }

        /// <summary>
        /// Builds the rectangle spanned by two points in any order, with each side at least 1. For
        /// (300,200) and (100,250) this gives X 100, Y 200, width 200, height 50; equal points give
        /// 1 × 1.
        /// </summary>
        private static Rectangle NormalizePhysicalRect(System.Drawing.Point a, System.Drawing.Point b)
        {
            int left = Math.Min(a.X, b.X);
            int top = Math.Min(a.Y, b.Y);
            int right = Math.Max(a.X, b.X);
            int bottom = Math.Max(a.Y, b.Y);
            return new Rectangle(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
        }

        /// <summary>
        /// Reads the screen DPI from a Graphics made for the null window handle and divides by 96:
        /// 144 DPI gives 1.5. The Graphics is disposed right after.
        /// </summary>
        private static (double scaleX, double scaleY) GetSystemDpiScale()
        {
            using var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
            return (g.DpiX / 96.0, g.DpiY / 96.0);
        }

        /// <summary>
        /// A frozen brush can't be changed afterward, which lets WPF share it and skip change
        /// tracking; every static color in the overlay is built this way.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(Color c)
        {
            var brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        }
    }
}
