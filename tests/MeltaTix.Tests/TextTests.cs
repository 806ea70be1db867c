/*
 * Checks text handling: splitting mixed Arabic, English and German text into language runs, and
 * guessing a language. It also covers building cloud speech requests and parsing voice lists, and
 * cutting text into parts for speech. The rest covers finding downloadable natural voices and
 * cleaning model output down to a shell command.
 */
using MeltaTix.Core;
using MeltaTix.Core.Text;

namespace MeltaTix.Tests;

public class TextTests
{
    [Fact]
    public void LanguageRunsSplitMixedTextByLanguage()
    {
        // The input runs Arabic, then English, then German after a line break, with a short Ok! at
        // the end.
        var runs = LanguageRuns.Split("مرحبا بكم في البرنامج. This is the English part of it.\nUnd das ist der deutsche Teil, bitte sehr. Ok!");

        Assert.Equal(["ar", "en", "de"], runs.Select(r => r.Lang));
        // The Arabic run ends at its own full stop, and the space before the English is not part
        // of it.
        Assert.Equal("مرحبا بكم في البرنامج.", runs[0].Text);
        Assert.Equal("Und das ist der deutsche Teil, bitte sehr. Ok!", runs[2].Text); // a short fragment keeps the run
    }

    [Fact]
    public void GuessLanguageFallsBackToEnglish()
    {
        // Arabic script decides even with English words mixed in. Text without letters, or empty
        // text, falls back to en.
        Assert.Equal("ar", TextTools.GuessLanguage("النص العربي with a word"));
        Assert.Equal("de", TextTools.GuessLanguage("Das ist nicht für mich"));
        Assert.Equal("en", TextTools.GuessLanguage("12345"));
        Assert.Equal("en", TextTools.GuessLanguage(""));
    }

    [Fact]
    public void LanguageDetectorNeedsAClearWinner()
    {
        // Detect scores each language and returns a code only for a clear winner. A tie, a word
        // that scores nothing, or blank text gives null.
        Assert.Equal("en", LanguageDetector.Detect("this is the one that you want"));
        Assert.Equal("de", LanguageDetector.Detect("Grüße")); // umlauts count three
        Assert.Equal("en", LanguageDetector.Detect("The cat. This one.")); // capitals at a sentence start count too
        Assert.Equal("de", LanguageDetector.Detect("Das Öl"));
        Assert.Null(LanguageDetector.Detect("the und")); // a tie
        Assert.Null(LanguageDetector.Detect("hello"));
        Assert.Null(LanguageDetector.Detect(" "));
    }

    [Fact]
    public void CloudRequestsCarryTextVoiceAndRate()
    {
        // With the first two arguments empty, the request uses a fixed voice id in its URL and the
        // eleven_multilingual_v2 model, and it asks for 24 kHz PCM.
        var (url, body) = CloudVoices.ElevenLabsRequest("", "", "Hallo", 2.0);
        Assert.Equal("https://api.elevenlabs.io/v1/text-to-speech/JBFqnCBsd6RMkjVDRZzb/stream?output_format=pcm_24000", url);
        Assert.Equal("eleven_multilingual_v2", (string?)body["model_id"]);
        // A rate of 2.0 is sent as speed 1.2, so the rate is held to a narrower range.
        Assert.Equal(1.2, (double)body["voice_settings"]!["speed"]!);

        // A base URL ending in a slash is joined to audio/speech without a double slash. Empty
        // voice and model become coral and gpt-4o-mini-tts, and the instructions are trimmed.
        var (openUrl, open) = CloudVoices.OpenAiRequest("http://127.0.0.1:9/v1/", "", "", " calm ", "Hi", 1.0);
        Assert.Equal("http://127.0.0.1:9/v1/audio/speech", openUrl);
        Assert.Equal("coral", (string?)open["voice"]);
        Assert.Equal("gpt-4o-mini-tts", (string?)open["model"]);
        Assert.Equal("calm", (string?)open["instructions"]);
        // With the tts-1 model, the instructions are left out of the body.
        Assert.Null(CloudVoices.OpenAiRequest("u", "v", "tts-1", "calm", "Hi", 1.0).Body["instructions"]);
    }

    [Fact]
    public void ElevenLabsVoicesAreParsedWithTheirLabels()
    {
        // Labels are joined into one description with commas, and a voice without a voice_id is
        // skipped.
        var voices = CloudVoices.ParseElevenLabsVoices("""{"voices":[{"voice_id":"v1","name":"Rachel","labels":{"accent":"american","age":"young"}},{"name":"no id"}]}""");

        Assert.Equal(new CloudVoice("v1", "Rachel", "american, young"), voices.Single());
        Assert.Empty(CloudVoices.ParseElevenLabsVoices("{}"));
    }

    [Fact]
    public void PartsCutAtSentenceEnds()
    {
        // Parts hold at most 20 characters. The first two sentences fill exactly 20, and the 25
        // x's, which have no sentence end, are cut hard at the limit.
        var parts = CloudVoices.Parts("One two. Three four? " + new string('x', 25), 20);

        Assert.Equal(["One two. Three four?", new string('x', 19), new string('x', 6)], parts); // the space went with the cut
    }

    [Fact]
    public void NaturalVoicesKnowTheirFiles()
    {
        // Find looks a voice up by its id, and its model URL is built from the language, region,
        // name and quality parts of that id.
        var voice = NaturalVoice.Find("en_US-lessac-medium")!;

        Assert.Equal("https://huggingface.co/rhasspy/piper-voices/resolve/v1.0.0/en/en_US/lessac/medium/en_US-lessac-medium.onnx", voice.ModelUrl);
        Assert.EndsWith(".onnx.json", voice.ConfigUrl);
        Assert.Equal("en_US-lessac-medium.onnx", voice.FileName);
        // An unknown id gives null, and the catalogue holds at least one voice for each of ar, de
        // and en.
        Assert.Null(NaturalVoice.Find("xx"));
        Assert.All(["ar", "de", "en"], lang => Assert.Contains(NaturalVoice.All, v => v.Language == lang));
    }

    [Fact]
    public void ShellCommandsAreCleaned()
    {
        // Sanitize removes the think block, the code fence with its language tag and the trailing
        // special token, leaving the bare command. Null gives an empty string.
        Assert.Equal("ls -la", ShellCommandSanitizer.Sanitize("<think>hmm</think>```bash\nls -la\n```<|im_end|>"));
        Assert.Equal(string.Empty, ShellCommandSanitizer.Sanitize(null));
        // ExtractFencedShell returns the body of a sh fence that follows other text, and null for
        // a fence in another language such as python.
        Assert.Equal("echo hi", ShellCommandSanitizer.ExtractFencedShell("Run:\n```sh\necho hi\n```"));
        Assert.Null(ShellCommandSanitizer.ExtractFencedShell("```python\nprint()\n```"));
    }
}
