using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MeltaTix.Core.Online;

/// <summary>
/// The bodies the online APIs expect, and the often-forgotten part: the replies to read and the
/// ways they fail. Pure functions, so each quirk can be pinned by a test.
/// </summary>
public static partial class OnlineProtocol
{
    /// <summary>The floor of the output budget. Endpoints apply hidden reasoning to every output
    /// token; too small a budget keeps thinking and leaves no room for the plan.</summary>
    public const int MinOutputTokens = 4096;

    /// <summary>How many tokens to allow. With <c>ExactMaxTokens</c> learned, the prompt's own limit
    /// (at least 16) is sent as it is; otherwise at least <see cref="MinOutputTokens"/>, or 16384
    /// once the model has been learned to need <c>MoreTokens</c>.</summary>
    public static int OutputTokens(LlmPrompt prompt, OnlineQuirks quirks)
    {
        // The prompt's own limit, raised only to 16: 300 stays 300, and 0 becomes 16.
        if (quirks.ExactMaxTokens) return Math.Max(16, prompt.MaxTokens);
        // A prompt asking for 512 gets 4096, or 16384 with MoreTokens; one asking for 20000 keeps
        // 20000.
        return Math.Max(prompt.MaxTokens, quirks.MoreTokens ? 16384 : MinOutputTokens);
    }

    /// <summary>OpenAI-style body. Images go as base64 PNG data URLs in the last user message's
    /// <c>content</c> parts.</summary>
    public static JsonObject BuildOpenAi(string model, LlmPrompt prompt,
        IReadOnlyList<byte[]>? images, bool stream, OnlineQuirks quirks)
    {
        var messages = new JsonArray();
        // -1 when there is no user message, so no index matches and the images are not sent.
        int lastUser = LastUserIndex(prompt);
        for (int i = 0; i < prompt.Messages.Count; i++)
        {
            var m = prompt.Messages[i];
            JsonNode content = m.Content;
            // Without images, content stays a plain string rather than a one-part array.
            if (i == lastUser && images is { Count: > 0 })
            {
                // OpenAI's shape: an array of typed parts.
                var parts = new JsonArray
                {
                    new JsonObject { ["type"] = "text", ["text"] = m.Content }
                };
                foreach (var png in images)
                    parts.Add(new JsonObject
                    {
                        ["type"] = "image_url",
                        ["image_url"] = new JsonObject { ["url"] = "data:image/png;base64," + Convert.ToBase64String(png) }
                    });
                content = parts;
            }
            // Roles are passed as they are, system included, unlike the Anthropic body.
            messages.Add(new JsonObject { ["role"] = m.Role, ["content"] = content });
        }

        var body = new JsonObject
        {
            ["model"] = model,
            ["messages"] = messages,
            ["stream"] = stream
        };
        // Reasoning models spend the limit on thinking before the answer.
        body[quirks.UseMaxCompletionTokens ? "max_completion_tokens" : "max_tokens"] = OutputTokens(prompt, quirks);
        // Omitted once a model has said it won't take the knob - reasoning models accept none but
        // the server default and answer 400 otherwise. Remembered per model, so it's one refused
        // request per model.
        if (!quirks.NoTemperature) body["temperature"] = prompt.Temperature;
        return body;
    }

