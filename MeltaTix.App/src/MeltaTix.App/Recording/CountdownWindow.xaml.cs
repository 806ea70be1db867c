/*
 * Shows a three-second countdown centred on a recording area and reports through a task whether it
 * ran out (true) or was cancelled (false). RunAsync shows the window and returns that task. The
 * Loaded handler places the window and counts down, while Esc, the cancel handler or any close
 * settle the task as false; whichever settles it first decides the result.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MeltaTix.App.Recording;

/// <summary>A brief countdown before recording starts — Esc cancels.</summary>
public partial class CountdownWindow : Window
{
    private readonly Rectangle _area;
    /// <summary>
    /// Settled only once, since later TrySetResult calls are ignored: a cancel during the count
    /// keeps false even though the end of the loop then tries true.
    /// </summary>
    private readonly TaskCompletionSource<bool> _done = new();

    private CountdownWindow(Rectangle area)
    {
        InitializeComponent();
        _area = area;

        Loaded += async (_, _) =>
        {
            ScreenWindows.HideFromCapture(this);

            // Centred on the recording area.
            var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
            // ActualWidth is in device-independent units and becomes pixels when multiplied by the
            // DPI scale, e.g. 200 × 1.5 = 300. The window is placed as a square of that side, so
            // on a 1920×1080 area at 0,0 it lands at 810,390.
            var width = (int)(ActualWidth * scale);
            ScreenWindows.Place(this, new Rectangle(
                _area.X + (_area.Width - width) / 2,
                _area.Y + (_area.Height - width) / 2,
                width, width), false);
            Activate();

            // Counts 3, 2, 1 with a second each, and stops early once a cancel has settled the
            // task.
            for (var n = 3; n >= 1 && !_done.Task.IsCompleted; n--)
            {
                NumberText.Text = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                await Task.Delay(1000);
            }
            _done.TrySetResult(true);
            Close();
        };
        Closed += (_, _) => _done.TrySetResult(false);
    }

    /// <summary>True when the countdown finished; false when it was cancelled.</summary>
    internal static Task<bool> RunAsync(Rectangle area)
    {
        var window = new CountdownWindow(area);
        window.Show();
        return window._done.Task;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) OnCancel(sender, e);
    }

    private void OnCancel(object sender, System.Windows.Input.InputEventArgs e)
    {
        _done.TrySetResult(false);
        Close();
    }
}
