using MeltaTix.App.Services;
using MeltaTix.Core.Settings;
using MeltaTix.Core.Text;
using NAudio.Wave;
using Rigel.Shared;
using Windows.Media.SpeechSynthesis;

namespace MeltaTix.Engines;

/// <summary>
/// Reads text aloud: with the cloud voice when one is chosen and its key saved; otherwise each
/// language run with its natural (Piper) voice when that is on and installed, else with the Windows
/// voice chosen for the language, or the first one installed.
/// </summary>
internal sealed class SpeechService(SpeechSettings settings) : IDisposable
{
    private static readonly Dictionary<string, string> LanguageNames = new() { ["ar"] = "Arabic", ["de"] = "German", ["en"] = "English" };
    private readonly CloudSpeaker _cloud = new();
    private CancellationTokenSource? _cts;

    /// <summary>Unseals the saved cloud key (the App hands in Windows' data protection).</summary>
    public static Func<string, string> Unprotect { get; set; } = text => text;

    public bool IsSpeaking { get; private set; }

    /// <summary>Raised when speaking starts or ends, on any thread.</summary>
    public event Action<bool>? SpeakingChanged;

    /// <summary>The installed Windows voices of a language ("ar", "en", "de").</summary>
    public static IReadOnlyList<VoiceInformation> VoicesFor(string language) =>
        SpeechSynthesizer.AllVoices.Where(v => v.Language.StartsWith(language, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>Speaks the text, in <paramref name="language"/> or in its own language runs. Returns a
    /// warning for the user (a language with no voice, a cloud failure), or null.</summary>
    public async Task<string?> SpeakAsync(string text, string? language = null)
    {
        // Any speech already running, cloud or local, is cancelled before the new text starts.
        Stop();
        if (string.IsNullOrWhiteSpace(text)) return null;
        var cts = new CancellationTokenSource();
        // _cts marks the current call. A later call replaces it, and the finally below uses that
        // to tell the calls apart.
        _cts = cts;

        // The cloud path returns before the language runs, so per-language voices and the
        // missing-voice warning never apply to it. It gets no token; Stop halts it through
        // _cloud.Stop.
        if (settings.Cloud.Length > 0 && settings.CloudKey.Length > 0)
        {
            try
            {
                await _cloud.SpeakAsync(settings, Unprotect(settings.CloudKey), text, SetSpeaking);
                return null;
            }
            catch (Exception error) when (error is HttpRequestException or IOException or InvalidOperationException or TaskCanceledException)
            {
                Log.Warn("The cloud voice failed", error);
                return "The cloud voice failed: " + error.Message;
            }
        }

        // A given language skips splitting, and the whole text is one run.
        var runs = language is null ? LanguageRuns.Split(text) : [(language, text)];
        var missing = new List<string>();
        SetSpeaking(true);
        try
        {
            foreach (var (lang, part) in runs)
            {
                // Checked between runs, so Stop ends the loop before the next run starts.
                cts.Token.ThrowIfCancellationRequested();
                if (settings.Natural && NaturalSpeaker.EngineInstalled &&
                    NaturalVoice.Find(settings.NaturalVoiceFor(lang)) is { } natural && NaturalSpeaker.IsInstalled(natural))
                {
                    await NaturalSpeaker.SpeakAsync(part, natural, settings.Rate, cts.Token);
                    continue;
                }
                var voice = WindowsVoice(lang);
                if (voice is null)
                {
                    // A language with no Windows voice is skipped, and the other runs are still
                    // read. An unknown code is named as the code itself.
                    missing.Add(LanguageNames.GetValueOrDefault(lang, lang));
                    continue;
                }
                await SpeakWindowsAsync(part, voice, cts.Token);
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            Log.Warn("Reading aloud failed", error);
            return "Reading aloud failed: " + error.Message;
        }
        finally
        {
            // A call cancelled by a newer SpeakAsync leaves the speaking flag to that newer call.
            if (ReferenceEquals(_cts, cts)) SetSpeaking(false);
        }
        return missing.Count == 0
            ? null
            : $"No {string.Join(" or ", missing.Distinct())} voice is installed, so that part was not read. Add one in Windows Settings → Time & language → Speech, or download a natural voice on the Voices page.";
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        _cloud.Stop();
        SetSpeaking(false);
    }

    public void Dispose()
    {
        Stop();
        _cloud.Dispose();
    }

    /// <summary>The voice chosen for the language, else the first installed one; null when there is none.</summary>
    private VoiceInformation? WindowsVoice(string language)
    {
        // Every language other than "ar" and "de" uses the English voice setting.
        var chosen = language switch { "ar" => settings.ArabicVoice, "de" => settings.GermanVoice, _ => settings.EnglishVoice };
        var voices = VoicesFor(language);
        // A chosen voice that is no longer installed falls back to the first installed voice of
        // that language.
        return voices.FirstOrDefault(v => v.Id == chosen) ?? voices.FirstOrDefault();
    }

    private async Task SpeakWindowsAsync(string text, VoiceInformation voice, CancellationToken ct)
    {
        using var synthesizer = new SpeechSynthesizer { Voice = voice };
        // The Windows rate is held to 0.5–6.0; for example, a rate of 10 speaks at 6.0. The
        // natural voice gets the rate unclamped.
        synthesizer.Options.SpeakingRate = Math.Clamp(settings.Rate, 0.5, 6.0);
        using var speech = await synthesizer.SynthesizeTextToStreamAsync(text).AsTask(ct);
        // Buffered in memory and rewound, so the WAV reader parses the header from the start.
        var wav = new MemoryStream();
        await speech.AsStreamForRead().CopyToAsync(wav, ct);
        wav.Position = 0;
        using var reader = new WaveFileReader(wav);
        await NaturalSpeaker.PlayAsync(reader, ct);
    }

    private void SetSpeaking(bool speaking)
    {
        // Stop and the finally can both set false. Only a real change raises the event.
        if (IsSpeaking == speaking) return;
        IsSpeaking = speaking;
        SpeakingChanged?.Invoke(speaking);
    }
}
