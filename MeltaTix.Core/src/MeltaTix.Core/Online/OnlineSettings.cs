using Rigel.Shared;
using System.Text.Json.Serialization;

namespace MeltaTix.Core.Online;

/// <summary>
/// One model exposed by a provider. The id is whatever the provider expects as
/// the model name, for example `gpt-4o`, `gemini-2.5-flash`, `llama3.2:3b`.
/// </summary>
public sealed class OnlineModel
{
    /// <summary>
    /// Find compares this with case-sensitive ordinal equality, so "GPT-4o" and "gpt-4o" count as
    /// two different models.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    public bool Vision { get; set; } = true;
}

/// <summary>
/// A provider such as OpenAI or Gemini, with its server, key and models.
/// </summary>
public sealed class OnlineProvider : ObservableObject
{
    /// <summary>
    /// Stable identifier. It forms the qualified model reference, so renaming
    /// must not change it.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N")[..10];

    private string _name = string.Empty;

    /// <summary>
    /// User facing name.
    /// </summary>
    public string Name { get => _name; set => Set(ref _name, value ?? string.Empty); }

    public OnlineApiKind Kind { get; set; }

    /// <summary>
    /// The server root, without the `/chat/completions` or `/messages`
    /// suffix, for example `https://api.openai.com/v1`.
    /// </summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// The stored key. It is blank for a local server.
    /// </summary>
    public string ProtectedKey { get; set; } = string.Empty;

    private bool _enabled = true;

    /// <summary>Whether this provider is used at all.</summary>
    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }

    /// <summary>
    /// The models added to this provider.
    /// </summary>
    public List<OnlineModel> Models { get; set; } = new();
}

/// <summary>
/// Settings for the online models.
/// </summary>
public sealed class OnlineSettings : ObservableObject
{
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// The master switch for online models. When off, no online model is
    /// found or listed.
    /// </summary>
    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
    /// <summary>
    /// The field starts false, so online models stay off until the switch is turned on.
    /// </summary>
    private bool _enabled;
    public List<OnlineProvider> Providers { get; set; } = new();
    /// <summary>
    /// This initial value does not pass through the clamp, so it must itself stay within 10 to 600.
    /// </summary>
    private int _timeoutSeconds = 120;
    /// <summary>
    /// Per request timeout. Hosted models can take a while to start answering,
    /// especially a first request after idle, so this is generous by default.
    /// </summary>
    public int TimeoutSeconds
    {
        get => _timeoutSeconds;
        // Any value set is pulled into 10 to 600 seconds: 5 becomes 10, 900 becomes 600.
        set => Set(ref _timeoutSeconds, System.Math.Clamp(value, 10, 600));
    }

    /// <summary>
    /// Resolves a qualified reference against the current provider list. Returns
    /// the provider and model when both still exist and are enabled, otherwise
    /// null.
    /// </summary>
    public (OnlineProvider Provider, OnlineModel Model)? Find(string? reference)
    {
        // With the master switch off, every reference fails, even one that would otherwise
        // resolve.
        if (!Enabled) return null;
        var parsed = OnlineModelRef.Parse(reference);
        if (parsed is null) return null;
        // A disabled provider counts as missing. If two providers share an id, only the first
        // enabled one is looked at.
        var provider = Providers.FirstOrDefault(p => p.Id == parsed.Value.ProviderId && p.Enabled);
        // Model ids must match exactly. With duplicate ids, the first in the list wins.
        var model = provider?.Models.FirstOrDefault(m => m.Id == parsed.Value.ModelId);
        if (provider is null || model is null) return null;
        return (provider, model);
    }

    /// <summary>
    /// Every enabled provider and model, in list order.
    /// </summary>
    public IEnumerable<(OnlineProvider Provider, OnlineModel Model, string Reference)> Available()
    {
        // Returns an empty sequence rather than null, so callers can enumerate without a check.
        if (!Enabled) return System.Array.Empty<(OnlineProvider, OnlineModel, string)>();
        // Each Reference comes from OnlineModelRef.ToString, so it parses back and Find resolves
        // it as long as the pair stays enabled.
        return Providers.Where(p => p.Enabled).SelectMany(
            p => p.Models.Select(m => (Provider: p, Model: m, Reference: new OnlineModelRef(p.Id, m.Id).ToString())));
    }
}

