using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TaldeBex.Services;

namespace TaldeBex.UI.Tools;

/// <summary>
/// Modal aberto quando uma operação é recusada pela licença: mostra o motivo e o Hardware ID e
/// ativa por código de compra ou arquivo .aurakey. Fecha sozinho quando a ativação dá certo; o
/// chamador verifica a licença de novo depois.
/// </summary>
public sealed class LicenseActivationWindow : Window
{
    private readonly TextBox _keyBox;
    private readonly TextBlock _feedback;
    private readonly StackPanel _buttons;

    public LicenseActivationWindow(string reason)
    {
        ToolWindowShared.ConfigureWindow(this, "Ativar Licença Órbita Docs", 520, 420);

        var rootPanel = new StackPanel { Margin = new Thickness(22) };

        rootPanel.Children.Add(new TextBlock
        {
            Text = "Recurso bloqueado pela licença",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = ToolWindowShared.TextPrimary,
            Margin = new Thickness(0, 0, 0, 8)
        });
        rootPanel.Children.Add(new TextBlock
        {
            Text = reason,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Foreground = ToolWindowShared.TangerineBrush,
            Margin = new Thickness(0, 0, 0, 14)
        });

        // O Hardware ID é o que o servidor vincula ao certificado; fica selecionável para copiar.
        rootPanel.Children.Add(ToolWindowShared.CreateSectionLabel("Hardware ID desta estação"));
        var hwidBox = ToolWindowShared.CreateDarkTextBox(LicenseManager.GetHardwareFingerprint());
        hwidBox.IsReadOnly = true;
        rootPanel.Children.Add(hwidBox);

        rootPanel.Children.Add(ToolWindowShared.CreateSectionLabel("Código de compra (XXXX-XXXX-XXXX) ou certificado ADK1", new Thickness(0, 14, 0, 6)));
        _keyBox = ToolWindowShared.CreateDarkTextBox(string.Empty);
        rootPanel.Children.Add(_keyBox);

        _buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        var activateBtn = ToolWindowShared.CreatePrimaryButton("Ativar Licença", async (_, _) =>
            await RunActivationAsync(LicenseManager.Instance.ActivateLicenseAsync(_keyBox.Text)));
        activateBtn.Margin = new Thickness(0, 0, 8, 0);
        _buttons.Children.Add(activateBtn);
        _buttons.Children.Add(ToolWindowShared.CreateSecondaryButton("Importar .aurakey", async (_, _) =>
        {
            var dialog = new OpenFileDialog
            {
                Title = "Selecionar Certificado de Licença Órbita Docs (.aurakey)",
                Filter = "Certificado Órbita Docs (*.aurakey)|*.aurakey|Todos os arquivos (*.*)|*.*"
            };
            if (dialog.ShowDialog(this) == true)
            {
                await RunActivationAsync(LicenseManager.Instance.ActivateFromAuraKeyFileAsync(dialog.FileName));
            }
        }, new Thickness(14, 10, 14, 10)));
        rootPanel.Children.Add(_buttons);

        _feedback = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = ToolWindowShared.TangerineBrush, Margin = new Thickness(0, 14, 0, 0) };
        rootPanel.Children.Add(_feedback);

        Content = new ScrollViewer { Content = rootPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private async Task RunActivationAsync(Task<(bool Success, string Message, LicenseState State)> activation)
    {
        // Os botões ficam desligados enquanto o servidor responde, para não enfileirar tentativas
        // que contam para o bloqueio.
        _buttons.IsEnabled = false;
        var (success, message, _) = await activation;
        _feedback.Text = message;
        _buttons.IsEnabled = true;
        if (success)
        {
            DialogResult = true;
        }
    }
}
