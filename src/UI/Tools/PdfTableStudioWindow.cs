/*
 * Reads each page of the PDF into positioned word boxes and OCRs pages that have no text, then
 * keeps a single table template in _tpl that every control edits. Clicks on the overlay, the
 * column type combos and the option controls all end in RefreshAll, which normalizes the template
 * and redraws the overlay, the column rows and the grid preview. ApplyOptions copies the controls
 * into the template before detecting, saving or exporting. Loading a template goes the other way,
 * writing to the controls under the _syncing flag. Export builds every page's grid on a worker
 * thread and reports the outcome to ConversionManager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using TaldeBex.Models;
using TaldeBex.Services;
using TaldeBex.Services.Converters;
using Path = System.IO.Path;

namespace TaldeBex.UI.Tools;

/// <summary>
/// Estúdio PDF → planilha: lê as palavras de cada página (OCR nas páginas sem texto), detecta as
/// linhas de coluna, deixa o usuário acrescentar/remover linhas, tipar colunas e ajustar as opções
/// do modelo, mostra palavras cortadas e a grade, e exporta XLSX/CSV. Coordenadas do motor em pt,
/// origem no canto superior esquerdo da página.
/// </summary>
public sealed class PdfTableStudioWindow : Window
{
    // Freeze, AccentBrush, DangerBrush, Btn, Card e Decode vêm do editor de PDF (mesmo visual).
    private static T Freeze<T>(T f) where T : Freezable => PdfEditorWindow.Freeze(f);
    private static readonly Brush AccentBrush = PdfEditorWindow.AccentBrush;
    /// <summary>
    /// Frozen brushes cannot be changed and can be shared by every rectangle drawn on the overlay.
    /// TokenBrush fills normal word boxes, and CrossedBrush fills words that a column line cuts.
    /// </summary>
    private static readonly Brush TokenBrush = Freeze(new SolidColorBrush(Color.FromArgb(0x30, 0x02, 0x84, 0xC7)));
    private static readonly Brush CrossedBrush = Freeze(new SolidColorBrush(Color.FromArgb(0x70, 0xEF, 0x44, 0x44)));
    private static readonly Brush DangerBrush = PdfEditorWindow.DangerBrush;
    /// <summary>
    /// RefreshAll uses the enum value as the combo index, and the combo handler casts SelectedIndex
    /// back to the enum, so reordering these labels would give columns the wrong types.
    /// </summary>
    private static readonly string[] ColumnTypeLabels = { "Automático", "Texto", "Pular" }; // ordem de TableColumnType

    private readonly string _pdfPath;
    /// <summary>
    /// Each load replaces the whole list, and _pageIdx is clamped against the new list afterwards.
    /// </summary>
    private List<TablePageData> _pages = new();
    /// <summary>
    /// Detection and template loading replace this object, while overlay clicks, column combos and
    /// ApplyOptions change it in place.
    /// </summary>
    private TableTemplate _tpl = new();
    private int _pageIdx;
    /// <summary>
    /// Set only while LoadTemplateAsync writes the loaded values into the controls, so their change
    /// events do not run ApplyOptions and copy a half-updated set of controls back into the
    /// template.
    /// </summary>
    private bool _syncing;

    /// <summary>
    /// With Uniform stretch the aspect ratio is kept, so one factor, overlay width divided by page
    /// width in pt, converts both axes between pixels and points.
    /// </summary>
    private readonly Image _pageImage = new() { Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly Canvas _overlay = new() { Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, ClipToBounds = true, Cursor = Cursors.Cross };
    private readonly ScrollViewer _gridView = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly StackPanel _columnsPanel = new();
    private readonly TextBlock _pageLabel, _crossedLabel, _status;
    private readonly ComboBox _clickMode, _localeCombo;
    private readonly TextBox _offsetBox;
    private readonly CheckBox _dupCheck, _minusCheck, _allTextCheck, _splitCheck, _singleCheck;

    public PdfTableStudioWindow(string pdfPath)
    {
        _pdfPath = pdfPath;
        ToolWindowShared.ConfigureWindow(this, "Tabelas → Excel · " + Path.GetFileName(pdfPath), 1220, 820);
        Title = "Órbita Docs — PDF → Planilha (Tabelas)";

        var root = new Grid { Margin = new Thickness(18) };
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });

        var left = new DockPanel();
        var nav = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        _pageLabel = new TextBlock { Foreground = ToolWindowShared.TextPrimary, FontWeight = FontWeights.SemiBold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 12, 0) };
        nav.Children.Add(Btn("<", async (_, _) => await StepPageAsync(-1)));
        nav.Children.Add(_pageLabel);
        nav.Children.Add(Btn(">", async (_, _) => await StepPageAsync(1)));
        // ApplyOptions runs first so detection sees the current offset and other options, and the
        // existing template is passed in as the starting point.
        nav.Children.Add(Btn("Detectar Colunas", (_, _) => { ApplyOptions(); _tpl = PdfTableEngine.DetectTemplate(_pages, _tpl, autoBand: true); RefreshAll(); }));
        nav.Children.Add(new TextBlock { Text = "Clique na página:", Foreground = ToolWindowShared.TextSecondary, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) });
        _clickMode = Combo(new[] { "Linha de coluna (+/−)", "Linha de cabeçalho", "Linha de rodapé" }, 0);
        nav.Children.Add(_clickMode);
        DockPanel.SetDock(nav, Dock.Top);
        left.Children.Add(nav);

        _crossedLabel = new TextBlock { Foreground = DangerBrush, FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) };
        var gridCard = Card(_gridView, 10);
        gridCard.Height = 210;
        DockPanel.SetDock(gridCard, Dock.Bottom);
        left.Children.Add(gridCard);
        DockPanel.SetDock(_crossedLabel, Dock.Bottom);
        left.Children.Add(_crossedLabel);

        var stage = new Grid();
        stage.Children.Add(_pageImage);
        stage.Children.Add(_overlay);
        // The overlay is given the image's rendered size so canvas pixels line up with the page
        // bitmap, and it is redrawn with the new scale.
        _pageImage.SizeChanged += (_, _) => { _overlay.Width = _pageImage.ActualWidth; _overlay.Height = _pageImage.ActualHeight; DrawOverlay(); };
        _overlay.MouseLeftButtonDown += OnOverlayClick;
        left.Children.Add(Card(stage, 14));
        root.Children.Add(left);

        var side = new StackPanel();
        side.Children.Add(ToolWindowShared.CreateSectionLabel("COLUNAS", new Thickness(0, 0, 0, 6)));
        side.Children.Add(_columnsPanel);
        side.Children.Add(ToolWindowShared.CreateSectionLabel("OPÇÕES DO MODELO", new Thickness(0, 14, 0, 6)));
        side.Children.Add(Btn("Limpar Cabeçalho/Rodapé", (_, _) => { _tpl.HeaderY = null; _tpl.FooterY = null; RefreshAll(); }));
        side.Children.Add(ToolWindowShared.CreateSectionLabel("Deslocamento das páginas pares (pt):"));
        side.Children.Add(_offsetBox = ToolWindowShared.CreateDarkTextBox("0"));
        // The offset is applied only when the box loses focus, not on every keystroke.
        _offsetBox.LostFocus += (_, _) => OnOptionsChanged();
        side.Children.Add(ToolWindowShared.CreateSectionLabel("Números:"));
        side.Children.Add(_localeCombo = Combo(new[] { "Automático", "Brasil (1.234,56)", "EUA (1,234.56)" }, 0)); // ordem de NumberLocale
        _localeCombo.SelectionChanged += (_, _) => OnOptionsChanged();
        side.Children.Add(_minusCheck = Check("Sinal de menos à direita (150,00-)", true));
        side.Children.Add(_allTextCheck = Check("Exportar tudo como texto", false));
        side.Children.Add(_splitCheck = Check("Dividir palavras cortadas pelas linhas", false));
        side.Children.Add(_singleCheck = Check("Todas as páginas numa única planilha", false));
        // Check already attached OnOptionsChanged to Click, and WPF calls handlers in the order
        // they were added, so RemoveDuplicateGlyphs is updated in the template before
        // LoadPagesAsync reads it.
        side.Children.Add(_dupCheck = Check("Remover glifos duplicados (negrito falso)", true));
        // As palavras dependem desta opção: as páginas são lidas de novo.
        _dupCheck.Click += async (_, _) => await LoadPagesAsync(false);

        var templateRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        templateRow.Children.Add(Btn("Salvar Modelo...", (_, _) => SaveTemplate()));
        templateRow.Children.Add(Btn("Carregar Modelo...", async (_, _) => await LoadTemplateAsync()));
        side.Children.Add(templateRow);

        var rightDock = new DockPanel();
        var exportRow = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        exportRow.ColumnDefinitions.Add(new ColumnDefinition());
        exportRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var xlsxBtn = ToolWindowShared.CreatePrimaryButton("Exportar Excel", async (_, _) => await ExportAsync(true));
        var csvBtn = ToolWindowShared.CreateSecondaryButton("CSV", async (_, _) => await ExportAsync(false), new Thickness(16, 10, 16, 10));
        csvBtn.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(csvBtn, 1);
        exportRow.Children.Add(xlsxBtn);
        exportRow.Children.Add(csvBtn);
        DockPanel.SetDock(exportRow, Dock.Bottom);
        rightDock.Children.Add(exportRow);
        _status = new TextBlock { Text = "Lendo páginas...", Foreground = ToolWindowShared.TextSecondary, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        var statusCard = Card(_status, 12);
        statusCard.Margin = new Thickness(0, 12, 0, 0);
        DockPanel.SetDock(statusCard, Dock.Bottom);
        rightDock.Children.Add(statusCard);
        rightDock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Card(side, 14) });
        Grid.SetColumn(rightDock, 2);
        root.Children.Add(rightDock);

        Content = root;
        // Only the first load passes detect true; later reloads keep the template the user has
        // been editing.
        Loaded += async (_, _) => await LoadPagesAsync(true);
    }

    /// <summary>
    /// This is null when no pages were read, and every drawing and click path returns early in that
    /// case.
    /// </summary>
    private TablePageData? Current => _pageIdx < _pages.Count ? _pages[_pageIdx] : null;

    // Páginas pares são lidas com o deslocamento do modelo, como em BuildGrid.
    private double Shift(TablePageData page) => page.PageNumber % 2 == 0 ? _tpl.EvenPageOffsetX : 0;

    /// <summary>Lê (ou relê) as páginas; páginas sem texto passam pelo OCR. detect: refaz o modelo.</summary>
    private async Task LoadPagesAsync(bool detect)
    {
        // Disabling the window blocks clicks and page changes while _pages is being replaced, and
        // the finally block enables it again even on failure.
        IsEnabled = false;
        SetStatus("Lendo páginas...");
        try
        {
            // The flag is copied into a local so the worker thread does not read _tpl.
            bool dedupe = _tpl.RemoveDuplicateGlyphs;
            _pages = await Task.Run(() => PdfTableEngine.ExtractAll(_pdfPath, dedupe));
            // Returns how many pages went through OCR, which is used only in the status message.
            int ocr = await PdfTableEngine.OcrTextlessPagesAsync(_pdfPath, _pages);
            if (detect) _tpl = PdfTableEngine.DetectTemplate(_pages, _tpl, autoBand: true);
            // With zero pages this is Clamp(idx, 0, 0), which gives 0, and Current is still null
            // because 0 < 0 is false.
            _pageIdx = Math.Clamp(_pageIdx, 0, Math.Max(0, _pages.Count - 1));
            SetStatus($"{_pages.Count} página(s) lida(s){(ocr > 0 ? $", {ocr} por OCR" : "")}, {_pages.Sum(p => p.Tokens.Count)} palavra(s).");
            await ShowPageAsync();
        }
        catch (Exception ex) { SetStatus("Não foi possível ler o PDF: " + ex.Message, true); }
        finally { IsEnabled = true; }
    }

    private async Task StepPageAsync(int delta)
    {
        // On the last of 5 pages (index 4), a step of +1 clamps back to 4, so the method returns
        // without rendering again.
        int next = Math.Clamp(_pageIdx + delta, 0, Math.Max(0, _pages.Count - 1));
        if (next == _pageIdx) return;
        _pageIdx = next;
        await ShowPageAsync();
    }

    private async Task ShowPageAsync()
    {
        RefreshAll();
        if (Current is not { } page) return;
        try
        {
            // Page numbers are 1-based, but the renderer takes a zero-based page index.
            var png = await PdfRenderHelper.RenderPageToPngBytesAsync(_pdfPath, (uint)(page.PageNumber - 1), 1400);
            // If the user changed page while the render was awaited, this bitmap belongs to
            // another page and is dropped.
            if (page != Current) return;
            _pageImage.Source = PdfEditorWindow.Decode(png);
            DrawOverlay();
        }
        catch (Exception ex) { SetStatus("Erro ao renderizar página: " + ex.Message, true); }
    }

    private void OnOverlayClick(object sender, MouseButtonEventArgs e)
    {
        // Width starts as NaN until the first SizeChanged, and the negated comparison rejects NaN
        // as well as overlays too small to use.
        if (Current is not { } page || !(_overlay.Width > 10)) return;
        var p = e.GetPosition(_overlay);
        // Example: a page 595 pt wide shown at 1190 px gives s = 2.
        double s = _overlay.Width / page.Width; // pt → px
        switch (_clickMode.SelectedIndex)
        {
            // Header and footer are stored in pt: a click at y = 300 px with s = 2 stores 150.
            case 1: _tpl.HeaderY = p.Y / s; break;
            case 2: _tpl.FooterY = p.Y / s; break;
            default:
                // Clique a até 5 px de uma linha existente a remove; fora disso, cria uma nova.
                int near = _tpl.Splitters.FindIndex(x => Math.Abs((x + Shift(page)) * s - p.X) <= 5);
                if (near >= 0) _tpl.RemoveSplitter(near);
                else _tpl.AddSplitter(p.X / s - Shift(page));
                break;
        }
        RefreshAll();
    }

    #region Desenho
    private void RefreshAll()
    {
        // Called on every refresh before the splitters and ColumnTypes are read, so the overlay,
        // the column rows and the grid all use the normalized template.
        _tpl.Normalize();
        _pageLabel.Text = $"Pág {(_pages.Count == 0 ? 0 : _pageIdx + 1)} / {_pages.Count}";
        DrawOverlay();
        _columnsPanel.Children.Clear();
        // The rows are rebuilt from scratch on each refresh, one combo for each entry in
        // ColumnTypes.
        for (int c = 0; c < _tpl.ColumnTypes.Count; c++)
        {
            // A per-iteration copy, so each handler writes to its own column instead of the loop's
            // final value of c.
            int col = c;
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            row.Children.Add(new TextBlock { Text = $"Coluna {c + 1}", Width = 90, Foreground = ToolWindowShared.TextPrimary, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center });
            var combo = Combo(ColumnTypeLabels, (int)_tpl.ColumnTypes[c]);
            // A type change affects only cell values, so only the grid is rebuilt and the overlay
            // is left as it is.
            combo.SelectionChanged += (_, _) => { _tpl.ColumnTypes[col] = (TableColumnType)combo.SelectedIndex; RefreshGrid(); };
            row.Children.Add(combo);
            _columnsPanel.Children.Add(row);
        }
        RefreshGrid();
    }

    private void DrawOverlay()
    {
        _overlay.Children.Clear();
        double w = _overlay.Width, h = _overlay.Height;
        if (Current is not { } page || !(w > 10) || !(h > 10)) return;
        double s = w / page.Width;
        // A set makes the membership test fast for each token drawn below, and its Count also
        // feeds the warning label.
        var crossed = PdfTableEngine.FindCrossedTokens(page, _tpl).ToHashSet();
        _crossedLabel.Text = crossed.Count == 0 ? "" : $"{crossed.Count} palavra(s) cortada(s) por linhas de coluna nesta página (em vermelho)";
        foreach (var t in page.Tokens)
            Place(new Rectangle { Width = Math.Max(1, (t.Right - t.Left) * s), Height = Math.Max(1, (t.Bottom - t.Top) * s), Fill = crossed.Contains(t) ? CrossedBrush : TokenBrush }, t.Left * s, t.Top * s);
        foreach (var x in _tpl.Splitters)
            Place(new Line { X1 = (x + Shift(page)) * s, X2 = (x + Shift(page)) * s, Y2 = h, Stroke = AccentBrush, StrokeThickness = 2 }, 0, 0);
        // OfType drops the null header or footer, so only lines that have been set are drawn.
        foreach (var y in new[] { _tpl.HeaderY, _tpl.FooterY }.OfType<double>())
            Place(new Line { Y1 = y * s, Y2 = y * s, X2 = w, Stroke = ToolWindowShared.TangerineBrush, StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 6, 3 } }, 0, 0);
    }

    /// <summary>Mostra a grade da página atual (até 80 linhas), como irá para a planilha.</summary>
    private void RefreshGrid()
    {
        if (Current is not { } page) { _gridView.Content = null; return; }
        // Builds only the current page for the preview; export builds all pages separately.
        var sheet = PdfTableEngine.BuildGrid(page, _tpl);
        var g = new Grid();
        for (int c = 0; c < sheet.ColumnCount; c++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The preview stops at 80 rows to keep the UI light, while the export keeps every row.
        for (int r = 0; r < Math.Min(sheet.Rows.Count, 80); r++)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < sheet.Rows[r].Length; c++)
            {
                // Null cells get no TextBlock, so they appear empty. BoldRows is indexed by the
                // same row and column.
                if (sheet.Rows[r][c] is not { } text) continue;
                var cell = new TextBlock { Text = text, FontSize = 11.5, Foreground = ToolWindowShared.TextPrimary, Margin = new Thickness(0, 0, 18, 2), FontWeight = sheet.BoldRows[r][c] ? FontWeights.Bold : FontWeights.Normal };
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                g.Children.Add(cell);
            }
        }
        _gridView.Content = g;
    }

    private void Place(UIElement e, double x, double y)
    {
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        _overlay.Children.Add(e);
    }
    #endregion

    #region Opções, modelos e exportação
    private void OnOptionsChanged()
    {
        // Skips updates while LoadTemplateAsync is writing the controls.
        if (_syncing) return;
        ApplyOptions();
        RefreshAll();
    }

    /// <summary>Copia os controles de opções para o modelo.</summary>
    private void ApplyOptions()
    {
        // Commas become dots so "12,5" parses as 12.5. A string like "1.234,5" turns into
        // "1.234.5", which fails to parse and gives 0.
        _tpl.EvenPageOffsetX = double.TryParse(_offsetBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var o) ? o : 0;
        // SelectedIndex is −1 when nothing is selected, and Max maps that to the first locale.
        _tpl.Locale = (NumberLocale)Math.Max(0, _localeCombo.SelectedIndex);
        _tpl.TrailingMinus = _minusCheck.IsChecked == true;
        _tpl.AllText = _allTextCheck.IsChecked == true;
        _tpl.SplitCrossedText = _splitCheck.IsChecked == true;
        _tpl.SingleSheet = _singleCheck.IsChecked == true;
        _tpl.RemoveDuplicateGlyphs = _dupCheck.IsChecked == true;
    }

    private void SaveTemplate()
    {
        // Copies the controls into the template first so the saved JSON matches what is on screen.
        ApplyOptions();
        var dlg = new SaveFileDialog { Title = "Salvar Modelo de Tabela", Filter = "Modelo de tabela|*.json", FileName = Path.GetFileNameWithoutExtension(_pdfPath) + "_modelo.json" };
        if (dlg.ShowDialog(this) != true) return;
        File.WriteAllText(dlg.FileName, _tpl.ToJson());
        SetStatus("Modelo salvo: " + Path.GetFileName(dlg.FileName));
    }

    private async Task LoadTemplateAsync()
    {
        var dlg = new OpenFileDialog { Title = "Carregar Modelo de Tabela", Filter = "Modelo de tabela|*.json" };
        if (dlg.ShowDialog(this) != true) return;
        TableTemplate loaded;
        try { loaded = TableTemplate.FromJson(File.ReadAllText(dlg.FileName)); }
        catch (Exception ex) { SetStatus("Modelo inválido: " + ex.Message, true); return; }
        // Compared before _tpl is replaced, because the word boxes were read with the old flag and
        // must be read again if it differs.
        bool reread = loaded.RemoveDuplicateGlyphs != _tpl.RemoveDuplicateGlyphs;
        _tpl = loaded;
        // Os controles passam a refletir o modelo carregado sem disparar OnOptionsChanged.
        _syncing = true;
        _offsetBox.Text = loaded.EvenPageOffsetX.ToString(CultureInfo.InvariantCulture);
        _localeCombo.SelectedIndex = (int)loaded.Locale;
        _minusCheck.IsChecked = loaded.TrailingMinus;
        _allTextCheck.IsChecked = loaded.AllText;
        _splitCheck.IsChecked = loaded.SplitCrossedText;
        _singleCheck.IsChecked = loaded.SingleSheet;
        _dupCheck.IsChecked = loaded.RemoveDuplicateGlyphs;
        _syncing = false;
        // A reread keeps the loaded template because detect is false. Otherwise a refresh is
        // enough to apply the new splitters and options.
        if (reread) await LoadPagesAsync(false);
        else RefreshAll();
        // Set last, so it replaces the page count message that LoadPagesAsync writes.
        SetStatus("Modelo carregado: " + Path.GetFileName(dlg.FileName));
    }

    private async Task ExportAsync(bool xlsx)
    {
        ApplyOptions();
        var cfg = ConversionManager.Instance.Settings;
        // The output path comes from the conversion settings and the PDF's name with a "_tabelas"
        // suffix, and it is chosen before any work starts.
        var outPath = ImageConverter.GetUniqueFilePath(ImageConverter.ResolveOutputDir(_pdfPath, cfg),
            Path.GetFileNameWithoutExtension(_pdfPath) + "_tabelas", xlsx ? ".xlsx" : ".csv", cfg.OverwriteExisting);
        // Captured as locals so the worker lambda uses these references instead of reading the
        // fields from another thread.
        var (pages, tpl) = (_pages, _tpl);
        IsEnabled = false;
        SetStatus("Exportando...");
        // The elapsed time covers grid building and file writing, and it is reported as the
        // duration.
        var sw = Stopwatch.StartNew();
        try
        {
            var res = await Task.Run(() =>
            {
                var grids = PdfTableEngine.BuildAllGrids(pages, tpl);
                return xlsx ? PdfTableEngine.ExportXlsx(grids, tpl, outPath) : PdfTableEngine.ExportCsv(grids, tpl, outPath);
            });
            // Numeric and text cell counts appear in the message only for XLSX.
            var msg = $"{Path.GetFileName(outPath)}: {res.Sheets} planilha(s), {res.Rows} linha(s)"
                      + (xlsx ? $", {res.NumericCells} número(s), {res.TextCells} texto(s)" : "");
            ConversionManager.Instance.ReportExternalResult(new ConversionResult
            {
                Success = true, SourcePath = _pdfPath, OutputPath = outPath, Duration = sw.Elapsed,
                OriginalSizeBytes = new FileInfo(_pdfPath).Length, OutputSizeBytes = new FileInfo(outPath).Length,
                Message = "Tabelas exportadas — " + msg
            });
            SetStatus(msg);
        }
        catch (Exception ex)
        {
            // The failure report has no output path or sizes, only the error text and the elapsed
            // time.
            ConversionManager.Instance.ReportExternalResult(new ConversionResult
            {
                Success = false, SourcePath = _pdfPath, Duration = sw.Elapsed, ErrorMessage = ex.Message, Message = "Falha ao exportar as tabelas"
            });
            SetStatus("Falha ao exportar: " + ex.Message, true);
        }
        finally { IsEnabled = true; }
    }
    #endregion

    #region Utilidades
    private CheckBox Check(string label, bool value)
    {
        // Every checkbox made here sends its clicks to OnOptionsChanged, including the
        // duplicate-glyph box, which also has its own reload handler.
        var cb = new CheckBox { Content = label, IsChecked = value, Foreground = ToolWindowShared.TextPrimary, FontSize = 12.5, Margin = new Thickness(0, 8, 0, 0) };
        cb.Click += (_, _) => OnOptionsChanged();
        return cb;
    }

    private static ComboBox Combo(IEnumerable<string> items, int selected)
    {
        // Static, with no event wiring; each caller attaches its own SelectionChanged handler.
        var cb = new ComboBox { FontSize = 12.5, Padding = new Thickness(8, 5, 8, 5), BorderBrush = ToolWindowShared.BorderSubtle };
        foreach (var item in items) cb.Items.Add(item);
        cb.SelectedIndex = selected;
        return cb;
    }

    private static Button Btn(string text, RoutedEventHandler onClick) => PdfEditorWindow.Btn(text, onClick);

    private static Border Card(UIElement child, double padding) => PdfEditorWindow.Card(child, padding);

    private void SetStatus(string text, bool isError = false)
    {
        _status.Text = text;
        // Errors use the danger color, and any later normal message switches back to the secondary
        // color.
        _status.Foreground = isError ? DangerBrush : ToolWindowShared.TextSecondary;
    }
    #endregion
}
