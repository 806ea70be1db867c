using System.Text.Json;

namespace Rigel.Shared.Models;

/// <summary>What a model is for.</summary>
public enum LibraryModelKind
{
    /// <summary>Text only.</summary>
    Chat,

    /// <summary>Sees pictures: a model with its projector (mmproj).</summary>
    Vision,
}

/// <summary>One model in the shared library.</summary>
public sealed class LibraryModel
{
    public required string Name { get; init; }

    /// <summary>The model file's full path.</summary>
    public required string Path { get; init; }

    /// <summary>The projector (mmproj) of a vision model.</summary>
    public string? ProjectorPath { get; init; }

    public LibraryModelKind Kind { get; init; }

    /// <summary>Added by the user (kept in the library's index), rather than found in the models folder.</summary>
    public bool UserAdded { get; init; }

    public bool Exists => File.Exists(Path);

    public string KindText => Kind == LibraryModelKind.Vision ? "Vision" : "Chat";

    public string SizeText
    {
        get
        {
            // Model plus projector; a missing file counts as 0. 1.5 GiB shows "1.5 GB" and 700 MiB
            // "700 MB".
            long bytes = (Exists ? new FileInfo(Path).Length : 0) + (File.Exists(ProjectorPath) ? new FileInfo(ProjectorPath!).Length : 0);
            return bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):0.0} GB" : $"{bytes / (double)(1L << 20):0} MB";
        }
    }
}

