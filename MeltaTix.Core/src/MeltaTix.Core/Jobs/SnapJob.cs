namespace MeltaTix.Core.Jobs;

/// <summary>What the user asked for on the overlay.</summary>
public enum SnapAction
{
    /// <summary>
    /// None is what an unset Action holds; ActionLabel shows it as "Snap".
    /// </summary>
    None,
    ExtractText,
    DescribeImage,
    ReadText,
    AskPrompt,
    AskPromptArabic,
}

public enum JobStatus
{
    Queued,
    Running,
    Succeeded,
    Failed,
}

/// <summary>One snap and what to do with it; the processor fills in the outcome.</summary>
public sealed class SnapJob
{
    public SnapAction Action { get; init; }
    /// <summary>
    /// Empty rather than null, so a job built without an image still has an array to read.
    /// </summary>
    public byte[] ImagePng { get; init; } = [];
    public int Width { get; init; }
    public int Height { get; init; }

    /// <summary>
    /// JobQueue sets Running, and sets Failed when the handler throws; any other outcome is left
    /// for the handler to set.
    /// </summary>
    public JobStatus Status { get; set; } = JobStatus.Queued;
    public string Result { get; set; } = string.Empty;

    /// <summary>Which engine answered, for example "Windows OCR" or the model's name.</summary>
    public string Engine { get; set; } = string.Empty;
    public long DurationMs { get; set; }
    public string? Error { get; set; }

    /// <summary>Something the user should know although the job succeeded.</summary>
    public string? Warning { get; set; }

    public static string ActionLabel(SnapAction action) => action switch
    {
        SnapAction.ExtractText => "Extract text",
        SnapAction.DescribeImage => "Describe",
        SnapAction.ReadText => "Read aloud",
        SnapAction.AskPrompt => "Image prompt",
        SnapAction.AskPromptArabic => "Image prompt (Arabic)",
        _ => "Snap",
    };
}
