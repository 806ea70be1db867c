/*
 * Checks the parts of screen recording that need no screen. One is the ffmpeg argument string for
 * grabbing an area, with or without sound from a pipe. The other is SoundSource, which converts
 * PCM formats to floats, resamples queued sound to 48 kHz stereo, bounds its queue and mixes
 * sources into 16-bit PCM. Known samples are queued and read back by index, so each expected value
 * can be traced by hand.
 */
using MeltaTix.Core.Recording;

namespace MeltaTix.Tests;

public class RecordingTests
{
    [Fact]
    public void FfmpegCommandRecordsTheAreaWithSound()
    {
        // The call records an area at 10,20 of 1281 by 721 at 30 frames per second, with the
        // cursor drawn and sound from a named pipe. x264 is on, and the output path contains a
        // space.
        var args = FfmpegCommand.Build(10, 20, 1281, 721, 30, true, @"\\.\pipe\rec", true, @"C:\My Videos\a.mp4");

        // gdigrab grabs the desktop at the given offset, and the odd 1281x721 is rounded down to
        // the even 1280x720 that H.264 with 4:2:0 chroma needs.
        Assert.Contains("-f gdigrab -framerate 30 -draw_mouse 1 -offset_x 10 -offset_y 20 -video_size 1280x720 -i desktop", args);
        // The pipe is read as raw 16-bit little-endian PCM at 48000 Hz in two channels, the same
        // sample format MixPcm16 writes.
        Assert.Contains(@"-f s16le -ar 48000 -ac 2 -i \\.\pipe\rec", args);
        Assert.Contains("-map 0:v -map 1:a -c:v libx264", args);
        Assert.Contains("-c:a aac", args);
        // The output path is quoted because it contains a space.
        Assert.EndsWith("\"C:\\My Videos\\a.mp4\"", args);
    }

    [Fact]
    public void FfmpegCommandWithoutX264OrSoundUsesTheHardwareEncoder()
    {
        // Without x264 the h264_mf encoder gets an explicit -b:v. With no sound there is no second
        // input, so neither the audio map nor aac appears.
        var args = FfmpegCommand.Build(0, 0, 100, 100, 15, false, null, false, "out.mp4");

        Assert.Contains("-c:v h264_mf -b:v 2000000", args); // the bitrate's floor
        Assert.DoesNotContain("1:a", args);
        Assert.DoesNotContain("aac", args);
    }

    [Fact]
    public void SoundIsResampledTo48kStereo()
    {
        // 24000 Hz mono is upsampled by two to 48000 Hz and copied into both stereo channels.
        var source = new SoundSource(24000, 1);
        source.Add([0f, 1f, 1f, 1f]);
        Assert.Equal(7, source.Available); // twice the frames at twice the rate, less the first

        var mix = new float[16];
        // MixInto is asked for 8 frames but returns 7, the frames actually queued, and draining
        // them empties the source.
        Assert.Equal(7, source.MixInto(mix, 8));
        Assert.Equal(0f, mix[0]);
        Assert.Equal(0.5f, mix[2]); // interpolated between the first two samples
        Assert.Equal(mix[2], mix[3]); // mono goes to both channels
        Assert.Equal(0, source.Available);
    }

    [Fact]
    public void SoundQueueIsBounded()
    {
        // At 48000 Hz, maxSeconds of 0.01 allows 480 frames, so the 48000 frames added are cut
        // down to 480.
        var source = new SoundSource(48000, 2, maxSeconds: 0.01);
        source.Add(new float[48000 * 2]);
        Assert.Equal(480, source.Available);
        // A sample rate of 0 is refused by the constructor.
        Assert.Throws<ArgumentOutOfRangeException>(() => new SoundSource(0, 2));
    }

    [Fact]
    public void PcmFormatsBecomeFloats()
    {
        // 32-bit float data passes through unchanged. Integer data is read little-endian and
        // scaled so the most negative value is -1: at 16 bits 0x8000 gives -1 and 0x4000 gives
        // 0.5, at 24 bits 0x400000 gives 0.5, and at 32 bits int.MinValue gives -1.
        Assert.Equal([0.5f], SoundSource.ToFloats(BitConverter.GetBytes(0.5f), true, 32));
        Assert.Equal([-1f, 0.5f], SoundSource.ToFloats([0x00, 0x80, 0x00, 0x40], false, 16));
        Assert.Equal([0.5f], SoundSource.ToFloats([0x00, 0x00, 0x40], false, 24));
        Assert.Equal([-1f], SoundSource.ToFloats(BitConverter.GetBytes(int.MinValue), false, 32));
        // 8-bit samples are not handled and throw.
        Assert.Throws<NotSupportedException>(() => SoundSource.ToFloats([0], false, 8));
    }

    [Fact]
    public void SourcesAreMixedAndClippedInto16BitPcm()
    {
        var a = new SoundSource(48000, 2);
        var b = new SoundSource(48000, 2);
        a.Add([0.75f, -0.75f]);
        b.Add([0.75f, 0.25f]);

        // MixPcm16 takes 2 frames from each source and sums them. 2 frames of 2 channels at 2
        // bytes each make the 8 bytes checked.
        var pcm = SoundSource.MixPcm16(2, [a, b]);

        Assert.Equal(8, pcm.Length);
        Assert.Equal(short.MaxValue, BitConverter.ToInt16(pcm, 0)); // 1.5 is clipped
        // The right channels sum to -0.75 + 0.25 = -0.5, which is scaled by 32767.
        Assert.Equal((short)(-0.5f * 32767), BitConverter.ToInt16(pcm, 2));
        Assert.Equal(0, BitConverter.ToInt16(pcm, 4)); // nothing more queued: silence
    }
}
