/*
 * Edits one media file and saves the result as a new copy. Video files get a small form with two
 * second sliders and an MP4 or GIF choice, and the work is handed to MediaConverter. Every other
 * file is decoded once to PCM when the window loads. The decoded audio is shown in three tabs:
 * trim with speed and reverse, multi-range bleep, and channel mixing. All three tabs share the
 * decoded wave, its duration and the peak arrays, and map mouse x to seconds as x / width ×
 * duration. Preview and save handlers copy the current settings into locals and process samples on
 * a pool task; they then either play the result from memory or write a 16-bit WAV, report it to
 * ConversionManager and close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TaldeBex.Services;
using TaldeBex.Services.Converters;
using TaldeBex.Models;
using Path = System.IO.Path;

namespace TaldeBex.UI.Tools;

/// <summary>
/// Builds its entire visual tree in code. Exactly one of the two Build methods runs, so the fields
/// of the other UI stay null, and every handler guards against that.
/// </summary>
public sealed class MediaTrimWindow : Window
{
    private readonly string _sourcePath;
    /// <summary>
    /// Decided once in the constructor. It selects which UI is built and never changes afterwards.
    /// </summary>
    private readonly bool _isVideo;
    /// <summary>
    /// Used by the audio TabControl as its starting tab, and by LoadAudioWaveAsync to decide
    /// whether to add an example bleep range.
    /// </summary>
    private readonly int _initialTabIndex;

    /// <summary>
    /// Stays null until LoadAudioWaveAsync finishes decoding. Every audio handler returns early
    /// while it is null, so the buttons and canvases do nothing until the wave has loaded.
    /// </summary>
    private MediaConverter.PcmWave? _pcm;
    /// <summary>
    /// The player and the stream behind it are created together in PlayWaveInMemory and released
    /// together in StopPlayback. At most one pair exists at a time.
    /// </summary>
    private SoundPlayer? _player;
    /// <summary>
    /// Kept in a field because SoundPlayer reads from this stream while it plays. Disposing it
    /// early would cut the sound short.
    /// </summary>
    private MemoryStream? _playerStream;

    // Cor de Destaque Premium Aurora (Ciano Sky-500 / Blue-600)
    private static readonly Brush StageBg = Freeze(new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC)));
    /// <summary>
    /// Every brush passes through Freeze when the type initialises. Frozen brushes are immutable,
    /// so one instance can be shared by the many rectangles created on each redraw without WPF
    /// tracking changes to it.
    /// </summary>
    private static readonly Brush StripBg = Freeze(new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9)));
    private static readonly Brush SubtleBorder = Freeze(new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)));
    
    private static readonly Brush AuroraCyanBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x02, 0x84, 0xC7)));
    private static readonly Brush AuroraSkyBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x0E, 0xA5, 0xE9)));
    private static readonly Brush AuroraIndigoBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x03, 0x69, 0xA1)));
    
    private static readonly Brush DimmedBarBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)));
    /// <summary>
    /// Uses a low alpha, so the waveform bars drawn after the tint stay visible through the
    /// selection.
    /// </summary>
    private static readonly Brush SelectionTintBrush = Freeze(new SolidColorBrush(Color.FromArgb(30, 0x02, 0x84, 0xC7)));
    /// <summary>
    /// The fill is semi-transparent so the waveform stays readable under a bleep, while the opaque
    /// stroke below outlines the range.
    /// </summary>
    private static readonly Brush BleepFillBrush = Freeze(new SolidColorBrush(Color.FromArgb(55, 0xE1, 0x1D, 0x48)));
    private static readonly Brush BleepStrokeBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xE1, 0x1D, 0x48)));
    private static readonly Brush ChannelLeftBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x02, 0x84, 0xC7)));
    private static readonly Brush ChannelRightBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x0E, 0xA5, 0xE9)));

    /// <summary>
    /// The gradient runs from (0,0) to (0,1) in relative units, so it runs vertically inside each
    /// bar, whatever the bar's size.
    /// </summary>
    private static readonly Brush WaveformBarGradient = Freeze(new LinearGradientBrush(
        Color.FromRgb(0x02, 0x84, 0xC7),
        Color.FromRgb(0x0E, 0xA5, 0xE9),
        new Point(0, 0),
        new Point(0, 1)));

    /// <summary>
    /// Maps the boolean onto the string modes of the main constructor: true opens the bleep tab,
    /// false opens the trim tab.
    /// </summary>
    public MediaTrimWindow(string sourcePath, bool bleepMode)
        : this(sourcePath, bleepMode ? "bleep" : "trim")
    {
    }

    /// <summary>
    /// Works out the media kind and the starting tab, then builds one of the two layouts. Playback
    /// is always stopped when the window closes.
    /// </summary>
    public MediaTrimWindow(string sourcePath, string initialMode)
    {
        _sourcePath = sourcePath;
        // Only files classified as Video get the slider form. Every other category goes to the PCM
        // studio, which may still fail to decode and then reports the error in its status label.
        _isVideo = FileClassifier.Classify(sourcePath) == TaldeBex.Models.FileCategory.Video;
        // A null mode falls back to trim. Matching ignores case, so "Channels" gives index 2, and
        // any unknown string gives 0.
        _initialTabIndex = (initialMode ?? "trim").ToLowerInvariant() switch
        {
            "bleep" => 1,
            "channels" => 2,
            _ => 0
        };

        if (_isVideo)
        {
            BuildVideoTrimWindow();
        }
        else
        {
            BuildAudioStudioWindow();
        }

        // Closing the window while a preview plays would otherwise leave the SoundPlayer and its
        // MemoryStream alive. StopPlayback releases both.
        Closed += (_, _) => StopPlayback();
    }

    // ================= VÍDEO UI =================
    private double _durationSec = 10;
    /// <summary>
    /// Slider fields for the video form, created by BuildVideoTrimWindow. They stay null in audio
    /// mode, which is why every video handler checks them first.
    /// </summary>
    private Slider? _videoStartSlider;
    private Slider? _videoEndSlider;
    private TextBlock? _videoRangeText;
    private RadioButton? _videoMp4Radio;

    /// <summary>
    /// Lays out the title, range label, two sliders, the output format radios and the save button.
    /// The sliders start with a placeholder maximum of 10 seconds until the Loaded handler reads
    /// the real duration.
    /// </summary>
    private void BuildVideoTrimWindow()
    {
        ToolWindowShared.ConfigureWindow(this, "Cortar Vídeo · " + Path.GetFileName(_sourcePath), 560, 400);

        var root = new StackPanel { Margin = new Thickness(24) };

        root.Children.Add(new TextBlock
        {
            Text = "Cortar Vídeo · " + Path.GetFileName(_sourcePath),
            FontSize = 17.5,
            FontWeight = FontWeights.Bold,
            Foreground = ToolWindowShared.TextPrimary
        });

        // Shows a loading message at first. UpdateVideoLabel replaces it once the duration is
        // known, and again whenever a slider moves.
        _videoRangeText = new TextBlock
        {
            Text = "Lendo duração do vídeo...",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = AuroraSkyBrush,
            Margin = new Thickness(0, 8, 0, 18)
        };
        root.Children.Add(_videoRangeText);

        root.Children.Add(ToolWindowShared.CreateSectionLabel("Início (segundos):"));
        // Minimum, maximum and value are set in the initialiser, before the handler is attached,
        // so these starting values do not fire OnVideoRangeChanged.
        _videoStartSlider = new Slider { Minimum = 0, Maximum = 10, Value = 0, Margin = new Thickness(0, 0, 0, 14) };
        _videoStartSlider.ValueChanged += OnVideoRangeChanged;
        root.Children.Add(_videoStartSlider);

        root.Children.Add(ToolWindowShared.CreateSectionLabel("Fim (segundos):"));
        // The end value of 5 is temporary. The Loaded handler moves it to three quarters of the
        // real duration.
        _videoEndSlider = new Slider { Minimum = 0, Maximum = 10, Value = 5, Margin = new Thickness(0, 0, 0, 16) };
        _videoEndSlider.ValueChanged += OnVideoRangeChanged;
        root.Children.Add(_videoEndSlider);

        root.Children.Add(ToolWindowShared.CreateSectionLabel("Formato de Saída:", new Thickness(0, 2, 0, 6)));
        var fmtRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 20) };
        // Only the MP4 radio is kept as a field. GIF output is chosen when it is not checked, so
        // the GIF radio needs no reference of its own.
        _videoMp4Radio = new RadioButton { Content = "Vídeo MP4 (HD 720p)", IsChecked = true, GroupName = "VideoOutFmt", Margin = new Thickness(0, 0, 18, 0) };
        var gifRadio = new RadioButton { Content = "GIF Animado (máx. 6s)", GroupName = "VideoOutFmt" };
        fmtRow.Children.Add(_videoMp4Radio);
        fmtRow.Children.Add(gifRadio);
        root.Children.Add(fmtRow);

        root.Children.Add(ToolWindowShared.CreatePrimaryButton("Processar e Salvar Cópia", OnApplyVideoTrimClicked));

        Content = root;

        // Runs after the window is shown, so the form appears before the duration query finishes.
        // Any failure falls back to 10 seconds so the sliders stay usable. Setting the values
        // fires OnVideoRangeChanged. Example: an 8-second video gives both maximums 8, a start of
        // 0 and an end of 6.
        Loaded += async (_, _) =>
        {
            try
            {
                // A duration shorter than half a second is raised to 0.5, which keeps the sliders
                // from collapsing to zero width. ConfigureAwait(true) resumes on the UI thread,
                // which the slider updates below need.
                _durationSec = Math.Max(0.5, await MediaConverter.GetMediaDurationSecondsAsync(_sourcePath).ConfigureAwait(true));
            }
            catch
            {
                _durationSec = 10;
            }

            if (_videoStartSlider != null && _videoEndSlider != null)
            {
                _videoStartSlider.Maximum = _durationSec;
                _videoEndSlider.Maximum = _durationSec;
                _videoStartSlider.Value = 0;
                _videoEndSlider.Value = _durationSec * 0.75;
                UpdateVideoLabel();
            }
        };
    }

    /// <summary>
    /// Both sliders share this handler. It keeps the end at least 0.1 s after the start, without
    /// going past the duration. Example: start 4.0 and end 3.5 moves the end to 4.1. Setting the
    /// end re-enters the handler once, and the condition then no longer holds.
    /// </summary>
    private void OnVideoRangeChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_videoEndSlider == null || _videoStartSlider == null)
        {
            return;
        }

        // When the start sits at the duration, the end is capped at the same value and the gap can
        // stay below 0.1. OnApplyVideoTrimClicked applies the minimum gap again for that case.
        if (_videoEndSlider.Value < _videoStartSlider.Value + 0.1)
        {
            _videoEndSlider.Value = Math.Min(_durationSec, _videoStartSlider.Value + 0.1);
        }

        UpdateVideoLabel();
    }

    /// <summary>
    /// Rebuilds the whole label from the current slider values. The shown length is floored at
    /// zero, so a brief inversion never prints a negative time.
    /// </summary>
    private void UpdateVideoLabel()
    {
        if (_videoStartSlider == null || _videoEndSlider == null || _videoRangeText == null)
        {
            return;
        }

        var start = _videoStartSlider.Value;
        var end = _videoEndSlider.Value;
        _videoRangeText.Text = $"Intervalo: {FormatTime(start)} → {FormatTime(end)}  (Duração: {FormatTime(Math.Max(0, end - start))} de {FormatTime(_durationSec)})";
    }

    /// <summary>
    /// Disables the window while the conversion runs, and always closes it afterwards, whether the
    /// conversion succeeded or failed. Both outcomes go to ConversionManager instead of a dialog,
    /// so the window is never enabled again.
    /// </summary>
    private async void OnApplyVideoTrimClicked(object? sender, RoutedEventArgs e)
    {
        if (_videoStartSlider == null || _videoEndSlider == null)
        {
            return;
        }

        IsEnabled = false;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The source size is read before the conversion starts so the report can compare the input
        // and output sizes.
        var orig = new FileInfo(_sourcePath).Length;

        var startSec = _videoStartSlider.Value;
        // Applies the 0.1-second minimum length again, in case the slider handler could not move
        // the end far enough.
        var endSec = Math.Max(startSec + 0.1, _videoEndSlider.Value);

        // GIF is chosen whenever the MP4 radio is not checked, including when the radio field is
        // null.
        var useGif = !(_videoMp4Radio?.IsChecked == true);
        var settings = ConversionManager.Instance.Settings;
        var outDir = ImageConverter.ResolveOutputDir(_sourcePath, settings);
        var baseName = Path.GetFileNameWithoutExtension(_sourcePath);

        try
        {
            string outPath;
            if (useGif)
            {
                // Both branches use the same _trimmed suffix and only differ in extension. Whether
                // an existing file is replaced or a new name is picked depends on the
                // OverwriteExisting setting.
                outPath = ImageConverter.GetUniqueFilePath(outDir, baseName + "_trimmed", ".gif", settings.OverwriteExisting);
                await MediaConverter.ConvertVideoToAnimatedGifAsync(_sourcePath, outPath, TimeSpan.FromSeconds(startSec), TimeSpan.FromSeconds(endSec));
            }
            else
            {
                outPath = ImageConverter.GetUniqueFilePath(outDir, baseName + "_trimmed", ".mp4", settings.OverwriteExisting);
                // The same start and end TimeSpans bound the transcode, which uses the HD720p
                // video and High audio quality presets.
                await MediaConverter.TranscodeMediaFileAsync(
                    _sourcePath, outPath, ".mp4",
                    Windows.Media.MediaProperties.VideoEncodingQuality.HD720p,
                    Windows.Media.MediaProperties.AudioEncodingQuality.High,
                    TimeSpan.FromSeconds(startSec), TimeSpan.FromSeconds(endSec));
            }

            sw.Stop();
            // The output size is read only after the await returns, so it describes the finished
            // file.
            ConversionManager.Instance.ReportExternalResult(new ConversionResult
            {
                Success = true,
                SourcePath = _sourcePath,
                OutputPath = outPath,
                OriginalSizeBytes = orig,
                OutputSizeBytes = new FileInfo(outPath).Length,
                Duration = sw.Elapsed,
                Message = "Salvo: " + Path.GetFileName(outPath)
            });
        }
        catch (Exception ex)
        {
            // A failure report carries only the exception message, with no output path or sizes.
            ConversionManager.Instance.ReportExternalResult(new ConversionResult
            {
                Success = false,
                SourcePath = _sourcePath,
                ErrorMessage = ex.Message,
                Message = "Erro: " + ex.Message
            });
        }

        // Reached on both the success and the failure path, so every apply ends the window's life.
        Close();
    }

    // ================= ÁUDIO UI REAL UNIFICADO =================
    private double _trimStartSec;
    /// <summary>
    /// The trim range in seconds. LoadAudioWaveAsync resets it to the whole file, and the mouse
    /// handlers keep start &lt; end with a gap of at least 0.1 s.
    /// </summary>
    private double _trimEndSec = 10;
    /// <summary>
    /// Set on mouse down according to what was hit, read by mouse move, and reset to None on mouse
    /// up. Moves are ignored while it is None.
    /// </summary>
    private TrimDragMode _trimDragMode = TrimDragMode.None;
    /// <summary>
    /// The second where a NewRange drag began. Mouse move orders it against the cursor, so the drag
    /// can go left or right.
    /// </summary>
    private double _trimAnchorSec;

    private Canvas? _trimWaveCanvas;
    private TextBlock? _trimStartLabel;
    private TextBlock? _trimSelLabel;
    private TextBlock? _trimEndLabel;
    private CheckBox? _autoTrimSilenceCheck;
    /// <summary>
    /// The speed and reverse controls are read only when a preview or save starts. They are not
    /// applied live to the waveform.
    /// </summary>
    private Slider? _speedSlider;
    private CheckBox? _reverseCheck;
    private TextBlock? _audioStatusLabel;

    /// <summary>
    /// True only between mouse down and mouse up on one of the two bleep canvases. While it is
    /// true, RenderBleepViews also draws the range being dragged.
    /// </summary>
    private bool _isDraggingBleep;
    private double _bleepDragStartSec;
    private double _bleepDragCurrentSec;
    /// <summary>
    /// Bleep ranges in seconds, in the order they were added. They are not sorted, and they may
    /// overlap. The chips, the right-click removal and the renderer all index this list directly.
    /// </summary>
    private readonly List<(double Start, double End)> _bleepRanges = new();
    private Canvas? _bleepStripCanvas;
    private Canvas? _bleepWaveCanvas;
    private TextBlock? _bleepCountLabel;
    private WrapPanel? _bleepChipsWrap;

    /// <summary>
    /// Starts from the source's channel count once the audio has loaded, so a mono file defaults to
    /// mono output. The two pill buttons toggle it afterwards.
    /// </summary>
    private bool _monoOutput;
    private Button? _monoPillBtn;
    private Button? _stereoPillBtn;
    private Canvas? _leftWaveCanvas;
    private Canvas? _rightWaveCanvas;
    private TextBlock? _leftGainLabel;
    private TextBlock? _rightGainLabel;
    private TextBlock? _channelInfoLabel;
    /// <summary>
    /// Linear gain factors from 0 to 2. Each one is the matching slider's percent value divided by
    /// 100.
    /// </summary>
    private double _leftGain = 1.0;
    private double _rightGain = 1.0;
    /// <summary>
    /// The peak arrays stay empty until loading finishes. Every renderer draws nothing for an empty
    /// array, which also keeps the bar step away from a division by zero.
    /// </summary>
    private float[] _peaksAll = Array.Empty<float>();
    private float[] _peaksLeft = Array.Empty<float>();
    private float[] _peaksRight = Array.Empty<float>();

    /// <summary>
    /// Builds the header, with its status label, and a TabControl holding the three audio tabs. PCM
    /// decoding is deferred to Loaded so the window appears first.
    /// </summary>
    private void BuildAudioStudioWindow()
    {
        ToolWindowShared.ConfigureWindow(this, "Estúdio de Áudio · " + Path.GetFileName(_sourcePath), 800, 640);

        var root = new DockPanel { Margin = new Thickness(20) };

        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        top.Children.Add(new TextBlock
        {
            Text = Path.GetFileName(_sourcePath),
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = ToolWindowShared.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center
        });
        _audioStatusLabel = new TextBlock
        {
            Text = "Decodificando áudio PCM...",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = AuroraSkyBrush,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(_audioStatusLabel, Dock.Right);
        top.Children.Add(_audioStatusLabel);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        // The starting tab comes from the mode given to the constructor. The order in which the
        // tabs are added below must match the 0/1/2 mapping made there.
        var tabs = new TabControl
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            SelectedIndex = _initialTabIndex
        };
        // SelectionChanged is a bubbling routed event, so selection changes inside child controls
        // would also arrive here. The reference check limits the reaction to real tab switches.
        tabs.SelectionChanged += (_, e) =>
        {
            if (!ReferenceEquals(e.Source, tabs))
            {
                return;
            }

            // Switching tabs stops any preview, then redraws every canvas. A canvas may have been
            // sized while its tab was hidden.
            StopPlayback();
            RedrawAllWaveforms();
        };

        tabs.Items.Add(BuildTrimTab());
        tabs.Items.Add(BuildBleepTab());
        tabs.Items.Add(BuildChannelsTab());

        root.Children.Add(tabs);
        Content = root;

        // The returned task is awaited inside the lambda. LoadAudioWaveAsync catches its own
        // exceptions and writes them to the status label.
        Loaded += async (_, _) => await LoadAudioWaveAsync();
    }

    /// <summary>
    /// Decodes the source, resets the trim range to the full duration and computes the peak arrays.
    /// It then refreshes every label and canvas. Each handler that depends on _pcm becomes active
    /// once this has assigned it.
    /// </summary>
    private async Task LoadAudioWaveAsync()
    {
        try
        {
            var pcm = await MediaConverter.DecodeAudioToPcmAsync(_sourcePath).ConfigureAwait(true);
            _pcm = pcm;
            // Very short or empty clips are raised to 0.2 s. Every seconds-to-pixels mapping
            // divides by _durationSec, so this avoids a division by zero.
            _durationSec = Math.Max(0.2, pcm.DurationSeconds);
            _trimStartSec = 0;
            _trimEndSec = _durationSec;
            _monoOutput = pcm.Channels == 1;

            // Peak computation runs on the thread pool, and ConfigureAwait(true) brings the
            // results back to the UI thread before the fields are written. The combined view gets
            // 240 bars and each channel view gets 200. A mono source reads channel 0 for both the
            // left and right arrays.
            var loaded = await Task.Run(() =>
            {
                var all = MediaConverter.ComputeWaveformPeaks(pcm, 240);
                var left = MediaConverter.ComputeWaveformPeaks(pcm, 200, channelIndex: 0);
                var right = MediaConverter.ComputeWaveformPeaks(pcm, 200, channelIndex: pcm.Channels > 1 ? 1 : 0);
                return (all, left, right);
            }).ConfigureAwait(true);

            _peaksAll = loaded.all;
            _peaksLeft = loaded.left;
            _peaksRight = loaded.right;

            // When the window opens on the bleep tab with nothing marked yet, one example range is
            // added from 30% to 55% of the duration. Example: a 20-second file gets 6.0–11.0 s.
            if (_initialTabIndex == 1 && _bleepRanges.Count == 0)
            {
                _bleepRanges.Add((_durationSec * 0.30, _durationSec * 0.55));
            }

            UpdateTrimLabels();
            RefreshBleepChips();
            UpdateChannelPills();

            // Replaces the loading message with the sample rate, mono or stereo, and the duration
            // once everything is ready.
            _audioStatusLabel!.Text = $"{pcm.SampleRate} Hz · {(pcm.Channels == 1 ? "Mono" : "Estéreo")} · {FormatTime(_durationSec)}";
            _channelInfoLabel!.Text = $"Entrada original: {(pcm.Channels == 1 ? "Mono (1 canal)" : $"Estéreo ({pcm.Channels} canais)")} · {pcm.SampleRate} Hz";
            RedrawAllWaveforms();
        }
        catch (Exception ex)
        {
            // Any exception in the steps above ends up here. If the decode itself failed, _pcm
            // stays null and the audio tools do nothing.
            _audioStatusLabel!.Text = $"Erro ao carregar áudio: {ex.Message}";
        }
    }

    // ================= 1. ABA CORTAR =================
    private TabItem BuildTrimTab()
    {
        // Builds the trim tab: a draggable waveform, three time labels, the auto-silence option,
        // the speed and reverse controls, and the play and save buttons.
        var shell = new Border
        {
            Background = ToolWindowShared.CardBg,
            BorderBrush = SubtleBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18),
        };

        var stack = new StackPanel();

        stack.Children.Add(new TextBlock
        {
            Text = "Arraste as alças esquerda e direita sobre a forma de onda para definir o corte exato:",
            Foreground = ToolWindowShared.TextSecondary,
            FontSize = 12.5,
            Margin = new Thickness(0, 0, 0, 10)
        });

        var waveBorder = new Border
        {
            Background = StageBg,
            BorderBrush = SubtleBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Height = 156,
            ClipToBounds = true,
            Cursor = Cursors.SizeWE
        };
        // A Transparent background, rather than none, makes the empty parts of the canvas respond
        // to mouse clicks. SizeChanged redraws because every shape is placed from the canvas's
        // ActualWidth and ActualHeight.
        _trimWaveCanvas = new Canvas { Background = Brushes.Transparent };
        _trimWaveCanvas.SizeChanged += (_, _) => RenderTrimWaveform();
        _trimWaveCanvas.MouseLeftButtonDown += OnTrimMouseDown;
        _trimWaveCanvas.MouseMove += OnTrimMouseMove;
        _trimWaveCanvas.MouseLeftButtonUp += OnTrimMouseUp;
        waveBorder.Child = _trimWaveCanvas;
        stack.Children.Add(waveBorder);

        // Painel dinâmico de tempo exibindo os marcadores
        var markersRow = new Grid { Margin = new Thickness(0, 8, 0, 14) };
        markersRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        markersRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        markersRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The three labels share equal star columns, aligned left, centre and right.
        // UpdateTrimLabels rewrites all three together.
        _trimStartLabel = new TextBlock { Text = "Início 0:00.00", Foreground = ToolWindowShared.TextPrimary, FontSize = 12, FontWeight = FontWeights.SemiBold };
        _trimSelLabel = new TextBlock { Text = "0:00.00 selecionado", Foreground = AuroraSkyBrush, FontSize = 12.5, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center };
        _trimEndLabel = new TextBlock { Text = "Fim 0:00.00", Foreground = ToolWindowShared.TextPrimary, FontSize = 12, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Right };

        Grid.SetColumn(_trimStartLabel, 0);
        Grid.SetColumn(_trimSelLabel, 1);
        Grid.SetColumn(_trimEndLabel, 2);
        markersRow.Children.Add(_trimStartLabel);
        markersRow.Children.Add(_trimSelLabel);
        markersRow.Children.Add(_trimEndLabel);
        stack.Children.Add(markersRow);

        _autoTrimSilenceCheck = new CheckBox
        {
            Content = "Cortar pontas silenciosas automaticamente",
            Foreground = ToolWindowShared.TextPrimary,
            Margin = new Thickness(0, 0, 0, 14)
        };
        // Checking the box replaces the current selection with the bounds returned by
        // DetectNonSilentBounds for the -42 argument. The end is kept at least 0.1 s after the
        // start. Nothing happens before the audio has loaded.
        _autoTrimSilenceCheck.Checked += (_, _) =>
        {
            if (_pcm == null) return;
            var (s, e) = MediaConverter.DetectNonSilentBounds(_pcm, -42);
            _trimStartSec = s;
            _trimEndSec = Math.Max(s + 0.1, e);
            UpdateTrimLabels();
            RenderTrimWaveform();
        };
        // Unchecking restores the full file instead of the range that was selected before
        // checking, so a manual selection made earlier is lost.
        _autoTrimSilenceCheck.Unchecked += (_, _) =>
        {
            _trimStartSec = 0;
            _trimEndSec = _durationSec;
            UpdateTrimLabels();
            RenderTrimWaveform();
        };
        stack.Children.Add(_autoTrimSilenceCheck);

        // Cartão de Processamento de Efeitos (Velocidade e Reverso Menores e Premium)
        var fxStrip = new Border
        {
            Background = StripBg,
            BorderBrush = SubtleBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 16)
        };

        var fxGrid = new Grid();
        fxGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fxGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var speedStack = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
        var speedLbl = ToolWindowShared.CreateSectionLabel("Velocidade: 1.00x", new Thickness(0, 0, 0, 4));
        // Speed runs from half to double, in 0.05 steps. Preview and save skip the speed change
        // when the value is within 0.01 of 1.0.
        _speedSlider = new Slider { Minimum = 0.5, Maximum = 2.0, Value = 1.0, SmallChange = 0.05, LargeChange = 0.25, TickFrequency = 0.05 };
        // Only the caption is updated here. The speed value is read when a preview or save starts.
        _speedSlider.ValueChanged += (_, _) =>
        {
            speedLbl.Text = $"Velocidade: {_speedSlider.Value:F2}x";
        };
        speedStack.Children.Add(speedLbl);
        speedStack.Children.Add(_speedSlider);
        Grid.SetColumn(speedStack, 0);
        fxGrid.Children.Add(speedStack);

        _reverseCheck = new CheckBox
        {
            Content = "Reverter Áudio",
            Foreground = ToolWindowShared.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(_reverseCheck, 1);
        fxGrid.Children.Add(_reverseCheck);

        fxStrip.Child = fxGrid;
        stack.Children.Add(fxStrip);

        var actionRow = new DockPanel();
        var playStack = new StackPanel { Orientation = Orientation.Horizontal };
        // Previews the current selection with the speed and reverse settings applied, built from a
        // snapshot of the values at click time.
        var playBtn = ToolWindowShared.CreateSecondaryButton("Ouvir Trecho", OnPlayTrimPreview, new Thickness(14, 9, 14, 9));
        playBtn.Margin = new Thickness(0, 0, 8, 0);
        var stopBtn = ToolWindowShared.CreateSecondaryButton("Parar", (_, _) => StopPlayback(), new Thickness(12, 9, 12, 9));
        playStack.Children.Add(playBtn);
        playStack.Children.Add(stopBtn);
        actionRow.Children.Add(playStack);

        var saveBtn = ToolWindowShared.CreatePrimaryButton("Aplicar e Salvar", OnSaveTrimClicked);
        DockPanel.SetDock(saveBtn, Dock.Right);
        actionRow.Children.Add(saveBtn);

        stack.Children.Add(actionRow);

        shell.Child = stack;
        return new TabItem { Header = "Cortar Áudio (Trim)", Content = shell };
    }

    /// <summary>
    /// Chooses the drag mode by the click position. A click within 14 px of the start handle moves
    /// the start, one within 14 px of the end handle moves the end, and anywhere else begins a new
    /// range. The start is checked first, so it wins when the handles are close together. Example:
    /// width 600, duration 30 and start 6 s put the handle at x 120, so a click at x 130 moves the
    /// start.
    /// </summary>
    private void OnTrimMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_pcm == null || _trimWaveCanvas!.ActualWidth <= 1)
        {
            return;
        }

        var x = Math.Clamp(e.GetPosition(_trimWaveCanvas).X, 0, _trimWaveCanvas.ActualWidth);
        var width = _trimWaveCanvas.ActualWidth;
        var startX = (_trimStartSec / _durationSec) * width;
        var endX = (_trimEndSec / _durationSec) * width;

        if (Math.Abs(x - startX) <= 14)
        {
            _trimDragMode = TrimDragMode.MoveStart;
        }
        else if (Math.Abs(x - endX) <= 14)
        {
            _trimDragMode = TrimDragMode.MoveEnd;
        }
        else
        {
            _trimDragMode = TrimDragMode.NewRange;
            // A new range begins at the clicked second and lasts 0.1 s, clipped at the file's end,
            // until the mouse moves.
            _trimAnchorSec = (x / width) * _durationSec;
            _trimStartSec = _trimAnchorSec;
            _trimEndSec = Math.Min(_durationSec, _trimAnchorSec + 0.1);
        }

        // Capturing the mouse keeps move and up events coming to this canvas after the cursor
        // leaves it, so a drag cannot be left without its release.
        _trimWaveCanvas.CaptureMouse();
        UpdateTrimLabels();
        RenderTrimWaveform();
    }

    /// <summary>
    /// Converts the cursor position to seconds, clamped to the canvas, and updates whichever edge
    /// the current mode owns. The range always keeps a gap of at least 0.1 s.
    /// </summary>
    private void OnTrimMouseMove(object sender, MouseEventArgs e)
    {
        if (_trimDragMode == TrimDragMode.None || _pcm == null || _trimWaveCanvas!.ActualWidth <= 1)
        {
            return;
        }

        var width = _trimWaveCanvas.ActualWidth;
        var x = Math.Clamp(e.GetPosition(_trimWaveCanvas).X, 0, width);
        var sec = (x / width) * _durationSec;

        switch (_trimDragMode)
        {
            case TrimDragMode.MoveStart:
                // The start cannot pass 0.1 s before the end. Example: with the end at 10,
                // dragging to 12 gives a start of 9.9.
                _trimStartSec = Math.Clamp(sec, 0, Math.Max(0, _trimEndSec - 0.1));
                break;
            case TrimDragMode.MoveEnd:
                // The lower bound is capped at the duration, so Clamp never receives a minimum
                // greater than its maximum near the file's end.
                _trimEndSec = Math.Clamp(sec, Math.Min(_durationSec, _trimStartSec + 0.1), _durationSec);
                break;
            case TrimDragMode.NewRange:
                // Ordering the anchor against the cursor lets a new range be dragged in either
                // direction from the click point.
                _trimStartSec = Math.Min(_trimAnchorSec, sec);
                _trimEndSec = Math.Max(_trimAnchorSec, sec);
                if (_trimEndSec - _trimStartSec < 0.1)
                {
                    _trimEndSec = Math.Min(_durationSec, _trimStartSec + 0.1);
                }
                break;
        }

        UpdateTrimLabels();
        RenderTrimWaveform();
    }

    /// <summary>
    /// Ends any drag and releases the capture taken on mouse down. A release without a drag does
    /// nothing.
    /// </summary>
    private void OnTrimMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_trimDragMode == TrimDragMode.None)
        {
            return;
        }

        _trimDragMode = TrimDragMode.None;
        _trimWaveCanvas!.ReleaseMouseCapture();
    }

    private void UpdateTrimLabels()
    {
        // The trim tab is built before the audio loads, and this check also covers a call made
        // before the labels exist. The other two labels are created with this one, so they are
        // dereferenced without a check.
        if (_trimStartLabel == null) return;
        _trimStartLabel.Text = "Início " + FormatTime(_trimStartSec);
        _trimSelLabel!.Text = FormatTime(Math.Max(0, _trimEndSec - _trimStartSec)) + " selecionado";
        _trimEndLabel!.Text = "Fim " + FormatTime(_trimEndSec);
    }

    /// <summary>
    /// Clears the canvas and redraws everything on each call: the selection tint, then the bars,
    /// then the two handles. Children added later draw on top, so this order keeps the handles
    /// above the bars.
    /// </summary>
    private void RenderTrimWaveform()
    {
        if (_trimWaveCanvas == null)
        {
            return;
        }

        _trimWaveCanvas.Children.Clear();
        var w = _trimWaveCanvas.ActualWidth;
        var h = _trimWaveCanvas.ActualHeight;
        // The clear above runs first, so a canvas that is too small, or whose peaks are not loaded
        // yet, is left empty rather than stale.
        if (w <= 4 || h <= 4 || _peaksAll.Length == 0)
        {
            return;
        }

        // The fractions are clamped to 0–1 so the selection cannot be drawn outside the canvas.
        var startX = Math.Clamp(_trimStartSec / _durationSec, 0, 1) * w;
        var endX = Math.Clamp(_trimEndSec / _durationSec, 0, 1) * w;

        // A minimum width of 2 keeps a very short selection visible.
        var selection = new Rectangle
        {
            Width = Math.Max(2, endX - startX),
            Height = h,
            Fill = SelectionTintBrush
        };
        Canvas.SetLeft(selection, startX);
        Canvas.SetTop(selection, 0);
        _trimWaveCanvas.Children.Add(selection);

        DrawWaveformBars(_trimWaveCanvas, _peaksAll, w, h, activeStartX: startX, activeEndX: endX);
        DrawHandle(_trimWaveCanvas, startX, h, isStart: true);
        DrawHandle(_trimWaveCanvas, endX, h, isStart: false);
    }

    /// <summary>
    /// Draws a full-height line at x and a rounded grip. The start grip sits near the top and the
    /// end grip near the bottom, so both stay visible when the two edges meet.
    /// </summary>
    private static void DrawHandle(Canvas canvas, double x, double h, bool isStart)
    {
        var line = new Line
        {
            X1 = x,
            Y1 = 0,
            X2 = x,
            Y2 = h,
            Stroke = isStart ? AuroraCyanBrush : AuroraSkyBrush,
            StrokeThickness = 2.5,
        };
        canvas.Children.Add(line);

        var handle = new Border
        {
            Width = 12,
            Height = 26,
            CornerRadius = new CornerRadius(6),
            Background = isStart ? AuroraCyanBrush : AuroraIndigoBrush,
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(1.5),
        };

        // The grip is centred on the line but clamped to stay inside the canvas, so it is not cut
        // off at either edge.
        Canvas.SetLeft(handle, Math.Clamp(x - 6, 0, Math.Max(0, canvas.ActualWidth - 12)));
        Canvas.SetTop(handle, isStart ? 6 : h - 32);
        canvas.Children.Add(handle);
    }

    /// <summary>
    /// Copies the selection, speed and reverse values before leaving the UI thread. The sample work
    /// runs on the pool, and the result plays through PlayWaveInMemory. The order is trim, then
    /// reverse, then speed change, the same as the save path.
    /// </summary>
    private async void OnPlayTrimPreview(object? sender, RoutedEventArgs e)
    {
        if (_pcm == null)
        {
            return;
        }

        var s = _trimStartSec;
        var end = Math.Max(s + 0.1, _trimEndSec);
        var speed = _speedSlider!.Value;
        var reverse = _reverseCheck!.IsChecked == true;

        var src = _pcm;
        var preview = await Task.Run(() =>
        {
            var trimmed = MediaConverter.TrimPcm(src, s, end);
            if (reverse) MediaConverter.ReversePcmInPlace(trimmed);
            if (Math.Abs(speed - 1.0) > 0.01)
            {
                trimmed = MediaConverter.ChangeSpeedPcm(trimmed, speed);
            }
            return trimmed;
        }).ConfigureAwait(true);

        PlayWaveInMemory(preview);
    }

    /// <summary>
    /// Runs the same trim, reverse and speed chain as the preview and writes a 16-bit WAV, whatever
    /// the source format. The result is reported to ConversionManager and the window closes.
    /// </summary>
    private async void OnSaveTrimClicked(object? sender, RoutedEventArgs e)
    {
        if (_pcm == null)
        {
            return;
        }

        StopPlayback();
        IsEnabled = false;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var orig = new FileInfo(_sourcePath).Length;

        var s = _trimStartSec;
        var end = Math.Max(s + 0.1, _trimEndSec);
        var speed = _speedSlider!.Value;
        var reverse = _reverseCheck!.IsChecked == true;

        var src = _pcm;
        var settings = ConversionManager.Instance.Settings;
        var outDir = ImageConverter.ResolveOutputDir(_sourcePath, settings);
        var baseName = Path.GetFileNameWithoutExtension(_sourcePath);

        try
        {
            var suffix = "_trimmed";
            if (reverse) suffix += "_rev";
            // The suffix records the applied effects. Example: reversed at 1.5x gives
            // name_trimmed_rev_1.5x.wav, and at normal speed without reverse it is just
            // name_trimmed.wav.
            if (Math.Abs(speed - 1.0) > 0.01) suffix += $"_{speed:F1}x";

            // The output path is chosen before the background task starts, so the task only writes
            // the samples.
            var outPath = ImageConverter.GetUniqueFilePath(outDir, baseName + suffix, ".wav", settings.OverwriteExisting);

            await Task.Run(() =>
            {
                var trimmed = MediaConverter.TrimPcm(src, s, end);
                if (reverse) MediaConverter.ReversePcmInPlace(trimmed);
                if (Math.Abs(speed - 1.0) > 0.01)
                {
                    trimmed = MediaConverter.ChangeSpeedPcm(trimmed, speed);
                }
                MediaConverter.WriteWav16(trimmed, outPath);
            }).ConfigureAwait(true);

            sw.Stop();
            ConversionManager.Instance.ReportExternalResult(new ConversionResult
            {
                Success = true,
                SourcePath = _sourcePath,
                OutputPath = outPath,
                OriginalSizeBytes = orig,
                OutputSizeBytes = new FileInfo(outPath).Length,
                Duration = sw.Elapsed,
                Message = "Áudio cortado salvo: " + Path.GetFileName(outPath)
            });
        }
        catch (Exception ex)
        {
            ConversionManager.Instance.ReportExternalResult(new ConversionResult
            {
                Success = false,
                SourcePath = _sourcePath,
                ErrorMessage = ex.Message,
                Message = "Erro: " + ex.Message
            });
        }

        Close();
    }

    // ================= 2. ABA CENSURAR / BLEEP =================
    private TabItem BuildBleepTab()
    {
        // Builds the bleep tab: a count label with a clear button, a strip above the waveform
        // where ranges are dragged, removable chips for each range, and the preview and save
        // buttons.
        var shell = new Border
        {
            Background = ToolWindowShared.CardBg,
            BorderBrush = SubtleBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18),
        };

        var stack = new StackPanel();

        var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        _bleepCountLabel = new TextBlock
        {
            Text = "Bips adicionados: 0",
            Foreground = ToolWindowShared.TextPrimary,
            FontSize = 13.5,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        headerRow.Children.Add(_bleepCountLabel);

        // Clears every range, then rebuilds the chips and the drawing so the count, chips and
        // canvases stay consistent.
        var clearBtn = ToolWindowShared.CreateSecondaryButton("Limpar Bips", (_, _) =>
        {
            _bleepRanges.Clear();
            RefreshBleepChips();
            RenderBleepViews();
        }, new Thickness(11, 5, 11, 5));
        clearBtn.FontSize = 12;
        DockPanel.SetDock(clearBtn, Dock.Right);
        headerRow.Children.Add(clearBtn);

        stack.Children.Add(headerRow);

        stack.Children.Add(new TextBlock
        {
            Text = "Clique e arraste na Faixa Bleep acima da onda para censurar trechos (botão direito ou ✕ remove):",
            Foreground = ToolWindowShared.TextSecondary,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 8)
        });

        var labelPanelBorder = new Border
        {
            Background = StageBg,
            BorderBrush = SubtleBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true
        };

        var labelPanel = new StackPanel();

        var stripBorder = new Border
        {
            Background = StripBg,
            BorderBrush = SubtleBorder,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Height = 32,
            Cursor = Cursors.Cross
        };
        // The strip and the wave canvas share the same four mouse handlers. Each handler maps the
        // position with its sender's own width, so a drag can start on either one.
        _bleepStripCanvas = new Canvas { Background = Brushes.Transparent };
        _bleepStripCanvas.SizeChanged += (_, _) => RenderBleepViews();
        _bleepStripCanvas.MouseLeftButtonDown += OnBleepMouseDown;
        _bleepStripCanvas.MouseMove += OnBleepMouseMove;
        _bleepStripCanvas.MouseLeftButtonUp += OnBleepMouseUp;
        _bleepStripCanvas.MouseRightButtonDown += OnBleepRightClick;
        stripBorder.Child = _bleepStripCanvas;
        labelPanel.Children.Add(stripBorder);

        var waveBorder = new Border
        {
            Height = 126,
            Cursor = Cursors.Cross
        };
        _bleepWaveCanvas = new Canvas { Background = Brushes.Transparent };
        _bleepWaveCanvas.SizeChanged += (_, _) => RenderBleepViews();
        _bleepWaveCanvas.MouseLeftButtonDown += OnBleepMouseDown;
        _bleepWaveCanvas.MouseMove += OnBleepMouseMove;
        _bleepWaveCanvas.MouseLeftButtonUp += OnBleepMouseUp;
        _bleepWaveCanvas.MouseRightButtonDown += OnBleepRightClick;
        waveBorder.Child = _bleepWaveCanvas;
        labelPanel.Children.Add(waveBorder);

        labelPanelBorder.Child = labelPanel;
        stack.Children.Add(labelPanelBorder);

        // The fixed height with automatic scrolling keeps the layout steady however many chips are
        // added.
        var chipsScroll = new ScrollViewer
        {
            Height = 76,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 10, 0, 14)
        };

        _bleepChipsWrap = new WrapPanel();
        chipsScroll.Content = _bleepChipsWrap;
        stack.Children.Add(chipsScroll);

        var actionRow = new DockPanel();

        var leftBtns = new StackPanel { Orientation = Orientation.Horizontal };
        // Plays the decoded source itself, without any bleeps, for comparison.
        var playOrigBtn = ToolWindowShared.CreateSecondaryButton("Ouvir Original", (_, _) =>
        {
            if (_pcm != null)
            {
                PlayWaveInMemory(_pcm);
            }
        }, new Thickness(12, 9, 12, 9));
        playOrigBtn.Margin = new Thickness(0, 0, 8, 0);

        // Applies the current ranges to a copy of the wave before playing it.
        var playPreviewBtn = ToolWindowShared.CreateSecondaryButton("Ouvir com Bips", OnPlayBleepPreview, new Thickness(12, 9, 12, 9));
        playPreviewBtn.Margin = new Thickness(0, 0, 8, 0);

        var stopBtn = ToolWindowShared.CreateSecondaryButton("Parar", (_, _) => StopPlayback(), new Thickness(10, 9, 10, 9));

        leftBtns.Children.Add(playOrigBtn);
        leftBtns.Children.Add(playPreviewBtn);
        leftBtns.Children.Add(stopBtn);
        actionRow.Children.Add(leftBtns);

        var saveBtn = ToolWindowShared.CreatePrimaryButton("Salvar Cópia com Bips", OnSaveBleepClicked);
        DockPanel.SetDock(saveBtn, Dock.Right);
        actionRow.Children.Add(saveBtn);

        stack.Children.Add(actionRow);

        shell.Child = stack;
        return new TabItem { Header = "Censurar (Multi-Bleep)", Content = shell };
    }

    /// <summary>
    /// Starts a bleep drag at the clicked second on whichever canvas sent the event. That canvas
    /// captures the mouse until release.
    /// </summary>
    private void OnBleepMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_pcm == null || !(sender is Canvas c) || c.ActualWidth <= 1)
        {
            return;
        }

        var x = Math.Clamp(e.GetPosition(c).X, 0, c.ActualWidth);
        _bleepDragStartSec = (x / c.ActualWidth) * _durationSec;
        _bleepDragCurrentSec = _bleepDragStartSec;
        _isDraggingBleep = true;
        c.CaptureMouse();
        RenderBleepViews();
    }

    /// <summary>
    /// Moves only the live end of the drag. The range is committed on mouse up.
    /// </summary>
    private void OnBleepMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDraggingBleep || _pcm == null || !(sender is Canvas c) || c.ActualWidth <= 1)
        {
            return;
        }

        var x = Math.Clamp(e.GetPosition(c).X, 0, c.ActualWidth);
        _bleepDragCurrentSec = (x / c.ActualWidth) * _durationSec;
        RenderBleepViews();
    }

    /// <summary>
    /// Orders the two drag points and keeps the range only if it lasts at least 0.08 s, so a plain
    /// click adds nothing. Example: with width 500 and duration 25, 0.08 s is 1.6 px of movement.
    /// </summary>
    private void OnBleepMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingBleep || !(sender is Canvas c))
        {
            return;
        }

        _isDraggingBleep = false;
        c.ReleaseMouseCapture();

        var start = Math.Min(_bleepDragStartSec, _bleepDragCurrentSec);
        var end = Math.Max(_bleepDragStartSec, _bleepDragCurrentSec);

        if (end - start >= 0.08)
        {
            _bleepRanges.Add((start, end));
            RefreshBleepChips();
        }

        RenderBleepViews();
    }

    /// <summary>
    /// Removes the range under the cursor, with both ends included. When ranges overlap,
    /// FindLastIndex picks the one added most recently.
    /// </summary>
    private void OnBleepRightClick(object sender, MouseButtonEventArgs e)
    {
        if (_pcm == null || !(sender is Canvas c) || c.ActualWidth <= 1)
        {
            return;
        }

        var x = Math.Clamp(e.GetPosition(c).X, 0, c.ActualWidth);
        var sec = (x / c.ActualWidth) * _durationSec;

        var index = _bleepRanges.FindLastIndex(r => sec >= r.Start && sec <= r.End);
        if (index >= 0)
        {
            _bleepRanges.RemoveAt(index);
            RefreshBleepChips();
            RenderBleepViews();
        }
    }

    /// <summary>
    /// Rebuilds the count and every chip from the list each time it is called. A chip's delete
    /// button captures that chip's list index.
    /// </summary>
    private void RefreshBleepChips()
    {
        if (_bleepCountLabel == null || _bleepChipsWrap == null)
        {
            return;
        }

        _bleepCountLabel.Text = $"Bips adicionados: {_bleepRanges.Count}";
        _bleepChipsWrap.Children.Clear();

        for (var i = 0; i < _bleepRanges.Count; i++)
        {
            // Copies the loop variable so each closure keeps its own index. Any removal calls this
            // method again, so the captured indices always match the current list.
            var idx = i;
            var (s, end) = _bleepRanges[i];

            var chip = new Border
            {
                Background = StripBg,
                BorderBrush = BleepStrokeBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(0, 0, 7, 6),
                Padding = new Thickness(10, 4, 8, 4)
            };

            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            var title = new TextBlock
            {
                Text = FormatTime(s) + " – " + FormatTime(end),
                Foreground = ToolWindowShared.TextPrimary,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(title);

            var del = new Button
            {
                Content = "✕",
                Background = Brushes.Transparent,
                Foreground = BleepStrokeBrush,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.Bold,
                FontSize = 11,
                Cursor = Cursors.Hand,
                Margin = new Thickness(7, 0, 0, 0),
                Padding = new Thickness(2, 0, 2, 0),
                ToolTip = "Remover este bip"
            };
            del.Click += (_, _) =>
            {
                // The bounds check stops a click from removing a range after the list has been
                // cleared.
                if (idx < _bleepRanges.Count)
                {
                    _bleepRanges.RemoveAt(idx);
                    RefreshBleepChips();
                    RenderBleepViews();
                }
            };
            panel.Children.Add(del);

            chip.Child = panel;
            _bleepChipsWrap.Children.Add(chip);
        }
    }

    /// <summary>
    /// Clears both bleep canvases and redraws the waveform, each stored range, and the range being
    /// dragged, if any. Horizontal positions come from the wave canvas width and are reused on the
    /// strip, which sits in the same stack directly above it.
    /// </summary>
    private void RenderBleepViews()
    {
        if (_bleepStripCanvas == null || _bleepWaveCanvas == null)
        {
            return;
        }

        _bleepStripCanvas.Children.Clear();
        _bleepWaveCanvas.Children.Clear();

        var sw = _bleepStripCanvas.ActualWidth;
        var sh = _bleepStripCanvas.ActualHeight;
        var ww = _bleepWaveCanvas.ActualWidth;
        var wh = _bleepWaveCanvas.ActualHeight;

        void DrawBleepRect(double startSec, double endSec, bool isLive)
        {
            var x1 = Math.Clamp(startSec / _durationSec, 0, 1) * ww;
            var x2 = Math.Clamp(endSec / _durationSec, 0, 1) * ww;
            var width = Math.Max(3, x2 - x1);

            // The strip pill is drawn only when the strip has a usable size. The wave rectangle
            // below is drawn in either case.
            if (sw > 4 && sh > 4)
            {
                var stripPill = new Border
                {
                    Width = width,
                    Height = sh - 6,
                    CornerRadius = new CornerRadius(5),
                    Background = BleepStrokeBrush,
                    BorderBrush = BleepStrokeBrush,
                    BorderThickness = new Thickness(isLive ? 2 : 1.3),
                    Child = width >= 36 ? new TextBlock
                    {
                        Text = "BLEEP",
                        Foreground = Brushes.White,
                        FontSize = 9.5,
                        FontWeight = FontWeights.Bold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    } : null
                };
                Canvas.SetLeft(stripPill, x1);
                Canvas.SetTop(stripPill, 3);
                _bleepStripCanvas.Children.Add(stripPill);
            }

            var waveRect = new Rectangle
            {
                Width = width,
                Height = wh,
                Fill = BleepFillBrush,
                Stroke = BleepStrokeBrush,
                StrokeThickness = 1
            };
            Canvas.SetLeft(waveRect, x1);
            Canvas.SetTop(waveRect, 0);
            _bleepWaveCanvas.Children.Add(waveRect);
        }

        // This check sits after the local function but before any drawing. While the wave canvas
        // has no size or the peaks are empty, neither canvas shows the stored ranges.
        if (ww <= 4 || wh <= 4 || _peaksAll.Length == 0)
        {
            return;
        }

        // All bars are drawn active here. Bleep ranges are marked by overlays, not by dimming the
        // bars.
        DrawWaveformBars(_bleepWaveCanvas, _peaksAll, ww, wh, activeStartX: 0, activeEndX: ww);

        foreach (var (s, e) in _bleepRanges)
        {
            DrawBleepRect(s, e, isLive: false);
        }

        // The range being dragged is added last, so it draws above the stored ranges, with a
        // thicker strip outline.
        if (_isDraggingBleep)
        {
            DrawBleepRect(
                Math.Min(_bleepDragStartSec, _bleepDragCurrentSec),
                Math.Max(_bleepDragStartSec, _bleepDragCurrentSec),
                isLive: true);
        }
    }

    /// <summary>
    /// Snapshots the ranges into an array and clones the sample buffer before handing both to the
    /// pool task. The bleeps are applied to the copy, so _pcm keeps its original samples for later
    /// previews.
    /// </summary>
    private async void OnPlayBleepPreview(object? sender, RoutedEventArgs e)
    {
        if (_pcm == null)
        {
            return;
        }

        var src = _pcm;
        var ranges = _bleepRanges.ToArray();
        var preview = await Task.Run(() =>
        {
            var p = new MediaConverter.PcmWave { SampleRate = src.SampleRate, Channels = src.Channels, Samples = (short[])src.Samples.Clone() };
            MediaConverter.ApplyBleepRangesInPlace(p, ranges, 1000);
            return p;
        }).ConfigureAwait(true);

        PlayWaveInMemory(preview);
    }

    /// <summary>
    /// Writes a bleeped copy as name_bleep.wav, using the same clone-then-apply steps as the
    /// preview, then reports the result and closes. The path is resolved before the try block.
    /// </summary>
    private async void OnSaveBleepClicked(object? sender, RoutedEventArgs e)
    {
        if (_pcm == null)
        {
            return;
        }

        StopPlayback();
        IsEnabled = false;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var orig = new FileInfo(_sourcePath).Length;

        var src = _pcm;
        var ranges = _bleepRanges.ToArray();
        var settings = ConversionManager.Instance.Settings;
        var outDir = ImageConverter.ResolveOutputDir(_sourcePath, settings);
        var baseName = Path.GetFileNameWithoutExtension(_sourcePath);
        var outPath = ImageConverter.GetUniqueFilePath(outDir, baseName + "_bleep", ".wav", settings.OverwriteExisting);

        try
        {
            await Task.Run(() =>
            {
                var outWave = new MediaConverter.PcmWave { SampleRate = src.SampleRate, Channels = src.Channels, Samples = (short[])src.Samples.Clone() };
                MediaConverter.ApplyBleepRangesInPlace(outWave, ranges, 1000);
                MediaConverter.WriteWav16(outWave, outPath);
            }).ConfigureAwait(true);

            sw.Stop();
            ConversionManager.Instance.ReportExternalResult(new ConversionResult
            {
                Success = true,
                SourcePath = _sourcePath,
                OutputPath = outPath,
                OriginalSizeBytes = orig,
                OutputSizeBytes = new FileInfo(outPath).Length,
                Duration = sw.Elapsed,
                Message = $"Cópia com {ranges.Length} bip(s) salva: {Path.GetFileName(outPath)}"
            });
        }
        catch (Exception ex)
        {
            ConversionManager.Instance.ReportExternalResult(new ConversionResult
            {
                Success = false,
                SourcePath = _sourcePath,
                ErrorMessage = ex.Message,
                Message = "Erro: " + ex.Message
            });
        }

        Close();
    }

    // ================= 3. ABA CANAIS (MONO / ESTÉREO) =================
    private TabItem BuildChannelsTab()
    {
        // Builds the channels tab: the mono and stereo pills, one read-only waveform for each
        // channel, and the two gain sliders with their play and save buttons.
        var shell = new Border
        {
            Background = ToolWindowShared.CardBg,
            BorderBrush = SubtleBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18),
        };

        var stack = new StackPanel();

        var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        _channelInfoLabel = new TextBlock
        {
            Text = "Mixagem de Canais (Mono / Estéreo)",
            Foreground = ToolWindowShared.TextSecondary,
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        headerRow.Children.Add(_channelInfoLabel);

        var pillBorder = new Border
        {
            Background = StageBg,
            BorderBrush = SubtleBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(3)
        };
        var pillStack = new StackPanel { Orientation = Orientation.Horizontal };
        // Each pill sets the output mode, repaints both pills and redraws the channel views.
        _monoPillBtn = ToolWindowShared.CreateSecondaryButton("Mono", (_, _) =>
        {
            _monoOutput = true;
            UpdateChannelPills();
            RenderChannelWaveforms();
        }, new Thickness(16, 5, 16, 5));
        _monoPillBtn.BorderThickness = new Thickness(0);

        _stereoPillBtn = ToolWindowShared.CreateSecondaryButton("Estéreo", (_, _) =>
        {
            _monoOutput = false;
            UpdateChannelPills();
            RenderChannelWaveforms();
        }, new Thickness(16, 5, 16, 5));
        _stereoPillBtn.BorderThickness = new Thickness(0);

        pillStack.Children.Add(_monoPillBtn);
        pillStack.Children.Add(_stereoPillBtn);
        pillBorder.Child = pillStack;
        DockPanel.SetDock(pillBorder, Dock.Right);
        headerRow.Children.Add(pillBorder);

        stack.Children.Add(headerRow);
        // Gives the pills their first highlight from the current _monoOutput. LoadAudioWaveAsync
        // corrects it after decoding.
        UpdateChannelPills();

        stack.Children.Add(ToolWindowShared.CreateSectionLabel("Canal Esquerdo (L)", new Thickness(0, 0, 0, 4)));
        var lBorder = new Border
        {
            Background = StageBg,
            BorderBrush = SubtleBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Height = 80,
            Margin = new Thickness(0, 0, 0, 10),
            ClipToBounds = true
        };
        // The channel canvases only draw. They have no mouse handlers and redraw on resize or gain
        // change.
        _leftWaveCanvas = new Canvas { Background = Brushes.Transparent };
        _leftWaveCanvas.SizeChanged += (_, _) => RenderChannelWaveforms();
        lBorder.Child = _leftWaveCanvas;
        stack.Children.Add(lBorder);

        stack.Children.Add(ToolWindowShared.CreateSectionLabel("Canal Direito (R)", new Thickness(0, 0, 0, 4)));
        var rBorder = new Border
        {
            Background = StageBg,
            BorderBrush = SubtleBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Height = 80,
            Margin = new Thickness(0, 0, 0, 14),
            ClipToBounds = true
        };
        _rightWaveCanvas = new Canvas { Background = Brushes.Transparent };
        _rightWaveCanvas.SizeChanged += (_, _) => RenderChannelWaveforms();
        rBorder.Child = _rightWaveCanvas;
        stack.Children.Add(rBorder);

        var volumesRow = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        volumesRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        volumesRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        volumesRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var leftVolPanel = new StackPanel();
        _leftGainLabel = ToolWindowShared.CreateSectionLabel("Canal Esquerdo (L): 100%", new Thickness(0, 0, 0, 4));
        // The slider reads in percent, from 0 to 200. Example: 150 gives a gain of 1.5 and the
        // caption "150%".
        var leftSlider = new Slider { Minimum = 0, Maximum = 200, Value = 100, SmallChange = 5, LargeChange = 25 };
        leftSlider.ValueChanged += (_, _) =>
        {
            _leftGain = leftSlider.Value / 100.0;
            _leftGainLabel.Text = $"Canal Esquerdo (L): {Math.Round(leftSlider.Value)}%";
            RenderChannelWaveforms();
        };
        leftVolPanel.Children.Add(_leftGainLabel);
        leftVolPanel.Children.Add(leftSlider);
        Grid.SetColumn(leftVolPanel, 0);
        volumesRow.Children.Add(leftVolPanel);

        var rightVolPanel = new StackPanel();
        _rightGainLabel = ToolWindowShared.CreateSectionLabel("Canal Direito (R): 100%", new Thickness(0, 0, 0, 4));
        var rightSlider = new Slider { Minimum = 0, Maximum = 200, Value = 100, SmallChange = 5, LargeChange = 25 };
        rightSlider.ValueChanged += (_, _) =>
        {
            _rightGain = rightSlider.Value / 100.0;
            _rightGainLabel.Text = $"Canal Direito (R): {Math.Round(rightSlider.Value)}%";
            RenderChannelWaveforms();
        };
        rightVolPanel.Children.Add(_rightGainLabel);
        rightVolPanel.Children.Add(rightSlider);
        Grid.SetColumn(rightVolPanel, 2);
        volumesRow.Children.Add(rightVolPanel);

        stack.Children.Add(volumesRow);

        var actionRow = new DockPanel();
        var playBtnStack = new StackPanel { Orientation = Orientation.Horizontal };
        var playBtn = ToolWindowShared.CreateSecondaryButton("Ouvir Saída", OnPlayChannelsPreview, new Thickness(14, 9, 14, 9));
        playBtn.Margin = new Thickness(0, 0, 8, 0);
        var stopBtn = ToolWindowShared.CreateSecondaryButton("Parar", (_, _) => StopPlayback(), new Thickness(12, 9, 12, 9));
        playBtnStack.Children.Add(playBtn);
        playBtnStack.Children.Add(stopBtn);
        actionRow.Children.Add(playBtnStack);

        var saveBtn = ToolWindowShared.CreatePrimaryButton("Aplicar Canais", OnSaveChannelsClicked);
        DockPanel.SetDock(saveBtn, Dock.Right);
        actionRow.Children.Add(saveBtn);

        stack.Children.Add(actionRow);

        shell.Child = stack;
        return new TabItem { Header = "Canais (Mono / Estéreo)", Content = shell };
    }

    /// <summary>
    /// Highlights whichever pill matches _monoOutput and shows the other as plain text. It does
    /// nothing before both buttons exist.
    /// </summary>
    private void UpdateChannelPills()
    {
        if (_monoPillBtn == null || _stereoPillBtn == null)
        {
            return;
        }

        _monoPillBtn.Background = _monoOutput ? ToolWindowShared.AccentGradientBrush : Brushes.Transparent;
        _monoPillBtn.Foreground = _monoOutput ? Brushes.White : ToolWindowShared.TextPrimary;

        _stereoPillBtn.Background = (!_monoOutput) ? ToolWindowShared.AccentGradientBrush : Brushes.Transparent;
        _stereoPillBtn.Foreground = (!_monoOutput) ? Brushes.White : ToolWindowShared.TextPrimary;
    }

    /// <summary>
    /// Redraws both channel canvases with their current gains, so the sliders preview the level
    /// change visually.
    /// </summary>
    private void RenderChannelWaveforms()
    {
        RenderSingleChannelCanvas(_leftWaveCanvas, _peaksLeft, _leftGain, ChannelLeftBrush);
        RenderSingleChannelCanvas(_rightWaveCanvas, _peaksRight, _rightGain, ChannelRightBrush);
    }

    /// <summary>
    /// Draws one bar per peak, centred on the canvas midline, with the height scaled by gain.
    /// Example: 200 peaks on a 700 px canvas leave 680 px, a 3.4 px step and bars about 2.1 px
    /// wide.
    /// </summary>
    private static void RenderSingleChannelCanvas(Canvas? canvas, float[] peaks, double gain, Brush barBrush)
    {
        if (canvas == null)
        {
            return;
        }

        canvas.Children.Clear();
        var w = canvas.ActualWidth;
        var h = canvas.ActualHeight;
        if (w <= 4 || h <= 4 || peaks.Length == 0)
        {
            return;
        }

        var left = 10d;
        var available = Math.Max(10, w - left * 2);
        var step = available / peaks.Length;
        var barWidth = Math.Max(1.5, step * 0.62);
        var mid = h * 0.5;
        var maxAmp = (h - 14) * 0.5;

        for (var i = 0; i < peaks.Length; i++)
        {
            var rawAmp = peaks[i];
            // The scaled value is clamped to 0.02–1, so boosted bars stop at full height and muted
            // ones keep a thin stub. Example: a peak of 0.7 at gain 2 draws at full height.
            var scaledAmp = Math.Clamp(rawAmp * gain, 0.02, 1.0);
            var amp = scaledAmp * maxAmp * 2.0;

            var bar = new Rectangle
            {
                Width = barWidth,
                Height = Math.Max(2, amp),
                RadiusX = barWidth * 0.4,
                RadiusY = barWidth * 0.4,
                Fill = barBrush,
                Opacity = gain < 0.05 ? 0.25 : 0.92
            };
            Canvas.SetLeft(bar, left + i * step);
            Canvas.SetTop(bar, mid - amp * 0.5);
            canvas.Children.Add(bar);
        }
    }

    /// <summary>
    /// Mixes a copy using the current mode and gains, captured before the pool task starts, then
    /// plays it.
    /// </summary>
    private async void OnPlayChannelsPreview(object? sender, RoutedEventArgs e)
    {
        if (_pcm == null)
        {
            return;
        }

        var src = _pcm;
        var mono = _monoOutput;
        var lg = _leftGain;
        var rg = _rightGain;

        var preview = await Task.Run(() => MediaConverter.MixAudioChannelsPcm(src, mono, lg, rg)).ConfigureAwait(true);
        PlayWaveInMemory(preview);
    }

    /// <summary>
    /// Writes the mix as a WAV with a _mono or _stereo suffix, then reports the result and closes,
    /// the same way as the other save handlers.
    /// </summary>
    private async void OnSaveChannelsClicked(object? sender, RoutedEventArgs e)
    {
        if (_pcm == null)
        {
            return;
        }

        StopPlayback();
        IsEnabled = false;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var orig = new FileInfo(_sourcePath).Length;

        var src = _pcm;
        var mono = _monoOutput;
        var lg = _leftGain;
        var rg = _rightGain;

        var settings = ConversionManager.Instance.Settings;
        var outDir = ImageConverter.ResolveOutputDir(_sourcePath, settings);
        var baseName = Path.GetFileNameWithoutExtension(_sourcePath);
        var suffix = mono ? "_mono" : "_stereo";
        var outPath = ImageConverter.GetUniqueFilePath(outDir, baseName + suffix, ".wav", settings.OverwriteExisting);

        try
        {
            await Task.Run(() =>
            {
                var mixed = MediaConverter.MixAudioChannelsPcm(src, mono, lg, rg);
                MediaConverter.WriteWav16(mixed, outPath);
            }).ConfigureAwait(true);

            sw.Stop();
            ConversionManager.Instance.ReportExternalResult(new ConversionResult
            {
                Success = true,
                SourcePath = _sourcePath,
                OutputPath = outPath,
                OriginalSizeBytes = orig,
                OutputSizeBytes = new FileInfo(outPath).Length,
                Duration = sw.Elapsed,
                Message = "Canais salvos (" + (mono ? "Mono" : "Estéreo") + "): " + Path.GetFileName(outPath)
            });
        }
        catch (Exception ex)
        {
            ConversionManager.Instance.ReportExternalResult(new ConversionResult
            {
                Success = false,
                SourcePath = _sourcePath,
                ErrorMessage = ex.Message,
                Message = "Erro: " + ex.Message
            });
        }

        Close();
    }

    /// <summary>
    /// Redraws the canvases of all three tabs. Each renderer returns early if its canvas is
    /// missing, too small, or has no peaks.
    /// </summary>
    private void RedrawAllWaveforms()
    {
        RenderTrimWaveform();
        RenderBleepViews();
        RenderChannelWaveforms();
    }

    /// <summary>
    /// Spaces the bars evenly inside a 10 px margin and draws the ones overlapping the x range from
    /// activeStartX to activeEndX with the gradient, and the rest dimmed. Both callers check that
    /// peaks is not empty before calling, so the step division is defined.
    /// </summary>
    private static void DrawWaveformBars(Canvas canvas, float[] peaks, double w, double h, double activeStartX, double activeEndX)
    {
        var left = 10d;
        var available = Math.Max(10, w - left * 2);
        var step = available / peaks.Length;
        var barWidth = Math.Max(1.5, step * 0.62);
        var mid = h * 0.5;
        var maxAmp = (h - 20) * 0.5;

        for (var i = 0; i < peaks.Length; i++)
        {
            var x = left + i * step;
            // A bar counts as active when any part of it overlaps the selection. Example: with a
            // selection from x 120 to 300, a bar at x 118 that is 2 px wide is active.
            var isActive = (x + barWidth) >= activeStartX && x <= activeEndX;
            // The 0.03 floor and the 3 px minimum height keep silent parts visible as small bars.
            var rawAmp = Math.Clamp(peaks[i], 0.03f, 1f);
            var amp = Math.Max(3.0, rawAmp * maxAmp * 2.0);

            var bar = new Rectangle
            {
                Width = barWidth,
                Height = amp,
                RadiusX = barWidth * 0.45,
                RadiusY = barWidth * 0.45,
                Fill = isActive ? WaveformBarGradient : DimmedBarBrush
            };
            Canvas.SetLeft(bar, x);
            Canvas.SetTop(bar, mid - amp * 0.5);
            canvas.Children.Add(bar);
        }
    }

    /// <summary>
    /// Stops any current playback first, so only one preview plays at a time. It then encodes the
    /// wave to WAV bytes and plays them from a read-only MemoryStream. SoundPlayer.Play returns
    /// without waiting for the sound to finish, and any error is shown in the status label.
    /// </summary>
    private void PlayWaveInMemory(MediaConverter.PcmWave wave)
    {
        StopPlayback();
        try
        {
            var bytes = MediaConverter.EncodeWavToBytes(wave);
            _playerStream = new MemoryStream(bytes, writable: false);
            _player = new SoundPlayer(_playerStream);
            _player.Play();
        }
        catch (Exception ex)
        {
            _audioStatusLabel!.Text = $"Falha ao reproduzir: {ex.Message}";
        }
    }

    /// <summary>
    /// Each release step has its own try, so a failing Stop still lets the disposals run. Clearing
    /// both fields afterwards lets this be called again at any time, which the tab switch, the save
    /// handlers and Closed all do.
    /// </summary>
    private void StopPlayback()
    {
        try { _player?.Stop(); } catch { }
        try { _player?.Dispose(); } catch { }
        try { _playerStream?.Dispose(); } catch { }
        _player = null;
        _playerStream = null;
    }

    /// <summary>
    /// Formats seconds as minutes, then seconds with two decimals and two integer digits, and shows
    /// negative input as 0:00.00. Example: 75.456 gives "1:15.46" and 5.3 gives "0:05.30".
    /// </summary>
    private static string FormatTime(double seconds)
    {
        var clamped = Math.Max(0, seconds);
        var minutes = (int)(clamped / 60);
        var rest = clamped - (minutes * 60);
        return $"{minutes}:{rest:00.00}";
    }

    /// <summary>
    /// The states of a trim drag: no drag, moving one of the two edges, or drawing a new range from
    /// an anchor.
    /// </summary>
    private enum TrimDragMode
    {
        None,
        MoveStart,
        MoveEnd,
        NewRange
    }

    /// <summary>
    /// Freezes the brush and returns it, so a static field can be initialised in one expression.
    /// </summary>
    private static T Freeze<T>(T f) where T : Freezable
    {
        f.Freeze();
        return f;
    }
}
