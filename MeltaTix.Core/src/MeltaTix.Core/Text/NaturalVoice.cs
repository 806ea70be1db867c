/*
 * Describes Piper voice models and works out where each one's files live. RepoPath rebuilds a
 * folder path from the dash-separated Id, and the URL properties add file extensions to it under a
 * fixed base. Find looks a voice up in the static All list by exact Id.
 */
using System.Collections.Generic;
using System.Linq;

namespace MeltaTix.Core.Text;

/// <summary>A Piper voice model.</summary>
public sealed record NaturalVoice(string Id, string Language, string Name, string Description)
{
    private const string Base = "https://huggingface.co/rhasspy/piper-voices/resolve/v1.0.0/";

    /// <summary>Repo path of the model, e.g. "en/en_US/lessac/medium/en_US-lessac-medium".</summary>
    public string RepoPath
    {
        get
        {
            var p = Id.Split('-');                              // ["en_US","lessac","medium"]
            // Example: "ar_JO-kareem-low" gives "ar/ar_JO/kareem/low/ar_JO-kareem-low", where "ar"
            // is the part before the underscore. An Id with fewer than three dash-separated parts
            // makes the indexing throw.
            return $"{p[0].Split('_')[0]}/{p[0]}/{p[1]}/{p[2]}/{Id}";
        }
    }
    public string ModelUrl => Base + RepoPath + ".onnx";
    /// <summary>
    /// Shares ModelUrl's stem and differs only by the trailing ".json".
    /// </summary>
    public string ConfigUrl => Base + RepoPath + ".onnx.json";
    /// <summary>
    /// The bare Id plus ".onnx", without RepoPath's folders.
    /// </summary>
    public string FileName => Id + ".onnx";

    /// <summary>The voice with the given id, or null.</summary>
    public static NaturalVoice Find(string id) => All.FirstOrDefault(v => v.Id == id);

    /// <summary>
    /// Each Id here is unique, so Find's first match is the only match.
    /// </summary>
    public static IReadOnlyList<NaturalVoice> All { get; } =
    [
        new NaturalVoice("ar_JO-kareem-medium",   "ar", "Kareem",                 "Arabic, male"),
        new NaturalVoice("ar_JO-kareem-low",      "ar", "Kareem (fast)",          "Arabic, male — lighter and a little faster"),
        new NaturalVoice("de_DE-thorsten-medium", "de", "Thorsten",               "German, male — very clear"),
        new NaturalVoice("de_DE-kerstin-low",     "de", "Kerstin",                "German, female"),
        new NaturalVoice("en_US-lessac-medium",   "en", "Lessac",                 "English (US), female"),
        new NaturalVoice("en_US-ryan-medium",     "en", "Ryan",                   "English (US), male"),
        new NaturalVoice("en_GB-alba-medium",     "en", "Alba",                   "English (UK), female"),
    ];
}
