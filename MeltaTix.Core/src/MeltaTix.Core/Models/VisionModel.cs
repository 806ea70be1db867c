namespace MeltaTix.Core.Models;

/// <summary>A vision model the Models page offers for download: the model and its projector.</summary>
public sealed record VisionModel(
    string Id,
    string Name,
    bool Recommended,
    string SizeText,
    string Description,
    string License,
    string ModelUrl,
    string ProjectorUrl);

/// <summary>The vision models offered for download.</summary>
public static class ModelCatalog
{
    /// <summary>
    /// SizeText is display text only and is never parsed; download progress comes from
    /// DownloadProgress. Only the first entry is Recommended.
    /// </summary>
    public static IReadOnlyList<VisionModel> Vision { get; } =
    [
        new VisionModel("qwen3-vl-4b-q8", "Qwen3-VL 4B (Q8)", true, "5.1 GB",
            "reads Arabic and English reliably, tables, image prompts", "Apache 2.0",
            "https://huggingface.co/Qwen/Qwen3-VL-4B-Instruct-GGUF/resolve/main/Qwen3VL-4B-Instruct-Q8_0.gguf",
            "https://huggingface.co/Qwen/Qwen3-VL-4B-Instruct-GGUF/resolve/main/mmproj-Qwen3VL-4B-Instruct-F16.gguf"),
        new VisionModel("qwen2.5-vl-3b-q4", "Qwen2.5-VL 3B (Q4)", false, "2.9 GB",
            "smaller and faster, for 4 GB GPUs", "Qwen Research",
            "https://huggingface.co/ggml-org/Qwen2.5-VL-3B-Instruct-GGUF/resolve/main/Qwen2.5-VL-3B-Instruct-Q4_K_M.gguf",
            "https://huggingface.co/ggml-org/Qwen2.5-VL-3B-Instruct-GGUF/resolve/main/mmproj-Qwen2.5-VL-3B-Instruct-Q8_0.gguf"),
        new VisionModel("gemma-3-4b-q4", "Gemma 3 4B (Q4)", false, "3.3 GB",
            "good descriptions, many languages", "Gemma",
            "https://huggingface.co/ggml-org/gemma-3-4b-it-GGUF/resolve/main/gemma-3-4b-it-Q4_K_M.gguf",
            "https://huggingface.co/ggml-org/gemma-3-4b-it-GGUF/resolve/main/mmproj-model-f16.gguf"),
    ];
}

/// <summary>How far a download is, in bytes; <see cref="Total"/> is 0 while unknown.</summary>
public readonly record struct DownloadProgress(long Received, long Total)
{
    /// <summary>
    /// For example, 1.5 GB of 3 GB gives 0.5. The clamp holds the value at 1 if more bytes arrive
    /// than announced, and an unknown Total gives 0 instead of a division by zero.
    /// </summary>
    public double Fraction => Total > 0 ? Math.Clamp((double)Received / Total, 0, 1) : 0;
}
