using System.Windows;
using System.Windows.Interop;
using MeltaTix.App.Native;

namespace MeltaTix.App.Recording;

/// <summary>The recording's own windows (countdown, bar, frame): kept out of the video, placed in
/// screen pixels, and letting the mouse through where asked.</summary>
internal static class ScreenWindows
{
    /// <summary>Excludes the window from screen capture, so it never shows in the recording.</summary>
    public static void HideFromCapture(Window window) =>
        NativeMethods.SetWindowDisplayAffinity(Handle(window), NativeMethods.WDA_EXCLUDEFROMCAPTURE);

    /// <summary>Places the window at a rectangle in screen pixels. Unless <paramref name="exact"/>,
    /// it is kept inside the working area of the screen it lands on.</summary>
    public static void Place(Window window, System.Drawing.Rectangle bounds, bool exact = false)
    {
        if (!exact)
        {
            // The working area excludes the taskbar.
            var area = System.Windows.Forms.Screen.FromRectangle(bounds).WorkingArea;
            // Math.Max keeps the upper bound at least the lower one. A window wider than the
            // working area is pinned to its left edge, and the same applies to Y with the top
            // edge.
            bounds.X = Math.Clamp(bounds.X, area.Left, Math.Max(area.Left, area.Right - bounds.Width));
            bounds.Y = Math.Clamp(bounds.Y, area.Top, Math.Max(area.Top, area.Bottom - bounds.Height));
        }
        // The z-order is kept, so an always-on-top window stays on top, and the window is not
        // activated, so focus is not taken from the user.
        NativeMethods.SetWindowPos(Handle(window), 0, bounds.X, bounds.Y, bounds.Width, bounds.Height,
            NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
    }

    /// <summary>Lets every mouse event pass through to the windows below.</summary>
    public static void ClickThrough(Window window) =>
        NativeMethods.AddExStyle(Handle(window), NativeMethods.WS_EX_TRANSPARENT | NativeMethods.WS_EX_LAYERED);

    /// <summary>
    /// EnsureHandle creates the handle if the window has none yet.
    /// </summary>
    private static nint Handle(Window window) => new WindowInteropHelper(window).EnsureHandle();
}
