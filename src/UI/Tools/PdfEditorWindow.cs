/*
 * Gives a visual editing surface over a PdfEditorViewModel, which holds the page list, rotations,
 * blank pages, pending edit elements and undo. Each page is rasterised, or replaced by a white
 * bitmap for added pages, then rotated as shown, with a transparent canvas of the same size on
 * top. Mouse-down builds a draft PdfEditElement in 0..1 coordinates of the displayed page,
 * mouse-move reshapes it, and mouse-up hands it to the view model unless it is too small. Refresh
 * rebuilds the whole overlay each time from the page's committed elements, the draft and, for the
 * Edit Text tool, the cached text blocks detected on the page. Saving runs the view model's save
 * on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using TaldeBex.Services;
using TaldeBex.Services.Converters;
using TaldeBex.ViewModels;
using Kind = TaldeBex.Services.PdfEditElementKind;
using Path = System.IO.Path;

namespace TaldeBex.UI.Tools;

/// <summary>
/// Editor visual de PDF: edita blocos de texto existentes e coloca texto, marca-texto, caneta,
/// formas, setas, linhas, apagador e imagens sobre a página mostrada; adiciona páginas em branco,
/// gira e exclui páginas. Coordenadas normalizadas 0..1 a partir do canto superior esquerdo da
/// página como é mostrada (já girada). O estado fica em <see cref="PdfEditorViewModel"/>.
/// </summary>
public sealed class PdfEditorWindow : Window
{
    /// <summary>
    /// The combo lists these labels in the same order, so its SelectedIndex indexes this array when
    /// a draft's colour is chosen.
    /// </summary>
    private static readonly (string Label, string Hex)[] InkColors =
        { ("Preto", "#0F172A"), ("Vermelho", "#EF4444"), ("Azul", "#0284C7"), ("Verde", "#10B981"), ("Amarelo", "#FACC15") };
    /// <summary>
    /// Each tool button is tagged with its Kind, which SelectTool compares to highlight the active
    /// tool.
    /// </summary>
    private static readonly (string Label, Kind Kind)[] Tools =
    {
        ("Editar Texto", Kind.ReplaceText), ("Texto", Kind.Text), ("Marca-texto", Kind.Highlight), ("Caneta", Kind.Pen),
        ("Retângulo", Kind.Rect), ("Elipse", Kind.Ellipse), ("Seta", Kind.Arrow), ("Linha", Kind.Line),
        ("Apagar", Kind.Whiteout), ("Imagem", Kind.Image)
    };
    /// <summary>
    /// Freezes a freezable in place and returns it, so static brushes and bitmaps can be frozen
    /// inside their initialisers.
    /// </summary>
    internal static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }
    internal static readonly Brush AccentBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x02, 0x84, 0xC7)));
    private static readonly Brush AccentSoftBrush = Freeze(new SolidColorBrush(Color.FromArgb(0x28, 0x02, 0x84, 0xC7)));
    internal static readonly Brush DangerBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)));
    // Página em branco A4 (proporção 595 × 842) em escala reduzida: só serve de fundo.
    private static readonly BitmapSource BlankPage = Freeze(BitmapSource.Create(119, 168, 96, 96, PixelFormats.Gray8, null, Enumerable.Repeat((byte)255, 119 * 168).ToArray(), 119));

    private readonly string _pdfPath;
    /// <summary>
    /// Null when the PDF could not be opened. The panels and save button are then disabled, and the
    /// handlers return early.
    /// </summary>
    private readonly PdfEditorViewModel? _vm;
    /// <summary>
    /// A page number as the view model counts pages, not a position. The label shows its position
    /// within VisiblePages instead.
    /// </summary>
    private int _page;
    private Kind _tool = Kind.Text;
    /// <summary>
    /// Detected text blocks per page, filled once per page by ShowPageAsync and read by PageBlocks.
    /// </summary>
    private readonly Dictionary<int, List<PdfDetectedTextBlock>> _blocks = new();
    private PdfDetectedTextBlock? _selectedBlock;
    /// <summary>
    /// The element being dragged. It is non-null only between mouse-down and mouse-up, and Refresh
    /// draws it after the committed elements.
    /// </summary>
    private PdfEditElement? _draft;
    /// <summary>
    /// Holds normalised 0..1 coordinates, not DIPs.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Bytes of the last picked image. Every Image element drafted afterwards carries these bytes.
    /// </summary>
    private byte[]? _imageBytes;

    private readonly Image _pageImage = new() { Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Its Width and Height are copied from the rendered page image on SizeChanged, so 0..1
    /// coordinates cover exactly the page.
    /// </summary>
    private readonly Canvas _overlay = new() { Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, ClipToBounds = true };
    private readonly WrapPanel _toolPanel = new();
    private readonly TextBlock _pageLabel, _status;
    private readonly TextBox _textBox, _fontSizeBox, _strokeBox;
    private readonly ComboBox _colorCombo;

    public PdfEditorWindow(string pdfPath)
    {
        _pdfPath = pdfPath;
        string? loadError = null;
        // A load failure does not throw out of the constructor. It becomes the first status text
        // and disables the editing panels.
        try { _vm = new PdfEditorViewModel(pdfPath); }
        catch (Exception ex) { loadError = "PDF protegido ou ilegível: " + ex.Message; }

        ToolWindowShared.ConfigureWindow(this, "Editar PDF · " + Path.GetFileName(pdfPath), 1180, 800);
        Title = "Órbita Docs — Editar PDF (Texto & Anotações)";

        var root = new Grid { Margin = new Thickness(18) };
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });

        var left = new DockPanel { IsEnabled = _vm != null };
        var nav = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        _pageLabel = new TextBlock { Foreground = ToolWindowShared.TextPrimary, FontWeight = FontWeights.SemiBold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 12, 0) };
        nav.Children.Add(Btn("<", (_, _) => StepPage(-1)));
        nav.Children.Add(_pageLabel);
        nav.Children.Add(Btn(">", (_, _) => StepPage(1)));
        // The new blank page becomes the current page.
        nav.Children.Add(Btn("+ Página em Branco", (_, _) => { _page = _vm!.AddBlankPage(); _ = ShowPageAsync(); }));
        nav.Children.Add(Btn("Girar 90°", (_, _) => { _vm!.RotatePage(_page); _ = ShowPageAsync(); }));
        nav.Children.Add(Btn("Excluir Página", (_, _) =>
        {
            // DeletePage returns false when the deletion would leave no page.
            if (_vm!.DeletePage(_page)) _ = ShowPageAsync();
            else SetStatus("O documento precisa manter ao menos uma página.", true);
        }));
        DockPanel.SetDock(nav, Dock.Top);
        left.Children.Add(nav);

        var stage = new Grid();
        stage.Children.Add(_pageImage);
        stage.Children.Add(_overlay);
        // The overlay follows the rendered page size, which changes when the window is resized or
        // a rotation swaps width and height, and then redraws.
        _pageImage.SizeChanged += (_, _) => { _overlay.Width = _pageImage.ActualWidth; _overlay.Height = _pageImage.ActualHeight; Refresh(); };
        _overlay.MouseLeftButtonDown += OnOverlayDown;
        _overlay.MouseMove += OnOverlayMove;
        _overlay.MouseLeftButtonUp += OnOverlayUp;
        left.Children.Add(Card(stage, 14));
        root.Children.Add(left);

        var side = new StackPanel { IsEnabled = _vm != null };
        side.Children.Add(ToolWindowShared.CreateSectionLabel("FERRAMENTA", new Thickness(0, 0, 0, 6)));
        foreach (var (label, kind) in Tools)
        {
            // Each button captures its own Kind; the image tool opens a file picker from
            // SelectTool.
            var b = Btn(label, (_, _) => SelectTool(kind));
            b.Tag = kind;
            b.Margin = new Thickness(0, 0, 6, 6);
            _toolPanel.Children.Add(b);
        }
        side.Children.Add(_toolPanel);
        side.Children.Add(ToolWindowShared.CreateSectionLabel("Texto (novo ou substituto):"));
        _textBox = ToolWindowShared.CreateDarkTextBox("");
        _textBox.AcceptsReturn = true;
        _textBox.TextWrapping = TextWrapping.Wrap;
        _textBox.MinHeight = 70;
        side.Children.Add(_textBox);
        var replaceBtn = Btn("Substituir Texto do Bloco", (_, _) => ReplaceSelectedBlock());
        replaceBtn.Margin = new Thickness(0, 8, 0, 0);
        side.Children.Add(replaceBtn);

        var sizes = new Grid();
        sizes.ColumnDefinitions.Add(new ColumnDefinition());
        sizes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        sizes.ColumnDefinitions.Add(new ColumnDefinition());
        // Assigning inside the argument initialises the readonly fields, which the constructor
        // allows. Columns 0 and 2 hold the fields and column 1 is the gap.
        sizes.Children.Add(Field("Fonte (pt):", _fontSizeBox = ToolWindowShared.CreateDarkTextBox("12"), 0));
        sizes.Children.Add(Field("Traço (pt):", _strokeBox = ToolWindowShared.CreateDarkTextBox("2"), 2));
        side.Children.Add(sizes);

        side.Children.Add(ToolWindowShared.CreateSectionLabel("Cor:"));
        _colorCombo = new ComboBox { FontSize = 12.5, Padding = new Thickness(8, 6, 8, 6), BorderBrush = ToolWindowShared.BorderSubtle };
        foreach (var (label, _) in InkColors) _colorCombo.Items.Add(label);
        _colorCombo.SelectedIndex = 0;
        side.Children.Add(_colorCombo);

        var undoBtn = Btn("Desfazer (Ctrl+Z)", (_, _) => Undo());
        undoBtn.Margin = new Thickness(0, 14, 0, 0);
        side.Children.Add(undoBtn);

        var rightDock = new DockPanel();
        var saveBtn = ToolWindowShared.CreatePrimaryButton("Salvar PDF Editado", async (_, _) => await SaveAsync());
        saveBtn.IsEnabled = _vm != null;
        saveBtn.Margin = new Thickness(0, 12, 0, 0);
        DockPanel.SetDock(saveBtn, Dock.Bottom);
        rightDock.Children.Add(saveBtn);
        _status = new TextBlock { Text = loadError ?? "Pronto · Processamento 100% offline", Foreground = loadError == null ? ToolWindowShared.TextSecondary : DangerBrush, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        var statusCard = Card(_status, 12);
        statusCard.Margin = new Thickness(0, 12, 0, 0);
        DockPanel.SetDock(statusCard, Dock.Bottom);
        rightDock.Children.Add(statusCard);
        rightDock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Card(side, 14) });
        Grid.SetColumn(rightDock, 2);
        root.Children.Add(rightDock);

        Content = root;
        // Ctrl+Z dentro da caixa de texto fica com a própria caixa (ela marca o evento como tratado).
        KeyDown += (_, e) => { if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control) Undo(); };
        // The first tool selection and render wait until the window is loaded, and are skipped
        // entirely when loading failed.
        Loaded += async (_, _) => { if (_vm == null) return; SelectTool(Kind.Text); await ShowPageAsync(); };
    }

    #region Páginas
    /// <summary>
    /// Moves through VisiblePages and clamps at both ends, so "&lt;" on the first page does
    /// nothing. Example: pages [0,2,3] with _page 2 and delta +1 gives index 2, which is page 3.
    /// </summary>
    private void StepPage(int delta)
    {
        var pages = _vm!.VisiblePages;
        int next = pages[Math.Clamp(pages.IndexOf(_page) + delta, 0, pages.Count - 1)];
        if (next == _page) return;
        _page = next;
        _ = ShowPageAsync();
    }

    /// <summary>
    /// Can be started again before a previous call finishes. Each call keeps its own page number
    /// and drops its result if another page became current meanwhile.
    /// </summary>
    private async Task ShowPageAsync()
    {
        var pages = _vm!.VisiblePages;
        // Depois de excluir ou desfazer, a página atual pode ter sumido: vai para a visível anterior.
        if (!pages.Contains(_page)) _page = pages.LastOrDefault(p => p < _page, pages[0]);
        int page = _page;
        _pageLabel.Text = $"Pág {pages.IndexOf(page) + 1} / {pages.Count}";
        // Any selected block belongs to the previous render, so the selection is cleared.
        _selectedBlock = null;
        try
        {
            // Blank pages use the small static white bitmap, stretched to fit. The overlay's scale
            // comes from PageSizePt, not from this bitmap.
            var bmp = _vm.IsBlankPage(page) ? BlankPage : Decode(await PdfRenderHelper.RenderPageToPngBytesAsync(_pdfPath, (uint)page, 1400));
            // Outra página pode ter sido pedida enquanto esta renderizava.
            if (page != _page) return;
            int rot = _vm.RotationOf(page);
            // The bitmap is rotated so it shows the page as displayed, and the overlay coordinates
            // follow this rotated view.
            _pageImage.Source = rot == 0 ? bmp : Freeze(new TransformedBitmap(bmp, new RotateTransform(rot)));
            Refresh();
            // Text blocks are detected only for real pages, once each. After the await, the
            // overlay redraws only if the page is still current.
            if (!_vm.IsBlankPage(page) && !_blocks.ContainsKey(page))
            {
                _blocks[page] = await PdfPowerTools.DetectEditableTextBlocksAsync(_pdfPath, page);
                if (page == _page) Refresh();
            }
        }
        catch (Exception ex) { SetStatus("Erro ao renderizar página: " + ex.Message, true); }
    }

    private void Undo()
    {
        if (_vm == null || !_vm.CanUndo) return;
        _vm.Undo();
        // Redisplays the page, because an undo can change which pages are visible.
        _ = ShowPageAsync();
    }
    #endregion

    #region Ferramentas e mouse
    private void SelectTool(Kind kind)
    {
        // The image tool needs a file first. Cancelling the picker keeps the previous tool active.
        if (kind == Kind.Image)
        {
            var dlg = new OpenFileDialog { Title = "Selecionar Imagem", Filter = "Imagens|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp" };
            if (dlg.ShowDialog(this) != true) return;
            _imageBytes = File.ReadAllBytes(dlg.FileName);
        }
        _tool = kind;
        _selectedBlock = null;
        foreach (Button b in _toolPanel.Children)
        {
            // Highlights the button whose tag matches the new tool and resets all the others.
            bool on = (Kind)b.Tag == kind;
            b.Background = on ? ToolWindowShared.AccentGradientBrush : ToolWindowShared.SecondaryBtnBg;
            b.Foreground = on ? Brushes.White : ToolWindowShared.TextPrimary;
        }
        SetStatus(kind switch
        {
            Kind.ReplaceText => "Clique num bloco tracejado, edite o texto no painel e clique em Substituir.",
            Kind.Text => "Digite o texto no painel e clique na página (ou arraste uma caixa para quebrar linhas).",
            _ => "Arraste sobre a página para posicionar."
        });
        Refresh();
    }

    private (double nx, double ny) Norm(MouseEventArgs e)
    {
        var p = e.GetPosition(_overlay);
        // Example: a canvas 600 wide with x = 150 gives 0.25. Clamping pins captured drags that
        // leave the page to its edges.
        return (Math.Clamp(p.X / _overlay.Width, 0, 1), Math.Clamp(p.Y / _overlay.Height, 0, 1));
    }

    /// <summary>
    /// Block rectangles are rotated to match the displayed page. A page not detected yet yields no
    /// blocks.
    /// </summary>
    private IEnumerable<(PdfDetectedTextBlock Block, (double x, double y, double w, double h) Rect)> PageBlocks() =>
        (_blocks.GetValueOrDefault(_page) ?? new()).Select(b => (b, PdfEditorViewModel.RotateRect(b.NormX, b.NormY, b.NormW, b.NormH, _vm!.RotationOf(_page))));

    private void OnOverlayDown(object sender, MouseButtonEventArgs e)
    {
        // `!(w > 10)` is also true while Width is still NaN before the first SizeChanged.
        if (_vm == null || !(_overlay.Width > 10)) return;
        var (nx, ny) = Norm(e);
        if (_tool == Kind.ReplaceText)
        {
            // When no block is hit, FirstOrDefault yields a default tuple whose Block is null, so
            // clicking empty space clears the selection.
            _selectedBlock = PageBlocks().FirstOrDefault(b => nx >= b.Rect.x && nx <= b.Rect.x + b.Rect.w && ny >= b.Rect.y && ny <= b.Rect.y + b.Rect.h).Block;
            if (_selectedBlock != null) _textBox.Text = _selectedBlock.Text;
            Refresh();
            return;
        }
        if (_tool == Kind.Text && string.IsNullOrWhiteSpace(_textBox.Text)) { SetStatus("Digite o texto no painel antes de clicar na página.", true); return; }

        // Font size and stroke fall back to 12 and 2 pt when their boxes are unusable. The page
        // size in pt converts the text estimate to 0..1.
        double fontPt = ParsePt(_fontSizeBox, 12);
        var (pw, ph) = _vm.PageSizePt(_page);
        var lines = _textBox.Text.Replace("\r\n", "\n").Split('\n');
        _dragStart = new Point(nx, ny);
        // SelectedIndex can be -1, and Max maps that to the first colour. Highlights get alpha 110
        // so the page shows through. The first point is the press position.
        _draft = new PdfEditElement
        {
            Kind = _tool, PageIndex = _page, NormX = nx, NormY = ny,
            StrokeHexColor = InkColors[Math.Max(0, _colorCombo.SelectedIndex)].Hex,
            StrokeWidthPt = ParsePt(_strokeBox, 2), FontSizePt = fontPt,
            Opacity = _tool == Kind.Highlight ? (byte)110 : (byte)255,
            ImageBytes = _tool == Kind.Image ? _imageBytes : null,
            PointsNorm = { (nx, ny) }
        };
        if (_tool == Kind.Text)
        {
            // Caixa estimada pelo texto (≈0,55 em de largura por caractere); arrastar a redefine.
            _draft.Text = _textBox.Text;
            _draft.NormW = Math.Min(1 - nx, lines.Max(l => l.Length) * fontPt * 0.55 / pw);
            _draft.NormH = Math.Min(1 - ny, lines.Length * fontPt * _draft.LineHeightMultiplier / ph);
        }
        // The capture keeps move and up events arriving when the pointer leaves the page.
        _overlay.CaptureMouse();
        Refresh();
    }

    private void OnOverlayMove(object sender, MouseEventArgs e)
    {
        if (_draft == null) return;
        var (nx, ny) = Norm(e);
        // The pen keeps every point. Other kinds keep only the start point and the current point.
        if (_draft.Kind == Kind.Pen) _draft.PointsNorm.Add((nx, ny));
        else
        {
            // Formas e linhas: ponto inicial + ponto atual, e a caixa que os contém.
            if (_draft.PointsNorm.Count > 1) _draft.PointsNorm.RemoveAt(1);
            _draft.PointsNorm.Add((nx, ny));
            double w = Math.Abs(nx - _dragStart.X), h = Math.Abs(ny - _dragStart.Y);
            // Text keeps its estimated box until the drag is wider than 2% of the page. It then
            // wraps to the dragged width, and its height never drops below the estimate.
            if (_draft.Kind != Kind.Text || w > 0.02)
            {
                _draft.NormX = Math.Min(nx, _dragStart.X);
                _draft.NormY = Math.Min(ny, _dragStart.Y);
                _draft.NormW = w;
                if (_draft.Kind == Kind.Text) { _draft.AutoWrap = true; _draft.NormH = Math.Max(_draft.NormH, h); }
                else _draft.NormH = h;
            }
        }
        Refresh();
    }

    private void OnOverlayUp(object sender, MouseButtonEventArgs e)
    {
        if (_draft == null) return;
        _overlay.ReleaseMouseCapture();
        var el = _draft;
        // The draft is cleared before it is committed, so Refresh no longer draws it as a draft.
        _draft = null;
        // Cliques sem arrasto só valem para o texto; linhas precisam de algum comprimento.
        bool tooSmall = el.Kind switch
        {
            Kind.Text => false,
            Kind.Pen => el.PointsNorm.Count < 2,
            Kind.Line or Kind.Arrow => el.NormW + el.NormH < 0.01,
            _ => el.NormW < 0.005 || el.NormH < 0.005
        };
        // Example: a line with NormW 0.004 and NormH 0.004 adds up to 0.008, below 0.01, so it is
        // dropped.
        if (!tooSmall)
        {
            _vm!.Add(el);
            SetStatus($"{_vm.Elements.Count} alteração(ões) pendente(s).");
        }
        Refresh();
    }

    private void ReplaceSelectedBlock()
    {
        if (_selectedBlock == null) { SetStatus("Escolha a ferramenta Editar Texto e clique num bloco da página.", true); return; }
        // The view model turns the block into a pending replacement element, and the selection is
        // cleared.
        _vm!.ReplaceBlock(_selectedBlock, _textBox.Text);
        _selectedBlock = null;
        SetStatus($"{_vm.Elements.Count} alteração(ões) pendente(s).");
        Refresh();
    }
    #endregion

    #region Desenho
    /// <summary>
    /// Called on every mouse move during a drag, so it rebuilds all shapes from scratch. Point
    /// sizes are scaled by displayed height over page height: an 842 pt page shown 700 px tall
    /// turns 12 pt into about 10 px.
    /// </summary>
    private void Refresh()
    {
        _overlay.Children.Clear();
        double w = _overlay.Width, h = _overlay.Height;
        if (_vm == null || !(w > 10) || !(h > 10)) return;
        if (_tool == Kind.ReplaceText)
            foreach (var (block, r) in PageBlocks())
                Place(new Rectangle
                {
                    Width = r.w * w, Height = r.h * h, Stroke = AccentBrush, StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 3, 2 }, Fill = block == _selectedBlock ? AccentSoftBrush : Brushes.Transparent
                }, r.x * w, r.y * h);
        // pt → px da página mostrada
        double s = h / _vm.PageSizePt(_page).H;
        // Append adds the draft last, and a null draft is skipped.
        foreach (var el in _vm.Elements.Where(el => el.PageIndex == _page).Append(_draft))
            if (el != null) Draw(el, w, h, s);
    }

    private void Draw(PdfEditElement el, double w, double h, double s)
    {
        var ink = HexBrush(el.StrokeHexColor, 255);
        // Boxes are at least 2 px, so a just-started draft stays visible.
        double x = el.NormX * w, y = el.NormY * h, bw = Math.Max(2, el.NormW * w), bh = Math.Max(2, el.NormH * h);
        switch (el.Kind)
        {
            case Kind.Highlight:
                // Unlike the other kinds, a highlight uses the element's own alpha.
                Place(new Rectangle { Width = bw, Height = bh, Fill = HexBrush(el.StrokeHexColor, el.Opacity) }, x, y);
                break;
            case Kind.Whiteout:
                Place(new Rectangle { Width = bw, Height = bh, Fill = Brushes.White, Stroke = ToolWindowShared.BorderSubtle }, x, y);
                break;
            case Kind.Rect:
            case Kind.Ellipse:
                Shape shape = el.Kind == Kind.Rect ? new Rectangle() : new Ellipse();
                shape.Width = bw; shape.Height = bh; shape.Stroke = ink; shape.StrokeThickness = Math.Max(1, el.StrokeWidthPt * s);
                Place(shape, x, y);
                break;
            case Kind.Text:
            case Kind.ReplaceText:
                // A replacement first paints its cover rectangle over the original text, then
                // draws the new text on top.
                if (el.Kind == Kind.ReplaceText)
                    Place(new Rectangle { Width = el.CoverNormW * w, Height = el.CoverNormH * h, Fill = HexBrush(el.CoverHexColor, 255) }, el.CoverNormX * w, el.CoverNormY * h);
                Place(new TextBlock
                {
                    Text = el.Text, Foreground = ink, FontFamily = new FontFamily(el.FontFamily), FontSize = Math.Max(1, el.FontSizePt * s),
                    FontWeight = el.Bold ? FontWeights.Bold : FontWeights.Normal, FontStyle = el.Italic ? FontStyles.Italic : FontStyles.Normal,
                    TextWrapping = el.AutoWrap ? TextWrapping.Wrap : TextWrapping.NoWrap, Width = el.AutoWrap ? bw : double.NaN
                }, x, y);
                break;
            case Kind.Pen:
            case Kind.Line:
            case Kind.Arrow:
                var pts = el.PointsNorm.Select(p => new Point(p.nx * w, p.ny * h)).ToList();
                double thick = Math.Max(1, el.StrokeWidthPt * s);
                if (el.Kind != Kind.Pen && pts.Count >= 2)
                {
                    // Lines and arrows use only the first and last points.
                    pts = new List<Point> { pts[0], pts[^1] };
                    var d = pts[1] - pts[0];
                    // For the head, d becomes a unit direction and n its perpendicular. A stroke
                    // of 2 px gives len max(8, 6) = 8, with wing ends 8 px back and 4 px to each
                    // side. The polyline goes start, tip, wing, tip, wing.
                    if (el.Kind == Kind.Arrow && d.Length > 1)
                    {
                        // Ponta da seta: dois traços a partir da ponta, ao longo da direção da linha.
                        d.Normalize();
                        var n = new Vector(-d.Y, d.X);
                        double len = Math.Max(8, 3 * thick);
                        pts.AddRange(new[] { pts[1] - d * len + n * len * 0.5, pts[1], pts[1] - d * len - n * len * 0.5 });
                    }
                }
                Place(new Polyline
                {
                    Points = new PointCollection(pts), Stroke = ink, StrokeThickness = thick,
                    StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
                }, 0, 0);
                break;
            case Kind.Image:
                if (el.ImageBytes == null) break;
                // Bytes are decoded on every redraw. Bytes that fail to decode show a dashed
                // placeholder of the same size.
                try { Place(new Image { Source = Decode(el.ImageBytes), Width = bw, Height = bh, Stretch = Stretch.Fill, Opacity = el.Opacity / 255.0 }, x, y); }
                catch { Place(new Rectangle { Width = bw, Height = bh, Stroke = AccentBrush, StrokeDashArray = new DoubleCollection { 4, 2 } }, x, y); }
                break;
        }
    }

    private void Place(UIElement e, double x, double y)
    {
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        _overlay.Children.Add(e);
    }
    #endregion

    /// <summary>
    /// The output name is the source name plus "_edited", placed in the folder chosen from the
    /// settings. The path is picked before the window is disabled.
    /// </summary>
    private async Task SaveAsync()
    {
        var cfg = ConversionManager.Instance.Settings;
        var outPath = ImageConverter.GetUniqueFilePath(ImageConverter.ResolveOutputDir(_pdfPath, cfg),
            Path.GetFileNameWithoutExtension(_pdfPath) + "_edited", ".pdf", cfg.OverwriteExisting);
        // A janela fica desabilitada enquanto o arquivo é gravado, então a lista de elementos não muda.
        IsEnabled = false;
        SetStatus("Salvando PDF editado...");
        try
        {
            // Saving runs off the UI thread, and the view model's result is reported to the
            // conversion manager.
            var r = await Task.Run(() => _vm!.Save(outPath));
            ConversionManager.Instance.ReportExternalResult(r);
            // On failure the error message is shown when it is non-empty; otherwise the general
            // message is shown.
            SetStatus(r.Success ? r.Message : r.ErrorMessage is { Length: > 0 } err ? err : r.Message, !r.Success);
        }
        finally { IsEnabled = true; }
    }

    #region Utilidades
    /// <summary>
    /// OnLoad reads all pixels during EndInit, so the stream can be disposed right away. Freezing
    /// lets the image be shared.
    /// </summary>
    internal static BitmapImage Decode(byte[] bytes)
    {
        var bmp = new BitmapImage();
        using (var ms = new MemoryStream(bytes)) { bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit(); }
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// An empty colour falls back to the default dark ink, matching InkColors[0], and the alpha
    /// argument always replaces the parsed alpha. A string the converter rejects with
    /// FormatException gives TextPrimary.
    /// </summary>
    private static Brush HexBrush(string? hex, byte alpha)
    {
        try
        {
            var c = (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(hex) ? "#0F172A" : hex);
            c.A = alpha;
            return Freeze(new SolidColorBrush(c));
        }
        catch (FormatException) { return ToolWindowShared.TextPrimary; }
    }

    /// <summary>
    /// A comma is accepted as the decimal separator. Examples: "12,5" gives 12.5, "0" or "abc"
    /// gives the fallback, and "500" is capped at 200.
    /// </summary>
    private static double ParsePt(TextBox box, double fallback) =>
        double.TryParse(box.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0
            ? Math.Min(v, 200) : fallback;

    /// <summary>
    /// The shared button style for this window, also reachable by other classes in the assembly.
    /// </summary>
    internal static Button Btn(string text, RoutedEventHandler onClick)
    {
        var b = ToolWindowShared.CreateSecondaryButton(text, onClick, new Thickness(11, 6, 11, 6));
        b.Margin = new Thickness(0, 0, 6, 0);
        return b;
    }

    internal static Border Card(UIElement child, double padding) => new()
    {
        Background = ToolWindowShared.CardBg, BorderBrush = ToolWindowShared.BorderSubtle, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14), Padding = new Thickness(padding), Child = child
    };

    /// <summary>
    /// Stacks a caption over its box and places the pair in the given column of the sizes grid.
    /// </summary>
    private static StackPanel Field(string label, TextBox box, int column)
    {
        var sp = new StackPanel();
        sp.Children.Add(ToolWindowShared.CreateSectionLabel(label));
        sp.Children.Add(box);
        Grid.SetColumn(sp, column);
        return sp;
    }

    /// <summary>
    /// Errors are shown in the danger colour, and any other text in the secondary colour.
    /// </summary>
    private void SetStatus(string text, bool isError = false)
    {
        _status.Text = text;
        _status.Foreground = isError ? DangerBrush : ToolWindowShared.TextSecondary;
    }
    #endregion
}
