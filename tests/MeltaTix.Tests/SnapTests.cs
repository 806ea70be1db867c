/*
 * Checks the job queue that runs snap actions one after another, the box geometry used to drag a
 * selection and draw arrows, and VideoCheck's reading of an MP4 movie header. The video test
 * writes a tiny file built from the local Box helper, so the layout the reader walks is spelled
 * out in the test.
 */
using System.Buffers.Binary;
using System.Text;
using MeltaTix.Core.Imaging;
using MeltaTix.Core.Jobs;
using MeltaTix.Core.Recording;

namespace MeltaTix.Tests;

public class SnapTests
{
    [Fact]
    public async Task JobQueueRunsJobsInOrderAndSurvivesAThrowingHandler()
    {
        var done = new List<SnapAction>();
        var last = new TaskCompletionSource();
        // The handler yields first, so jobs run asynchronously from Enqueue. It records each
        // action under a lock because the test thread reads the list afterwards.
        var queue = new JobQueue(async (job, _) =>
        {
            await Task.Yield();
            lock (done) done.Add(job.Action);
            // DescribeImage throws before any status is set, so the queue itself must mark the job
            // Failed and keep the exception message.
            if (job.Action == SnapAction.DescribeImage) throw new InvalidOperationException("no model");
            job.Status = JobStatus.Succeeded;
            // The third job signals completion. Since jobs run in order, reaching it means the
            // first two have run.
            if (job.Action == SnapAction.AskPrompt) last.SetResult();
        });
        var failing = new SnapJob { Action = SnapAction.DescribeImage };

        queue.Enqueue(new SnapJob { Action = SnapAction.ExtractText });
        queue.Enqueue(failing);
        queue.Enqueue(new SnapJob { Action = SnapAction.AskPrompt });
        // The wait is bounded at 10 seconds, so a stalled queue fails the test instead of hanging
        // it.
        await last.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await queue.DisposeAsync();

        Assert.Equal([SnapAction.ExtractText, SnapAction.DescribeImage, SnapAction.AskPrompt], done);
        Assert.Equal(JobStatus.Failed, failing.Status);
        Assert.Equal("no model", failing.Error);
    }

    [Fact]
    public void HitTestFindsHandlesEdgesAndTheInside()
    {
        // The box sits at 100,100 and measures 200 by 100, so its edges run from x 100 to 300 and
        // from y 100 to 200.
        var box = new Box(100, 100, 200, 100);

        // A point a few pixels off a corner still hits that corner's handle, and a point on or
        // just outside an edge hits the edge. An inside point means Move, and a point far outside
        // hits nothing.
        Assert.Equal(Handle.NorthWest, Geometry.HitTest(box, 98, 103));
        Assert.Equal(Handle.SouthEast, Geometry.HitTest(box, 300, 200));
        Assert.Equal(Handle.East, Geometry.HitTest(box, 302, 150));
        Assert.Equal(Handle.North, Geometry.HitTest(box, 200, 100));
        Assert.Equal(Handle.Move, Geometry.HitTest(box, 200, 150));
        Assert.Equal(Handle.None, Geometry.HitTest(box, 50, 150));
    }

    [Fact]
    public void DragMovesAndResizesWithinTheScreen()
    {
        var box = new Box(100, 100, 200, 100);

        // Moving by 5000,-500 on a 1000 by 800 screen is clamped so the whole box stays on screen:
        // x becomes 1000 - 200 = 800, and y becomes 0.
        Assert.Equal(new Box(800, 0, 200, 100), Geometry.Drag(box, Handle.Move, 5000, -500, 1000, 800));
        // The south-east handle adds 50 and 30 to the size. In the south case below, the bottom
        // edge moves from 200 to 50, above the top at 100, so the box spans y 50 to 100.
        Assert.Equal(new Box(100, 100, 250, 130), Geometry.Drag(box, Handle.SouthEast, 50, 30, 1000, 800));
        // Dragging the west edge by -400 would put it at -300. It stops at 0 while the east edge
        // stays at 300, which gives a width of 300.
        Assert.Equal(new Box(0, 100, 300, 100), Geometry.Drag(box, Handle.West, -400, 99, 1000, 800));
        Assert.Equal(new Box(100, 50, 200, 50), Geometry.Drag(box, Handle.South, 0, -150, 1000, 800)); // turned over
    }

    [Fact]
    public void ArrowHeadBarbsPointBackFromTheTip()
    {
        // The tip is at 100,0 on a line from the origin, with barbs 10 long at 30 degrees. Each
        // barb lies 10·cos 30° back along the line and 10·sin 30° = 5 to either side.
        var (left, right) = Geometry.ArrowHead(0, 0, 100, 0, 10, 30);

        Assert.Equal(100 - 10 * Math.Cos(Math.PI / 6), left.X, 6);
        Assert.Equal(5, left.Y, 6);
        Assert.Equal(-5, right.Y, 6);
        // IsTooSmall flags an image with a side of 3 pixels, but not one of 40 by 30.
        Assert.True(ImageSizing.IsTooSmall(3, 300));
        Assert.False(ImageSizing.IsTooSmall(40, 30));
    }

    [Fact]
    public async Task VideoCheckReadsTheMovieHeader()
    {
        var path = Path.GetTempFileName();
        try
        {
            // ftyp, then moov holding an unrelated box and a version 1 mvhd: 90000 per second, 4.5 s.
            var mvhd = new byte[32];
            // Version 1 puts 64-bit creation and modification times after the 4 version-and-flags
            // bytes. The timescale is therefore at offset 20 and the 64-bit duration at 24, and
            // 405000 / 90000 = 4.5 seconds.
            mvhd[0] = 1;
            BinaryPrimitives.WriteUInt32BigEndian(mvhd.AsSpan(20), 90000);
            BinaryPrimitives.WriteUInt64BigEndian(mvhd.AsSpan(24), 405000);
            // The udta box placed before mvhd inside moov means the reader must skip unrelated
            // children by their size fields.
            File.WriteAllBytes(path, [.. Box("ftyp", Encoding.ASCII.GetBytes("isom")), .. Box("moov", [.. Box("udta", [0]), .. Box("mvhd", mvhd)])]);
            Assert.Equal(TimeSpan.FromSeconds(4.5), await VideoCheck.DurationAsync(path));

            // Text that is not an MP4, and a path that does not exist, both give null rather than
            // an exception.
            File.WriteAllText(path, "not a video at all");
            Assert.Null(await VideoCheck.DurationAsync(path));
            Assert.Null(await VideoCheck.DurationAsync(path + ".missing"));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Builds one MP4 box: a 32-bit big-endian size that counts the 8-byte header, then the
    /// four-letter type, then the content.
    /// </summary>
    private static byte[] Box(string type, byte[] content)
    {
        var box = new byte[8 + content.Length];
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
        Encoding.ASCII.GetBytes(type).CopyTo(box, 4);
        content.CopyTo(box, 8);
        return box;
    }
}
