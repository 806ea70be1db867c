/*
 * Captures a screen area to a file by running FFmpeg as a child process. When sound sources are
 * chosen, their mixed PCM is fed through a named pipe that FFmpeg reads as its audio input. Start
 * launches FFmpeg and waits for it to connect to the pipe, then starts the clock and a background
 * thread that writes as much sound as the clock says is due. Stop asks FFmpeg to finish with 'q',
 * lets the sound thread end, closes the pipe and checks the saved file. An unexpected exit raises
 * Failed once.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO.Pipes;
using System.Threading;
using MeltaTix.Core.Recording;

namespace MeltaTix.App.Recording;

/// <summary>
/// Records with FFmpeg: the chosen screen area, and the sound — the chosen
/// sources mixed into one recording audio channel — sent to FFmpeg through a
/// named pipe at 48 kHz, kept in step with the recording clock.
/// </summary>
internal sealed class FfmpegRecorder : IRecorder
{
    private readonly Rectangle _area;
    private readonly string _path;
    private readonly int _fps;
    private readonly bool _cursor;
    private readonly string _ffmpeg;
    private readonly RecordingSound? _sound;

    private NamedPipeServerStream? _pipe;
    private Process? _process;
    private Thread? _soundThread;
    /// <summary>
    /// _running is true from launch until Stop or an unexpected exit. _stopping marks a requested
    /// stop, so an exit after it is not reported as a failure.
    /// </summary>
    private volatile bool _running, _stopping;
    /// <summary>
    /// Counts the sound frames written so far; only the sound thread changes it, and Stop reads it
    /// after joining that thread.
    /// </summary>
    private long _soundFrames;
    /// <summary>
    /// Holds 0 or 1 and is switched with Interlocked, so Failed fires at most once.
    /// </summary>
    private int _failed;
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Keeps the last twelve non-empty stderr lines, which are used in error messages.
    /// </summary>
    private readonly Queue<string> _messages = new(12);

    public FfmpegRecorder(string ffmpeg, Rectangle area, string path, int fps, bool cursor,
        bool systemSound, bool microphone)
    {
        _ffmpeg = ffmpeg;

        // Even dimensions — the encoder's pixel format needs them.
        _area = new Rectangle(area.X, area.Y, Math.Max(16, area.Width & ~1), Math.Max(16, area.Height & ~1));
        _path = path;
        _fps = Math.Clamp(fps, 5, 60);
        _cursor = cursor;
        if (systemSound || microphone)
            _sound = new RecordingSound(systemSound, microphone);
    }

    public string Engine => "FFmpeg";
    public Rectangle Area => _area;
    public string Path => _path;
    public TimeSpan Elapsed => _clock.Elapsed;

    /// <summary>The audio's own problem, when a chosen source is missing.</summary>
    public string? Problem => _sound?.Problem;

    public event Action<string>? Failed;

    public void Start()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);

        string? soundPipe = null;
        // The pipe exists only when sound was asked for and a device was found; otherwise FFmpeg
        // records video alone.
        if (_sound is not null && _sound.HasDevices)
        {
            // The process id plus a GUID keeps two recordings from sharing a pipe name.
            var name = $"ralrorex-recording-{Environment.ProcessId}-{Guid.NewGuid():N}";
            // The pipe is write-only, accepts one connection and has a 1 MiB output buffer.
            _pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 1024 * 1024);
            soundPipe = @"\\.\pipe\" + name;
        }

        var arguments = FfmpegCommand.Build(_area.X, _area.Y, _area.Width, _area.Height, _fps, _cursor, soundPipe, Ffmpeg.HasX264(_ffmpeg), _path);
        Rigel.Shared.Log.Info("Recording (FFmpeg): " + _ffmpeg + " " + arguments);

        var process = new Process
        {
            StartInfo = new ProcessStartInfo(_ffmpeg, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            },
            EnableRaisingEvents = true,
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            lock (_messages)
            {
                _messages.Enqueue(e.Data.Trim());
                while (_messages.Count > 12) _messages.Dequeue();
            }
        };
        // An exit during Stop or before _running is set is ignored here; any other exit is logged
        // and reported once through Fail.
        process.Exited += (_, _) =>
        {
            if (!_stopping && _running)
            {
                _running = false;
                Rigel.Shared.Log.Error(
                    "FFmpeg stopped by itself (exit code " + SafeExitCode(process) + "): " + Messages(), null);
                Fail("FFmpeg stopped: " + Messages());
            }
        };
        process.Start();
        _process = process;
        process.BeginErrorReadLine();

        // Both streams are redirected, so both are read.
        process.BeginOutputReadLine();
        // This is set before the pipe wait, so an exit while waiting already counts as a failure.
        _running = true;

        // The sound only starts once FFmpeg has connected to the pipe; a pipe
        // that stays unconnected for fifteen seconds means FFmpeg failed to
        // open it, and the start is refused.
        if (_pipe is not null)
        {
            var connected = _pipe.WaitForConnectionAsync();
            var deadline = Stopwatch.StartNew();
            while (!connected.IsCompleted && !process.HasExited && deadline.Elapsed < TimeSpan.FromSeconds(15)) Thread.Sleep(20);
            if (!connected.IsCompleted)
            {
                Abort();
                throw new InvalidOperationException("FFmpeg did not start: " + Messages());
            }
            // The clock starts only once FFmpeg has connected to the pipe, so sound time zero
            // matches the moment FFmpeg can start receiving it.
            _clock.Start();
            _sound!.Start();
            _soundThread = new Thread(SoundLoop) { IsBackground = true, Name = "Ralrorex recording sound (FFmpeg)" };
            _soundThread.Start();
        }
        else
        {
            _clock.Start();
        }

        // A short grace period catches FFmpeg exiting right after launch, so Start throws instead
        // of returning.
        Thread.Sleep(600);
        if (process.HasExited)
        {
            _running = false;
            Abort();
            throw new InvalidOperationException("FFmpeg did not start: " + Messages());
        }
    }

    public void Stop()
    {
        var process = _process;
        // A second call, or a call before Start, returns at once.
        if (process is null || _stopping) return;
        _stopping = true;
        _running = false;
        _clock.Stop();

        try
        {
            if (!process.HasExited)
            {
                process.StandardInput.Write('q');   // FFmpeg's own way to finish
                process.StandardInput.Flush();
            }
        }
        catch (Exception exception) { Rigel.Shared.Log.Warn("Recording: asking FFmpeg to finish failed", exception); }

        // The sound thread sees _running false and ends. It gets three seconds before the pipe is
        // closed, which ends FFmpeg's audio input.
        _soundThread?.Join(3000);
        ClosePipe();
        _sound?.Stop();

        // If FFmpeg needs over 30 s to finish the file, it is killed and Stop throws.
        if (!process.WaitForExit(30_000))
        {
            Rigel.Shared.Log.Error("FFmpeg did not finish in 30 s; stopping it", null);
            Abort();
            throw new InvalidOperationException("FFmpeg did not finish the file in time.");
        }
        // The parameterless wait also lets the redirected output finish.
        process.WaitForExit();

        var exitCode = SafeExitCode(process);
        var size = File.Exists(_path) ? new FileInfo(_path).Length : 0;
        Rigel.Shared.Log.Info(
            $"Recording finished (FFmpeg): exit code {exitCode}, {size / 1024} KB, {_soundFrames / (double)SoundSource.Rate:0.0} s of sound, {_clock.Elapsed:h\\:mm\\:ss} → {_path}");
        // A missing file, or one under 1 KB, counts as no video.
        if (size < 1024) throw new InvalidOperationException("FFmpeg saved no video: " + Messages());
    }

    public void Dispose()
    {
        try { Stop(); } catch { /* best effort */ }
        Abort();
        _process?.Dispose();
        _sound?.Dispose();
    }

    /// <summary>
    /// Keeps the sound's timeline with the recording clock: the sound due by
    /// now, at most a second at a time, sent as it is taken.
    /// </summary>
    private void SoundLoop()
    {
        try
        {
            // The loop ends when the recording stops or the pipe is closed or disconnected.
            while (_running && _pipe is { IsConnected: true } pipe)
            {
                Thread.Sleep(40);
                var due = (long)(_clock.Elapsed.TotalSeconds * SoundSource.Rate);
                var missing = (int)Math.Min(SoundSource.Rate, due - _soundFrames);
                if (missing <= 0) continue;
                var pcm = _sound!.Take(missing);
                pipe.Write(pcm, 0, pcm.Length);
                _soundFrames += missing;
            }
        }
        catch (Exception exception) when (_stopping || !_running)
        {
            Rigel.Shared.Log.Info("Recording: the sound pipe closed (" + exception.Message + ")");
        }
        catch (Exception exception)
        {
            Rigel.Shared.Log.Error("Recording: sending the sound to FFmpeg failed", exception);
        }
    }

    private void ClosePipe()
    {
        try { _pipe?.Dispose(); } catch (Exception exception) { Rigel.Shared.Log.Warn("Recording: closing the sound pipe failed", exception); }
        _pipe = null;
    }

    private void Abort()
    {
        ClosePipe();
        try { if (_process is { HasExited: false }) _process.Kill(); } catch { /* gone */ }
    }

    private void Fail(string message)
    {
        if (Interlocked.Exchange(ref _failed, 1) == 0) Failed?.Invoke(message);
    }

    private string Messages()
    {
        lock (_messages)
            return _messages.Count == 0
                ? "no message"
                : string.Join(" | ", _messages.TakeLast(4));
    }

    private static string SafeExitCode(Process process)
    {
        // ExitCode throws when the process has not exited or its code cannot be read; "?" is
        // returned then.
        try { return process.ExitCode.ToString(CultureInfo.InvariantCulture); }
        catch { return "?"; }
    }
}
