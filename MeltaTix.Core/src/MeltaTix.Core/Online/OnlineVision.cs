namespace MeltaTix.Core.Online;

/// <summary>
/// Snap's online path: resolves the chosen model reference against the online settings, takes
/// that provider's key and the settings' timeout, and asks the model about the snap.
/// </summary>
/// <param name="settings">The current online settings (they are replaced when reloaded).</param>
/// <param name="key">Reads a provider's key in plain text.</param>
public sealed class OnlineVision(Func<OnlineSettings> settings, Func<OnlineProvider, string> key)
{
    /// <summary>"Provider · model" for a reference that can be used, else null.</summary>
    public string? Describe(string reference) =>
        settings().Find(reference) is { } found ? $"{found.Provider.Name} · {found.Model.Id}" : null;

    /// <summary>The model's answer to <paramref name="prompt"/> about the PNG, and which model answered.</summary>
    public async Task<(string Text, string Engine)> AskAsync(string reference, string prompt, byte[] png, CancellationToken ct)
    {
        // The settings are read once, so the provider, model and timeout all come from the same
        // settings even if they are replaced during the call.
        var current = settings();
        var (provider, model) = current.Find(reference)
            ?? throw new InvalidOperationException("The chosen online model is not available: online models are off, or its provider or model was removed or switched off.");
        // A new client for each request, disposed when the answer arrives or the call fails.
        using var client = new OnlineClient(provider, model.Id, key(provider), TimeSpan.FromSeconds(current.TimeoutSeconds));
        // One user message with the PNG as its only image. The answer is capped at 2048 tokens.
        var answer = await client.CompleteAsync(
            new LlmPrompt([new LlmMessage("user", prompt)], MaxTokens: 2048, Temperature: 0.2), [png], ct).ConfigureAwait(false);
        // The same "Provider · model" text that Describe gives.
        return (answer, $"{provider.Name} · {model.Id}");
    }
}
