/*
 * Builds a WPF window that loads PDF pages and images as cards, lets the user reorder, rotate and
 * remove them, and writes the result out as PDF files. The constructor lays out the controls, and
 * once the window has loaded, AppendFilesAsync turns each input file into PageEntry cards in the
 * shared _pages collection while thumbnails render in the background. Move, rotate and delete act
 * on the selected card, and Renumber keeps captions and the count in step with list order. The
 * combined save and the per-page export snapshot _pages and pass each card to
 * AppendEntryToDocument on a worker thread. The range and every-N splits instead hand the first
 * initial file to PdfPowerTools. Each export disables the window, reports to ConversionManager and
 * closes on success.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using TaldeBex.Models;
using TaldeBex.Services;
using TaldeBex.Services.Converters;

namespace TaldeBex.UI.Tools;

public sealed class PdfOrganizerWindow : Window
{
    /// <summary>
    /// One card in the organizer. It holds a source file plus either a zero-based PDF page index or
    /// -1 for an image, along with the user's extra rotation and its 1-based position. It raises
    /// PropertyChanged so that the bound card template refreshes its thumbnail, rotation and
    /// caption.
    /// </summary>
    public sealed class PageEntry : INotifyPropertyChanged
    {
        private int _extraRotation;
        private int _displayOrder;
        private ImageSource? _thumbnail;

        /// <summary>Página de origem no PDF (índice zero). -1 se for uma imagem inserida.</summary>
        public int SourcePageIndex { get; init; }

        /// <summary>Arquivo físico de origem do cartão (pode ser PDF ou Imagem).</summary>
        public string SourceFile { get; init; } = string.Empty;

        public bool IsImageSource => SourcePageIndex < 0;

        public int ExtraRotation
        {
            get => _extraRotation;
            set
            {
                // Reduces the angle modulo 360, so 450 is stored as 90. C# keeps the sign of the
                // remainder, so -90 stays -90. Caption is notified as well because its text
                // includes the angle.
                _extraRotation = value % 360;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExtraRotation)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Caption)));
            }
        }

        public int DisplayOrder
        {
            get => _displayOrder;
            set
            {
                // Only Caption is notified, because the card shows its position only through the
                // caption. Renumber sets this value on every card after any change in order.
                _displayOrder = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Caption)));
            }
        }

        public ImageSource? Thumbnail
        {
            get => _thumbnail;
            set
            {
                _thumbnail = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
            }
        }

        /// <summary>
        /// For example, DisplayOrder 3 with ExtraRotation 90 for a file named a.pdf gives "Pág. 3
        /// (90°) · a.pdf". With rotation 0 the angle part is dropped.
        /// </summary>
        public string Caption =>
            ExtraRotation == 0
                ? $"Pág. {DisplayOrder} · {Path.GetFileName(SourceFile)}"
                : $"Pág. {DisplayOrder} ({ExtraRotation}°) · {Path.GetFileName(SourceFile)}";

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    private readonly ListBox _pageList;
    /// <summary>
    /// Ordered list of cards. Its order is the page order used by the combined save and the
    /// per-page export, and the ListBox is bound to it directly.
    /// </summary>
    private readonly ObservableCollection<PageEntry> _pages = new();
    private readonly TextBlock _countLabel;
    private readonly TextBox _rangeBox;
    private readonly TextBox _everyNBox;
    /// <summary>
    /// First path passed to the constructor. It names and locates every output, and it is the only
    /// file the range and every-N splits read, whether or not it produced any cards.
    /// </summary>
    private readonly string _initialPrimaryPath;

    public PdfOrganizerWindow(IReadOnlyList<string> initialFiles)
    {
        // initialFiles must hold at least one path, because indexing an empty list throws here.
        _initialPrimaryPath = initialFiles[0];

        ToolWindowShared.ConfigureWindow(this, "Organizar, Juntar & Dividir PDF", 960, 680);
        Title = "Órbita Docs — Organizar, Juntar & Dividir PDF";

        // DockPanel docks children in the order they are added. The toolbar goes at the top, then
        // the export row and split panel go at the bottom, and the page list, added last, fills
        // the remaining space.
        var root = new DockPanel { Margin = new Thickness(22) };

        var toolbarRow = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        _countLabel = new TextBlock
        {
            Text = "Carregando páginas...",
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = ToolWindowShared.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center
        };
        toolbarRow.Children.Add(_countLabel);

        var toolsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        DockPanel.SetDock(toolsPanel, Dock.Right);

        // Creates a secondary button in the shared style and appends it to the right-docked tools
        // panel, so the buttons appear left to right in call order.
        void add(string label, RoutedEventHandler click)
        {
            var b = ToolWindowShared.CreateSecondaryButton(label, click, new Thickness(11, 7, 11, 7));
            b.Margin = new Thickness(6, 0, 0, 0);
            toolsPanel.Children.Add(b);
        }

        add("+ Adicionar PDF/Img", OnAddFilesClicked);
        add("Mover Esq.", (_, _) => MoveSelected(-1));
        add("Mover Dir.", (_, _) => MoveSelected(1));
        add("Girar 90°", OnRotateSelectedClicked);
        add("Remover", OnDeleteSelectedClicked);

        toolbarRow.Children.Add(toolsPanel);
        DockPanel.SetDock(toolbarRow, Dock.Top);
        root.Children.Add(toolbarRow);

        // Painel de Extração e Divisão ágil
        var splitPanel = new Border
        {
            Background = ToolWindowShared.CardBg,
            BorderBrush = ToolWindowShared.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 12, 0, 0)
        };

        var splitRow = new DockPanel();

        var rangeSide = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        rangeSide.Children.Add(new TextBlock
        {
            Text = "Intervalo (ex: 1-3, 5):",
            Foreground = ToolWindowShared.TextSecondary,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });
        _rangeBox = ToolWindowShared.CreateDarkTextBox("1-3", 140);
        _rangeBox.Margin = new Thickness(0, 0, 8, 0);
        rangeSide.Children.Add(_rangeBox);
        rangeSide.Children.Add(ToolWindowShared.CreateSecondaryButton(
            "Extrair Intervalo", OnExtractRangeClicked, new Thickness(12, 7, 12, 7)));
        splitRow.Children.Add(rangeSide);

        var everyNSide = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(everyNSide, Dock.Right);

        everyNSide.Children.Add(new TextBlock
        {
            Text = "N =",
            Foreground = ToolWindowShared.TextSecondary,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 6, 0)
        });
        _everyNBox = ToolWindowShared.CreateDarkTextBox("2", 46);
        _everyNBox.Margin = new Thickness(0, 0, 8, 0);
        everyNSide.Children.Add(_everyNBox);
        everyNSide.Children.Add(ToolWindowShared.CreateSecondaryButton(
            "Dividir a cada N págs", OnSplitEveryNClicked, new Thickness(12, 7, 12, 7)));

        splitRow.Children.Add(everyNSide);
        splitPanel.Child = splitRow;

        // Barra inferior de Ações Rápidas
        var exportRow = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        
        var splitAllBtn = ToolWindowShared.CreateSecondaryButton(
            "Exportar Cada Página Separada", OnSplitAllClicked, new Thickness(16, 10, 16, 10));
        exportRow.Children.Add(splitAllBtn);
        
        var saveBtn = ToolWindowShared.CreatePrimaryButton("Salvar PDF Organizado", OnSaveCombinedClicked);
        DockPanel.SetDock(saveBtn, Dock.Right);
        exportRow.Children.Add(saveBtn);

        // The export row is docked to the bottom before the split panel, so it sits at the very
        // bottom and the split panel stacks above it.
        DockPanel.SetDock(exportRow, Dock.Bottom);
        root.Children.Add(exportRow);

        DockPanel.SetDock(splitPanel, Dock.Bottom);
        root.Children.Add(splitPanel);

        var pageListBorder = new Border
        {
            Background = ToolWindowShared.CardBg,
            BorderBrush = ToolWindowShared.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14)
        };

        _pageList = new ListBox
        {
            ItemsSource = _pages,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            SelectionMode = SelectionMode.Single
        };
        // With horizontal scrolling off, the WrapPanel is measured to the list's width. Cards
        // therefore wrap into rows and the list scrolls vertically.
        ScrollViewer.SetHorizontalScrollBarVisibility(_pageList, ScrollBarVisibility.Disabled);

        var panelFactory = new FrameworkElementFactory(typeof(WrapPanel));
        _pageList.ItemsPanel = new ItemsPanelTemplate(panelFactory);
        _pageList.ItemTemplate = BuildCardTemplate();

        pageListBorder.Child = _pageList;
        root.Children.Add(pageListBorder);

        Content = root;

        // Files load only after the window is shown, so the count label keeps its loading text
        // until then. Files that are missing or unreadable add no cards.
        Loaded += async (_, _) => await AppendFilesAsync(initialFiles);
    }

    /// <summary>
    /// Builds the card template in code: a fixed 175×235 border holding the thumbnail above a
    /// trimmed caption, both bound to PageEntry properties.
    /// </summary>
    private static DataTemplate BuildCardTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(WidthProperty, 175.0);
        border.SetValue(HeightProperty, 235.0);
        border.SetValue(Border.BackgroundProperty, ToolWindowShared.InputBg);
        border.SetValue(Border.BorderBrushProperty, ToolWindowShared.BorderSubtle);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        border.SetValue(MarginProperty, new Thickness(6));
        border.SetValue(Border.PaddingProperty, new Thickness(10));

        var grid = new FrameworkElementFactory(typeof(Grid));

        var row0 = new FrameworkElementFactory(typeof(RowDefinition));
        row0.SetValue(RowDefinition.HeightProperty, new GridLength(1, GridUnitType.Star));
        var row1 = new FrameworkElementFactory(typeof(RowDefinition));
        row1.SetValue(RowDefinition.HeightProperty, GridLength.Auto);
        grid.AppendChild(row0);
        grid.AppendChild(row1);

        var img = new FrameworkElementFactory(typeof(Image));
        img.SetBinding(Image.SourceProperty, new Binding(nameof(PageEntry.Thumbnail)));
        img.SetValue(Image.StretchProperty, Stretch.Uniform);
        // The rotation is applied as a LayoutTransform, so the rotated image is measured again and
        // still fits the card under Uniform stretch.
        img.SetBinding(
            FrameworkElement.LayoutTransformProperty,
            new Binding(nameof(PageEntry.ExtraRotation))
            {
                Converter = new RotationConverter()
            });
        grid.AppendChild(img);

        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(PageEntry.Caption)));
        text.SetValue(TextBlock.ForegroundProperty, ToolWindowShared.TextPrimary);
        text.SetValue(TextBlock.FontSizeProperty, 11.5);
        text.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        text.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        text.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 8, 0, 0));
        // The caption goes in the second row. The image has no row set and stays in the first.
        text.SetValue(Grid.RowProperty, 1);
        grid.AppendChild(text);

        border.AppendChild(grid);

        return new DataTemplate { VisualTree = border };
    }

    /// <summary>
    /// Adds cards for each file in list order: one per page for a PDF, one for an image, and none
    /// for other categories or missing files. Positions are set as cards are added, and Renumber
    /// then refreshes all of them along with the count label. No awaited work is pending, so the
    /// method completes synchronously on the calling thread.
    /// </summary>
    private async Task AppendFilesAsync(IReadOnlyList<string> files)
    {
        foreach (var file in files)
        {
            if (!File.Exists(file)) continue;
            var cat = FileClassifier.Classify(file);
            
            if (cat == FileCategory.Pdf)
            {
                int count;
                // Only the page count is read here. The file is reopened later for thumbnails and
                // for saving. A PDF that cannot be opened adds no card.
                try
                {
                    using (var doc = PdfSharp.Pdf.IO.PdfReader.Open(file, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                        count = doc.PageCount;
                }
                catch
                {
                    continue;
                }

                // Each PDF page becomes a card that records only the file and the page index. Page
                // content is read again from the file at save time.
                for (var i = 0; i < count; i++)
                {
                    var entry = new PageEntry
                    {
                        SourceFile = file,
                        SourcePageIndex = i,
                        DisplayOrder = _pages.Count + 1
                    };
                    _pages.Add(entry);
                    // Thumbnail loading is not awaited, so cards appear at once and fill in as
                    // each render finishes.
                    _ = LoadThumbnailAsync(entry);
                }
            }
            else if (cat == FileCategory.Image)
            {
                var entry = new PageEntry
                {
                    SourceFile = file,
                    SourcePageIndex = -1,
                    DisplayOrder = _pages.Count + 1
                };
                _pages.Add(entry);
                _ = LoadThumbnailAsync(entry);
            }
        }
        Renumber();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Loads a thumbnail for one card and sets it on the entry. Image sources are decoded on a
    /// worker thread, and PDF pages are rendered to PNG bytes by PdfRenderHelper. Any exception is
    /// swallowed, which leaves the card without a thumbnail.
    /// </summary>
    private static async Task LoadThumbnailAsync(PageEntry entry)
    {
        try
        {
            if (entry.IsImageSource)
            {
                var src = await Task.Run(() => 
                {
                    using var bitmap = ImageConverter.DecodeAnyImage(entry.SourceFile);
                    return ToolWindowShared.ToBitmapSource(bitmap);
                });
                // Runs after the await on the caller's context, which is the UI thread when
                // started from AppendFilesAsync.
                entry.Thumbnail = src;
                return;
            }

            var png = await PdfRenderHelper.RenderPageToPngBytesAsync(
                entry.SourceFile, (uint)entry.SourcePageIndex, 320);

            var bitmap = new BitmapImage();
            using var ms = new MemoryStream(png);
            bitmap.BeginInit();
            // OnLoad makes EndInit read the whole stream, so the MemoryStream can be disposed when
            // the method returns. Freeze then makes the bitmap immutable and usable from any
            // thread.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = ms;
            bitmap.EndInit();
            bitmap.Freeze();
            entry.Thumbnail = bitmap;
        }
        catch
        {
            // Fallback ignorado
        }
    }

    /// <summary>
    /// Sets each card's position to its index plus one and rewrites the count label. For example,
    /// after the third card moves to the front it becomes 1 and the former first card becomes 2.
    /// </summary>
    private void Renumber()
    {
        for (var i = 0; i < _pages.Count; i++)
        {
            _pages[i].DisplayOrder = i + 1;
        }
        _countLabel.Text = $"Organizador de PDF  ·  {_pages.Count} página(s)";
    }

    private async void OnAddFilesClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Adicionar PDFs ou Imagens",
            Multiselect = true,
            Filter = "PDF e Imagens|*.pdf;*.png;*.jpg;*.jpeg;*.webp;*.bmp"
        };
        // Cancelling the dialog or choosing nothing leaves the cards unchanged. Chosen files are
        // appended after the existing cards.
        if (dialog.ShowDialog() == true && dialog.FileNames.Length > 0)
        {
            await AppendFilesAsync(dialog.FileNames);
        }
    }

    /// <summary>
    /// Moves the selected card delta places. With no selection, SelectedIndex is -1 and nothing
    /// happens. Moving the first card left (0 - 1 = -1) or the last card right is refused. The
    /// selection follows the card to its new position.
    /// </summary>
    private void MoveSelected(int delta)
    {
        var idx = _pageList.SelectedIndex;
        var newIdx = idx + delta;
        if (idx < 0 || newIdx < 0 || newIdx >= _pages.Count) return;
        
        _pages.Move(idx, newIdx);
        _pageList.SelectedIndex = newIdx;
        Renumber();
    }

    private void OnRotateSelectedClicked(object sender, RoutedEventArgs e)
    {
        if (_pageList.SelectedItem is not PageEntry entry) return;
        // Steps clockwise through 0, 90, 180 and 270, then back to 0. Since new cards start at 0,
        // values set here stay within that set.
        entry.ExtraRotation = (entry.ExtraRotation + 90) % 360;
    }

    private void OnDeleteSelectedClicked(object sender, RoutedEventArgs e)
    {
        if (_pageList.SelectedItem is not PageEntry entry) return;
        // Removing the only remaining card is refused.
        if (_pages.Count <= 1) return;
        
        var idx = _pageList.SelectedIndex;
        _pages.Remove(entry);
        // Keeps the selection at the same index, or on the new last card. For example, removing
        // index 3 of 4 leaves 3 cards and selects index 2.
        _pageList.SelectedIndex = Math.Min(idx, _pages.Count - 1);
        Renumber();
    }

    /// <summary>
    /// Writes every card, in list order, into one new PDF. The file is named after the first
    /// initial file with an _organized suffix and placed in the folder chosen by the conversion
    /// settings.
    /// </summary>
    private async void OnSaveCombinedClicked(object sender, RoutedEventArgs e)
    {
        if (_pages.Count == 0) return;

        // The window is disabled during the save. It closes when the save finishes, and is
        // re-enabled if the save fails.
        IsEnabled = false;

        // The snapshot lets the worker thread iterate a plain list instead of the UI-bound
        // collection.
        var snapshot = _pages.ToList();
        var settings = ConversionManager.Instance.Settings;
        var outDir = ImageConverter.ResolveOutputDir(_initialPrimaryPath, settings);
        var outPath = ImageConverter.GetUniqueFilePath(
            outDir,
            Path.GetFileNameWithoutExtension(_initialPrimaryPath) + "_organized",
            ".pdf",
            settings.OverwriteExisting);

        var sw = Stopwatch.StartNew();

        try
        {
            // PDF building and saving run on a worker thread. Any exception from that work
            // surfaces at the await and lands in the catch below.
            await Task.Run(() =>
            {
                using var outDoc = new PdfDocument();
                foreach (var entry in snapshot)
                {
                    AppendEntryToDocument(outDoc, entry);
                }

                // Compression is set just before Save so that it applies to the whole document.
                outDoc.Options.CompressContentStreams = true;
                outDoc.Save(outPath);
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Não foi possível salvar o PDF: {ex.Message}", "Órbita Docs", MessageBoxButton.OK, MessageBoxImage.Error);
            IsEnabled = true;
            return;
        }

        sw.Stop();

        // The reported original size is that of the first initial file alone, even when other
        // files contributed pages.
        ConversionManager.Instance.ReportExternalResult(new ConversionResult
        {
            Success = true,
            SourcePath = _initialPrimaryPath,
            OutputPath = outPath,
            OriginalSizeBytes = new FileInfo(_initialPrimaryPath).Length,
            OutputSizeBytes = new FileInfo(outPath).Length,
            Duration = sw.Elapsed,
            BatchCount = snapshot.Count,
            Message = $"PDF salvo ({snapshot.Count} págs): {Path.GetFileName(outPath)}"
        });

        Close();
    }

    /// <summary>
    /// Writes each card as its own one-page PDF, named base_page_1, base_page_2 and so on by list
    /// position. It reports the first output path together with the summed size of all outputs.
    /// </summary>
    private async void OnSplitAllClicked(object sender, RoutedEventArgs e)
    {
        if (_pages.Count == 0) return;

        IsEnabled = false;

        var snapshot = _pages.ToList();
        var settings = ConversionManager.Instance.Settings;
        var outDir = ImageConverter.ResolveOutputDir(_initialPrimaryPath, settings);
        var baseName = Path.GetFileNameWithoutExtension(_initialPrimaryPath);

        var sw = Stopwatch.StartNew();
        var firstOut = string.Empty;
        var totalBytes = 0L;

        try
        {
            await Task.Run(() =>
            {
                for (var i = 0; i < snapshot.Count; i++)
                {
                    using var singleDoc = new PdfDocument();
                    AppendEntryToDocument(singleDoc, snapshot[i]);

                    var outPath = ImageConverter.GetUniqueFilePath(
                        outDir, $"{baseName}_page_{i + 1}", ".pdf", settings.OverwriteExisting);

                    singleDoc.Save(outPath);

                    // firstOut and totalBytes are captured by the lambda and read after the await,
                    // once all files are written. If a card fails, files already written remain on
                    // disk and the error is shown.
                    if (i == 0) firstOut = outPath;
                    totalBytes += new FileInfo(outPath).Length;
                }
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Não foi possível exportar as páginas: {ex.Message}", "Órbita Docs", MessageBoxButton.OK, MessageBoxImage.Error);
            IsEnabled = true;
            return;
        }

        sw.Stop();

        ConversionManager.Instance.ReportExternalResult(new ConversionResult
        {
            Success = true,
            SourcePath = _initialPrimaryPath,
            OutputPath = firstOut,
            OriginalSizeBytes = new FileInfo(_initialPrimaryPath).Length,
            OutputSizeBytes = totalBytes,
            Duration = sw.Elapsed,
            BatchCount = snapshot.Count,
            Message = $"Exportadas {snapshot.Count} páginas separadas!"
        });

        Close();
    }

    /// <summary>
    /// Passes the trimmed range text, such as "1-3, 5", unchanged to RunSplitRangeAsync. Only an
    /// empty entry is rejected here; parsing is left to PdfPowerTools.
    /// </summary>
    private async void OnExtractRangeClicked(object sender, RoutedEventArgs e)
    {
        var spec = _rangeBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(spec))
        {
            MessageBox.Show("Informe um intervalo de páginas (ex: 1-3, 5).", "Órbita Docs", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await RunSplitRangeAsync(spec);
    }

    private async void OnSplitEveryNClicked(object sender, RoutedEventArgs e)
    {
        // Accepts only whole numbers of at least 1 and encodes them as a spec string, so N = 2
        // becomes "every:2" for the same split routine that handles ranges.
        if (!int.TryParse(_everyNBox.Text.Trim(), out var n) || n < 1)
        {
            MessageBox.Show("Informe um número válido de páginas (N ≥ 1).", "Órbita Docs", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await RunSplitRangeAsync($"every:{n}");
    }

    /// <summary>
    /// Splits the first initial file through PdfPowerTools on a worker thread, so card order,
    /// rotation and removal have no effect on the output. The result is reported whether or not it
    /// succeeded. The window closes on success and is re-enabled otherwise.
    /// </summary>
    private async Task RunSplitRangeAsync(string rangeSpec)
    {
        IsEnabled = false;

        var settings = ConversionManager.Instance.Settings;
        var outDir = ImageConverter.ResolveOutputDir(_initialPrimaryPath, settings);
        var baseName = Path.GetFileNameWithoutExtension(_initialPrimaryPath);

        var result = await Task.Run(() => PdfPowerTools.SplitPdfByRanges(
            _initialPrimaryPath, outDir, baseName, rangeSpec, settings.OverwriteExisting));

        ConversionManager.Instance.ReportExternalResult(result);

        if (result.Success)
        {
            Close();
        }
        else
        {
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Concatena uma página (PDF ou imagem) no documento de saída respeitando a rotação extra do card.
    /// </summary>
    private static void AppendEntryToDocument(PdfDocument outDoc, PageEntry entry)
    {
        if (entry.IsImageSource)
        {
            // The image is decoded with the shared decoder and re-encoded to PNG bytes in memory,
            // and those bytes feed XImage.
            using var skBitmap = ImageConverter.DecodeAnyImage(entry.SourceFile);
            using var skImage = SkiaSharp.SKImage.FromBitmap(skBitmap);
            using var skData = skImage.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            var bytes = skData.ToArray();

            var page = outDoc.AddPage();
            // An image wider than it is tall gets a landscape page. Square and portrait images
            // keep the page's default orientation.
            if (skBitmap.Width > skBitmap.Height)
            {
                page.Orientation = PdfSharp.PageOrientation.Landscape;
            }
            // Rotate only changes how viewers present the page. The image below is still drawn in
            // unrotated page coordinates.
            page.Rotate = (page.Rotate + entry.ExtraRotation) % 360;
            
            using var gfx = XGraphics.FromPdfPage(page);
            using var img = XImage.FromStream(new MemoryStream(bytes));
            
            // Escala proporcional com margens de 18pt
            var ratio = Math.Min((page.Width.Point - 36) / skBitmap.Width, (page.Height.Point - 36) / skBitmap.Height);
            // The ratio subtracts 36 to leave an 18 pt margin on each side. With a 600×800 pt page
            // and a 1200×900 px image, ratio = min(564/1200, 764/900) = 0.47, so the image is
            // drawn at 564×423 and placed at (18, 188.5).
            var dw = skBitmap.Width * ratio;
            var dh = skBitmap.Height * ratio;
            gfx.DrawImage(img, (page.Width.Point - dw) / 2, (page.Height.Point - dh) / 2, dw, dh);
        }
        else
        {
            // The source PDF is reopened for each card. If the file no longer has that page, the
            // index throws and the caller's catch reports the error.
            using var srcDoc = PdfSharp.Pdf.IO.PdfReader.Open(entry.SourceFile, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            var inPage = srcDoc.Pages[entry.SourcePageIndex];
            var page = outDoc.AddPage(inPage);
            // The extra rotation adds to the page's own Rotate value. For example, 270 + 180 =
            // 450, which is stored as 90.
            page.Rotate = (page.Rotate + entry.ExtraRotation) % 360;
        }
    }

    /// <summary>
    /// Turns ExtraRotation into a RotateTransform for the card image. Zero or a non-int value gives
    /// the identity transform, and ConvertBack just returns 0.
    /// </summary>
    private sealed class RotationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is int r && r != 0)
            {
                return new RotateTransform(r);
            }
            return Transform.Identity;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => 0;
    }
}
