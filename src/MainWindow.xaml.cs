using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TaldeBex.Models;
using TaldeBex.Services;
using TaldeBex.UI;
using TaldeBex.UI.Tools;
using LicenseManager = TaldeBex.Services.LicenseManager;

namespace TaldeBex;

public partial class MainWindow : Window
{
    /// <summary>
    /// The radial overlay is created once at startup and reused for every gesture. It stays null if
    /// creating it fails, so every use goes through ?. .
    /// </summary>
    private RadialOverlayWindow? _overlayWindow;
    /// <summary>
    /// The global mouse and keyboard hook. It is null when its setup in
    /// InitializeBackgroundServices failed, which is why every settings handler checks it before
    /// pushing new values.
    /// </summary>
    private HotkeyAndDragHook? _dragHook;
    /// <summary>
    /// Set in InitializeBackgroundServices and cleared by ShutdownServices after disposal, so later
    /// balloon calls through ?. do nothing.
    /// </summary>
    private TrayIcon? _trayIcon;
    /// <summary>
    /// A session-only list bound to HistoryList. OnResultRecorded inserts at index 0, so the newest
    /// result is always on top.
    /// </summary>
    private readonly ObservableCollection<ConversionResult> _history = new();

    /// <summary>
    /// The single recorder window. Its Closed handler resets this field to null, so the next
    /// request creates a fresh window instead of toggling a closed one.
    /// </summary>
    private ScreenRecorderWindow? _recorderWindow;

    // Estado da navegação da Área de Transferência Unificada para conversão 1-Clique Múltiplo
    private string[]? _currentLocalFiles;
    /// <summary>
    /// _currentLocalFiles holds the files the live wheel acts on and is null whenever the wheel is
    /// hidden. This flag records whether that wheel shows tool slices (true) or format conversions
    /// (false).
    /// </summary>
    private bool _isLocalToolMode;
    /// <summary>
    /// Set only by ExitApplication, so OnMainWindowClosing skips the hide-to-tray branch and really
    /// shuts down.
    /// </summary>
    private bool _isExiting;
    private bool _userRequestedClose; // Distingue botão Fechar/Alt+F4 do menu da bandeja e do shutdown do Windows.
    private bool _trayHintShown; // Balão "oculta na bandeja" mostrado uma única vez por execução.

    /// <summary>
    /// Identifies which of the six content views SwitchMainView makes visible. Orbital also falls
    /// to the default heading in that method's switch.
    /// </summary>
    private enum MainViewTab { Orbital, Hub, Customize, Capture, License, Settings }

    /// <summary>
    /// Describes one catalog card. The positional values drive filtering, the file dialog and the
    /// slice sent to ConversionManager. The access properties below are mutable and are rewritten
    /// by ApplyToolAccess on every catalog refresh. Id keeps cards distinct even when several of
    /// them share a SliceId.
    /// </summary>
    public sealed record ToolCatalogItem(
        string Id,
        string Title,
        string Description,
        string Category,
        string CategoryShort,
        string SliceId,
        SliceType SliceType,
        string TargetExtension,
        bool OpensDialog,
        bool CombinesMultipleFiles,
        bool Multiselect,
        string FileFilter,
        Geometry IconGeometry,
        Brush BadgeBackground,
        string ActionHint)
    {
        /// <summary>
        /// Builds a new WheelSlice on each read, with the title upper-cased as the label, so
        /// callers never share a cached slice. SliceId, not Id, becomes the slice Id, which is why
        /// the three compress cards all map to the action id "compress".
        /// </summary>
        public WheelSlice Slice => new()
        {
            Id = SliceId,
            Label = Title.ToUpperInvariant(),
            ActionDescription = Description,
            TargetExtension = TargetExtension,
            Type = SliceType,
            OpensDialog = OpensDialog,
            CombinesMultipleFiles = CombinesMultipleFiles
        };

        // ── Catálogo 1-Clique Monetizado ───────────────────────
        public string AccessText { get; set; } = "";
        /// <summary>
        /// The badge text and colours, the lock icon and the card opacity are filled in by
        /// ApplyToolAccess. The defaults keep the badge collapsed and transparent until that runs.
        /// </summary>
        public Brush AccessBackground { get; set; } = Brushes.Transparent;
        public Brush AccessForeground { get; set; } = Brushes.Transparent;
        public Brush AccessBorder { get; set; } = Brushes.Transparent;
        public Visibility AccessVisibility { get; set; } = Visibility.Collapsed;
        public Visibility LockVisibility { get; set; } = Visibility.Collapsed;
        public double CardOpacity { get; set; } = 1.0;
    }

    /// <summary>
    /// Frozen badge palettes for the three states ApplyToolAccess can show: a free tool, a Pro tool
    /// with trials left, and a Pro tool whose trials are used up.
    /// </summary>
    private static readonly Brush FreeBadgeBg = FrozenBrush(236, 253, 245);
    private static readonly Brush FreeBadgeFg = FrozenBrush(4, 120, 87);
    private static readonly Brush FreeBadgeBorder = FrozenBrush(167, 243, 208);
    private static readonly Brush TrialBadgeBg = FrozenBrush(255, 251, 235);
    private static readonly Brush TrialBadgeFg = FrozenBrush(180, 83, 9);
    private static readonly Brush TrialBadgeBorder = FrozenBrush(253, 230, 138);
    private static readonly Brush LockedBadgeBg = FrozenBrush(241, 245, 249);
    private static readonly Brush LockedBadgeFg = FrozenBrush(100, 116, 139);
    private static readonly Brush LockedBadgeBorder = FrozenBrush(203, 213, 225);

    /// <summary>
    /// Freezing makes the brush immutable, which lets one static instance be shared by every card
    /// and read from any thread.
    /// </summary>
    private static SolidColorBrush FrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// A card's access lookup key is its slice id, so cards that share a slice id are looked up
    /// with the same key.
    /// </summary>
    private static string AccessIdFor(ToolCatalogItem item)
    {
        return item.SliceId;
    }

    /// <summary>
    /// Rewrites a card's badge from LicenseManager's answer. Unlocked tools hide the badge, non-Pro
    /// tools show a free badge, and Pro tools show either the remaining trial count or a dimmed
    /// used-up state. The lock and opacity are reset first, so a card that was locked earlier does
    /// not keep the lock after its access changes.
    /// </summary>
    private static void ApplyToolAccess(ToolCatalogItem item)
    {
        ToolAccessInfo info = LicenseManager.Instance.GetToolAccess(AccessIdFor(item));
        item.LockVisibility = Visibility.Collapsed;
        item.CardOpacity = 1.0;

        if (info.Unlocked)
        {
            // A informação de cota diária vive no cabeçalho/licença — cards
            // comerciais não poluem a experiência com contadores dinâmicos.
            item.AccessVisibility = Visibility.Collapsed;
            return;
        }

        item.AccessVisibility = Visibility.Visible;
        // Reaching this point means the tool is not unlocked. A non-Pro tool in that state only
        // gets the green free badge, with no lock.
        if (!info.IsProTool)
        {
            item.AccessText = "Grátis";
            item.AccessBackground = FreeBadgeBg;
            item.AccessForeground = FreeBadgeFg;
            item.AccessBorder = FreeBadgeBorder;
        }
        else if (info.Remaining > 0)
        {
            // Example: Remaining 1 and Limit 2 produce "Pro · 1/2 testes hoje" in the amber
            // palette, with the lock icon shown.
            item.AccessText = $"Pro · {info.Remaining}/{info.Limit} testes hoje";
            item.AccessBackground = TrialBadgeBg;
            item.AccessForeground = TrialBadgeFg;
            item.AccessBorder = TrialBadgeBorder;
            item.LockVisibility = Visibility.Visible;
        }
        else
        {
            // Remaining is zero or less here. The card keeps its lock and drops to 0.72 opacity,
            // so used-up Pro tools stand apart from usable ones.
            item.AccessText = "Pro · testes de hoje usados";
            item.AccessBackground = LockedBadgeBg;
            item.AccessForeground = LockedBadgeFg;
            item.AccessBorder = LockedBadgeBorder;
            item.LockVisibility = Visibility.Visible;
            item.CardOpacity = 0.72;
        }
    }

    /// <summary>
    /// Filled by InitializeToolCatalog. RefreshHubCatalogFilter filters it into a new list for
    /// display, and RefreshLicenseUi checks Count before re-filtering.
    /// </summary>
    private readonly List<ToolCatalogItem> _catalog = new();
    /// <summary>
    /// "Todas" is the sentinel for no category filter. Any other value must equal a
    /// ToolCatalogItem.Category string exactly to match.
    /// </summary>
    private string _activeHubCategory = "Todas";

    // Estado da customização de Órbitas
    private bool _customToolMode;
    /// <summary>
    /// _customToolMode chooses which wheel the customizer edits: the tool wheel when true, the
    /// format wheel when false. _loadingSettings is raised while LoadSettingsIntoUi fills the
    /// controls, so their change handlers do not write half-loaded values back and save them.
    /// </summary>
    private bool _loadingSettings;

    /// <summary>
    /// The catalog is built before RefreshLicenseUi so that its hub refresh has cards to badge.
    /// Settings are shown in the UI before the background services start from the same values. The
    /// Closing and KeyDown handlers are attached last.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        WindowWorkArea.KeepMaximizedInsideWorkArea(this);
        Icon = BrandAssets.CreateWpfLogoImage(64);
        BrandLogoImg.Source = BrandAssets.CreateWpfLogoImage(64);
        HistoryList.ItemsSource = _history;

