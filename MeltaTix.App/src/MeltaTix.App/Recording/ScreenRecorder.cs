using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using MeltaTix.Core.Recording;
using Rigel.Shared;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Streams;

namespace MeltaTix.App.Recording;

/// <summary>
/// Records with Windows' own encoder: the area is captured at the frame rate (with the cursor when
/// asked) and handed to a MediaStreamSource, together with RecordingSound's mix as the audio track
/// (one frame's worth of sound per audio sample), and MediaTranscoder writes an H.264 MP4.
/// </summary>
internal sealed class ScreenRecorder : IRecorder
{
    private readonly Rectangle _area;
    private readonly string _path;
    private readonly int _fps;
    private readonly bool _cursor;
    private readonly RecordingSound? _sound;
    private readonly Stopwatch _clock = new();
    private readonly Bitmap _frame;
    private readonly byte[] _pixels;
    private IRandomAccessStream? _output;
    private Task? _transcode;
    private long _videoFrames, _audioBlocks;
    private volatile bool _stopping;
    private int _failed;

    public ScreenRecorder(Rectangle area, string path, int fps, bool cursor, bool systemSound, bool microphone)
    {
        // Even dimensions — H.264 needs them.
        _area = new Rectangle(area.X, area.Y, Math.Max(16, area.Width & ~1), Math.Max(16, area.Height & ~1));
        _path = path;
        // Example: 120 becomes 60 and 2 becomes 5. This also keeps the divisions by _fps away from
        // zero.
        _fps = Math.Clamp(fps, 5, 60);
        _cursor = cursor;
        if (systemSound || microphone)
            _sound = new RecordingSound(systemSound, microphone);
        _frame = new Bitmap(_area.Width, _area.Height, PixelFormat.Format32bppArgb);
        _pixels = new byte[_area.Width * _area.Height * 4];
    }

    public string Engine => "Windows";
    public Rectangle Area => _area;
    public string Path => _path;
    public TimeSpan Elapsed => _clock.Elapsed;
    public string? Problem => _sound?.Problem;

    public event Action<string>? Failed;

    /// <summary>The sound frames (48 kHz) that go with one video frame.</summary>
    private int BlockFrames => SoundSource.Rate / _fps;

    public void Start()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
        var video = new VideoStreamDescriptor(VideoEncodingProperties.CreateUncompressed(
            MediaEncodingSubtypes.Bgra8, (uint)_area.Width, (uint)_area.Height));
        // The audio track exists only when at least one device opened. Audio sample requests rely
        // on this when they use _sound!.
        var withSound = _sound is { HasDevices: true };
        var source = withSound
            ? new MediaStreamSource(video, new AudioStreamDescriptor(AudioEncodingProperties.CreatePcm(SoundSource.Rate, 2, 16)))
            : new MediaStreamSource(video);
        // With no buffer time, each request is answered with a frame captured at its own moment
        // rather than ahead of time.
        source.BufferTime = TimeSpan.Zero;
        source.CanSeek = false;
        source.SampleRequested += OnSampleRequested;

