/*
 * Shows one catalog model on the models page and drives its download, exposing text, progress and
 * flags for data binding. The constructor and UpdateState set State and Progress from whether the
 * model is active, fully on disk or partly on disk. DownloadAsync runs the download under a
 * private cancellation source and reports progress into the same properties. Because ActionText
 * and CanDelete are computed from Busy, IsDownloaded and IsActive, Changed() must run after each
 * of those changes so bound buttons update.
 */
using Rigel.Shared;

using MeltaTix.App.Services;
using MeltaTix.Core.Models;
using MeltaTix.Engines;

namespace MeltaTix.App.UI.Pages;

/// <summary>One model of the catalog on the models page, with its download state.</summary>
public sealed class ModelCard : ObservableObject
{
    private double _progress;
    private bool _busy;
    private bool _isActive;
    /// <summary>
    /// Non-null only while a download runs: DownloadAsync creates it, and its finally block
    /// disposes and clears it, so a second call made while Busy cancels through it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string _state = string.Empty;

    public ModelCard(VisionModel model)
    {
        Model = model;
        this.UpdateState();
    }

    public VisionModel Model { get; }

    public string Name => Model.Name + (Model.Recommended ? "  ★ recommended for 8 GB GPUs" : string.Empty);

    public string Details => $"{Model.SizeText} · {Model.Description} · Licence: {Model.License}";

    public bool IsDownloaded => ModelDownloader.IsDownloaded(Model, AppHost.Current.Paths);

    public double Progress
    {
        get => this._progress;
        private set => this.Set(ref this._progress, value, nameof(Progress));
    }

    public string State
    {
        get => this._state;
        private set => this.Set(ref this._state, value, nameof(State));
    }

    public bool Busy
    {
        get => this._busy;
        private set => this.Set(ref this._busy, value, nameof(Busy));
    }

    /// <summary>
    /// Computed, so no setter raises a change event for it; Changed() announces it whenever Busy or
    /// the disk state may have moved.
    /// </summary>
    public bool CanDelete => this.IsDownloaded && !this.Busy;

    public bool IsActive
    {
        get => this._isActive;
        set
        {
            // Set returns true only when the value differs, so assigning the current value again
            // does not recompute State.
            if (this.Set(ref this._isActive, value, nameof(IsActive)))
                this.UpdateState();
        }
    }

    public string ActionText => this.Busy
        ? "Cancel"
        : !this.IsDownloaded
            ? "Download"
            : this.IsActive
                ? "In use"
                : "Use";

    /// <summary>
    ///     Downloads the model, or cancels the running download. True when the model is on disk.
    /// </summary>
    public async Task<bool> DownloadAsync()
    {
        // While busy the same button acts as Cancel: the running call then ends in its
        // OperationCanceledException handler and resets Busy there.
        if (this.Busy)
        {
            this._cts?.Cancel();
            return false;
        }

        if (this.IsDownloaded)
            return true;

        this._cts = new CancellationTokenSource();
        this.Busy = true;
        // Busy's own change event does not cover ActionText, so this turns the button text into
        // "Cancel" at once.
        this.Changed();

        try
        {
            var progress = new System.Progress<DownloadProgress>(p =>
            {
                // Fraction 0.25 gives 25; Received 1.5e9 of Total 4e9 bytes shows "Downloading…
                // 1.50 / 4.00 GB".
                this.Progress = p.Fraction * 100d;
                this.State = $"Downloading… {p.Received / 1e9:0.00} / {p.Total / 1e9:0.00} GB";
            });

            await ModelDownloader.DownloadAsync(this.Model, AppHost.Current.Paths, progress, this._cts.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            this.State = "Paused — click Download to resume";
            return false;
        }
        catch (System.Exception error)
        {
            Log.Error("Model download failed", error);
            this.State = "Download failed: " + error.Message;
            return false;
        }
        finally
        {
            this.Busy = false;
            this._cts.Dispose();
            this._cts = null;
            // After a cancel or failure the pause or error text set above is kept; only a finished
            // download replaces it with the normal state.
            if (this.IsDownloaded)
                this.UpdateState();
            this.Changed();
        }
    }

    public void UpdateState()
    {
        this.State = this.IsActive
            ? "In use"
            : this.IsDownloaded
                ? "Downloaded"
                : ModelDownloader.HasPartialDownload(this.Model, AppHost.Current.Paths)
                    ? "Partly downloaded"
                    : string.Empty;
        // Only 100 or 0, so a partial download shows an empty bar next to its "Partly downloaded"
        // text.
        this.Progress = this.IsDownloaded ? 100 : 0;
        this.Changed();
    }

    private void Changed()
    {
        this.OnPropertyChanged(nameof(ActionText));
        this.OnPropertyChanged(nameof(CanDelete));
    }
}