    /// <summary>Anthropic Messages body: system messages joined into the top-level <c>system</c>
    /// field, consecutive turns of the same role merged, the conversation starting and ending with a
    /// user turn, and images placed first in the last user turn.</summary>
    public static JsonObject BuildAnthropic(string model, LlmPrompt prompt,
        IReadOnlyList<byte[]>? images, bool stream, OnlineQuirks? quirks = null)
    {
        // Joined with blank lines. With no system messages this is empty and the system field is
        // left out.
        string system = string.Join("\n\n", prompt.Messages.Where(m => m.Role == "system").Select(m => m.Content));

        var turns = new List<(string Role, List<JsonNode> Blocks)>();
        foreach (var m in prompt.Messages.Where(m => m.Role != "system"))
        {
            // Every role other than assistant, tool or unknown ones included, is sent as user.
            string role = m.Role == "assistant" ? "assistant" : "user";
            // A leading assistant turn gets a placeholder user turn ahead of it, since the first
            // turn must be a user turn.
            if (turns.Count == 0 && role == "assistant") turns.Add(("user", [new JsonObject { ["type"] = "text", ["text"] = "…" }]));
            // Same-role neighbours become one turn with several text blocks, because the API
            // refuses two turns of the same role in a row.
            if (turns.Count > 0 && turns[^1].Role == role)
                turns[^1].Blocks.Add(new JsonObject { ["type"] = "text", ["text"] = m.Content });
            else turns.Add((role, [new JsonObject { ["type"] = "text", ["text"] = m.Content }]));
        }
        // Also covers an empty or system-only prompt, so images always have a user turn to go
        // into.
        if (turns.Count == 0 || turns[^1].Role != "user") turns.Add(("user", [new JsonObject { ["type"] = "text", ["text"] = "Continue." }]));

        if (images is { Count: > 0 })
        {
            // Inserted at 0, 1, 2…, so the images keep their order and come before that turn's
            // text.
            int i = 0;
            foreach (var png in images)
                turns[^1].Blocks.Insert(i++, new JsonObject
                {
                    ["type"] = "image",
                    ["source"] = new JsonObject
                    {
                        ["type"] = "base64",
                        ["media_type"] = "image/png",
                        ["data"] = Convert.ToBase64String(png)
                    }
                });
        }

        var messages = new JsonArray();
        foreach (var turn in turns)
            messages.Add(new JsonObject { ["role"] = turn.Role, ["content"] = new JsonArray(turn.Blocks.ToArray()) });

        var body = new JsonObject
        {
            ["model"] = model,
            // Per model, like the temperature and completion-token knobs; unknown models start at
            // the floor of the budget.
            ["max_tokens"] = OutputTokens(prompt, quirks ?? new OnlineQuirks(false, false, false, false)),
            ["messages"] = messages,
            ["stream"] = stream
        };
        // Clamped to Anthropic's 0..1 range: an OpenAI-style 1.5 is sent as 1.0.
        if (quirks?.NoTemperature != true) body["temperature"] = Math.Clamp(prompt.Temperature, 0.0, 1.0);
        if (system.Length > 0) body["system"] = system;
        return body;
    }

