namespace MeltaTix.Core.Imaging;

/// <summary>A rectangle in screen units.</summary>
public readonly record struct Box(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
}

/// <summary>The part of a selection under the pointer.</summary>
public enum Handle
{
    None,
    Move,
    NorthWest,
    North,
    NorthEast,
    East,
    SouthEast,
    South,
    SouthWest,
    West,
}

/// <summary>The selection's arithmetic: which handle is hit, dragging it, and the arrow tool's head.</summary>
public static class Geometry
{
    /// <summary>How near an edge or corner the pointer must be to grab it.</summary>
    public const double Grip = 6;

    public static Handle HitTest(Box box, double x, double y)
    {
        // Farther than Grip outside the box is a miss.
        if (x < box.X - Grip || x > box.Right + Grip || y < box.Y - Grip || y > box.Bottom + Grip) return Handle.None;
        bool west = Math.Abs(x - box.X) <= Grip, east = Math.Abs(x - box.Right) <= Grip;
        bool north = Math.Abs(y - box.Y) <= Grip, south = Math.Abs(y - box.Bottom) <= Grip;
        // Corners are tested before edges, north before south, and west before east. In a box
        // under 12 units tall, both north and south match, and north wins.
        return (north, south, west, east) switch
        {
            (true, _, true, _) => Handle.NorthWest,
            (true, _, _, true) => Handle.NorthEast,
            (_, true, true, _) => Handle.SouthWest,
            (_, true, _, true) => Handle.SouthEast,
            (true, _, _, _) => Handle.North,
            (_, true, _, _) => Handle.South,
            (_, _, true, _) => Handle.West,
            (_, _, _, true) => Handle.East,
            _ => Handle.Move,
        };
    }

    /// <summary>The box after dragging <paramref name="handle"/> by (dx, dy): moved, or resized at
    /// that edge or corner, kept within the screen (0, 0, maxWidth, maxHeight). An edge dragged past
    /// the opposite one turns the box over.</summary>
    public static Box Drag(Box box, Handle handle, double dx, double dy, double maxWidth, double maxHeight)
    {
        if (handle == Handle.Move)
            return box with
            {
                X = Math.Clamp(box.X + dx, 0, Math.Max(0, maxWidth - box.Width)),
                Y = Math.Clamp(box.Y + dy, 0, Math.Max(0, maxHeight - box.Height)),
            };

        double left = box.X, top = box.Y, right = box.Right, bottom = box.Bottom;
        if (handle is Handle.West or Handle.NorthWest or Handle.SouthWest) left += dx;
        if (handle is Handle.East or Handle.NorthEast or Handle.SouthEast) right += dx;
        if (handle is Handle.North or Handle.NorthWest or Handle.NorthEast) top += dy;
        if (handle is Handle.South or Handle.SouthWest or Handle.SouthEast) bottom += dy;

        // Each edge is clamped on its own, so resizing into the screen edge shrinks the box
        // instead of moving it.
        left = Math.Clamp(left, 0, maxWidth);
        right = Math.Clamp(right, 0, maxWidth);
        top = Math.Clamp(top, 0, maxHeight);
        bottom = Math.Clamp(bottom, 0, maxHeight);
        // Min and Abs turn a crossed box over. Example: left 100 dragged to 300 with right at 200
        // gives X 200 and width 100.
        return new Box(Math.Min(left, right), Math.Min(top, bottom), Math.Abs(right - left), Math.Abs(bottom - top));
    }

    /// <summary>The two barb points of an arrow from (x1, y1) to the tip (x2, y2): each
    /// <paramref name="length"/> back from the tip, <paramref name="angleDegrees"/> off the shaft.</summary>
    public static ((double X, double Y) Left, (double X, double Y) Right) ArrowHead(
        double x1, double y1, double x2, double y2, double length, double angleDegrees)
    {
        // Each barb is the tip minus length along the shaft turned by ±spread. Example: (0, 0) to
        // (100, 0) with length 10 and 30° gives (91.34, 5) and (91.34, −5).
        var shaft = Math.Atan2(y2 - y1, x2 - x1);
        var spread = angleDegrees * Math.PI / 180;
        return ((x2 - length * Math.Cos(shaft - spread), y2 - length * Math.Sin(shaft - spread)),
                (x2 - length * Math.Cos(shaft + spread), y2 - length * Math.Sin(shaft + spread)));
    }
}

public static class ImageSizing
{
    /// <summary>The smallest selection side, in pixels, worth acting on; anything smaller is a stray click.</summary>
    public const int MinSide = 8;

    /// <summary>
    /// Either side alone being short is enough; for example, 200 × 7 is too small.
    /// </summary>
    public static bool IsTooSmall(int width, int height) => width < MinSide || height < MinSide;
}
