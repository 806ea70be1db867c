/*
 * Immutable records describe a chat request of role-tagged messages with a token cap and
 * temperature, plus tool descriptions, tool invocations with JSON arguments, and replies pairing
 * text with calls.
 */
namespace MeltaTix.Core.Online;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed record LlmMessage(string Role, string Content);

public sealed record LlmPrompt(
    IReadOnlyList<LlmMessage> Messages,
    int MaxTokens,
    double Temperature);

public sealed record ToolSpec(string Name, string Description, JsonObject Parameters);

public sealed record ToolCall(string Name, JsonObject Arguments);

public sealed record ToolTurn(string Text, IReadOnlyList<ToolCall> Calls);
