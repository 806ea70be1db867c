namespace MeltaTix.Core.Text;

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// A cloud voice: the voice id, its display name and a description.
/// </summary>
public sealed record CloudVoice(string Id, string Name, string Description);

/// <summary>
/// Cloud speech: request builders for ElevenLabs and OpenAI, voice and model lists,
/// and sentence chunking.
/// </summary>
public static class CloudVoices
{
    /// <summary>The PCM sample rate of both APIs.</summary>
    public const int SampleRate = 24000;

    public const string ElevenLabsUrl = "https://api.elevenlabs.io/v1";

    /// <summary>The ElevenLabs voice used when no voice id is set.</summary>
    public const string DefaultElevenLabsVoice = "JBFqnCBsd6RMkjVDRZzb";

    /// <summary>The models offered by the ElevenLabs selector: id and description.</summary>
    public static IReadOnlyList<(string Id, string Name)> ElevenLabsModels { get; } =
    [
        ("eleven_multilingual_v2", "Multilingual v2 — most natural, Arabic and German"),
        ("eleven_v3", "v3 — most expressive (emotions, pauses)"),
        ("eleven_flash_v2_5", "Flash v2.5 — fastest and half the price"),
    ];

    /// <summary>The models offered by the OpenAI selector: id and description.</summary>
    public static IReadOnlyList<(string Id, string Name)> OpenAiModels { get; } =
    [
        ("gpt-4o-mini-tts", "gpt-4o-mini-tts — natural, follows a speaking style"),
        ("tts-1-hd", "tts-1-hd — high quality"),
        ("tts-1", "tts-1 — fast"),
    ];

    /// <summary>The voices offered by the preset pickers.</summary>
    public static IReadOnlyList<CloudVoice> OpenAiVoices { get; } =
    [
        new CloudVoice("alloy", "Alloy", "neutral"),
        new CloudVoice("ash", "Ash", "male, clear"),
        new CloudVoice("ballad", "Ballad", "male, warm"),
        new CloudVoice("coral", "Coral", "female, warm"),
        new CloudVoice("echo", "Echo", "male"),
        new CloudVoice("fable", "Fable", "narrator"),
        new CloudVoice("nova", "Nova", "female, bright"),
        new CloudVoice("onyx", "Onyx", "male, deep"),
        new CloudVoice("sage", "Sage", "female, calm"),
        new CloudVoice("shimmer", "Shimmer", "female, soft"),
        new CloudVoice("verse", "Verse", "male, expressive"),
    ];

    /// <summary>An ElevenLabs streaming request: the stream URL (querystring included) and JSON body.
    /// Empty voice id or model fall back to the defaults.</summary>
    public static (string Url, JsonObject Body) ElevenLabsRequest(
        string voiceId,
        string model,
        string text,
        double rate)
    {
        // Empty means unset; the parameters are not nullable, so only Length is checked.
        string voice = voiceId.Length > 0 ? voiceId : DefaultElevenLabsVoice;
        // Speed is clamped to 0.7–1.2 and rounded to two places: a rate of 1.5 is sent as 1.2, and
        // 0.8333 as 0.83.
        JsonObject body = new()
        {
            ["text"] = text,
            ["model_id"] = model.Length > 0 ? model : ElevenLabsModels[0].Item1,
            ["voice_settings"] = new JsonObject
            {
                ["stability"] = 0.45,
                ["similarity_boost"] = 0.8,
                ["speed"] = Math.Round(Math.Clamp(rate, 0.7, 1.2), 2),
            },
        };
        // The voice id is escaped because it becomes a path segment; output_format asks for raw
        // PCM at the same 24000 Hz as SampleRate.
        string url = ElevenLabsUrl + "/text-to-speech/" + Uri.EscapeDataString(voice) + "/stream?output_format=pcm_24000";
        return (url, body);
    }

