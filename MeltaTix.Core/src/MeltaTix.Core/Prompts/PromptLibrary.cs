using System.Reflection;
using System.Text.Json;
using MeltaTix.Core.Jobs;

namespace MeltaTix.Core.Prompts;

/// <summary>A style image prompts are written in.</summary>
public sealed record PromptStyle(string Id, string Name, string Instructions)
{
    public override string ToString() => Name;
}

/// <summary>
/// The prompts sent to the vision model and the image prompt styles: the built-in file shipped
/// with MeltaTix, then each prompts file in the user's folder. A user file may replace any of the
/// four prompts and add styles (a style with a known id replaces it).
/// </summary>
/// <remarks>
/// A prompts file: <c>{ "prompts": { "extract", "describe", "imagePrompt", "imagePromptArabic" },
/// "styles": [ { "id", "name", "instructions" } ] }</c>, every part optional but not all.
/// </remarks>
public sealed class PromptLibrary
{
    /// <summary>
    /// Maps the JSON keys under "prompts" to actions. A key that is not in this table is ignored
    /// when parsing.
    /// </summary>
    private static readonly (string Key, SnapAction Action)[] Keys =
    [
        ("extract", SnapAction.ExtractText),
        ("describe", SnapAction.DescribeImage),
        ("imagePrompt", SnapAction.AskPrompt),
        ("imagePromptArabic", SnapAction.AskPromptArabic),
    ];

    private readonly Dictionary<SnapAction, string> _prompts;

    private PromptLibrary(Dictionary<SnapAction, string> prompts, List<PromptStyle> styles, List<string> sources, List<string> errors)
    {
        _prompts = prompts;
        Styles = styles;
        Sources = sources;
        Errors = errors;
    }

    /// <summary>The built-in prompts file, as shipped.</summary>
    public static string BuiltInJson { get; } = ReadBuiltIn();

    /// <summary>
    /// This must stay below BuiltInJson. Static initialisers run in text order, and swapping the
    /// two would hand Parse a null string.
    /// </summary>
    public static PromptLibrary BuiltIn { get; } = Parse(BuiltInJson, "built-in");

    public IReadOnlyList<PromptStyle> Styles { get; }

    /// <summary>The files the library was read from, the built-in one first.</summary>
    public IReadOnlyList<string> Sources { get; }

    /// <summary>The files that were skipped, with the reason.</summary>
    public IReadOnlyList<string> Errors { get; }

    /// <summary>The style with this id, or null.</summary>
    public PromptStyle? Style(string id) => Styles.FirstOrDefault(s => s.Id == id);

    /// <summary>The prompt for an action that asks the model. Reading aloud asks what extracting
    /// text asks.</summary>
    public string Prompt(SnapAction action) =>
        _prompts.TryGetValue(action == SnapAction.ReadText ? SnapAction.ExtractText : action, out var prompt)
            ? prompt
            : throw new ArgumentOutOfRangeException(nameof(action), action, "This action sends no prompt.");

    /// <summary>The built-in prompts with every usable prompts file in <paramref name="folder"/> on top.</summary>
    public static PromptLibrary Create(string folder)
    {
        // A copy, so user files never change BuiltIn's own prompts.
        var prompts = new Dictionary<SnapAction, string>(BuiltIn._prompts);
        var styles = BuiltIn.Styles.ToList();
        var sources = BuiltIn.Sources.ToList();
        var errors = new List<string>();
        // A missing folder just means there are no user files.
        var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : [];
        // Files apply in case-insensitive name order, so a later file overrides an earlier one:
        // "b.json" wins over "A.json".
        foreach (var file in files.Order(StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(file);
            try
            {
                // The whole file is parsed before anything is merged, so a rejected file leaves no
                // partial prompts or styles behind.
                var user = Parse(File.ReadAllText(file), name);
                foreach (var (action, prompt) in user._prompts) prompts[action] = prompt;
                foreach (var style in user.Styles)
                {
                    // Replacing a style moves it to the end of the list. Within one file, a
                    // repeated id keeps the last entry.
                    styles.RemoveAll(s => s.Id == style.Id);
                    styles.Add(style);
                }
                sources.Add(name);
            }
            catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // Only read and format failures are recorded here; any other exception still
                // escapes Create.
                errors.Add($"{name}: {error.Message}");
            }
        }
        return new PromptLibrary(prompts, styles, sources, errors);
    }

    /// <summary>One prompts file. Throws <see cref="InvalidDataException"/> for a file that can't be used.</summary>
    public static PromptLibrary Parse(string json, string name)
    {
        var prompts = new Dictionary<SnapAction, string>();
        var styles = new List<PromptStyle>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("The file is not a JSON object.");
            if (root.TryGetProperty("prompts", out var section))
            {
                if (section.ValueKind != JsonValueKind.Object) throw new InvalidDataException("\"prompts\" must be an object.");
                // Keys missing from "prompts" are left out rather than blanked, so the earlier
                // prompt stays in place when merged.
                foreach (var (key, action) in Keys)
                    if (section.TryGetProperty(key, out var text))
                        prompts[action] = Text(text, $"prompts.{key}");
            }
            if (root.TryGetProperty("styles", out var list))
            {
                if (list.ValueKind != JsonValueKind.Array) throw new InvalidDataException("\"styles\" must be a list.");
                foreach (var style in list.EnumerateArray())
                {
                    // A single bad style rejects the whole file, not just that entry.
                    if (style.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Each style must be an object.");
                    styles.Add(new PromptStyle(
                        Text(Field(style, "id"), "style id"),
                        Text(Field(style, "name"), "style name"),
                        Text(Field(style, "instructions"), "style instructions")));
                }
            }
        }
        catch (JsonException error)
        {
            // Broken JSON, including an empty file, surfaces as InvalidDataException, so the
            // filter in Create catches it.
            throw new InvalidDataException("The file is not valid JSON: " + error.Message, error);
        }
        // A file with only unknown keys, or with empty "prompts" and "styles", counts as unusable.
        if (prompts.Count == 0 && styles.Count == 0) throw new InvalidDataException("The file has no prompts and no styles.");
        return new PromptLibrary(prompts, styles, [name], []);
    }

    /// <summary>
    /// Needs a JSON string with at least one non-whitespace character. The text is kept untrimmed.
    /// </summary>
    private static string Text(JsonElement value, string what) =>
        value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text && text.Trim().Length > 0
            ? text
            : throw new InvalidDataException($"The {what} must be a text that isn't empty.");

    /// <summary>
    /// A missing field gives an Undefined element, which Text rejects with that field's own
    /// message.
    /// </summary>
    private static JsonElement Field(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) ? value : default;

    private static string ReadBuiltIn()
    {
        // The name follows the namespace and folder of prompts.json, so that file must be built as
        // an embedded resource there.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MeltaTix.Core.Prompts.prompts.json")
            ?? throw new InvalidOperationException("The built-in prompts file is missing from the build.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
