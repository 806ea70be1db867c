namespace MeltaTix.Core.Recording;

/// <summary>
/// One source (system loopback or microphone): decoded, resampled to 48 kHz and queued as stereo
/// so several can be mixed into the single audio stream written to FFmpeg. Bounded — old audio is
/// dropped rather than letting latency grow while the user records.
/// </summary>
public sealed class SoundSource
{
    public const int Rate = 48000;
    private readonly object _lock = new();
    private readonly Queue<float> _queue = new();
    private readonly int _channels;
    private readonly double _step;
    private readonly int _limit;
    /// <summary>
    /// Starting at 1 emits the very first input frame unchanged, because the first frame also seeds
    /// the previous values.
    /// </summary>
    private double _position = 1; // source-frame fraction not yet emitted
    private float _lastLeft, _lastRight;
    private bool _started;

    public SoundSource(int inputRate, int channels, double maxSeconds = 1.0)
    {
        if (inputRate <= 0 || channels <= 0) throw new ArgumentOutOfRangeException(nameof(inputRate));
        _channels = channels;
        _step = inputRate / (double)Rate;
        _limit = (int)(Rate * maxSeconds) * 2; // interleaved-sample units
    }

    public int Available { get { lock (_lock) return _queue.Count / 2; } }

    public void Add(ReadOnlySpan<float> interleaved)
    {
        var frames = interleaved.Length / _channels;
        if (frames == 0) return;
        lock (_lock)
        {
            for (var i = 0; i < frames; i++)
            {
                var left = interleaved[i * _channels];
                // Mono is duplicated to both sides, and channels after the second are ignored.
                var right = _channels > 1 ? interleaved[i * _channels + 1] : left;
                if (!_started) { _lastLeft = left; _lastRight = right; _started = true; }
                // Linear interpolation between the previous and the current input frame, with
                // _position as the fraction between them. At 44100 Hz the step is 0.91875, giving
                // about 1.09 output frames per input frame.
                while (_position <= 1)
                {
                    var f = (float)_position;
                    _queue.Enqueue(_lastLeft + (left - _lastLeft) * f);
                    _queue.Enqueue(_lastRight + (right - _lastRight) * f);
                    _position += _step;
                }
                // The leftover fraction carries into the next frame and the next Add call, so
                // chunk boundaries add no gaps.
                _position -= 1;
                _lastLeft = left;
                _lastRight = right;
            }
            while (_queue.Count > _limit) _queue.Dequeue();
        }
    }

    /// <summary>Mix up to <paramref name="frames"/> stereo frames into <paramref name="mix"/>. Returns frames mixed.</summary>
    public int MixInto(Span<float> mix, int frames)
    {
        lock (_lock)
        {
            var count = Math.Min(frames, _queue.Count / 2) * 2;
            for (var i = 0; i < count; i++) mix[i] += _queue.Dequeue();
            return count / 2;
        }
    }

    /// <summary>Convert PCM of the common WASAPI formats (float32, int16, int24, int32) to floats.</summary>
    public static float[] ToFloats(ReadOnlySpan<byte> bytes, bool isFloat, int bitsPerSample)
    {
        if (isFloat && bitsPerSample == 32)
        {
            var r = new float[bytes.Length / 4];
            for (var i = 0; i < r.Length; i++) r[i] = BitConverter.ToSingle(bytes.Slice(i * 4, 4));
            return r;
        }
        switch (bitsPerSample)
        {
            case 16:
            {
                var r = new float[bytes.Length / 2];
                for (var i = 0; i < r.Length; i++) r[i] = (short)(bytes[i * 2] | bytes[i * 2 + 1] << 8) / 32768f;
                return r;
            }
            case 24:
            {
                var r = new float[bytes.Length / 3];
                for (var i = 0; i < r.Length; i++)
                {
                    // Shifting the three bytes into the top of an int and then shifting right by 8
                    // sign-extends the 24-bit value, so 00 00 80 becomes -8388608, which is -1.0.
                    var v = bytes[i * 3] << 8 | bytes[i * 3 + 1] << 16 | bytes[i * 3 + 2] << 24;
                    r[i] = (v >> 8) / 8388608f;
                }
                return r;
            }
            case 32:
            {
                var r = new float[bytes.Length / 4];
                for (var i = 0; i < r.Length; i++) r[i] = BitConverter.ToInt32(bytes.Slice(i * 4, 4)) / 2147483648f;
                return r;
            }
        }
        throw new NotSupportedException($"{bitsPerSample}-bit sound is not supported.");
    }

    /// <summary>
    /// Mix <paramref name="frames"/> stereo frames from every source into 16-bit PCM (what FFmpeg's
    /// `s16le` pipe expects). Sources that have produced nothing simply contribute silence.
    /// </summary>
    public static byte[] MixPcm16(int frames, IEnumerable<SoundSource> sources)
    {
        var mix = new float[frames * 2];
        foreach (var s in sources) s.MixInto(mix, frames);
        var pcm = new byte[frames * 4];
        for (var i = 0; i < mix.Length; i++)
        {
            // Summed sources can exceed ±1, so the value is clamped before the short cast.
            var v = (short)Math.Clamp(mix[i] * 32767, -32768, 32767);
            pcm[i * 2] = (byte)v;
            pcm[i * 2 + 1] = (byte)(v >> 8);
        }
        return pcm;
    }
}
