using System.Buffers.Binary;

namespace MeltaTix.Core.Recording;

/// <summary>Reads a saved MP4's length from the file itself (the movie header), so a recording can
/// be checked for what was really written.</summary>
public static class VideoCheck
{
    /// <summary>The length the MP4 states, or null when the file can't be read as one.</summary>
    public static async Task<TimeSpan?> DurationAsync(string path)
    {
        try
        {
            // ReadWrite sharing lets this open a file that another process still holds open for
            // writing.
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, useAsync: true);
            // Scans the top-level boxes from the start of the file; "moov" holds the movie header.
            var moov = await FindBoxAsync(file, "moov", file.Length).ConfigureAwait(false);
            if (moov is null) return null;
            // The stream now sits at the start of moov's content, so this search stays inside
            // moov.
            var mvhd = await FindBoxAsync(file, "mvhd", moov.Value).ConfigureAwait(false);
            if (mvhd is null) return null;

            // 32 bytes cover the version 1 layout; version 0 uses only the first 20.
            var header = new byte[32];
            // A header cut short throws EndOfStreamException, which gives null.
            await file.ReadExactlyAsync(header).ConfigureAwait(false);
            var version = header[0];
            // version 0: created, modified, timescale, duration (4 bytes each); version 1: 8, 8, 4, 8.
            uint timescale = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(version == 1 ? 20 : 12));
            // Example: timescale 1000 and duration 90000 give 90 seconds.
            ulong duration = version == 1
                ? BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(24))
                : BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(16));
            // A zero timescale would mean dividing by zero, so that header is treated as
            // unreadable.
            if (timescale == 0) return null;
            return TimeSpan.FromSeconds((double)duration / timescale);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or EndOfStreamException)
        {
            return null;
        }
    }

    /// <summary>Walks the boxes from the stream's position up to <paramref name="end"/>; leaves the
    /// stream at the found box's content and returns where that box ends.</summary>
    private static async Task<long?> FindBoxAsync(Stream stream, string type, long end)
    {
        var head = new byte[16];
        // There must be room for at least the 4-byte size and the 4-byte type.
        while (stream.Position + 8 <= end)
        {
            var start = stream.Position;
            await stream.ReadExactlyAsync(head.AsMemory(0, 8)).ConfigureAwait(false);
            long size = BinaryPrimitives.ReadUInt32BigEndian(head);
            var name = System.Text.Encoding.ASCII.GetString(head, 4, 4);
            var headerSize = 8;
            // Size 1 means a 64-bit size follows the type, which makes the header 16 bytes.
            if (size == 1)
            {
                await stream.ReadExactlyAsync(head.AsMemory(8, 8)).ConfigureAwait(false);
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(head.AsSpan(8));
                headerSize = 16;
            }
            else if (size == 0)
            {
                size = end - start; // to the end
            }
            // A size smaller than its own header would never move the position forward. A box
            // reaching past end means the file is truncated.
            if (size < headerSize || start + size > end) return null;
            if (name == type) return start + size;
            // Skips the box's content to reach the next sibling.
            stream.Position = start + size;
        }
        return null;
    }
}
