using MeltaTix.Core.Infrastructure;
using MeltaTix.Core.Models;
using Rigel.Shared.Models;

namespace MeltaTix.Engines;

/// <summary>The catalog's vision models on disk: each in its own folder under the vision models folder,
/// so the projector beside it is its own.</summary>
public static class ModelDownloader
{
    /// <summary>
    /// Each model has its own folder named by its Id, so two models whose files share a name don't
    /// overwrite each other.
    /// </summary>
    public static string MainPath(VisionModel model, AppPaths paths) =>
        Path.Combine(Folder(model, paths), ModelDownload.FileName(model.ModelUrl));

    public static string ProjectorPath(VisionModel model, AppPaths paths) =>
        Path.Combine(Folder(model, paths), ModelDownload.FileName(model.ProjectorUrl));

    /// <summary>
    /// Both files must be in place; a .part file alone doesn't count.
    /// </summary>
    public static bool IsDownloaded(VisionModel model, AppPaths paths) =>
        File.Exists(MainPath(model, paths)) && File.Exists(ProjectorPath(model, paths));

    /// <summary>Started but not finished: a part file, or one of the two files.</summary>
    public static bool HasPartialDownload(VisionModel model, AppPaths paths) =>
        !IsDownloaded(model, paths) && Directory.Exists(Folder(model, paths)) &&
        Directory.EnumerateFiles(Folder(model, paths)).Any();

    /// <summary>Downloads the model, then its projector; a stopped download continues where it stopped.</summary>
    public static async Task DownloadAsync(VisionModel model, AppPaths paths, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var folder = Folder(model, paths);
        long done = 0;
        // The model comes first, then the projector; progress counts across both.
        foreach (var url in new[] { model.ModelUrl, model.ProjectorUrl })
        {
            // before is fixed per file, so the second file reports on top of the first: a 4 GB
            // model done plus 300 MB of projector reports 4.3 GB received. Total includes only
            // files already started.
            var before = done;
            var saved = await ModelDownload.DownloadAsync(url, folder,
                new Relay(p => progress?.Report(new DownloadProgress(before + p.Received, before + p.Total))),
                ct).ConfigureAwait(false);
            // The size comes from the saved file, so a file that was already there counts too.
            done += new FileInfo(saved).Length;
        }
        progress?.Report(new DownloadProgress(done, done));
    }

    /// <summary>Deletes the model's files, finished or not.</summary>
    public static void Delete(VisionModel model, AppPaths paths)
    {
        var folder = Folder(model, paths);
        // Recursive, so part files go as well.
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    /// <summary>Passes each report on at once, on the downloading thread.</summary>
    private sealed class Relay(Action<(long Received, long Total)> report) : IProgress<(long Received, long Total)>
    {
        /// <summary>
        /// Unlike Progress&lt;T&gt;, which posts to a captured context, this calls the handler
        /// directly.
        /// </summary>
        public void Report((long Received, long Total) value) => report(value);
    }

    private static string Folder(VisionModel model, AppPaths paths) => Path.Combine(paths.VisionModelsDir, model.Id);
}
