/*
 * Checks what the app keeps on disk. That covers settings round-trips and the fallback to
 * defaults, hotkey validity, and the history store with its separate image files. It also covers
 * the prompt library, which layers user JSON files over a built-in set. Each disk test works
 * inside its own TempFolder, so loads read only what the same test wrote.
 */
using MeltaTix.Core.History;
using MeltaTix.Core.Jobs;
using MeltaTix.Core.Prompts;
using MeltaTix.Core.Settings;

namespace MeltaTix.Tests;

public class StoreTests
{
    [Fact]
    public void SettingsAreSavedAndLoadedBack()
    {
        using var temp = new TempFolder();
        var paths = temp.Paths;
        paths.EnsureCreated();
        // Load on a fresh folder gives defaults, which the test then changes in four sections
        // before saving.
        var settings = AppSettings.Load(paths);
        settings.General.Hotkey = new HotkeyBinding(HotkeyModifiers.Ctrl | HotkeyModifiers.Shift, 'S');
        settings.Vision.OnlineModel = "p::m";
        settings.Vision.TextEngine = TextEngine.WindowsOcr;
        settings.Speech.NaturalGerman = "de_DE-kerstin-low";
        settings.Recording.FrameRate = 60;
        settings.Save(paths);

        var loaded = AppSettings.Load(paths);

        // The hotkey comes back as its modifiers, then the key, joined with plus signs.
        Assert.Equal("Ctrl + Shift + S", loaded.General.Hotkey.ToString());
        // With an online model reference and a text engine set, Vision reports ready; the defaults
        // in the next test do not.
        Assert.True(loaded.Vision.IsReady);
        Assert.Equal(TextEngine.WindowsOcr, loaded.Vision.TextEngine);
        // NaturalVoiceFor returns the chosen German voice, and English, which was never set, falls
        // back to a default voice.
        Assert.Equal("de_DE-kerstin-low", loaded.Speech.NaturalVoiceFor("de"));
        Assert.Equal("en_US-lessac-medium", loaded.Speech.NaturalVoiceFor("en"));
        Assert.Equal(60, loaded.Recording.FrameRate);
    }

    [Fact]
    public void ABrokenSettingsFileGivesTheDefaults()
    {
        using var temp = new TempFolder();
        var paths = temp.Paths;
        paths.EnsureCreated();
        // A settings.json that does not parse makes Load return defaults instead of throwing.
        File.WriteAllText(Path.Combine(paths.Root, "settings.json"), "{ not json");

        var settings = AppSettings.Load(paths);

        Assert.Equal(HotkeyBinding.Default, settings.General.Hotkey);
        Assert.Equal("Print Screen", settings.General.Hotkey.ToString());
        Assert.False(settings.Vision.IsReady);
    }

    [Fact]
    public void HotkeysAloneMustBeKeysThatWorkAlone()
    {
        Assert.True(HotkeyBinding.Default.IsValid);
        // Without modifiers, only keys that work alone are valid, such as the default and
        // virtual-key 0x7C. A plain letter needs a modifier such as Alt.
        Assert.True(new HotkeyBinding(HotkeyModifiers.None, 0x7C).IsValid); // F13
        Assert.False(new HotkeyBinding(HotkeyModifiers.None, 'S').IsValid);
        Assert.True(new HotkeyBinding(HotkeyModifiers.Alt, 'S').IsValid);
        // ToString shows 0x74 by its key name, after the Win modifier.
        Assert.Equal("Win + F5", new HotkeyBinding(HotkeyModifiers.Win, 0x74).ToString());
    }

