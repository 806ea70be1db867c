namespace MeltaTix.App.Recording;

/// <summary>
/// Proof of what the selected encoder produced.
/// </summary>
internal sealed record RecordingResult(
    string Path,
    string Engine,
    TimeSpan Recorded,
    TimeSpan? Duration,
    string? Error,
    string? Note = null);
