namespace MeltaTix.Core;

using System.Text.RegularExpressions;

/// <summary>
/// Strips reasoning artifacts (e.g. &lt;think&gt; blocks) and markdown code fences
/// from LLM responses before they are treated as shell commands.
/// </summary>
public static partial class ShellCommandSanitizer
{
    /// <summary>
    /// Removes common reasoning-model tags and markdown code fences from command text.
    /// Safe to call on already-clean input (idempotent for clean commands).
    /// </summary>
    public static string Sanitize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

        // Think blocks go first so fences inside reasoning vanish with them; an unclosed <think>
        // never matches and stays.
        var cleaned = ThinkTagBlock().Replace(raw, string.Empty);
        cleaned = EndOfTurnTokens().Replace(cleaned, string.Empty);
        cleaned = CodeFence().Replace(cleaned, string.Empty);
        return cleaned.Trim();
    }

    /// <summary>Extracts the first fenced bash/shell/sh block, if present.</summary>
    public static string? ExtractFencedShell(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var m = FencedShell().Match(raw);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    [GeneratedRegex(@"<think>.*?</think>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex ThinkTagBlock();

    [GeneratedRegex(@"<\|im_end\|>|<end_of_turn>|<\|endoftext\|>|</s>", RegexOptions.None)]
    private static partial Regex EndOfTurnTokens();

    /// <summary>
    /// Multiline: opening fences are stripped only at a line start, closing ones only at a line
    /// end.
    /// </summary>
    [GeneratedRegex(@"^```[a-zA-Z]*\s*|```\s*$", RegexOptions.Multiline)]
    private static partial Regex CodeFence();

    /// <summary>
    /// Needs a newline after the tag; the lazy group ends at the first closing fence.
    /// </summary>
    [GeneratedRegex(@"```(?:bash|shell|sh|zsh)\s*\n(.*?)```", RegexOptions.Singleline)]
    private static partial Regex FencedShell();
}
