using System.IO;
using System.Windows;
using System.Windows.Media;
using TaldeBex.Models;
using TaldeBex.Services;

namespace TaldeBex.UI;

/// <summary>
/// Janela transparente e sempre no topo com a órbita, aberta no cursor pelos gestos globais
/// (arrastar no Explorer com a tecla de formatos/ferramentas). É criada antes do primeiro gesto e
/// só escondida entre usos. Posições recebidas em pixels de tela (hooks de baixo nível).
/// </summary>
public sealed class RadialOverlayWindow : Window
{
    private readonly RadialWheelControl _wheel = new();
    private string[]? _files;
    private bool _toolMode;
    private bool _dragMode;

    public RadialOverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        // Not activated: Explorer stays in the foreground, where the selection is read from.
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        SizeToContent = SizeToContent.WidthAndHeight;
        Content = _wheel;
    }

    /// <summary>
    /// Sem arquivos dados, usa os selecionados no Explorer; sem seleção, não abre. notDrag: a
    /// fatia é escolhida com um clique em vez de ao soltar o arraste.
    /// </summary>
    public void ShowAtCursor(Point screenPos, string[]? files, bool toolMode, bool notDrag)
    {
        _files = files is { Length: > 0 } ? files : ExplorerSelectionHelper.GetSelectedFiles();
        if (_files.Length == 0)
        {
            Dismiss();
            return;
        }

        _dragMode = !notDrag;
        _toolMode = toolMode;
        BuildWheel();

        // Screen pixels to device-independent units, centred on the cursor.
        var dpi = VisualTreeHelper.GetDpi(this);
        Left = screenPos.X / dpi.DpiScaleX - _wheel.Width / 2;
        Top = screenPos.Y / dpi.DpiScaleY - _wheel.Height / 2;
        Show();
        _wheel.PlayOpenAnimation();
    }

    public void TrackDragCursor(Point screenPos)
    {
        if (IsVisible && _dragMode)
            SliceAt(screenPos);
    }

    public void SwitchMode(bool toolMode)
    {
        if (!IsVisible || _files == null || toolMode == _toolMode) return;
        _toolMode = toolMode;
        BuildWheel();
    }

    /// <summary>Soltar o arraste sobre uma fatia a executa; em qualquer caso a órbita fecha.</summary>
    public void HideAfterDragEnd(Point screenPos)
    {
        if (!IsVisible || !_dragMode) return;
        RunAndClose(SliceAt(screenPos));
    }

    /// <summary>
    /// Fora do modo de arraste: clique numa fatia a executa, clique fora fecha. Um clique com a
    /// órbita de arraste ainda aberta (o soltar se perdeu) só a fecha.
    /// </summary>
    public void HandleGlobalMouseDown(Point screenPos)
    {
        if (!IsVisible) return;
        RunAndClose(_dragMode ? null : SliceAt(screenPos));
    }

    public void Dismiss()
    {
        _files = null;
        Hide();
    }

    private void BuildWheel()
    {
        var files = _files!;
        string extension = Path.GetExtension(files[0]).TrimStart('.').ToUpperInvariant();
        string center = (extension.Length == 0 ? "FILE" : extension) + (files.Length > 1 ? $" ×{files.Length}" : "");
        _wheel.SetSlices(FileClassifier.GetSlices(files, _toolMode), center, "", _toolMode);
    }

    private WheelSlice? SliceAt(Point screenPos)
        => _wheel.UpdateHighlight(_wheel.WheelCanvas.PointFromScreen(screenPos));

    private async void RunAndClose(WheelSlice? slice)
    {
        string[]? files = _files;
        Dismiss();
        if (slice != null && files != null)
            await ConversionManager.Instance.ExecuteSliceAsync(files, slice);
    }
}