    /// <summary>Adds tools to a chat body, in the flavour the API expects the declarations in.</summary>
    public static void AddTools(JsonObject body, OnlineApiKind kind, IReadOnlyList<ToolSpec> tools)
    {
        var list = new JsonArray();
        // DeepClone because a JsonNode can have only one parent; without it, the same ToolSpec
        // could not go into a second body.
        foreach (var t in tools)
            list.Add(kind == OnlineApiKind.Anthropic
                ? new JsonObject { ["name"] = t.Name, ["description"] = t.Description, ["input_schema"] = t.Parameters.DeepClone() }
                : new JsonObject
                {
                    ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = t.Name, ["description"] = t.Description, ["parameters"] = t.Parameters.DeepClone() }
                });
        body["tools"] = list;
    }

    /// <summary>The visible answer and the calls a tools reply stands for, in the flavour the API
    /// answered in. Arguments that aren't a JSON object become an empty one.</summary>
    public static ToolTurn ReadToolTurn(OnlineApiKind kind, string json)
    {
        // Read the same way as a plain answer, so the visible text matches whether or not tools
        // were offered.
        string text = StripThinking(ReadAnswer(kind, json)).Trim();
        var calls = new List<ToolCall>();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        if (kind == OnlineApiKind.Anthropic)
        {
            // tool_use blocks without a name are skipped. An input that isn't a JSON object
            // becomes {}.
            foreach (var block in root.GetProperty("content").EnumerateArray())
                if (block.TryGetProperty("type", out var t) && t.GetString() == "tool_use" &&
                    block.TryGetProperty("name", out var name))
                    calls.Add(new ToolCall(name.GetString() ?? "",
                        block.TryGetProperty("input", out var input)
                            ? JsonNode.Parse(input.GetRawText()) as JsonObject ?? new JsonObject()
                            : new JsonObject()));
            return new ToolTurn(text, calls);
        }

        // Only the first choice is read; a reply without choices or message throws.
        var message = root.GetProperty("choices")[0].GetProperty("message");
        if (message.TryGetProperty("tool_calls", out var tcs) && tcs.ValueKind == JsonValueKind.Array)
            foreach (var tc in tcs.EnumerateArray())
                if (tc.TryGetProperty("function", out var f) && f.TryGetProperty("name", out var fname))
                {
                    var args = new JsonObject();
                    if (f.TryGetProperty("arguments", out var a))
                    {
                        try
                        {
                            // Arguments usually come as a JSON string to be parsed again. An
                            // object sent directly is read as well.
                            args = (a.ValueKind == JsonValueKind.String
                                ? JsonNode.Parse(a.GetString() ?? "{}")
                                : JsonNode.Parse(a.GetRawText())) as JsonObject ?? new JsonObject();
                        }
                        catch (JsonException)
                        {
                            // Unparseable arguments still keep the call, with empty arguments,
                            // rather than failing the whole turn.
                            args = new JsonObject();
                        }
                    }
                    calls.Add(new ToolCall(fname.GetString() ?? "", args));
                }
        return new ToolTurn(text, calls);
    }

    /// <summary>Whether an error body mentions tools or functions, i.e. the endpoint may have refused
    /// the tool declarations.</summary>
    public static bool RefusesTools(string body) =>
        body.Contains("tool", StringComparison.OrdinalIgnoreCase) ||
        body.Contains("function", StringComparison.OrdinalIgnoreCase);

    public static string ReadAnswer(OnlineApiKind kind, string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (kind == OnlineApiKind.Anthropic)
        {
            // Only text blocks are the answer.
            var blocks = root.GetProperty("content");
            // Concatenated with no separator. Blocks of any other type, such as tool_use, are left
            // out.
            return string.Concat(blocks.EnumerateArray()
                .Where(c => c.TryGetProperty("type", out var t) && t.GetString() == "text")
                .Select(c => c.GetProperty("text").GetString()));
        }

        // A missing or null content, as in a reply that only calls tools, gives an empty string
        // rather than an exception.
        var message = root.GetProperty("choices")[0].GetProperty("message");
        if (!message.TryGetProperty("content", out var content) || content.ValueKind == JsonValueKind.Null) return string.Empty;
        // Array content keeps only the parts that have a text property.
        return content.ValueKind == JsonValueKind.Array
            ? string.Concat(content.EnumerateArray().Select(p => p.TryGetProperty("text", out var t) ? t.GetString() : null))
            : content.GetString() ?? string.Empty;
    }

    /// <summary>Whether this body said the answer stopped for <em>tokens</em>, not because it was
    /// finished: Anthropic's <c>stop_reason</c> or OpenAI's <c>finish_reason</c>. A truncated plan
    /// must be retried, never returned. A body that isn't JSON doesn't count as cut short.</summary>
    public static bool CutShort(OnlineApiKind kind, string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (kind == OnlineApiKind.Anthropic)
                return root.TryGetProperty("stop_reason", out var why) &&
                       why.ValueKind == JsonValueKind.String && why.GetString() == "max_tokens";
            // "length" is the OpenAI reason; "max_tokens" is accepted from compatible servers too.
            // An empty or missing choices array is not counted as cut short.
            return root.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array &&
                   choices.GetArrayLength() > 0 && choices[0].TryGetProperty("finish_reason", out var f) &&
                   f.ValueKind == JsonValueKind.String && f.GetString() is "length" or "max_tokens";
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>How long to wait before another try, or <c>null</c> for none: transient statuses only,
    /// three retries, and a server-requested wait of more than 30 s is not taken.</summary>
    public static TimeSpan? RetryDelay(System.Net.HttpStatusCode status, string body, TimeSpan? retryAfter, int retries)
    {
        int code = (int)status;
        // Running out of retries counts as not transient. Retries 0, 1 and 2 are allowed, so one
        // status costs at most four requests.
        bool transient = retries < 3 && code is 408 or 425 or 429 or 500 or 502 or 503 or 504 or 520 or 522 or 524 or 529;
        if (!transient) return null;
        // 429 is sent for "you're out of credit" too: retrying that just burns the remaining attempts.
        if (code == 429 && OutOfCredit().IsMatch(body)) return null;
        // A wait over 30 s gives up rather than holding up the job; a negative wait means retry at
        // once.
        if (retryAfter is { } wait) return wait > TimeSpan.FromSeconds(30) ? null : wait < TimeSpan.Zero ? TimeSpan.Zero : wait;
        // Without Retry-After the waits are 2 s, then 5 s, then 12 s.
        return TimeSpan.FromSeconds(retries switch { 0 => 2, 1 => 5, _ => 12 });
    }

    /// <summary>One SSE data payload → (delta text, done, error). <c>[DONE]</c> ends OpenAI-style
    /// streams; Anthropic's end event is <c>message_stop</c>. A payload with an <c>error</c> property
    /// is the failure, even when the HTTP status said success.</summary>
    public static (string? Delta, bool Done, string? Error) ReadStreamLine(OnlineApiKind kind, string data)
    {
        // Checked before parsing, because [DONE] is not JSON.
        if (data == "[DONE]") return (null, true, null);
        using var doc = JsonDocument.Parse(data);
        var root = doc.RootElement;
        // An error payload ends the stream for either API kind.
        if (root.TryGetProperty("error", out var err)) return (null, true, ErrorText(err));
        if (kind == OnlineApiKind.Anthropic)
        {
            switch (root.TryGetProperty("type", out var t) ? t.GetString() : null)
            {
                // Only text deltas count; a content_block_delta without text, such as tool input,
                // falls through to default.
                case "content_block_delta" when root.GetProperty("delta").TryGetProperty("text", out var text):
                    return (text.GetString(), false, null);
                case "message_stop":
                    return (null, true, null);
                default:
                    // Pings, block starts and message deltas carry no text and do not end the
                    // stream.
                    return (null, false, null);
            }
        }

        // Chunks that carry only a role or a finish reason have no string content and give
        // nothing.
        if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0 &&
            choices[0].TryGetProperty("delta", out var delta) &&
            delta.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String)
            return (content.GetString(), false, null);
        return (null, false, null);
    }

    /// <summary>Model ids from a provider's model-list response. OpenAI-compatible and Anthropic answer
    /// with <c>data</c>; Gemini answers with <c>models</c> and ids spelled <c>models/…</c>, which the
    /// generate endpoint does not accept, so the prefix is dropped.</summary>
    public static IReadOnlyList<string> ReadModels(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Checked in order: a bare array, then data, then models. Anything else gives an empty
        // list.
        var items = root.ValueKind == JsonValueKind.Array
            ? root
            : root.TryGetProperty("data", out var data) ? data
            : root.TryGetProperty("models", out var models) ? models
            : default;
        if (items.ValueKind != JsonValueKind.Array) return [];

        return items.EnumerateArray()
            .Select(m => m.ValueKind == JsonValueKind.String
                ? m.GetString()
                : m.TryGetProperty("id", out var id) ? id.GetString()
                : m.TryGetProperty("name", out var name) ? name.GetString() : null)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!.StartsWith("models/", StringComparison.Ordinal) ? id[7..] : id)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The provider's own words behind an HTTP status, which otherwise arrives as a bare
    /// "Response status code does not indicate success". Say what happened, then show what the
    /// server said.</summary>
    public static string Explain(string provider, System.Net.HttpStatusCode status, string body)
    {
        string? said = ServerMessage(body);
        // 402 and 429 share one wording, because either can mean the credit is used up.
        string why = (int)status switch
        {
            401 or 403 => $"{provider} refused the key ({(int)status}). Check the key and that it may use this model.",
            404 => $"{provider} does not know this model or address ({(int)status}).",
            402 or 429 => $"{provider}: limit reached or no credit left ({(int)status}). Wait a moment or check your account.",
            >= 500 => $"{provider} has a problem right now ({(int)status}). Try again later.",
            _ => $"{provider} returned an error ({(int)status}).",
        };
        // The status wording comes first, then the server's own text when there is any.
        return said is null ? why : $"{why} {said}";
    }

    /// <summary>One correction for one 400 refusal, or <c>null</c> when it isn't one a quirk fixes:
    /// the completion-token parameter name, the temperature knob, or an output budget above the
    /// model's maximum.</summary>
    public static OnlineQuirks? Adjust(OnlineQuirks quirks, System.Net.HttpStatusCode status, string body)
    {
        // Only 400 responses; any other status goes on to RetryDelay or Explain.
        if (status != System.Net.HttpStatusCode.BadRequest) return null;
        // One fix per refusal, tried in this order. Each branch needs its flag still unset, so the
        // same refusal cannot loop the client.
        if (!quirks.UseMaxCompletionTokens && body.Contains("max_completion_tokens", StringComparison.Ordinal))
            return quirks with { UseMaxCompletionTokens = true };
        // Any 400 that mentions temperature drops the knob for this model.
        if (!quirks.NoTemperature && body.Contains("temperature", StringComparison.OrdinalIgnoreCase))
            return quirks with { NoTemperature = true };
        if (!quirks.ExactMaxTokens && RejectedAboveMax().IsMatch(body))
            return quirks with { ExactMaxTokens = true, MoreTokens = false };
        return null;
    }

    /// <summary>A reasoning model's visible answer - do not show the scratchpad.</summary>
    public static string StripThinking(string text)
    {
        // Lazy and Singleline, so each closed block is removed on its own, across lines, and text
        // between blocks survives.
        string clean = ThinkBlock().Replace(text, string.Empty);
        // An unterminated block - `<think>` then the answer - means the model ran to the limit
        // *inside* its thinking. Everything after is scratchpad and must not be shown.
        int open = clean.IndexOf("<think>", StringComparison.Ordinal);
        // For example, "Hi <think>plan…" keeps only "Hi ".
        if (open >= 0) clean = clean[..open];
        // Drops the whitespace a removed block leaves before the answer; trailing space is left
        // for the caller.
        return clean.TrimStart();
    }

    private static int LastUserIndex(LlmPrompt prompt)
    {
        // Searched from the end, because images belong in the latest user turn.
        for (int i = prompt.Messages.Count - 1; i >= 0; i--)
            if (prompt.Messages[i].Role == "user") return i;
        return -1;
    }

    /// <summary>Human-readable part of a provider's error body: OpenAI-style
    /// <c>{"error":{"message":…}}</c>, Anthropic's <c>{"error":{"type":…,"message":…}}</c>, Gemini's
    /// array wrapper. Falls back to the trimmed raw body so nothing is lost.</summary>
    private static string? ServerMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Gemini wraps its error in an array, so the first item is read.
            var root = doc.RootElement.ValueKind == JsonValueKind.Array && doc.RootElement.GetArrayLength() > 0
                ? doc.RootElement[0] : doc.RootElement;
            if (root.TryGetProperty("error", out var err)) return ErrorText(err);
            if (root.TryGetProperty("message", out var msg)) return msg.GetString();
        }
        catch (JsonException) { }
        string raw = body.Trim();
        // A raw body over 160 characters is cut to 160 plus an ellipsis, so a long page does not
        // fill the message. An empty body gives null.
        return raw.Length == 0 ? null : raw.Length > 160 ? raw[..160] + "…" : raw;
    }

    /// <summary>
    /// error may be a plain string, an object with a message, or anything else, which is shown as
    /// raw JSON.
    /// </summary>
    private static string? ErrorText(JsonElement error) =>
        error.ValueKind == JsonValueKind.String ? error.GetString()
        : error.TryGetProperty("message", out var msg) ? msg.GetString()
        : error.ToString();

    [GeneratedRegex(@"<think>.*?</think>", RegexOptions.Singleline)]
    private static partial Regex ThinkBlock();

    /// <summary>The spellings a provider reports running out of credit with.</summary>
    [GeneratedRegex("insufficient_quota|quota exceeded|exceeded your current quota|billing|credit", RegexOptions.IgnoreCase)]
    private static partial Regex OutOfCredit();

    /// <summary>Words that say too many output tokens were asked for.</summary>
    [GeneratedRegex(@"(max_tokens|max_completion_tokens|max_output_tokens|maximum (number of )?(output )?tokens|context length|context window).{0,120}(too large|too big|exceed|less than|at most|maximum|limit|range)|(too large|exceeds?|at most|maximum).{0,60}(max_tokens|max_completion_tokens|output tokens)", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex RejectedAboveMax();
}
