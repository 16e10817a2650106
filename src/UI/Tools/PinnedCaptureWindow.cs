/*
 * Shows a captured bitmap in a borderless, always-on-top window that floats over the desktop. The
 * constructor sizes the window from the bitmap and builds the image, a hover toolbar, a
 * short-lived status pill and a context menu, then wires the mouse and keyboard handlers. Mouse
 * wheel input either changes opacity or goes through ApplyZoom, which resizes the window around
 * its centre. Both report through ShowStatus, and a single timer hides that status again. The
 * window owns the bitmap and disposes it on close, so the image studio is handed a copy instead.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SkiaSharp;
using TaldeBex.Services;

namespace TaldeBex.UI.Tools;

/// <summary>
/// Janela flutuante tipo "Snipping / Pin on Screen".
/// Totalmente frameless, com controles de barra glassmorphism exibidos no hover.
/// Permite arrastar pela tela, redimensionar pela roda do mouse e, com Ctrl + roda, ajustar a opacidade.
/// </summary>
public sealed class PinnedCaptureWindow : Window
{
    /// <summary>
    /// Owned by this window from construction until Closed, where it is disposed; the copy, save
    /// and studio actions all read from it.
    /// </summary>
    private readonly SKBitmap _bitmap;
    /// <summary>
    /// Unzoomed image size in DIPs, computed once in the constructor; ApplyZoom multiplies it by
    /// _zoom rather than the current window size, so repeated steps do not compound.
    /// </summary>
    private readonly double _baseDipWidth;
    private readonly double _baseDipHeight;

    private readonly Border _outerShell;
    private readonly Border _hoverToolbar;
    private readonly Border _statusPill;
    private readonly TextBlock _statusText;
    private readonly DispatcherTimer _statusHideTimer;
    /// <summary>
    /// Zoom factor relative to the base size, kept within 0.25–4.0 by the wheel handler and set
    /// back to 1.0 by ResetZoom.
    /// </summary>
    private double _zoom = 1.0;

    public PinnedCaptureWindow(SKBitmap bitmap)
    {
        _bitmap = bitmap ?? throw new ArgumentNullException(nameof(bitmap));
        this.Title = "Órbita Docs — Pin na Tela";
        this.WindowStyle = WindowStyle.None;
        this.AllowsTransparency = true;
        this.Background = System.Windows.Media.Brushes.Transparent;
        this.Topmost = true;
        this.ShowInTaskbar = false;
        this.ResizeMode = ResizeMode.NoResize;
        this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Ajusta tamanho máximo inicial para caber na área de trabalho (máx 72% da tela)
        var workArea = SystemParameters.WorkArea;
        double maxW = workArea.Width * 0.72;
        double maxH = workArea.Height * 0.72;

        // Fits the bitmap inside 72% of the work area without ever enlarging it, treating pixels
        // as DIPs; e.g. a 3000×1000 bitmap on a 1920×1040 work area gives min(1382.4/3000,
        // 748.8/1000) = 0.4608, so the base size is about 1382×461. Math.Max(1, …) keeps a
        // zero-sized bitmap from dividing by zero.
        double scale = Math.Min(1.0, Math.Min(maxW / Math.Max(1, _bitmap.Width), maxH / Math.Max(1, _bitmap.Height)));
        // Floors of 96×72 are applied per axis, so a very small capture is stretched to that size
        // by Stretch.Fill.
        _baseDipWidth = Math.Max(96.0, _bitmap.Width * scale);
        _baseDipHeight = Math.Max(72.0, _bitmap.Height * scale);

        // The extra 28 DIPs match the 14-DIP margin on each side of _outerShell, which leaves room
        // for its drop shadow; ApplyZoom uses the same offset.
        this.Width = _baseDipWidth + 28;
        this.Height = _baseDipHeight + 28;

        // Conteúdo de pixels
        var image = new Image
        {
            Source = ToolWindowShared.ToBitmapSource(_bitmap),
            Stretch = Stretch.Fill,
            SnapsToDevicePixels = true
        };
        // The image is almost always shown at a size other than its pixel size once it is fitted
        // or zoomed, hence the high-quality scaling.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

        // Camada de conteúdo da janela
        var rootGrid = new Grid();
        rootGrid.Children.Add(image);

        // Barra de ferramentas secundária em hover (glassmorphism subtil)
        var toolbarStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        toolbarStack.Children.Add(CreateMiniButton("📋", "Copiar imagem", (_, _) =>
        {
            // Copies without status feedback, whereas the Ctrl+C and context-menu paths also call
            // ShowStatus.
            ScreenCaptureService.CopyBitmapToClipboard(_bitmap);
        }));
        toolbarStack.Children.Add(CreateMiniButton("✎", "Editar / Anotar no Estúdio", (_, _) =>
        {
            OpenInImageStudio();
        }));
        toolbarStack.Children.Add(CreateMiniButton("💾", "Salvar PNG", (_, _) =>
        {
            // The PNG entries pass false here; the context menu's PDF entry passes true.
            ScreenCaptureService.SaveCaptureToFile(_bitmap, false);
        }));
        toolbarStack.Children.Add(CreateMiniButton("✕", "Fechar (Esc)", (_, _) =>
        {
            this.Close();
        }, isDanger: true));

        // Starts collapsed; the window's MouseEnter and MouseLeave handlers show and hide it.
        _hoverToolbar = new Border
        {
            Background = CreateFrozenBrush(System.Windows.Media.Color.FromArgb(228, 10, 17, 34)),
            BorderBrush = ToolWindowShared.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(4, 3, 4, 3),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(8),
            Visibility = System.Windows.Visibility.Collapsed,
            Child = toolbarStack
        };
        rootGrid.Children.Add(_hoverToolbar);

        // Status pill (exibida rapidamente no canto inferior esquerdo para feedback de zoom/opacidade/copiado)
        _statusText = new TextBlock
        {
            Foreground = ToolWindowShared.TextPrimary,
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            FontFamily = new System.Windows.Media.FontFamily("Consolas")
        };

        // Not hit-testable, so presses on the lower-left corner still reach the window's drag
        // handler.
        _statusPill = new Border
        {
            Background = CreateFrozenBrush(System.Windows.Media.Color.FromArgb(228, 10, 17, 34)),
            BorderBrush = ToolWindowShared.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(9, 4, 9, 4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = new Thickness(8),
            Visibility = System.Windows.Visibility.Collapsed,
            IsHitTestVisible = false,
            Child = _statusText
        };
        rootGrid.Children.Add(_statusPill);

        // Wrapper com arredondamento de canto
        var body = new Border
        {
            CornerRadius = new CornerRadius(9),
            Child = rootGrid,
            ClipToBounds = true
        };

        // Sombreado principal
        _outerShell = new Border
        {
            Margin = new Thickness(14),
            CornerRadius = new CornerRadius(10),
            BorderBrush = CreateFrozenBrush(System.Windows.Media.Color.FromArgb(175, 56, 189, 248)),
            BorderThickness = new Thickness(1.5),
            Background = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(10, 15, 28)),
            Cursor = System.Windows.Input.Cursors.SizeAll,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                BlurRadius = 18,
                ShadowDepth = 3,
                Opacity = 0.65
            },
            Child = body
        };

        this.Content = _outerShell;
        this.ContextMenu = BuildContextMenu();

        // Timers e eventos
        _statusHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1100) };
        // Each ShowStatus call leads to one tick: the tick stops the timer before hiding the pill,
        // so it does not keep firing while nothing is shown.
        _statusHideTimer.Tick += (_, _) =>
        {
            _statusHideTimer.Stop();
            _statusPill.Visibility = System.Windows.Visibility.Collapsed;
        };

        this.MouseEnter += (_, _) => _hoverToolbar.Visibility = System.Windows.Visibility.Visible;
        this.MouseLeave += (_, _) => _hoverToolbar.Visibility = System.Windows.Visibility.Collapsed;

        // Drag da janela frameless pela tela completa
        this.MouseLeftButtonDown += OnBodyMouseLeftButtonDown;

        // Zoom dinâmico via roda do mouse
        this.MouseWheel += OnMouseWheelZoomOrOpacity;

        // Needs keyboard focus on this window; Escape closes it, and Ctrl+C copies the bitmap and
        // confirms with the status pill.
        this.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
            else if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                ScreenCaptureService.CopyBitmapToClipboard(_bitmap);
                ShowStatus("📋 Copiado!");
            }
        };

        // Stops the timer so a pending tick does not run after closing, then releases the bitmap's
        // native memory.
        this.Closed += (_, _) =>
        {
            _statusHideTimer.Stop();
            _bitmap.Dispose();
        };
    }

    private void OnBodyMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Duplo clique/duplo toque reseta Zoom e Opacidade
        if (e.ClickCount == 2)
        {
            // The first press of a double click has already gone through DragMove; the second
            // press only resets and returns without starting another drag.
            ResetZoom();
            return;
        }

        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
        {
            // DragMove throws InvalidOperationException if the left button is no longer down when
            // it runs, so failures are swallowed and the window simply stays where it is.
            try
            {
                this.DragMove();
            }
            catch { }
        }
    }

    private void OnMouseWheelZoomOrOpacity(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Ctrl + Roda do Mouse: altera opacidade
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Each notch moves opacity by 8 points whatever the Delta size, clamped to 30–100% so
            // the window never vanishes; e.g. from 1.0, three notches down give 0.76 and show
            // "76%".
            double delta = (e.Delta > 0) ? 0.08 : -0.08;
            this.Opacity = Math.Clamp(this.Opacity + delta, 0.30, 1.0);
            ShowStatus($"Opacidade: {Math.Round(this.Opacity * 100)}%");
            return;
        }

        // Roda normal: altera Zoom
        bool zoomIn = e.Delta > 0;
        // The steps are multiplicative and not exact inverses: 1.0 × 1.10 × 0.90 = 0.99. The
        // double click and the menu reset are what restore exactly 1.0.
        double factor = zoomIn ? 1.10 : 0.90;
        double newZoom = Math.Clamp(_zoom * factor, 0.25, 4.00);

        ApplyZoom(newZoom);
    }

    private void ApplyZoom(double newZoom)
    {
        double oldWidth = this.Width;
        double oldHeight = this.Height;

        _zoom = newZoom;

        // These minimums (110×84) are larger than the constructor's 96×72 floor, so when zoomed
        // out the body stops shrinking at this size.
        double newBodyWidth = Math.Max(110.0, _baseDipWidth * _zoom);
        double newBodyHeight = Math.Max(84.0, _baseDipHeight * _zoom);

        double newWindowWidth = newBodyWidth + 28;
        double newWindowHeight = newBodyHeight + 28;

        // Centraliza o resize na janela ativa
        double deltaWidth = newWindowWidth - oldWidth;
        double deltaHeight = newWindowHeight - oldHeight;

        // Shifting by half the size change keeps the window centre in place; e.g. with a 400×300
        // base, zooming from 1.0 to 1.1 grows the window from 428×328 to 468×358, so Left moves by
        // −20 and Top by −15.
        this.Left -= deltaWidth / 2.0;
        this.Top -= deltaHeight / 2.0;

        this.Width = newWindowWidth;
        this.Height = newWindowHeight;

        ShowStatus($"Zoom: {Math.Round(_zoom * 100)}%");
    }

    private void ResetZoom()
    {
        ApplyZoom(1.0);
        // ApplyZoom has already shown "Zoom: 100%"; opacity is restored afterwards without a
        // message of its own.
        this.Opacity = 1.0;
    }

    private void OpenInImageStudio()
    {
        // A Copy is passed because this window disposes _bitmap when it closes, while the studio
        // may stay open.
        var studioWindow = new ImageStudioWindow(_bitmap.Copy(), "pin", "annotate");
        studioWindow.Show();
        studioWindow.Activate();
    }

    private void ShowStatus(string text)
    {
        _statusText.Text = text;
        _statusPill.Visibility = System.Windows.Visibility.Visible;
        // Stop before Start restarts the 1100 ms countdown, so quick wheel steps keep the pill
        // visible until 1.1 s after the last one.
        _statusHideTimer.Stop();
        _statusHideTimer.Start();
    }

    private ContextMenu BuildContextMenu()
    {
        var menu = new ContextMenu();

        menu.Items.Add(CreateMenuItem("📋 Copiar Imagem", () =>
        {
            ScreenCaptureService.CopyBitmapToClipboard(_bitmap);
            ShowStatus("📋 Copiado!");
        }));

        menu.Items.Add(CreateMenuItem("✎ Editar / Anotar", OpenInImageStudio));

        menu.Items.Add(CreateMenuItem("💾 Salvar PNG", () =>
        {
            ScreenCaptureService.SaveCaptureToFile(_bitmap, false);
        }));

        menu.Items.Add(CreateMenuItem("📄 Salvar PDF", () =>
        {
            ScreenCaptureService.SaveCaptureToFile(_bitmap, true);
        }));

        menu.Items.Add(new Separator());

        menu.Items.Add(CreateMenuItem("🔍 Resetar Zoom (100%)", ResetZoom));

        // Starts checked to match the Topmost = true set in the constructor; IsCheckable flips
        // IsChecked before Click runs, so the handler reads the new state.
        var topItem = new MenuItem
        {
            Header = "📌 Sempre no Topo",
            IsCheckable = true,
            IsChecked = true
        };
        topItem.Click += (_, _) => this.Topmost = topItem.IsChecked;
        menu.Items.Add(topItem);

        menu.Items.Add(new Separator());

        menu.Items.Add(CreateMenuItem("✕ Fechar Pin", this.Close));

        return menu;
    }

    private static MenuItem CreateMenuItem(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    private static System.Windows.Controls.Button CreateMiniButton(string icon, string tooltip, RoutedEventHandler onClick, bool isDanger = false)
    {
        var backgroundBrush = isDanger
            ? CreateFrozenBrush(System.Windows.Media.Color.FromRgb(127, 29, 29))
            : CreateFrozenBrush(System.Windows.Media.Color.FromRgb(26, 39, 64));

        var btn = ToolWindowShared.CreateStyledButton(icon, backgroundBrush, System.Windows.Media.Brushes.White, onClick, new Thickness(7, 3, 7, 3));
        btn.FontSize = 11.5;
        btn.ToolTip = tooltip;
        btn.Margin = new Thickness(2, 0, 2, 0);
        btn.Cursor = System.Windows.Input.Cursors.Hand;
        return btn;
    }

    private static SolidColorBrush CreateFrozenBrush(System.Windows.Media.Color c)
    {
        var brush = new SolidColorBrush(c);
        // A frozen brush is immutable, so WPF skips change tracking for it and the same instance
        // can be shared across elements and threads.
        brush.Freeze();
        return brush;
    }
}
