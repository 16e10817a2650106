using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace TaldeBex.UI.Tools;

/// <summary>
/// Visual comum das janelas de ferramentas (construídas em código): paleta da MainWindow
/// (ardósia + ciano), cartões, rótulos, caixas de texto e botões arredondados.
/// </summary>
public static class ToolWindowShared
{
    public static Brush TextPrimary { get; } = Solid(0x0F, 0x17, 0x2A);
    public static Brush TextSecondary { get; } = Solid(0x64, 0x74, 0x8B);
    public static Brush BorderSubtle { get; } = Solid(0xE2, 0xE8, 0xF0);
    public static Brush CardBg { get; } = Solid(0xFF, 0xFF, 0xFF);
    public static Brush WindowBg { get; } = Solid(0xF8, 0xFA, 0xFC);
    public static Brush InputBg { get; } = Solid(0xFF, 0xFF, 0xFF);
    public static Brush SecondaryBtnBg { get; } = Solid(0xF1, 0xF5, 0xF9);
    public static Brush TangerineBrush { get; } = Solid(0xEA, 0x58, 0x0C);
    public static Brush AccentGradientBrush { get; } = Gradient(Color.FromRgb(0x02, 0x84, 0xC7), Color.FromRgb(0x0E, 0xA5, 0xE9));
    public static Brush AccentHoverGradientBrush { get; } = Gradient(Color.FromRgb(0x03, 0x69, 0xA1), Color.FromRgb(0x02, 0x84, 0xC7));

    // Um único template (Border arredondado + conteúdo) para todos os botões das ferramentas.
    private static readonly ControlTemplate RoundedButtonTemplate = BuildButtonTemplate();

    private static Brush Solid(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private static Brush Gradient(Color from, Color to)
    {
        var brush = new LinearGradientBrush(from, to, new Point(0, 0), new Point(1, 1));
        brush.Freeze();
        return brush;
    }

    public static void ConfigureWindow(Window window, string title, double width, double height)
    {
        window.Title = title;
        window.Width = width;
        window.Height = height;
        window.ResizeMode = ResizeMode.CanMinimize;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.Background = WindowBg;
        window.Foreground = TextPrimary;
        window.FontFamily = new FontFamily("Segoe UI");
        window.Icon = BrandAssets.CreateWpfLogoImage(32);
    }

    public static TextBlock CreateSectionLabel(string text, Thickness? margin = null) => new()
    {
        Text = text,
        Foreground = TextSecondary,
        FontSize = 12,
        FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap,
        Margin = margin ?? new Thickness(0, 8, 0, 6),
    };

    public static TextBox CreateDarkTextBox(string text, double width = double.NaN) => new()
    {
        Text = text,
        Width = width,
        Background = InputBg,
        Foreground = TextPrimary,
        CaretBrush = TextPrimary,
        BorderBrush = BorderSubtle,
        BorderThickness = new Thickness(1),
        Padding = new Thickness(10, 7, 10, 7),
        FontSize = 13,
    };

    public static Button CreatePrimaryButton(string text, RoutedEventHandler onClick)
    {
        var btn = CreateStyledButton(text, AccentGradientBrush, Brushes.White, onClick, new Thickness(18, 10, 18, 10));
        btn.FontWeight = FontWeights.Bold;
        return btn;
    }

    public static Button CreateSecondaryButton(string text, RoutedEventHandler onClick, Thickness padding)
    {
        var btn = CreateStyledButton(text, SecondaryBtnBg, TextPrimary, onClick, padding);
        btn.BorderBrush = BorderSubtle;
        btn.BorderThickness = new Thickness(1);
        return btn;
    }

    public static Button CreateStyledButton(string text, Brush background, Brush foreground, RoutedEventHandler onClick, Thickness padding)
    {
        var btn = new Button
        {
            Content = text,
            Background = background,
            Foreground = foreground,
            Padding = padding,
            BorderThickness = new Thickness(0),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            Template = RoundedButtonTemplate,
        };
        btn.Click += onClick;
        return btn;
    }

    /// <summary>
    /// Copia o SKBitmap para um BitmapSource congelado (Pbgra32, 96 dpi): pode ser criado fora da
    /// thread de UI e o SKBitmap pode ser descartado logo depois.
    /// </summary>
    public static BitmapSource ToBitmapSource(SKBitmap bitmap)
    {
        var info = new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var pixels = new byte[info.BytesSize];
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            using var pixmap = bitmap.PeekPixels();
            if (pixmap == null || !pixmap.ReadPixels(info, handle.AddrOfPinnedObject(), info.RowBytes))
                throw new InvalidOperationException("Não foi possível ler os pixels da imagem.");
        }
        finally { handle.Free(); }

        var source = BitmapSource.Create(info.Width, info.Height, 96, 96, PixelFormats.Pbgra32, null, pixels, info.RowBytes);
        source.Freeze();
        return source;
    }

    private static ControlTemplate BuildButtonTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);

        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        template.Triggers.Add(new Trigger { Property = UIElement.IsMouseOverProperty, Value = true, Setters = { new Setter(UIElement.OpacityProperty, 0.88) } });
        template.Triggers.Add(new Trigger { Property = UIElement.IsEnabledProperty, Value = false, Setters = { new Setter(UIElement.OpacityProperty, 0.5) } });
        template.Seal();
        return template;
    }
}