/// <summary>
/// The models on this computer, shared by the maker's apps: every model file found under the models
/// folder, plus the models added by the user from elsewhere, remembered in a small index there.
/// </summary>
public sealed class ModelLibrary(string root)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Raised when a model is added or removed, by any library object.</summary>
    public static event Action? Changed;

    /// <summary>Where models downloaded from a link go.</summary>
    public string CustomDir => Path.Combine(root, "custom");

    private string IndexPath => Path.Combine(root, "library.json");

    /// <summary>Every model: the added ones first, then the ones found in the folder.</summary>
    public IReadOnlyList<LibraryModel> All()
    {
        // The index is read once for the whole scan.
        var added = ReadIndex();
        var found = new List<LibraryModel>();
        if (Directory.Exists(root))
        {
            // Searches subfolders too, so models in their own folders are found.
            var files = Directory.EnumerateFiles(root, "*.gguf", SearchOption.AllDirectories)
                .Concat(Directory.EnumerateFiles(root, "ggml-*.bin", SearchOption.AllDirectories));
            // Sorted case-insensitively so the list order is stable.
            foreach (var file in files.Order(StringComparer.OrdinalIgnoreCase))
            {
                // Projectors are never listed alone, and files already in the index are not listed
                // twice.
                if (IsProjector(file) || added.Any(m => Same(m.Path, file))) continue;
                var (kind, mmproj, problem) = Detect(file);
                // Unusable files are left out without notice.
                if (problem is null)
                    found.Add(new LibraryModel { Name = System.IO.Path.GetFileNameWithoutExtension(file), Path = file, ProjectorPath = mmproj, Kind = kind });
            }
        }
        // Added models first, then found ones.
        return [.. added, .. found];
    }

    public IReadOnlyList<LibraryModel> For(LibraryModelKind kind) => All().Where(m => m.Kind == kind).ToList();

    /// <summary>Remembers a model file where it is (it is not copied) and returns it.</summary>
    public LibraryModel Add(string path, LibraryModelKind kind, string? name = null, string? projector = null, string? sourceUrl = null)
    {
        // Stored as a full path so Same and later lookups compare like with like.
        var full = System.IO.Path.GetFullPath(path);
        if (!File.Exists(full)) throw new FileNotFoundException("The model file does not exist.", full);
        var model = new LibraryModel
        {
            Name = string.IsNullOrWhiteSpace(name) ? System.IO.Path.GetFileNameWithoutExtension(full) : name.Trim(),
            Path = full,
            ProjectorPath = projector is null ? null : System.IO.Path.GetFullPath(projector),
            Kind = kind,
            UserAdded = true,
        };
        var index = ReadEntries();
        // Adding a path again replaces its entry, updating name and projector.
        index.RemoveAll(e => Same(e.Path, full));
        index.Add(new Entry(model.Name, model.Path, model.ProjectorPath, kind, sourceUrl));
        WriteEntries(index);
        // Raised after the index is written, so handlers see the new list.
        Changed?.Invoke();
        return model;
    }

    /// <summary>Forgets an added model; the file stays.</summary>
    public void Remove(LibraryModel model)
    {
        var index = ReadEntries();
        // Only index entries can be removed; a model found in the folder returns here without
        // raising Changed.
        if (index.RemoveAll(e => Same(e.Path, model.Path)) == 0) return;
        WriteEntries(index);
        Changed?.Invoke();
    }

    /// <summary>What a file is: its kind, the projector found beside it, or why it can't be used.</summary>
    public static (LibraryModelKind Kind, string? Mmproj, string? Problem) Detect(string path)
    {
        // When Problem is set, Kind is only a placeholder.
        if (!File.Exists(path)) return (LibraryModelKind.Chat, null, "The file does not exist.");
        var name = System.IO.Path.GetFileName(path);
        // Checked by name before reading contents, since projectors are GGUF files too.
        if (IsProjector(path))
            return (LibraryModelKind.Chat, null, "This is a projector (mmproj) file. Add the model it belongs to; its projector is found beside it.");
        if (name.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase))
        {
            // A file shorter than four bytes fails the check as well.
            var magic = new byte[4];
            using (var file = File.OpenRead(path))
                if (file.Read(magic) < 4 || magic is not [(byte)'G', (byte)'G', (byte)'U', (byte)'F'])
                    return (LibraryModelKind.Chat, null, "This file is not a GGUF model (it may be damaged or not fully downloaded).");
            var folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!;
            // The first mmproj*.gguf in the same folder, alphabetically; any projector there makes
            // every GGUF beside it a vision model.
            var mmproj = Directory.EnumerateFiles(folder, "mmproj*.gguf").Order(StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            return (mmproj is null ? LibraryModelKind.Chat : LibraryModelKind.Vision, mmproj, null);
        }
        // ggml-*.bin files are taken by name, without reading their contents.
        if (name.StartsWith("ggml-", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
            return (LibraryModelKind.Chat, null, null);
        return (LibraryModelKind.Chat, null, "Only .gguf and ggml-*.bin model files can be added.");
    }

    private static bool IsProjector(string path) =>
        System.IO.Path.GetFileName(path).StartsWith("mmproj", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compares full paths case-insensitively.
    /// </summary>
    private static bool Same(string a, string b) =>
        string.Equals(System.IO.Path.GetFullPath(a), System.IO.Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    private List<LibraryModel> ReadIndex() => ReadEntries()
        .Select(e => new LibraryModel { Name = e.Name, Path = e.Path, ProjectorPath = e.Projector, Kind = e.Kind, UserAdded = true })
        .ToList();

    private List<Entry> ReadEntries()
    {
        try
        {
            // A missing file or a JSON null gives an empty list.
            return File.Exists(IndexPath) ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(IndexPath), Json) ?? [] : [];
        }
        catch (JsonException error)
        {
            // An unreadable index reads as empty, so the next Add or Remove overwrites it with
            // only the entries left.
            Log.Warn("The model library's index could not be read", error);
            return [];
        }
    }

    private void WriteEntries(List<Entry> entries)
    {
        Directory.CreateDirectory(root);
        File.WriteAllText(IndexPath, JsonSerializer.Serialize(entries, Json));
    }

    private sealed record Entry(string Name, string Path, string? Projector, LibraryModelKind Kind, string? SourceUrl);
}
