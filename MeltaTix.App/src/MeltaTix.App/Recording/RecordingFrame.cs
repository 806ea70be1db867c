using System.Windows;
using System.Windows.Media;

namespace MeltaTix.App.Recording;

// ---------------------------------------------------------------------------
// RecordingFrame.xaml: the red frame drawn around a region recording: always
// on top, mouse events pass through, cannot be captured. It sits 4 px outside
// the captured area and the border (3 px) is drawn on that ring, so no pixel
// of the footage is ever red.
// ---------------------------------------------------------------------------
public partial class RecordingFrame : Window
{
    private const int Gap = 4; // pixels between the frame's inner edge and the captured area

    internal RecordingFrame(System.Drawing.Rectangle area)
    {
        InitializeComponent();
        // The handle-dependent calls wait for SourceInitialized, when the window handle exists and
        // its DPI can be read.
        SourceInitialized += (_, _) =>
        {
            ScreenWindows.ClickThrough(this);
            ScreenWindows.HideFromCapture(this);
            var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
            // Example: at 150 % scale the border is ceil(4.5) = 5 px, so the window extends 5 + 4
            // = 9 px beyond the area on every side.
            int border = (int)Math.Ceiling(3 * scale); // the 3 px border, in real pixels
            ScreenWindows.Place(this, System.Drawing.Rectangle.Inflate(area, border + Gap, border + Gap), exact: true);
        };
    }
}
