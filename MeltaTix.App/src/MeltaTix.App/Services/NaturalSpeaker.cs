using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json.Nodes;
using MeltaTix.Core.Text;
using NAudio.Wave;
using Rigel.Shared.Models;

namespace MeltaTix.App.Services;

/// <summary>
/// The natural voices: Piper for Windows and its voice models, downloaded on request into the tools
/// folder. Piper writes a run's raw 16-bit mono audio at the voice's sample rate; NAudio plays it.
/// </summary>
internal static class NaturalSpeaker
{
    private const string EngineUrl = "https://github.com/rhasspy/piper/releases/download/2023.11.14-2/piper_windows_amd64.zip";

    private static string Folder => Path.Combine(AppHost.Current!.Paths.ToolsDir, "piper");

    private static string Piper => Path.Combine(Folder, "piper.exe");

    private static string VoicesFolder => Path.Combine(Folder, "voices");

    public static bool EngineInstalled => File.Exists(Piper);

    public static bool IsInstalled(NaturalVoice voice) =>
        File.Exists(ModelPath(voice)) && File.Exists(ModelPath(voice) + ".json");

    /// <summary>Downloads Piper and unpacks it (the zip holds a "piper" folder) into the tools folder.</summary>
    public static async Task InstallEngineAsync(IProgress<(long Done, long Total)> progress, CancellationToken ct)
    {
        var tools = AppHost.Current!.Paths.ToolsDir;
        var zip = await ModelDownload.DownloadAsync(EngineUrl, tools, progress, ct).ConfigureAwait(false);
        try
        {
            ZipFile.ExtractToDirectory(zip, tools, overwriteFiles: true);
        }
        finally
        {
            File.Delete(zip);
        }
        Rigel.Shared.Log.Info("Piper installed: " + Piper);
    }

    /// <summary>Downloads a voice's model and its settings file.</summary>
    public static async Task DownloadVoiceAsync(NaturalVoice voice, IProgress<(long Done, long Total)> progress, CancellationToken ct)
    {
        await ModelDownload.DownloadAsync(voice.ConfigUrl, VoicesFolder, null, ct).ConfigureAwait(false);
        await ModelDownload.DownloadAsync(voice.ModelUrl, VoicesFolder, progress, ct).ConfigureAwait(false);
    }

    /// <summary>Speaks one run with the voice at the given rate (1 is normal).</summary>
    public static async Task SpeakAsync(string text, NaturalVoice voice, double rate, CancellationToken ct)
    {
        var config = JsonNode.Parse(await File.ReadAllTextAsync(ModelPath(voice) + ".json", ct).ConfigureAwait(false));
        var sampleRate = (int?)config?["audio"]?["sample_rate"] ?? 22050;
        var lengthScale = (1 / Math.Clamp(rate, 0.5, 2.0)).ToString("0.00", CultureInfo.InvariantCulture);
        var start = new ProcessStartInfo(Piper, $"--model \"{ModelPath(voice)}\" --output_raw --length_scale {lengthScale}")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new System.Text.UTF8Encoding(false),
        };
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Piper did not start.");
        using var stop = ct.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } });
        _ = process.StandardError.ReadToEndAsync(ct); // read, so Piper never blocks on it
        await process.StandardInput.WriteLineAsync(text.ReplaceLineEndings(" ")).ConfigureAwait(false);
        process.StandardInput.Close();
        var pcm = new MemoryStream();
        await process.StandardOutput.BaseStream.CopyToAsync(pcm, ct).ConfigureAwait(false);
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        if (pcm.Length == 0) throw new InvalidOperationException($"Piper produced no sound (exit code {process.ExitCode}).");
        pcm.Position = 0;
        using var audio = new RawSourceWaveStream(pcm, new WaveFormat(sampleRate, 16, 1));
        await PlayAsync(audio, ct).ConfigureAwait(false);
    }

    /// <summary>Plays the audio to its end, or until cancelled.</summary>
    internal static async Task PlayAsync(IWaveProvider audio, CancellationToken ct)
    {
        using var output = new WaveOut();
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        output.PlaybackStopped += (_, _) => done.TrySetResult();
        output.Init(audio);
        output.Play();
        using (ct.Register(output.Stop))
            await done.Task.ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
    }

    private static string ModelPath(NaturalVoice voice) => Path.Combine(VoicesFolder, voice.FileName);
}