    [Fact]
    public void HistorySurvivesAReload()
    {
        using var temp = new TempFolder();
        // Changed is counted on this first store only.
        var store = new HistoryStore(temp.Paths);
        var changes = 0;
        store.Changed += () => changes++;
        var older = new HistoryEntry { Text = "older", Timestamp = new DateTime(2026, 1, 1) };
        var newer = new HistoryEntry { Text = "newer", Timestamp = new DateTime(2026, 2, 1) };
        // The older entry is saved with image bytes and the newer one with none.
        store.Add(older, [1, 2, 3]);
        store.Add(newer, null);

        // A second store over the same folder reads what the first one wrote, listing the newest
        // timestamp first.
        var reloaded = new HistoryStore(temp.Paths);

        Assert.Equal(["newer", "older"], reloaded.Snapshot().Select(e => e.Text));
        var image = reloaded.ImagePath(reloaded.Snapshot()[1]);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(image!));
        // An entry saved without an image has no image path.
        Assert.Null(reloaded.ImagePath(reloaded.Snapshot()[0]));

        // Removing an entry through the reloaded store deletes its image file as well.
        reloaded.Remove(older.Id);
        Assert.False(File.Exists(image));
        Assert.Equal(["newer"], new HistoryStore(temp.Paths).Snapshot().Select(e => e.Text));

        store.Clear();
        Assert.Empty(new HistoryStore(temp.Paths).Snapshot());
        // Three changes: the two Adds and the Clear on store. The Remove went through reloaded,
        // whose event has no handler attached.
        Assert.Equal(3, changes);
    }

    [Fact]
    public void PromptLibraryLayersUserFilesOverTheBuiltIn()
    {
        using var temp = new TempFolder();
        var folder = temp.Paths.PromptsDir;
        Directory.CreateDirectory(folder);
        // The user file overrides the describe prompt, replaces the built-in photo style and adds
        // an anime style.
        File.WriteAllText(Path.Combine(folder, "mine.json"), """
            { "prompts": { "describe": "Describe it in one line." },
              "styles": [ { "id": "photo", "name": "My photo", "instructions": "Film grain." },
                          { "id": "anime", "name": "Anime", "instructions": "Cel shading." } ] }
            """);
        // A style without a name makes this whole file fail to load.
        File.WriteAllText(Path.Combine(folder, "broken.json"), """{ "styles": [ { "id": "x" } ] }""");

        var library = PromptLibrary.Create(folder);

        // Sources list the built-in set and each file that loaded. The broken file appears only in
        // Errors, prefixed with its file name.
        Assert.Equal(["built-in", "mine.json"], library.Sources);
        Assert.StartsWith("broken.json: The style name", Assert.Single(library.Errors));
        Assert.Equal("Describe it in one line.", library.Prompt(SnapAction.DescribeImage));
        // ReadText has no prompt of its own here and gets the built-in ExtractText prompt.
        Assert.Equal(PromptLibrary.BuiltIn.Prompt(SnapAction.ExtractText), library.Prompt(SnapAction.ReadText));
        Assert.Equal("Film grain.", library.Style("photo")!.Instructions);
        Assert.Equal("Anime", library.Style("anime")!.ToString());
        // Only anime is new, so photo replaced the built-in style with the same id rather than
        // being added next to it.
        Assert.Equal(PromptLibrary.BuiltIn.Styles.Count + 1, library.Styles.Count);
        Assert.Null(library.Style("unknown"));
        // The raw built-in JSON text is exposed, and it includes the imagePromptArabic key.
        Assert.Contains("\"imagePromptArabic\"", PromptLibrary.BuiltInJson);
    }

    [Fact]
    public void ParseRefusesFilesThatCantBeUsed()
    {
        // Parse refuses text that is not JSON, a root that is not an object, an empty object and a
        // blank prompt, each with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => PromptLibrary.Parse("not json", "a.json"));
        Assert.Throws<InvalidDataException>(() => PromptLibrary.Parse("[]", "a.json"));
        Assert.Throws<InvalidDataException>(() => PromptLibrary.Parse("{}", "a.json"));
        Assert.Throws<InvalidDataException>(() => PromptLibrary.Parse("""{ "prompts": { "extract": " " } }""", "a.json"));
        // Asking for the prompt of SnapAction.None is an argument error rather than an empty
        // prompt.
        Assert.Throws<ArgumentOutOfRangeException>(() => PromptLibrary.BuiltIn.Prompt(SnapAction.None));
    }
}
