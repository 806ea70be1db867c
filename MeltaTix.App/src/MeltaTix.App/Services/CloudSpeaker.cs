/*
 * Turns text into speech through a cloud service and plays it as it downloads. The text is split
 * into parts, and each part is sent as its own POST request. The returned PCM is streamed into one
 * shared NAudio buffer, so playback runs across parts without a gap. Playback starts once about
 * 400 ms is buffered, or at the end if less than that arrived, and the call returns only after the
 * buffer has drained. Calling Stop, or starting a new SpeakAsync, cancels the current token. Only
 * the call whose token is still current tears down the output.
 */
using System.Text.Json.Nodes;
using NAudio.Wave;
using MeltaTix.Core.Settings;
using MeltaTix.Core.Text;
using Rigel.Shared;

namespace MeltaTix.App.Services;

/// <summary>Neural voices through the cloud. The audio arrives as 24 kHz 16-bit mono PCM and
/// starts playing once enough of it is buffered. Speaking is impossible when the request cannot
/// be made, so the reason is thrown for the caller to show.</summary>
internal sealed class CloudSpeaker : IDisposable
{
    /// <summary>
    /// One client is shared by every instance and by the voice listing.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    /// <summary>
    /// This is the token of the current SpeakAsync call; a finishing call compares against it to
    /// tell whether a newer call has taken over.
    /// </summary>
    private CancellationTokenSource? _cts;
    private WaveOutEvent? _output;

    /// <summary>
    /// This is set true when playback actually starts, not when the request is sent, and is cleared
    /// by StopOutput.
    /// </summary>
    public bool IsSpeaking { get; private set; }

    public async Task SpeakAsync(SpeechSettings settings, string key, string text, Action<bool> changed)
    {
        // Any previous speech is cancelled and its output disposed before the new buffer and
        // output are created.
        Stop();
        var cts = new CancellationTokenSource();
        _cts = cts;

        // The format is 16-bit mono, so one second takes 2 × SampleRate bytes. ReadFully makes
        // reads return silence when the buffer is empty, so the output never stops by itself; the
        // drain loop below decides when speech is over.
        var buffer = new BufferedWaveProvider(new WaveFormat(CloudVoices.SampleRate, 16, 1), TimeSpan.FromMinutes(30))
        {
            DiscardOnBufferOverflow = false,
            ReadFully = true
        };
        var output = new WaveOutEvent { BufferMilliseconds = 100 };
        output.Init(buffer);
        _output = output;
        var started = false;

        try
        {
            // Every part's audio is appended to the same buffer, so later parts queue behind
            // earlier ones.
            foreach (var part in CloudVoices.Parts(text, 2500))
            {
                // Any Cloud value other than "elevenlabs" takes the second request builder, which
                // also uses the base URL and style.
                var (address, body) = settings.Cloud == "elevenlabs"
                    ? CloudVoices.ElevenLabsRequest(settings.CloudVoice, settings.CloudModel, part, settings.Rate)
                    : CloudVoices.OpenAiRequest(settings.CloudBaseUrl, settings.CloudVoice, settings.CloudModel,
                        settings.CloudStyle, part, settings.Rate);

                using var request = new HttpRequestMessage(HttpMethod.Post, address);
                request.Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
                if (settings.Cloud == "elevenlabs")
                    request.Headers.Add("xi-api-key", key);
                else
                    request.Headers.Authorization = new("Bearer", key);

                // ResponseHeadersRead returns as soon as the headers arrive, which lets the body
                // be read and played while it is still downloading.
                using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                    .ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read so its first 200 characters can go into the exception
                    // text; the finally block still runs before the exception leaves.
                    string detail = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                    throw new HttpRequestException(
                        $"{(settings.Cloud == "elevenlabs" ? "ElevenLabs" : "OpenAI")}: {(int)response.StatusCode} {Cut(detail)}");
                }

                await using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                byte[] chunk = new byte[16 * 1024];
                // For example, a read of 16,385 bytes adds 16,384 bytes and holds one; a following
                // read of 100 bytes becomes 101 bytes, adds 100 and holds one again.
                int held = -1; // an odd byte carried to the next read, so every sample stays whole
                int read;
                while ((read = await stream.ReadAsync(chunk, cts.Token).ConfigureAwait(false)) > 0)
                {
                    byte[] samples = chunk.AsSpan(0, read).ToArray();
                    if (held >= 0)
                    {
                        var joined = new byte[1 + samples.Length];
                        joined[0] = (byte)held;
                        samples.CopyTo(joined.AsSpan(1));
                        samples = joined;
                        held = -1;
                    }
                    if (samples.Length % 2 == 1)
                    {
                        held = samples[^1];
                        samples = samples[..^1];
                    }
                    buffer.AddSamples(samples, 0, samples.Length);
                    // At 16-bit mono, 400 ms is 0.8 × SampleRate bytes.
                    if (!started && buffer.BufferedDuration > TimeSpan.FromMilliseconds(400))
                    {
                        started = true;
                        IsSpeaking = true;
                        output.Play();
                        changed(true);
                    }
                }
            }

            // Audio shorter than the 400 ms threshold never started in the loop, so it is started
            // here.
            if (!started && buffer.BufferedBytes > 0)
            {
                started = true;
                IsSpeaking = true;
                output.Play();
                changed(true);
            }
            // This waits until the buffer has drained. A cancelled Delay throws, and the catch
            // below swallows that only when this call's own token was cancelled.
            while (buffer.BufferedBytes > 0 && !cts.IsCancellationRequested)
                await Task.Delay(100, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
        }
        finally
        {
            // If a newer call or Stop replaced _cts, _output is no longer this call's output, or
            // it is already stopped, so it is left alone.
            if (ReferenceEquals(_cts, cts))
                StopOutput();
            if (started)
                changed(false);
        }
    }

    /// <summary>The voices a key covers, so settings can offer a picker.</summary>
    public static async Task<IReadOnlyList<CloudVoice>> ElevenLabsVoicesAsync(string key, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.elevenlabs.io/v1/voices");
        request.Headers.Add("xi-api-key", key);
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status check so a failure can carry its text.
        string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"ElevenLabs: {(int)response.StatusCode} {Cut(body)}");
        return CloudVoices.ParseElevenLabsVoices(body);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        StopOutput();
    }

    private void StopOutput()
    {
        IsSpeaking = false;
        _output?.Stop();
        _output?.Dispose();
        _output = null;
    }

    /// <summary>
    /// Keeps error text to at most 200 characters.
    /// </summary>
    private static string Cut(string text) => text.Length > 200 ? text[..200] : text;

    public void Dispose() => Stop();
}
