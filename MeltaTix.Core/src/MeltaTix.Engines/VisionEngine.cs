using System.Text;
using LLama;
using LLama.Common;
using LLama.Native;
using LLama.Sampling;
using MeltaTix.Core.Online;
using MeltaTix.Core.Settings;
using Rigel.Shared;

namespace MeltaTix.Engines;

/// <summary>
/// Answers a prompt about a snap: with the chosen online model, or else with the local model and its
/// projector through llama.cpp (LLamaSharp's MtmdWeights). The local model is loaded once and kept
/// until it is unloaded, or has been idle for a while.
/// </summary>
public sealed class VisionEngine(VisionSettings settings) : IDisposable
{
    private static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(10);
    /// <summary>
    /// One holder at a time: loading, a local question and unloading never overlap, so the model is
    /// not freed mid-answer.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private LLamaWeights? _weights;
    private MtmdWeights? _projector;
    private ModelParams? _parameters;
    private string? _loadedPath;
    private DateTime _lastUse = DateTime.UtcNow;

    /// <summary>Snap's online path; null when online models are not available.</summary>
    public OnlineVision? OnlineModels { get; set; }

    /// <summary>Chooses llama.cpp's GPU or CPU build. Must run before anything loads the native library.</summary>
    public static void ConfigureNative(bool useGpu)
    {
        try
        {
            // The choice affects only how the native library is loaded, which happens once per
            // process.
            NativeLibraryConfig.All.WithCuda(useGpu).WithVulkan(useGpu).WithAutoFallback(true);
        }
        catch (Exception error) when (error is InvalidOperationException)
        {
            // Once the library is loaded, configuring throws InvalidOperationException; this only
            // warns, and the old choice stays until a restart.
            Log.Warn("llama.cpp was already loaded; its GPU choice applies after a restart", error);
        }
    }

    /// <summary>Which model Snap uses, and whether it is loaded.</summary>
    public string Status
    {
        get
        {
            // A chosen online model takes precedence over a local one.
            if (settings.OnlineModel.Length > 0)
                return OnlineModels?.Describe(settings.OnlineModel) is { } online
                    ? $"Online: {online}"
                    : "Online model not available — choose another under AI models.";
            if (!settings.IsReady) return "No model yet — download one under AI models, or choose an online model.";
            var name = Path.GetFileNameWithoutExtension(settings.ModelPath);
            return IsLoaded ? $"{name} (loaded)" : $"{name} (loads on the first snap)";
        }
    }

    /// <summary>
    /// Counts as loaded only for the current ModelPath, so changing the setting makes the next
    /// EnsureLoaded reload.
    /// </summary>
    private bool IsLoaded => _weights is not null && _loadedPath == settings.ModelPath;

