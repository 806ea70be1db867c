using NAudio.CoreAudioApi;
using NAudio.Wave;
using MeltaTix.Core.Recording;
using Rigel.Shared;

namespace MeltaTix.App.Recording;

// ---------------------------------------------------------------------------
// RecordingSound: captures the sound being played and / or the microphone
// (as the settings say), as [SoundSource] mixes that the screen encoder turns
// into the video's audio track. Captured in the device's own format, converted
// to float samples before mixing.
// ---------------------------------------------------------------------------
internal sealed class RecordingSound : IDisposable
{
    /// <summary>
    /// The name is kept for warnings, so each message says which device failed.
    /// </summary>
    private readonly List<(WasapiCapture device, SoundSource source, string name)> _devices = new();

    internal RecordingSound(bool systemSound, bool microphone)
    {
        // what is played by the machine comes only through loopback (a default
        // capture device is a microphone, never what plays over the speakers).
        if (systemSound) Open(() => new WasapiLoopbackCapture(), "the computer's sound");
        if (microphone) Open(() =>
        {
            using var all = new MMDeviceEnumerator();
            // This is the default communications capture endpoint. If there is none, the throw is
            // caught in Open and the microphone is left out.
            return new WasapiCapture(all.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications));
        }, "the microphone");
    }

    internal bool HasDevices => _devices.Count > 0;
    internal string? Problem { get; private set; }

    internal void Start()
    {
        // A device that fails to start is reported through Problem, and the other devices keep
        // recording.
        foreach (var (device, _, name) in _devices)
        {
            try { device.StartRecording(); }
            catch (Exception ex) { Warn($"Recording {name} could not start", ex); }
        }
    }

    // Drains whatever was captured, as `frames` frames of stereo PCM16 at
    // SoundSource.Rate: the block the encoder adds to the video being cut,
    // so sound and picture move together.
    internal byte[] Take(int frames) => SoundSource.MixPcm16(frames, _devices.Select(d => d.source));

    internal void Stop()
    {
        foreach (var (device, _, _) in _devices)
        {
            try { device.StopRecording(); }
            catch (Exception ex) { Log.Warn("Recording: stopping a sound device failed", ex); }
        }
    }

    public void Dispose()
    {
        // Capture is stopped before the devices are disposed.
        Stop();
        foreach (var (device, _, _) in _devices) device.Dispose();
        _devices.Clear();
    }

    private void Open(Func<WasapiCapture> create, string name)
    {
        try
        {
            var device = create();
            var format = device.WaveFormat;
            // A float format shows up either as the plain IeeeFloat encoding or as an extensible
            // format whose subformat is float. Both count as float.
            bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat ||
                           (format is WaveFormatExtensible ex && ex.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
            var source = new SoundSource(format.SampleRate, format.Channels);
            int bits = format.BitsPerSample;
            // This runs on the capture thread. Any throw is turned into a warning here, so nothing
            // escapes onto that thread.
            device.DataAvailable += (_, e) =>
            {
                try
                {
                    // Empty callbacks are skipped, so no zero-length block is converted.
                    if (e.BytesRecorded > 0)
                        source.Add(SoundSource.ToFloats(e.Buffer.AsSpan(0, e.BytesRecorded), isFloat, bits));
                }
                catch (Exception ex) { Warn($"Recording {name} failed", ex); }
            };
            device.RecordingStopped += (_, e) =>
            {
                if (e.Exception != null) Warn($"Recording {name} stopped", e.Exception);
            };
            _devices.Add((device, source, name));
            Log.Info($"Recording sound: {name} {format.SampleRate} Hz, {format.Channels} ch, {bits} bit"
                     + (isFloat ? " float" : ""));
        }
        catch (Exception ex) { Warn($"There is no {name.Replace("the ", "")} to record", ex); }
    }

    private void Warn(string message, Exception ex)
    {
        Log.Warn("Recording: " + message, ex);
        // Only the first problem is kept for the user, and later warnings go only to the log.
        Problem ??= message + " (" + ex.Message + ") — the video was recorded without it.";
    }
}
