namespace MeltaTix.Core.Text;

/// <summary>Small text helpers shared by the result card, the overlay and speech.</summary>
public static class TextTools
{
    /// <summary>"ar" when most letters are Arabic script, else what <see cref="LanguageDetector"/>
    /// says, else "en".</summary>
    public static string GuessLanguage(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "en";
        int letters = 0, arabic = 0;
        foreach (var c in text)
        {
            if (!char.IsLetter(c)) continue;
            letters++;
            // Counts letters in the Arabic script blocks.
            if (c is >= '\u0600' and <= '\u06FF' or >= '\u0750' and <= '\u077F' or >= '\uFB50' and <= '\uFEFF') arabic++;
        }
        // More than half the letters must be Arabic: 5 of 10 is not enough and goes to the
        // detector.
        if (letters > 0 && arabic * 2 > letters) return "ar";
        return LanguageDetector.Detect(text) ?? "en";
    }
}
