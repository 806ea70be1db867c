/*
 * Captures one monitor through DXGI Desktop Duplication. It walks every adapter and each of its
 * outputs until one output's desktop rectangle equals the requested bounds, then duplicates that
 * output on a D3D11 device created on the same adapter. A single frame is acquired and copied into
 * a CPU-readable staging texture, and its rows are copied into a 32bpp ARGB bitmap. Rotated
 * outputs, frames that are not BGRA, failed acquisitions and thrown exceptions all give null;
 * exceptions are also logged.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Rigel.Shared;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using MapFlags = Vortice.Direct3D11.MapFlags;
using ResultCode = Vortice.DXGI.ResultCode;

namespace MeltaTix.App.Services;

/// <summary>Captures the desktop with the Desktop Duplication API. Any failure here is non-fatal
/// and ends in null.</summary>
internal static class DesktopDuplication
{
    /// <summary>Captures the monitor whose desktop-coordinate bounds equal <paramref name="bounds"/>,
    /// or returns null when that monitor cannot be duplicated.</summary>
    public static Bitmap? TryCapture(Rectangle bounds)
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            // Enumeration ends at the first index where EnumAdapters1 fails, which is past the
            // last adapter; outputs are enumerated the same way.
            for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
            {
                using (adapter)
                {
                    for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                    {
                        using (output)
                        {
                            var description = output.Description;
                            var coords = description.DesktopCoordinates;
                            // The origin and size must match exactly. For example, a monitor right
                            // of a 1920-wide primary with bounds (1920, 0, 2560, 1440) needs Left
                            // 1920, Top 0, Right 4480 and Bottom 1440.
                            if (coords.Left != bounds.Left || coords.Top != bounds.Top
                                || (coords.Right - coords.Left) != bounds.Width
                                || (coords.Bottom - coords.Top) != bounds.Height)
                                continue;

                            // A rotated monitor's frame would need turning, which is not done here.
                            var rotation = description.Rotation;
                            // The matching output is the only candidate, so a rotated one ends the
                            // search with null.
                            if (rotation != ModeRotation.Identity && rotation != ModeRotation.Unspecified)
                                return null;

                            // Returning here disposes output and adapter only after Capture has
                            // finished with them.
                            return Capture(adapter, output, bounds.Width, bounds.Height);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Desktop Duplication capture failed", ex);
        }
        return null;
    }

    private static Bitmap? Capture(IDXGIAdapter1 adapter, IDXGIOutput output, int width, int height)
    {
        using var output1 = output.QueryInterface<IDXGIOutput1>();
        // When a specific adapter is passed, Direct3D 11 requires DriverType.Unknown. The device
        // has to live on the output's own adapter for DuplicateOutput to accept it.
        D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
            null, out var device).CheckError();
        using (device)
        using (var context = device.ImmediateContext)
        using (var duplication = output1.DuplicateOutput(device))
        {
            IDXGIResource? frame = null;
            // There are at most ten waits of 100 ms each. A timeout only means nothing changed on
            // screen, so it is retried; any other failure logs its code and gives null.
            for (int tries = 0; tries < 10 && frame is null; tries++)
            {
                var result = duplication.AcquireNextFrame(100, out _, out frame);
                if (result.Failure)
                {
                    // The out frame is cleared on failure so the loop condition keeps retrying.
                    frame = null;
                    if (result.Code != ResultCode.WaitTimeout.Code)
                    {
                        Log.Warn($"Desktop Duplication: no frame (0x{result.Code:X8})");
                        return null;
                    }
                }
            }
            // All ten waits timed out.
            if (frame is null)
                return null;

            try
            {
                using var desktop = frame.QueryInterface<ID3D11Texture2D>();
                var description = desktop.Description;
                // The acquired texture cannot be mapped for reading, so it is copied into a
                // staging texture with the same size and format that the CPU can read.
                using var copy = device.CreateTexture2D(new Texture2DDescription
                {
                    Width = description.Width,
                    Height = description.Height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = description.Format,
                    SampleDescription = new(1, 0),
                    Usage = ResourceUsage.Staging,
                    CPUAccessFlags = CpuAccessFlags.Read,
                    BindFlags = BindFlags.None
                });
                context.CopyResource(copy, desktop);

                // Only 8-bit BGRA frames can be copied straight into the bitmap.
                if (description.Format != Format.B8G8R8A8_UNorm && description.Format != Format.B8G8R8A8_UNorm_SRgb)
                {
                    Log.Warn($"Desktop Duplication: unexpected format {description.Format}");
                    return null;
                }

                var mapped = context.Map(copy, 0, MapMode.Read, MapFlags.None);
                try
                {
                    // Copying is clamped to the smaller of the requested size and the texture
                    // size. A 1920-wide capture copies 1920 × 4 = 7680 bytes per row; any part of
                    // the bitmap outside the texture is not written.
                    int rowBytes = Math.Min(width, (int)description.Width) * 4;
                    int rows = Math.Min(height, (int)description.Height);
                    var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                    var data = bitmap.LockBits(new Rectangle(0, 0, width, height),
                        ImageLockMode.WriteOnly, bitmap.PixelFormat);
                    try
                    {
                        var row = new byte[rowBytes];
                        for (int y = 0; y < rows; y++)
                        {
                            // Source rows are stepped by RowPitch, and destination rows by the
                            // bitmap's Stride, because either can be wider than the pixel bytes.
                            Marshal.Copy(mapped.DataPointer + y * (int)mapped.RowPitch, row, 0, row.Length);
                            // The fourth byte of the duplication surface is not meaningful alpha,
                            // so every pixel is made opaque.
                            for (int j = 3; j < row.Length; j += 4)
                                row[j] = 0xFF;
                            Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                        }
                    }
                    finally
                    {
                        bitmap.UnlockBits(data);
                    }
                    return bitmap;
                }
                finally
                {
                    // The staging texture is unmapped after the bitmap has been filled, and after
                    // any failure in between.
                    context.Unmap(copy, 0);
                }
            }
            finally
            {
                frame.Dispose();
                // The frame is released whether copying succeeded or not.
                duplication.ReleaseFrame();
            }
        }
    }
}