        var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.Auto);
        profile.Video.Width = (uint)_area.Width;
        profile.Video.Height = (uint)_area.Height;
        profile.Video.FrameRate.Numerator = (uint)_fps;
        profile.Video.FrameRate.Denominator = 1;
        // Example: 1920 × 1080 × 30 / 8 = 7,776,000 bps. Small areas get at least 2 Mbps, and
        // large ones at most 24 Mbps.
        profile.Video.Bitrate = (uint)Math.Clamp((long)_area.Width * _area.Height * _fps / 8, 2_000_000, 24_000_000);
        profile.Audio = withSound ? AudioEncodingProperties.CreateAac(SoundSource.Rate, 2, 192000) : null;

        // CreateAlways replaces any file already at the path.
        _output = FileRandomAccessStream.OpenAsync(_path, FileAccessMode.ReadWrite, StorageOpenOptions.None, FileOpenDisposition.CreateAlways)
            .AsTask().GetAwaiter().GetResult();
        var transcoder = new MediaTranscoder { HardwareAccelerationEnabled = true };
        // The preparation is awaited synchronously, so Start throws on the caller's thread when
        // the encoder refuses.
        var prepared = transcoder.PrepareMediaStreamSourceTranscodeAsync(source, _output, profile).AsTask().GetAwaiter().GetResult();
        if (!prepared.CanTranscode)
            throw new InvalidOperationException("Windows' encoder cannot record this: " + prepared.FailureReason);

        Log.Info($"Recording (Windows): {_area} at {_fps} fps{(withSound ? " with sound" : string.Empty)} → {_path}");
        // The clock starts before sound and encoding, so every timestamp is measured from this
        // point.
        _clock.Start();
        if (withSound) _sound!.Start();
        _transcode = prepared.TranscodeAsync().AsTask();
        // The transcode should end only through Stop. Any other ending, error or not, is reported
        // once through Failed.
        _transcode.ContinueWith(t =>
        {
            if (!_stopping) Fail("Windows' encoder stopped: " + (t.Exception?.InnerException?.Message ?? "the recording ended by itself"));
        }, TaskScheduler.Default);
    }

    public void Stop()
    {
        // A second call, or a call before Start, does nothing.
        if (_transcode is null || _stopping) return;
        _stopping = true; // the next sample request ends both streams
        _clock.Stop();
        try
        {
            // The request that sees _stopping ends the streams. The wait is for the encoder to
            // finalise the file, up to 30 s.
            if (!_transcode.Wait(TimeSpan.FromSeconds(30)))
                throw new InvalidOperationException("Windows' encoder did not finish the file in time.");
        }
        catch (AggregateException error)
        {
            throw new InvalidOperationException("Windows' encoder failed: " + error.InnerException?.Message, error.InnerException);
        }
        finally
        {
            // These run even when the encoder failed or timed out, so the sound devices stop and
            // the file handle is released.
            _sound?.Stop();
            _output?.Dispose();
            _output = null;
        }
        var size = File.Exists(_path) ? new FileInfo(_path).Length : 0;
        Log.Info($"Recording finished (Windows): {size / 1024} KB, {_videoFrames} frames, {_clock.Elapsed:h\\:mm\\:ss} → {_path}");
        // A file under 1 KB (or a missing one) counts as no video.
        if (size < 1024) throw new InvalidOperationException("Windows' encoder saved no video.");
    }

    public void Dispose()
    {
        // A failed Stop is only logged, so the remaining resources are still released.
        try { Stop(); } catch (Exception error) { Log.Warn("Recording (Windows): stopping failed", error); }
        _output?.Dispose();
        _sound?.Dispose();
        _frame.Dispose();
    }

    /// <summary>
    /// This is async void, so every exception is caught below. The deferral keeps the request open
    /// across the awaits.
    /// </summary>
    private async void OnSampleRequested(MediaStreamSource sender, MediaStreamSourceSampleRequestedEventArgs args)
    {
        var request = args.Request;
        var deferral = request.GetDeferral();
        try
        {
            // Answering without a sample ends that stream.
            if (_stopping) return; // no sample: the end of the stream
            if (request.StreamDescriptor is VideoStreamDescriptor)
            {
                // A frame is taken when its time comes; a frame that is already late is skipped.
                _videoFrames = Math.Max(_videoFrames, (long)(_clock.Elapsed.TotalSeconds * _fps));
                // Example: frame 45 at 30 fps is due at 1.5 s.
                var due = TimeSpan.FromSeconds((double)_videoFrames / _fps);
                if (due > _clock.Elapsed) await Task.Delay(due - _clock.Elapsed);
                // Stop may have come during the wait.
                if (_stopping) return;
                // CaptureFrame returns the same array every time, and it is overwritten on the
                // next frame.
                var sample = MediaStreamSample.CreateFromBuffer(CaptureFrame().AsBuffer(), due);
                sample.Duration = TimeSpan.FromSeconds(1.0 / _fps);
                request.Sample = sample;
                _videoFrames++;
            }
            else
            {
                // One frame's worth of sound, taken once it has been captured.
                var start = TimeSpan.FromSeconds((double)_audioBlocks * BlockFrames / SoundSource.Rate);
                // Example: if Rate is 48000 at 30 fps, a block is 1600 frames, so block 10 starts
                // at 16000 / 48000 ≈ 0.333 s and lasts 1/30 s.
                var duration = TimeSpan.FromSeconds((double)BlockFrames / SoundSource.Rate);
                var ready = start + duration;
                // The wait lasts until the block's end time, so the devices have had time to
                // capture it.
                if (ready > _clock.Elapsed) await Task.Delay(ready - _clock.Elapsed);
                if (_stopping) return;
                var sample = MediaStreamSample.CreateFromBuffer(_sound!.Take(BlockFrames).AsBuffer(), start);
                sample.Duration = duration;
                request.Sample = sample;
                _audioBlocks++;
            }
        }
        catch (Exception error)
        {
            Log.Error("Recording (Windows): a sample failed", error);
            Fail("Recording failed: " + error.Message);
        }
        finally
        {
            // Completed on every path, including the early returns that end the stream.
            deferral.Complete();
        }
    }

    /// <summary>The area's pixels now, cursor included when asked, as bottom-up BGRA rows (the
    /// uncompressed RGB layout Media Foundation expects).</summary>
    private byte[] CaptureFrame()
    {
        using (var graphics = Graphics.FromImage(_frame))
        {
            graphics.CopyFromScreen(_area.X, _area.Y, 0, 0, _area.Size, CopyPixelOperation.SourceCopy);
            if (_cursor) DrawCursor(graphics);
        }
        var data = _frame.LockBits(new Rectangle(Point.Empty, _area.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // Rows are copied one at a time because the bitmap's stride may be wider than width ×
            // 4. Source row y goes to buffer row height − 1 − y.
            var row = _area.Width * 4;
            for (var y = 0; y < _area.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, _pixels, (_area.Height - 1 - y) * row, row);
        }
        finally
        {
            _frame.UnlockBits(data);
        }
        return _pixels;
    }

    private void DrawCursor(Graphics graphics)
    {
        // Size has to be filled in before GetCursorInfo reads the struct.
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info) || (info.Flags & CursorShowing) == 0) return;
        // GetIconInfo creates the mask and colour bitmaps. They are deleted in the finally below.
        if (!GetIconInfo(info.Cursor, out var icon)) return;
        try
        {
            var hdc = graphics.GetHdc();
            try
            {
                // The icon is drawn with its hotspot on the pointer, shifted from screen
                // coordinates into the area's. Zero width and height use the cursor's own size.
                DrawIconEx(hdc, info.X - icon.HotspotX - _area.X, info.Y - icon.HotspotY - _area.Y, info.Cursor, 0, 0, 0, 0, DiNormal);
            }
            finally
            {
                graphics.ReleaseHdc(hdc);
            }
        }
        finally
        {
            if (icon.Mask != 0) DeleteObject(icon.Mask);
            if (icon.Color != 0) DeleteObject(icon.Color);
        }
    }

    private void Fail(string message)
    {
        // Only the first failure is raised. Later ones are dropped.
        if (Interlocked.Exchange(ref _failed, 1) == 0) Failed?.Invoke(message);
    }

    private const int CursorShowing = 0x00000001;
    private const int DiNormal = 0x0003;

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int Size, Flags;
        public nint Cursor;
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        [MarshalAs(UnmanagedType.Bool)] public bool IsIcon;
        public int HotspotX, HotspotY;
        public nint Mask, Color;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(ref CursorInfo info);

    [DllImport("user32.dll")]
    private static extern bool GetIconInfo(nint icon, out IconInfo info);

    [DllImport("user32.dll")]
    private static extern bool DrawIconEx(nint hdc, int x, int y, nint icon, int width, int height, int step, nint brush, int flags);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);
}
