using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Rigel.Shared;

namespace MeltaTix.Core.Online;

/// <summary>
/// Talks to one model of one provider through <see cref="OnlineProtocol"/>: the body in the API's
/// flavour, the key, the answer, the retries a transient failure or a fixable 400 deserves, and
/// every other failure explained in the provider's own words.
/// </summary>
public sealed class OnlineClient : IDisposable
{
    /// <summary>What each model has been learned to need, for this run of the program.</summary>
    private static readonly ConcurrentDictionary<string, OnlineQuirks> Learned = new();

    private readonly OnlineProvider _provider;
    private readonly string _model;
    private readonly string _key;
    private readonly TimeSpan _timeout;
    private readonly HttpClient _http;

    public OnlineClient(OnlineProvider provider, string modelId, string key, TimeSpan timeout)
    {
        _provider = provider;
        _model = modelId;
        _key = key;
        _timeout = timeout;
        // One HttpClient per OnlineClient, disposed with it. Its Timeout applies to each try on
        // its own, not to the whole loop.
        _http = new HttpClient { Timeout = timeout };
    }

    /// <summary>
    /// The trailing slash is trimmed, so a base URL with or without one gives the same key. Learned
    /// is static, so what one client learns is shared by every client for the same provider and
    /// model.
    /// </summary>
    private string QuirksKey => _provider.BaseUrl.TrimEnd('/') + "|" + _model;

    /// <summary>The model's answer to the prompt, with the PNG images (if any) in the last user turn.</summary>
    public async Task<string> CompleteAsync(LlmPrompt prompt, IReadOnlyList<byte[]>? images = null, CancellationToken ct = default)
    {
        // Starts from what earlier requests to this model taught, so a refused parameter is not
        // sent again.
        var quirks = Learned.GetValueOrDefault(QuirksKey, new OnlineQuirks(false, false, false, false));
        var anthropic = _provider.Kind == OnlineApiKind.Anthropic;
        var url = _provider.BaseUrl.TrimEnd('/') + (anthropic ? "/messages" : "/chat/completions");
        // retries counts only transient-status retries. Quirk retries need a flag that is still
        // unset and MoreTokens is tried once, so those retries are limited too.
        for (var retries = 0; ; )
        {
            // Rebuilt on every pass, because quirks may have changed since the last one.
            JsonObject body = anthropic
                ? OnlineProtocol.BuildAnthropic(_model, prompt, images, false, quirks)
                : OnlineProtocol.BuildOpenAi(_model, prompt, images, false, quirks);
            // A new request each time, since an HttpRequestMessage can be sent only once.
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
            };
            Authorize(request, _provider, _key);

            HttpStatusCode status;
            string text;
            TimeSpan? retryAfter;
            try
            {
                using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
                status = response.StatusCode;
                text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // Retry-After is read either as a delay or as a date turned into the time left. A
                // date already past gives a negative span, which RetryDelay raises to zero.
                retryAfter = response.Headers.RetryAfter is { } after
                    ? after.Delta ?? after.Date - DateTimeOffset.UtcNow
                    : null;
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException($"{_provider.Name} did not answer within {_timeout.TotalSeconds:0} s.");
            }

            if ((int)status is >= 200 and < 300)
            {
                // A truncated answer is never returned. With ExactMaxTokens learned the budget
                // can't grow, so that case throws instead of retrying.
                if (!OnlineProtocol.CutShort(_provider.Kind, text))
                    return OnlineProtocol.StripThinking(OnlineProtocol.ReadAnswer(_provider.Kind, text)).Trim();
                // Ran out of tokens: once with the larger budget, and remembered for the model.
                if (quirks.MoreTokens || quirks.ExactMaxTokens)
                    throw new InvalidOperationException($"{_model} stopped before it finished its answer (the output limit was reached).");
                quirks = Learn(quirks with { MoreTokens = true });
                continue;
            }

            // Adjust answers only 400, which RetryDelay never retries, so the order of the two
            // checks decides nothing between them.
            if (OnlineProtocol.Adjust(quirks, status, text) is { } adjusted)
            {
                Log.Info($"{_provider.Name} {_model}: retrying with {adjusted}");
                quirks = Learn(adjusted);
                continue;
            }

            if (OnlineProtocol.RetryDelay(status, text, retryAfter, retries) is { } wait)
            {
                Log.Info($"{_provider.Name} {_model}: {(int)status}, retrying in {wait.TotalSeconds:0.#} s");
                await Task.Delay(wait, ct).ConfigureAwait(false);
                retries++;
                continue;
            }

            // The status is kept on the exception so callers can branch on it.
            throw new HttpRequestException(OnlineProtocol.Explain(_provider.Name, status, text), null, status);
        }
    }

    /// <summary>The model ids the provider lists at <c>{BaseUrl}/models</c>.</summary>
    public static async Task<IReadOnlyList<string>> ListModelsAsync(OnlineProvider provider, string key, CancellationToken ct)
    {
        // Static and per call: listing models needs no learned quirks and no client instance.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        using var request = new HttpRequestMessage(HttpMethod.Get, provider.BaseUrl.TrimEnd('/') + "/models");
        Authorize(request, provider, key);
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(OnlineProtocol.Explain(provider.Name, response.StatusCode, text), null, response.StatusCode);
        return OnlineProtocol.ReadModels(text);
    }

    public void Dispose() => _http.Dispose();

    private OnlineQuirks Learn(OnlineQuirks quirks) => Learned[QuirksKey] = quirks;

    /// <summary>Bearer for OpenAI-compatible servers, <c>x-api-key</c> for Anthropic; nothing when blank.</summary>
    private static void Authorize(HttpRequestMessage request, OnlineProvider provider, string key)
    {
        // The version header goes even when the key is blank.
        if (provider.Kind == OnlineApiKind.Anthropic)
            request.Headers.Add("anthropic-version", "2023-06-01");
        // A blank key sends no auth header at all. A key that is set is trimmed, so pasted
        // whitespace does not break it.
        if (string.IsNullOrWhiteSpace(key)) return;
        if (provider.Kind == OnlineApiKind.Anthropic)
            request.Headers.Add("x-api-key", key.Trim());
        else
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key.Trim());
    }
}
