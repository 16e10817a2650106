/*
 * Previews one PDF page at a time and runs a set of PDF operations on the selected file, each
 * writing a new output file. The constructor builds two areas: on the left, a preview image with a
 * transparent overlay canvas on top of it; on the right, a tab panel of tools. The first page
 * count and render happen when the window's Loaded event fires. Mouse input on the overlay depends
 * on the selected tab: the signature tab places a signature box, and the redaction tab drags
 * rectangles. Both are stored as fractions of the rendered page size. Every operation goes through
 * RunBusyActionAsync and names its output with ResolveOutPath.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Microsoft.Win32;
using TaldeBex.Services;
using TaldeBex.Services.Converters;
using TaldeBex.Models;
using Path = System.IO.Path;

namespace TaldeBex.UI.Tools
{
    /// <summary>
    /// UI event handlers and overlay state changes run on the WPF dispatcher thread. The
    /// synchronous PdfPowerTools calls are pushed onto the thread pool with Task.Run, so the window
    /// stays responsive while they run.
    /// </summary>
    public sealed class PdfStudioWindow : Window
    {
        /// <summary>
        /// Holds only the paths that existed when the window was built. The one exception is when
        /// none of them exist: the first requested path is then kept, so the header can still show
        /// a file name.
        /// </summary>
        private readonly List<string> _files;
        /// <summary>
        /// Every tool reads this path. It is empty when no files were passed in.
        /// RenderCurrentPageAsync compares it against a captured copy to detect stale renders.
        /// </summary>
        private string _currentFile;
        /// <summary>
        /// This index is zero-based and kept within 0 to _pageCount - 1 by
        /// LoadDocumentAndRenderAsync and StepPageAsync.
        /// </summary>
        private int _currentPageIndex;
        /// <summary>
        /// Starts at 1 and is never set below 1, so the page label and the clamping code never see
        /// a zero page count.
        /// </summary>
        private int _pageCount = 1;
        private readonly Image _previewImage;
        private readonly Canvas _overlayCanvas;
        private readonly TextBlock _pageLabel;
        private readonly TextBlock _statusLabel;
        private readonly Button _openLastOutputBtn;
        /// <summary>
        /// Stays empty until the first successful operation. While it is empty, the "Abrir Pasta"
        /// button stays collapsed and its click does nothing.
        /// </summary>
        private string _lastOutputPath = string.Empty;

        // Ink signature pad
        private readonly List<SigStroke> _sigStrokes = new();
        /// <summary>
        /// Both of these are non-null only between a mouse down and a mouse up on the ink pad. The
        /// move handler uses them to tell whether a stroke is in progress.
        /// </summary>
        private SigStroke? _liveSigStroke;
        private Polyline? _liveSigPolyline;
        /// <summary>
        /// This colour applies only to strokes started after it is set. Each SigStroke stores its
        /// own copy, so changing colour never recolours earlier ink.
        /// </summary>
        private SkiaSharp.SKColor _sigInkColor = new(15, 23, 42);
        /// <summary>
        /// When set, a loaded image takes precedence over drawn strokes as the signature source.
        /// Starting a new stroke on the pad clears it again.
        /// </summary>
        private byte[]? _loadedSignaturePng;
        private Canvas? _sigPadCanvas;
        private CheckBox? _sigAllPagesCheck;
        private TextBox? _sigCaptionBox;

        // Editable placement (normalized to rendered preview)
        private double _sigNormX = 0.62;
        /// <summary>
        /// These are fractions of the preview size. X and Y give the top-left corner of the
        /// signature box, and width is measured against page width. At the defaults on a 600×800
        /// preview, the box starts at left 372 and top 640 and is 156 wide.
        /// </summary>
        private double _sigNormY = 0.80;
        /// <summary>
        /// Set from the width slider as percent / 100, so it ranges from 0.10 to 0.55.
        /// </summary>
        private double _sigNormWidth = 0.26;

        // Redaction
        private readonly List<PdfRedactionRect> _redactions = new();
        /// <summary>
        /// This mode is copied into each new rectangle when it is created. Switching modes later
        /// does not change rectangles already marked.
        /// </summary>
        private bool _redactPixelate;
        /// <summary>
        /// This flag is true only for a drag that began on the redaction tab. The move and up
        /// handlers check it before touching anything.
        /// </summary>
        private bool _isDraggingRedact;
        private Point _redactDragStart;
        /// <summary>
        /// This is the in-progress drag rectangle on the overlay. It is discarded on mouse up, and
        /// any kept box is redrawn from _redactions.
        /// </summary>
        private Rectangle? _liveRedactRect;
        private TextBlock? _redactCountLabel;

        // Tabs
        private readonly TabControl _tabControl;
        /// <summary>
        /// Kept after the constructor because BuildOcrAndToolsTab reads it again to choose the
        /// initial OCR mode.
        /// </summary>
        private readonly string _initialToolId;

        /// <summary>
        /// Builds the full UI before any document is read. The page count and the first render wait
        /// for the Loaded event, so the constructor itself does no PDF work.
        /// </summary>
        public PdfStudioWindow(IReadOnlyList<string> files, string initialToolId = "watermark")
        {
            // A null tool id falls back to the default, which is the page-number and watermark
            // tab.
            _initialToolId = initialToolId ?? "watermark";
            _files = files.Where(File.Exists).ToList();
            // If every path is missing but at least one was given, the first one is kept so the
            // header still has a name. LoadDocumentAndRenderAsync then sees the file is missing
            // and renders nothing.
            if (_files.Count == 0 && files.Count > 0) _files.Add(files[0]);
            _currentFile = _files.FirstOrDefault() ?? string.Empty;

            // Title is set again right after this call, so the caption passed here is not the
            // final window title.
            ToolWindowShared.ConfigureWindow(this, "Central Corporativa de PDF", 1140, 760);
            Title = "Órbita Docs — Central Corporativa de PDF";

            var root = new Grid { Margin = new Thickness(18) };
            // Three columns: the preview takes all remaining width, a 16 px gap separates the
            // areas, and the tool panel is fixed at 470 px.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(470) });

            var leftDock = new DockPanel();
            var headerDock = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var navPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            DockPanel.SetDock(navPanel, Dock.Right);

            var editorBtn = ToolWindowShared.CreatePrimaryButton("Editor Visual de Página", (_, _) =>
            {
                // If the ConversionManager gate returns false, no editor opens.
                if (!ConversionManager.Instance.EnsureInteractiveOperationAllowed("editpdf", "Editor Visual de PDF", 1, false)) return;
                // The editor opens only for a current file that exists on disk. With an empty path
                // or a missing file, the click does nothing.
                if (!string.IsNullOrEmpty(_currentFile) && File.Exists(_currentFile))
                {
                    var editor = new PdfEditorWindow(_currentFile);
                    editor.Show();
                    editor.Activate();
                }
            });
            editorBtn.Padding = new Thickness(11, 6, 11, 6);
            editorBtn.FontSize = 11.5;
            editorBtn.Margin = new Thickness(0, 0, 10, 0);
            navPanel.Children.Add(editorBtn);

            // Both arrows step by one page. StepPageAsync clamps the target and skips re-rendering
            // when the page would not change.
            var prevBtn = ToolWindowShared.CreateSecondaryButton("<", async (_, _) => await StepPageAsync(-1), new Thickness(11, 6, 11, 6));
            _pageLabel = new TextBlock {
                Text = "Pág 1 / 1", Foreground = ToolWindowShared.TextPrimary, FontWeight = FontWeights.SemiBold, FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0)
            };
            var nextBtn = ToolWindowShared.CreateSecondaryButton(">", async (_, _) => await StepPageAsync(1), new Thickness(11, 6, 11, 6));
            navPanel.Children.Add(prevBtn);
            navPanel.Children.Add(_pageLabel);
            navPanel.Children.Add(nextBtn);
            headerDock.Children.Add(navPanel);

            // The file picker appears only when more than one file remains. With a single file,
            // the header is a plain trimmed name.
            if (_files.Count > 1)
            {
                var fileCombo = CreateDarkComboBox(_files.Select(f => Path.GetFileName(f)).ToArray(), 0);
                fileCombo.Width = 240;
                fileCombo.HorizontalAlignment = HorizontalAlignment.Left;
                // Switching files resets to the first page and clears every redaction box. The
                // boxes carry page indices and positions that belong to the previous document.
                fileCombo.SelectionChanged += async (_, _) =>
                {
                    if (fileCombo.SelectedIndex >= 0 && fileCombo.SelectedIndex < _files.Count)
                    {
                        _currentFile = _files[fileCombo.SelectedIndex];
                        _currentPageIndex = 0;
                        _redactions.Clear();
                        UpdateRedactCountLabel();
                        await LoadDocumentAndRenderAsync();
                    }
                };
                headerDock.Children.Add(fileCombo);
            }
            else
            {
                headerDock.Children.Add(new TextBlock {
                    Text = Path.GetFileName(_currentFile), FontSize = 15.5, FontWeight = FontWeights.Bold, Foreground = ToolWindowShared.TextPrimary,
                    VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
                });
            }
            DockPanel.SetDock(headerDock, Dock.Top);
            leftDock.Children.Add(headerDock);

            var previewCard = new Border {
                Background = ToolWindowShared.CardBg, BorderBrush = ToolWindowShared.BorderSubtle, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14), Padding = new Thickness(14)
            };
            var previewGrid = new Grid();
            // The image keeps its aspect ratio inside the card. The overlay sits in the same grid
            // cell, centred, and is sized to the image's actual size, so overlay fractions map
            // onto the page rather than onto the card.
            _previewImage = new Image { Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            _overlayCanvas = new Canvas {
                Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, ClipToBounds = true
            };
            // When the rendered image is resized, for example when the window is resized, the
            // overlay is re-sized and its boxes redrawn at the new scale.
            _previewImage.SizeChanged += (_, _) => SyncOverlayCanvasSize();
            // Overlay mouse events are shared by the signature and redaction tabs. Each handler
            // branches on the selected tab index.
            _overlayCanvas.MouseLeftButtonDown += OnOverlayMouseDown;
            _overlayCanvas.MouseMove += OnOverlayMouseMove;
            _overlayCanvas.MouseLeftButtonUp += OnOverlayMouseUp;
            previewGrid.Children.Add(_previewImage);
            previewGrid.Children.Add(_overlayCanvas);
            previewCard.Child = previewGrid;
            leftDock.Children.Add(previewCard);
            Grid.SetColumn(leftDock, 0);
            root.Children.Add(leftDock);

            var rightDock = new DockPanel();
            var statusCard = new Border {
                Background = ToolWindowShared.CardBg, BorderBrush = ToolWindowShared.BorderSubtle, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 12, 0, 0)
            };
            var statusGrid = new Grid();
            statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _statusLabel = new TextBlock {
                Text = "Pronto · Processamento 100% offline", Foreground = ToolWindowShared.TextSecondary, FontSize = 12,
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(_statusLabel, 0);
            statusGrid.Children.Add(_statusLabel);
            // Reveals the most recent output in the file explorer. If nothing has been produced
            // yet, the click does nothing.
            _openLastOutputBtn = ToolWindowShared.CreateSecondaryButton("Abrir Pasta", (_, _) =>
            {
                if (!string.IsNullOrEmpty(_lastOutputPath)) ConversionManager.RevealPathInExplorer(_lastOutputPath);
            }, new Thickness(10, 6, 10, 6));
            _openLastOutputBtn.Visibility = Visibility.Collapsed;
            _openLastOutputBtn.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(_openLastOutputBtn, 1);
            statusGrid.Children.Add(_openLastOutputBtn);
            statusCard.Child = statusGrid;
            DockPanel.SetDock(statusCard, Dock.Bottom);
            rightDock.Children.Add(statusCard);

            // The overlay shows different things per tab, so every tab change redraws it. A
            // refresh fired before the first render returns early, because the canvas Width is
            // still NaN at that point.
            _tabControl = BuildPowerTabControl();
            _tabControl.SelectionChanged += (_, _) => RefreshOverlayVisuals();
            // The tool id is translated to one of the five tab positions built in
            // BuildPowerTabControl.
            _tabControl.SelectedIndex = ResolveInitialTabIndex(initialToolId);
            rightDock.Children.Add(_tabControl);
            Grid.SetColumn(rightDock, 2);
            root.Children.Add(rightDock);

            Content = root;
            // The first document load waits until the window is loaded. The handler awaits the
            // load, and rendering errors end up in the status line.
            Loaded += async (_, _) => await LoadDocumentAndRenderAsync();
        }

        /// <summary>
        /// Matches the tool id case-insensitively after trimming, and returns the index of the tab
        /// that holds that tool. Unknown ids and null give 0. For example, " RedactPDF " becomes
        /// "redactpdf" and returns 2.
        /// </summary>
        private static int ResolveInitialTabIndex(string toolId)
        {
            switch ((toolId ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "sign": case "signpdf": return 1;
                case "crop": case "croppdf": case "redact": case "redactpdf": case "rotate": case "rotatepdf": return 2;
                case "protect": case "protectpdf": case "unlock": case "unlockpdf": case "security": return 3;
                case "ocrpdf": case "ocr": case "ocrclean": case "ocrreconstruct": case "extractimages":
                case "autosplitpdf": case "repair": case "repairpdf": case "comparepdf": case "compare": case "pdfa":
                    return 4;
                default: return 0;
            }
        }

        #region Dark Power Tabs
        /// <summary>
        /// The order in which tabs are added matters. Index 1 (signature) and index 2 (redaction)
        /// are hard-coded in RefreshOverlayVisuals, OnOverlayMouseDown and ResolveInitialTabIndex.
        /// </summary>
        private TabControl BuildPowerTabControl()
        {
            var tc = new TabControl { Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
            // The style is keyed by type, so it becomes the implicit style for every TabItem
            // inside this control.
            tc.Resources.Add(typeof(TabItem), BuildDarkTabItemStyle());

            tc.Items.Add(CreateTab("Números & Marca", BuildPageNumbersAndWatermarkTab()));
            tc.Items.Add(CreateTab("Rubrica Visual", BuildSignPdfTab()));
            tc.Items.Add(CreateTab("Censurar & Recortar", BuildRedactCropRotateTab()));
            tc.Items.Add(CreateTab("Segurança (Senha)", BuildSecurityTab()));
            tc.Items.Add(CreateTab("OCR, Imagens & Comparar", BuildOcrAndToolsTab()));

            return tc;
        }

        /// <summary>
        /// Freezes the object and returns it, so these static brushes are read-only and can be
        /// shared by every window instance.
        /// </summary>
        private static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }
        private static readonly Brush AccentBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x02, 0x84, 0xC7)));
        /// <summary>
        /// The same accent colour at alpha 0x28 (about 16%), used to tint the signature placement
        /// box.
        /// </summary>
        private static readonly Brush AccentSoftBrush = Freeze(new SolidColorBrush(Color.FromArgb(0x28, 0x02, 0x84, 0xC7)));
        private static readonly Brush DangerBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)));
        private static readonly Brush SuccessBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81)));

        private static TabItem CreateTab(string header, UIElement content)
        {
            // Each tab's content sits in a vertical ScrollViewer, so tall tool lists can scroll
            // within the 760 px window.
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(2, 10, 4, 4), Content = content };
            return new TabItem { Header = header, Content = scroll };
        }

        private UIElement BuildPageNumbersAndWatermarkTab()
        {
            var stack = new StackPanel();

            var pageNumCard = new StackPanel();
            pageNumCard.Children.Add(CreateCardHeading("Numeração de Páginas"));
            pageNumCard.Children.Add(ToolWindowShared.CreateSectionLabel("Posição", null));
            // The order of these labels must match the switch in ApplyPageNumbersAsync. Index 0
            // maps to bottom centre and index 5 to top left.
            _pnPosCombo = CreateDarkComboBox(new[] { "Inferior Centro", "Inferior Direita", "Inferior Esquerda", "Superior Centro", "Superior Direita", "Superior Esquerda" }, 0);
            _pnPosCombo.Margin = new Thickness(0, 0, 0, 8);
            pageNumCard.Children.Add(_pnPosCombo);

            pageNumCard.Children.Add(ToolWindowShared.CreateSectionLabel("Formato ({0} = atual, {1} = total)", null));
            _pnFormatBox = ToolWindowShared.CreateDarkTextBox("Página {0} de {1}");
            _pnFormatBox.Margin = new Thickness(0, 0, 0, 8);
            pageNumCard.Children.Add(_pnFormatBox);

            // Three fields separated by 10 px spacer columns. The colour column gets 1.2 star so
            // its longer labels fit.
            var rowGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });

            var colStart = new StackPanel();
            colStart.Children.Add(ToolWindowShared.CreateSectionLabel("Início", null));
            _pnStartBox = ToolWindowShared.CreateDarkTextBox("1");
            colStart.Children.Add(_pnStartBox);
            Grid.SetColumn(colStart, 0);
            rowGrid.Children.Add(colStart);

            var colSize = new StackPanel();
            colSize.Children.Add(ToolWindowShared.CreateSectionLabel("Tam. (pt)", null));
            _pnFontSizeBox = ToolWindowShared.CreateDarkTextBox("10");
            colSize.Children.Add(_pnFontSizeBox);
            Grid.SetColumn(colSize, 2);
            rowGrid.Children.Add(colSize);

            var colColor = new StackPanel();
            colColor.Children.Add(ToolWindowShared.CreateSectionLabel("Cor", null));
            // The label order must match the hex switch in ApplyPageNumbersAsync. Any index
            // outside 1 to 3 falls back to the first colour.
            _pnColorCombo = CreateDarkComboBox(new[] { "Ardósia (#475569)", "Preto (#0F172A)", "Ciano (#0EA5E9)", "Vermelho (#DC2626)" }, 0);
            colColor.Children.Add(_pnColorCombo);
            Grid.SetColumn(colColor, 4);
            rowGrid.Children.Add(colColor);

            pageNumCard.Children.Add(rowGrid);

            var btnApplyPageNumbers = CreateAccentButton("Aplicar Numeração", async (_, _) => await ApplyPageNumbersAsync());
            pageNumCard.Children.Add(btnApplyPageNumbers);
            stack.Children.Add(WrapCard(pageNumCard));

            var wmCard = new StackPanel();
            wmCard.Children.Add(CreateCardHeading("Marca d'Água"));
            wmCard.Children.Add(ToolWindowShared.CreateSectionLabel("Texto da Marca d'Água", null));
            _wmTextBox = ToolWindowShared.CreateDarkTextBox("CONFIDENCIAL");
            _wmTextBox.Margin = new Thickness(0, 0, 0, 8);
            wmCard.Children.Add(_wmTextBox);

            // The initial label text has to agree with the slider's starting value. Afterwards,
            // ValueChanged keeps them in step, showing the value truncated to whole degrees.
            var angleLabel = ToolWindowShared.CreateSectionLabel("Ângulo: -38°", null);
            _wmAngleSlider = new Slider { Minimum = -90, Maximum = 90, Value = -38, Margin = new Thickness(0, 0, 0, 8) };
            _wmAngleSlider.ValueChanged += (_, _) => angleLabel.Text = $"Ângulo: {(int)_wmAngleSlider.Value}°";
            wmCard.Children.Add(angleLabel); wmCard.Children.Add(_wmAngleSlider);

            var opLabel = ToolWindowShared.CreateSectionLabel("Opacidade: 29%", null);
            // The slider holds an alpha value out of 255, and the label shows it as a percentage.
            // At the default of 75, the label reads 75 / 255 × 100 = 29.4, rounded to 29%.
            _wmOpacitySlider = new Slider { Minimum = 15, Maximum = 220, Value = 75, Margin = new Thickness(0, 0, 0, 8) };
            _wmOpacitySlider.ValueChanged += (_, _) => opLabel.Text = $"Opacidade: {(int)Math.Round(_wmOpacitySlider.Value / 255.0 * 100)}%";
            wmCard.Children.Add(opLabel); wmCard.Children.Add(_wmOpacitySlider);

            var wmSizeLabel = ToolWindowShared.CreateSectionLabel("Tamanho da Fonte: 48 pt", null);
            _wmSizeSlider = new Slider { Minimum = 18, Maximum = 110, Value = 48, Margin = new Thickness(0, 0, 0, 8) };
            _wmSizeSlider.ValueChanged += (_, _) => wmSizeLabel.Text = $"Tamanho da Fonte: {(int)_wmSizeSlider.Value} pt";
            wmCard.Children.Add(wmSizeLabel); wmCard.Children.Add(_wmSizeSlider);

            wmCard.Children.Add(ToolWindowShared.CreateSectionLabel("Cor do Texto", null));
            var swatches = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            string[] hexes = { "#0EA5E9", "#EF4444", "#475569", "#10B981", "#0F172A" };
            // Field initialisers have already run by now, so the swatch matching _wmHexColor
            // starts with a 2 px border and the others with none.
            foreach (var h in hexes)
            {
                Color clr = (Color)ColorConverter.ConvertFromString(h);
                var btn = new Button {
                    Width = 28, Height = 28, Margin = new Thickness(0, 0, 8, 0),
                    Background = new SolidColorBrush(clr), BorderBrush = ToolWindowShared.TextPrimary,
                    BorderThickness = new Thickness(h == _wmHexColor ? 2 : 0),
                    Cursor = System.Windows.Input.Cursors.Hand, ToolTip = h
                };
                // Records the chosen hex, clears every swatch border, then highlights only the
                // clicked swatch. Exactly one swatch stays marked.
                btn.Click += (_, _) => {
                    _wmHexColor = h;
                    foreach (Button child in swatches.Children) child.BorderThickness = new Thickness(0);
                    btn.BorderThickness = new Thickness(2);
                };
                swatches.Children.Add(btn);
            }
            wmCard.Children.Add(swatches);

            var imgRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            imgRow.Children.Add(ToolWindowShared.CreateSecondaryButton("Imagem PNG...", OnPickWatermarkImageClicked, new Thickness(10, 6, 10, 6)));
            // Dropping the image bytes makes ApplyWatermarkAsync pass null ImageBytes, so only
            // text settings are sent.
            var useTextBtn = ToolWindowShared.CreateSecondaryButton("Usar Texto", (_, _) => { _watermarkImageBytes = null; if (_wmImageStatus != null) _wmImageStatus.Text = "Modo: Texto"; }, new Thickness(10, 6, 10, 6));
            useTextBtn.Margin = new Thickness(6, 0, 8, 0);
            imgRow.Children.Add(useTextBtn);
            _wmImageStatus = new TextBlock { Text = "Modo: Texto", Foreground = ToolWindowShared.TextSecondary, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
            imgRow.Children.Add(_wmImageStatus);
            wmCard.Children.Add(imgRow);

            wmCard.Children.Add(CreateAccentButton("Aplicar Marca d'Água", async (_, _) => await ApplyWatermarkAsync()));
            stack.Children.Add(WrapCard(wmCard));

            return stack;
        }

        private UIElement BuildSignPdfTab()
        {
            var stack = new StackPanel();
            var card = new StackPanel();
            card.Children.Add(CreateCardHeading("Rubrica Visual Manuscrita (Ink Pad)"));
            card.Children.Add(new TextBlock { 
                Text = "Atenção: isto insere apenas a imagem da sua rubrica no PDF. Não é uma assinatura digital (ICP-Brasil / PAdES): não comprova autoria nem impede alterações posteriores no documento.", 
                Foreground = ToolWindowShared.TextSecondary, 
                FontSize = 11.5, 
                TextWrapping = TextWrapping.Wrap, 
                Margin = new Thickness(0, 0, 0, 10) 
            });

            var padBorder = new Border {
                Background = Brushes.White, BorderBrush = AccentBrush, BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(10), Height = 155, ClipToBounds = true, Margin = new Thickness(0, 0, 0, 10)
            };
            _sigPadCanvas = new Canvas { Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Cross };
            _sigPadCanvas.MouseLeftButtonDown += OnSigPadMouseDown;
            _sigPadCanvas.MouseMove += OnSigPadMouseMove;
            _sigPadCanvas.MouseLeftButtonUp += OnSigPadMouseUp;
            padBorder.Child = _sigPadCanvas;
            card.Children.Add(padBorder);

            var inkBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            // Each colour button sets the ink for the strokes that follow. The Skia colour and the
            // WPF colour are passed separately but hold the same RGB values.
            void AddColorBtn(string label, SkiaSharp.SKColor skColor, Color wpfColor)
            {
                var btn = ToolWindowShared.CreateStyledButton(label, new SolidColorBrush(wpfColor), Brushes.White,
                    (_, _) => _sigInkColor = skColor, new Thickness(10, 6, 10, 6));
                btn.FontSize = 11.5; btn.Margin = new Thickness(0, 0, 6, 0);
                inkBar.Children.Add(btn);
            }
            AddColorBtn("Preto", new SkiaSharp.SKColor(15, 23, 42), Color.FromRgb(15, 23, 42));
            AddColorBtn("Azul Royal", new SkiaSharp.SKColor(29, 78, 216), Color.FromRgb(29, 78, 216));
            AddColorBtn("Ciano", new SkiaSharp.SKColor(14, 165, 233), Color.FromRgb(14, 165, 233));
            // Clears both signature sources, the drawn strokes and any loaded image, and redraws
            // the overlay. The placement box then shows its text placeholder again.
            var clearBtn = ToolWindowShared.CreateSecondaryButton("Limpar", (_, _) => {
                _sigStrokes.Clear(); _loadedSignaturePng = null; _sigPadCanvas?.Children.Clear(); RefreshOverlayVisuals();
            }, new Thickness(10, 6, 10, 6));
            clearBtn.Margin = new Thickness(4, 0, 6, 0);
            inkBar.Children.Add(clearBtn);
            inkBar.Children.Add(ToolWindowShared.CreateSecondaryButton("Carregar PNG", OnLoadSignaturePngClicked, new Thickness(10, 6, 10, 6)));
            card.Children.Add(inkBar);

            var widthLabel = ToolWindowShared.CreateSectionLabel("Largura da Assinatura: 26% da página", null);
            // The slider is in percent. Its handler stores value / 100 and redraws the placement
            // box, so a value of 40 gives a box 40% of the page width.
            var widthSlider = new Slider { Minimum = 10, Maximum = 55, Value = 26, Margin = new Thickness(0, 0, 0, 10) };
            widthSlider.ValueChanged += (_, _) => {
                _sigNormWidth = widthSlider.Value / 100.0;
                widthLabel.Text = $"Largura da Assinatura: {(int)widthSlider.Value}% da página";
                RefreshOverlayVisuals();
            };
            card.Children.Add(widthLabel); card.Children.Add(widthSlider);

            card.Children.Add(ToolWindowShared.CreateSectionLabel("Legenda abaixo da assinatura (opcional)", null));
            _sigCaptionBox = ToolWindowShared.CreateDarkTextBox(string.Empty);
            _sigCaptionBox.Margin = new Thickness(0, 0, 0, 10);
            card.Children.Add(_sigCaptionBox);

            // When checked, ApplySignatureAsync passes page -1 instead of the current page index.
            _sigAllPagesCheck = new CheckBox { Content = "Aplicar assinatura em todas as páginas", Foreground = ToolWindowShared.TextPrimary, FontSize = 12.5, Margin = new Thickness(0, 0, 0, 10) };
            card.Children.Add(_sigAllPagesCheck);

            card.Children.Add(new TextBlock {
                Text = "Dica: Clique ou arraste na pré-visualização à esquerda para posicionar a caixa azul da assinatura.",
                Foreground = ToolWindowShared.TextSecondary, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12)
            });

            card.Children.Add(CreateAccentButton("Aplicar Rubrica e Salvar", async (_, _) => await ApplySignatureAsync()));

            stack.Children.Add(WrapCard(card));
            return stack;
        }

        private UIElement BuildRedactCropRotateTab()
        {
            var stack = new StackPanel();

            var redactCard = new StackPanel();
            redactCard.Children.Add(CreateCardHeading("Censura Permanente (Raster Seguro)"));
            redactCard.Children.Add(new TextBlock {
                Text = "Arraste retângulos na pré-visualização à esquerda. Apenas as páginas censuradas são rasterizadas para apagar 100% do texto original.",
                Foreground = ToolWindowShared.TextSecondary, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
            });

            var modeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            // IsChecked is set in the initialiser, before the Checked handler is attached, so the
            // default comes from the field's false value rather than from the event.
            var radBlackout = new RadioButton { Content = "Blackout (Preto)", IsChecked = true, Foreground = ToolWindowShared.TextPrimary, Margin = new Thickness(0, 0, 14, 0) };
            radBlackout.Checked += (_, _) => _redactPixelate = false;
            var radPixel = new RadioButton { Content = "Pixelar (Mosaico)", Foreground = ToolWindowShared.TextPrimary };
            radPixel.Checked += (_, _) => _redactPixelate = true;
            modeRow.Children.Add(radBlackout); modeRow.Children.Add(radPixel);
            redactCard.Children.Add(modeRow);

            _redactCountLabel = ToolWindowShared.CreateSectionLabel("0 caixa(s) marcada(s)", new Thickness(0, 0, 0, 8));
            redactCard.Children.Add(_redactCountLabel);

            var actionsRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            // Removes the most recently added box, whichever page it belongs to, then updates the
            // count and the overlay.
            var undoBtn = ToolWindowShared.CreateSecondaryButton("Desfazer Última", (_, _) => {
                if (_redactions.Count > 0) { _redactions.RemoveAt(_redactions.Count - 1); UpdateRedactCountLabel(); RefreshOverlayVisuals(); }
            }, new Thickness(10, 6, 10, 6));
            undoBtn.Margin = new Thickness(0, 0, 6, 0);
            actionsRow.Children.Add(undoBtn);
            actionsRow.Children.Add(ToolWindowShared.CreateSecondaryButton("Limpar Caixas", (_, _) => { _redactions.Clear(); UpdateRedactCountLabel(); RefreshOverlayVisuals(); }, new Thickness(10, 6, 10, 6)));
            redactCard.Children.Add(actionsRow);

            redactCard.Children.Add(ToolWindowShared.CreateStyledButton("Aplicar Censura Irreversível", DangerBrush, Brushes.White,
                async (_, _) => await ApplyRedactionAsync(), new Thickness(16, 10, 16, 10)));
            stack.Children.Add(WrapCard(redactCard));

            var cropCard = new StackPanel();
            cropCard.Children.Add(CreateCardHeading("Recortar Margens (pt)"));
            var cropGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // Four equal columns for top, bottom, left and right. Note that ApplyCropMarginsAsync
            // passes them to the backend in the order left, top, right, bottom.
            for (int i = 0; i < 4; i++) cropGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var colT = CreateCropField("Topo", out _cropTopBox);
            var colB = CreateCropField("Base", out _cropBottomBox);
            var colL = CreateCropField("Esq.", out _cropLeftBox);
            var colR = CreateCropField("Dir.", out _cropRightBox);
            Grid.SetColumn(colT, 0); Grid.SetColumn(colB, 1); Grid.SetColumn(colL, 2); Grid.SetColumn(colR, 3);
            cropGrid.Children.Add(colT); cropGrid.Children.Add(colB); cropGrid.Children.Add(colL); cropGrid.Children.Add(colR);
            cropCard.Children.Add(cropGrid);
            cropCard.Children.Add(CreateAccentButton("Recortar Margens", async (_, _) => await ApplyCropMarginsAsync()));
            stack.Children.Add(WrapCard(cropCard));

            var rotCard = new StackPanel();
            rotCard.Children.Add(CreateCardHeading("Girar Páginas"));
            var rotRow1 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            rotRow1.Children.Add(MakeRotBtn("90° Todas", 90, "all"));
            rotRow1.Children.Add(MakeRotBtn("90° Pares", 90, "even"));
            rotRow1.Children.Add(MakeRotBtn("90° Ímpares", 90, "odd"));
            rotCard.Children.Add(rotRow1);
            var rotRow2 = new StackPanel { Orientation = Orientation.Horizontal };
            rotRow2.Children.Add(MakeRotBtn("180° Todas", 180, "all"));
            rotRow2.Children.Add(MakeRotBtn("270° Todas", 270, "all"));
            rotCard.Children.Add(rotRow2);
            stack.Children.Add(WrapCard(rotCard));

            return stack;
        }

        /// <summary>
        /// Creates one rotation button. The degree value and the scope word ("all", "even" or
        /// "odd") are captured and forwarded unchanged to ApplyRotateAsync.
        /// </summary>
        private Button MakeRotBtn(string label, int deg, string scope)
        {
            var b = ToolWindowShared.CreateSecondaryButton(label, async (_, _) => await ApplyRotateAsync(deg, scope), new Thickness(10, 7, 10, 7));
            b.Margin = new Thickness(0, 0, 6, 0); b.FontSize = 12; return b;
        }

        private UIElement BuildSecurityTab()
        {
            var stack = new StackPanel();
            var protectCard = new StackPanel();
            protectCard.Children.Add(CreateCardHeading("Proteger PDF com Senha"));
            protectCard.Children.Add(ToolWindowShared.CreateSectionLabel("Senha de Abertura (Usuário)", null));
            _protectUserPwd = CreateDarkPasswordBox();
            _protectUserPwd.Margin = new Thickness(0, 0, 0, 8);
            protectCard.Children.Add(_protectUserPwd);

            protectCard.Children.Add(ToolWindowShared.CreateSectionLabel("Senha de Proprietário (opcional)", null));
            _protectOwnerPwd = CreateDarkPasswordBox();
            _protectOwnerPwd.Margin = new Thickness(0, 0, 0, 10);
            protectCard.Children.Add(_protectOwnerPwd);

            // Defaults: printing is allowed and copying is not. The values are read only when
            // "Proteger PDF" is clicked.
            _allowPrintCheck = new CheckBox { Content = "Permitir Impressão", IsChecked = true, Foreground = ToolWindowShared.TextPrimary, Margin = new Thickness(0, 0, 0, 6) };
            _allowCopyCheck = new CheckBox { Content = "Permitir Copiar Texto / Acessibilidade", IsChecked = false, Foreground = ToolWindowShared.TextPrimary, Margin = new Thickness(0, 0, 0, 12) };
            protectCard.Children.Add(_allowPrintCheck);
            protectCard.Children.Add(_allowCopyCheck);
            protectCard.Children.Add(CreateAccentButton("Proteger PDF", async (_, _) => await ApplyProtectAsync()));
            stack.Children.Add(WrapCard(protectCard));

            var unlockCard = new StackPanel();
            unlockCard.Children.Add(CreateCardHeading("Remover Senha (com Senha Atual)"));
            unlockCard.Children.Add(ToolWindowShared.CreateSectionLabel("Senha Atual do PDF", null));
            _unlockPwdBox = CreateDarkPasswordBox();
            _unlockPwdBox.Margin = new Thickness(0, 0, 0, 10);
            unlockCard.Children.Add(_unlockPwdBox);
            unlockCard.Children.Add(ToolWindowShared.CreateSecondaryButton("Remover Senha (mediante Senha Atual)", async (_, _) => await ApplyUnlockAsync(), new Thickness(16, 10, 16, 10)));
            stack.Children.Add(WrapCard(unlockCard));

            return stack;
        }

        private UIElement BuildOcrAndToolsTab()
        {
            var stack = new StackPanel();

            var ocrCard = new StackPanel();
            ocrCard.Children.Add(CreateCardHeading("OCR Enterprise Offline (Windows OCR Engine)"));
            ocrCard.Children.Add(new TextBlock { 
                Text = "Reconhece texto em PDFs escaneados 100% offline com camada selecionável no topo, limpeza de fundo Xerox/foto ou reconstrução vetorial completa.", 
                Foreground = ToolWindowShared.TextSecondary, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) 
            });

            ocrCard.Children.Add(ToolWindowShared.CreateSectionLabel("Modo de OCR para PDF:", null));
            // The OCR mode combo starts on the mode named by the tool id. Indices 0 to 2 must
            // match both the item order below and the switch in RunOcrAsync.
            int ocrInitial = _initialToolId.Trim().ToLowerInvariant() switch
            {
                "ocrclean" => 1,
                "ocrreconstruct" => 2,
                _ => 0
            };
            _ocrModeCombo = CreateDarkComboBox(new[] { 
                "Overlay Selecionável no Topo (Fiel ao Scan)", 
                "Limpar Fundo + OCR Selecionável (Xerox/Foto)", 
                "Reconstruir PDF Digital Vetorial (Leve & Nítido)"
            }, ocrInitial);
            _ocrModeCombo.Margin = new Thickness(0, 0, 0, 10);
            ocrCard.Children.Add(_ocrModeCombo);

            // All three OCR buttons share RunOcrAsync. Only the target extension differs, and it
            // also selects the output name suffix.
            var btnOcrPdf = CreateAccentButton("OCR Offline -> PDF Pesquisável", async (_, _) => await RunOcrAsync(".pdf"));
            btnOcrPdf.Margin = new Thickness(0, 0, 0, 8);
            ocrCard.Children.Add(btnOcrPdf);

            var btnOcrDocx = ToolWindowShared.CreateSecondaryButton("OCR -> Word (.docx)", async (_, _) => await RunOcrAsync(".docx"), new Thickness(14, 9, 14, 9));
            btnOcrDocx.Margin = new Thickness(0, 0, 0, 8);
            ocrCard.Children.Add(btnOcrDocx);

            var btnOcrTxt = ToolWindowShared.CreateSecondaryButton("OCR -> Texto (.txt)", async (_, _) => await RunOcrAsync(".txt"), new Thickness(14, 9, 14, 9));
            ocrCard.Children.Add(btnOcrTxt);
            stack.Children.Add(WrapCard(ocrCard));

            var extraCard = new StackPanel();
            extraCard.Children.Add(CreateCardHeading("Arquivamento ISO & Automação de Scans"));
            var btnPdfA = CreateAccentButton("Converter para PDF/A (Arquivamento ISO)", async (_, _) => await RunPdfAAsync());
            btnPdfA.Margin = new Thickness(0, 0, 0, 8);
            extraCard.Children.Add(btnPdfA);

            var btnAutoSplit = ToolWindowShared.CreateSecondaryButton("Auto-Dividir Scan (QR / Pág. em Branco)", async (_, _) => await RunAutoSplitAsync(), new Thickness(14, 9, 14, 9));
            extraCard.Children.Add(btnAutoSplit);
            stack.Children.Add(WrapCard(extraCard));

            var toolsCard = new StackPanel();
            toolsCard.Children.Add(CreateCardHeading("Extração, Reparo & Comparação"));
            var btnImg = ToolWindowShared.CreateSecondaryButton("Extrair Imagens Embutidas", async (_, _) => await RunExtractImagesAsync(), new Thickness(14, 9, 14, 9));
            btnImg.Margin = new Thickness(0, 0, 0, 8);
            toolsCard.Children.Add(btnImg);

            // Repair and flatten share RunRepairAsync. The boolean picks between the two output
            // suffixes and is passed on to the backend.
            var btnRepair = ToolWindowShared.CreateSecondaryButton("Reparar / Comprimir Estrutura", async (_, _) => await RunRepairAsync(false), new Thickness(14, 9, 14, 9));
            btnRepair.Margin = new Thickness(0, 0, 0, 8);
            toolsCard.Children.Add(btnRepair);

            var btnFlatten = ToolWindowShared.CreateSecondaryButton("Achatar Páginas (Flatten Raster)", async (_, _) => await RunRepairAsync(true), new Thickness(14, 9, 14, 9));
            btnFlatten.Margin = new Thickness(0, 0, 0, 8);
            toolsCard.Children.Add(btnFlatten);

            toolsCard.Children.Add(CreateAccentButton("Comparar com Outro PDF...", async (_, _) => await RunCompareAsync()));
            stack.Children.Add(WrapCard(toolsCard));

            return stack;
        }
        #endregion

        #region Document & Overlay Logic
        /// <summary>
        /// Does nothing when the path is empty or missing. The page count is kept at least 1, and
        /// the current index is clamped so it stays valid after switching to a shorter document.
        /// Errors from reading a protected or broken file go to the status line instead of
        /// propagating.
        /// </summary>
        private async Task LoadDocumentAndRenderAsync()
        {
            if (string.IsNullOrEmpty(_currentFile) || !File.Exists(_currentFile)) return;
            try
            {
                _pageCount = Math.Max(1, await PdfRenderHelper.GetPageCountAsync(_currentFile));
                _currentPageIndex = Math.Clamp(_currentPageIndex, 0, _pageCount - 1);
                await RenderCurrentPageAsync();
            }
            catch (Exception ex) { SetStatus("PDF protegido ou ilegível na pré-visualização: " + ex.Message, true); }
        }

        /// <summary>
        /// Clamps the target page to the valid range and returns without rendering when it does not
        /// change. For example, with 5 pages, index 4 plus 1 stays 4 and nothing is redrawn.
        /// </summary>
        private async Task StepPageAsync(int delta)
        {
            int next = Math.Clamp(_currentPageIndex + delta, 0, Math.Max(0, _pageCount - 1));
            if (next == _currentPageIndex) return;
            _currentPageIndex = next;
            await RenderCurrentPageAsync();
        }

        private async Task RenderCurrentPageAsync()
        {
            // The label updates before the render is awaited, so rapid clicks show the page being
            // requested.
            _pageLabel.Text = $"Pág {_currentPageIndex + 1} / {_pageCount}";
            try
            {
                // The file and page are captured before the await. The check after the await
                // compares them with the fields to notice that the user has moved on.
                string file = _currentFile; int page = _currentPageIndex;
                byte[] png = await PdfRenderHelper.RenderPageToPngBytesAsync(file, (uint)page, 1200);
                // A newer page or file request supersedes this render, so its result is dropped.
                if (file != _currentFile || page != _currentPageIndex) return;
                var bmp = new BitmapImage();
                // OnLoad caching reads the whole stream during EndInit, so disposing the
                // MemoryStream right afterwards is fine. Freeze makes the bitmap immutable.
                using (var ms = new MemoryStream(png)) { bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit(); bmp.Freeze(); }
                _previewImage.Source = bmp;
                // Queued at Loaded priority, so it runs after layout has given the image its new
                // ActualWidth and ActualHeight for this bitmap. It is not awaited.
                Dispatcher.InvokeAsync(SyncOverlayCanvasSize, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch (Exception ex) { SetStatus("Erro ao renderizar página: " + ex.Message, true); }
        }

        /// <summary>
        /// Makes the overlay exactly the size of the rendered image. A fraction of the overlay's
        /// size is then the same fraction of the visible page.
        /// </summary>
        private void SyncOverlayCanvasSize()
        {
            _overlayCanvas.Width = _previewImage.ActualWidth;
            _overlayCanvas.Height = _previewImage.ActualHeight;
            RefreshOverlayVisuals();
        }

        /// <summary>
        /// Removes every overlay child and rebuilds it from the fields. It draws nothing while the
        /// canvas size is NaN or 10 px or smaller, and nothing on tabs other than 1 and 2.
        /// </summary>
        private void RefreshOverlayVisuals()
        {
            _overlayCanvas.Children.Clear();
            double w = _overlayCanvas.Width;
            double h = _overlayCanvas.Height;
            if (double.IsNaN(w) || double.IsNaN(h) || w <= 10 || h <= 10) return;

            int activeTab = _tabControl.SelectedIndex;

            // If Sign tab is active, draw the PNG ghost overlay box
            if (activeTab == 1)
            {
                // Converts the fractions to pixels. The width has a minimum of 24 px, and the
                // height follows the signature's aspect ratio with a minimum of 18 px. X and Y are
                // then clamped so the whole box stays on the page. For example, on 600×800 with
                // defaults and aspect 0.36: width 156, height 56.16, left 372 (limit 444), top 640
                // (limit 743.84).
                double sigW = Math.Clamp(_sigNormWidth * w, 24, w);
                double aspect = GetSignatureAspectRatio();
                double sigH = Math.Clamp(sigW * aspect, 18, h);
                double sx = Math.Clamp(_sigNormX * w, 0, Math.Max(0, w - sigW));
                double sy = Math.Clamp(_sigNormY * h, 0, Math.Max(0, h - sigH));

                var box = new Border {
                    Width = sigW, Height = sigH, BorderBrush = AccentBrush, BorderThickness = new Thickness(1.8),
                    Background = AccentSoftBrush, CornerRadius = new CornerRadius(4)
                };

                // Rebuilds the signature PNG on every refresh, so the box shows the current ink or
                // loaded image. With neither source present, it shows a text placeholder.
                var previewPng = BuildCurrentSignaturePngBytes();
                if (previewPng != null)
                {
                    var bmp = new BitmapImage();
                    using (var ms = new MemoryStream(previewPng)) { bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit(); bmp.Freeze(); }
                    box.Child = new Image { Source = bmp, Stretch = Stretch.Uniform, Opacity = 0.9 };
                }
                else
                {
                    box.Child = new TextBlock { Text = "Assinatura", Foreground = AccentBrush, FontSize = 11, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                }

                Canvas.SetLeft(box, sx);
                Canvas.SetTop(box, sy);
                _overlayCanvas.Children.Add(box);
            }
            // If Redact tab is active, draw black/pixelate blocks
            else if (activeTab == 2)
            {
                // Boxes are stored for all pages, but only those whose PageIndex equals the page
                // on screen are drawn.
                var pageRedactions = _redactions.Where(x => x.PageIndex == _currentPageIndex);
                foreach (var r in pageRedactions)
                {
                    // Each side is drawn at least 4 px, so very thin boxes stay visible. Pixelate
                    // boxes are translucent cyan with an accent border, and blackout boxes are
                    // dark with a danger-coloured border.
                    var rc = new Rectangle {
                        Width = Math.Max(4, r.NormW * w), Height = Math.Max(4, r.NormH * h),
                        Fill = r.Pixelate ? new SolidColorBrush(Color.FromArgb(130, 14, 165, 233)) : new SolidColorBrush(Color.FromArgb(205, 15, 23, 42)),
                        Stroke = r.Pixelate ? AccentBrush : DangerBrush, StrokeThickness = 1.6, StrokeDashArray = new DoubleCollection { 4, 2 }
                    };
                    Canvas.SetLeft(rc, r.NormX * w);
                    Canvas.SetTop(rc, r.NormY * h);
                    _overlayCanvas.Children.Add(rc);
                }
            }
        }

        /// <summary>
        /// On the signature tab, a click sets the box's top-left corner to the clicked fraction,
        /// capped at 0.94. RefreshOverlayVisuals then pulls the box back so it fits. On the
        /// redaction tab, it starts a drag. Other tabs ignore the click.
        /// </summary>
        private void OnOverlayMouseDown(object sender, MouseButtonEventArgs e)
        {
            double w = _overlayCanvas.Width; double h = _overlayCanvas.Height;
            if (w <= 10 || h <= 10) return;
            var pos = e.GetPosition(_overlayCanvas);
            int activeTab = _tabControl.SelectedIndex;

            if (activeTab == 1)
            {
                // Click places the signature box
                _sigNormX = Math.Clamp(pos.X / w, 0.0, 0.94);
                // For example, a click at (300, 400) on a 600×800 overlay stores 0.5, 0.5. A click
                // at the far right edge stores 0.94, not 1.0.
                _sigNormY = Math.Clamp(pos.Y / h, 0.0, 0.94);
                RefreshOverlayVisuals();
            }
            else if (activeTab == 2)
            {
                _isDraggingRedact = true;
                _redactDragStart = pos;
                // Capturing the mouse means move and up events still arrive when the pointer
                // leaves the overlay mid-drag.
                _overlayCanvas.CaptureMouse();
                _liveRedactRect = new Rectangle {
                    Width = 1, Height = 1,
                    Fill = _redactPixelate ? new SolidColorBrush(Color.FromArgb(110, 14, 165, 233)) : new SolidColorBrush(Color.FromArgb(170, 239, 68, 68)),
                    Stroke = _redactPixelate ? AccentBrush : DangerBrush, StrokeThickness = 1.5
                };
                Canvas.SetLeft(_liveRedactRect, pos.X); Canvas.SetTop(_liveRedactRect, pos.Y);
                // The live rectangle is added directly to the overlay. The next
                // RefreshOverlayVisuals clears it along with everything else.
                _overlayCanvas.Children.Add(_liveRedactRect);
            }
        }

        private void OnOverlayMouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingRedact || _liveRedactRect == null) return;
            var pos = e.GetPosition(_overlayCanvas);
            // Handles dragging in any direction. The top-left corner is the smaller of the start
            // and current coordinates, clamped inside the canvas, and each size is kept between 1
            // and the remaining room. For example, dragging from (100, 100) to (40, 160) gives x0
            // 40, y0 100 and a 60×60 box.
            double x0 = Math.Clamp(Math.Min(pos.X, _redactDragStart.X), 0, _overlayCanvas.Width);
            double y0 = Math.Clamp(Math.Min(pos.Y, _redactDragStart.Y), 0, _overlayCanvas.Height);
            double maxWidth = _overlayCanvas.Width - x0;
            double maxHeight = _overlayCanvas.Height - y0;
            double rw = Math.Clamp(Math.Max(pos.X, _redactDragStart.X) - x0, 1, maxWidth);
            double rh = Math.Clamp(Math.Max(pos.Y, _redactDragStart.Y) - y0, 1, maxHeight);
            Canvas.SetLeft(_liveRedactRect, x0); Canvas.SetTop(_liveRedactRect, y0);
            _liveRedactRect.Width = rw; _liveRedactRect.Height = rh;
        }

        private void OnOverlayMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Returns unless a redaction drag started in OnOverlayMouseDown. Clicks on other tabs
            // never reach the code below.
            if (!_isDraggingRedact) return;
            _isDraggingRedact = false;
            _overlayCanvas.ReleaseMouseCapture();
            // A box 6 px or smaller on either side is treated as a stray click and discarded.
            if (_liveRedactRect != null && _liveRedactRect.Width > 6 && _liveRedactRect.Height > 6)
            {
                double w = _overlayCanvas.Width; double h = _overlayCanvas.Height;
                // Stores the box as fractions of the overlay size. On a 600×800 overlay, a box at
                // (60, 80) sized 120×40 becomes 0.1, 0.1, 0.2, 0.05, tagged with the current page
                // and mode.
                double nx = Canvas.GetLeft(_liveRedactRect) / w;
                double ny = Canvas.GetTop(_liveRedactRect) / h;
                double nw = _liveRedactRect.Width / w;
                double nh = _liveRedactRect.Height / h;
                _redactions.Add(new PdfRedactionRect(_currentPageIndex, nx, ny, nw, nh, _redactPixelate));
                UpdateRedactCountLabel();
            }
            // The refresh drops the live rectangle and redraws every box on this page in its
            // stored style.
            _liveRedactRect = null;
            RefreshOverlayVisuals();
        }
        #endregion

        #region Ink Pad & Signature Loading
        /// <summary>
        /// Starting a stroke discards any loaded signature image, so the drawn ink becomes the
        /// source. The stroke is stored at once, so a single click leaves a one-point stroke that
        /// is rasterised as a dot.
        /// </summary>
        private void OnSigPadMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_sigPadCanvas == null) return;
            _loadedSignaturePng = null;
            var pos = e.GetPosition(_sigPadCanvas);
            // The width is in ink-pad units. BuildCurrentSignaturePngBytes multiplies it by the
            // pad-to-bitmap scale.
            _liveSigStroke = new SigStroke { Color = _sigInkColor, Width = 3.2f };
            _liveSigStroke.Points.Add(pos);
            _sigStrokes.Add(_liveSigStroke);
            _liveSigPolyline = new Polyline {
                Stroke = new SolidColorBrush(Color.FromRgb(_sigInkColor.Red, _sigInkColor.Green, _sigInkColor.Blue)),
                StrokeThickness = 3.0, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            };
            _liveSigPolyline.Points.Add(pos);
            _sigPadCanvas.Children.Add(_liveSigPolyline);
            // Capturing the mouse keeps move and up events coming when the pointer leaves the pad,
            // so the stroke ends cleanly.
            _sigPadCanvas.CaptureMouse();
        }

        private void OnSigPadMouseMove(object sender, MouseEventArgs e)
        {
            if (_liveSigStroke == null || _liveSigPolyline == null || _sigPadCanvas == null) return;
            var pos = e.GetPosition(_sigPadCanvas);
            // Points are clamped to the pad, so dragging outside it traces along the edge instead
            // of reaching past the bitmap area.
            pos = new Point(Math.Clamp(pos.X, 0, _sigPadCanvas.ActualWidth), Math.Clamp(pos.Y, 0, _sigPadCanvas.ActualHeight));
            _liveSigStroke.Points.Add(pos);
            _liveSigPolyline.Points.Add(pos);
        }

        /// <summary>
        /// The overlay is refreshed once per stroke, not on every move, because each refresh
        /// re-rasterises the whole signature.
        /// </summary>
        private void OnSigPadMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_liveSigStroke == null || _sigPadCanvas == null) return;
            _sigPadCanvas.ReleaseMouseCapture();
            _liveSigStroke = null; _liveSigPolyline = null;
            RefreshOverlayVisuals();
        }

        /// <summary>
        /// Returns height divided by width. It uses the decoded loaded image first, then the ink
        /// pad's current size, then 0.36 when neither is usable. For example, a 400×152 pad gives
        /// 0.38.
        /// </summary>
        private double GetSignatureAspectRatio()
        {
            if (_loadedSignaturePng != null && _loadedSignaturePng.Length > 0)
            {
                using var bmp = SkiaSharp.SKBitmap.Decode(_loadedSignaturePng);
                if (bmp != null && bmp.Width > 0) return (double)bmp.Height / bmp.Width;
            }
            if (_sigPadCanvas != null && _sigPadCanvas.ActualWidth > 10 && _sigPadCanvas.ActualHeight > 10)
                return _sigPadCanvas.ActualHeight / _sigPadCanvas.ActualWidth;
            return 0.36;
        }

        /// <summary>
        /// Returns the loaded image unchanged if there is one. With no strokes, it returns null.
        /// Otherwise it scales pad coordinates onto a transparent bitmap 720 px wide. For example,
        /// a 400×152 pad gives height max(180, 274) = 274, sX 1.8 and sY about 1.80, and a 3.2
        /// stroke becomes 5.76 px.
        /// </summary>
        private byte[]? BuildCurrentSignaturePngBytes()
        {
            if (_loadedSignaturePng != null && _loadedSignaturePng.Length > 0) return _loadedSignaturePng;
            if (_sigStrokes.Count == 0 || _sigPadCanvas == null) return null;

            // Minimum pad sizes of 260×110 stand in when layout has not given the pad a usable
            // size, which keeps the scale factors finite.
            double padW = Math.Max(260, _sigPadCanvas.ActualWidth);
            double padH = Math.Max(110, _sigPadCanvas.ActualHeight);
            int bmpW = 720;
            int bmpH = Math.Max(180, (int)Math.Round(bmpW * (padH / padW)));
            float sX = (float)(bmpW / padW);
            float sY = (float)(bmpH / padH);

            // The bitmap is cleared to transparent, so on the page only the ink pixels cover the
            // content beneath.
            using var signatureBitmap = new SkiaSharp.SKBitmap(bmpW, bmpH, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul);
            using (var canvas = new SkiaSharp.SKCanvas(signatureBitmap))
            {
                canvas.Clear(SkiaSharp.SKColors.Transparent);
                foreach (var stroke in _sigStrokes)
                {
                    if (stroke.Points.Count == 0) continue;
                    using var paint = new SkiaSharp.SKPaint { Color = stroke.Color, IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Stroke, StrokeWidth = stroke.Width * sX, StrokeCap = SkiaSharp.SKStrokeCap.Round, StrokeJoin = SkiaSharp.SKStrokeJoin.Round };
                    // A one-point stroke is drawn as a point. The round cap makes it a dot the
                    // width of the stroke.
                    if (stroke.Points.Count == 1) canvas.DrawPoint((float)stroke.Points[0].X * sX, (float)stroke.Points[0].Y * sY, paint);
                    else
                    {
                        using var pb = new SkiaSharp.SKPathBuilder();
                        pb.MoveTo((float)stroke.Points[0].X * sX, (float)stroke.Points[0].Y * sY);
                        for (int i = 1; i < stroke.Points.Count; i++) pb.LineTo((float)stroke.Points[i].X * sX, (float)stroke.Points[i].Y * sY);
                        using var path = pb.Detach();
                        canvas.DrawPath(path, paint);
                    }
                }
            }
            using var img = SkiaSharp.SKImage.FromBitmap(signatureBitmap);
            using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }

        /// <summary>
        /// Decodes the chosen file through ImageConverter and re-encodes it as PNG, so later
        /// aspect-ratio decoding and signing always receive PNG bytes. Any drawn strokes are
        /// discarded, because the image now takes their place.
        /// </summary>
        private void OnLoadSignaturePngClicked(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Selecionar Imagem de Assinatura", Filter = "Imagens PNG/JPG|*.png;*.jpg;*.jpeg;*.webp" };
            if (dlg.ShowDialog() != true) return;
            using var bmp = ImageConverter.DecodeAnyImage(dlg.FileName);
            using var img = SkiaSharp.SKImage.FromBitmap(bmp);
            using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            _loadedSignaturePng = data.ToArray();
            _sigStrokes.Clear(); _sigPadCanvas?.Children.Clear();
            SetStatus("Assinatura carregada: " + Path.GetFileName(dlg.FileName));
            RefreshOverlayVisuals();
        }

        /// <summary>
        /// The watermark image bytes are kept exactly as read from disk, not re-encoded. Choosing a
        /// file switches the status text to image mode.
        /// </summary>
        private void OnPickWatermarkImageClicked(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Selecionar Imagem para Marca d'Água", Filter = "Imagens|*.png;*.jpg;*.jpeg;*.webp" };
            if (dlg.ShowDialog() != true) return;
            _watermarkImageBytes = File.ReadAllBytes(dlg.FileName);
            if (_wmImageStatus != null) _wmImageStatus.Text = "Imagem: " + Path.GetFileName(dlg.FileName);
        }
        #endregion

        #region Backend Operations
        /// <summary>
        /// Maps the combo indices to an enum and a hex colour, then builds the options. A start or
        /// size that fails to parse becomes 0, which falls back to 1 and 10 pt. For example, "abc"
        /// or "-5" as the start gives 1.
        /// </summary>
        private async Task ApplyPageNumbersAsync()
        {
            var pos = (_pnPosCombo?.SelectedIndex ?? 0) switch {
                1 => PageNumberPosition.BottomRight, 2 => PageNumberPosition.BottomLeft,
                3 => PageNumberPosition.TopCenter, 4 => PageNumberPosition.TopRight, 5 => PageNumberPosition.TopLeft,
                _ => PageNumberPosition.BottomCenter
            };
            string hex = (_pnColorCombo?.SelectedIndex ?? 0) switch { 1 => "#0F172A", 2 => "#0EA5E9", 3 => "#DC2626", _ => "#475569" };
            int.TryParse(_pnStartBox?.Text.Trim(), out int startNum);
            double.TryParse(_pnFontSizeBox?.Text.Trim(), out double fontSz);
            // A blank format box falls back to the default format string, so the backend always
            // receives both placeholders.
            var opts = new PageNumberOptions { Position = pos, Format = string.IsNullOrWhiteSpace(_pnFormatBox?.Text) ? "Página {0} de {1}" : _pnFormatBox!.Text, StartNumber = startNum <= 0 ? 1 : startNum, FontSize = fontSz <= 0 ? 10 : fontSz, HexColor = hex };
            string outPath = ResolveOutPath("_numbered", ".pdf");
            // The options are built on the UI thread, because they read controls. Only the
            // synchronous backend call moves to the thread pool.
            await RunBusyActionAsync("Numerando páginas...", () => Task.Run(() => PdfPowerTools.AddPageNumbers(_currentFile, outPath, opts)));
        }

        /// <summary>
        /// The opacity sent is an alpha byte clamped to 10–255. The slider's 15–220 range already
        /// falls inside it. ImageBytes is null unless an image was picked and not cleared with
        /// "Usar Texto".
        /// </summary>
        private async Task ApplyWatermarkAsync()
        {
            var opts = new WatermarkOptions {
                Text = _wmTextBox?.Text ?? "CONFIDENCIAL", RotationDeg = _wmAngleSlider?.Value ?? -38,
                Opacity = (byte)Math.Clamp((int)(_wmOpacitySlider?.Value ?? 75), 10, 255), FontSize = _wmSizeSlider?.Value ?? 48,
                HexColor = _wmHexColor, ImageBytes = _watermarkImageBytes
            };
            string outPath = ResolveOutPath("_watermark", ".pdf");
            await RunBusyActionAsync("Aplicando marca d'água...", () => Task.Run(() => PdfPowerTools.AddWatermark(_currentFile, outPath, opts)));
        }

        private async Task ApplySignatureAsync()
        {
            var sigPng = BuildCurrentSignaturePngBytes();
            // With no drawn strokes and no loaded image there is nothing to stamp, so the method
            // reports an error and returns before choosing an output path.
            if (sigPng == null || sigPng.Length == 0) { SetStatus("Desenhe sua assinatura no quadro branco ou carregue um PNG primeiro.", true); return; }
            // -1 stands for every page when the checkbox is ticked. Otherwise it is the zero-based
            // page on screen.
            int targetPage = _sigAllPagesCheck?.IsChecked == true ? -1 : _currentPageIndex;
            string caption = _sigCaptionBox?.Text?.Trim() ?? string.Empty;

            string outPath = ResolveOutPath("_signed", ".pdf");
            // The placement fractions and width are passed as stored. They describe the box's
            // top-left corner and width relative to the page.
            await RunBusyActionAsync("Assinando PDF...", () => Task.Run(() => PdfPowerTools.SignPdf(_currentFile, outPath, sigPng, targetPage, _sigNormX, _sigNormY, _sigNormWidth, caption)));
        }

        private async Task ApplyRedactionAsync()
        {
            if (_redactions.Count == 0) { SetStatus("Arraste pelo menos uma caixa de censura sobre a pré-visualização.", true); return; }
            string outPath = ResolveOutPath("_redacted", ".pdf");
            // Copies the list, so the backend works on its own collection rather than the one the
            // undo and clear buttons modify.
            var snapshot = new List<PdfRedactionRect>(_redactions);
            // RedactPdfAsync already returns a task, so no Task.Run wrapper is used.
            await RunBusyActionAsync("Aplicando censura permanente...", () => PdfPowerTools.RedactPdfAsync(_currentFile, outPath, snapshot));
        }

        private async Task ApplyCropMarginsAsync()
        {
            // Each side is parsed on its own. A blank or invalid box becomes a 0 margin for that
            // side. The fields start at 24.
            double.TryParse(_cropTopBox?.Text.Trim(), out double cTop); double.TryParse(_cropBottomBox?.Text.Trim(), out double cBot);
            double.TryParse(_cropLeftBox?.Text.Trim(), out double cLeft); double.TryParse(_cropRightBox?.Text.Trim(), out double cRight);
            string outPath = ResolveOutPath("_cropped", ".pdf");
            await RunBusyActionAsync("Recortando margens...", () => Task.Run(() => PdfPowerTools.CropPdfMargins(_currentFile, outPath, cLeft, cTop, cRight, cBot)));
        }

        private async Task ApplyRotateAsync(int degrees, string scope)
        {
            string outPath = ResolveOutPath("_rotated", ".pdf");
            await RunBusyActionAsync($"Girando páginas ({degrees}°)...", () => Task.Run(() => PdfPowerTools.RotatePdf(_currentFile, outPath, degrees, scope)));
        }

        private async Task ApplyProtectAsync()
        {
            string userPwd = _protectUserPwd?.Password ?? string.Empty;
            string ownerPwd = _protectOwnerPwd?.Password ?? string.Empty;
            // Proceeds if either password is set. Only when both are empty does it stop with an
            // error.
            if (string.IsNullOrEmpty(userPwd) && string.IsNullOrEmpty(ownerPwd)) { SetStatus("Digite uma senha de abertura para proteger o PDF.", true); return; }

            bool allowPrint = _allowPrintCheck?.IsChecked == true;
            bool allowCopy = _allowCopyCheck?.IsChecked == true;
            string outPath = ResolveOutPath("_protected", ".pdf");
            await RunBusyActionAsync("Criptografando PDF...", () => Task.Run(() => PdfPowerTools.ProtectPdf(_currentFile, outPath, userPwd, ownerPwd, allowPrint, allowCopy)));
        }

        private async Task ApplyUnlockAsync()
        {
            // An empty password is passed to the backend as is. Whether that succeeds depends on
            // UnlockPdf.
            string pwd = _unlockPwdBox?.Password ?? string.Empty;
            string outPath = ResolveOutPath("_unlocked", ".pdf");
            await RunBusyActionAsync("Removendo senha do PDF...", () => Task.Run(() => PdfPowerTools.UnlockPdf(_currentFile, outPath, pwd)));
        }

        private async Task RunOcrAsync(string targetExt)
        {
            // Index 1 selects CleanScanSelectable, index 2 VectorReconstruct, and anything else
            // SelectableOverlay.
            var mode = (_ocrModeCombo?.SelectedIndex ?? 0) switch { 1 => PdfOcrMode.CleanScanSelectable, 2 => PdfOcrMode.VectorReconstruct, _ => PdfOcrMode.SelectableOverlay };
            // PDF output gets a suffix per mode; .docx and .txt always get "_ocr_text". For
            // example, mode 2 with ".pdf" gives "_ocr_vector".
            string suffix = targetExt == ".pdf" ? (mode == PdfOcrMode.CleanScanSelectable ? "_ocr_clean" : mode == PdfOcrMode.VectorReconstruct ? "_ocr_vector" : "_ocr") : "_ocr_text";
            string outPath = ResolveOutPath(suffix, targetExt);
            await RunBusyActionAsync("Executando OCR offline (" + targetExt + ")...", () => PdfPowerTools.OcrPdfAsync(_currentFile, outPath, targetExt, mode));
        }

        private async Task RunPdfAAsync()
        {
            string outPath = ResolveOutPath("_pdfa", ".pdf");
            // "2B" is the conformance level requested from the backend, which matches the text in
            // the busy message.
            await RunBusyActionAsync("Convertendo para PDF/A-2B (ISO 19005)...", () => PdfPowerTools.ConvertToPdfAAsync(_currentFile, outPath, "2B"));
        }

        /// <summary>
        /// Splitting writes several files into the output directory, so this method builds its own
        /// result. Success means at least one file was produced. The size is the sum of outputs
        /// that exist, and OutputPath is the first output, which is what "Abrir Pasta" reveals.
        /// </summary>
        private async Task RunAutoSplitAsync()
        {
            var settings = ConversionManager.Instance.Settings;
            string dir = ImageConverter.ResolveOutputDir(_currentFile, settings);
            // The original size is 0 if the source disappeared, so building the result never
            // throws here.
            long origSize = File.Exists(_currentFile) ? new FileInfo(_currentFile).Length : 0;
            await RunBusyActionAsync("Auto-dividindo PDF por QR Code e páginas em branco...", async () =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var outputs = await PdfPowerTools.AutoSplitPdfByBlankOrQrAsync(_currentFile, dir, true, true);
                sw.Stop(); long outSize = outputs.Where(File.Exists).Sum(p => new FileInfo(p).Length);
                string first = outputs.FirstOrDefault() ?? string.Empty;
                // BatchCount is the number of documents produced. The message names only the
                // folder, not each file.
                return new ConversionResult { Success = outputs.Count > 0, SourcePath = _currentFile, OutputPath = first, OriginalSizeBytes = origSize, OutputSizeBytes = outSize, Duration = sw.Elapsed, BatchCount = outputs.Count, Message = outputs.Count > 0 ? $"Auto-Split gerou {outputs.Count} documento(s) em {Path.GetFileName(dir)}." : "Nenhuma página gerada no Auto-Split." };
            });
        }

        /// <summary>
        /// Extracted images go into the resolved output directory, named from the source's base
        /// name. The overwrite setting is passed through to the backend.
        /// </summary>
        private async Task RunExtractImagesAsync()
        {
            var settings = ConversionManager.Instance.Settings;
            string dir = ImageConverter.ResolveOutputDir(_currentFile, settings);
            string baseName = Path.GetFileNameWithoutExtension(_currentFile);
            await RunBusyActionAsync("Extraindo imagens embutidas...", () => Task.Run(() => PdfPowerTools.ExtractEmbeddedImages(_currentFile, dir, baseName, settings.OverwriteExisting)));
        }

        private async Task RunRepairAsync(bool flatten)
        {
            string outPath = ResolveOutPath(flatten ? "_flattened" : "_repaired", ".pdf");
            await RunBusyActionAsync(flatten ? "Achatando páginas..." : "Reparando estrutura PDF...", () => PdfPowerTools.RepairAndFlattenPdfAsync(_currentFile, outPath, flatten));
        }

        private async Task RunCompareAsync()
        {
            // If the second-file dialog is cancelled, nothing runs and the window stays enabled.
            var dlg = new OpenFileDialog { Title = "Selecionar Segundo PDF para Comparar", Filter = "Documentos PDF|*.pdf" };
            if (dlg.ShowDialog() != true) return;
            string outPath = ResolveOutPath("_diff_report", ".pdf");
            await RunBusyActionAsync("Comparando documentos PDF...", () => PdfPowerTools.ComparePdfsAsync(_currentFile, dlg.FileName, outPath));
        }

        /// <summary>
        /// Disables the whole window for the full await, so no second operation, page change or
        /// overlay edit can start meanwhile. Each result is reported to ConversionManager. A
        /// success stores the output path and shows the folder button, and a failure shows its
        /// message in red. The finally block re-enables the window even when the work throws.
        /// </summary>
        private async Task RunBusyActionAsync(string busyMsg, Func<Task<ConversionResult>> work)
        {
            IsEnabled = false; SetStatus(busyMsg);
            try
            {
                var r = await work();
                ConversionManager.Instance.ReportExternalResult(r);
                if (r.Success)
                {
                    _lastOutputPath = r.OutputPath;
                    // A successful result with an empty OutputPath hides the folder button again,
                    // instead of leaving the previous output available.
                    _openLastOutputBtn.Visibility = string.IsNullOrEmpty(_lastOutputPath) ? Visibility.Collapsed : Visibility.Visible;
                    SetStatus(r.Message, false, true);
                }
                else SetStatus(r.Message, true);
            }
            catch (Exception ex) { SetStatus("Erro: " + ex.Message, true); }
            finally { IsEnabled = true; }
        }

        /// <summary>
        /// Builds the output name from the source's base name plus a suffix, in the output
        /// directory resolved from settings. For example, "report.pdf" with "_signed" asks for
        /// "report_signed.pdf" in that directory. GetUniqueFilePath handles existing files
        /// according to OverwriteExisting.
        /// </summary>
        private string ResolveOutPath(string suffix, string ext)
        {
            var cfg = ConversionManager.Instance.Settings;
            string dir = ImageConverter.ResolveOutputDir(_currentFile, cfg);
            string baseName = Path.GetFileNameWithoutExtension(_currentFile);
            return ImageConverter.GetUniqueFilePath(dir, baseName + suffix, ext, cfg.OverwriteExisting);
        }

        private void UpdateRedactCountLabel()
        {
            if (_redactCountLabel != null) _redactCountLabel.Text = $"{_redactions.Count} caixa(s) marcada(s)";
        }

        /// <summary>
        /// An error colour takes precedence over the success colour. With neither flag set, the
        /// neutral secondary text colour is used.
        /// </summary>
        private void SetStatus(string text, bool isError = false, bool isSuccess = false)
        {
            _statusLabel.Text = text;
            _statusLabel.Foreground = isError ? DangerBrush : isSuccess ? SuccessBrush : ToolWindowShared.TextSecondary;
        }
        #endregion

        #region UI Factories
        private static Border WrapCard(UIElement child) => new Border {
            Background = ToolWindowShared.CardBg, BorderBrush = ToolWindowShared.BorderSubtle, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 12), Child = child
        };

        private static TextBlock CreateCardHeading(string text) => new TextBlock { Text = text, Foreground = ToolWindowShared.TextPrimary, FontSize = 14, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) };

        private static Button CreateAccentButton(string text, RoutedEventHandler onClick) => ToolWindowShared.CreateStyledButton(text, AccentBrush, Brushes.White, onClick, new Thickness(16, 10, 16, 10));

        private static PasswordBox CreateDarkPasswordBox() => new PasswordBox {
            Background = ToolWindowShared.InputBg, Foreground = ToolWindowShared.TextPrimary, CaretBrush = ToolWindowShared.TextPrimary,
            BorderBrush = ToolWindowShared.BorderSubtle, BorderThickness = new Thickness(1), Padding = new Thickness(10, 7, 10, 7), FontSize = 13
        };

        /// <summary>
        /// The selected index is clamped into range. For example, three items with a requested
        /// index of 7 selects index 2. An empty list leaves nothing selected.
        /// </summary>
        private static ComboBox CreateDarkComboBox(IEnumerable<string> items, int selectedIndex)
        {
            var cb = new ComboBox {
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                BorderBrush = ToolWindowShared.BorderSubtle, BorderThickness = new Thickness(1), Padding = new Thickness(8, 6, 8, 6), FontSize = 12.5
            };
            foreach (var item in items) cb.Items.Add(item);
            if (cb.Items.Count > 0) cb.SelectedIndex = Math.Clamp(selectedIndex, 0, cb.Items.Count - 1);
            return cb;
        }

        /// <summary>
        /// Replaces the default TabItem chrome with a rounded Border named TabPill that hosts the
        /// Header. When a tab is selected, a trigger colours TabPill by name with the accent and
        /// sets the TabItem's foreground to white.
        /// </summary>
        private static Style BuildDarkTabItemStyle()
        {
            var style = new Style(typeof(TabItem));
            style.Setters.Add(new Setter(Control.ForegroundProperty, ToolWindowShared.TextSecondary));
            style.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
            style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            style.Setters.Add(new Setter(Control.CursorProperty, Cursors.Hand));
            var pillFactory = new FrameworkElementFactory(typeof(Border));
            pillFactory.Name = "TabPill";
            pillFactory.SetValue(Border.BackgroundProperty, ToolWindowShared.CardBg);
            pillFactory.SetValue(Border.BorderBrushProperty, ToolWindowShared.BorderSubtle);
            pillFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            pillFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            pillFactory.SetValue(Border.PaddingProperty, new Thickness(10, 6, 10, 6));
            pillFactory.SetValue(Border.MarginProperty, new Thickness(0, 0, 5, 5));
            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            // ContentSource "Header" binds this presenter to the tab's Header, not to its Content,
            // so only the label appears in the pill.
            contentPresenter.SetValue(ContentPresenter.ContentSourceProperty, "Header");
            contentPresenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            pillFactory.AppendChild(contentPresenter);
            var template = new ControlTemplate(typeof(TabItem)) { VisualTree = pillFactory };
            var selectedTrigger = new Trigger { Property = TabItem.IsSelectedProperty, Value = true };
            selectedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, AccentBrush, "TabPill"));
            selectedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, AccentBrush, "TabPill"));
            selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            template.Triggers.Add(selectedTrigger);
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            return style;
        }

        /// <summary>
        /// Creates one labelled margin field with a default of 24. The out parameter hands the new
        /// TextBox to the field the caller names.
        /// </summary>
        private static UIElement CreateCropField(string label, out TextBox box)
        {
            var sp = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
            sp.Children.Add(ToolWindowShared.CreateSectionLabel(label, null));
            box = ToolWindowShared.CreateDarkTextBox("24");
            sp.Children.Add(box);
            return sp;
        }
        #endregion

        #region Private Fields
        /// <summary>
        /// These are assigned while the tab builders run inside the constructor, so they are set
        /// once construction finishes. The ?. checks in the handlers follow their nullable
        /// declarations.
        /// </summary>
        private TextBox? _pnFormatBox, _pnStartBox, _pnFontSizeBox;
        private ComboBox? _pnPosCombo, _pnColorCombo;
        private TextBox? _wmTextBox;
        private Slider? _wmAngleSlider, _wmOpacitySlider, _wmSizeSlider;
        private TextBlock? _wmImageStatus;
        private byte[]? _watermarkImageBytes;
        /// <summary>
        /// The starting watermark colour. It is also the swatch shown as selected when the tab is
        /// built.
        /// </summary>
        private string _wmHexColor = "#0EA5E9";
        private TextBox? _cropTopBox, _cropBottomBox, _cropLeftBox, _cropRightBox;
        private PasswordBox? _protectUserPwd, _protectOwnerPwd, _unlockPwdBox;
        private CheckBox? _allowPrintCheck, _allowCopyCheck;
        private ComboBox? _ocrModeCombo;
        /// <summary>
        /// One pad stroke: its points in ink-pad coordinates, plus the colour and width fixed when
        /// the stroke started. BuildCurrentSignaturePngBytes scales all of these.
        /// </summary>
        private sealed class SigStroke { public List<Point> Points { get; } = new(); public SkiaSharp.SKColor Color { get; init; } public float Width { get; init; } = 3.2f; }
        #endregion
    }
}