        // ShutdownServices removes these subscriptions again. Without that, the singletons would
        // keep this window reachable through their event lists.
        ConversionManager.Instance.ResultRecorded += OnResultRecorded;
        LicenseManager.Instance.LicenseChanged += OnLicenseChanged;
        LiveWheelControl.SliceClicked += OnLiveSliceClicked;
        StateChanged += OnWindowStateChanged;
        // The native handle exists only after SourceInitialized. The WndProc hook that flags
        // system-menu closes is therefore attached here rather than directly in the constructor.
        SourceInitialized += (_, _) =>
        {
            var source = System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            source?.AddHook(WndProc);
        };
        InitializeToolCatalog();
        InitializeCustomizerUi();
        LoadSettingsIntoUi();
        RefreshLicenseUi();
        InitializeBackgroundServices();
        Closing += OnMainWindowClosing;
        KeyDown += OnWindowKeyDown;
    }

    /// <summary>
    /// Resets the outer padding to zero whatever the new window state is.
    /// </summary>
    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        OuterRootBorder.Padding = new Thickness(0);
    }

    private void OnMinimizeWindowClicked(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Toggles between maximized and normal. Only Maximized maps to Normal, so a window in any
    /// other state becomes maximized.
    /// </summary>
    private void OnMaximizeWindowClicked(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    // Botão Fechar e Alt+F4 são intenções explícitas — vão para a bandeja.
    private void OnCloseWindowClicked(object sender, RoutedEventArgs e)
    {
        // The flag must be set before Close, so that OnMainWindowClosing sees it and can hide to
        // the tray instead of quitting.
        _userRequestedClose = true;
        Close();
    }

    // ====================================================================
    // MARKETING (6 ABAS)
    // ====================================================================

    private void OnNavOrbitalClicked(object sender, RoutedEventArgs e) => SwitchMainView(MainViewTab.Orbital);
    /// <summary>
    /// Each sidebar button only selects its tab. SwitchMainView does all the visibility, style and
    /// header work.
    /// </summary>
    private void OnNavHubClicked(object sender, RoutedEventArgs e) => SwitchMainView(MainViewTab.Hub);
    private void OnNavCustomizeClicked(object sender, RoutedEventArgs e) => SwitchMainView(MainViewTab.Customize);
    private void OnNavCaptureClicked(object sender, RoutedEventArgs e) => SwitchMainView(MainViewTab.Capture);
    private void OnNavLicenseClicked(object sender, RoutedEventArgs e) => SwitchMainView(MainViewTab.License);
    private void OnNavSettingsClicked(object sender, RoutedEventArgs e) => SwitchMainView(MainViewTab.Settings);

    /// <summary>
    /// Shows exactly one view, gives its sidebar button the active style and rewrites the header
    /// text. The Customize and License views are also refreshed on entry, because their contents
    /// depend on settings and licence state that may have changed while they were hidden.
    /// </summary>
    private void SwitchMainView(MainViewTab tab)
    {
        OrbitalView.Visibility = tab == MainViewTab.Orbital ? Visibility.Visible : Visibility.Collapsed;
        HubView.Visibility = tab == MainViewTab.Hub ? Visibility.Visible : Visibility.Collapsed;
        CustomizerView.Visibility = tab == MainViewTab.Customize ? Visibility.Visible : Visibility.Collapsed;
        CaptureView.Visibility = tab == MainViewTab.Capture ? Visibility.Visible : Visibility.Collapsed;
        LicenseView.Visibility = tab == MainViewTab.License ? Visibility.Visible : Visibility.Collapsed;
        SettingsView.Visibility = tab == MainViewTab.Settings ? Visibility.Visible : Visibility.Collapsed;

        // Button styles change only when both resources resolve, so a missing style leaves every
        // button as it was rather than mixing styles.
        if (TryFindResource("SidebarNavButtonActive") is Style activeStyle &&
            TryFindResource("SidebarNavButton") is Style inactiveStyle)
        {
            NavOrbitalBtn.Style = tab == MainViewTab.Orbital ? activeStyle : inactiveStyle;
            NavHubBtn.Style = tab == MainViewTab.Hub ? activeStyle : inactiveStyle;
            NavCustomizeBtn.Style = tab == MainViewTab.Customize ? activeStyle : inactiveStyle;
            NavCaptureBtn.Style = tab == MainViewTab.Capture ? activeStyle : inactiveStyle;
            NavLicenseBtn.Style = tab == MainViewTab.License ? activeStyle : inactiveStyle;
            NavSettingsBtn.Style = tab == MainViewTab.Settings ? activeStyle : inactiveStyle;
        }

        (string title, string subtitle) = tab switch
        {
            MainViewTab.Hub => ("Central de Ferramentas", "Mais de 40 módulos offline para PDF, Office, imagem, áudio e vídeo"),
            MainViewTab.Customize => ("Órbita personalizável", "Defina os atalhos prioritários exibidos ao segurar Shift ou Alt+Shift"),
            MainViewTab.Capture => ("Captura, Gravador & OCR de Tela", "Screenshot com anotação, gravação MP4/GIF e extração rápida de texto"),
            MainViewTab.License => ("Licenciamento Comercial & Planos", "Ativação XXXX-XXXX-XXXX para uso individual e pacotes empresariais 25 / 50 / 100"),
            MainViewTab.Settings => ("Configurações do Sistema", "Teclas de atalho, qualidade de exportação, pasta padrão e integração Windows"),
            _ => ("Órbita Docs", "Suíte corporativa de documentos, PDF e mídia · 100% local e privada")
        };

        // Any tab without its own entry in the switch above, including Orbital, gets the default
        // product heading from the discard arm.
        HeaderTitleText.Text = title;
        HeaderSubtitleText.Text = subtitle;

        if (tab == MainViewTab.Customize)
        {
            RefreshCustomizerView();
        }
        else if (tab == MainViewTab.License)
        {
            RefreshLicenseUi();
        }
    }

    // ====================================================================
    // SERVIÇOS DE FUNDO & INTEGRAÇÃO UNIVERSAL
    // ====================================================================

    private void InitializeBackgroundServices()
    {
        // The tray and hook start from the persisted settings. Later changes reach them through
        // SetGesturesEnabled and the settings handlers.
        UserSettings settings = ConversionManager.Instance.Settings;

        // A) Tray Icon com atalhos de captura e gesto global pausável
        _trayIcon = new TrayIcon(settings.GesturesEnabled);
        _trayIcon.OpenRequested += BringToFront;
        // These tray actions are re-posted with Dispatcher.BeginInvoke, so their handlers run on
        // the UI thread whichever thread raised the event.
        _trayIcon.CaptureScreenRequested += () => Dispatcher.BeginInvoke(OpenScreenCaptureInteractive);
        _trayIcon.RecordScreenRequested += () => Dispatcher.BeginInvoke(ToggleOrOpenScreenRecorder);
        _trayIcon.OcrScreenRequested += () => Dispatcher.BeginInvoke(OpenScreenOcrSniper);
        _trayIcon.ColorPickerRequested += () => Dispatcher.BeginInvoke(OpenColorPickerOverlay);
        _trayIcon.SmartClipboardRequested += () => Dispatcher.BeginInvoke(() => HandleSmartClipboardAsync());
        // Opening the customizer from the tray first restores the window and then switches to the
        // Customize view, which also redraws it.
        _trayIcon.CustomizeWheelRequested += () => Dispatcher.BeginInvoke(() =>
        {
            BringToFront();
            SwitchMainView(MainViewTab.Customize);
        });
        _trayIcon.ExitRequested += ExitApplication;
        // Toggling gestures from the tray goes through SetGesturesEnabled, so the hook, the
        // settings checkbox, the status dot and the saved file stay in step.
        _trayIcon.GesturesToggled += enabled => Dispatcher.BeginInvoke(() => SetGesturesEnabled(enabled));

        // B) Pré-instanciação da janela radial de gestos (Zero lag)
        try
        {
            // Created before the hook starts, so hook events posted later find the overlay already
            // assigned.
            _overlayWindow = new RadialOverlayWindow();

            // C) Hook global de drag & mouse com separação de format/tool mode
            _dragHook = new HotkeyAndDragHook
            {
                Enabled = settings.GesturesEnabled,
                FormatTrigger = settings.FormatModifier,
                ToolTrigger = settings.ToolModifier,
                GlobalHotkeysEnabled = settings.EnableGlobalHotkeys,
                PrintHotkey = settings.PrintHotkey,
                RecordHotkey = settings.RecordHotkey,
                OcrScreenHotkey = settings.OcrScreenHotkey,
                ClipboardActionHotkey = settings.ClipboardActionHotkey
            };

            // Hook events carry screen positions and are forwarded to the overlay on the UI
            // thread. The last argument passes the negated drag flag, so a trigger that is not a
            // drag is handed over as true.
            _dragHook.DragTriggered += (pos, toolMode, isDrag) =>
            {
                Dispatcher.BeginInvoke(() => _overlayWindow?.ShowAtCursor(pos, null, toolMode, !isDrag));
            };

            _dragHook.DragMouseMoved += pos =>
            {
                Dispatcher.BeginInvoke(() => _overlayWindow?.TrackDragCursor(pos));
            };

            // Lets the hook flip an open overlay between format and tool slices while the gesture
            // is still in progress.
            _dragHook.WheelModeSwitchRequested += toolMode =>
            {
                Dispatcher.BeginInvoke(() => _overlayWindow?.SwitchMode(toolMode));
            };

            _dragHook.DragEnded += pos =>
            {
                Dispatcher.BeginInvoke(() => _overlayWindow?.HideAfterDragEnd(pos));
            };

            _dragHook.GlobalMouseDown += pos =>
            {
                Dispatcher.BeginInvoke(() => _overlayWindow?.HandleGlobalMouseDown(pos));
            };

            // Escape dismisses the overlay only when it is actually visible. At any other time an
            // Escape from the hook has no effect here.
            _dragHook.EscapePressed += () =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (_overlayWindow?.IsVisible == true)
                    {
                        _overlayWindow.Dismiss();
                    }
                });
            };

            _dragHook.ScreenCaptureRequested += () => Dispatcher.BeginInvoke(OpenScreenCaptureInteractive);
            _dragHook.ScreenRecordRequested += () => Dispatcher.BeginInvoke(ToggleOrOpenScreenRecorder);
            _dragHook.ScreenOcrRequested += () => Dispatcher.BeginInvoke(OpenScreenOcrSniper);
            _dragHook.ClipboardActionRequested += () => Dispatcher.BeginInvoke(() => HandleSmartClipboardAsync());

            // Start runs after every handler is attached, so events raised from the moment the
            // hook starts already have subscribers.
            _dragHook.Start();
        }
        catch (System.Exception)
        {
        }

        // Runs whether or not the hook started, so the status dot and text reflect the saved
        // gesture setting.
        UpdateGestureStatus(settings.GesturesEnabled);
    }

    public void StartHidden()
    {
    }

    /// <summary>
    /// Shows the window, restores it from minimized and activates it. Switching Topmost on and then
    /// off raises it above other windows without leaving it pinned on top.
    /// </summary>
    public void BringToFront()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>
    /// Reads and clears the close flag in one step, so a stale request cannot turn a later close,
    /// such as a tray exit or a system shutdown, into a hide.
    /// </summary>
    private void OnMainWindowClosing(object? sender, CancelEventArgs e)
    {
        bool userRequested = _userRequestedClose;
        _userRequestedClose = false;

        // Fechar pelo botão ou Alt+F4 recolhe a janela e mantém o app na bandeja do sistema.
        // O menu do ícone e o desligamento do Windows encerram de fato.
        if (!_isExiting && userRequested && ConversionManager.Instance.Settings.CloseToTray)
        {
            // Cancelling keeps the window object and its services alive; Hide only removes it from
            // the screen.
            e.Cancel = true;
            Hide();

            if (!_trayHintShown)
            {
                _trayHintShown = true;
                _trayIcon?.ShowBalloon(
                    "Órbita Docs continua na bandeja",
                    "Arraste arquivos com Shift ou Alt+Shift no Explorer a qualquer momento.");
            }
            return;
        }

        // Any close that is not turned into a hide ends the whole application, so the services are
        // torn down before Application.Shutdown.
        ShutdownServices();
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Used by the tray's exit item. The flag makes OnMainWindowClosing skip the tray branch even
    /// if a user close flag is pending.
    /// </summary>
    private void ExitApplication()
    {
        _isExiting = true;
        Close();
    }

    /// <summary>
    /// Unsubscribes from the singletons, disposes the hook and the tray icon, and closes the
    /// recorder and overlay windows. The tray reference is nulled, so later ?. calls on it do
    /// nothing.
    /// </summary>
    public void ShutdownServices()
    {
        ConversionManager.Instance.ResultRecorded -= OnResultRecorded;
        LicenseManager.Instance.LicenseChanged -= OnLicenseChanged;
        _dragHook?.Dispose();
        _recorderWindow?.Close();
        _overlayWindow?.Close();
        _trayIcon?.Dispose();
        _trayIcon = null;
    }

    /// <summary>
    /// The single path for changing the gesture switch: it updates the shared settings, the hook,
    /// the checkbox, the status line and the saved file. The checkbox is set only when it differs.
    /// Because the settings already hold the new value, the OnSettingChanged call this triggers
    /// finds no difference and does not call back here.
    /// </summary>
    private void SetGesturesEnabled(bool enabled)
    {
        UserSettings settings = ConversionManager.Instance.Settings;
        settings.GesturesEnabled = enabled;

        if (_dragHook != null)
        {
            _dragHook.Enabled = enabled;
        }

        if (GesturesCheckBox.IsChecked != enabled)
        {
            GesturesCheckBox.IsChecked = enabled;
        }

        UpdateGestureStatus(enabled);
        SettingsStore.Save(settings);
    }

    private void UpdateGestureStatus(bool enabled)
    {
        // Creates a new, unfrozen brush on each call: green when gestures are on, slate grey when
        // they are paused.
        HookStatusDot.Fill = enabled
            ? new SolidColorBrush(Color.FromRgb(16, 185, 129))
            : new SolidColorBrush(Color.FromRgb(100, 116, 139));

        // Shows the format modifier's enum name, so the text follows the trigger chosen in
        // Settings each time OnTriggerKeyChanged calls this again.
        string modifier = ConversionManager.Instance.Settings.FormatModifier.ToString();
        HookStatusText.Text = enabled ? $"{modifier} + Drag Ativo no Explorer" : "Gestos pausados";
    }

    // ====================================================================
    // HISTÓRICO DE RECENTES E COMPATÍBILIDADE PREMIUM
    // ====================================================================

    private void OnResultRecorded(ConversionResult result, bool suppressToast)
    {
        // Posting to the dispatcher keeps the collection and control updates on the UI thread,
        // whichever thread raised the event.
        Dispatcher.BeginInvoke(() =>
        {
            _history.Insert(0, result);
            HistoryCountText.Text = $"({_history.Count})";
            // The licence UI is refreshed so that the daily counts and catalog badges are read
            // again after each result.
            RefreshLicenseUi();

            // A toast appears only when the caller did not suppress it, the user setting allows
            // it, and the manager reports interactive UI as enabled.
            if (!suppressToast &&
                ConversionManager.Instance.Settings.ShowToastOnComplete &&
                ConversionManager.Instance.InteractiveUiEnabled)
            {
                ToastNotification.Show(result);
            }
        });
    }

    // ====================================================================
    // CATÁLOGO OFICIAL INTERATIVO MARKETPLACE
    // ====================================================================

    private void InitializeToolCatalog()
    {
        // Clearing first means a repeated call rebuilds the list instead of duplicating cards. An
        // entry is reachable through the category pills only if its Category matches one of
        // HubCategories. Entries with an empty FileFilter skip the file dialog in
        // OnHubToolCardClicked.
        _catalog.Clear();
        _catalog.AddRange(new[]
        {
            new ToolCatalogItem("capture-print", "Capturar Print com Edição", "Selecione área ou janela na tela e abra edição, moldura, Pin ou OCR.", "Captura & Tela", "Print", "capture-print", SliceType.Tool, "", true, false, false, "", BrandAssets.IconImage, CyanBadgeBg, "Capturar tela agora →"),
            new ToolCatalogItem("record-screen", "Gravador de Tela (MP4 / GIF)", "Grave a tela cheia ou região com destaque de cliques e pausar/retomar.", "Captura & Tela", "Vídeo", "record-screen", SliceType.Tool, ".mp4", true, false, false, "", BrandAssets.IconOrbital, SlateBadgeBg, "Abrir gravador →"),
            new ToolCatalogItem("screen-ocr", "Extrair Texto da Tela (OCR)", "Capture qualquer texto de imagens, vídeos ou ERPs direto para o Clipboard.", "Captura & Tela", "OCR Tela", "screen-ocr", SliceType.Tool, "", true, false, false, "", BrandAssets.IconSparkles, CyanBadgeBg, "Capturar texto OCR →"),
            new ToolCatalogItem("color-picker", "Conta-Gotas da Tela (HEX)", "Inspecione cores com lupa 12× e copie HEX / RGB / HSL com 1 clique.", "Captura & Tela", "Cor", "color-picker", SliceType.Tool, "", true, false, false, "", BrandAssets.IconSparkles, BlueBadgeBg, "Capturar cor na tela →"),
            new ToolCatalogItem("smart-clipboard", "Colar do Clipboard (Orbital)", "Converta, remova fundo ou edite print, texto ou arquivo copiado.", "Captura & Tela", "Clipboard", "smart-clipboard", SliceType.Tool, "", true, false, false, "", BrandAssets.IconDoc, SlateBadgeBg, "Processar Clipboard →"),

            new ToolCatalogItem("merge-pdf", "Juntar PDFs (Merge)", "Combine múltiplos arquivos PDF em um único documento ordenado.", "PDF Organizar & OCR", "PDF", "merge", SliceType.Tool, ".pdf", false, true, true, "Documentos PDF|*.pdf", BrandAssets.IconPdf, CyanBadgeBg, "Selecionar 2+ PDFs →"),
            new ToolCatalogItem("split-pdf", "Dividir PDF (Split)", "Separe cada página do PDF em arquivos individuais.", "PDF Organizar & OCR", "PDF", "split", SliceType.Tool, ".pdf", false, false, false, "Documentos PDF|*.pdf", BrandAssets.IconScissors, SlateBadgeBg, "Selecionar PDF →"),
            new ToolCatalogItem("autosplit-pdf", "Auto-Dividir Scan (QR / Branco)", "Fatie lotes escaneados detectando folhas em branco ou QR Codes.", "PDF Organizar & OCR", "Scan Split", "autosplitpdf", SliceType.Tool, ".pdf", false, false, false, "Documentos PDF|*.pdf", BrandAssets.IconScissors, CyanBadgeBg, "Auto-dividir scan →"),
            new ToolCatalogItem("organize-pdf", "Organizar Páginas", "Reordene, gire, remova ou adicione páginas e imagens visualmente.", "PDF Organizar & OCR", "PDF", "organize", SliceType.Tool, ".pdf", true, true, true, "PDF e Imagens|*.pdf;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.tiff;*.tif", BrandAssets.IconOrbital, CyanBadgeBg, "Abrir estúdio visual →"),
            new ToolCatalogItem("compress-pdf", "Comprimir PDF", "Reduza o tamanho do PDF por qualidade ou meta exata em KB.", "PDF Organizar & OCR", "PDF", "compress", SliceType.Tool, ".pdf", true, false, true, "Documentos PDF|*.pdf", BrandAssets.IconPdf, BlueBadgeBg, "Ajustar compressão →"),
            new ToolCatalogItem("ocr-pdf", "OCR PDF Pesquisável", "Adicione camada selecionável alinhada sobre PDFs digitalizados.", "PDF Organizar & OCR", "OCR", "ocrpdf", SliceType.Tool, ".pdf", true, false, true, "Documentos PDF|*.pdf", BrandAssets.IconSparkles, CyanBadgeBg, "Escolher modo OCR →"),
            new ToolCatalogItem("ocr-clean-pdf", "Limpar Scan + OCR Selecionável", "Clareie fundo cinza/sombras de xerox/foto e deixe o texto selecionável.", "PDF Organizar & OCR", "Scan Pro", "ocrclean", SliceType.Tool, ".pdf", false, false, true, "Documentos PDF|*.pdf", BrandAssets.IconSparkles, SlateBadgeBg, "Limpar & aplicar OCR →"),

            new ToolCatalogItem("ocr-reconstruct-pdf", "Reconstruir Scan → PDF Vetorial", "Reconstrói PDF escaneado em documento vetorial nítido, leve e editável.", "PDF Organizar & OCR", "Reconstruir", "ocrreconstruct", SliceType.Tool, ".pdf", false, false, true, "Documentos PDF|*.pdf", BrandAssets.IconDoc, BlueBadgeBg, "Reconstruir PDF →"),
            new ToolCatalogItem("pdf-a", "PDF → PDF/A (Arquivamento ISO)", "Gere PDF/A-2b arquivável com sRGB ICC, fontes e manifesto XMP.", "PDF Organizar & OCR", "PDF/A", "pdfa", SliceType.Tool, ".pdf", false, false, true, "Documentos PDF|*.pdf", BrandAssets.IconShield, CyanBadgeBg, "Converter p/ PDF/A →"),
            new ToolCatalogItem("page-numbers", "Numerar Páginas", "Adicione numeração automática de páginas em cabeçalho ou rodapé.", "PDF Organizar & OCR", "PDF", "pagenumbers", SliceType.Tool, ".pdf", true, false, true, "Documentos PDF|*.pdf", BrandAssets.IconPdf, SlateBadgeBg, "Numerar páginas →"),
            new ToolCatalogItem("edit-pdf", "Editar PDF (Texto & Anotações)", "Edite textos existentes no PDF ou adicione textos, marca-texto, formas, setas e imagens.", "PDF Editar & Segurança", "Editar", "editpdf", SliceType.Tool, ".pdf", true, false, false, "Documentos PDF|*.pdf", BrandAssets.IconDoc, CyanBadgeBg, "Abrir editor visual →"),
            new ToolCatalogItem("watermark-pdf", "Marca d'Água PDF", "Aplique texto ou selo diagonal translúcido nas páginas.", "PDF Editar & Segurança", "PDF", "watermark", SliceType.Tool, ".pdf", true, false, true, "Documentos PDF|*.pdf", BrandAssets.IconShield, BlueBadgeBg, "Aplicar marca d'água →"),
            new ToolCatalogItem("sign-pdf", "Assinar PDF", "Insira assinatura manuscrita, carimbo ou rubrica no documento.", "PDF Editar & Segurança", "Assinar", "signpdf", SliceType.Tool, ".pdf", true, false, false, "Documentos PDF|*.pdf", BrandAssets.IconSignature, CyanBadgeBg, "Assinar documento →"),
            new ToolCatalogItem("redact-pdf", "Censurar / Cortar PDF", "Oculte dados sensíveis em definitivo ou recorte margens.", "PDF Editar & Segurança", "Segurança", "redactpdf", SliceType.Tool, ".pdf", true, false, false, "Documentos PDF|*.pdf", BrandAssets.IconScissors, SlateBadgeBg, "Censurar conteúdo →"),
            new ToolCatalogItem("protect-pdf", "Proteger / Desbloquear", "Adicione proteção por senha ou remova bloqueios de PDF.", "PDF Editar & Segurança", "Segurança", "protectpdf", SliceType.Tool, ".pdf", true, false, false, "Documentos PDF|*.pdf", BrandAssets.IconShield, BlueBadgeBg, "Configurar proteção →"),
            new ToolCatalogItem("extract-pdf-img", "Extrair Imagens do PDF", "Extraia todas as imagens embutidas em alta resolução.", "PDF Editar & Segurança", "PDF", "extractimages", SliceType.Tool, ".png", false, false, true, "Documentos PDF|*.pdf", BrandAssets.IconImage, CyanBadgeBg, "Extrair imagens →"),
            new ToolCatalogItem("compare-pdf", "Comparar PDFs", "Compare dois documentos PDF lado a lado para localizar diferenças.", "PDF Editar & Segurança", "Comparar", "comparepdf", SliceType.Tool, ".pdf", true, true, true, "Documentos PDF|*.pdf", BrandAssets.IconDoc, SlateBadgeBg, "Selecionar 2 PDFs →"),

            new ToolCatalogItem("pdf-to-docx", "PDF → Word (Fidelidade)", "Converta PDF para DOCX preservando texto, estrutura, tabelas e imagens.", "Office Alta Fidelidade", "Word", "docx", SliceType.FormatConversion, ".docx", false, false, true, "Documentos PDF|*.pdf", BrandAssets.IconDoc, CyanBadgeBg, "Converter para DOCX →"),
            new ToolCatalogItem("pdf-to-xlsx", "PDF → Excel (Multi-Abas)", "Extraia tabelas de cada página do PDF em abas XLSX.", "Office Alta Fidelidade", "Excel", "xlsx", SliceType.FormatConversion, ".xlsx", false, false, true, "Documentos PDF|*.pdf", BrandAssets.IconDoc, SlateBadgeBg, "Converter para XLSX →"),
            new ToolCatalogItem("pdf-to-pptx", "PDF → PowerPoint", "Transforme páginas do PDF em slides editáveis PPTX.", "Office Alta Fidelidade", "Slides", "pptx", SliceType.FormatConversion, ".pptx", false, false, true, "Documentos PDF|*.pdf", BrandAssets.IconDoc, BlueBadgeBg, "Converter para PPTX →"),
            new ToolCatalogItem("docx-to-pdf", "Word DOCX → PDF", "Gere PDF com fontes, tabelas, cores e imagens fiéis do DOCX.", "Office Alta Fidelidade", "PDF", "pdf", SliceType.FormatConversion, ".pdf", false, false, true, "Documentos Word|*.docx;*.doc;*.rtf", BrandAssets.IconPdf, CyanBadgeBg, "Exportar para PDF →"),
            new ToolCatalogItem("xlsx-to-pdf", "Excel XLSX → PDF (Abas)", "Exporte planilhas XLSX/ODS/CSV/JSON multi-abas para PDF tabular.", "Office Alta Fidelidade", "PDF", "pdf", SliceType.FormatConversion, ".pdf", false, false, true, "Planilhas & Dados|*.xlsx;*.xls;*.ods;*.csv;*.tsv;*.json", BrandAssets.IconPdf, SlateBadgeBg, "Exportar planilhas →"),
            new ToolCatalogItem("pptx-to-pdf", "PowerPoint → PDF", "Converta apresentações PPTX preservando formas, cores e imagens.", "Office Alta Fidelidade", "PDF", "pdf", SliceType.FormatConversion, ".pdf", false, false, true, "Apresentações|*.pptx;*.ppt", BrandAssets.IconPdf, BlueBadgeBg, "Exportar slides →"),
            new ToolCatalogItem("md-html-to-pdf", "Markdown / HTML → PDF", "Renderize arquivos Markdown, HTML ou TXT em PDF formatado.", "Office Alta Fidelidade", "PDF", "pdf", SliceType.FormatConversion, ".pdf", false, false, true, "Markdown, HTML & Texto|*.md;*.markdown;*.html;*.htm;*.txt", BrandAssets.IconDoc, CyanBadgeBg, "Renderizar PDF →"),

            new ToolCatalogItem("remove-bg", "Remover Fundo (rembg)", "Isole o objeto principal removendo o fundo com transparência PNG.", "Imagem & Design", "Design", "rembg", SliceType.Tool, ".png", false, false, true, "Imagens|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff;*.ico;*.svg", BrandAssets.IconSparkles, CyanBadgeBg, "Remover fundo →"),
            new ToolCatalogItem("image-studio", "Estúdio de Imagem", "Corte, ajustes de cor, anotações vetoriais e censura pixelada.", "Imagem & Design", "Estúdio", "edit", SliceType.Tool, ".png", true, false, false, "Imagens|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff;*.ico;*.svg", BrandAssets.IconImage, SlateBadgeBg, "Abrir estúdio →"),
            new ToolCatalogItem("add-bg", "Add BG / Moldura", "Adicione fundo colorido, gradiente ou margem enquadrada.", "Imagem & Design", "Design", "addbg", SliceType.Tool, ".png", true, false, true, "Imagens|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff;*.ico;*.svg", BrandAssets.IconImage, BlueBadgeBg, "Configurar fundo →"),
            new ToolCatalogItem("qr-code", "QR Code Studio", "Leia QR Codes existentes ou gere códigos em alta definição.", "Imagem & Design", "QR", "qrcode", SliceType.Tool, ".png", true, false, false, "Imagens|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff;*.ico;*.svg", BrandAssets.IconOrbital, CyanBadgeBg, "Abrir QR Studio →"),
            new ToolCatalogItem("compress-img", "Comprimir Imagem", "Reduza imagens para qualidade ou peso máximo exato em KB.", "Imagem & Design", "Otimizar", "compress", SliceType.Tool, ".jpg", true, false, true, "Imagens|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff;*.ico;*.svg", BrandAssets.IconImage, SlateBadgeBg, "Comprimir imagens →"),

            new ToolCatalogItem("audio-join", "Juntar Áudios (Join)", "Una várias faixas de áudio em sequência contínua.", "Áudio & Vídeo", "Áudio", "joinaudio", SliceType.Tool, ".wav", false, true, true, "Áudio|*.mp3;*.m4a;*.aac;*.wav;*.flac;*.aiff;*.aif;*.wma;*.ogg", BrandAssets.IconAudio, CyanBadgeBg, "Selecionar 2+ áudios →"),
            new ToolCatalogItem("audio-trim", "Cortar Áudio / Vídeo", "Waveform interativa, auto-corte de silêncio e velocidade.", "Áudio & Vídeo", "Corte", "trim", SliceType.Tool, "", true, false, false, "Áudio & Vídeo|*.mp3;*.m4a;*.wav;*.flac;*.aiff;*.mp4;*.mov;*.mkv;*.avi;*.wmv", BrandAssets.IconScissors, SlateBadgeBg, "Abrir estúdio waveform →"),
            new ToolCatalogItem("audio-bleep", "Censurar Áudio (Multi-Bleep)", "Marque múltiplos trechos com bip 1 kHz na pista visual.", "Áudio & Vídeo", "Áudio", "bleep", SliceType.Tool, "", true, false, false, "Áudio|*.mp3;*.m4a;*.aac;*.wav;*.flac;*.aiff;*.aif;*.wma;*.ogg", BrandAssets.IconAudio, BlueBadgeBg, "Abrir pista de Bleeps →"),
            new ToolCatalogItem("audio-channels", "Canais de Áudio (Mono / L&R)", "Converta Mono/Estéreo com ganhos L/R independentes e preview.", "Áudio & Vídeo", "Canais", "channels_studio", SliceType.Tool, ".wav", true, false, false, "Áudio|*.mp3;*.m4a;*.aac;*.wav;*.flac;*.aiff;*.aif;*.wma;*.ogg", BrandAssets.IconAudio, CyanBadgeBg, "Abrir mixer L/R →"),
            new ToolCatalogItem("audio-normalize", "Normalizar Áudio", "Nivele o volume automaticamente para -1 dBFS.", "Áudio & Vídeo", "Áudio", "normalize", SliceType.Tool, "", false, false, true, "Áudio|*.mp3;*.m4a;*.aac;*.wav;*.flac;*.aiff;*.aif;*.wma;*.ogg", BrandAssets.IconAudio, CyanBadgeBg, "Normalizar faixas →"),
            new ToolCatalogItem("video-compress", "Comprimir Vídeo", "Reduza o tamanho de vídeos mantendo qualidade 720p HD.", "Áudio & Vídeo", "Vídeo", "compress", SliceType.Tool, ".mp4", false, false, true, "Vídeo|*.mp4;*.mov;*.mkv;*.avi;*.wmv;*.webm;*.m4v", BrandAssets.IconOrbital, SlateBadgeBg, "Comprimir vídeos →"),
            new ToolCatalogItem("video-mute", "Remover Áudio (Mute)", "Exporte o vídeo silencioso removendo a trilha sonora.", "Áudio & Vídeo", "Vídeo", "mute", SliceType.Tool, ".mp4", false, false, true, "Vídeo|*.mp4;*.mov;*.mkv;*.avi;*.wmv;*.webm;*.m4v", BrandAssets.IconShield, BlueBadgeBg, "Silenciar vídeos →"),
            new ToolCatalogItem("video-gif", "Vídeo → GIF Animado", "Converta clipes de vídeo em GIF animado otimizado.", "Áudio & Vídeo", "GIF", "gif", SliceType.FormatConversion, ".gif", false, false, true, "Vídeo|*.mp4;*.mov;*.mkv;*.avi;*.wmv;*.webm;*.m4v", BrandAssets.IconSparkles, CyanBadgeBg, "Converter para GIF →"),
            new ToolCatalogItem("video-snapshot", "Capturar Quadro (HD)", "Extraia um frame nítido do vídeo em PNG de alta definição.", "Áudio & Vídeo", "Frame", "snapshot", SliceType.Tool, ".png", false, false, true, "Vídeo|*.mp4;*.mov;*.mkv;*.avi;*.wmv;*.webm;*.m4v", BrandAssets.IconImage, SlateBadgeBg, "Capturar quadro →")
        });

        // The pills are built before the first filter, so the active "Todas" pill is already
        // styled when the cards first appear.
        BuildCategoryFilterPills();
        RefreshHubCatalogFilter();
    }

    // ====================================================================
    // HUB DE CATÁLOGO FILTRÁVEL
    // ====================================================================

    private static readonly string[] HubCategories =
    {
        "Todas", "Captura & Tela", "PDF Organizar & OCR",
        "PDF Editar & Segurança", "Office Alta Fidelidade", "Imagem & Design", "Áudio & Vídeo"
    };

    /// <summary>
    /// Maps each category name to its pill, so UpdateCategoryPillStyles can restyle all of them
    /// when the selection changes.
    /// </summary>
    private readonly Dictionary<string, Button> _categoryButtons = new();

    /// <summary>
    /// Rebuilds the category pill row from HubCategories. Each click stores its category, restyles
    /// the pills and filters the cards again.
    /// </summary>
    private void BuildCategoryFilterPills()
    {
        CategoryFilterPanel.Children.Clear();
        _categoryButtons.Clear();

        foreach (string category in HubCategories)
        {
            var button = new Button
            {
                Content = category,
                Margin = new Thickness(0, 0, 8, 6),
                Padding = new Thickness(12, 6, 12, 6),
                FontSize = 12,
                Tag = category
            };

            // The lambda captures the loop variable. foreach gives each iteration its own
            // variable, so every button keeps its own category.
            button.Click += (_, _) =>
            {
                _activeHubCategory = category;
                UpdateCategoryPillStyles();
                RefreshHubCatalogFilter();
            };

            _categoryButtons[category] = button;
            CategoryFilterPanel.Children.Add(button);
        }

        UpdateCategoryPillStyles();
    }

    /// <summary>
    /// The active pill gets the primary style and the others the secondary style. A style that
    /// cannot be found leaves those buttons unchanged.
    /// </summary>
    private void UpdateCategoryPillStyles()
    {
        Style? primaryStyle = TryFindResource("AuroraPrimaryButton") as Style;
        Style? secondaryStyle = TryFindResource("GlassSecondaryButton") as Style;

        foreach (KeyValuePair<string, Button> entry in _categoryButtons)
        {
            bool isActive = entry.Key == _activeHubCategory;
            if (isActive && primaryStyle is not null)
            {
                entry.Value.Style = primaryStyle;
            }
            else if (!isActive && secondaryStyle is not null)
            {
                entry.Value.Style = secondaryStyle;
            }
        }
    }

    /// <summary>
    /// The placeholder is shown only while the box is empty, and every keystroke filters the hub
    /// again.
    /// </summary>
    private void OnToolSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        SearchPlaceholderText.Visibility = string.IsNullOrEmpty(ToolSearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;

        RefreshHubCatalogFilter();
    }

    /// <summary>
    /// Filters by category first, then by a trimmed, case-insensitive substring of the title,
    /// description, category or slice id. It then badges the surviving cards and binds a new list.
    /// Example: with "Todas" and the query "ocr", cards such as screen-ocr and ocr-pdf remain
    /// because their titles contain OCR.
    /// </summary>
    private void RefreshHubCatalogFilter()
    {
        // The null check lets this run even when the search box is not yet available, in which
        // case the query is treated as empty.
        string query = (ToolSearchBox?.Text ?? string.Empty).Trim();

        List<ToolCatalogItem> filtered = _catalog
            .Where(item =>
            {
                if (_activeHubCategory != "Todas" && item.Category != _activeHubCategory)
                {
                    return false;
                }

                if (string.IsNullOrEmpty(query))
                {
                    return true;
                }

                return item.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                       item.Description.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                       item.Category.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                       item.SliceId.Contains(query, StringComparison.OrdinalIgnoreCase);
            })
            .ToList();

        // Badges are recomputed on every filter, so a quota change shows up the next time the list
        // is refreshed.
        foreach (ToolCatalogItem item in filtered)
        {
            ApplyToolAccess(item);
        }

        // A new list is assigned each time, so the control rebuilds its cards and reads the badge
        // properties just rewritten on the shared item objects.
        ToolCatalogItems.ItemsSource = filtered;

        // On the free tier the subtitle reports the general daily quota, read through the "pdf"
        // access key, next to the fixed Pro trial text.
        if (LicenseManager.Instance.CurrentState.Tier == LicenseTier.Free)
        {
            ToolAccessInfo free = LicenseManager.Instance.GetToolAccess("pdf");
            HubCountSubtitle.Text = $"{filtered.Count} ferramentas · Plano Gratuito: {free.Remaining} de {free.Limit} usos grátis hoje · " +
                                    "Ferramentas Pro: 2 testes por dia cada";
        }
        else
        {
            HubCountSubtitle.Text = $"{filtered.Count} ferramentas liberadas · Selecione arquivos e processe 100% offline";
        }
    }

    /// <summary>
    /// Cards without a file filter run their action directly. Other cards open a file dialog
    /// limited by the card's filter and multiselect flag. If TryOpenHubActionAsync does not handle
    /// the chosen files, they go to ConversionManager with the card's slice.
    /// </summary>
    private async void OnHubToolCardClicked(object sender, RoutedEventArgs e)
    {
        // The card's item travels in the clicked element's Tag. A click from any element without
        // one is ignored.
        if ((sender as FrameworkElement)?.Tag is not ToolCatalogItem card)
        {
            return;
        }

        if (string.IsNullOrEmpty(card.FileFilter))
        {
            await TryOpenHubActionAsync(Array.Empty<string>(), card);
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Órbita Docs — " + card.Title,
            Multiselect = card.Multiselect,
            Filter = card.FileFilter
        };

        // Cancelling the dialog, or picking nothing, ends the click with no action.
        if (dialog.ShowDialog() == true && dialog.FileNames.Length > 0)
        {
            if (await TryOpenHubActionAsync(dialog.FileNames, card)) return;

            await ConversionManager.Instance.ExecuteSliceAsync(dialog.FileNames, card.Slice);
        }
    }

    /// <summary>
    /// Handles the catalog entries that start screen tools instead of processing files, keyed by
    /// slice id. It returns false for every other card so that the caller converts the files
    /// instead. None of these actions uses the files argument.
    /// </summary>
    protected virtual async Task<bool> TryOpenHubActionAsync(string[] files, ToolCatalogItem card)
    {
        switch (card.SliceId)
        {
            case "capture-print": OpenScreenCaptureInteractive(); return true;
            case "record-screen": ToggleOrOpenScreenRecorder(); return true;
            case "screen-ocr": OpenScreenOcrSniper(); return true;
            case "color-picker": OpenColorPickerOverlay(); return true;
            case "smart-clipboard": await HandleSmartClipboardAsync(); return true;
            default: return false;
        }
    }

    /// <summary>
    /// The quick-action buttons on the capture view reuse the same entry points as the tray and the
    /// global hotkeys.
    /// </summary>
    private void OnQuickCapturePrintClicked(object sender, RoutedEventArgs e) => OpenScreenCaptureInteractive();
    private void OnQuickRecordScreenClicked(object sender, RoutedEventArgs e) => ToggleOrOpenScreenRecorder();
    private void OnQuickScreenOcrClicked(object sender, RoutedEventArgs e) => OpenScreenOcrSniper();
    private void OnQuickColorPickerClicked(object sender, RoutedEventArgs e) => OpenColorPickerOverlay();
    private async void OnQuickClipboardClicked(object sender, RoutedEventArgs e) => await HandleSmartClipboardAsync();

    public void OpenScreenCaptureInteractive()
    {
        // Each capture entry first asks ConversionManager whether the operation may run, and
        // returns without opening anything when the answer is no.
        if (!ConversionManager.Instance.EnsureInteractiveOperationAllowed("capture-print", "Captura de Tela", 1, true)) return;
        // A new overlay window is created for each request, and Activate brings it to the
        // foreground straight away.
        var overlay = new ScreenCaptureOverlayWindow(CaptureQuickMode.StandardInteractive);
        overlay.Show();
        overlay.Activate();
    }

    public void OpenScreenOcrSniper()
    {
        if (!ConversionManager.Instance.EnsureInteractiveOperationAllowed("screen-ocr", "OCR da Tela", 1, true)) return;
        var overlay = new ScreenCaptureOverlayWindow(CaptureQuickMode.DirectOcrSniper);
        overlay.Show();
        overlay.Activate();
    }

    /// <summary>
    /// Opens a fresh colour-picker overlay on every call.
    /// </summary>
    public void OpenColorPickerOverlay()
    {
        var overlay = new ColorPickerOverlayWindow();
        overlay.Show();
        overlay.Activate();
    }

    /// <summary>
    /// When a recorder is already loaded, a request toggles recording and brings the window back.
    /// The usage check runs only when no recorder exists and a new window has to be created.
    /// </summary>
    public void ToggleOrOpenScreenRecorder()
    {
        if (_recorderWindow is not null && _recorderWindow.IsLoaded)
        {
            _recorderWindow.ToggleStartOrStop();
            if (!_recorderWindow.IsVisible) _recorderWindow.Show();
            _recorderWindow.Activate();
            return;
        }

        if (!ConversionManager.Instance.EnsureInteractiveOperationAllowed("record-screen", "Gravador de Tela Nativo", 1, false)) return;
        _recorderWindow = new ScreenRecorderWindow();
        // Clearing the field on Closed is what lets the next call fall through to creating a new
        // window.
        _recorderWindow.Closed += (_, _) => _recorderWindow = null;
        _recorderWindow.Show();
        _recorderWindow.Activate();
    }

    // Higiene do drop zone: purga capturas pontuais clipboard_* com mais de 1 dia.
    private static void PurgeOldClipboardCaptures(string clipDir)
    {
        // Only files named exactly like this class's own captures are removed: clipboard_, an
        // 8-digit date, an underscore, a 6-digit time, and an extension of 1 to 5 letters or
        // digits. They must also have been last written more than a day ago in UTC. Each file has
        // its own try, so one file that cannot be deleted does not stop the rest.
        try
        {
            var cutoff = DateTime.UtcNow.AddDays(-1);
            foreach (string file in Directory.EnumerateFiles(clipDir, "clipboard_*"))
            {
                try
                {
                    string name = Path.GetFileName(file);
                    if (Regex.IsMatch(name, @"^clipboard_\d{8}_\d{6}\.[A-Za-z0-9]{1,5}$") &&
                        File.GetLastWriteTimeUtc(file) < cutoff)
                    {
                        File.Delete(file);
                    }
                }
                catch
                {
                    // Best-effort: arquivo bloqueado/sumido não derruba o drop.
                }
            }
        }
        catch
        {
            // Pasta de temp inexistente/sem acesso: nada a purgar.
        }
    }

    /// <summary>
    /// Takes whatever the clipboard holds in priority order (existing files, then an image, then
    /// non-blank text) and opens the live wheel on it, first writing images and text into a temp
    /// drop folder. Nothing is awaited inside, so the returned task is already complete. Exceptions
    /// raised inside the try block are caught here.
    /// </summary>
    public Task HandleSmartClipboardAsync()
    {
        if (!ConversionManager.Instance.EnsureInteractiveOperationAllowed("smart-clipboard", "Área de Transferência Orbital", 1, true)) return Task.CompletedTask;
        try
        {
            // The temp folder is created if missing, and day-old captures are purged from it
            // before a new one is written.
            string clipDir = Path.Combine(Path.GetTempPath(), "AuraDrop_Clipboard");
            Directory.CreateDirectory(clipDir);
            PurgeOldClipboardCaptures(clipDir);

            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                // Paths that no longer exist are dropped. If none remain, the image and text
                // checks below still get a chance.
                string[] files = System.Windows.Clipboard.GetFileDropList().Cast<string>().Where(File.Exists).ToArray();
                if (files.Length > 0)
                {
                    BringToFront();
                    SwitchMainView(MainViewTab.Orbital);
                    _currentLocalFiles = files;
                    _isLocalToolMode = false;
                    // Files from the clipboard open the wheel in format mode, like a plain drop.
                    ShowLiveWheel(files, false);
                    return Task.CompletedTask;
                }
            }

            if (System.Windows.Clipboard.ContainsImage())
            {
                var img = System.Windows.Clipboard.GetImage();
                if (img != null)
                {
                    // The name is stamped to the second with the local clock, which matches the
                    // pattern PurgeOldClipboardCaptures accepts.
                    string png = Path.Combine(clipDir,
                        $"clipboard_{DateTime.Now:yyyyMMdd_HHmmss}.png");

                    // The clipboard bitmap is encoded as PNG, so the wheel gets an ordinary file
                    // holding a lossless copy of the image.
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(img));
                    using (var fs = File.Create(png))
                    {
                        encoder.Save(fs);
                    }

                    BringToFront();
                    SwitchMainView(MainViewTab.Orbital);
                    _currentLocalFiles = new[] { png };
                    _isLocalToolMode = true; // Prioriza Estúdio e Moldura
                    ShowLiveWheel(_currentLocalFiles, true);
                    return Task.CompletedTask;
                }
            }

            if (System.Windows.Clipboard.ContainsText())
            {
                string text = System.Windows.Clipboard.GetText();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    string trimmed = text.TrimStart();
                    // The extension is guessed from the first non-space text: "{" or "[" gives
                    // .json, "<html" in any case gives .html, and anything else gives .md.
                    // Example: "  [1,2]" trims to "[1,2]" and is saved as .json.
                    string ext = trimmed.StartsWith("{") || trimmed.StartsWith("[")
                        ? ".json"
                        : trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase) ? ".html" : ".md";

                    string textFile = Path.Combine(clipDir,
                        $"clipboard_{DateTime.Now:yyyyMMdd_HHmmss}{ext}");
                    // Written as UTF-8, so the file read back by the tools keeps any non-ASCII
                    // characters.
                    File.WriteAllText(textFile, text, System.Text.Encoding.UTF8);

                    BringToFront();
                    SwitchMainView(MainViewTab.Orbital);
                    _currentLocalFiles = new[] { textFile };
                    _isLocalToolMode = false;
                    ShowLiveWheel(_currentLocalFiles, false);
                    return Task.CompletedTask;
                }
            }

            // Reached when the clipboard holds none of the three kinds or only empty ones, such as
            // whitespace-only text or a file list whose paths are all missing.
            ToastNotification.Show(new ConversionResult
            {
                Success = false,
                Message = "Área de Transferência vazia ou sem imagem/texto/arquivo."
            });
        }
        catch (System.Exception)
        {
        }

        return Task.CompletedTask;
    }

    // ====================================================================
    // CUSTOMIZADOR VISUAL DE ÓRBITAS
    // ====================================================================

    public sealed record CustomCatalogItemVm(
        string Id,
        string Label,
        string Description,
        string KindLabel,
        Brush KindBadgeBg,
        Brush KindBadgeFg,
        bool IsActive,
        string ActionButtonText);

    /// <summary>
    /// View models for the two customizer lists. Catalog rows carry whether the slice is active and
    /// the matching button text; active rows carry their slot tag. Both are rebuilt from scratch on
    /// every RefreshCustomizerView.
    /// </summary>
    public sealed record CustomActiveSliceVm(
        string Id,
        string SlotTag,
        string Label,
        string Description,
        string KindLabel,
        Brush KindBadgeBg,
        Brush KindBadgeFg);

    /// <summary>
    /// Button maps for the category and kind pills, so RefreshCustomizerView can restyle all of
    /// them from the current selection.
    /// </summary>
    private readonly Dictionary<FileCategory, Button> _customCategoryButtons = new();
    private readonly Dictionary<string, Button> _customKindButtons = new();
    /// <summary>
    /// The customizer's current choice, starting at the PDF category and the "Tudo" kind filter.
    /// </summary>
    private FileCategory _customCategory = FileCategory.Pdf;
    private string _activeCustomKindFilter = "Tudo";

    private static readonly string[] CustomKindFilters =
    {
        "Tudo", "Formatos", "1-Clique (Sem GUI)", "Estúdios"
    };

    /// <summary>
    /// Creates one pill per customizable category and one per kind filter. Each click updates its
    /// field and redraws the whole customizer; the customizer is then drawn once.
    /// </summary>
    private void InitializeCustomizerUi()
    {
        CustomCategoryPanel.Children.Clear();
        _customCategoryButtons.Clear();

        // Categories and their labels come from FileClassifier, so the pill row follows whatever
        // that list contains.
        foreach ((FileCategory category, string label) in FileClassifier.CustomizableCategories)
        {
            var button = new Button
            {
                Content = label,
                Margin = new Thickness(0, 0, 7, 4),
                Padding = new Thickness(11, 5, 11, 5),
                FontSize = 11.5
            };

            button.Click += (_, _) =>
            {
                _customCategory = category;
                RefreshCustomizerView();
            };

            _customCategoryButtons[category] = button;
            CustomCategoryPanel.Children.Add(button);
        }

        CustomKindFilterPanel.Children.Clear();
        _customKindButtons.Clear();

        foreach (string filter in CustomKindFilters)
        {
            var button = new Button
            {
                Content = filter,
                Margin = new Thickness(0, 0, 6, 4),
                Padding = new Thickness(10, 4, 10, 4),
                FontSize = 11.0
            };

            button.Click += (_, _) =>
            {
                _activeCustomKindFilter = filter;
                RefreshCustomizerView();
            };

            _customKindButtons[filter] = button;
            CustomKindFilterPanel.Children.Add(button);
        }

        RefreshCustomizerView();
    }

    /// <summary>
    /// Redraws the whole customizer from the settings: pill and mode styles, the status badge, the
    /// preview wheel, the ordered active list and the filtered catalog. Every change handler ends
    /// here, so the view is rebuilt from the settings rather than from earlier view state.
    /// </summary>
    private void RefreshCustomizerView()
    {
        Style? primaryStyle = TryFindResource("AuroraPrimaryButton") as Style;
        Style? secondaryStyle = TryFindResource("GlassSecondaryButton") as Style;

        foreach (KeyValuePair<FileCategory, Button> entry in _customCategoryButtons)
        {
            bool isSelected = entry.Key == _customCategory;
            if (isSelected && primaryStyle is not null)
            {
                entry.Value.Style = primaryStyle;
            }
            else if (!isSelected && secondaryStyle is not null)
            {
                entry.Value.Style = secondaryStyle;
            }
        }

        foreach (KeyValuePair<string, Button> entry in _customKindButtons)
        {
            bool isSelected = entry.Key == _activeCustomKindFilter;
            if (isSelected && primaryStyle is not null)
            {
                entry.Value.Style = primaryStyle;
            }
            else if (!isSelected && secondaryStyle is not null)
            {
                entry.Value.Style = secondaryStyle;
            }
        }

        // The format and tool mode buttons swap primary and secondary styles, and only when both
        // styles resolve.
        if (primaryStyle is not null && secondaryStyle is not null)
        {
            CustomModeFormatBtn.Style = _customToolMode ? secondaryStyle : primaryStyle;
            CustomModeToolBtn.Style = _customToolMode ? primaryStyle : secondaryStyle;
        }

        UserSettings settings = ConversionManager.Instance.Settings;
        // The badge reads "Personalizada" only when FileClassifier reports a custom wheel for this
        // category and mode.
        bool isCustomized = FileClassifier.HasCustomWheel(_customCategory, _customToolMode, settings);

        CustomStatusBadgeText.Text = isCustomized ? "Personalizada" : "Padrão";
        CustomStatusBadgeText.Foreground = isCustomized
            ? SkyFgBrush
            : CreateFrozenBrush(Color.FromRgb(100, 116, 139));

        List<WheelSlice> catalog = FileClassifier.GetAvailableCatalog(_customCategory, 2);
        // The lookup ignores case, matching how slice ids are compared everywhere else in the
        // customizer.
        Dictionary<string, WheelSlice> byId = catalog.ToDictionary(s => s.Id, StringComparer.OrdinalIgnoreCase);
        List<string> activeIds = FileClassifier.GetEffectiveSliceIds(_customCategory, _customToolMode, settings);

        // The 12 here is the same ceiling that OnToggleCatalogSliceClicked enforces when adding a
        // slice.
        CustomSlotCountText.Text = $"{activeIds.Count} / 12 fatias ativas · Posição #1 fica no topo (12h)";

        List<WheelSlice> preview = FileClassifier.BuildPreviewSlices(_customCategory, _customToolMode, settings);
        // The category label becomes the wheel centre. A label containing a space is replaced by
        // the single upper-cased enum name.
        string centerLabel = FileClassifier.CustomizableCategories
            .FirstOrDefault(c => c.Item1 == _customCategory).Item2 ?? _customCategory.ToString();
        if (centerLabel.Contains(' '))
        {
            centerLabel = _customCategory.ToString().ToUpperInvariant();
        }
        CustomizerPreviewWheel.SetSlices(preview, centerLabel, _customToolMode ? "Ferramentas" : "Principal", _customToolMode);

        var activeVm = new List<CustomActiveSliceVm>(activeIds.Count);
        // Ids missing from the available catalog are skipped, but i still counts them, so slot
        // tags follow positions in the saved list.
        for (int i = 0; i < activeIds.Count; i++)
        {
            if (!byId.TryGetValue(activeIds[i], out WheelSlice? slice))
            {
                continue;
            }

            (string kindLabel, Brush kindBg, Brush kindFg) = DescribeSliceKind(slice);
            // The first slot is marked as the top of the wheel; the others get their 1-based
            // position. Example: index 2 becomes "#3".
            string slotTag = i == 0 ? "#1 Topo" : $"#{i + 1}";

            activeVm.Add(new CustomActiveSliceVm(slice.Id, slotTag, slice.Label, slice.ActionDescription, kindLabel, kindBg, kindFg));
        }

        ActiveWheelSlicesList.ItemsSource = activeVm;

        string search = (CustomCatalogSearchBox?.Text ?? string.Empty).Trim();
        // A case-insensitive set of the active ids, used to mark each catalog row as active and to
        // choose between Remover and Adicionar.
        HashSet<string> activeSet = new(activeIds, StringComparer.OrdinalIgnoreCase);

        var filteredVm = new List<CustomCatalogItemVm>();
        foreach (WheelSlice slice in catalog)
        {
            (string kindLabel, Brush kindBg, Brush kindFg) = DescribeSliceKind(slice);

            // "Formatos" keeps format conversions, "1-Clique (Sem GUI)" keeps tools without a
            // dialog, and "Estúdios" keeps tools with one. "Tudo" or any other value keeps
            // everything.
            bool kindMatches = _activeCustomKindFilter switch
            {
                "Formatos" => slice.Type == SliceType.FormatConversion,
                "1-Clique (Sem GUI)" => slice.Type == SliceType.Tool && !slice.OpensDialog,
                "Estúdios" => slice.Type == SliceType.Tool && slice.OpensDialog,
                _ => true
            };

            if (!kindMatches)
            {
                continue;
            }

            // The search matches label, description and id, ignoring case. An empty box matches
            // every slice.
            if (!string.IsNullOrEmpty(search) &&
                !slice.Label.Contains(search, StringComparison.OrdinalIgnoreCase) &&
                !slice.ActionDescription.Contains(search, StringComparison.OrdinalIgnoreCase) &&
                !slice.Id.Contains(search, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            bool isActive = activeSet.Contains(slice.Id);
            filteredVm.Add(new CustomCatalogItemVm(
                slice.Id,
                slice.Label,
                slice.ActionDescription,
                kindLabel,
                kindBg,
                kindFg,
                isActive,
                isActive ? "Remover" : "Adicionar"));
        }

        AvailableCatalogList.ItemsSource = filteredVm;

        // If a live wheel is open on files, it is rebuilt so that layout edits show on it
        // immediately.
        if (_currentLocalFiles is not null && LiveWheelControl.Visibility == Visibility.Visible)
        {
            ShowLiveWheel(_currentLocalFiles, _isLocalToolMode);
        }
    }

    /// <summary>
    /// Classifies a slice for its badge: format conversions first, then tools split by whether they
    /// open a dialog. The same three-way split drives the kind filter above.
    /// </summary>
    private static (string Label, Brush Bg, Brush Fg) DescribeSliceKind(WheelSlice slice)
    {
        if (slice.Type == SliceType.FormatConversion)
        {
            return ("FORMATO", CyanBadgeBg, SkyFgBrush);
        }

        if (!slice.OpensDialog)
        {
            return ("1-CLIQUE", EmeraldBadgeBg, EmeraldFgBrush);
        }

        return ("ESTÚDIO", BlueBadgeBg, SlateFgBrush);
    }

    /// <summary>
    /// Returns the stored list for the current category and mode. When the list is missing or
    /// empty, it is first seeded from the effective ids. Callers edit the returned list in place,
    /// which edits the shared settings, so a later save persists the change. The dictionary key is
    /// the category enum's name.
    /// </summary>
    private List<string> EnsureMutableCustomList()
    {
        UserSettings settings = ConversionManager.Instance.Settings;
        Dictionary<string, List<string>> dict = _customToolMode ? settings.CustomToolWheels : settings.CustomFormatWheels;
        string key = _customCategory.ToString();

        if (!dict.TryGetValue(key, out List<string>? list) || list is null || list.Count == 0)
        {
            list = FileClassifier.GetEffectiveSliceIds(_customCategory, _customToolMode, settings);
            dict[key] = list;
        }

        return list;
    }

    /// <summary>
    /// Every customizer edit saves the whole settings object and then redraws, so the view shows
    /// what was saved.
    /// </summary>
    private void SaveCustomizerChanges()
    {
        SettingsStore.Save(ConversionManager.Instance.Settings);
        RefreshCustomizerView();
    }

    /// <summary>
    /// Switching mode only changes which wheel is displayed. Nothing is saved until an edit is
    /// made.
    /// </summary>
    private void OnCustomModeFormatClicked(object sender, RoutedEventArgs e)
    {
        _customToolMode = false;
        RefreshCustomizerView();
    }

    private void OnCustomModeToolClicked(object sender, RoutedEventArgs e)
    {
        _customToolMode = true;
        RefreshCustomizerView();
    }

    private void OnCustomCatalogSearchChanged(object sender, TextChangedEventArgs e)
    {
        CustomSearchPlaceholder.Visibility = string.IsNullOrEmpty(CustomCatalogSearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;

        RefreshCustomizerView();
    }

    /// <summary>
    /// Adds or removes the slice named in the Tag. Removal is refused when it would empty the
    /// wheel, and adding is refused at 12 slices. Example: with 12 active, clicking an inactive
    /// slice returns before anything is saved.
    /// </summary>
    private void OnToggleCatalogSliceClicked(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string sliceId)
        {
            return;
        }

        List<string> list = EnsureMutableCustomList();
        // The lookup ignores case, so ids that differ only in case count as the same slice.
        int index = list.FindIndex(id => id.Equals(sliceId, StringComparison.OrdinalIgnoreCase));

        if (index >= 0)
        {
            if (list.Count <= 1)
            {
                return;
            }

            list.RemoveAt(index);
        }
        else
        {
            if (list.Count >= 12)
            {
                return;
            }

            list.Add(sliceId);
        }

        SaveCustomizerChanges();
    }

    private void OnMoveSliceUpClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string sliceId })
        {
            return;
        }

        List<string> list = EnsureMutableCustomList();
        int index = list.FindIndex(id => id.Equals(sliceId, StringComparison.OrdinalIgnoreCase));
        // Index 0 is already the top and -1 means the id was not found; both leave the list
        // unchanged.
        if (index <= 0)
        {
            return;
        }

        (list[index - 1], list[index]) = (list[index], list[index - 1]);
        SaveCustomizerChanges();
    }

    private void OnMoveSliceDownClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string sliceId })
        {
            return;
        }

        List<string> list = EnsureMutableCustomList();
        int index = list.FindIndex(id => id.Equals(sliceId, StringComparison.OrdinalIgnoreCase));
        // Stops at the last slot and when the id is not found.
        if (index < 0 || index >= list.Count - 1)
        {
            return;
        }

        (list[index + 1], list[index]) = (list[index], list[index + 1]);
        SaveCustomizerChanges();
    }

    /// <summary>
    /// Removes every case-insensitive match of the id, but never while the wheel has just one
    /// slice. An id not in the list removes nothing, yet the settings are still saved.
    /// </summary>
    private void OnRemoveActiveSliceClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string sliceId })
        {
            return;
        }

        List<string> list = EnsureMutableCustomList();
        if (list.Count <= 1)
        {
            return;
        }

        list.RemoveAll(id => id.Equals(sliceId, StringComparison.OrdinalIgnoreCase));
        SaveCustomizerChanges();
    }

    /// <summary>
    /// Dropping the key for this category and mode means the next EnsureMutableCustomList call
    /// seeds the list again from FileClassifier's effective ids.
    /// </summary>
    private void OnResetCategoryWheelClicked(object sender, RoutedEventArgs e)
    {
        UserSettings settings = ConversionManager.Instance.Settings;
        (_customToolMode ? settings.CustomToolWheels : settings.CustomFormatWheels).Remove(_customCategory.ToString());
        SaveCustomizerChanges();
    }

    /// <summary>
    /// Clears both custom dictionaries, so no category in either mode keeps a stored custom list.
    /// </summary>
    private void OnResetAllWheelsClicked(object sender, RoutedEventArgs e)
    {
        UserSettings settings = ConversionManager.Instance.Settings;
        settings.CustomFormatWheels.Clear();
        settings.CustomToolWheels.Clear();
        SaveCustomizerChanges();
    }

    // ====================================================================
    // DROP ZONE & INTERAÇÃO LOCAL SOB O MOUSE
    // ====================================================================

    private static bool IsToolModifierDown()
    {
        // Alt or Ctrl selects tool mode for local drops. Shift is not checked here.
        return (Keyboard.Modifiers & (System.Windows.Input.ModifierKeys.Alt | System.Windows.Input.ModifierKeys.Control)) != 0;
    }

    /// <summary>
    /// Accepts only file drops. The wheel is rebuilt only when the files or the mode differ from
    /// what is shown, so entering again with the same files and modifiers does not replay the
    /// opening animation. The file comparison depends on order.
    /// </summary>
    private void DropZone_DragEnter(object sender, System.Windows.DragEventArgs e)
    {
        if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] files || files.Length == 0)
        {
            e.Effects = System.Windows.DragDropEffects.None;
            e.Handled = true;
            return;
        }

        bool toolMode = IsToolModifierDown();
        bool needsRefresh = _currentLocalFiles is null ||
                            toolMode != _isLocalToolMode ||
                            !_currentLocalFiles.SequenceEqual(files);

        if (needsRefresh)
        {
            _currentLocalFiles = files;
            _isLocalToolMode = toolMode;
            ShowLiveWheel(files, toolMode);
        }

        e.Effects = System.Windows.DragDropEffects.Copy;
        e.Handled = true;
    }

    /// <summary>
    /// Runs repeatedly during a drag. It re-reads the modifiers, rebuilds the wheel when the mode
    /// changes, and allows the drop only while the pointer is over a slice.
    /// </summary>
    private void DropZone_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        if (_currentLocalFiles is null)
        {
            return;
        }

        System.Windows.Input.ModifierKeys mods = Keyboard.Modifiers;
        bool toolDown = (mods & (System.Windows.Input.ModifierKeys.Alt | System.Windows.Input.ModifierKeys.Control)) != 0;
        bool formatChordDown = (mods & System.Windows.Input.ModifierKeys.Shift) != 0 && !toolDown;

        // Alt/Ctrl priorizam ferramentas; Shift sozinho volta às conversões;
        // sem modificador a modalidade atual é mantida.
        bool desired = toolDown || (!formatChordDown && _isLocalToolMode);

        // Example: in tool mode, pressing Shift alone makes formatChordDown true and desired
        // false, so the wheel switches to formats. Shift together with Alt keeps tools, because
        // toolDown wins.
        if (desired != _isLocalToolMode)
        {
            _isLocalToolMode = desired;
            ShowLiveWheel(_currentLocalFiles, _isLocalToolMode);
        }

        // The position is taken relative to the wheel canvas, so UpdateHighlight can hit-test
        // slices in its own coordinates.
        var pos = e.GetPosition(LiveWheelControl.WheelCanvas);
        WheelSlice? slice = LiveWheelControl.UpdateHighlight(pos);

        e.Effects = slice is not null ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// DragLeave also fires when the pointer moves onto child elements inside the zone. The wheel
    /// is hidden only when the position lies on or beyond the zone's edges, so exactly 0 or exactly
    /// the width counts as outside.
    /// </summary>
    private void DropZone_DragLeave(object sender, System.Windows.DragEventArgs e)
    {
        var pos = e.GetPosition(DropZone);
        // Isso evita flickering / desaparecimentos indesejados ao passar o mouse sobre outros widgets internos
        if (pos.X <= 0 || pos.Y <= 0 || pos.X >= DropZone.ActualWidth || pos.Y >= DropZone.ActualHeight)
        {
            HideLiveWheel();
        }
    }

    /// <summary>
    /// The hovered slice and the files are read before HideLiveWheel, which clears
    /// _currentLocalFiles. The conversion runs only when both exist.
    /// </summary>
    private async void DropZone_Drop(object sender, System.Windows.DragEventArgs e)
    {
        WheelSlice? target = LiveWheelControl.GetHoveredSlice();
        string[]? files = _currentLocalFiles;
        HideLiveWheel();

        if (target is not null && files is not null)
        {
            await ConversionManager.Instance.ExecuteSliceAsync(files, target);
        }
    }

    /// <summary>
    /// Clicking the drop zone outside any slice closes the open wheel. A click on a slice is
    /// handled by the wheel's own SliceClicked event.
    /// </summary>
    private void DropZone_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (LiveWheelControl.Visibility == Visibility.Visible)
        {
            WheelSlice? hovered = LiveWheelControl.GetHoveredSlice();
            if (hovered == null)
            {
                HideLiveWheel();
            }
        }
    }

    /// <summary>
    /// Copies the files out before hiding clears them, then runs the clicked slice on those files.
    /// </summary>
    private async void OnLiveSliceClicked(WheelSlice slice)
    {
        string[]? files = _currentLocalFiles;
        HideLiveWheel();

        if (files is not null)
        {
            await ConversionManager.Instance.ExecuteSliceAsync(files, slice);
        }
    }

    /// <summary>
    /// The mode buttons rebuild the wheel for the same files, and do nothing when no files are
    /// loaded.
    /// </summary>
    private void OnLocalFormatsModeClicked(object sender, RoutedEventArgs e)
    {
        if (_currentLocalFiles is null)
        {
            return;
        }

        _isLocalToolMode = false;
        ShowLiveWheel(_currentLocalFiles, false);
    }

    private void OnLocalToolsModeClicked(object sender, RoutedEventArgs e)
    {
        if (_currentLocalFiles is null)
        {
            return;
        }

        _isLocalToolMode = true;
        ShowLiveWheel(_currentLocalFiles, true);
    }

    /// <summary>
    /// Keyboard control for an open wheel: Escape closes it, Shift switches to formats, and Ctrl or
    /// Alt switches to tools. WPF reports Alt as Key.System, which is why that value is tested
    /// alongside Ctrl. The wheel is rebuilt only when the mode actually changes.
    /// </summary>
    private void OnWindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (_currentLocalFiles is null || LiveWheelControl.Visibility != Visibility.Visible)
        {
            return;
        }

        if (e.Key == System.Windows.Input.Key.Escape)
        {
            HideLiveWheel();
            return;
        }

        if (e.Key is System.Windows.Input.Key.LeftShift or System.Windows.Input.Key.RightShift)
        {
            if (_isLocalToolMode)
            {
                _isLocalToolMode = false;
                ShowLiveWheel(_currentLocalFiles, false);
            }

            return;
        }

        if (e.Key is System.Windows.Input.Key.LeftCtrl or System.Windows.Input.Key.RightCtrl or
            System.Windows.Input.Key.System)
        {
            if (!_isLocalToolMode)
            {
                _isLocalToolMode = true;
                ShowLiveWheel(_currentLocalFiles, true);
            }

            return;
        }
    }

    /// <summary>
    /// Shows the wheel and the mode toggle, styles the two mode buttons, and fills the wheel from
    /// FileClassifier with a centre label and the total size. It reads files[0], so the array must
    /// not be empty.
    /// </summary>
    private void ShowLiveWheel(string[] files, bool toolMode)
    {
        EmptyPrompt.Visibility = Visibility.Collapsed;
        LiveWheelControl.Visibility = Visibility.Visible;
        LocalModeTogglePanel.Visibility = Visibility.Visible;

        ModeFormatsBtn.Background = toolMode ? InactiveModeBrush : ActiveModeBrush;
        ModeFormatsBtn.Foreground = toolMode ? InactiveTextBrush : ActiveTextBrush;

        ModeToolsBtn.Background = toolMode ? ActiveModeBrush : InactiveModeBrush;
        ModeToolsBtn.Foreground = toolMode ? ActiveTextBrush : InactiveTextBrush;

        // The centre label is the first file's extension, without the dot and in upper case, or
        // "FILE" when there is none, plus a count when there are several files. Example:
        // report.pdf with two other files gives "PDF ×3".
        string extension = Path.GetExtension(files[0]).TrimStart('.').ToUpperInvariant();
        string centerLabel = string.IsNullOrEmpty(extension) ? "FILE" : extension;

        if (files.Length > 1)
        {
            centerLabel += $" ×{files.Length}";
        }

        // Sizes are summed for files that still exist, and a file whose size cannot be read is
        // skipped. The size text stays empty when the total is zero.
        long totalBytes = 0;
        foreach (string path in files)
        {
            try
            {
                if (File.Exists(path)) totalBytes += new FileInfo(path).Length;
            }
            catch { }
        }
        string fileSizeText = totalBytes > 0 ? ConversionResult.FormatBytes(totalBytes) : string.Empty;

        // The slices come from all the files and the mode, so the wheel matches the current
        // selection.
        List<WheelSlice> slices = FileClassifier.GetSlices(files, toolMode);
        LiveWheelControl.SetSlices(slices, centerLabel, fileSizeText, toolMode);
        LiveWheelControl.PlayOpenAnimation();
    }

    /// <summary>
    /// Hides the wheel and clears the current files. Code that checks _currentLocalFiles for null
    /// then treats the wheel as closed.
    /// </summary>
    private void HideLiveWheel()
    {
        LiveWheelControl.Visibility = Visibility.Collapsed;
        LocalModeTogglePanel.Visibility = Visibility.Collapsed;
        EmptyPrompt.Visibility = Visibility.Visible;
        _currentLocalFiles = null;
    }

    /// <summary>
    /// Picked files always open the wheel in format mode. The filter offers an "all supported"
    /// entry plus grouped subsets.
    /// </summary>
    private void OnBrowseFileClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Órbita Docs — Selecione 1 ou mais arquivos",
            Multiselect = true,
            Filter = "Todos os Suportados|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff;*.ico;*.svg;*.pdf;*.docx;*.pptx;*.epub;*.xlsx;*.ods;*.csv;*.tsv;*.txt;*.md;*.html;*.mp3;*.m4a;*.wav;*.flac;*.aiff;*.wma;*.mp4;*.mov;*.avi;*.wmv;*.mkv;*.webm;*.srt;*.vtt;*.zip;*.tar;*.gz;*.tgz|Imagens|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tif;*.tiff;*.ico;*.svg|Office, PDF & EPUB|*.pdf;*.xlsx;*.ods;*.csv;*.tsv;*.docx;*.pptx;*.epub;*.txt;*.md;*.html|Áudio & Vídeo|*.mp4;*.mov;*.avi;*.wmv;*.mp3;*.m4a;*.wav;*.flac;*.aiff;*.wma|Legendas & Arquivos|*.srt;*.vtt;*.zip;*.tar;*.gz;*.tgz"
        };

        if (dialog.ShowDialog() == true && dialog.FileNames.Length > 0)
        {
            _currentLocalFiles = dialog.FileNames;
            _isLocalToolMode = false;
            ShowLiveWheel(_currentLocalFiles, false);
        }
    }

    // ====================================================================
    // AÇÕES DO HISTÓRICO
    // ====================================================================

    private void OnOpenHistoryFileClicked(object sender, RoutedEventArgs e)
    {
        // The history row's Tag holds the output path, which is revealed in Explorer.
        if ((sender as FrameworkElement)?.Tag is string outputPath)
        {
            ConversionManager.RevealPathInExplorer(outputPath);
        }
    }

    /// <summary>
    /// Clears only the in-window list. The count label is reset separately because it is set in
    /// code, not bound to the collection.
    /// </summary>
    private void OnClearHistoryClicked(object sender, RoutedEventArgs e)
    {
        _history.Clear();
        HistoryCountText.Text = "(0)";
    }

    // ====================================================================
    // ABA CONFIGURAÇÕES
    // ====================================================================

    private void LoadSettingsIntoUi()
    {
        // The loading flag is raised before any control is touched and lowered at the end, so the
        // change events these assignments fire return early instead of saving. Modifier indices
        // are clamped to the combo ranges. Example: a stored tool modifier of 7 selects index 3.
        _loadingSettings = true;
        UserSettings settings = ConversionManager.Instance.Settings;

        FormatKeyCombo.SelectedIndex = Math.Clamp((int)settings.FormatModifier, 0, 2);
        ToolKeyCombo.SelectedIndex = Math.Clamp((int)settings.ToolModifier, 0, 3);

        SoundCheckBox.IsChecked = settings.PlaySoundOnComplete;
        ToastCheckBox.IsChecked = settings.ShowToastOnComplete;
        OverwriteCheckBox.IsChecked = settings.OverwriteExisting;
        OpenFolderCheckBox.IsChecked = settings.OpenContainingFolderOnComplete;
        TrayCheckBox.IsChecked = settings.CloseToTray;
        StartupCheckBox.IsChecked = settings.StartWithWindows;
        GesturesCheckBox.IsChecked = settings.GesturesEnabled;
        GlobalHotkeysCheckBox.IsChecked = settings.EnableGlobalHotkeys;

        // Hotkeys are matched by item text. A blank or unknown value selects the first item.
        SelectComboByText(PrintHotkeyCombo, settings.PrintHotkey);
        SelectComboByText(RecordHotkeyCombo, settings.RecordHotkey);
        SelectComboByText(OcrHotkeyCombo, settings.OcrScreenHotkey);
        SelectComboByText(ClipboardHotkeyCombo, settings.ClipboardActionHotkey);

        QualitySlider.Value = settings.JpegQuality;
        QualityValueText.Text = $"{settings.JpegQuality}%";
        UpdateOutputFolderText();
        UpdateQuickActionHotkeyLabels(settings);
        _loadingSettings = false;
    }

    /// <summary>
    /// Selects the item whose content equals the value, ignoring case. Blank or unmatched values
    /// fall back to index 0.
    /// </summary>
    private static void SelectComboByText(ComboBox combo, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            combo.SelectedIndex = 0;
            return;
        }

        for (int i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboBoxItem item &&
                string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return;
            }
        }

        combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns the selected item's text, or the fallback when nothing is selected or the item is
    /// not a ComboBoxItem.
    /// </summary>
    private static string GetSelectedComboText(ComboBox combo, string fallback)
        => ((combo.SelectedItem as ComboBoxItem)?.Content?.ToString()) ?? fallback;

    /// <summary>
    /// Any change reads all four hotkey combos, with a default per combo when nothing is selected.
    /// The values are pushed to the running hook and the quick-action labels, then saved.
    /// IsInitialized screens out events raised while the window is still loading.
    /// </summary>
    private void OnGlobalHotkeyChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingSettings || !IsInitialized) return;

        UserSettings settings = ConversionManager.Instance.Settings;
        settings.PrintHotkey = GetSelectedComboText(PrintHotkeyCombo, "Alt+S");
        settings.RecordHotkey = GetSelectedComboText(RecordHotkeyCombo, "Alt+R");
        settings.OcrScreenHotkey = GetSelectedComboText(OcrHotkeyCombo, "Alt+T");
        settings.ClipboardActionHotkey = GetSelectedComboText(ClipboardHotkeyCombo, "Alt+V");

        if (_dragHook is not null)
        {
            _dragHook.GlobalHotkeysEnabled = settings.EnableGlobalHotkeys;
            _dragHook.PrintHotkey = settings.PrintHotkey;
            _dragHook.RecordHotkey = settings.RecordHotkey;
            _dragHook.OcrScreenHotkey = settings.OcrScreenHotkey;
            _dragHook.ClipboardActionHotkey = settings.ClipboardActionHotkey;
        }

        UpdateQuickActionHotkeyLabels(settings);
        SettingsStore.Save(settings);
    }

    private void UpdateQuickActionHotkeyLabels(UserSettings s)
    {
        // "Desativado" marks a disabled hotkey, for which the button shows only its plain name.
        // Otherwise the key combination is appended in brackets.
        QuickPrintBtn.Content = s.PrintHotkey == "Desativado" ? "Capturar Tela" : $"Capturar Tela ({s.PrintHotkey})";
        QuickRecordBtn.Content = s.RecordHotkey == "Desativado" ? "Gravar Tela" : $"Gravar Tela ({s.RecordHotkey})";
        QuickOcrBtn.Content = s.OcrScreenHotkey == "Desativado" ? "OCR Tela" : $"OCR Tela ({s.OcrScreenHotkey})";
        QuickClipboardBtn.Content = s.ClipboardActionHotkey == "Desativado" ? "Clipboard" : $"Clipboard ({s.ClipboardActionHotkey})";
    }

    /// <summary>
    /// Maps the combo indices back to TriggerKeyOption values, clamped to 0–2 for format and 0–3
    /// for tool, and updates the hook. The status line is refreshed because it shows the format
    /// modifier's name.
    /// </summary>
    private void OnTriggerKeyChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingSettings || !IsInitialized)
        {
            return;
        }

        UserSettings settings = ConversionManager.Instance.Settings;
        settings.FormatModifier = (TriggerKeyOption)Math.Clamp(FormatKeyCombo.SelectedIndex, 0, 2);
        settings.ToolModifier = (TriggerKeyOption)Math.Clamp(ToolKeyCombo.SelectedIndex, 0, 3);

        if (_dragHook is not null)
        {
            _dragHook.FormatTrigger = settings.FormatModifier;
            _dragHook.ToolTrigger = settings.ToolModifier;
        }

        UpdateGestureStatus(settings.GesturesEnabled);
        SettingsStore.Save(settings);
    }

    /// <summary>
    /// An empty folder setting means output goes next to the source file, so the reset button is
    /// shown only when a custom folder is set.
    /// </summary>
    private void UpdateOutputFolderText()
    {
        string folder = ConversionManager.Instance.Settings.CustomOutputFolder;
        OutputFolderText.Text = string.IsNullOrWhiteSpace(folder) ? "Ao lado do arquivo original" : folder;
        ResetFolderButton.Visibility = string.IsNullOrWhiteSpace(folder) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Shared handler for the settings checkboxes. Unset three-state values fall back to per-box
    /// defaults, and Windows startup is applied only when it actually changes. Gestures go through
    /// SetGesturesEnabled, which saves on its own before the final save here.
    /// </summary>
    private void OnSettingChanged(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings || !IsInitialized)
        {
            return;
        }

        UserSettings settings = ConversionManager.Instance.Settings;
        settings.PlaySoundOnComplete = SoundCheckBox.IsChecked ?? true;
        settings.ShowToastOnComplete = ToastCheckBox.IsChecked ?? true;
        settings.OverwriteExisting = OverwriteCheckBox.IsChecked ?? false;
        settings.OpenContainingFolderOnComplete = OpenFolderCheckBox.IsChecked ?? false;
        settings.CloseToTray = TrayCheckBox.IsChecked ?? true;

        bool startup = StartupCheckBox.IsChecked ?? false;
        if (startup != settings.StartWithWindows)
        {
            settings.StartWithWindows = startup;
            SettingsStore.ApplyStartWithWindows(startup);
        }

        bool gestures = GesturesCheckBox.IsChecked ?? true;
        if (gestures != settings.GesturesEnabled)
        {
            SetGesturesEnabled(gestures);
        }

        bool globalKeys = GlobalHotkeysCheckBox.IsChecked ?? true;
        settings.EnableGlobalHotkeys = globalKeys;

        if (_dragHook is not null)
        {
            _dragHook.GlobalHotkeysEnabled = globalKeys;
        }

        SettingsStore.Save(settings);
    }

    private void OnQualitySliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loadingSettings || !IsInitialized)
        {
            return;
        }

        // The slider value is truncated, so 84.7 becomes 84, and that one value sets both JPEG and
        // WebP quality.
        int quality = (int)e.NewValue;
        QualityValueText.Text = $"{quality}%";

        UserSettings settings = ConversionManager.Instance.Settings;
        settings.JpegQuality = quality;
        settings.WebpQuality = quality;
        SettingsStore.Save(settings);
    }

    /// <summary>
    /// A chosen folder replaces next-to-source output. Cancelling the dialog changes nothing.
    /// </summary>
    private void OnChooseOutputFolderClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Pasta de destino das conversões"
        };

        if (dialog.ShowDialog() == true)
        {
            UserSettings settings = ConversionManager.Instance.Settings;
            settings.CustomOutputFolder = dialog.FolderName;
            UpdateOutputFolderText();
            SettingsStore.Save(settings);
        }
    }

    /// <summary>
    /// Storing an empty string brings back next-to-source output, which UpdateOutputFolderText then
    /// reports.
    /// </summary>
    private void OnResetOutputFolderClicked(object sender, RoutedEventArgs e)
    {
        UserSettings settings = ConversionManager.Instance.Settings;
        settings.CustomOutputFolder = string.Empty;
        UpdateOutputFolderText();
        SettingsStore.Save(settings);
    }

    // ====================================================================
    // ABA LICENÇA (STOREFRONT)
    // ====================================================================

    private void OnLicenseChanged()
    {
        // Posting through the dispatcher lets LicenseManager raise this event from any thread.
        Dispatcher.BeginInvoke(RefreshLicenseUi);
    }

    /// <summary>
    /// Rebuilds every licence label from the current state: the sidebar badge, the home summary,
    /// the licence view details and the hardware id. It ends by filtering the hub again, so the
    /// catalog badges match the new state.
    /// </summary>
    private void RefreshLicenseUi()
    {
        LicenseState state = LicenseManager.Instance.CurrentState;
        string tier = LicenseManager.GetTierDisplayName(state.Tier);
        bool isLicensed = state.Tier != LicenseTier.Free;

        // Any tier not listed here is shown as "Enterprise".
        SidebarPlanBadge.Text = state.Tier switch
        {
            LicenseTier.Free => "Gratuito",
            LicenseTier.Individual => "Pessoal Pro",
            LicenseTier.Business25 => "Corp 25",
            LicenseTier.Business50 => "Corp 50",
            LicenseTier.Business100 => "Corp 100",
            _ => "Enterprise"
        };

        // The stored hardware id is preferred; a blank one is replaced by a freshly computed
        // fingerprint.
        string hardwareId = string.IsNullOrWhiteSpace(state.HardwareId)
            ? LicenseManager.GetHardwareFingerprint()
            : state.HardwareId;

        if (isLicensed)
        {
            (int used, int seats) = LicenseManager.Instance.GetCorporateSeatUsage();
            HomeLicenseTitleText.Text = $"{tier} Ativo";
            // A single seat reads as a personal licence; more seats show used against total.
            HomeLicenseDetailText.Text = seats <= 1
                ? $"{state.LicenseeName} · Todos os módulos Pro liberados"
                : $"{state.LicenseeName} · {used}/{seats} estações · Recursos ilimitados";

            LicStatusTierText.Text = tier;
            LicStatusKeyText.Text = $"Certificado ECDSA P-256 ativo ({state.LicenseKey})";
            LicHolderText.Text = $"Titular / Empresa: {state.LicenseeName}";
            // A negative used count is shown as an integrity message instead of a number.
            LicSeatsText.Text = used >= 0
                ? $"Assentos Ativos: {used} / {seats} estações"
                : $"Assentos Ativos: Integridade do controle de rede violada ({seats} contratados)";
            // The expiry is converted from UTC to local time. No expiry means a perpetual licence.
            LicExpiryText.Text = state.ExpiresUtc.HasValue
                ? $"Validade: Até {state.ExpiresUtc.Value.ToLocalTime():dd/MM/yyyy}"
                : "Validade: Vitalícia (Perpétua)";
        }
        else
        {
            DateTime hojeLimit = DateTime.Today;
            // Today is packed as year*10000 + month*100 + day, so it compares with the stored
            // stamp as one integer. A stamp from another day means nothing has been used today,
            // and 0 is shown.
            int ymdToday = hojeLimit.Year * 10000 + hojeLimit.Month * 100 + hojeLimit.Day;
            int actualUsed = state.DailyOperationsDateYmd == ymdToday ? state.DailyOperationsUsed : 0;

            HomeLicenseTitleText.Text = "Plano Gratuito (Avaliação)";
            // The 8-per-day and 2-trial figures are written into the text here, not read from
            // LicenseManager.
            HomeLicenseDetailText.Text = $"Uso hoje: {actualUsed} / 8 operações · " +
                                         "Ferramentas Pro: 2 testes/dia cada";

            LicStatusTierText.Text = "Gratuito (Avaliação)";
            // A notice from the licence state, when present, replaces the default free-plan line.
            LicStatusKeyText.Text = string.IsNullOrWhiteSpace(state.LicenseNotice)
                ? "Sem chave ativada · 8 usos grátis/dia + 2 testes por ferramenta Pro"
                : state.LicenseNotice;

            LicHolderText.Text = "Titular / Empresa: Não vinculado";
            LicSeatsText.Text = "Assentos Ativos: 1 / 1 estação (Modo Avaliação)";
            LicExpiryText.Text = "Validade: Indeterminada (Modo Avaliação)";
        }

        LicHwidText.Text = $"Hardware ID: {hardwareId}";

        // The saved ledger folder fills the box only when it is empty, so a path the user is
        // typing is not overwritten.
        if (string.IsNullOrWhiteSpace(LicenseLedgerFolderBox.Text) && !string.IsNullOrWhiteSpace(state.CorporateSeatLedgerFolder))
        {
            LicenseLedgerFolderBox.Text = state.CorporateSeatLedgerFolder;
        }

        // Skips the hub refresh while the catalog is empty, since there are no cards to badge.
        if (_catalog.Count > 0)
        {
            RefreshHubCatalogFilter();
        }
    }

    /// <summary>
    /// Re-entrancy flag: rewriting LicenseKeyBox.Text raises TextChanged again, and the flag makes
    /// that nested call return at once.
    /// </summary>
    private bool _formattingLicenseKey;

    /// <summary>
    /// Formats a typed key as up to 12 upper-case letters or digits in groups of four, and leaves
    /// ADK1 keys raw. Example: "ab12cd34ef56gh" becomes "AB12-CD34-EF56", and "abcde" becomes
    /// "ABCD-E".
    /// </summary>
    private void OnLicenseKeyBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_formattingLicenseKey) return;
        _formattingLicenseKey = true;
        try
        {
            string input = LicenseKeyBox.Text ?? string.Empty;
            // Chaves ADK1 assinadas são alfanuméricas longas — a formatação XXXX-XXXX-XXXX
            // de produto as truncaria enquanto o usuário digita. Mantém o texto cru.
            if (input.TrimStart().StartsWith("ADK1", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            string cleanString = new string(input.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).Take(12).ToArray());
            string formatted = cleanString.Length > 8
                ? $"{cleanString[..4]}-{cleanString[4..8]}-{cleanString[8..]}"
                : cleanString.Length > 4
                    ? $"{cleanString[..4]}-{cleanString[4..]}"
                    : cleanString;

            // The text is rewritten only when formatting changed it. The caret moves to the end,
            // so typing continues after the last character.
            if (LicenseKeyBox.Text != formatted)
            {
                LicenseKeyBox.Text = formatted;
                LicenseKeyBox.CaretIndex = formatted.Length;
            }
        }
        finally
        {
            // This also runs after the early ADK1 return, so the flag is cleared on every path.
            _formattingLicenseKey = false;
        }
    }

    /// <summary>
    /// Only fills the ledger box. The folder is used later, when a licence is activated or
    /// imported.
    /// </summary>
    private void OnPickLedgerFolderClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Selecione a pasta compartilhada de controle de assentos corporativos"
        };

        if (dialog.ShowDialog() == true)
        {
            LicenseLedgerFolderBox.Text = dialog.FolderName;
        }
    }

    /// <summary>
    /// Sends the typed key, holder name and ledger folder to LicenseManager and shows its message
    /// in green or red. The licence UI is refreshed whatever the outcome.
    /// </summary>
    private async void OnActivateLicenseClicked(object sender, RoutedEventArgs e)
    {
        (bool success, string message, _) = await LicenseManager.Instance.ActivateLicenseAsync(
            LicenseKeyBox.Text,
            LicenseHolderBox.Text,
            LicenseLedgerFolderBox.Text);

        LicenseFeedbackText.Text = message;
        LicenseFeedbackText.Foreground = CreateFrozenBrush(success ? Color.FromRgb(21, 128, 61) : Color.FromRgb(185, 28, 28));
        RefreshLicenseUi();
    }

    /// <summary>
    /// Success is shown in blue and failure in red. The licence UI is refreshed afterwards in both
    /// cases.
    /// </summary>
    private async void OnDeactivateLicenseClicked(object sender, RoutedEventArgs e)
    {
        (bool success, string message) = await LicenseManager.Instance.DeactivateCurrentMachineAsync();
        LicenseFeedbackText.Text = message;
        LicenseFeedbackText.Foreground = CreateFrozenBrush(success ? Color.FromRgb(2, 132, 199) : Color.FromRgb(185, 28, 28));
        RefreshLicenseUi();
    }

    /// <summary>
    /// Writes the licence certificate PDF to the chosen path and reveals it in Explorer. An
    /// exception from the export is shown in the feedback line instead of leaving the handler.
    /// </summary>
    private void OnExportLicenseCertClicked(object sender, RoutedEventArgs e)
    {
        var saveFileDialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exportar Certificado de Licença & Conformidade LGPD",
            Filter = "Documento PDF|*.pdf",
            FileName = "OrbitaDocs_Certificado_Licenca.pdf"
        };

        if (saveFileDialog.ShowDialog() != true) return;

        try
        {
            LicenseManager.Instance.ExportLicenseCertificatePdf(saveFileDialog.FileName);
            LicenseFeedbackText.Text = $"Certificado PDF salvo em {Path.GetFileName(saveFileDialog.FileName)}.";
            LicenseFeedbackText.Foreground = CreateFrozenBrush(Color.FromRgb(21, 128, 61));
            ConversionManager.RevealPathInExplorer(saveFileDialog.FileName);
        }
        catch (Exception ex)
        {
            LicenseFeedbackText.Text = $"Erro ao exportar certificado: {ex.Message}";
            LicenseFeedbackText.Foreground = CreateFrozenBrush(Color.FromRgb(185, 28, 28));
        }
    }

    /// <summary>
    /// Activates from a .aurakey file, using the same holder and ledger fields as key activation,
    /// and reports the result the same way.
    /// </summary>
    private async void OnImportAuraKeyClicked(object sender, RoutedEventArgs e)
    {
        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Selecionar Certificado de Licença Órbita Docs (.aurakey)",
            Filter = "Certificado Órbita Docs (*.aurakey)|*.aurakey|Todos os arquivos (*.*)|*.*"
        };

        if (openFileDialog.ShowDialog() != true) return;

        (bool success, string message, _) = await LicenseManager.Instance.ActivateFromAuraKeyFileAsync(
            openFileDialog.FileName,
            LicenseHolderBox.Text,
            LicenseLedgerFolderBox.Text);

        LicenseFeedbackText.Text = message;
        LicenseFeedbackText.Foreground = CreateFrozenBrush(success ? Color.FromRgb(21, 128, 61) : Color.FromRgb(185, 28, 28));
        RefreshLicenseUi();
    }

    /// <summary>
    /// Looks for the terms file next to the executable first, then in the current directory, and
    /// opens the first one found with its default application. If neither exists, an error is shown
    /// instead.
    /// </summary>
    private void OnOpenCopyrightTermsClicked(object sender, RoutedEventArgs e)
    {
        string? docPath = new[]
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DIREITOS-AUTORAIS-E-TERMOS.txt"),
            Path.Combine(Directory.GetCurrentDirectory(), "DIREITOS-AUTORAIS-E-TERMOS.txt")
        }.FirstOrDefault(File.Exists);

        if (docPath is null)
        {
            LicenseFeedbackText.Text = "Arquivo DIREITOS-AUTORAIS-E-TERMOS.txt não encontrado nesta pasta.";
            LicenseFeedbackText.Foreground = CreateFrozenBrush(Color.FromRgb(185, 28, 28));
            return;
        }

        Process.Start(new ProcessStartInfo(docPath) { UseShellExecute = true });
    }

    /// <summary>
    /// Uses the same lookup order and fallback as the terms file, for the third-party notices.
    /// </summary>
    private void OnOpenThirdPartyNoticesClicked(object sender, RoutedEventArgs e)
    {
        string? docPath = new[]
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "THIRD-PARTY-NOTICES.txt"),
            Path.Combine(Directory.GetCurrentDirectory(), "THIRD-PARTY-NOTICES.txt")
        }.FirstOrDefault(File.Exists);

        if (docPath is null)
        {
            LicenseFeedbackText.Text = "Arquivo THIRD-PARTY-NOTICES.txt não encontrado nesta pasta.";
            LicenseFeedbackText.Foreground = CreateFrozenBrush(Color.FromRgb(185, 28, 28));
            return;
        }

        Process.Start(new ProcessStartInfo(docPath) { UseShellExecute = true });
    }

    // ==========================================
    // HELPERS VISUAIS E PALETA MARKETING
    // ==========================================
    private static readonly Brush ActiveModeBrush = CreateFrozenGradient(Color.FromRgb(2, 132, 199), Color.FromRgb(14, 165, 233));
    /// <summary>
    /// The mode-toggle and badge palettes are frozen once and shared. ActiveModeBrush, declared
    /// just above, is the blue gradient for the selected mode button.
    /// </summary>
    private static readonly Brush InactiveModeBrush = CreateFrozenBrush(Color.FromRgb(226, 232, 240));
    private static readonly Brush ActiveTextBrush = Brushes.White;
    private static readonly Brush InactiveTextBrush = CreateFrozenBrush(Color.FromRgb(15, 23, 42));

    private static readonly Brush CyanBadgeBg = CreateFrozenBrush(Color.FromRgb(224, 242, 254));
    private static readonly Brush SlateBadgeBg = CreateFrozenBrush(Color.FromRgb(241, 245, 249));
    private static readonly Brush BlueBadgeBg = CreateFrozenBrush(Color.FromRgb(239, 246, 255));
    private static readonly Brush EmeraldBadgeBg = CreateFrozenBrush(Color.FromRgb(220, 252, 231));

    private static readonly Brush SkyFgBrush = CreateFrozenBrush(Color.FromRgb(2, 132, 199));
    private static readonly Brush EmeraldFgBrush = CreateFrozenBrush(Color.FromRgb(21, 128, 61));
    private static readonly Brush SlateFgBrush = CreateFrozenBrush(Color.FromRgb(71, 85, 105));

    /// <summary>
    /// A frozen solid brush built from a Color. It freezes the same way as FrozenBrush but takes a
    /// Color and is typed as Brush.
    /// </summary>
    private static Brush CreateFrozenBrush(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The gradient runs from the left edge to the right edge and ends halfway down, in coordinates
    /// relative to the painted element.
    /// </summary>
    private static Brush CreateFrozenGradient(Color left, Color right)
    {
        var brush = new LinearGradientBrush(left, right, new Point(0, 0), new Point(1, 0.5));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Window message hook that flags a system-menu close, which covers Alt+F4 and the title-bar
    /// close command, before Closing runs. The low four bits of wParam are masked off because the
    /// system uses them internally. Returning zero without setting handled lets normal processing
    /// continue.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WM_SYSCOMMAND = 0x0112;
        const int SC_CLOSE = 0xF060;

        if (msg == WM_SYSCOMMAND && (wParam.ToInt64() & 0xFFF0) == SC_CLOSE)
        {
            _userRequestedClose = true;
        }

        return IntPtr.Zero;
    }
}
