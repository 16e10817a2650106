/*
 * Builds and drives a borderless, transparent WPF window for screen recording that switches
 * between a setup panel and a small floating HUD. The setup panel gathers a capture rectangle, MP4
 * or GIF output, a frame rate and four options into fields and checkboxes. Starting a recording
 * copies these into ScreenRecordingOptions for a new ScreenRecorderService. A RecorderUiState
 * value controls the recording actions: Idle allows a start, Countdown can only be cancelled,
 * Recording can be paused, stopped or cancelled, and Encoding ignores start, stop and cancel until
 * the save finishes. Each way out of a recording goes through RestoreSetupMode. Results are
 * reported through ConversionManager and, after a successful save, shown in a banner on the setup
 * panel.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TaldeBex.Models;
using TaldeBex.Services;
using WpfBrushes = System.Windows.Media.Brushes;

namespace TaldeBex.UI.Tools;

/// <summary>
/// The class is not partial and builds its whole visual tree in the constructor, so each control
/// used later is kept in a readonly field assigned there.
/// </summary>
public sealed class ScreenRecorderWindow : Window
{
    /// <summary>
    /// Region to capture, as a System.Drawing rectangle. Each assignment goes through
    /// NormalizeEvenRect, so the width and height are even and at least 64.
    /// </summary>
    private System.Drawing.Rectangle _captureRect;
    /// <summary>
    /// Frame rate given to the recorder. The default of 30 matches the preselected 30 button, and
    /// SetFps only ever sets 15, 30 or 60.
    /// </summary>
    private int _fps = 30;
    /// <summary>
    /// True selects GIF output instead of MP4. It also chooses the HUD saving label and the result
    /// message.
    /// </summary>
    private bool _outputGif;

    /// <summary>
    /// Current phase of the flow, Idle by default. It moves Idle, then Countdown (optional), then
    /// Recording, then Encoding, and RestoreSetupMode sets it back to Idle.
    /// </summary>
    private ScreenRecorderWindow.RecorderUiState _uiState;
    /// <summary>
    /// Recorder for the current run, created at each start. It is disposed and cleared when
    /// recording ends, fails or is cancelled, and when the window closes.
    /// </summary>
    private ScreenRecorderService? _recorder;
    /// <summary>
    /// Exists only during the countdown. Cancelling it ends the delay loop in
    /// StartRecordingFlowAsync.
    /// </summary>
    private CancellationTokenSource? _countdownCts;
    /// <summary>
    /// Updates the HUD elapsed time and pulses the record dot while recording.
    /// </summary>
    private readonly DispatcherTimer _hudTimer;
    /// <summary>
    /// Path of the latest successful save, used by the banner's folder and trim buttons. It is
    /// empty until the first save.
    /// </summary>
    private string _lastSavedPath = string.Empty;

    private readonly Border _outerShell;
    /// <summary>
    /// _setupContainer and _hudContainer share one Grid cell inside _outerShell, and only one of
    /// them is visible at a time.
    /// </summary>
    private readonly Grid _setupContainer;
    private readonly Border _hudContainer;

    private readonly Button _fullScreenBtn;
    private readonly Button _regionBtn;
    private readonly TextBlock _areaInfoText;
    private readonly Button _mp4Btn;
    private readonly Button _gifBtn;
    private readonly Button _fps15Btn;
    private readonly Button _fps30Btn;
    private readonly Button _fps60Btn;
    private readonly CheckBox _cursorCheck;
    private readonly CheckBox _clicksCheck;
    private readonly CheckBox _countdownCheck;
    private readonly CheckBox _topmostCheck;
    private readonly Button _startBtn;
    private readonly Border _resultBanner;
    private readonly TextBlock _resultTitleText;
    private readonly TextBlock _resultMetaText;
    private readonly Button _trimStudioBtn;

    /// <summary>
    /// HUD widgets; they are seen only while _hudContainer is visible.
    /// </summary>
    private readonly System.Windows.Shapes.Ellipse _recDot;
    private readonly TextBlock _hudTimerText;
    private readonly TextBlock _hudStateText;
    private readonly Button _pauseResumeBtn;
    private readonly Button _stopSaveBtn;
    private readonly Button _cancelHudBtn;

    /// <summary>
    /// Window position saved when a recording starts, so RestoreSetupMode can put the setup panel
    /// back. NaN means nothing has been saved yet.
    /// </summary>
    private double _savedLeft = double.NaN;
    private double _savedTop = double.NaN;
    /// <summary>
    /// Flipped on each tick that is not paused, so the record dot alternates between full and 0.35
    /// opacity.
    /// </summary>
    private bool _pulseBright = true;

    public ScreenRecorderWindow()
    {
        // Starts with the whole primary monitor. If there is no primary screen, it falls back to
        // the virtual screen bounds from ScreenCaptureService.
        var bounds = System.Windows.Forms.Screen.PrimaryScreen?.Bounds
                     ?? ScreenCaptureService.GetVirtualScreenBounds();
        _captureRect = NormalizeEvenRect(bounds);

        Title           = "Órbita Docs — Gravador de Tela";
        Icon            = BrandAssets.CreateWpfLogoImage(64);
        // WPF requires WindowStyle.None when AllowsTransparency is true. With the transparent
        // background, the rounded _outerShell and its shadow are the only visible chrome.
        WindowStyle     = WindowStyle.None;
        AllowsTransparency = true;
        Background      = System.Windows.Media.Brushes.Transparent;
        ResizeMode      = ResizeMode.NoResize;
        Topmost         = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // SizeToContent lets the window shrink to the HUD and grow back to the setup panel as
        // their visibility swaps.
        SizeToContent   = SizeToContent.WidthAndHeight;

        // ── SETUP CONTAINER ─────────────────────────────────────
        _setupContainer = new Grid { Width = 446 };
        // Row 0 holds the custom title bar and row 1 the setup controls.
        _setupContainer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _setupContainer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var titleBar = BuildTitleBar();
        Grid.SetRow(titleBar, 0);
        _setupContainer.Children.Add(titleBar);

        // Setup content host
        var setupContent = new StackPanel { Margin = new Thickness(20, 16, 20, 20) };
        Grid.SetRow(setupContent, 1);
        _setupContainer.Children.Add(setupContent);

        // ── ÁREA DE CAPTURA ───────────────────────────────────────
        setupContent.Children.Add(ToolWindowShared.CreateSectionLabel("ÁREA DE CAPTURA"));

        var areaCard = CreateGlassCard(new Thickness(12));
        var areaOuter = new StackPanel();

        // Two equal star columns with a 10 px spacer give the two segment buttons the same width.
        var segmentHost = new Grid();
        segmentHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        segmentHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        segmentHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Segment buttons behave like radio buttons: the click handlers recolour both through
        // UpdateSegmentVisual.
        _fullScreenBtn = CreateSegmentButton("Tela Cheia", isSelected: true, onClick: (_, _) => SelectPrimaryScreen());
        Grid.SetColumn(_fullScreenBtn, 0);
        segmentHost.Children.Add(_fullScreenBtn);

        // The highlight moves to this button only when the overlay reports a region back.
        _regionBtn = CreateSegmentButton("Selecionar Região", isSelected: false, onClick: (_, _) => OpenRegionPicker());
        Grid.SetColumn(_regionBtn, 2);
        segmentHost.Children.Add(_regionBtn);

        areaOuter.Children.Add(segmentHost);

        // Shows the current capture size and origin, and is refreshed by UpdateAreaInfoLabel
        // whenever _captureRect changes.
        _areaInfoText = new TextBlock
        {
            Foreground  = ToolWindowShared.TangerineBrush,
            FontFamily  = new System.Windows.Media.FontFamily("Consolas"),
            FontSize    = 12,
            FontWeight  = FontWeights.SemiBold,
            Margin      = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        areaOuter.Children.Add(_areaInfoText);

        areaCard.Child = areaOuter;
        setupContent.Children.Add(areaCard);

        // ── FORMATO & FPS ─────────────────────────────────────────
        var gridCard = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        // The format column gets 1.15 star against 1 for the frame-rate column, so it is slightly
        // wider.
        gridCard.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
        gridCard.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        gridCard.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var col1 = new StackPanel();
        col1.Children.Add(ToolWindowShared.CreateSectionLabel("FORMATO"));

        var formatCard = CreateGlassCard(new Thickness(6));
        var formatSegHost = new Grid();
        formatSegHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        formatSegHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        formatSegHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Choosing a format only stores _outputGif, which is read when the next recording starts
        // and again when it is saved.
        _mp4Btn = CreateSegmentButton("MP4 H.264", isSelected: true, onClick: (_, _) => SetFormat(gif: false));
        _gifBtn = CreateSegmentButton("GIF Animado", isSelected: false, onClick: (_, _) => SetFormat(gif: true));
        
        Grid.SetColumn(_mp4Btn, 0);
        Grid.SetColumn(_gifBtn, 2);
        formatSegHost.Children.Add(_mp4Btn);
        formatSegHost.Children.Add(_gifBtn);
        
        formatCard.Child = formatSegHost;
        col1.Children.Add(formatCard);
        Grid.SetColumn(col1, 0);
        gridCard.Children.Add(col1);

        var col2 = new StackPanel();
        col2.Children.Add(ToolWindowShared.CreateSectionLabel("TAXA DE QUADROS"));

        var fpsCard = CreateGlassCard(new Thickness(6));
        var fpsSegHost = new Grid();
        // Three equal columns, with 5 px spacers in columns 1 and 3, hold the 15, 30 and 60
        // buttons.
        fpsSegHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fpsSegHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        fpsSegHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fpsSegHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        fpsSegHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _fps15Btn = CreateSegmentButton("15", isSelected: false, onClick: (_, _) => SetFps(15));
        _fps30Btn = CreateSegmentButton("30", isSelected: true, onClick: (_, _) => SetFps(30));
        _fps60Btn = CreateSegmentButton("60", isSelected: false, onClick: (_, _) => SetFps(60));
        
        Grid.SetColumn(_fps15Btn, 0);
        Grid.SetColumn(_fps30Btn, 2);
        Grid.SetColumn(_fps60Btn, 4);
        fpsSegHost.Children.Add(_fps15Btn);
        fpsSegHost.Children.Add(_fps30Btn);
        fpsSegHost.Children.Add(_fps60Btn);

        fpsCard.Child = fpsSegHost;
        col2.Children.Add(fpsCard);
        Grid.SetColumn(col2, 2);
        gridCard.Children.Add(col2);

        setupContent.Children.Add(gridCard);

        // ── OPÇÕES DE GRAVAÇÃO (CHECKBOXES) ───────────────────────
        var optionsCard = CreateGlassCard(new Thickness(14, 11, 14, 11));
        optionsCard.Margin = new Thickness(0, 14, 0, 0);

        var checksGrid = new Grid();
        checksGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        checksGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        checksGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        checksGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // All four options start checked. The cursor, click and countdown boxes are read once when
        // a recording starts, so a change applies to the next run.
        _cursorCheck    = CreateOptionCheck("Mostrar Cursor", isChecked: true);
        _clicksCheck    = CreateOptionCheck("Destaque de Cliques", isChecked: true);
        _countdownCheck = CreateOptionCheck("Contagem 3s", isChecked: true);
        _topmostCheck   = CreateOptionCheck("Sempre no Topo", isChecked: true);

        // Topmost follows this box in setup mode. SwitchToFloatingHudMode turns it on during
        // recording, and RestoreSetupMode applies the box again afterwards.
        _topmostCheck.Checked += (_, _) => Topmost = true;
        _topmostCheck.Unchecked += (_, _) => Topmost = false;

        Grid.SetRow(_cursorCheck, 0); Grid.SetColumn(_cursorCheck, 0);
        Grid.SetRow(_clicksCheck, 0); Grid.SetColumn(_clicksCheck, 1);
        Grid.SetRow(_countdownCheck, 1); Grid.SetColumn(_countdownCheck, 0);
        Grid.SetRow(_topmostCheck, 1); Grid.SetColumn(_topmostCheck, 1);

        _countdownCheck.Margin = new Thickness(0, 8, 0, 0);
        _topmostCheck.Margin = new Thickness(0, 8, 0, 0);

        checksGrid.Children.Add(_cursorCheck);
        checksGrid.Children.Add(_clicksCheck);
        checksGrid.Children.Add(_countdownCheck);
        checksGrid.Children.Add(_topmostCheck);

        optionsCard.Child = checksGrid;
        setupContent.Children.Add(optionsCard);

        // ── START BUTTON ───────────────────────────────────────────
        _startBtn = ToolWindowShared.CreatePrimaryButton("Iniciar Gravação", (_, _) => ToggleStartOrStop());
        _startBtn.FontSize = 14.5;
        _startBtn.Padding = new Thickness(20, 13, 20, 13);
        _startBtn.Margin = new Thickness(0, 16, 0, 0);
        setupContent.Children.Add(_startBtn);

        // ── RESULTADO REALIZADO ─────────────────────────────────────
        _resultTitleText = new TextBlock { Foreground = ToolWindowShared.TextPrimary, FontWeight = FontWeights.SemiBold, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis };
        _resultMetaText  = new TextBlock { Foreground = ToolWindowShared.TextSecondary, FontSize = 11.5, Margin = new Thickness(0, 2, 0, 0) };
        // Its visibility is set for each result in ShowResultBanner.
        _trimStudioBtn   = ToolWindowShared.CreateSecondaryButton("Cortar no Estúdio", (_, _) => OpenLastRecordingInTrimStudio(), new Thickness(10, 6, 10, 6));
        _trimStudioBtn.FontSize = 11.5;
        
        // The banner that holds this button becomes visible only in ShowResultBanner after a
        // successful save, so _lastSavedPath is already set when it can be clicked.
        var openFolderBtn = ToolWindowShared.CreateSecondaryButton("Abrir Pasta", (_, _) => ConversionManager.RevealPathInExplorer(_lastSavedPath), new Thickness(10, 6, 10, 6));
        openFolderBtn.FontSize = 11.5;
        openFolderBtn.Margin = new Thickness(6, 0, 0, 0);

        var actionRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 9, 0, 0) };
        actionRow.Children.Add(_trimStudioBtn);
        actionRow.Children.Add(openFolderBtn);

        var resultStack = new StackPanel();
        resultStack.Children.Add(_resultTitleText);
        resultStack.Children.Add(_resultMetaText);
        resultStack.Children.Add(actionRow);

        // Hidden until a save succeeds, and hidden again when the next recording starts.
        _resultBanner = new Border
        {
            Background = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(0xF0, 0xF9, 0xFF)),
            BorderBrush = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(0xBA, 0xE6, 0xFD)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 14, 0, 0),
            Visibility = Visibility.Collapsed,
            Child = resultStack
        };
        setupContent.Children.Add(_resultBanner);

        // ── HUD CONTAINER (Borderless Recorder UI) ──────────────────
        _recDot = new System.Windows.Shapes.Ellipse
        {
            Width = 11,
            Height = 11,
            Fill = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26)),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        // Shows the countdown seconds first, then the recorded time written by OnHudTimerTick.
        _hudTimerText = new TextBlock
        {
            Text = "00:00",
            Foreground = ToolWindowShared.TextPrimary,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };

        // State label: PREPARAR during the countdown, REC or PAUSA while recording, and a saving
        // message while encoding.
        _hudStateText = new TextBlock
        {
            Text = "REC",
            Foreground = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26)),
            FontSize = 10.5,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(7, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        _pauseResumeBtn = ToolWindowShared.CreateSecondaryButton("Pausar", (_, _) => TogglePauseResume(), new Thickness(11, 6, 11, 6));
        _pauseResumeBtn.FontSize = 12;
        _pauseResumeBtn.Margin = new Thickness(0, 0, 6, 0);

        // StopAndSaveRecordingAsync checks the state itself, so a second click during encoding
        // returns at once. The button is also disabled then.
        _stopSaveBtn = ToolWindowShared.CreatePrimaryButton("Parar e Salvar", async (_, _) => await StopAndSaveRecordingAsync());
        _stopSaveBtn.FontSize = 12;
        _stopSaveBtn.Padding = new Thickness(12, 6, 12, 6);
        _stopSaveBtn.Margin = new Thickness(0, 0, 6, 0);

        // Cancels the countdown or throws away the recording. It is disabled during encoding.
        _cancelHudBtn = ToolWindowShared.CreateStyledButton("✕", CreateFrozenBrush(System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26)), WpfBrushes.White, (_, _) => CancelActiveRecordingOrCountdown(), new Thickness(10, 6, 10, 6));
        _cancelHudBtn.FontSize = 12;
        _cancelHudBtn.ToolTip = "Cancelar gravação";

        var hudStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        hudStack.Children.Add(_recDot);
        hudStack.Children.Add(_hudTimerText);
        hudStack.Children.Add(_hudStateText);
        hudStack.Children.Add(_pauseResumeBtn);
        hudStack.Children.Add(_stopSaveBtn);
        hudStack.Children.Add(_cancelHudBtn);

        // The HUD has no title bar, so the whole border works as a drag handle.
        _hudContainer = new Border
        {
            Padding = new Thickness(14, 10, 14, 10),
            Cursor = System.Windows.Input.Cursors.SizeAll,
            Visibility = Visibility.Collapsed,
            Child = hudStack
        };
        _hudContainer.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                // DragMove throws InvalidOperationException when the left button is not down. The
                // state check and the empty catch keep that from escaping the handler.
                try { DragMove(); } catch { }
            }
        };

        // ── OUTER SHELL ───────────────────────────────────────────
        var mainHost = new Grid();
        // Both containers sit in the same cell, and their visibility decides which one is drawn.
        mainHost.Children.Add(_setupContainer);
        mainHost.Children.Add(_hudContainer);

        // The 12 px margin leaves room inside the transparent window for the drop shadow's blur.
        // Without it, the blur would be cut off at the window edge.
        _outerShell = new Border
        {
            Margin = new Thickness(12),
            Background = ToolWindowShared.WindowBg,
            BorderBrush = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(0xCB, 0xD5, 0xE1)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(15),
            Effect = new DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0x0F, 0x17, 0x2A),
                BlurRadius = 20,
                ShadowDepth = 4,
                Opacity = 0.22
            },
            Child = mainHost
        };

        Content = _outerShell;

        // ── TIMER PULSE EVENT ──────────────────────────────────────
        _hudTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // A 250 ms interval keeps the seconds display current and makes the dot blink on and off
        // twice a second.
        _hudTimer.Tick += OnHudTimerTick;

        // Fills the area label for the starting full-screen rectangle.
        UpdateAreaInfoLabel();

        KeyDown += (_, e) =>
        {
            // Escape closes the window only from the setup panel. During countdown, recording or
            // encoding it is ignored, so a keypress cannot end a capture.
            if (e.Key == Key.Escape && _uiState == RecorderUiState.Idle)
                Close();
        };

        Closing += (_, _) =>
        {
            // Closing shuts things down without saving: the timer stops, a pending countdown is
            // cancelled and any active recorder is disposed.
            _hudTimer.Stop();
            _countdownCts?.Cancel();
            _recorder?.Dispose();
            _recorder = null;
        };
    }

    // ── PUBLIC CONTROL EVENTS ───────────────────────────────────────
    public void ToggleStartOrStop()
    {
        // The method touches controls and state owned by the UI thread, so calls from other
        // threads are run on the dispatcher synchronously.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(ToggleStartOrStop);
            return;
        }

        // Encoding has no case, so requests made while saving are ignored. The async flows start
        // without being awaited and report their own errors.
        switch (_uiState)
        {
            case RecorderUiState.Idle:
                _ = StartRecordingFlowAsync();
                break;
            case RecorderUiState.Countdown:
                CancelActiveRecordingOrCountdown();
                break;
            case RecorderUiState.Recording:
                _ = StopAndSaveRecordingAsync();
                break;
        }
    }

    private async Task StartRecordingFlowAsync()
    {
        // Stops a second start from running while one is already under way.
        if (_uiState != RecorderUiState.Idle) return;

        _resultBanner.Visibility = Visibility.Collapsed;
        // Saves the setup position before the HUD moves the window to the bottom of the screen.
        _savedLeft = Left;
        _savedTop = Top;

        // The countdown option is read once here, so changing it later does not affect this run.
        bool runCountdown = _countdownCheck.IsChecked == true;

        SwitchToFloatingHudMode();

        if (runCountdown)
        {
            // Pause and stop are hidden, so cancel is the only HUD action during the countdown.
            _uiState = RecorderUiState.Countdown;
            _countdownCts = new CancellationTokenSource();
            _pauseResumeBtn.Visibility = Visibility.Collapsed;
            _stopSaveBtn.Visibility = Visibility.Collapsed;
            _hudStateText.Text = "PREPARAR";
            _hudStateText.Foreground = ToolWindowShared.TangerineBrush;

            try
            {
                // Shows 00:03, 00:02 and 00:01, one second each. Capture begins after the third
                // delay, about three seconds after the click.
                for (int sec = 3; sec >= 1; sec--)
                {
                    _hudTimerText.Text = $"00:0{sec}";
                    await Task.Delay(1000, _countdownCts.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from CancelActiveRecordingOrCountdown or from closing the
                // window. The flow returns to setup without creating a recorder, and the finally
                // block still disposes the token source.
                RestoreSetupMode();
                return;
            }
            finally
            {
                // Cleared on every outcome, so later calls to _countdownCts?.Cancel find null.
                _countdownCts.Dispose();
                _countdownCts = null;
            }
        }

        try
        {
            // The options are a snapshot of the current settings, so later changes only affect the
            // next recording.
            var options = new ScreenRecordingOptions
            {
                CaptureRect = _captureRect,
                Fps = _fps,
                OutputGif = _outputGif,
                CaptureCursor = _cursorCheck.IsChecked == true,
                HighlightClicks = _clicksCheck.IsChecked == true
            };

            // Any leftover recorder is disposed before a new one replaces it.
            _recorder?.Dispose();
            _recorder = new ScreenRecorderService(options);
            _recorder.Start();

            // The state becomes Recording only after Start returns without throwing.
            _uiState = RecorderUiState.Recording;
            _pauseResumeBtn.Visibility = Visibility.Visible;
            _pauseResumeBtn.Content = "Pausar";
            _stopSaveBtn.Visibility = Visibility.Visible;
            _stopSaveBtn.IsEnabled = true;
            _cancelHudBtn.IsEnabled = true;

            _hudStateText.Text = "REC";
            _hudStateText.Foreground = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26));
            _hudTimerText.Text = "00:00";
            // The timer starts last, once the recorder and state are ready for its first tick.
            _hudTimer.Start();
        }
        catch (Exception ex)
        {
            // On any start failure the recorder is dropped, the setup panel comes back and the
            // error goes to ConversionManager, instead of being lost in the un-awaited task.
            _recorder?.Dispose();
            _recorder = null;
            RestoreSetupMode();
            ConversionManager.Instance.ReportExternalResult(new ConversionResult
            {
                Success = false,
                ErrorMessage = ex.Message,
                Message = "Falha ao iniciar gravação: " + ex.Message
            });
        }
    }

    private void TogglePauseResume()
    {
        // Only works while recording; it is ignored during countdown and encoding.
        if (_recorder is null || _uiState != RecorderUiState.Recording) return;

        // The recorder's IsPaused decides the direction, and the button text and label follow it.
        if (_recorder.IsPaused)
        {
            _recorder.Resume();
            _pauseResumeBtn.Content = "Pausar";
            _hudStateText.Text = "REC";
            _hudStateText.Foreground = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26));
        }
        else
        {
            _recorder.Pause();
            _pauseResumeBtn.Content = "Retomar";
            _hudStateText.Text = "PAUSA";
            _hudStateText.Foreground = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(0xD9, 0x77, 0x06));
            // Keeps the dot fully visible while paused, because OnHudTimerTick stops pulsing when
            // IsPaused is true.
            _recDot.Opacity = 1.0;
        }
    }

    private async Task StopAndSaveRecordingAsync()
    {
        // Returns at once unless recording. This also blocks a second stop while encoding.
        if (_recorder is null || _uiState != RecorderUiState.Recording) return;

        // The Encoding state and the disabled stop and cancel buttons leave the HUD inert until
        // StopAndSaveAsync finishes.
        _uiState = RecorderUiState.Encoding;
        _hudTimer.Stop();
        _recDot.Opacity = 1.0;
        _pauseResumeBtn.Visibility = Visibility.Collapsed;
        _stopSaveBtn.IsEnabled = false;
        _cancelHudBtn.IsEnabled = false;

        _hudStateText.Text = _outputGif ? "GERANDO GIF..." : "SALVANDO MP4...";
        _hudStateText.Foreground = ToolWindowShared.TangerineBrush;

        // Times only the stop-and-save call, so the reported Duration is the time spent saving,
        // not the recorded length.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            string savedPath = await _recorder.StopAndSaveAsync();
            sw.Stop();
            _lastSavedPath = savedPath;

            // The size is reported as 0 if the returned path does not exist.
            long sizeBytes = File.Exists(savedPath) ? new FileInfo(savedPath).Length : 0;

            ConversionManager.Instance.ReportExternalResult(new ConversionResult
            {
                Success = true,
                SourcePath = savedPath,
                OutputPath = savedPath,
                OutputSizeBytes = sizeBytes,
                Duration = sw.Elapsed,
                Message = _outputGif ? "GIF gravado: " + Path.GetFileName(savedPath) : "Gravação MP4 salva: " + Path.GetFileName(savedPath)
            });

            // Setup mode comes back first so the banner appears in the visible panel.
            // RecordedDuration is read here, before the finally block disposes the recorder.
            RestoreSetupMode();
            ShowResultBanner(savedPath, sizeBytes, _recorder.RecordedDuration);
        }
        catch (Exception ex)
        {
            // A save failure also returns to setup, but no banner is shown and _lastSavedPath
            // keeps its previous value.
            RestoreSetupMode();
            ConversionManager.Instance.ReportExternalResult(new ConversionResult
            {
                Success = false,
                ErrorMessage = ex.Message,
                Message = "Falha ao salvar gravação: " + ex.Message
            });
        }
        finally
        {
            // Runs on both success and failure, leaving _recorder null for the next start.
            _recorder?.Dispose();
            _recorder = null;
        }
    }

    private void CancelActiveRecordingOrCountdown()
    {
        // During the countdown only the token is cancelled. The awaiting loop in
        // StartRecordingFlowAsync then restores setup mode.
        if (_uiState == RecorderUiState.Countdown)
        {
            _countdownCts?.Cancel();
        }
        else if (_uiState == RecorderUiState.Recording)
        {
            // During recording the capture is cancelled and thrown away without saving. In Idle
            // and Encoding this method does nothing.
            _hudTimer.Stop();
            _recorder?.Cancel();
            _recorder?.Dispose();
            _recorder = null;
            RestoreSetupMode();
        }
    }

    private void OnHudTimerTick(object? sender, EventArgs e)
    {
        // Ticks that arrive after the state has left Recording are ignored.
        if (_recorder is null || _uiState != RecorderUiState.Recording) return;

        var elapsed = _recorder.RecordedDuration;
        // Hours appear only from one hour upward: 125 s shows 02:05 and 3725 s shows 01:02:05.
        // TotalHours is cast to int, so hours are not limited to the 0 to 23 component.
        _hudTimerText.Text = elapsed.TotalHours >= 1 
            ? $"{(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}"
            : $"{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";

        // While paused, the dot stays solid and _pulseBright keeps its value.
        if (!_recorder.IsPaused)
        {
            _pulseBright = !_pulseBright;
            _recDot.Opacity = _pulseBright ? 1.0 : 0.35;
        }
    }

    // ── LAYOUT TOGGLE ──────────────────────────────────────────────
    private void SwitchToFloatingHudMode()
    {
        // Collapsing the setup grid lets SizeToContent shrink the window to the HUD.
        _setupContainer.Visibility = Visibility.Collapsed;
        _hudContainer.Visibility = Visibility.Visible;

        // Forced to stay on top during recording, whatever the option says.
        Topmost = true;

        // Positioning waits until Loaded priority, so layout has re-measured the window and
        // ActualWidth and ActualHeight give the HUD size. Example: a work area starting at 0 and
        // 1920 wide with a 440 wide HUD gives Left 740, and Top sits 16 above the work area's
        // bottom.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var workArea = SystemParameters.WorkArea;
            Left = workArea.Left + (workArea.Width - ActualWidth) * 0.5;
            Top = workArea.Bottom - ActualHeight - 16;
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void RestoreSetupMode()
    {
        // Shared return path for a cancelled countdown, a failed start, a successful or failed
        // save, and a cancelled recording. It sets the state to Idle and turns the HUD buttons
        // back on for the next run.
        _uiState = RecorderUiState.Idle;
        _hudTimer.Stop();

        _hudContainer.Visibility = Visibility.Collapsed;
        _setupContainer.Visibility = Visibility.Visible;

        _stopSaveBtn.IsEnabled = true;
        _cancelHudBtn.IsEnabled = true;

        // Topmost goes back to the user's choice.
        Topmost = _topmostCheck.IsChecked == true;

        // Skipped until the first start has saved a position.
        if (!double.IsNaN(_savedLeft) && !double.IsNaN(_savedTop))
        {
            Left = _savedLeft;
            Top = _savedTop;
        }
    }

    private void ShowResultBanner(string savedPath, long sizeBytes, TimeSpan recordedDuration)
    {
        _resultTitleText.Text = Path.GetFileName(savedPath);
        // Size text comes from ConversionResult.FormatBytes. The mm\:ss format prints only the
        // minutes and seconds components of the recorded duration.
        _resultMetaText.Text  = $"{ConversionResult.FormatBytes(sizeBytes)} · Duração {recordedDuration:mm\\:ss}";
        // The trim button appears only for files ending in .mp4, compared without regard to case,
        // so it is hidden after a GIF save.
        _trimStudioBtn.Visibility = Path.GetExtension(savedPath).Equals(".mp4", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;
        _resultBanner.Visibility = Visibility.Visible;
    }

    private void OpenLastRecordingInTrimStudio()
    {
        // Does nothing if there has been no save yet or the file no longer exists.
        if (string.IsNullOrWhiteSpace(_lastSavedPath) || !File.Exists(_lastSavedPath)) return;
        // The studio opens as its own window, and this window stays open alongside it.
        var studio = new MediaTrimWindow(_lastSavedPath, false);
        studio.Show();
        studio.Activate();
    }

    // ── GEOMETRY / DISPLAY MAPPING ─────────────────────────────────
    private void SelectPrimaryScreen()
    {
        // Despite the segment's label, this takes the monitor that holds this window, found from
        // its handle. Before a handle exists it uses the primary screen, and it uses the virtual
        // screen bounds if no bounds are found.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var host = hwnd != IntPtr.Zero ? System.Windows.Forms.Screen.FromHandle(hwnd) : System.Windows.Forms.Screen.PrimaryScreen;
        var bounds = host?.Bounds ?? ScreenCaptureService.GetVirtualScreenBounds();
        _captureRect = NormalizeEvenRect(bounds);
        
        UpdateSegmentVisual(_fullScreenBtn, isSelected: true);
        UpdateSegmentVisual(_regionBtn, isSelected: false);
        UpdateAreaInfoLabel();
    }

    private void OpenRegionPicker()
    {
        // This window is hidden while the overlay is up so it does not get in the way of picking a
        // region. The overlay's Closed handler shows and activates it again.
        Hide();
        // If the overlay closes without calling this callback, the previous rectangle and segment
        // highlight stay as they were.
        var overlay = new ScreenCaptureOverlayWindow(CaptureQuickMode.RegionPickerOnly, captureRect =>
        {
            _captureRect = NormalizeEvenRect(captureRect);
            UpdateSegmentVisual(_fullScreenBtn, isSelected: false);
            UpdateSegmentVisual(_regionBtn, isSelected: true);
            UpdateAreaInfoLabel();
        });

        overlay.Closed += (_, _) =>
        {
            Show();
            Activate();
        };
        overlay.Show();
    }

    private void SetFormat(bool gif)
    {
        // Only stored here. It is read by the next StartRecordingFlowAsync and by the save
        // messages.
        _outputGif = gif;
        UpdateSegmentVisual(_mp4Btn, !gif);
        UpdateSegmentVisual(_gifBtn, gif);
    }

    private void SetFps(int fps)
    {
        // The highlight follows the value, so exactly one of the three buttons is lit for 15, 30
        // or 60.
        _fps = fps;
        UpdateSegmentVisual(_fps15Btn, fps == 15);
        UpdateSegmentVisual(_fps30Btn, fps == 30);
        UpdateSegmentVisual(_fps60Btn, fps == 60);
    }

    private void UpdateAreaInfoLabel()
    {
        // Example: a 1920 by 1080 screen at the origin shows "1920 × 1080 px  ·  (0, 0)".
        _areaInfoText.Text = $"{_captureRect.Width} × {_captureRect.Height} px  ·  ({_captureRect.Left}, {_captureRect.Top})";
    }

    // ── BUILDER HELPERS ────────────────────────────────────────────
    private Border BuildTitleBar()
    {
        // Title bar for the setup panel. Its top corners use radius 14 so it sits just inside the
        // shell's 15 radius and 1 px border.
        var bar = new Border
        {
            Background   = WpfBrushes.White,
            BorderBrush  = ToolWindowShared.BorderSubtle,
            BorderThickness = new Thickness(0, 0, 0, 1),
            CornerRadius = new CornerRadius(14, 14, 0, 0),
            Padding      = new Thickness(14, 0, 8, 0),
            Height       = 38,
            Cursor = System.Windows.Input.Cursors.Arrow
        };
        // Dragging the title bar moves the borderless window, with the same button check and empty
        // catch as the HUD.
        bar.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                try { DragMove(); } catch { }
            }
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var iconImage = new System.Windows.Controls.Image
        {
            Source = BrandAssets.CreateWpfLogoImage(24),
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 0, 8, 0)
        };
        // The 24 px logo is drawn at 18 px, so high-quality scaling keeps it smooth.
        RenderOptions.SetBitmapScalingMode(iconImage, BitmapScalingMode.HighQuality);
        titleStack.Children.Add(iconImage);
        titleStack.Children.Add(new TextBlock
        {
            Text = "Órbita Docs",
            Foreground = ToolWindowShared.TangerineBrush,
            FontWeight = FontWeights.Bold,
            FontSize   = 12.5,
            VerticalAlignment = VerticalAlignment.Center
        });
        titleStack.Children.Add(new TextBlock
        {
            Text = " · Gravador de Tela",
            Foreground = ToolWindowShared.TextPrimary,
            FontWeight = FontWeights.SemiBold,
            FontSize   = 12.5,
            VerticalAlignment = VerticalAlignment.Center
        });
        grid.Children.Add(titleStack);

        var chromeStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(chromeStack, 1);

        var chromeIconBrush = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(0x47, 0x55, 0x69));
        var minHoverBg = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(0xE2, 0xE8, 0xF0));
        var closeHoverBg = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26));

        // Custom minimize and close buttons take the place of the chrome removed by
        // WindowStyle.None. Their hover colours are swapped by hand in MouseEnter and MouseLeave.
        var minBtn = ToolWindowShared.CreateStyledButton("—", WpfBrushes.Transparent, chromeIconBrush, (_, _) => WindowState = WindowState.Minimized, new Thickness(9, 4, 9, 4));
        minBtn.FontSize = 11;
        minBtn.MouseEnter += (_, _) => { minBtn.Background = minHoverBg; minBtn.Foreground = ToolWindowShared.TextPrimary; };
        minBtn.MouseLeave += (_, _) => { minBtn.Background = WpfBrushes.Transparent; minBtn.Foreground = chromeIconBrush; };

        // Close raises the Closing handler set in the constructor, which stops the timer and
        // disposes any recorder.
        var closeBtn = ToolWindowShared.CreateStyledButton("✕", WpfBrushes.Transparent, chromeIconBrush, (_, _) => Close(), new Thickness(9, 4, 9, 4));
        closeBtn.FontSize = 11.5;
        closeBtn.MouseEnter += (_, _) => { closeBtn.Background = closeHoverBg; closeBtn.Foreground = WpfBrushes.White; };
        closeBtn.MouseLeave += (_, _) => { closeBtn.Background = WpfBrushes.Transparent; closeBtn.Foreground = chromeIconBrush; };

        chromeStack.Children.Add(minBtn);
        chromeStack.Children.Add(closeBtn);
        grid.Children.Add(chromeStack);

        bar.Child = grid;
        return bar;
    }

    private static System.Drawing.Rectangle NormalizeEvenRect(System.Drawing.Rectangle r)
    {
        // & ~1 clears the lowest bit, rounding an odd size down to even, and Math.Max then sets a
        // minimum of 64. Example: 1365 × 767 becomes 1364 × 766, and 50 × 40 becomes 64 × 64. Left
        // and Top are kept, so a small region grows to the right and down.
        int w = Math.Max(64, r.Width & ~1);
        int h = Math.Max(64, r.Height & ~1);
        return new System.Drawing.Rectangle(r.Left, r.Top, w, h);
    }

    private static Border CreateGlassCard(Thickness pad)
    {
        return new Border
        {
            Background = ToolWindowShared.CardBg,
            BorderBrush = ToolWindowShared.BorderSubtle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11),
            Padding = pad
        };
    }

    private static Button CreateSegmentButton(string label, bool isSelected, RoutedEventHandler onClick)
    {
        // Starts in the selected or unselected colours. UpdateSegmentVisual applies the same pair
        // of brushes later.
        var btn = ToolWindowShared.CreateStyledButton(label,
            isSelected ? ToolWindowShared.AccentGradientBrush : ToolWindowShared.SecondaryBtnBg,
            isSelected ? WpfBrushes.White : ToolWindowShared.TextPrimary,
            onClick,
            new Thickness(8, 7, 8, 7));
        btn.FontSize = 12;
        return btn;
    }

    private static void UpdateSegmentVisual(Button btn, bool isSelected)
    {
        btn.Background = isSelected ? ToolWindowShared.AccentGradientBrush : ToolWindowShared.SecondaryBtnBg;
        btn.Foreground = isSelected ? WpfBrushes.White : ToolWindowShared.TextPrimary;
    }

    private static CheckBox CreateOptionCheck(string label, bool isChecked)
    {
        return new CheckBox
        {
            Content = label,
            IsChecked = isChecked,
            Foreground = ToolWindowShared.TextPrimary,
            FontSize = 12.5,
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalContentAlignment = VerticalAlignment.Center
        };
    }

    private static SolidColorBrush CreateFrozenBrush(System.Windows.Media.Color c)
    {
        var b = new SolidColorBrush(c);
        // Freezing makes the brush read-only, so WPF skips change tracking and the brush can be
        // used from any thread.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Idle shows the setup panel. Countdown and Recording show the HUD, and Encoding covers the
    /// await in StopAndSaveRecordingAsync.
    /// </summary>
    private enum RecorderUiState { Idle, Countdown, Recording, Encoding }
}
