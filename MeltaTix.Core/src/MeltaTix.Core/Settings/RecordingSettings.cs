using System;
using Rigel.Shared;

namespace MeltaTix.Core.Settings;

/// <summary>
/// Settings for screen recording.
/// </summary>
public sealed class RecordingSettings : ObservableObject
{
    /// <summary>
    /// Null is stored as empty. Empty or whitespace-only makes EffectiveFolder fall back to
    /// Videos\MeltaTix.
    /// </summary>
    private string _recordingsFolder = string.Empty;
    private bool _recordSystemSound = true;
    private bool _recordMicrophone = true;
    private int _frameRate = 30;
    private bool _showCursor = true;
    private bool _recordCountdown = true;
    /// <summary>
    /// The RecordEngine setter keeps only exact, case-sensitive "ffmpeg" or "windows"; anything
    /// else, including null or "FFmpeg", is stored as "auto".
    /// </summary>
    private string _recordEngine = "auto";
    private string _ffmpegPath = string.Empty;

    /// <summary>Where recordings are saved. If not set, falls back to Videos\MeltaTix.</summary>
    public string RecordingsFolder { get => _recordingsFolder; set => Set(ref _recordingsFolder, value ?? string.Empty); }

    /// <summary>“auto”, or pinned to “ffmpeg” / “windows”.</summary>
    public string RecordEngine { get => _recordEngine; set => Set(ref _recordEngine, value is "ffmpeg" or "windows" ? value : "auto"); }
    /// <summary>Manual path to ffmpeg. Empty when not set.</summary>
    public string FfmpegPath { get => _ffmpegPath; set => Set(ref _ffmpegPath, value ?? string.Empty); }

    public bool RecordSystemSound { get => _recordSystemSound; set => Set(ref _recordSystemSound, value); }
    public bool RecordMicrophone { get => _recordMicrophone; set => Set(ref _recordMicrophone, value); }
    /// <summary>
    /// Any value other than 60 or 15 is stored as 30, so 24 becomes 30; the property only ever
    /// holds 15, 30 or 60.
    /// </summary>
    public int FrameRate { get => _frameRate; set => Set(ref _frameRate, value == 60 ? 60 : value == 15 ? 15 : 30); }
    public bool ShowCursor { get => _showCursor; set => Set(ref _showCursor, value); }
    public bool RecordCountdown { get => _recordCountdown; set => Set(ref _recordCountdown, value); }

    /// <summary>RecordingsFolder, or the built-in Videos\MeltaTix if it is blank.</summary>
    public string EffectiveFolder =>
        !string.IsNullOrWhiteSpace(RecordingsFolder)
            ? RecordingsFolder
            : System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos), "MeltaTix");
}
