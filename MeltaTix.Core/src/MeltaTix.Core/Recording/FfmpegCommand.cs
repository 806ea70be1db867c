/*
 * Builds one FFmpeg argument string that captures a desktop region with gdigrab, optionally takes
 * stereo 16-bit PCM at SoundSource.Rate from a pipe as a second input, and encodes H.264 MP4. Only
 * the pipe and output paths pass through Quote.
 */
using System.Globalization;

namespace MeltaTix.Core.Recording;

/// <summary>Pure argument builder for the recorder's FFmpeg invocation.</summary>
public static class FfmpegCommand
{
    public static string Build(int x, int y, int width, int height, int fps,
        bool cursor, string? soundPipe, bool hasX264, string output)
    {
        static string I(int v) => v.ToString(CultureInfo.InvariantCulture);
        // Masking with ~1 rounds odd sizes down to even, e.g. 1281x721 becomes 1280x720, as
        // yuv420p needs.
        var args = new List<string>
        {
            "-hide_banner", "-loglevel", "warning", "-y",
            "-thread_queue_size", "1024",
            "-f", "gdigrab", "-framerate", I(fps), "-draw_mouse", cursor ? "1" : "0",
            "-offset_x", I(x), "-offset_y", I(y),
            "-video_size", I(width & ~1) + "x" + I(height & ~1), "-i", "desktop"
        };
        if (soundPipe != null)
            args.AddRange(["-thread_queue_size", "1024", "-f", "s16le", "-ar", I(SoundSource.Rate),
                "-ac", "2", "-i", Quote(soundPipe)]);
        args.AddRange(["-map", "0:v"]);
        // Audio is input 1 because the desktop is input 0.
        if (soundPipe != null) args.AddRange(["-map", "1:a"]);

        if (hasX264)
            args.AddRange(["-c:v", "libx264", "-preset", "veryfast", "-crf", "23", "-tune", "zerolatency"]);
        else // hardware encoder
        {
            // Long math avoids int overflow; 1920x1080 at 30 fps gives 7,776,000, inside the
            // clamp.
            var bitrate = (long)width * height * fps / 8;
            bitrate = Math.Clamp(bitrate, 2_000_000, 24_000_000);
            args.AddRange(["-c:v", "h264_mf", "-b:v", I((int)bitrate)]);
        }
        args.AddRange(["-pix_fmt", "yuv420p", "-r", I(fps)]);
        if (soundPipe != null) args.AddRange(["-c:a", "aac", "-b:a", "192k"]);
        args.AddRange(["-movflags", "+faststart", Quote(output)]);
        return string.Join(" ", args);
    }

    /// <summary>
    /// Paths with spaces or quotes get wrapped in quotes, with inner quotes backslash-escaped.
    /// </summary>
    private static string Quote(string value) =>
        value.Contains(' ') || value.Contains('"') ? "\"" + value.Replace("\"", "\\\"") + "\"" : value;
}
