using System.Text.Json;
using System.Text.Json.Serialization;
using MeltaTix.Core.Infrastructure;
using MeltaTix.Core.Text;
using Rigel.Shared;

namespace MeltaTix.Core.Settings;

/// <summary>Every setting, saved as one JSON file in the data folder.</summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public GeneralSettings General { get; set; } = new();

    public VisionSettings Vision { get; set; } = new();

    public SpeechSettings Speech { get; set; } = new();

    public RecordingSettings Recording { get; set; } = new();

    private static string FilePath(AppPaths paths) => Path.Combine(paths.Root, "settings.json");

    /// <summary>The saved settings; the defaults when there are none or the file can't be read.</summary>
    public static AppSettings Load(AppPaths paths)
    {
        try
        {
            var path = FilePath(paths);
            // No file, as on a first run, gives the defaults; so does a file holding JSON null.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json) ?? new AppSettings();
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            // Only unreadable or malformed files fall back to the defaults. Other exceptions reach
            // the caller, and the file on disk stays as it is until Save.
            Log.Warn("Settings could not be read; using the defaults", error);
        }
        return new AppSettings();
    }

    public void Save(AppPaths paths)
    {
        // Creates the data folder on the first save.
        Directory.CreateDirectory(paths.Root);
        var path = FilePath(paths);
        // Writes to a side file and then swaps it in, so a failed write leaves the previous
        // settings.json whole.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, Json));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}

public sealed class GeneralSettings : ObservableObject
{
    private HotkeyBinding _hotkey = HotkeyBinding.Default;
    private string _saveFolder = string.Empty;
    private bool _askWhereToSave;
    private bool _startWithWindows;

    /// <summary>
    /// Null, as from a JSON null, falls back to the default hotkey instead of being stored.
    /// </summary>
    public HotkeyBinding Hotkey { get => _hotkey; set => Set(ref _hotkey, value ?? HotkeyBinding.Default); }

    /// <summary>Where screenshots are saved. If not set, falls back to Pictures\MeltaTix.</summary>
    public string SaveFolder { get => _saveFolder; set => Set(ref _saveFolder, value ?? string.Empty); }

    public bool AskWhereToSave { get => _askWhereToSave; set => Set(ref _askWhereToSave, value); }

    public bool StartWithWindows { get => _startWithWindows; set => Set(ref _startWithWindows, value); }

    /// <summary>
    /// Computed from SaveFolder on each read and never written to the file.
    /// </summary>
    [JsonIgnore]
    public string EffectiveSaveFolder =>
        !string.IsNullOrWhiteSpace(SaveFolder)
            ? SaveFolder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "MeltaTix");

    /// <summary>The file name of a screenshot taken at <paramref name="time"/>.</summary>
    public static string NewFileName(DateTime time) => $"MeltaTix {time:yyyy-MM-dd HH-mm-ss}.png";
}

/// <summary>What reads the text of a snap.</summary>
public enum TextEngine
{
    /// <summary>The AI model when one is set up, else Windows OCR.</summary>
    Automatic,
    WindowsOcr,
    Model,
}

public sealed class VisionSettings : ObservableObject
{
    private bool _useGpu = true;
    private string _modelPath = string.Empty;
    private string _projectorPath = string.Empty;
    private string _onlineModel = string.Empty;
    private string _promptStyle = "detailed"; // the built-in prompts' first style
    /// <summary>
    /// Starts as Automatic, the enum's first member.
    /// </summary>
    private TextEngine _textEngine;

    public bool UseGpu { get => _useGpu; set => Set(ref _useGpu, value); }

    /// <summary>The local model (.gguf).</summary>
    public string ModelPath { get => _modelPath; set => Set(ref _modelPath, value ?? string.Empty); }

    /// <summary>The local model's projector (mmproj-*.gguf).</summary>
    public string ProjectorPath { get => _projectorPath; set => Set(ref _projectorPath, value ?? string.Empty); }

    /// <summary>An online model reference (provider::model); empty for the local model.</summary>
    public string OnlineModel { get => _onlineModel; set => Set(ref _onlineModel, value ?? string.Empty); }

