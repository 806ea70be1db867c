/*
 * Locates an ffmpeg.exe, asks it once whether it can encode H.264, and can download a build into
 * the app's own location. Find tries the user's choice, then OwnPath, then PATH and fixed
 * locations. HasX264 caches its answer for each path. DownloadAsync depends on OwnPath being set
 * to a full file path before it is called.
 */
using System.IO.Compression;

namespace MeltaTix.App.Recording;

/// <summary>Finds FFmpeg — next to MeltaTix, in PATH, or where winget put it.</summary>
internal static class Ffmpeg
{
    /// <summary>Where MeltaTix's own copy goes — next to its settings.</summary>
    public static string OwnPath { get; set; } = string.Empty;

    /// <summary>
    /// Returns the first existing file in this order: the chosen path, OwnPath, each PATH folder's
    /// ffmpeg.exe in PATH order, the winget link, C:\ffmpeg\bin, then Program Files. It returns
    /// null when none of them exists.
    /// </summary>
    public static string? Find(string chosen)
    {
        if (!string.IsNullOrWhiteSpace(chosen) && File.Exists(chosen)) return chosen;
        if (File.Exists(OwnPath)) return OwnPath;

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        IEnumerable<string> candidates =
        [
            .. (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(dir => Path.Combine(dir, "ffmpeg.exe")),
            Path.Combine(local, @"Microsoft\WinGet\Links\ffmpeg.exe"),
            @"C:\ffmpeg\bin\ffmpeg.exe",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"ffmpeg\bin\ffmpeg.exe"),
        ];
        return candidates.FirstOrDefault(path =>
        {
            try { return File.Exists(path); }
            catch { return false; }
        });
    }

    /// <summary>
    /// Whether that FFmpeg includes the H.264 encoder: the GPL builds do, the
    /// LGPL ones ship MPEG-4 only — still usable, just larger and less
    /// universally playable.
    /// </summary>
    public static bool HasX264(string ffmpeg)
    {
        // A cached answer skips starting FFmpeg again.
        lock (X264) if (X264.TryGetValue(ffmpeg, out var known)) return known;

        var has = false;
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(ffmpeg, "-hide_banner -encoders")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = System.Diagnostics.Process.Start(psi)!;
            var output = process.StandardOutput.ReadToEndAsync();
            // FFmpeg gets up to ten seconds to exit and the output read gets one more second; a
            // timeout on either leaves the answer false.
            process.WaitForExit(10_000);
            // Only stdout is searched for libx264.
            has = output.Wait(1000) && output.Result.Contains("libx264", StringComparison.Ordinal);
        }
        catch (Exception exception)
        {
            // A failure to start or read the process is logged, and false is still cached below.
            Rigel.Shared.Log.Warn("Asking " + ffmpeg + " for its encoders failed", exception);
        }
        lock (X264) X264[ffmpeg] = has;
        return has;
    }

    /// <summary>
    /// Answers are keyed by executable path, compared ignoring case, and failed queries are stored
    /// as false too.
    /// </summary>
    private static readonly Dictionary<string, bool> X264 = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The release everyone's copy installs from — GPL, with libx264.</summary>
    public const string DownloadUrl =
        "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip";

    /// <summary>
    /// Downloads FFmpeg into MeltaTix's own folder — only ffmpeg.exe and its
    /// licence are kept.
    /// </summary>
    public static async Task DownloadAsync(IProgress<(long Read, long Total)>? progress, CancellationToken ct)
    {
        // The download goes into the folder that holds OwnPath.
        var folder = Path.GetDirectoryName(OwnPath)!;
        var zip = await Rigel.Shared.Models.ModelDownload.DownloadAsync(DownloadUrl, folder, progress, ct)
            .ConfigureAwait(false);
        try
        {
            using var archive = ZipFile.OpenRead(zip);
            // The exe is matched by a path ending in /bin/ffmpeg.exe inside the archive; without
            // one the install throws and the zip is still deleted.
            var exe = archive.Entries.FirstOrDefault(
                e => e.FullName.EndsWith("/bin/ffmpeg.exe", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("The download has no ffmpeg.exe.");
            // Extracting to a .part file and then moving it over OwnPath means OwnPath only ever
            // changes to a fully extracted exe.
            var staged = OwnPath + ".part";
            exe.ExtractToFile(staged, true);
            File.Move(staged, OwnPath, true);
            // The licence is copied only when the archive contains one; its absence is not an
            // error.
            if (archive.Entries.FirstOrDefault(e => e.Name.Equals("LICENSE.txt", StringComparison.OrdinalIgnoreCase)) is { } licence)
                licence.ExtractToFile(Path.Combine(folder, "LICENSE.txt"), true);
        }
        finally
        {
            // The zip is deleted whether extraction succeeded or threw.
            File.Delete(zip);
        }
        Rigel.Shared.Log.Info("FFmpeg installed: " + OwnPath);
    }
}
