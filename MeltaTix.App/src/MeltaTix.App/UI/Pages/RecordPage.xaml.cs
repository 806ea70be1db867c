/*
 * Backs the Record tab, bound to the recording settings. It shows and toggles whole-screen
 * recording, runs a short test recording, and reports where ffmpeg was found and which encoder
 * will be used. It can also download ffmpeg, pick an ffmpeg.exe by hand and choose or reset the
 * recordings folder. The recorder's RecordingChanged event queues Refresh on the UI thread, and
 * the subscription is dropped when the page unloads. `_downloading` keeps the download button
 * shown but disabled while a download runs.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Rigel.Shared;
using MeltaTix.App.Recording;
using MeltaTix.App.Services;

namespace MeltaTix.App.UI.Pages;

/// <summary>
/// The Record tab: whether recording works, which encoder it uses, and where recordings go.
/// </summary>
public partial class RecordPage : UserControl, IRefreshable
{
    /// <summary>
    /// True only between the start and the finally block of OnDownloadFfmpeg; ShowEngine reads it
    /// to keep the button visible and disabled.
    /// </summary>
    private bool _downloading;

    public RecordPage()
    {
        InitializeComponent();
        Root.DataContext = AppHost.Current.Settings.Recording;
        Recorder.RecordingChanged += OnChanged;
        // Detaches on Unloaded so the recorder's event no longer calls into a page that has left
        // the visual tree.
        Unloaded += (_, _) => Recorder.RecordingChanged -= OnChanged;
    }

    public void Refresh()
    {
        FolderText.Text = Recorder.RecordingsFolder;
        // One button both starts and stops a recording, so its label follows IsRecording.
        ScreenButton.Content = Recorder.IsRecording ? "■ Stop and save" : "Record the whole screen";
        TestButton.IsEnabled = !Recorder.IsRecording;
        // Every refresh, including one triggered by RecordingChanged, clears any earlier error
        // message.
        StatusText.Text = string.Empty;
        ShowEngine();
    }

    private void OnChanged() => Dispatcher.BeginInvoke(Refresh);

    /// <summary>Shows where <c>ffmpeg.exe</c> is and which encoder is used, or offers the download.</summary>
    private void ShowEngine()
    {
        // Guards calls that come before the named element or the host settings exist; a
        // SelectionChanged handler can fire while InitializeComponent is still running.
        if (EngineText is null || AppHost.Current?.Settings is null)
        {
            return;
        }

        // A null result means no usable ffmpeg was found for the configured path.
        string? ffmpeg = Ffmpeg.Find(AppHost.Current.Settings.Recording.FfmpegPath);
        // Only the engine name is used, and it is compared with the literal "FFmpeg".
        var (engine, _) = Recorder.ChooseEngine();
        EngineText.Text = ffmpeg is null
            ? "FFmpeg is not installed. Recordings use Windows' encoder."
            : $"FFmpeg: {ffmpeg}\nRecordings use {(engine == "FFmpeg" ? "FFmpeg" : "Windows' encoder")}.";
        // With ffmpeg found and no download running, the button is collapsed; during a download it
        // stays visible but is disabled by the next line.
        DownloadFfmpegButton.Visibility = ffmpeg is null || _downloading ? Visibility.Visible : Visibility.Collapsed;
        DownloadFfmpegButton.IsEnabled = !_downloading;
    }

    private void OnEngineChanged(object sender, SelectionChangedEventArgs e) => ShowEngine();

    private async void OnRecordScreen(object sender, RoutedEventArgs e)
    {
        if (Recorder.IsRecording)
        {
            // A second click stops and saves the recording, and the page returns without starting
            // a new one.
            await Recorder.StopRecordingAsync(notify: true);
            return;
        }

        // Hide this window so the clip shows the screen.
        Window? window = Window.GetWindow(this);
        window?.Hide();
        // The 300 ms pause gives the hidden window time to disappear before capture begins.
        await Task.Delay(300);
        // Records the monitor under the mouse pointer, using its full bounds.
        System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position);
        string? error = await Recorder.StartRecordingAsync(screen.Bounds, AppHost.Current.Settings.Recording.RecordCountdown);
        if (error is not null)
        {
            // The window comes back only on failure; on success it stays hidden while recording. A
            // result of "Cancelled." shows no message.
            window?.Show();
            StatusText.Text = error == "Cancelled." ? string.Empty : error;
        }
    }

    private async void OnTest(object sender, RoutedEventArgs e)
    {
        // Both buttons are disabled; the finally block re-enables ScreenButton, and Refresh
        // re-enables TestButton when nothing is recording.
        TestButton.IsEnabled = ScreenButton.IsEnabled = false;
        TestText.Foreground = (System.Windows.Media.Brush)FindResource("RfTextMuted");
        TestText.Text = "Recording 3 seconds…";
        try
        {
            RecordingResult result = await Recorder.TestRecordingAsync();
            if (result.Error is null)
            {
                TestText.Foreground = (System.Windows.Media.Brush)FindResource("RfSuccess");
                // The length falls back to Recorded when Duration is null, e.g. Duration null and
                // Recorded 3.04 s show "3.0 s".
                TestText.Text = $"✓ Recording works ({result.Engine}): the file plays and is {(result.Duration ?? result.Recorded).TotalSeconds:0.0} s long." + (result.Note is { } note ? " " + note : string.Empty);
            }
            else
            {
                TestText.Foreground = (System.Windows.Media.Brush)FindResource("RfDanger");
                TestText.Text = "✗ Recording did not work (" + result.Engine + "): " + result.Error;
            }
            // The test file is deleted whatever the outcome, and a failed delete is ignored.
            try { File.Delete(result.Path); } catch { }
        }
        finally
        {
            ScreenButton.IsEnabled = true;
            Refresh();
        }
    }

    private async void OnDownloadFfmpeg(object sender, RoutedEventArgs e)
    {
        _downloading = true;
        ShowEngine();
        FfmpegProgress.Visibility = Visibility.Visible;
        FfmpegProgress.Value = 0;
        StatusText.Text = string.Empty;
        try
        {
            // Progress is created on the UI thread, so its callbacks run there and can set the
            // bar. The value is a fraction, e.g. 25 MB of 100 MB gives 0.25, and an unknown total
            // (0) gives 0.
            var progress = new Progress<(long Done, long Total)>(p => FfmpegProgress.Value = p.Total > 0 ? (double)p.Done / p.Total : 0);
            // Task.Run moves the download work off the UI thread, while progress still reports
            // back through the captured context.
            await Task.Run(() => Ffmpeg.DownloadAsync(progress, CancellationToken.None));
            // Only an explicit "windows" choice is switched; any other engine setting is left as
            // it is.
            if (AppHost.Current.Settings.Recording.RecordEngine == "windows")
            {
                // Now that FFmpeg is available, let the engine be chosen automatically.
                AppHost.Current.Settings.Recording.RecordEngine = "auto";
            }
        }
        catch (Exception ex)
        {
            Log.Error("Downloading FFmpeg failed", ex);
            StatusText.Text = "Downloading FFmpeg failed: " + ex.Message;
        }
        finally
        {
            // Runs after success or failure, so the button and progress bar are always restored.
            _downloading = false;
            FfmpegProgress.Visibility = Visibility.Collapsed;
            ShowEngine();
        }
    }

    private void OnChooseFfmpeg(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = "Choose ffmpeg.exe",
            Filter = "ffmpeg.exe|ffmpeg.exe|Programs (*.exe)|*.exe",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            // The chosen path is what ShowEngine then passes to Ffmpeg.Find.
            AppHost.Current.Settings.Recording.FfmpegPath = dialog.FileName;
            ShowEngine();
        }
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        // Creates the folder first so the shell has something to open.
        Directory.CreateDirectory(Recorder.RecordingsFolder);
        Process.Start(new ProcessStartInfo(Recorder.RecordingsFolder) { UseShellExecute = true });
    }

    private void OnChangeFolder(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dialog = new()
        {
            Title = "Where should recordings be saved?",
            InitialDirectory = Recorder.RecordingsFolder,
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            AppHost.Current.Settings.Recording.RecordingsFolder = dialog.FolderName;
            Refresh();
        }
    }

    private void OnDefaultFolder(object sender, RoutedEventArgs e)
    {
        // An empty value clears the custom folder; Refresh then shows whatever
        // Recorder.RecordingsFolder resolves to.
        AppHost.Current.Settings.Recording.RecordingsFolder = string.Empty;
        Refresh();
    }
}
