using System.Diagnostics;
using System.Windows.Threading;
using MeltaTix.App.Services;
using MeltaTix.Core.History;
using MeltaTix.Core.Jobs;
using MeltaTix.Core.Settings;
using Rigel.Shared;

namespace MeltaTix.Engines;

/// <summary>
/// The job queue's handler: runs a snap's action (Windows OCR or the vision model, then speech for
/// Read aloud), copies a text result, keeps the job in the history and shows it on the result card.
/// </summary>
internal sealed class SnapProcessor(AppHost host, Dispatcher ui)
{
    public async Task HandleAsync(SnapJob job, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            (job.Result, job.Engine) = job.Action switch
            {
                SnapAction.ExtractText or SnapAction.ReadText => await ExtractAsync(job.ImagePng, ct),
                SnapAction.DescribeImage => await host.Vision.AskAsync(host.Prompts.Prompt(SnapAction.DescribeImage), job.ImagePng, ct),
                SnapAction.AskPrompt or SnapAction.AskPromptArabic => await host.Vision.AskAsync(ImagePrompt(job.Action), job.ImagePng, ct),
                _ => throw new InvalidOperationException("This snap has nothing to do."),
            };
            job.Status = JobStatus.Succeeded;
            // An empty result still succeeds. Only the two text actions add a warning; an empty
            // description or answer gets none.
            if (job.Result.Length == 0 && job.Action is SnapAction.ExtractText or SnapAction.ReadText)
                job.Warning = "No text was found in the snap.";
        }
        catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets through only a cancellation of this job's own token, so a cancelled
            // job is neither logged, kept in the history nor shown. Any other cancellation, such
            // as a timeout inside the engine, counts as a failure.
            Log.Error($"{SnapJob.ActionLabel(job.Action)} failed", error);
            job.Status = JobStatus.Failed;
            job.Error = error.Message;
        }
        // Timed for failed jobs too, so the history shows how long a failure took.
        job.DurationMs = clock.ElapsedMilliseconds;

        host.History.Add(new HistoryEntry
        {
            ActionLabel = SnapJob.ActionLabel(job.Action),
            Engine = job.Engine,
            DurationMs = job.DurationMs,
            Failed = job.Status == JobStatus.Failed,
            Text = job.Status == JobStatus.Failed ? job.Error ?? string.Empty : job.Result,
        }, job.ImagePng);
        // copy: true copies only a succeeded result. The flag passed to the card says whether the
        // clipboard took it.
        await ShowAsync(job, copy: true);

        // Read aloud speaks once the text is on the card, so it can be stopped there; the queue
        // does not wait for the speech.
        if (job.Action == SnapAction.ReadText && job.Status == JobStatus.Succeeded && job.Result.Length > 0)
            _ = ReadAloudAsync(job);
    }

    private async Task ReadAloudAsync(SnapJob job)
    {
        // InvokeAsync yields a task of the speaking task, so Unwrap waits for the speech to end,
        // not just to start. Any warning arrives only after that.
        var warning = await ui.InvokeAsync(() => host.Speech.SpeakAsync(job.Result)).Task.Unwrap();
        if (warning is not null)
        {
            job.Warning = warning;
            await ShowAsync(job, copy: false);
        }
    }

    /// <summary>The snap's text, from the engine the settings choose: automatic takes the model when one
    /// is set up, else Windows OCR.</summary>
    private async Task<(string, string)> ExtractAsync(byte[] png, CancellationToken ct)
    {
        var vision = host.Settings.Vision;
        // Model uses the vision model even when it is not ready. Only Automatic falls back to
        // Windows OCR.
        var model = vision.TextEngine == TextEngine.Model || (vision.TextEngine == TextEngine.Automatic && vision.IsReady);
        if (model)
            return await host.Vision.AskAsync(host.Prompts.Prompt(SnapAction.ExtractText), png, ct);
        return (await WindowsOcr.RecognizeAsync(png), "Windows OCR");
    }

    /// <summary>The image prompt request in the chosen style (the first style when it is unknown).</summary>
    private string ImagePrompt(SnapAction action)
    {
        var prompts = host.Prompts;
        // A saved style name that no longer exists falls back to the first style. With no styles
        // at all, the bare prompt is sent.
        var style = prompts.Style(host.Settings.Vision.PromptStyle) ?? prompts.Styles.FirstOrDefault();
        return style is null ? prompts.Prompt(action) : $"{prompts.Prompt(action)}\n\nStyle ({style.Name}): {style.Instructions}";
    }

    /// <summary>Copies a text result (the clipboard wants the UI thread) and shows the job on the card.</summary>
    private Task ShowAsync(SnapJob job, bool copy) => ui.InvokeAsync(() =>
    {
        // The && short-circuits, so the clipboard is never touched for a failed job or a
        // warning-only refresh.
        var copied = copy && job.Status == JobStatus.Succeeded && ClipboardHelper.TrySetText(job.Result);
        App.App.Card.ShowJob(job, copied);
    }).Task;
}
