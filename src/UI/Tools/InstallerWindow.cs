/*
 * Builds the install or update dialog entirely in code. It compares the running executable's file
 * version with the registered installation to choose wording and to decide whether installing is
 * allowed, and it collects the shortcut, autostart and launch choices. The primary button runs
 * InstallService.Install on a worker thread. A failure shows the message and re-enables the
 * controls, while a success switches the window to a finished state with a single button. Outcome
 * starts as Cancelled and, with InstalledExe, is exposed for whoever opened the window to read
 * after it closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TaldeBex.Services;

namespace TaldeBex.UI.Tools;

/// <summary>
/// Porta de entrada do instalador: mostra o que será instalado, para onde, e as
/// opções de atalhos/partida automática. Pesos mecânicos em <see cref="InstallService"/>.
/// </summary>
public sealed class InstallerWindow : Window
{
    /// <summary>
    /// Chooses the secondary buttons and whether closing with X is reported as Later instead of
    /// Cancelled.
    /// </summary>
    private readonly bool _offerMode;
    /// <summary>
    /// Kept as fields because RunInstallAsync reads their checked state long after the constructor
    /// has run.
    /// </summary>
    private readonly CheckBox _desktopCb, _menuCb, _autostartCb, _launchCb;
    private readonly TextBlock _status;
    private readonly ProgressBar _progress;
    private readonly StackPanel _optionsPanel, _buttonRow;
    private readonly TextBlock _title, _subtitle;

    /// <summary>
    /// Stays null unless an install succeeds with a non-null executable path.
    /// </summary>
    public string? InstalledExe { get; private set; }

    // Canal estruturado com quem abriu a janela.
    public InstallerOutcome Outcome { get; private set; } = InstallerOutcome.Cancelled;

    public InstallerWindow(bool offerMode)
    {
        _offerMode = offerMode;

        ToolWindowShared.ConfigureWindow(this, "Instalação", 600, 640);
        MinWidth = 600; MinHeight = 600;
        ResizeMode = ResizeMode.CanResize;

        // Falls back to "?" when the running file's version can't be read, so the subtitle then
        // shows "Versão ?".
        var version = CurrentVersion();
        // Detecção via dado da instalação registrada (versão instalada).
        var installedVersion = InstallService.IsInstalled ? InstallService.InstalledVersion : null;
        var isUpdate = installedVersion != null;
        // True only when a registered installation exists and IsNewer reports it against the
        // running version. This disables the install button and shows the orange warning below.
        var isNewerInstalled = installedVersion != null && InstallService.IsNewer(installedVersion, version);

        // ── Cabeçalho ──
        var root = new StackPanel { Margin = new Thickness(34, 18, 34, 24) };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        header.Children.Add(new Image
        {
            Source = BrandAssets.CreateWpfLogoImage(72),
            Width = 64,
            Height = 64,
            Margin = new Thickness(0, 0, 16, 0)
        });
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Title and subtitle are fields because a successful install rewrites both texts.
        _title = new TextBlock
        {
            Text = isUpdate ? "Atualizar o Órbita Docs" : "Instalar o Órbita Docs",
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = ToolWindowShared.TextPrimary
        };
        // For an update this reads like "Versão X  ·  instalada: Y". A first install shows only
        // the running version.
        _subtitle = new TextBlock
        {
            Text = $"Versão {version}" + (isUpdate ? $"  ·  instalada: {installedVersion}" : ""),
            FontSize = 13,
            Foreground = ToolWindowShared.TextSecondary
        };
        titles.Children.Add(_title);
        titles.Children.Add(_subtitle);
        header.Children.Add(titles);
        root.Children.Add(header);

        // ── Onde + o quê ──
        var infoCard = new Border
        {
            Background = ToolWindowShared.CardBg,
            BorderBrush = ToolWindowShared.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 0, 14)
        };
        var infoStack = new StackPanel();
        infoStack.Children.Add(new TextBlock
        {
            Text = "Será instalado em:",
            FontSize = 12,
            Foreground = ToolWindowShared.TextSecondary
        });
        infoStack.Children.Add(new TextBlock
        {
            Text = InstallService.InstallDir,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = ToolWindowShared.TextPrimary,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 8)
        });
        infoStack.Children.Add(new TextBlock
        {
            Text = "Só para o seu usuário do Windows: não pede senha de administrador e permite que o Órbita Docs se atualize sozinho. Sua licença e suas configurações são mantidas, mesmo que você mova ou apague o arquivo que baixou.",
            FontSize = 12,
            Foreground = ToolWindowShared.TextSecondary,
            TextWrapping = TextWrapping.Wrap
        });
        infoCard.Child = infoStack;
        root.Children.Add(infoCard);

        // ── Opções ──
        _optionsPanel = new StackPanel();
        // The panel is disabled while installing and collapsed after success, so every checkbox
        // follows it.
        _optionsPanel.Children.Add(ToolWindowShared.CreateSectionLabel("OPÇÕES", new Thickness(0, 0, 0, 6)));

        // Desktop, Start menu and launch start checked, and autostart starts unchecked.
        _desktopCb = Option("Criar atalho na Área de Trabalho", true);
        _menuCb = Option("Criar atalho no Menu Iniciar", true);
        _autostartCb = Option("Iniciar o Órbita Docs junto com o Windows (fica na bandeja, pronto para arrastar arquivos)", false);
        _launchCb = Option("Abrir o Órbita Docs ao terminar", true);
        foreach (var cb in new[] { _desktopCb, _menuCb, _autostartCb, _launchCb })
            _optionsPanel.Children.Add(cb);

        root.Children.Add(_optionsPanel);

        // ── Progresso + status ──
        _progress = new ProgressBar { Height = 6, IsIndeterminate = true, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 16, 0, 0) };
        root.Children.Add(_progress);

        _status = new TextBlock
        {
            FontSize = 12.5,
            Foreground = ToolWindowShared.TextSecondary,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0)
        };
        if (isNewerInstalled)
        {
            // Já tem versão mais nova instalada (ex.: rodando um arquivo antigo);
            // o alerta evita um “downgrade” silencioso.
            _status.Text = $"Já existe uma versão mais nova instalada ({installedVersion}). Abra o Órbita Docs pelo atalho; ele se atualiza sozinho.";
            _status.Foreground = System.Windows.Media.Brushes.DarkOrange;
        }
        root.Children.Add(_status);

        // ── Botões ──
        _buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0)
        };

        var installBtn = ToolWindowShared.CreatePrimaryButton(isUpdate ? "Atualizar" : "Instalar", async (_, _) => await RunInstallAsync());
        installBtn.MinWidth = 150;
        // With a newer version installed, this window cannot install at all and only the secondary
        // buttons act.
        installBtn.IsEnabled = !isNewerInstalled;

        // Offer mode separates "ask later" from "never ask", and the normal mode only cancels.
        if (_offerMode)
        {
            _buttonRow.Children.Add(Secondary("Agora não", () => Finish(InstallerOutcome.Later)));
            _buttonRow.Children.Add(Secondary("Não perguntar mais", () => Finish(InstallerOutcome.Never)));
        }
        else
        {
            _buttonRow.Children.Add(Secondary("Cancelar", () => Finish(InstallerOutcome.Cancelled)));
        }
        _buttonRow.Children.Add(installBtn);
        root.Children.Add(_buttonRow);

        Content = root;

        // Clique no X (sem botão nenhum) segue o mesmo destino do "agir depois".
        Closing += (_, _) =>
        {
            // Finish sets Outcome before calling Close, so an explicit choice survives. Only a
            // window closed without one keeps Cancelled, and in offer mode that becomes Later.
            // This includes closing with X after a successful install.
            if (Outcome == InstallerOutcome.Cancelled && _offerMode)
                Outcome = InstallerOutcome.Later;
        };
    }

    /// <summary>
    /// The label is a wrapping TextBlock capped at 470 pixels so long texts such as the autostart
    /// one wrap inside the 600-pixel window.
    /// </summary>
    private CheckBox Option(string text, bool isChecked) => new()
    {
        Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13, MaxWidth = 470 },
        IsChecked = isChecked,
        Foreground = ToolWindowShared.TextPrimary,
        Margin = new Thickness(0, 5, 0, 5)
    };

    private Button Secondary(string text, Action onClick)
    {
        // Adapts a parameterless action to the click handler. The right margin spaces it from the
        // next button in the row.
        var btn = ToolWindowShared.CreateSecondaryButton(text, (_, _) => onClick(), new Thickness(14, 9, 14, 9));
        btn.Margin = new Thickness(0, 0, 10, 0);
        return btn;
    }

    private static string CurrentVersion()
    {
        try
        {
            // A null ProcessPath becomes an empty path, which makes GetVersionInfo throw, and the
            // catch returns "?". A file without a version also yields "?".
            return FileVersionInfo.GetVersionInfo(Environment.ProcessPath ?? "").FileVersion ?? "?";
        }
        catch { return "?"; }
    }

    private void Finish(InstallerOutcome outcome)
    {
        // Must precede Close so the Closing handler sees a non-Cancelled outcome and leaves it
        // alone.
        Outcome = outcome;
        Close();
    }

    private async Task RunInstallAsync()
    {
        // Checkbox state is read on the UI thread before Task.Run, because WPF controls can't be
        // touched from the worker thread.
        bool desktop = _desktopCb.IsChecked == true;
        bool menu = _menuCb.IsChecked == true;
        bool startWithWindows = _autostartCb.IsChecked == true;
        bool launch = _launchCb.IsChecked == true;

        // Blocks changing options or starting a second install while the first runs.
        _optionsPanel.IsEnabled = false;
        _buttonRow.IsEnabled = false;
        _progress.Visibility = Visibility.Visible;
        _status.Foreground = ToolWindowShared.TextSecondary;
        _status.Text = "Instalando…";

        InstallResult result;
        try
        {
            // Runs off the UI thread so the window keeps redrawing. The null first argument is
            // passed to Install unchanged.
            result = await Task.Run(() => InstallService.Install(null, desktop, menu, startWithWindows));
        }
        catch (Exception ex)
        {
            // Turns an exception into an unsuccessful result so both kinds of failure share the
            // error branch below.
            result = new InstallResult { Message = "Falha ao instalar: " + ex.Message };
        }

        _progress.Visibility = Visibility.Collapsed;

        // A result that claims success but carries no executable path is also treated as a
        // failure. The controls are re-enabled so the user can retry with the same or changed
        // options.
        if (!result.Success || result.InstalledExe == null)
        {
            _status.Foreground = System.Windows.Media.Brushes.Firebrick;
            _status.Text = result.Message;
            _optionsPanel.IsEnabled = true;
            _buttonRow.IsEnabled = true;
            return;
        }

        InstalledExe = result.InstalledExe;
        _title.Text = "Instalação concluída ✓";
        _subtitle.Text = "O Órbita Docs está pronto para usar.";
        _status.Foreground = ToolWindowShared.TextPrimary;
        _status.Text = result.Message;

        _optionsPanel.Visibility = Visibility.Collapsed;
        // The secondary buttons are removed, so from here on the only button outcome is Installed.
        _buttonRow.Children.Clear();
        var doneBtn = ToolWindowShared.CreatePrimaryButton(launch ? "Abrir o Órbita Docs" : "Concluir", (_, _) =>
        {
            // The launch value was captured when installing started, and later checkbox changes
            // can't happen because the panel is collapsed.
            if (launch)
            {
                try
                {
                    // Starts the installed executable directly from its own folder. Any failure is
                    // swallowed so the window still finishes as Installed.
                    Process.Start(new ProcessStartInfo(InstalledExe)
                    {
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(InstalledExe)
                    });
                }
                catch { }
            }
            // Runs whether or not launch was chosen or succeeded, closing the window with Outcome
            // Installed.
            Finish(InstallerOutcome.Installed);
        });
        doneBtn.MinWidth = 170;
        _buttonRow.Children.Add(doneBtn);
        _buttonRow.IsEnabled = true;
    }
}