/// <summary>
/// A provider and model pair, written as one string. Immutable after
/// construction so it can be compared directly.
/// </summary>
public readonly record struct OnlineModelRef(string ProviderId, string ModelId)
{
    /// <summary>
    /// New provider ids are ten hex characters from a GUID, so they never contain this separator. A
    /// model id may contain it, because Parse splits at the first one.
    /// </summary>
    private const string Separator = "::";

    /// <summary>
    /// For example, provider "3f9a0c1b2d" and model "gpt-4o" give "3f9a0c1b2d::gpt-4o".
    /// </summary>
    public override string ToString() => ProviderId + Separator + ModelId;

    public static OnlineModelRef? Parse(string? text)
    {
        // Null, empty and whitespace-only text give no reference.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Ordinal search for the first separator: "p::a::b" gives provider "p" and model "a::b".
        var index = text.IndexOf(Separator, System.StringComparison.Ordinal);
        // Index is -1 when there is no separator. An empty provider part ("::gpt-4o") or an empty
        // model part ("p::") is rejected too.
        if (index <= 0 || index + Separator.Length >= text.Length) return null;
        return new OnlineModelRef(text[..index], text[(index + Separator.Length)..]);
    }
}

/// <summary>A quick preset for the settings page.</summary>
public sealed record OnlinePreset(
    string Name,
    OnlineApiKind Kind,
    string BaseUrl,
    string KeyPage,
    bool NeedsKey,
    string Hint)
{
    /// <summary>
    /// The presets offered by the settings page.
    /// </summary>
    public static IReadOnlyList<OnlinePreset> All { get; } =
    [
        new OnlinePreset("OpenAI", OnlineApiKind.OpenAi,
            "https://api.openai.com/v1",
            "https://platform.openai.com/api-keys", true,
            "GPT models"),
        new OnlinePreset("Google Gemini", OnlineApiKind.OpenAi,
            "https://generativelanguage.googleapis.com/v1beta/openai",
            "https://aistudio.google.com/apikey", true,
            "Gemini models; a free tier is available"),
        new OnlinePreset("Anthropic", OnlineApiKind.Anthropic,
            "https://api.anthropic.com/v1",
            "https://console.anthropic.com/settings/keys", true,
            "Claude models"),
        new OnlinePreset("OpenRouter", OnlineApiKind.OpenAi,
            "https://openrouter.ai/api/v1",
            "https://openrouter.ai/keys", true,
            "hundreds of models with one key"),
        new OnlinePreset("Groq", OnlineApiKind.OpenAi,
            "https://api.groq.com/openai/v1",
            "https://console.groq.com/keys", true,
            "very fast open models"),
        new OnlinePreset("DeepSeek", OnlineApiKind.OpenAi,
            "https://api.deepseek.com/v1",
            "https://platform.deepseek.com/api_keys", true,
            "DeepSeek models"),
        new OnlinePreset("Mistral", OnlineApiKind.OpenAi,
            "https://api.mistral.ai/v1",
            "https://console.mistral.ai/api-keys", true,
            "Mistral models"),
        new OnlinePreset("xAI", OnlineApiKind.OpenAi,
            "https://api.x.ai/v1",
            "https://console.x.ai", true,
            "Grok models"),
        new OnlinePreset("Together AI", OnlineApiKind.OpenAi,
            "https://api.together.xyz/v1",
            "https://api.together.ai/settings/api-keys", true,
            "open models"),
        new OnlinePreset("Ollama (this or another PC)", OnlineApiKind.OpenAi,
            "http://localhost:11434/v1",
            string.Empty, false,
            "no key needed"),
        new OnlinePreset("LM Studio", OnlineApiKind.OpenAi,
            "http://localhost:1234/v1",
            string.Empty, false,
            "no key needed"),
        new OnlinePreset("Other (OpenAI-compatible)", OnlineApiKind.OpenAi,
            "https://", string.Empty, false,
            "any server with the OpenAI chat API"),
    ];
}
