using System.IO;
using MeltaTix.App.Services;
using MeltaTix.Core.Recording;
using Rigel.Shared;

namespace MeltaTix.App.Recording;

// ---------------------------------------------------------------------------
// Recorder: starts / stops recording, holds the indicator windows, raises the
// notice for every result (saved, or failed with its cause).
// ---------------------------------------------------------------------------
internal static class Recorder
{
    internal static event Action? RecordingChanged;
    internal static event Action<string, string, string?>? Notice;

    internal static bool IsRecording => _recorder != null;

    private static MeltaTix.Core.Settings.RecordingSettings Settings =>
        AppHost.Current.Settings.Recording;

    internal static string RecordingsFolder => Settings.EffectiveFolder;

    private static IRecorder? _recorder;
    private static RecordingBar? _bar;
    private static RecordingFrame? _frame;
    private static bool _starting;   // countdown or engine setup in progress
    private static string? _failure; // why the recording stopped by itself
    private static System.Windows.Threading.Dispatcher? _ui;

    internal static void Start(AppHost host)
    {
        _ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        Ffmpeg.OwnPath = System.IO.Path.Combine(host.Paths.ToolsDir, "ffmpeg", "ffmpeg.exe");
    }

    // ---------------------------------------------------------------------
    // Engine choice: FFmpeg when it is found, else Windows' own encoder; the
    // setting can force Windows' encoder.
    // ---------------------------------------------------------------------
    internal static (string engine, string? ffmpeg) ChooseEngine()
    {
        if (Settings.RecordEngine == "windows") return ("Windows", null);
        var ffmpeg = Ffmpeg.Find(Settings.FfmpegPath);
        return ffmpeg != null ? ("FFmpeg", ffmpeg) : ("Windows", null);
    }

    internal static string? StartRecording(System.Drawing.Rectangle area)
    {
        if (_recorder != null || _starting) return "A recording is already running.";
        _ = StartRecordingAsync(area, Settings.RecordCountdown);
        return null;
    }

    internal static void ToggleScreen()
    {
        if (_recorder != null) { _ = StopRecordingAsync(); return; }
        if (_starting) return; // still counting down
        var error = StartRecording(ScreenUnderMouse());
        if (error != null) Notice?.Invoke("Recording", error, null);
    }

