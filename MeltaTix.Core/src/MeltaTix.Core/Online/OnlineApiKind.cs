namespace MeltaTix.Core.Online;

/// <summary>Which API a provider speaks.</summary>
public enum OnlineApiKind
{
    /// <summary>The OpenAI chat completions API, which most providers and local servers copy.</summary>
    OpenAi,

    /// <summary>Anthropic's Messages API.</summary>
    Anthropic,
}

/// <summary>What a model has been learned to need, one refused request at a time (see
/// <see cref="OnlineProtocol.Adjust"/>).</summary>
public sealed record OnlineQuirks(bool UseMaxCompletionTokens, bool NoTemperature, bool ExactMaxTokens, bool MoreTokens);
