namespace MeltaTix.Core;

using System.Text.RegularExpressions;

/// <summary>
/// Heuristic language detection without any external model.
/// Detects German vs English with simple stopword + umlaut rules.
/// </summary>
public static partial class LanguageDetector
{
    /// <summary>
    /// Detects the predominant language of <paramref name="text"/>.
    /// Returns lowercase ISO-639-1 code: "de", "en", or <c>null</c> if ambiguous/empty.
    /// </summary>
    public static string? Detect(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Any umlaut or ß adds a flat 3, which clears the 2-hit floor on its own: one "für" with
        // no English stopwords gives "de". Only the ß check is case-sensitive.
        var deHits = GermanStopwords().Matches(text).Count
                   + (text.Contains('ä', StringComparison.OrdinalIgnoreCase) || text.Contains('ö', StringComparison.OrdinalIgnoreCase)
                      || text.Contains('ü', StringComparison.OrdinalIgnoreCase) || text.Contains('ß') ? 3 : 0);
        var enHits = EnglishStopwords().Matches(text).Count;

        // Require 2 hits & a meaningful winner margin to avoid false-positive on short/mixed inputs.
        if (Math.Max(deHits, enHits) < 2)    return null;
        // Needs a 1.5× margin. For example, 3 German hits to 2 English is 3 ≥ 3.0, so "de"; 3 to 3
        // falls through to null.
        if (deHits >= enHits * 1.5)          return "de";
        if (enHits >= deHits * 1.5)          return "en";
        return null;
    }

    /// <summary>
    /// The letter lookarounds make these whole-word matches, so "die" inside "diese" does not
    /// count. A digit next to the word does not block it.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}])(?:der|die|das|und|ist|nicht|ich|sie|mit|für|auf|bitte|sehr|ein|eine)(?![\p{L}])", RegexOptions.IgnoreCase)]
    private static partial Regex GermanStopwords();

    [GeneratedRegex(@"(?<![\p{L}])(?:the|and|is|not|you|with|for|on|please|this|that|are|of)(?![\p{L}])", RegexOptions.IgnoreCase)]
    private static partial Regex EnglishStopwords();
}
