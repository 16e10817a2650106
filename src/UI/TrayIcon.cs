using Forms = System.Windows.Forms;

namespace TaldeBex.UI;

/// <summary>
/// Ícone da bandeja (NotifyIcon do WinForms) com o menu de atalhos. Os eventos vêm na thread que
/// criou o ícone (a thread de UI).
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Forms.NotifyIcon _notifyIcon;
    private readonly System.Drawing.Icon _icon;

    public event Action? OpenRequested;
    public event Action? CaptureScreenRequested;
    public event Action? RecordScreenRequested;
    public event Action? OcrScreenRequested;
    public event Action? ColorPickerRequested;
    public event Action? SmartClipboardRequested;
    public event Action? CustomizeWheelRequested;
    public event Action? ExitRequested;
    public event Action<bool>? GesturesToggled;

    public TrayIcon(bool gesturesEnabled)
    {
        _icon = BrandAssets.CreateGdiTrayIcon();
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Abrir Órbita Docs", null, (_, _) => OpenRequested?.Invoke());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Capturar Tela", null, (_, _) => CaptureScreenRequested?.Invoke());
        menu.Items.Add("Gravar Tela", null, (_, _) => RecordScreenRequested?.Invoke());
        menu.Items.Add("OCR da Tela", null, (_, _) => OcrScreenRequested?.Invoke());
        menu.Items.Add("Conta-Gotas", null, (_, _) => ColorPickerRequested?.Invoke());
        menu.Items.Add("Clipboard Inteligente", null, (_, _) => SmartClipboardRequested?.Invoke());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Personalizar Órbita", null, (_, _) => CustomizeWheelRequested?.Invoke());
        var gestures = new Forms.ToolStripMenuItem("Gestos no Explorer") { CheckOnClick = true, Checked = gesturesEnabled };
        gestures.CheckedChanged += (_, _) => GesturesToggled?.Invoke(gestures.Checked);
        menu.Items.Add(gestures);
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Sair", null, (_, _) => ExitRequested?.Invoke());

        _notifyIcon = new Forms.NotifyIcon
        {
            Icon = _icon,
            Text = "Órbita Docs",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _notifyIcon.DoubleClick += (_, _) => OpenRequested?.Invoke();
    }

    public void ShowBalloon(string title, string text)
        => _notifyIcon.ShowBalloonTip(4000, title, text, Forms.ToolTipIcon.Info);

    public void Dispose()
    {
        // Hidden first so the icon does not linger in the tray until the mouse passes over it.
        _notifyIcon.Visible = false;
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Dispose();
        _icon.Dispose();
    }
}
