using System.ComponentModel;
using System.IO;
using System.Windows.Threading;
using MeltaTix.Core.History;
using MeltaTix.Core.Infrastructure;
using MeltaTix.Core.Jobs;
using MeltaTix.Core.Prompts;
using MeltaTix.Core.Settings;
using MeltaTix.Engines;
using Rigel.Shared;

namespace MeltaTix.App.Services;

/// <summary>
/// The application's composition root: one instance owns settings, history, the long-lived engines and
/// the job queue, so windows, the tray and the platform services all share the same state.
/// </summary>
internal sealed class AppHost : IAsyncDisposable
{
    private readonly DispatcherTimer _saveTimer;
    private readonly DispatcherTimer _idleTimer;
    private readonly DispatcherTimer _promptsTimer;
    private readonly FileSystemWatcher? _promptsWatcher;
    /// <summary>
    /// Captures the dispatcher of the constructing thread, so the host must be built on the UI
    /// thread, which the timers and prompt reloads then run on.
    /// </summary>
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;

    public static AppHost? Current { get; set; }

    public AppPaths Paths { get; }

    public AppSettings Settings { get; }

    public HistoryStore History { get; }

    public VisionEngine Vision { get; }

    public SpeechService Speech { get; }

    public SnapProcessor Processor { get; }

    public JobQueue Queue { get; }

    /// <summary>The prompt templates currently in use; replaced whenever the prompts folder changes.</summary>
    public PromptLibrary Prompts { get; private set; } = PromptLibrary.BuiltIn;

    /// <summary>Fires on the UI thread after the prompts folder has been re-read.</summary>
    public event Action? PromptsReloaded;

    public AppHost(AppPaths paths)
    {
        Paths = paths;
        paths.EnsureCreated();
        // The folders are created first because logging writes into LogsDir.
        Log.Initialize(paths.LogsDir);
        Log.Info(
            $"{AppInfo.Name} {AppInfo.Version} starting " +
            $"({Environment.OSVersion}, {Environment.ProcessorCount} CPUs)");

        Settings = AppSettings.Load(paths);
        OnlineAi.Start(paths);
        History = new HistoryStore(paths);

        // Must be set before anything loads the runtime, so it is applied here, not in the engine.
        VisionEngine.ConfigureNative(Settings.Vision.UseGpu);
        Vision = new VisionEngine(Settings.Vision) { OnlineModels = OnlineAi.Vision };
        SpeechService.Unprotect = WindowsIntegration.Unprotect;
        Speech = new SpeechService(Settings.Speech);
        Processor = new SnapProcessor(this, _ui);
        Queue = new JobQueue(Processor.HandleAsync);

        // Debounce: every change restarts the 600 ms timer, so a burst of edits ends in one save
        // 600 ms after the last edit.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _saveTimer.Tick += (_, _) => SaveNow();
        PropertyChangedEventHandler markDirty = (_, _) => MarkDirty();
        Settings.General.PropertyChanged += markDirty;
        Settings.Vision.PropertyChanged += markDirty;
        Settings.Speech.PropertyChanged += markDirty;
        Settings.Recording.PropertyChanged += markDirty;

        _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _idleTimer.Tick += (_, _) => Vision.UnloadIfIdle();
        _idleTimer.Start();

        // Loaded once before the watcher exists, so Prompts matches the folder at startup even if
        // watching fails.
        ReloadPrompts();

        // Prompts are files the user can edit by hand, so they take effect
        // without a restart. The watcher fires on a worker thread and editors write several events
        // per save, so coalesce them into one reload on the UI thread.
        _promptsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _promptsTimer.Tick += (_, _) =>
        {
            _promptsTimer.Stop();
            ReloadPrompts();
        };
        // If the watcher cannot start, _promptsWatcher stays null and edits apply only after
        // ReloadPrompts or a restart.
        try
        {
            _promptsWatcher = new FileSystemWatcher(paths.PromptsDir, "*.json") { EnableRaisingEvents = true };
            // The timer belongs to the UI dispatcher, so the restart is marshalled there from the
            // watcher's thread.
            FileSystemEventHandler changed = (_, _) => _ui.BeginInvoke(() =>
            {
                _promptsTimer.Stop();
                _promptsTimer.Start();
            });
            _promptsWatcher.Changed += changed;
            _promptsWatcher.Created += changed;
            _promptsWatcher.Deleted += changed;
            // Renamed uses a different delegate type, so it is adapted to the shared handler.
            _promptsWatcher.Renamed += (s, e) => changed(s, e);
        }
        catch (Exception error)
        {
            Log.Warn("Prompts folder watcher unavailable", error);
        }
    }

    public void ReloadPrompts()
    {
        // The whole library is replaced. Bad files are logged and skipped instead of failing the
        // reload.
        Prompts = PromptLibrary.Create(Paths.PromptsDir);
        foreach (var problem in Prompts.Errors)
        {
            Log.Warn($"Prompts file skipped: {problem}");
        }
        PromptsReloaded?.Invoke();
    }

    public void MarkDirty()
    {
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>
    /// Errors are logged rather than thrown because this runs from a timer tick and during
    /// disposal.
    /// </summary>
    public void SaveNow()
    {
        _saveTimer.Stop();
        try
        {
            Settings.Save(Paths);
        }
        catch (Exception error)
        {
            Log.Error("Saving settings failed", error);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _idleTimer.Stop();
        _promptsWatcher?.Dispose();
        // Flushes any pending debounced save. Stopping the timer here keeps a queued tick from
        // saving again.
        SaveNow();
        OnlineAi.SaveNow();
        Speech.Dispose();
        // The queue's handler belongs to a processor holding this host, so Vision is disposed only
        // after the queue. Resuming on the captured context keeps that disposal on the UI thread.
        await Queue.DisposeAsync().ConfigureAwait(true);
        Vision.Dispose();
    }
}