    // The whole screen the pointer is on.
    internal static System.Drawing.Rectangle ScreenUnderMouse() =>
        System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).Bounds;

    // ---------------------------------------------------------------------
    // Start: counts down (skippable), starts the chosen engine, shows the red
    // frame around a region and the small control bar. `path` is for tests;
    // null gives the usual filename.
    // ---------------------------------------------------------------------
    internal static async Task<string?> StartRecordingAsync(
        System.Drawing.Rectangle area, bool countdown, string? path = null)
    {
        if (_recorder != null || _starting) return "A recording is already running.";
        _starting = true;
        try
        {
            if (countdown && !await CountdownWindow.RunAsync(area)) return "Cancelled.";

            System.IO.Directory.CreateDirectory(RecordingsFolder);
            path ??= System.IO.Path.Combine(RecordingsFolder,
                $"Recording {DateTime.Now:yyyy-MM-dd HH-mm-ss}.mp4");

            // engine + audio devices
            var (engine, ffmpeg) = ChooseEngine();
            IRecorder recorder = ffmpeg == null
                ? new ScreenRecorder(area, path, Settings.FrameRate,
                                     Settings.ShowCursor, Settings.RecordSystemSound, Settings.RecordMicrophone)
                : new FfmpegRecorder(ffmpeg, area, path, Settings.FrameRate,
                                     Settings.ShowCursor, Settings.RecordSystemSound, Settings.RecordMicrophone);

            string? error = null;
            try { await Task.Run(recorder.Start); }
            catch (Exception ex)
            {
                Log.Error($"Starting the recording ({engine}) failed", ex);
                error = ex.Message;
                await Task.Run(recorder.Dispose);
            }
            if (error != null && recorder is FfmpegRecorder)
            {
                // ffmpeg could not start (missing codec, blocked pipe…): record with
                // Windows' own engine rather than not record at all.
                recorder = new ScreenRecorder(area, path, Settings.FrameRate,
                                              Settings.ShowCursor, Settings.RecordSystemSound, Settings.RecordMicrophone);
                try { await Task.Run(recorder.Start);
                      Notice?.Invoke("Recording with Windows' encoder",
                          $"FFmpeg did not start: {error}", null); error = null; }
                catch (Exception ex2)
                {
                    Log.Error("Starting the recording (Windows) failed too", ex2);
                    error += " / " + ex2.Message;
                    await Task.Run(recorder.Dispose);
                }
            }
            if (error != null)
            {
                Notice?.Invoke("The recording could not start", error, null);
                return "The recording could not start: " + error;
            }

            _failure = null;
            _recorder = recorder;
            // If the recording dies by itself mid-way (no sound device, an exception),
            // end it; the user keeps whatever was recorded up to then.
            recorder.Failed += message => _ui!.BeginInvoke(new Func<Task>(async () =>
            {
                if (ReferenceEquals(_recorder, recorder)) { _failure = message; await StopRecordingAsync(); }
            }));

            // A region recording gets a red frame around it.
            var monitor = System.Windows.Forms.Screen.FromRectangle(area).Bounds;
            if (area != monitor)
            {
                _frame = new RecordingFrame(recorder.Area); _frame.Show();
            }

            var kind = Settings.RecordSystemSound
                ? (Settings.RecordMicrophone ? "sound + mic" : "sound")
                : (Settings.RecordMicrophone ? "mic" : "no sound");
            _bar = new RecordingBar(recorder.Area, () => recorder.Elapsed, kind + " · " + recorder.Engine, null);
            _bar.StopRequested += () => _ = StopRecordingAsync();
            _bar.Show();
            RecordingChanged?.Invoke();
            return null;
        }
        catch (Exception ex) when (_recorder == null)
        {
            // The folder could not be made or the engine could not be set up: nothing was started.
            Log.Error("Starting the recording failed", ex);
            Notice?.Invoke("The recording could not start", ex.Message, null);
            return "The recording could not start: " + ex.Message;
        }
        finally { _starting = false; }
    }

    internal static async Task<RecordingResult?> StopRecordingAsync(bool notify = true)
    {
        var recorder = _recorder; if (recorder == null) return null;
        _recorder = null;
        _bar?.Close(); _bar = null;
        _frame?.Close(); _frame = null;
        string? error = _failure; _failure = null;
        try { try { await Task.Run(recorder.Stop); } catch (Exception ex) { error ??= ex.Message; } }
        finally { await Task.Run(recorder.Dispose); RecordingChanged?.Invoke(); }
        var elapsed = recorder.Elapsed;
        TimeSpan? recorded = File.Exists(recorder.Path) ? await VideoCheck.DurationAsync(recorder.Path) : null;

        // Check that the video is fine: read the length back, and a file far
        // shorter than what was recorded is reported instead of filed quietly.
        Log.Info($"Recording check: recorded {elapsed:h\\:mm\\:ss}, file says {recorded?.ToString("h\\:mm\\:ss\\.f") ?? "unreadable"}");
        if (error == null && recorded is { } len && elapsed > TimeSpan.FromSeconds(2) && len < elapsed * 0.5)
            error = $"The saved video is only {len.TotalSeconds:0.0} s long, but {elapsed.TotalSeconds:0} s were recorded.";

        if (error != null)
        {
            // With Windows' own encoder and no FFmpeg available, point to FFmpeg.
            var hint = recorder.Engine == "Windows" && ChooseEngine().ffmpeg == null
                ? " Tip: get FFmpeg on the Screen recording page; it records reliably on every computer."
                : string.Empty;
            Log.Error($"Recording failed ({recorder.Engine}): " + error);
            if (notify) Notice?.Invoke("The recording did not work", error + hint,
                File.Exists(recorder.Path) ? recorder.Path : null);
            return new RecordingResult(recorder.Path, recorder.Engine, elapsed, recorded, error + hint);
        }
        // What is reported is the length of the saved video, else the time recorded.
        var length = recorded ?? elapsed;
        var clip = length.ToString(length.TotalHours >= 1 ? "h\\:mm\\:ss" : "mm\\:ss");
        if (notify) Notice?.Invoke("Recording saved",
            $"{System.IO.Path.GetFileName(recorder.Path)} ({clip})" +
            (recorder.Problem != null ? " — " + recorder.Problem : string.Empty), recorder.Path);
        return new RecordingResult(recorder.Path, recorder.Engine, elapsed, recorded, null, recorder.Problem);
    }

    internal static async Task<RecordingResult?> TestRecordingAsync()
    {
        var path = System.IO.Path.Combine(AppHost.Current.Paths.Root, "test-recording.mp4");
        File.Delete(path);
        var error = await StartRecordingAsync(ScreenUnderMouse(), false, path);
        if (error != null)
            return new RecordingResult(path, ChooseEngine().engine, TimeSpan.Zero, null, error);
        await Task.Delay(3000);
        return (await StopRecordingAsync(false))
            ?? new RecordingResult(path, "?", TimeSpan.Zero, null, "The recording stopped by itself.");
    }
}
