/*
 * The control bar shown during a recording: it shows the details text, ticks the clock every 200
 * ms from the supplied elapsed-time function, and raises StopRequested when its Stop button is
 * clicked. Once loaded, it hides itself from capture, places itself next to the recorded area, and
 * starts the timer.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Wf = System.Windows.Forms;

namespace MeltaTix.App.Recording;

// ---------------------------------------------------------------------------
// RecordingBar.xaml: the control bar shown with a recording: a dot, the
// clock, the details line, a Stop button. Dragged by the bar, kept out of the
// video, standard colours.
// ---------------------------------------------------------------------------
public partial class RecordingBar : Window
{
    private readonly Func<TimeSpan> _elapsed;
    private readonly System.Drawing.Rectangle _area;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };

    internal RecordingBar(System.Drawing.Rectangle area, Func<TimeSpan> elapsed, string info, string? stopShortcut)
    {
        InitializeComponent();
        _area = area;
        _elapsed = elapsed;
        InfoText.Text = info;
        if (stopShortcut != null) StopText.Text = "Stop and save  (" + stopShortcut + ")";

        _timer.Tick += (_, _) => Tick();
        // Placement waits for Loaded because ActualWidth and ActualHeight are only measured by
        // then.
        Loaded += (_, _) =>
        {
            ScreenWindows.HideFromCapture(this);
            Place();
            Tick();
            _timer.Start();
        };
        Closed += (_, _) => _timer.Stop();
    }

    internal event Action? StopRequested;

    private void Tick()
    {
        var e = _elapsed();
        TimeText.Text = e.ToString(e.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss");
        // The dot is bright in the first half of each elapsed second and dim in the second half.
        Dot.Opacity = e.Milliseconds < 500 ? 1 : 0.3; // blink
    }

    private void Place()
    {
        var wa = Wf.Screen.FromRectangle(_area).WorkingArea;
        var scale = System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX;
        int w = (int)(ActualWidth * scale), h = (int)(ActualHeight * scale);
        // Centres the bar under the area, kept inside the working area; e.g. X=100, width 800,
        // w=300 gives 350.
        int x = Math.Clamp(_area.X + (_area.Width - w) / 2, wa.Left, Math.Max(wa.Left, wa.Right - w));
        // Goes 14 px below the area if it fits, else 14 px above, else 14 px up from the working
        // area's bottom.
        int y = _area.Bottom + 14 + h <= wa.Bottom
            ? _area.Bottom + 14
            : _area.Top - 14 - h >= wa.Top ? _area.Top - 14 - h : wa.Bottom - h - 14;
        ScreenWindows.Place(this, new System.Drawing.Rectangle(x, y, w, h));
    }

    private void OnStop(object sender, RoutedEventArgs e) => StopRequested?.Invoke();

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // Buttons are excluded so a click on Stop isn't turned into a drag.
        if (e.ButtonState == MouseButtonState.Pressed && e.OriginalSource is not System.Windows.Controls.Button)
            DragMove();
    }
}
