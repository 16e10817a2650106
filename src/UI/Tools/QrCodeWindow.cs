/*
 * Builds a two-part dialog that reads codes from the given images and generates new QR codes. On
 * construction it decodes every file and lists each code found with a copy button, and with an
 * open button when the code is a web link. Decoding runs synchronously in the constructor, so the
 * window appears only after all files have been read. Below that is a generator, where each edit
 * redraws a 300-pixel preview. Saving renders a 1024-pixel PNG into the output folder resolved for
 * the first input file, reports it to ConversionManager as an external result, and closes the
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SkiaSharp;
using TaldeBex.Models;
using TaldeBex.Services;
using TaldeBex.Services.Converters;

namespace TaldeBex.UI.Tools;

/// <summary>
/// Modal de Gestão Offline de QR Codes: leitura em lote via ZXing e geração de PNG.
/// </summary>
public sealed class QrCodeWindow : Window
{
    /// <summary>
    /// Only the first entry is used when saving, to pick the output folder and as the reported
    /// source, so saving expects at least one file.
    /// </summary>
    private readonly IReadOnlyList<string> _files;
    private readonly Image _qrPreview;
    private readonly TextBox _genInput;

    public QrCodeWindow(IReadOnlyList<string> files)
    {
        _files = files;

        ToolWindowShared.ConfigureWindow(this, "Leitor & Gerador de QR Code", 560, 560);

        var rootPanel = new StackPanel { Margin = new Thickness(22) };

        rootPanel.Children.Add(new TextBlock
        {
            Text = "Leitura de QR Code (100% Offline)",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = ToolWindowShared.TextPrimary,
            Margin = new Thickness(0, 0, 0, 12)
        });

        // ---------- Seção de Leitura ----------
        var readCard = new Border
        {
            Background = ToolWindowShared.CardBg,
            BorderBrush = ToolWindowShared.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 18)
        };

        var resultsStack = new StackPanel();
        // Counts codes across all files rather than files, so the empty-state text appears only
        // when no file yielded any code.
        int found = 0;

        foreach (var path in files)
        {
            // Each file is decoded inside its own try, so an unreadable or unsupported image is
            // skipped silently and the remaining files are still scanned.
            try
            {
                using var bitmap = ImageConverter.DecodeAnyImage(path);
                var codes = QrCodeHelper.DecodeFromBitmap(bitmap);

                foreach (var code in codes)
                {
                    found++;

                    var dockPanel = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };

                    // Botão de Copiar
                    var copyBtn = ToolWindowShared.CreateSecondaryButton("Copiar", (_, _) =>
                    {
                        // Captures this iteration's code, so each row's button copies its own
                        // value.
                        Clipboard.SetText(code.Text);
                    }, new Thickness(10, 6, 10, 6));
                    // Right-docked children are placed in the order they are added, so Copy sits
                    // rightmost with Open Link to its left; the text box added last fills the
                    // remaining width.
                    DockPanel.SetDock(copyBtn, System.Windows.Controls.Dock.Right);
                    dockPanel.Children.Add(copyBtn);

                    // Verifica se é uma URL válida e adiciona botão "Abrir Link"
                    if (Uri.TryCreate(code.Text, UriKind.Absolute, out var uri) && 
                       (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    {
                        // Only absolute http and https URIs get this button; the normalized URI
                        // string is what the click handler opens.
                        string url = uri.ToString();
                        var openBtn = ToolWindowShared.CreatePrimaryButton("Abrir Link", (_, _) =>
                        {
                            // UseShellExecute lets the shell open the URL with the default
                            // handler; without it Process.Start would try to run the string as an
                            // executable.
                            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                        });
                        openBtn.Padding = new Thickness(10, 6, 10, 6);
                        openBtn.Margin = new Thickness(0, 0, 6, 0);
                        DockPanel.SetDock(openBtn, System.Windows.Controls.Dock.Right);
                        dockPanel.Children.Add(openBtn);
                    }

                    var valueBox = ToolWindowShared.CreateDarkTextBox(code.Text);
                    valueBox.IsReadOnly = true;
                    valueBox.Margin = new Thickness(0, 0, 8, 0);
                    dockPanel.Children.Add(valueBox);

                    resultsStack.Children.Add(dockPanel);
                }
            }
            catch
            {
                // Ignora erros de processamento
            }
        }

        if (found == 0)
        {
            resultsStack.Children.Add(new TextBlock
            {
                Text = "Nenhum QR Code ou código de barras detectado na imagem selecionada.",
                Foreground = ToolWindowShared.TextSecondary,
                FontSize = 13
            });
        }

        readCard.Child = resultsStack;
        rootPanel.Children.Add(readCard);

        // ---------- Seção de Geração ----------
        rootPanel.Children.Add(new TextBlock
        {
            Text = "Gerar Novo QR Code em PNG",
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = ToolWindowShared.TextPrimary,
            Margin = new Thickness(0, 0, 0, 8)
        });

        var genCard = new Border
        {
            Background = ToolWindowShared.CardBg,
            BorderBrush = ToolWindowShared.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14)
        };

        var genGrid = new Grid();
        genGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        genGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });

        var inputStack = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
        inputStack.Children.Add(ToolWindowShared.CreateSectionLabel("Texto, Link ou Chave PIX:"));
        
        _genInput = ToolWindowShared.CreateDarkTextBox("Órbita Docs — Offline QR Studio");
        _genInput.Margin = new Thickness(0, 0, 0, 12);
        // Redraws the preview on every edit; the explicit call at the end of the constructor
        // renders the first preview for the initial text.
        _genInput.TextChanged += (_, _) => UpdateQrPreview();
        inputStack.Children.Add(_genInput);

        var saveBtn = ToolWindowShared.CreatePrimaryButton("Salvar QR Code (.png)", OnSaveQrClicked);
        inputStack.Children.Add(saveBtn);

        Grid.SetColumn(inputStack, 0);
        genGrid.Children.Add(inputStack);

        var previewContainer = new Border
        {
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = ToolWindowShared.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6),
            Width = 140,
            Height = 140
        };
        _qrPreview = new Image { Stretch = System.Windows.Media.Stretch.Uniform };
        previewContainer.Child = _qrPreview;

        Grid.SetColumn(previewContainer, 1);
        genGrid.Children.Add(previewContainer);

        genCard.Child = genGrid;
        rootPanel.Children.Add(genCard);

        this.Content = rootPanel;

        UpdateQrPreview();
    }

    private void UpdateQrPreview()
    {
        // Blank or whitespace input falls back to a fixed text, so the preview always shows a
        // code; OnSaveQrClicked applies the same fallback, so the saved file matches the preview.
        string text = string.IsNullOrWhiteSpace(_genInput.Text) ? "Órbita Docs" : _genInput.Text;
        // The Skia bitmap is disposed when this method returns; only the converted image source is
        // kept in the preview.
        using var bitmap = QrCodeHelper.GenerateQrBitmap(text, size: 300);
        _qrPreview.Source = ToolWindowShared.ToBitmapSource(bitmap);
    }

    private void OnSaveQrClicked(object sender, RoutedEventArgs e)
    {
        string text = string.IsNullOrWhiteSpace(_genInput.Text) ? "Órbita Docs" : _genInput.Text;
        var sw = Stopwatch.StartNew();

        var settings = ConversionManager.Instance.Settings;
        string outDir = ImageConverter.ResolveOutputDir(_files[0], settings);
        // Uses the base name "qrcode" with .png; whether an existing file may be reused or a
        // non-colliding name is chosen follows settings.OverwriteExisting.
        string outPath = ImageConverter.GetUniqueFilePath(outDir, "qrcode", ".png", settings.OverwriteExisting);

        QrCodeHelper.SaveQrPng(text, outPath, size: 1024);
        sw.Stop();

        // OriginalSizeBytes is 0 because a generated code has no input image; Duration covers
        // output-path resolution and PNG rendering, timed by the stopwatch started above.
        ConversionManager.Instance.ReportExternalResult(new ConversionResult
        {
            Success = true,
            SourcePath = _files[0],
            OutputPath = outPath,
            OriginalSizeBytes = 0,
            OutputSizeBytes = new FileInfo(outPath).Length,
            Duration = sw.Elapsed,
            Message = $"QR Code gerado: {Path.GetFileName(outPath)}"
        });

        this.Close();
    }
}