    /// <summary>The id of the prompt style image prompts are written in.</summary>
    public string PromptStyle { get => _promptStyle; set => Set(ref _promptStyle, value ?? string.Empty); }

    public TextEngine TextEngine { get => _textEngine; set => Set(ref _textEngine, value); }

    /// <summary>Snap has a model: an online model is chosen, or the local model and its projector exist.</summary>
    [JsonIgnore]
    public bool IsReady => OnlineModel.Length > 0 || (File.Exists(ModelPath) && File.Exists(ProjectorPath));
}

public sealed class SpeechSettings : ObservableObject
{
    private double _rate = 1.0;
    private string _arabicVoice = string.Empty;
    private string _englishVoice = string.Empty;
    private string _germanVoice = string.Empty;
    private bool _natural;
    /// <summary>
    /// These run whenever a SpeechSettings is created. First throws if NaturalVoice.All has no
    /// voice for a language, so "ar", "en" and "de" must each have one.
    /// </summary>
    private string _naturalArabic = FirstNatural("ar");
    private string _naturalEnglish = FirstNatural("en");
    private string _naturalGerman = FirstNatural("de");
    private string _cloud = string.Empty;
    private string _cloudKey = string.Empty;
    private string _cloudVoice = string.Empty;
    private string _cloudModel = string.Empty;
    private string _cloudStyle = string.Empty;
    private string _cloudBaseUrl = "https://api.openai.com/v1";

    /// <summary>
    /// The rate is kept between 0.5 and 2.0: 3 becomes 2.0, and 0.1 becomes 0.5.
    /// </summary>
    public double Rate { get => _rate; set => Set(ref _rate, Math.Clamp(value, 0.5, 2.0)); }

    /// <summary>Windows voice ids per language; empty for the first installed.</summary>
    public string ArabicVoice { get => _arabicVoice; set => Set(ref _arabicVoice, value ?? string.Empty); }
    /// <summary>
    /// Same rule as ArabicVoice: empty picks the first installed voice.
    /// </summary>
    public string EnglishVoice { get => _englishVoice; set => Set(ref _englishVoice, value ?? string.Empty); }
    public string GermanVoice { get => _germanVoice; set => Set(ref _germanVoice, value ?? string.Empty); }

    /// <summary>Whether the natural (Piper) voices read when they are installed.</summary>
    public bool Natural { get => _natural; set => Set(ref _natural, value); }

    /// <summary>NaturalVoice ids per language.</summary>
    public string NaturalArabic { get => _naturalArabic; set => Set(ref _naturalArabic, value ?? FirstNatural("ar")); }
    /// <summary>
    /// Null falls back to the first voice for the language, the same as the initial value.
    /// </summary>
    public string NaturalEnglish { get => _naturalEnglish; set => Set(ref _naturalEnglish, value ?? FirstNatural("en")); }
    public string NaturalGerman { get => _naturalGerman; set => Set(ref _naturalGerman, value ?? FirstNatural("de")); }

    /// <summary>"", "elevenlabs" or "openai".</summary>
    public string Cloud { get => _cloud; set => Set(ref _cloud, value ?? string.Empty); }

    /// <summary>The cloud key, protected for the Windows user.</summary>
    public string CloudKey { get => _cloudKey; set => Set(ref _cloudKey, value ?? string.Empty); }
    public string CloudVoice { get => _cloudVoice; set => Set(ref _cloudVoice, value ?? string.Empty); }
    public string CloudModel { get => _cloudModel; set => Set(ref _cloudModel, value ?? string.Empty); }
    public string CloudStyle { get => _cloudStyle; set => Set(ref _cloudStyle, value ?? string.Empty); }
    public string CloudBaseUrl { get => _cloudBaseUrl; set => Set(ref _cloudBaseUrl, value ?? string.Empty); }

    /// <summary>The natural voice chosen for a language ("ar", "de", else English).</summary>
    public string NaturalVoiceFor(string language) => language switch
    {
        "ar" => NaturalArabic,
        "de" => NaturalGerman,
        _ => NaturalEnglish,
    };

    /// <summary>
    /// Runs again on every null assignment, not only when the object is created.
    /// </summary>
    private static string FirstNatural(string language) => NaturalVoice.All.First(v => v.Language == language).Id;
}
