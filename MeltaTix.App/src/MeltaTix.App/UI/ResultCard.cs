/*
 * Shows the outcome of a snap job, or a short notice, in a card placed at the bottom-right of the
 * working area of the screen under the cursor. ShowJob and ShowNotice set the shared _text or
 * _file fields, toggle which buttons apply, and finish in Present. Present shows the window, lays
 * it out, positions it and restarts the hide timer with a duration chosen per call. The buttons
 * then act on those fields: Copy and Listen use _text, while the file buttons use _file.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MeltaTix.App.Native;
using MeltaTix.App.Services;
using MeltaTix.Core.Jobs;
using MeltaTix.Core.Text;
using WinFormsCursor = System.Windows.Forms.Cursor;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace MeltaTix.App.UI;

/// <summary>
/// The card that appears in the bottom-right corner of the screen under the cursor after every snap. It hides after a quiet spell unless the
/// pointer is over it. Results get Copy and Listen buttons; notices about saved files can open the file or its folder. It deliberately does not
/// take focus, so the capture UI under it keeps its keys.
/// </summary>
public partial class ResultCard : Window
{
    /// <summary>
    /// The single timer that hides the card; each Present call replaces its interval. A tick while
    /// the pointer is over the card leaves it open, and a later tick checks again.
    /// </summary>
    private readonly DispatcherTimer _hide = new() { Interval = TimeSpan.FromSeconds(14) };
    /// <summary>
    /// Result text for Copy and Listen, left empty after a failed job.
    /// </summary>
    private string _text = string.Empty;
    /// <summary>
    /// Path from the last notice; it is null when that notice had no file, and the file buttons are
    /// then hidden.
    /// </summary>
    private string? _file;

    public event Action? OpenHistoryRequested;

    public ResultCard()
    {
        InitializeComponent();
        _hide.Tick += (_, _) =>
        {
            if (!IsMouseOver)
            {
                Hide();
                _hide.Stop();
            }
        };
        // Keeps the Listen label in step with speech started or stopped anywhere, updating it on
        // the UI thread.
        AppHost.Current.Speech.SpeakingChanged += speaking => Dispatcher.BeginInvoke(() => ListenText.Text = speaking ? "Stop" : "Listen");
    }

    internal void ShowJob(SnapJob job, bool copied)
    {
        bool result = job.Status == JobStatus.Succeeded;
        _text = result ? job.Result : string.Empty;
        // A successful, copied job gets its action label plus " — copied" as the title; a failed
        // one gets the label plus " failed".
        TitleText.Text = result ? SnapJob.ActionLabel(job.Action) + (copied ? " — copied" : string.Empty) : SnapJob.ActionLabel(job.Action) + " failed";
        MetaText.Text = $"{job.Engine} · {job.DurationMs / 1000d:0.0} s";
        // Failed jobs show their error, or a generic message when none was set.
        BodyText.Text = result ? job.Result : job.Error ?? "Something went wrong.";
        BodyText.Foreground = result ? new SolidColorBrush(Color.FromRgb(234, 241, 255)) : new SolidColorBrush(Color.FromRgb(255, 122, 133));
        // Text guessed as Arabic flips the body to right to left and switches to the brand font;
        // all other text stays left to right in the UI font.
        BodyText.FlowDirection = TextTools.GuessLanguage(BodyText.Text) == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        BodyText.FontFamily = (FontFamily)FindResource(BodyText.FlowDirection == FlowDirection.RightToLeft ? "RfBrandFont" : "RfUiFont");
        Star.Fill = new SolidColorBrush(result ? Color.FromRgb(34, 211, 238) : Color.FromRgb(255, 122, 133));

        // Failed jobs hide Copy and Listen but still show the History button and body, while the
        // file buttons from earlier notices are always hidden here.
        CopyButton.Visibility = ListenButton.Visibility = result ? Visibility.Visible : Visibility.Collapsed;
        HistoryButton.Visibility = BodyScroll.Visibility = Visibility.Visible;
        OpenFileButton.Visibility = FolderButton.Visibility = Visibility.Collapsed;
        SetWarning(job.Warning);
        CopyText.Text = copied ? "Copy again" : "Copy";
        ListenText.Text = AppHost.Current.Speech.IsSpeaking ? "Stop" : "Listen";
        Present(TimeSpan.FromSeconds(14));
    }

    internal void ShowNotice(string title, string meta, string? file = null, bool error = false)
    {
        _file = file;
        TitleText.Text = title;
        MetaText.Text = meta;
        Star.Fill = new SolidColorBrush(error ? Color.FromRgb(255, 122, 133) : Color.FromRgb(34, 211, 238));
        SetWarning(null);
        BodyScroll.Visibility = CopyButton.Visibility = ListenButton.Visibility = HistoryButton.Visibility = Visibility.Collapsed;
        OpenFileButton.Visibility = FolderButton.Visibility = file is null ? Visibility.Collapsed : Visibility.Visible;
        // Notices with a file stay for 8 seconds so their buttons can be reached; plain notices
        // stay for 3.
        Present(TimeSpan.FromSeconds(file is null ? 3 : 8));
    }

    private void SetWarning(string? warning)
    {
        WarningText.Text = warning ?? string.Empty;
        WarningText.Visibility = string.IsNullOrEmpty(warning) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Present(TimeSpan duration)
    {
        _hide.Interval = duration;
        if (!IsVisible)
        {
            Show();
        }
        // Showing the window before UpdateLayout gives ActualWidth and ActualHeight the measured
        // size that the placement below relies on.
        UpdateLayout();

        var area = WinFormsScreen.FromPoint(WinFormsCursor.Position).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(this);
        // WorkingArea is in device pixels, while Left and Top are device-independent, so the edge
        // is divided by the DPI scale. At 150%, a right edge of 1920 px becomes 1280, and a card
        // 300 wide lands at Left 972.
        Left = area.Right / dpi.DpiScaleX - ActualWidth - 8;
        Top = area.Bottom / dpi.DpiScaleY - ActualHeight - 8;
        // Stop followed by Start restarts the countdown from zero even when the timer was already
        // running.
        _hide.Stop();
        _hide.Start();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
        NativeMethods.AddExStyle(new System.Windows.Interop.WindowInteropHelper(this).Handle, 0x08000080);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        // Leaving the card restarts the countdown, so it stays open for a full interval after the
        // pointer leaves.
        _hide.Stop();
        _hide.Start();
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // The label changes only when the clipboard write succeeded.
        if (ClipboardHelper.TrySetText(_text))
        {
            CopyText.Text = "Copied";
        }
    }

    private async void OnListen(object sender, RoutedEventArgs e)
    {
        var speech = AppHost.Current.Speech;
        if (speech.IsSpeaking)
        {
            speech.Stop();
            return;
        }
        // A warning from speaking replaces the one shown, and a null result clears it.
        SetWarning(await speech.SpeakAsync(_text));
    }

    private void OnOpenFile(object sender, RoutedEventArgs e)
    {
        if (_file is not null && File.Exists(_file))
        {
            Process.Start(new ProcessStartInfo(_file) { UseShellExecute = true });
        }
    }

    private void OnShowInFolder(object sender, RoutedEventArgs e)
    {
        if (_file is not null && File.Exists(_file))
        {
            // Explorer's /select switch opens the containing folder with the file highlighted; the
            // quotes keep paths with spaces intact.
            Process.Start("explorer.exe", $"/select,\"{_file}\"");
        }
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        // The card hides first and then raises OpenHistoryRequested; with no handler attached,
        // only the hiding happens.
        Hide();
        OpenHistoryRequested?.Invoke();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Hide();
}
