/*
 * Records a screen region to a temporary raw file while recording, then encodes that file to an
 * MP4 or an animated GIF once the user stops. Start opens the raw file and launches a long-running
 * loop. On each timer tick the loop copies the region into a GDI+ bitmap, optionally draws click
 * ripples and the cursor, forces the pixels opaque and appends the frame as packed BGRA bytes. For
 * each frame it also records one timestamp under a shared lock. Pause and Resume fold a
 * per-segment stopwatch into an accumulated total, so timestamps count only active time.
 * StopAndSaveAsync stops and awaits the loop, closes the file, snapshots the timestamps and passes
 * both to one of the static encoders, then deletes the raw file; Cancel discards everything
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Streams;
using SkiaSharp;
using TaldeBex.Services.Converters;

namespace TaldeBex.Services
{
    /// <summary>
    /// Recorder de alta performance. Captura em thread dedicada, grava frames brutos em arquivo
    /// e codifica em MP4/GIF somente quando o usuário termina.
    /// </summary>
    public sealed class ScreenRecorderService : IDisposable
    {
        /// <summary>
        /// Virtual-key codes for the left and right mouse buttons, polled once per frame through
        /// GetAsyncKeyState to detect new clicks.
        /// </summary>
        private const int VkLButton = 0x01;
        private const int VkRButton = 0x02;

        private readonly ScreenRecordingOptions _options;
        private readonly Rectangle _captureRect;
        private readonly int _width;
        private readonly int _height;
        private readonly int _fps;
        /// <summary>
        /// The raw file has no header: frames are stored back to back, each exactly _width *
        /// _height * 4 bytes, so frame n starts at n times that size. The GUID makes the path
        /// unique for each instance.
        /// </summary>
        private readonly string _tempRawPath;
        /// <summary>
        /// Holds one entry per frame written, in file order; the encoders depend on entry i
        /// describing the i-th frame in the raw file.
        /// </summary>
        private readonly List<TimeSpan> _timestamps = new();
        /// <summary>
        /// Guards _timestamps, the stopwatch and _accumulatedActiveDuration, which the capture
        /// thread and the Pause/Resume/Stop callers touch concurrently.
        /// </summary>
        private readonly object _stateLock = new();
        /// <summary>
        /// Measures only the current unpaused segment; Pause resets it and Resume restarts it from
        /// zero.
        /// </summary>
        private readonly Stopwatch _segmentStopwatch = new();

        private FileStream? _rawStream;
        private CancellationTokenSource? _cts;
        private Task? _captureTask;

        /// <summary>
        /// These flags are volatile so the capture thread sees changes without taking the lock on
        /// every tick.
        /// </summary>
        private volatile bool _isRecording;
        private volatile bool _isPaused;
        private bool _disposed;
        /// <summary>
        /// Sum of all finished active segments; RecordedDuration adds the running segment on top of
        /// it.
        /// </summary>
        private TimeSpan _accumulatedActiveDuration = TimeSpan.Zero;

        /// <summary>
        /// Raised on the capture thread, not the caller's thread, with the frame's timestamp and
        /// the total frame count after each frame is written.
        /// </summary>
        public event Action<TimeSpan, int>? ProgressUpdated;

        public bool IsRecording => _isRecording;
        public bool IsPaused => _isPaused;
        public int CaptureWidth => _width;
        public int CaptureHeight => _height;

        public TimeSpan RecordedDuration
        {
            get
            {
                lock (_stateLock)
                {
                    // Example: 4 s were recorded before a pause, and the recording resumed 1.5 s
                    // ago, so the result is 4 + 1.5 = 5.5 s. While paused, the stopwatch has been
                    // reset, so only the accumulated 4 s counts.
                    return _accumulatedActiveDuration + (_isPaused ? TimeSpan.Zero : _segmentStopwatch.Elapsed);
                }
            }
        }

        public int CapturedFrameCount
        {
            get
            {
                lock (_stateLock) return _timestamps.Count;
            }
        }

        public ScreenRecorderService(ScreenRecordingOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));

            var rect = options.CaptureRect;
            // A zero or negative width or height means the whole virtual screen is captured
            // instead.
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                rect = ScreenCaptureService.GetVirtualScreenBounds();
            }

            // Dimensões pares para garantir compatibilidade com H.264.
            _width = Math.Max(64, rect.Width & ~1);
            _height = Math.Max(64, rect.Height & ~1);
            // The origin is kept and only the right and bottom edges are trimmed. For example,
            // 1921x1081 at (-1920, 0) becomes 1920x1080 at (-1920, 0). A region 50 px wide grows
            // to 64 px, so it covers more than was asked for.
            _captureRect = new Rectangle(rect.X, rect.Y, _width, _height);
            // Example: an fps of 0 becomes 5 and 120 becomes 60. This value sets the capture timer
            // interval.
            _fps = Math.Clamp(options.Fps, 5, 60);

            _tempRawPath = Path.Combine(Path.GetTempPath(), $"auradrop_rec_{Guid.NewGuid():N}.raw");
        }

        // ============================================================
        //  Controle de captura
        // ============================================================

        public void Start()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A call while already recording does nothing; it does not restart the recording.
            if (_isRecording) return;

            // Start can follow an earlier Stop on the same instance; FileMode.Create below
            // truncates any leftover raw data at the same path.
            _timestamps.Clear();
            _accumulatedActiveDuration = TimeSpan.Zero;
            _isPaused = false;
            _isRecording = true;

            // The file must be open before the loop starts, because the loop reads _rawStream and
            // exits when it is null.
            _rawStream = new FileStream(
                _tempRawPath, FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 1024 * 1024, FileOptions.SequentialScan);

            _cts = new CancellationTokenSource();
            // The stopwatch is restarted just before the task starts, so the first frame's
            // timestamp is close to zero.
            _segmentStopwatch.Restart();
            // LongRunning asks for a dedicated thread. StartNew on an async lambda returns a
            // Task<Task>, and Unwrap gives the task that finishes when the loop itself ends, which
            // is what StopAndSaveAsync awaits.
            _captureTask = Task.Factory.StartNew(
                () => CaptureLoopAsync(_cts.Token),
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default).Unwrap();
        }

        public void Pause()
        {
            // The unlocked check is a quick exit. It is repeated inside the lock so that two
            // concurrent Pause calls cannot both add the same segment.
            if (!_isRecording || _isPaused) return;
            lock (_stateLock)
            {
                if (_isPaused) return;
                _accumulatedActiveDuration += _segmentStopwatch.Elapsed;
                _segmentStopwatch.Reset();
                _isPaused = true;
            }
        }

        public void Resume()
        {
            // Same double-check pattern as Pause, so only one concurrent Resume starts a new
            // segment.
            if (!_isRecording || !_isPaused) return;
            lock (_stateLock)
            {
                if (!_isPaused) return;
                _isPaused = false;
                _segmentStopwatch.Restart();
            }
        }

        public async Task<string> StopAndSaveAsync()
        {
            if (!_isRecording)
                throw new InvalidOperationException("Nenhuma gravação ativa para salvar.");

            try
            {
                // The flag is cleared first so IsRecording reports false while encoding runs. The
                // finally block below attempts to delete the raw file whether encoding succeeds or
                // throws.
                _isRecording = false;

                lock (_stateLock)
                {
                    // While paused, Pause has already folded the segment into the total and reset
                    // the stopwatch, so only a running segment is added here.
                    if (!_isPaused)
                    {
                        _accumulatedActiveDuration += _segmentStopwatch.Elapsed;
                        _segmentStopwatch.Reset();
                    }
                }

                // The order matters: the loop must have ended before the stream is flushed and
                // closed, or a late frame write could hit a closed stream.
                _cts?.Cancel();
                if (_captureTask != null)
                {
                    // The loop catches cancellation around its timer wait and breaks, so this
                    // catch only covers cancellation that escapes the loop in some other way.
                    try { await _captureTask.ConfigureAwait(false); }
                    catch (OperationCanceledException) { /* esperado */ }
                }

                if (_rawStream != null)
                {
                    await _rawStream.FlushAsync().ConfigureAwait(false);
                    await _rawStream.DisposeAsync().ConfigureAwait(false);
                    _rawStream = null;
                }

                List<TimeSpan> timestamps;
                lock (_stateLock)
                {
                    // A copy is taken so the encoders work on a stable list with no lock held.
                    timestamps = new List<TimeSpan>(_timestamps);
                }

                // This happens, for example, when no frame was written before Stop was called; the
                // raw file is still deleted by the finally block.
                if (timestamps.Count == 0)
                    throw new InvalidOperationException("Nenhum frame foi capturado durante a gravação.");

                // The output path is resolved only after frames are confirmed, so a failed
                // recording never reserves an output name.
                var outputPath = ResolveOutputPath(_options);

                if (_options.OutputGif)
                {
                    return await EncodeFramesToGifAsync(_tempRawPath, _width, _height, _fps, timestamps, outputPath).ConfigureAwait(false);
                }

                return await EncodeRawFramesToMp4Async(_tempRawPath, _width, _height, _fps, timestamps, outputPath).ConfigureAwait(false);
            }
            finally
            {
                // Deletion is attempted after both success and failure, including encoder
                // exceptions.
                CleanupTempFile();
            }
        }

        /// <summary>
        /// Stops and throws away the recording without encoding. It may be called when nothing is
        /// recording, and Dispose relies on that. Each step is wrapped in its own try so that one
        /// failure does not prevent the temp-file deletion.
        /// </summary>
        public void Cancel()
        {
            _isRecording = false;
            _isPaused = false;
            _segmentStopwatch.Reset();
            try { _cts?.Cancel(); } catch { /* ignore */ }
            try { _captureTask?.Wait(1500); } catch { /* ignore */ }
            try { _rawStream?.Dispose(); } catch { /* ignore */ }
            _rawStream = null;
            CleanupTempFile();
        }

        // ============================================================
        //  Loop de captura em background thread
        // ============================================================

        private async Task CaptureLoopAsync(CancellationToken ct)
        {
            // Example: 1920x1080 gives 8,294,400 bytes per frame, about 249 MB of raw data for
            // each second at 30 fps.
            var frameByteSize = _width * _height * 4;
            var frameBuffer = new byte[frameByteSize];

            // The ripple list and the previous button states belong only to this loop, so they
            // need no locking.
            var ripples = new List<ClickRipple>();
            var prevLeftDown = false;
            var prevRightDown = false;

            // One bitmap and one Graphics are reused for every frame; each frame overwrites the
            // bitmap fully by copy or by clear.
            using var gdiBmp = new Bitmap(_width, _height, PixelFormat.Format32bppArgb);
            using var gfx = Graphics.FromImage(gdiBmp);
            gfx.SmoothingMode = SmoothingMode.AntiAlias;

            // At 30 fps the interval is 33.33 ms. A slow frame delays the frames after it rather
            // than adding extra ones, so the frame count can fall below fps times duration;
            // per-frame timestamps keep playback timing correct anyway.
            var interval = TimeSpan.FromMilliseconds(1000.0 / _fps);
            using var timer = new PeriodicTimer(interval);
            var firstTick = true;

            while (!ct.IsCancellationRequested)
            {
                // The first frame is captured at once, without waiting a full interval.
                if (!firstTick)
                {
                    try
                    {
                        // WaitForNextTickAsync returns false once the timer is disposed, and that
                        // also ends the loop.
                        if (!await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                            break;
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
                firstTick = false;

                // While paused, the loop keeps ticking but writes no frame and no timestamp, so
                // paused time is simply absent from the output.
                if (_isPaused) continue;

                // The timestamp is active time with pauses removed, taken before the copy, so a
                // paused span plays as if cut out.
                var timestamp = RecordedDuration;

                try
                {
                    gfx.CopyFromScreen(_captureRect.Left, _captureRect.Top, 0, 0,
                        new Size(_width, _height), CopyPixelOperation.SourceCopy);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // If the screen copy fails, a solid frame is written instead, so frames and
                    // timestamps stay one-to-one and recording continues.
                    gfx.Clear(Color.FromArgb(255, 15, 23, 42));
                }

                // Ripples are drawn before the cursor so the pointer appears on top of them.
                if (_options.HighlightClicks)
                {
                    UpdateAndDrawClickRipples(gfx, ripples, ref prevLeftDown, ref prevRightDown);
                }

                if (_options.CaptureCursor)
                {
                    ScreenCaptureService.DrawCursorOnGraphics(gfx, _captureRect.Left, _captureRect.Top);
                }

                // The bitmap is converted to the packed, opaque layout the encoders expect.
                CopyBitmapToOpaqueBgraBuffer(gdiBmp, frameBuffer);

                // The field is copied to a local because Cancel on another thread may dispose the
                // stream and set the field to null.
                var stream = _rawStream;
                if (stream == null || ct.IsCancellationRequested) break;

                // The frame is written before its timestamp is added, so the timestamp count never
                // runs ahead of the frames actually in the file.
                stream.Write(frameBuffer, 0, frameBuffer.Length);

                int count;
                lock (_stateLock)
                {
                    _timestamps.Add(timestamp);
                    count = _timestamps.Count;
                }

                // The handler runs on the capture thread; a slow handler delays the next frame.
                ProgressUpdated?.Invoke(timestamp, count);
            }
        }

        /// <summary>
        /// Detecta clique esquerdo/direito via GetAsyncKeyState e desenha anéis de ripple ao redor
        /// da posição do cursor. O efeito dura ~320ms com expansão + fade.
        /// </summary>
        private void UpdateAndDrawClickRipples(
            Graphics gfx,
            List<ClickRipple> ripples,
            ref bool prevLeftDown,
            ref bool prevRightDown)
        {
            // A single timestamp serves as both the start time of new ripples and the clock for
            // ageing old ones within this frame.
            var nowTimestamp = Stopwatch.GetTimestamp();

            // The high bit of GetAsyncKeyState's result is set while the key is currently held
            // down.
            var leftDown = (GetAsyncKeyState(VkLButton) & 0x8000) != 0;
            var rightDown = (GetAsyncKeyState(VkRButton) & 0x8000) != 0;

            // Only an up-to-down change since the last poll starts a ripple, so holding a button
            // adds nothing. A press and release that both fall between two polls produce no
            // ripple.
            if ((leftDown && !prevLeftDown) || (rightDown && !prevRightDown))
            {
                if (GetCursorPos(out var p))
                {
                    // Converts screen coordinates to bitmap coordinates by subtracting the capture
                    // origin.
                    var cx = p.X - _captureRect.Left;
                    var cy = p.Y - _captureRect.Top;
                    // The 32 px margin equals the largest ripple radius, so a click just outside
                    // the region still shows the visible part of its ring.
                    if (cx >= -32 && cy >= -32 && cx <= _width + 32 && cy <= _height + 32)
                    {
                        if (leftDown && !prevLeftDown)
                        {
                            ripples.Add(new ClickRipple { X = cx, Y = cy, IsRightButton = false, StartTimestamp = nowTimestamp });
                        }
                        if (rightDown && !prevRightDown)
                        {
                            ripples.Add(new ClickRipple { X = cx, Y = cy, IsRightButton = true, StartTimestamp = nowTimestamp });
                        }
                    }
                }
            }

            // The previous states are updated even when the click fell outside the region, so that
            // press cannot trigger a ripple on a later frame.
            prevLeftDown = leftDown;
            prevRightDown = rightDown;

            // Desenha + remove ripples expirados (de trás pra frente para permitir remoção segura).
            for (var i = ripples.Count - 1; i >= 0; i--)
            {
                var r = ripples[i];
                // Converts Stopwatch ticks to milliseconds using the timer frequency.
                var elapsedMs = (nowTimestamp - r.StartTimestamp) * 1000.0 / Stopwatch.Frequency;
                if (elapsedMs > 320)
                {
                    ripples.RemoveAt(i);
                    continue;
                }

                // Anel cresce de 8px a 32px ao longo de 320ms; alpha cai de 210 a 0.
                var progress = Math.Clamp(elapsedMs / 320.0, 0, 1);
                var radius = (float)(8 + progress * 24);
                // Example at 160 ms: progress is 0.5, the radius is 8 + 12 = 20 px and alpha is
                // round(0.5 * 210) = 105.
                var alpha = Math.Clamp((int)Math.Round((1.0 - progress) * 210), 0, 255);

                var color = r.IsRightButton
                    ? Color.FromArgb(alpha, 245, 158, 11)   // amber-500
                    : Color.FromArgb(alpha, 6, 182, 212);   // cyan-500

                // The fill uses a quarter of the ring's alpha; with the example above, 105 / 4
                // gives 26.
                using var fillBrush = new SolidBrush(Color.FromArgb(alpha / 4, color));
                using var pen = new Pen(color, 2.6f);
                var diameter = radius * 2;
                gfx.FillEllipse(fillBrush, r.X - radius, r.Y - radius, diameter, diameter);
                gfx.DrawEllipse(pen, r.X - radius, r.Y - radius, diameter, diameter);
            }
        }

        /// <summary>
        /// The buffer must hold at least width * height * 4 bytes. The buffer is packed with no row
        /// padding, matching the raw-file frame layout.
        /// </summary>
        internal static void CopyBitmapToOpaqueBgraBuffer(Bitmap gdiBmp, byte[] buffer)
        {
            var w = gdiBmp.Width;
            var h = gdiBmp.Height;
            var rowLength = w * 4;

            // Lock em 32bppArgb (BGRA) para leitura direta sem conversão.
            var locked = gdiBmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (var y = 0; y < h; y++)
                {
                    // Rows are copied one at a time because Stride is the bitmap's own row pitch
                    // and is not assumed to equal width * 4.
                    Marshal.Copy(
                        IntPtr.Add(locked.Scan0, y * locked.Stride),
                        buffer,
                        y * rowLength,
                        rowLength);
                }
            }
            finally
            {
                gdiBmp.UnlockBits(locked);
            }

            // Forçar alpha opaco: o canal alpha pode ficar com bytes residuais onde CopyFromScreen
            // não preencheu. Em PNG/MP4 isso mostraria como buracos transparentes.
            for (var i = 3; i < buffer.Length; i += 4)
            {
                // In BGRA order, byte 3 of each 4-byte pixel is alpha.
                buffer[i] = 255;
            }
        }

        // ============================================================
        //  API EXTERNA: Encoders públicos (também usáveis sem instanciar)
        // ============================================================

        /// <summary>
        /// Codifica um arquivo de frames brutos BGRA (sem header) em MP4/H.264 usando MediaTranscoder.
        /// Mantém o arquivo .raw em disco durante a transcode.
        /// </summary>
        public static async Task<string> EncodeRawFramesToMp4Async(
            string rawFramesPath,
            int width,
            int height,
            int fps,
            IReadOnlyList<TimeSpan> timestamps,
            string outputPath)
        {
            if (string.IsNullOrWhiteSpace(rawFramesPath) || !File.Exists(rawFramesPath))
                throw new FileNotFoundException("Arquivo temporário de frames não encontrado.", rawFramesPath);
            if (timestamps == null || timestamps.Count == 0)
                throw new ArgumentException("A lista de timestamps está vazia.", nameof(timestamps));

            // These are the same even-size and minimum-size rules as the constructor. The width
            // and height must match the ones used to write the file, or frames would be read at
            // the wrong offsets.
            var w = Math.Max(64, width & ~1);
            var h = Math.Max(64, height & ~1);
            var fpsClamped = Math.Clamp(fps, 1, 60);
            // The size is computed as a long so large dimensions cannot overflow int when
            // multiplied by the frame index later.
            var frameBytes = (long)w * h * 4;

            // Pré-calcula os tempos normalizados de cada amostra (alinhado a zero).
            var firstTs = timestamps[0];
            var normalized = new TimeSpan[timestamps.Count];
            var defaultStep = TimeSpan.FromSeconds(1.0 / fpsClamped);
            for (var i = 0; i < timestamps.Count; i++)
            {
                // Example: timestamps 2.000 s, 2.000 s and 2.050 s become 0 ms, 1 ms and 50 ms. A
                // duplicate is pushed 1 ms past its predecessor so presentation times strictly
                // increase.
                var t = timestamps[i] - firstTs;
                if (t < TimeSpan.Zero) t = TimeSpan.Zero;
                if (i > 0 && t <= normalized[i - 1]) t = normalized[i - 1] + TimeSpan.FromMilliseconds(1);
                normalized[i] = t;
            }
            // Example: with the last frame at 50 ms and 30 fps, the stream lasts 50 + 33.3 = 83.3
            // ms.
            var streamDuration = normalized[normalized.Length - 1] + defaultStep;

            // The input is uncompressed BGRA at the even size. The frame rate here is nominal;
            // real timing comes from each sample's time and duration.
            var videoProps = VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8, (uint)w, (uint)h);
            videoProps.FrameRate.Numerator = (uint)fpsClamped;
            videoProps.FrameRate.Denominator = 1;
            videoProps.PixelAspectRatio.Numerator = 1;
            videoProps.PixelAspectRatio.Denominator = 1;

            var streamDescriptor = new VideoStreamDescriptor(videoProps);
            var mediaStreamSource = new MediaStreamSource(streamDescriptor);
            // The source is non-seekable and unbuffered, so samples are produced strictly in order
            // as the transcoder asks for them.
            mediaStreamSource.CanSeek = false;
            mediaStreamSource.BufferTime = TimeSpan.Zero;
            mediaStreamSource.Duration = streamDuration;

            var fullOutputPath = Path.GetFullPath(outputPath);
            Directory.CreateDirectory(Path.GetDirectoryName(fullOutputPath)!);
            // StorageFile.GetFileFromPathAsync needs an existing file, so an empty one is created
            // first.
            using (File.Create(fullOutputPath)) { /* garante arquivo antes do StorageFile */ }

            // Estado compartilhado entre callbacks (Starting/SampleRequested) e o código principal.
            // Mantemos o FileStream dentro de um using para garantir fechamento ao sair do método.
            using var readStream = new FileStream(rawFramesPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 1024 * 1024, FileOptions.SequentialScan);

            // The sample index and the read position are shared by both callbacks, which is why
            // each callback locks sampleLock.
            int currentSampleIndex = 0;
            var sampleLock = new object();

            mediaStreamSource.Starting += (_, args) =>
            {
                lock (sampleLock)
                {
                    // Starting rewinds to the first frame, so each start of the source reads from
                    // frame zero.
                    currentSampleIndex = 0;
                    readStream.Position = 0;
                }
                args.Request.SetActualStartPosition(TimeSpan.Zero);
            };

            mediaStreamSource.SampleRequested += (_, args) =>
            {
                lock (sampleLock)
                {
                    var requestOffset = (long)currentSampleIndex * frameBytes;
                    // A null sample signals end of stream. It also ends early if the file holds
                    // fewer complete frames than there are timestamps.
                    if (currentSampleIndex >= normalized.Length || requestOffset + frameBytes > readStream.Length)
                    {
                        args.Request.Sample = null;
                        return;
                    }

                    // A new array is allocated for each sample rather than reusing one buffer.
                    var frameData = new byte[frameBytes];
                    readStream.Position = requestOffset;
                    readStream.ReadExactly(frameData, 0, frameData.Length);

                    var pts = normalized[currentSampleIndex];
                    // A frame lasts until the next frame's time; the last frame gets one nominal
                    // step. Example: frames at 0 ms and 40 ms give the first frame 40 ms.
                    var duration = currentSampleIndex + 1 < normalized.Length
                        ? normalized[currentSampleIndex + 1] - pts
                        : defaultStep;
                    if (duration < TimeSpan.FromMilliseconds(1))
                        duration = TimeSpan.FromMilliseconds(1);

                    var sample = MediaStreamSample.CreateFromBuffer(frameData.AsBuffer(), pts);
                    sample.Duration = duration;
                    // Each raw frame is a complete picture, so every sample is marked as a key
                    // frame.
                    sample.KeyFrame = true;
                    args.Request.Sample = sample;
                    currentSampleIndex++;
                }
            };

            var storageFile = await StorageFile.GetFileFromPathAsync(fullOutputPath);

            // Example: 1920x1080 selects the 1080p profile and 1280x720 selects 720p; the size,
            // frame rate and bitrate are then replaced with the actual values.
            var qualityLevel = w > 1280 || h > 720
                ? VideoEncodingQuality.HD1080p
                : VideoEncodingQuality.HD720p;
            var profile = MediaEncodingProfile.CreateMp4(qualityLevel);
            profile.Audio = null;
            profile.Video.Width = (uint)w;
            profile.Video.Height = (uint)h;
            profile.Video.FrameRate.Numerator = (uint)fpsClamped;
            profile.Video.FrameRate.Denominator = 1;
            // Example: 1920 * 1080 * 30 / 4 = 15,552,000 bps stays in range, while 640 * 480 * 10
            // / 4 = 768,000 is raised to the 2,000,000 floor.
            profile.Video.Bitrate = (uint)Math.Clamp((long)w * h * fpsClamped / 4, 2_000_000L, 16_000_000L);

            // Sempre fechamos o stream de saída no finally, mesmo em caso de exceção.
            var outStream = await storageFile.OpenAsync(FileAccessMode.ReadWrite);
            try
            {
                var transcoder = new MediaTranscoder();
                transcoder.HardwareAccelerationEnabled = true;
                var prepareResult = await transcoder.PrepareMediaStreamSourceTranscodeAsync(mediaStreamSource, outStream, profile);
                // If hardware encoding cannot be prepared, the output is truncated to empty and
                // preparation is retried once in software before giving up.
                if (!prepareResult.CanTranscode)
                {
                    outStream.Seek(0);
                    outStream.Size = 0;
                    transcoder.HardwareAccelerationEnabled = false;
                    prepareResult = await transcoder.PrepareMediaStreamSourceTranscodeAsync(mediaStreamSource, outStream, profile);
                    if (!prepareResult.CanTranscode)
                        throw new InvalidOperationException($"Falha ao preparar codificador MP4 H.264 ({prepareResult.FailureReason}).");
                }

                // Transcoding pulls samples through the callbacks above until one returns a null
                // sample.
                await prepareResult.TranscodeAsync();
                await outStream.FlushAsync();
                return fullOutputPath;
            }
            finally
            {
                outStream.Dispose();
            }
        }

        /// <summary>
        /// Codifica arquivo de frames brutos BGRA em GIF animado.
        /// Frames são reduzidos para no máximo 1280px com resize feito em SkiaSharp.
        /// </summary>
        public static Task<string> EncodeFramesToGifAsync(
            string rawFramesPath,
            int width,
            int height,
            int fps,
            IReadOnlyList<TimeSpan> timestamps,
            string outputPath)
        {
            if (string.IsNullOrWhiteSpace(rawFramesPath) || !File.Exists(rawFramesPath))
                throw new FileNotFoundException("Arquivo temporário de frames não encontrado.", rawFramesPath);
            if (timestamps == null || timestamps.Count == 0)
                throw new ArgumentException("A lista de timestamps está vazia.", nameof(timestamps));

            return Task.Run(() =>
            {
                // Same size and fps normalization as the MP4 path, so the frame size matches files
                // written by this class.
                var srcW = Math.Max(64, width & ~1);
                var srcH = Math.Max(64, height & ~1);
                var fpsClamped = Math.Clamp(fps, 1, 60);
                var frameSize = srcW * srcH * 4;

                var dstW = srcW;
                var dstH = srcH;
                // Example: 2560x1440 uses ratio 0.5 and becomes 1280x720. 3840x1080 uses ratio 1/3
                // and becomes 1280x360.
                if (srcW > 1280 || srcH > 1280)
                {
                    var ratio = Math.Min(1280.0 / srcW, 1280.0 / srcH);
                    dstW = Math.Max(64, ((int)Math.Round(srcW * ratio)) & ~1);
                    dstH = Math.Max(64, ((int)Math.Round(srcH * ratio)) & ~1);
                }

                var needsResize = dstW != srcW || dstH != srcH;

                var encoder = new GifBitmapEncoder();
                var delays = new List<ushort>(timestamps.Count);

                using var readStream = new FileStream(rawFramesPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                    bufferSize: 1024 * 1024, FileOptions.SequentialScan);

                var srcBuffer = new byte[frameSize];
                // Without a resize, dstBuffer is the same array as srcBuffer.
                var dstBuffer = needsResize ? new byte[dstW * dstH * 4] : srcBuffer;

                // These bitmaps are declared premultiplied; since the input pixels are opaque, the
                // premultiplied values equal the straight values.
                using var srcSk = needsResize ? new SKBitmap(srcW, srcH, SKColorType.Bgra8888, SKAlphaType.Premul) : null;
                using var dstSk = needsResize ? new SKBitmap(dstW, dstH, SKColorType.Bgra8888, SKAlphaType.Premul) : null;
                using var canvas = needsResize && dstSk != null ? new SKCanvas(dstSk) : null;

                // Only whole frames count: trailing partial bytes are ignored, and processing
                // stops at whichever is smaller, the frame count or the timestamp count.
                var maxFrames = readStream.Length / frameSize;
                var framesToProcess = (int)Math.Min(timestamps.Count, maxFrames);
                var defaultDuration = TimeSpan.FromSeconds(1.0 / fpsClamped);

                for (var i = 0; i < framesToProcess; i++)
                {
                    // Frames are read sequentially from the start of the file, one full frame per
                    // iteration.
                    readStream.ReadExactly(srcBuffer, 0, frameSize);

                    byte[] frameData;
                    if (needsResize && srcSk != null && dstSk != null && canvas != null)
                    {
                        Marshal.Copy(srcBuffer, 0, srcSk.GetPixels(), frameSize);

                        canvas.DrawBitmap(srcSk,
                            new SKRect(0, 0, srcW, srcH),
                            new SKRect(0, 0, dstW, dstH),
                            new SKSamplingOptions(SKFilterMode.Linear),
                            null);

                        Marshal.Copy(dstSk.GetPixels(), dstBuffer, 0, dstBuffer.Length);
                        frameData = dstBuffer;
                    }
                    else
                    {
                        frameData = srcBuffer;
                    }

                    var source = BitmapSource.Create(
                        dstW, dstH,
                        96, 96,
                        System.Windows.Media.PixelFormats.Bgra32,
                        null,
                        frameData,
                        dstW * 4);
                    // Freeze makes the frame immutable so it can be used from this worker thread.
                    source.Freeze();

                    encoder.Frames.Add(BitmapFrame.Create(source));

                    // Delays use the gaps between the original timestamps; a zero or negative gap
                    // falls back to one nominal frame time.
                    var frameDuration = i + 1 < framesToProcess
                        ? timestamps[i + 1] - timestamps[i]
                        : defaultDuration;
                    if (frameDuration <= TimeSpan.Zero) frameDuration = defaultDuration;

                    // Delays are in hundredths of a second with a floor of 2. Example: 33.3 ms
                    // rounds to 3 (30 ms), and 10 ms rounds to 1 and is raised to 2.
                    var delayCs = (ushort)Math.Clamp((int)Math.Round(frameDuration.TotalMilliseconds / 10.0), 2, ushort.MaxValue);
                    delays.Add(delayCs);
                }

                if (encoder.Frames.Count == 0)
                    throw new InvalidOperationException("Nenhum frame válido encontrado para gerar o GIF.");

                // The whole GIF is built in memory because its bytes are rewritten before anything
                // is saved to disk.
                using var output = new MemoryStream();
                encoder.Save(output);
                var gifBytes = output.ToArray();

                var fullOutputPath = Path.GetFullPath(outputPath);
                Directory.CreateDirectory(Path.GetDirectoryName(fullOutputPath)!);

                var patched = InjectGifLoopAndDelays(gifBytes, delays);
                File.WriteAllBytes(fullOutputPath, patched);

                return fullOutputPath;
            });
        }

        /// <summary>
        /// Patch de bytes do GIF: injeta extensão NETSCAPE2.0 (loop infinito) imediatamente após o
        /// Logical Screen Descriptor, e atualiza os campos Delay Time (em centésimos) de cada
        /// Graphic Control Extension para usar os timestamps reais dos frames.
        /// </summary>
        private static byte[] InjectGifLoopAndDelays(byte[] src, IReadOnlyList<ushort> delaysCs)
        {
            // Fewer than 13 bytes cannot hold the header and screen descriptor, so such input is
            // returned unchanged.
            if (src.Length < 14) return src;

            using var ms = new MemoryStream(src.Length + 64 + delaysCs.Count * 8);
            // The version is always rewritten to 89a, which the extension blocks require. The 7
            // Logical Screen Descriptor bytes (offsets 6 to 12) are then copied as-is.
            ms.Write(System.Text.Encoding.ASCII.GetBytes("GIF89a"));
            ms.Write(src, 6, 7);

            var pos = 13;
            // Byte 10 is the screen descriptor's packed field. Its top bit marks a global colour
            // table of 3 * 2^(n+1) bytes; for example, n = 7 gives 768 bytes.
            var packed = src[10];
            if ((packed & 0x80) != 0)
            {
                var gctSize = 3 * (1 << ((packed & 0x07) + 1));
                if (pos + gctSize <= src.Length)
                {
                    ms.Write(src, pos, gctSize);
                    pos += gctSize;
                }
            }

            // Netscape Application Extension v2.0 (loop = 0 → infinito em quase todos os players).
            ms.Write(new byte[]
            {
                0x21, 0xFF, 0x0B,
                (byte)'N', (byte)'E', (byte)'T', (byte)'S', (byte)'C', (byte)'A', (byte)'P', (byte)'E',
                (byte)'2', (byte)'.', (byte)'0',
                0x03, 0x01, 0x00, 0x00, 0x00
            });

            // frameIndex counts image descriptors and selects each image's delay from delaysCs.
            var frameIndex = 0;
            // Records whether the current image already had a Graphic Control Extension, so a
            // second one is not added.
            var controlExtensionWritten = false;

            while (pos < src.Length)
            {
                var introducer = src[pos];

                // The trailer byte marks the end of the GIF, so copying stops there.
                if (introducer == 0x3B /* trailer */)
                {
                    ms.WriteByte(0x3B);
                    break;
                }

                if (introducer == 0x21 /* extension */)
                {
                    // An extension is a label followed by sub-blocks, each prefixed by its length,
                    // up to a zero-length block. The whole extension is copied as one piece.
                    if (pos + 2 >= src.Length) break;
                    var label = src[pos + 1];
                    var extStart = pos;
                    pos += 2;
                    while (pos < src.Length)
                    {
                        var blockSize = src[pos++];
                        if (blockSize == 0) break;
                        pos = Math.Min(src.Length, pos + blockSize);
                    }
                    var extEnd = pos;
                    var extTotalLen = extEnd - extStart;

                    // Graphic Control Extension layout: 21 F9 04 packed delayLo delayHi
                    // transparentIndex 00, so bytes 4 and 5 hold the little-endian delay. Example:
                    // a delay of 300 becomes 2C 01.
                    if (label == 0xF9 && extTotalLen >= 8)
                    {
                        // If there are more images than delays, 4 hundredths of a second is used.
                        var delay = frameIndex < delaysCs.Count ? delaysCs[frameIndex] : (ushort)4;
                        var block = new byte[extTotalLen];
                        Array.Copy(src, extStart, block, 0, extTotalLen);
                        block[4] = (byte)(delay & 0xFF);
                        block[5] = (byte)((delay >> 8) & 0xFF);
                        ms.Write(block, 0, block.Length);
                        controlExtensionWritten = true;
                    }
                    else
                    {
                        // Every other extension is copied unchanged.
                        ms.Write(src, extStart, extTotalLen);
                    }
                    continue;
                }

                if (introducer == 0x2C /* image descriptor */)
                {
                    // An image with no preceding control extension gets one. The packed value 0x04
                    // sets disposal method 1 with no transparency.
                    if (!controlExtensionWritten)
                    {
                        var delay = frameIndex < delaysCs.Count ? delaysCs[frameIndex] : (ushort)4;
                        ms.Write(new byte[]
                        {
                            0x21, 0xF9, 0x04, 0x04,
                            (byte)(delay & 0xFF), (byte)((delay >> 8) & 0xFF), 0x00, 0x00
                        });
                    }
                    // The flag is reset so the next image starts without a control extension.
                    controlExtensionWritten = false;
                    frameIndex++;

                    // An image descriptor takes 10 bytes; if fewer remain, parsing stops.
                    if (pos + 10 > src.Length) break;
                    var imgStart = pos;
                    // Byte 9 of the image descriptor is its packed field. Its top bit marks a local
                    // colour table, sized by the same 3 * 2^(n+1) rule as the global one.
                    var packedField = src[pos + 9];
                    pos += 10;
                    if ((packedField & 0x80) != 0)
                    {
                        var lctSize = 3 * (1 << ((packedField & 0x07) + 1));
                        // A local colour table follows the descriptor and is skipped with Math.Min
                        // so the position never runs past the end.
                        pos = Math.Min(src.Length, pos + lctSize);
                    }
                    if (pos < src.Length)
                    {
                        // Image data is one LZW code-size byte followed by length-prefixed
                        // sub-blocks up to a zero block, all copied verbatim below.
                        pos = Math.Min(src.Length, pos + 1); // LZW min code size
                        while (pos < src.Length)
                        {
                            var subBlockSize = src[pos++];
                            if (subBlockSize == 0) break;
                            pos = Math.Min(src.Length, pos + subBlockSize);
                        }
                    }

                    ms.Write(src, imgStart, pos - imgStart);
                    continue;
                }

                // Any unrecognized byte is copied through one at a time.
                ms.WriteByte(src[pos++]);
            }

            // If the source had no trailer, the output has none either.
            return ms.ToArray();
        }

        // ============================================================
        //  Helpers
        // ============================================================

        private static string ResolveOutputPath(ScreenRecordingOptions options)
        {
            // An explicit path is returned as given, with no uniqueness check.
            if (!string.IsNullOrWhiteSpace(options.OutputPath))
                return options.OutputPath!;

            // Otherwise the custom folder from the settings is used, or a subfolder of the user's
            // Videos folder when none is set.
            var settings = ConversionManager.Instance.Settings;
            var folder = !string.IsNullOrWhiteSpace(settings.CustomOutputFolder)
                ? settings.CustomOutputFolder!
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Órbita Docs");

            // The name carries local time to the second; the overwrite setting is passed on to
            // pick the final path.
            var baseName = $"OrbitaDocs_Rec_{DateTime.Now:yyyyMMdd_HHmmss}";
            var ext = options.OutputGif ? ".gif" : ".mp4";
            return Converters.ImageConverter.GetUniqueFilePath(folder, baseName, ext, settings.OverwriteExisting);
        }

        private void CleanupTempFile()
        {
            // Delete errors are ignored, so a locked file may remain.
            try { if (File.Exists(_tempRawPath)) File.Delete(_tempRawPath); }
            catch { /* ignore */ }
        }

        public void Dispose()
        {
            // A second call returns at once; Cancel runs before the token source is disposed.
            if (_disposed) return;
            _disposed = true;
            Cancel();
            _cts?.Dispose();
        }

        // ============================================================
        //  Estruturas auxiliares
        // ============================================================

        private sealed class ClickRipple
        {
            /// <summary>
            /// Stores the ripple centre in bitmap coordinates.
            /// </summary>
            public int X { get; init; }
            public int Y { get; init; }
            public bool IsRightButton { get; init; }
            /// <summary>
            /// Holds raw Stopwatch ticks, compared against Stopwatch.GetTimestamp when the ripple
            /// is drawn.
            /// </summary>
            public long StartTimestamp { get; init; }
        }

        // Win32 — leitura do estado do mouse e posição do cursor.
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// GetCursorPos returns the cursor position in screen coordinates.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        /// <summary>
        /// Sequential layout with two 32-bit ints matches the Win32 POINT structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }
    }
}