    /// <summary>Loads the local model ahead of the first question; nothing to do for an online model.</summary>
    public async Task WarmUpAsync(CancellationToken ct)
    {
        // Queues behind a running question, since it waits for the gate.
        if (settings.OnlineModel.Length > 0 || !settings.IsReady) return;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Loading blocks and takes a while, so it runs on the thread pool.
            await Task.Run(EnsureLoaded, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The answer to <paramref name="prompt"/> about the PNG, and which engine gave it.</summary>
    public async Task<(string Text, string Engine)> AskAsync(string prompt, byte[] png, CancellationToken ct)
    {
        // Online questions don't take the gate and can run alongside each other.
        if (settings.OnlineModel.Length > 0)
        {
            if (OnlineModels is null) throw new InvalidOperationException("Online models are not available.");
            return await OnlineModels.AskAsync(settings.OnlineModel, prompt, png, ct).ConfigureAwait(false);
        }
        if (!settings.IsReady)
            throw new InvalidOperationException("No AI model is set up. Download a vision model under AI models, or choose an online model.");

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var text = await Task.Run(() => AskLocalAsync(prompt, png, ct), ct).ConfigureAwait(false);
            return (text, Path.GetFileNameWithoutExtension(settings.ModelPath));
        }
        finally
        {
            // Set even when the question fails or is cancelled, so the idle clock restarts after
            // every attempt.
            _lastUse = DateTime.UtcNow;
            _gate.Release();
        }
    }

    private async Task<string> AskLocalAsync(string prompt, byte[] png, CancellationToken ct)
    {
        EnsureLoaded();
        // A fresh context per question, so no earlier conversation carries over.
        using var context = _weights!.CreateContext(_parameters!);
        var executor = new InteractiveExecutor(context, _projector!);
        using var image = _projector!.LoadMedia(png);
        executor.Embeds.Add(image);

        // Tries the projector's default marker, then the native default, then a literal.
        var marker = MtmdContextParams.Default().MediaMarker ?? NativeApi.MtmdDefaultMarker() ?? "<__media__>";
        // The prompt ends with the assistant's turn opened, so the model answers instead of
        // continuing the user's text.
        var template = new LLamaTemplate(_weights) { AddAssistant = true };
        template.Add("user", marker + "\n" + prompt);
        var text = Encoding.UTF8.GetString(template.Apply());

        // Answers are capped at 2048 tokens inside the 8192-token context; the low temperature
        // keeps answers close to the likeliest reading.
        var inference = new InferenceParams
        {
            MaxTokens = 2048,
            // The executor turns the end-of-turn token into a newline and writes on, unless that token is an
            // antiprompt: then it is fed back, and generation stops on it without adding its text.
            AntiPrompts = _weights.Vocab.LLamaTokenToString(_weights.Vocab.EOS, true) is { Length: > 0 } end ? [end] : [],
            SamplingPipeline = new DefaultSamplingPipeline { Temperature = 0.2f },
        };
        var answer = new StringBuilder();
        await foreach (var piece in executor.InferAsync(text, inference, ct).ConfigureAwait(false))
            answer.Append(piece);
        // A cancelled run throws here rather than returning a partial answer.
        ct.ThrowIfCancellationRequested();
        return OnlineProtocol.StripThinking(answer.ToString()).Trim();
    }

    private void EnsureLoaded()
    {
        if (IsLoaded) return;
        // Frees a model loaded from another path first, so two are never held at once.
        UnloadNow();
        var path = settings.ModelPath;
        Log.Info($"Loading vision model {path} with {settings.ProjectorPath}");
        // GpuLayerCount 0 keeps every layer on the CPU.
        _parameters = new ModelParams(path) { ContextSize = 8192, GpuLayerCount = settings.UseGpu ? 99 : 0 };
        _weights = LLamaWeights.LoadFromFile(_parameters);
        var projectorParameters = MtmdContextParams.Default();
        projectorParameters.UseGpu = settings.UseGpu;
        // The projector is loaded against the weights, so the weights must load first.
        _projector = MtmdWeights.LoadFromFile(settings.ProjectorPath, _weights, projectorParameters);
        _loadedPath = path;
        _lastUse = DateTime.UtcNow;
    }

    /// <summary>Frees the local model's memory; it loads again on the next snap.</summary>
    public void Unload()
    {
        // Blocks until a running question or load finishes.
        _gate.Wait();
        try { UnloadNow(); }
        finally { _gate.Release(); }
    }

    /// <summary>Unloads a local model nobody has used for a while (AppHost checks every minute).</summary>
    public void UnloadIfIdle()
    {
        // Wait(0) doesn't block: if a question holds the gate, this check is skipped until the
        // next one.
        if (_weights is null || DateTime.UtcNow - _lastUse < IdleLimit || !_gate.Wait(0)) return;
        try
        {
            Log.Info("Unloading the idle vision model");
            UnloadNow();
        }
        finally
        {
            _gate.Release();
        }
    }

    private void UnloadNow()
    {
        // The projector goes before the weights it was loaded with.
        _projector?.Dispose();
        _weights?.Dispose();
        _projector = null;
        _weights = null;
        _loadedPath = null;
    }

    public void Dispose()
    {
        UnloadNow();
        _gate.Dispose();
    }
}