    /// <summary>An OpenAI PCM speech request against the given base URL. Empty model or voice fall
    /// back to the defaults.</summary>
    public static (string Url, JsonObject Body) OpenAiRequest(
        string baseUrl,
        string voice,
        string model,
        string style,
        string text,
        double rate)
    {
        string mdl = model.Length > 0 ? model : OpenAiModels[0].Item1;
        // OpenAI takes a wider speed range, 0.25–4.0, so a rate of 5 is sent as 4.0.
        JsonObject body = new()
        {
            ["model"] = mdl,
            ["voice"] = voice.Length > 0 ? voice : "coral",
            ["input"] = text,
            ["response_format"] = "pcm",
            ["speed"] = Math.Round(Math.Clamp(rate, 0.25, 4.0), 2),
        };
        // "instructions" is sent only to gpt models
        if (style.Trim().Length > 0 && (model.Length == 0 || model.Contains("gpt", StringComparison.OrdinalIgnoreCase)))
        {
            // An empty model counts as gpt because it falls back to OpenAiModels[0]; a style of
            // only spaces is never sent.
            body["instructions"] = style.Trim();
        }

        return (baseUrl.TrimEnd('/') + "/audio/speech", body);
    }

    /// <summary>Voices from an ElevenLabs /v1/voices response, labels as the description.</summary>
    public static IReadOnlyList<CloudVoice> ParseElevenLabsVoices(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        List<CloudVoice> voices = [];
        // A response without "voices" gives an empty list; text that is not JSON throws from
        // Parse.
        if (!doc.RootElement.TryGetProperty("voices", out JsonElement array))
        {
            return voices;
        }

        foreach (JsonElement v in array.EnumerateArray())
        {
            // A missing or null voice_id becomes empty and the voice is skipped below; a missing
            // name falls back to the id.
            string id = v.TryGetProperty("voice_id", out JsonElement idEl) ? idEl.GetString() ?? string.Empty : string.Empty;
            string name = v.TryGetProperty("name", out JsonElement nameEl) ? nameEl.GetString() ?? id : id;
            // Only string label values are joined, in JSON order:
            // {"accent":"british","gender":"male"} gives "british, male". Labels that are not an
            // object give no description.
            string desc = v.TryGetProperty("labels", out JsonElement labels) && labels.ValueKind == JsonValueKind.Object
                ? string.Join(", ", labels.EnumerateObject()
                    .Select(p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : null)
                    .Where(s => !string.IsNullOrEmpty(s)))
                : string.Empty;
            if (id.Length > 0)
            {
                voices.Add(new CloudVoice(id, name, desc));
            }
        }

        return voices;
    }

    /// <summary>Chunks for the API length limit, cutting at sentence ends so every part still
    /// sounds natural.</summary>
    public static List<string> Parts(string text, int max = 2500)
    {
        List<string> parts = [];
        StringBuilder current = new();
        foreach (string sentence in Sentences(text))
        {
            // Flush before a sentence that would push the chunk over max; the Length check keeps
            // an empty chunk from being emitted.
            if (current.Length > 0 && current.Length + sentence.Length > max)
            {
                parts.Add(current.ToString().Trim());
                current.Clear();
            }

            // A sentence longer than max is cut at fixed offsets, even mid-word: 6000 characters
            // at max 2500 give 2500, 2500 and 1000. The current chunk was flushed just above, so
            // order is kept.
            if (sentence.Length > max)
            {
                for (int i = 0; i < sentence.Length; i += max)
                {
                    parts.Add(sentence.Substring(i, Math.Min(max, sentence.Length - i)).Trim());
                }
            }
            else
            {
                current.Append(sentence);
            }
        }

        // Empty or whitespace-only text gives no parts.
        if (current.ToString().Trim().Length > 0)
        {
            parts.Add(current.ToString().Trim());
        }

        return parts;
    }

    /// <summary>Sentences, keeping the trailing spaces so joined parts read identically, terminated by
    /// ! . ? Arabic ?, or a line break.</summary>
    private static IEnumerable<string> Sentences(string text)
    {
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // A terminator ends a sentence only when whitespace or the end of text follows, so
            // "3.14" stays whole; this applies to the line break too.
            if (c == '\n' || c == '!' || c == '.' || c == '?' || c == '؟')
            {
                if (i + 1 == text.Length || char.IsWhiteSpace(text[i + 1]))
                {
                    // The whitespace after the terminator starts the next sentence, so all
                    // sentences joined give back the text.
                    yield return text.Substring(start, i + 1 - start);
                    start = i + 1;
                }
            }
        }

        // Text after the last terminator is yielded as a final sentence.
        if (start < text.Length)
        {
            yield return text.Substring(start);
        }
    }
}
