namespace MeltaTix.App.Recording;

/// <summary>A screen recording engine: FFmpeg, or Windows' own encoder.</summary>
internal interface IRecorder : IDisposable
{
    /// <summary>"FFmpeg" or "Windows".</summary>
    string Engine { get; }

    /// <summary>The recorded area in screen pixels (even-sized).</summary>
    System.Drawing.Rectangle Area { get; }

    string Path { get; }

    TimeSpan Elapsed { get; }

    /// <summary>What went wrong with the sound, when a chosen source is missing.</summary>
    string? Problem { get; }

    /// <summary>Raised when the recording stops by itself.</summary>
    event Action<string>? Failed;

    void Start();

    void Stop();
}
