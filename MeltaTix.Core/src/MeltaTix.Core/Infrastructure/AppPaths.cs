namespace MeltaTix.Core.Infrastructure;

/// <summary>
/// Where MeltaTix keeps its files: settings, history, prompts, logs and tools under its own data
/// folder, and the models in the folder it shares with the maker's other apps.
/// </summary>
public sealed class AppPaths(string root, string sharedModelsRoot)
{
    /// <summary>The per-user folders: %LOCALAPPDATA%\MeltaTix and %LOCALAPPDATA%\Rigel\Models.</summary>
    public static AppPaths Default()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new AppPaths(Path.Combine(local, "MeltaTix"), Path.Combine(local, "Rigel", "Models"));
    }

    /// <summary>
    /// Made absolute here, once, so a relative root stays tied to the working directory at
    /// construction time and not to whatever it becomes later.
    /// </summary>
    public string Root { get; } = Path.GetFullPath(root);

    public string LogsDir => Path.Combine(Root, "logs");

    /// <summary>The user's own prompts files (*.json).</summary>
    public string PromptsDir => Path.Combine(Root, "prompts");

    /// <summary>Downloaded tools: FFmpeg and Piper.</summary>
    public string ToolsDir => Path.Combine(Root, "tools");

    public string SharedModelsRoot { get; } = Path.GetFullPath(sharedModelsRoot);

    /// <summary>Where the catalog's vision models are downloaded.</summary>
    public string VisionModelsDir => Path.Combine(SharedModelsRoot, "vision");

    public void EnsureCreated()
    {
        // CreateDirectory also makes missing parents and does nothing for a folder that already
        // exists, so calling this again is harmless. SharedModelsRoot is created as the parent of
        // VisionModelsDir.
        foreach (var folder in new[] { Root, LogsDir, PromptsDir, ToolsDir, VisionModelsDir })
            Directory.CreateDirectory(folder);
    }
}
