using System.Windows;
using MeltaTix.App.Recording;
using MeltaTix.App.Services;
using MeltaTix.App.UI;
using MeltaTix.Core.Infrastructure;
using Rigel.Shared;
using Forms = System.Windows.Forms;

namespace MeltaTix.App;

/// <summary>
/// The start: the composition root, the capture, the hotkey, the result card, the tray icon and the
/// main window. MeltaTix lives in the tray; closing the main window only hides it.
/// </summary>
public partial class App : Application
{
    private Forms.NotifyIcon? _tray;

    internal static CaptureController Capture { get; private set; } = null!;

    internal static HotkeyService Hotkey { get; private set; } = null!;

    /// <summary>The card that shows each snap's result and every notice.</summary>
    internal static ResultCard Card { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var host = AppHost.Current = new AppHost(AppPaths.Default());
        Recorder.Start(host);
        Capture = new CaptureController(host);

        Card = new ResultCard();
        Capture.Notice += (title, meta, file, error) => Card.ShowNotice(title, meta, file, error);
        Recorder.Notice += (title, meta, file) => Dispatcher.BeginInvoke(() => Card.ShowNotice(title, meta, file));
        Card.OpenHistoryRequested += () => ShowMain("history");
        SnapActions.RecordHandler = Recorder.StartRecording;

        Hotkey = new HotkeyService();
        Hotkey.Pressed += Capture.Start;
        if (Hotkey.Register(host.Settings.General.Hotkey) is { } problem)
            Card.ShowNotice("The shortcut is not available", problem, null, true);

        MainWindow = new MainWindow();
        _tray = CreateTray();
        ShowMain("home");
    }

    private Forms.NotifyIcon CreateTray()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Snap", null, (_, _) => Capture.Start());
        menu.Items.Add(new Forms.ToolStripSeparator());
        foreach (var (tag, text) in new[]
                 {
                     ("home", "Home"), ("history", "History"), ("models", "Models"), ("prompts", "Prompts"),
                     ("voices", "Voices"), ("record", "Record"), ("library", "Model library"), ("online", "Online"),
                     ("settings", "Settings"), ("about", "About"),
                 })
            menu.Items.Add(text, null, (_, _) => ShowMain(tag));
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => Quit());

        var tray = new Forms.NotifyIcon
        {
            Text = AppInfo.Name,
            Icon = TrayIcon(),
            ContextMenuStrip = menu,
            Visible = true,
        };
        tray.DoubleClick += (_, _) => ShowMain("home");
        return tray;
    }

    /// <summary>A cyan disc with an M, drawn at start: the program ships no art files.</summary>
    private static System.Drawing.Icon TrayIcon()
    {
        using var bitmap = new System.Drawing.Bitmap(32, 32);
        using (var g = System.Drawing.Graphics.FromImage(bitmap))
        using (var font = new System.Drawing.Font("Segoe UI", 15, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.FillEllipse(new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(34, 211, 238)), 1, 1, 30, 30);
            var format = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
            g.DrawString("M", font, System.Drawing.Brushes.Black, new System.Drawing.RectangleF(0, 0, 32, 32), format);
        }
        return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
    }

    private void ShowMain(string page)
    {
        var window = (MainWindow)MainWindow;
        window.Navigate(page);
        if (window.PageHost.Content is IRefreshable shown) shown.Refresh(); // also when that page was already selected
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private async void Quit()
    {
        try
        {
            Hotkey.Dispose();
            await Recorder.StopRecordingAsync(); // a running recording is saved, not lost
            _tray?.Dispose();
            ((MainWindow)MainWindow).AllowClose = true;
            await AppHost.Current!.DisposeAsync();
        }
        catch (Exception error)
        {
            Log.Error("Quitting did not finish cleanly", error);
        }
        Shutdown();
    }
}
