using System.Threading.Channels;
using Rigel.Shared;

namespace MeltaTix.Core.Jobs;

/// <summary>
/// Runs snap jobs one at a time, in the order they came, off the UI thread. A handler that throws
/// fails that job, never the queue.
/// </summary>
public sealed class JobQueue : IAsyncDisposable
{
    /// <summary>
    /// SingleReader matches the one worker loop. Because the channel is unbounded, TryWrite fails
    /// only after the writer has been completed.
    /// </summary>
    private readonly Channel<SnapJob> _jobs = Channel.CreateUnbounded<SnapJob>(new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _stop = new();
    private readonly Func<SnapJob, CancellationToken, Task> _handler;
    private readonly Task _worker;

    public JobQueue(Func<SnapJob, CancellationToken, Task> handler)
    {
        _handler = handler;
        _worker = Task.Run(RunAsync);
    }

    /// <summary>
    /// After DisposeAsync the write is refused and the job is dropped without notice, so its Status
    /// stays Queued.
    /// </summary>
    public void Enqueue(SnapJob job) => _jobs.Writer.TryWrite(job);

    private async Task RunAsync()
    {
        try
        {
            // Cancelling _stop ends this loop with OperationCanceledException, which is caught
            // below. Jobs still waiting in the channel are never run.
            await foreach (var job in _jobs.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
            {
                try
                {
                    job.Status = JobStatus.Running;
                    // A handler cancelled by DisposeAsync lands in the catch below, so the running
                    // job is marked Failed.
                    await _handler(job, _stop.Token).ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    Log.Error($"{SnapJob.ActionLabel(job.Action)} failed", error);
                    job.Status = JobStatus.Failed;
                    // ??= keeps an Error message the handler set before it threw.
                    job.Error ??= error.Message;
                }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
    }

    /// <summary>Stops taking jobs and cancels the one running.</summary>
    public async ValueTask DisposeAsync()
    {
        // Completing the writer first refuses new jobs. The cancel then stops the running handler.
        // Awaiting the worker before Dispose keeps _stop alive while the loop still reads it.
        _jobs.Writer.TryComplete();
        await _stop.CancelAsync().ConfigureAwait(false);
        await _worker.ConfigureAwait(false);
        _stop.Dispose();
    }
}
