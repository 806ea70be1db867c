using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace MeltaTix.App.Services;

/// <summary>One monitor's frozen frame, as the overlay shows it.</summary>
internal sealed class MonitorShot(Rectangle bounds, Bitmap frame) : IDisposable
{
    /// <summary>The monitor in virtual-desktop pixels.</summary>
    public Rectangle Bounds { get; } = bounds;

    /// <summary>The frame for the overlay to show.</summary>
    public BitmapSource Source { get; } = ToSource(frame);

    /// <summary>A part of the frame (in the monitor's own pixels) as PNG.</summary>
    public byte[] CropPng(Rectangle area)
    {
        using var part = frame.Clone(area, frame.PixelFormat);
        using var png = new MemoryStream();
        part.Save(png, ImageFormat.Png);
        return png.ToArray();
    }

    public void Dispose() => frame.Dispose();

    private static BitmapSource ToSource(Bitmap frame)
    {
        var data = frame.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var source = BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null,
                data.Scan0, data.Stride * frame.Height, data.Stride);
            source.Freeze();
            return source;
        }
        finally
        {
            frame.UnlockBits(data);
        }
    }
}

/// <summary>Freezes every monitor: Desktop Duplication first, so full-screen games are caught too,
/// else a GDI copy of the screen.</summary>
internal static class ScreenCapture
{
    public static List<MonitorShot> CaptureAll()
    {
        var shots = new List<MonitorShot>();
        foreach (var screen in System.Windows.Forms.Screen.AllScreens)
        {
            var bounds = screen.Bounds;
            var frame = DesktopDuplication.TryCapture(bounds) ?? CopyFromScreen(bounds);
            shots.Add(new MonitorShot(bounds, frame));
        }
        return shots;
    }

    private static Bitmap CopyFromScreen(Rectangle bounds)
    {
        var frame = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(frame);
        graphics.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bounds.Size, CopyPixelOperation.SourceCopy);
        return frame;
    }
}

internal static class ImageTools
{
    /// <summary>A PNG as a frozen bitmap.</summary>
    public static BitmapSource Decode(byte[] png)
    {
        using var stream = new MemoryStream(png);
        var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        frame.Freeze();
        return frame;
    }

    /// <summary>A small copy of an image file, decoded at <paramref name="width"/> pixels; null when it can't be read.</summary>
    public static BitmapSource? LoadThumbnail(string path, int width)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path);
            image.DecodePixelWidth = width;
            image.CacheOption = BitmapCacheOption.OnLoad; // the file is not kept open
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception error) when (error is IOException or NotSupportedException or FileFormatException)
        {
            Rigel.Shared.Log.Warn("Thumbnail could not be read: " + path, error);
            return null;
        }
    }
}
