using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace MeltaTix.App.Services;

/// <summary>
/// Windows's own offline OCR — uses the languages installed with Windows.
/// Arabic is recognised when that language pack is present.
/// </summary>
internal static class WindowsOcr
{
    /// <summary>Languages installed with Windows for OCR.</summary>
    public static IReadOnlyList<string> InstalledLanguages =>
        OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag).ToList();

    /// <summary>Whether Windows has its Arabic OCR support installed.</summary>
    public static bool HasArabic =>
        OcrEngine.AvailableRecognizerLanguages
            .Any(l => l.LanguageTag.StartsWith("ar", StringComparison.OrdinalIgnoreCase));

    public static uint MaxImageDimension => OcrEngine.MaxImageDimension;

    /// <summary>
    /// Reads the text in a picture. Returns an empty string when none is found.
    /// </summary>
    public static async Task<string> RecognizeAsync(byte[] png)
    {
        var engines = Engines();
        // With no engine there is nothing to compare, so fail with guidance rather than return
        // empty text.
        if (engines.Count == 0)
            throw new InvalidOperationException(
                "Windows OCR has no language installed. Add a language in Windows Settings → Time & language, or use an AI model.");

        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(png.AsBuffer());
        // Writing leaves the position at the end, and the decoder must read from the start.
        stream.Seek(0);

        var decoder = await BitmapDecoder.CreateAsync(stream);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

        // Run every engine and keep the result that scores best.
        var best = string.Empty;
        // Starting below zero keeps the first engine's text even when it scores 0.
        var bestScore = -1;
        foreach (var (engine, arabic) in engines)
        {
            var result = await engine.RecognizeAsync(bitmap);
            var text = string.Join("\n", result.Lines.Select(l => l.Text)).Trim();
            // Counts characters of that engine's script plus digits. For example, "abc 12" from a
            // non-Arabic engine scores 3 + 2 = 5.
            var score = Score(text, arabic);
            // Strictly greater, so a tie keeps the earlier engine, which is the Arabic one when
            // present.
            if (score > bestScore) { best = text; bestScore = score; }
        }

        return best;
    }

    /// <summary>
    /// The engines to run, in order: the Arabic one when installed, then a
    /// non-Arabic one — the user profile's, or else the first other language.
    /// </summary>
    private static List<(OcrEngine engine, bool arabic)> Engines()
    {
        var found = new List<(OcrEngine, bool)>();
        var arabic = OcrEngine.AvailableRecognizerLanguages.FirstOrDefault(
            l => l.LanguageTag.StartsWith("ar", StringComparison.OrdinalIgnoreCase));

        if (arabic is not null)
        {
            var engine = OcrEngine.TryCreateFromLanguage(arabic);
            if (engine is not null) found.Add((engine, true));
        }

        var fromProfile = OcrEngine.TryCreateFromUserProfileLanguages();
        // A profile engine for Arabic would repeat the Arabic engine, so it is dropped in favour
        // of the first non-Arabic language.
        if (fromProfile is not null &&
            !fromProfile.RecognizerLanguage.LanguageTag.StartsWith("ar", StringComparison.OrdinalIgnoreCase))
        {
            found.Add((fromProfile, false));
        }
        else
        {
            // Also reached when no profile engine could be created.
            var western = OcrEngine.AvailableRecognizerLanguages
                .FirstOrDefault(l => !l.LanguageTag.StartsWith("ar", StringComparison.OrdinalIgnoreCase));
            if (western is not null)
            {
                var engine = OcrEngine.TryCreateFromLanguage(western);
                if (engine is not null) found.Add((engine, false));
            }
        }
        return found;
    }

    /// <summary>
    /// How much a result reads as text of the language it was asked for, so
    /// the better of two engines' output is kept — the number of characters
    /// of that script, plus digits.
    /// </summary>
    private static int Score(string text, bool arabic) =>
        text.Count(c => arabic ? c is >= '\u0600' and <= '\u06FF' : char.IsLetter(c) && c < '\u0600')
        + text.Count(char.IsDigit);
}
