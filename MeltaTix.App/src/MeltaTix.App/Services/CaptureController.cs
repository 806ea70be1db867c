using System.Drawing;
using System.IO;
using MeltaTix.App.UI;
using MeltaTix.Core.Jobs;
using MeltaTix.Core.Settings;
using Rigel.Shared;

namespace MeltaTix.App.Services;

/// <summary>
/// Runs a capture: freezes the screen, shows a selection overlay per monitor, and turns the chosen
/// region plus toolbar pick into a job. Only one capture can be in progress at a time.
/// </summary>
internal sealed class CaptureController(AppHost host)
{
    private readonly AppHost _host = host;
    private List<OverlayWindow>? _overlays;
    private List<MonitorShot>? _shots;

    /// <summary>
    /// The overlays exist exactly from Start until Close.
    /// </summary>
    public bool IsCapturing => _overlays is not null;

    /// <summary>Raised when an action finishes without using the screenshot as its source (copy/save).</summary>
    public event Action<string, string, string?, bool>? Notice;

    public void Start()
    {
        // A second Start during a capture is ignored.
        if (IsCapturing)
        {
            return;
        }

        try
        {
            // The screens are shot before any overlay appears, so no overlay is in the images.
            _shots = ScreenCapture.CaptureAll();
        }
        catch (Exception error)
        {
            // On failure nothing is shown and no state is set, so the next Start tries again.
            Log.Error("Screen capture failed", error);
            return;
        }

        // One overlay per monitor shot, all wired to the same handlers.
        _overlays = [];
        foreach (var shot in _shots)
        {
            var overlay = new OverlayWindow(shot);
            overlay.Chosen += OnChosen;
            overlay.OutputRequested += OnOutput;
            overlay.RecordRequested += OnRecord;
            overlay.Cancelled += Close;
            _overlays.Add(overlay);
            overlay.Show();
        }

        // Focus the monitor under the cursor so Escape works immediately.
        var cursor = System.Windows.Forms.Cursor.Position;
        (_overlays.FirstOrDefault(o => o.ShotData.Bounds.Contains(cursor)) ?? _overlays[0]).FocusOverlay();
    }

    private void OnChosen(OverlayWindow overlay, SnapAction action, byte[] png, Size size)
    {
        // Close disposes the shots, and the job carries only the PNG bytes and size already handed
        // over.
        Close();
        _host.Queue.Enqueue(new SnapJob
        {
            Action = action,
            ImagePng = png,
            Width = size.Width,
            Height = size.Height,
        });

        // Start the model loading while the user waits for the result.
        if (action != SnapAction.None && _host.Settings.Vision.IsReady)
        {
            // Fire and forget: WarmUpAsync catches and logs its own errors.
            _ = WarmUpAsync();
        }
    }

    private void OnRecord(OverlayWindow overlay, Rectangle area)
    {
        Close();

        // Start the recorder after the overlay's window and mouse capture have finished releasing.
        // Capturing the desktop while the overlay still covers it would record the overlay itself.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            () =>
            {
                // Returns null when it started; otherwise the reason, which must reach the user —
                // a recording button that silently does nothing looks like a broken app.
                var problem = SnapActions.RecordHandler?.Invoke(area);
                // A null handler also gives null, so nothing is shown when no recorder is
                // registered.
                if (problem is not null)
                {
                    Notice?.Invoke("Recording could not start", problem, null, true);
                }
            });
    }

    // Classifies its own failures: it is registered void, so an exception here would crash the app.
    private void OnOutput(OverlayWindow overlay, OverlayOutput output, byte[] png)
    {
        Close();
        try
        {
            if (output == OverlayOutput.ImageAi)
            {
                SnapActions.ImageAiHandler?.Invoke(png);
                return;
            }
            if (output == OverlayOutput.Chat)
            {
                SnapActions.ChatHandler?.Invoke(png);
                return;
            }

            if (output == OverlayOutput.Copy)
            {
                // The decoded bitmap and the original PNG are passed together, so readers of PNG
                // keep transparency.
                var copied = ClipboardHelper.TrySetImage(ImageTools.Decode(png), png);
                Notice?.Invoke(copied ? "Image copied" : "Could not copy the image",
                               copied ? "Paste it anywhere with Ctrl + V." : "Another app is holding the clipboard.",
                               null, !copied);
                return;
            }

            // Any output other than ImageAi, Chat or Copy is saved to a file.
            var saved = SaveImage(png);
            if (saved is not null)
            {
                Notice?.Invoke("Image saved", Path.GetFileName(saved), saved, false);
            }
        }
        catch (Exception error)
        {
            Log.Error($"{output} image failed", error);
            Notice?.Invoke(output switch
                           {
                               OverlayOutput.Copy => "Could not copy the image",
                               OverlayOutput.Save => "Could not save the image",
                               _ => "Could not hand on the image",
                           },
                           error.Message, null, true);
        }
    }

    private string? SaveImage(byte[] png)
    {
        var general = _host.Settings.General;
        var folder = general.EffectiveSaveFolder;
        // The folder is created first, for both the dialog's start folder and the direct write.
        Directory.CreateDirectory(folder);
        var name = GeneralSettings.NewFileName(DateTime.Now);

        string path;
        if (general.AskWhereToSave)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save screenshot",
                InitialDirectory = folder,
                FileName = name,
                DefaultExt = ".png",
                Filter = "PNG image (*.png)|*.png",
                AddExtension = true,
            };
            // Cancelling the dialog saves nothing and shows no notice.
            if (dialog.ShowDialog() is not true)
            {
                return null;
            }
            path = dialog.FileName;
        }
        else
        {
            path = Path.Combine(folder, name);
            var suffix = 2;
            // Existing names get a counter: "name (2).png", then "name (3).png", and so on. The
            // stem comes from the base name, so the counters never stack.
            while (File.Exists(path))
            {
                path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({suffix}).png");
                suffix++;
            }
        }

        File.WriteAllBytes(path, png);
        Log.Info($"Saved screenshot {path}");
        return path;
    }

    private async Task WarmUpAsync()
    {
        try
        {
            await _host.Vision.WarmUpAsync(CancellationToken.None);
        }
        catch (Exception error)
        {
            Log.Warn("Vision warm-up failed", error);
        }
    }

    private void Close()
    {
        // Nulls are tolerated, so Close can be called again after a capture is already closed.
        foreach (var overlay in _overlays ?? [])
        {
            overlay.Close();
        }
        foreach (var shot in _shots ?? [])
        {
            shot.Dispose();
        }
        // Clearing these makes IsCapturing false.
        _overlays = null;
        _shots = null;
    }
}
