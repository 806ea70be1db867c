/*
 * Checks the pure functions that translate between the app's LlmPrompt and two wire formats,
 * OpenAI-style chat and Anthropic messages. They build request bodies, declare tools, and read
 * answers, tool calls and stream lines. They also decide on retries, quirk changes and error text.
 * The tests feed hand-written prompts or JSON in and assert on the JsonNode or value that comes
 * back, so nothing goes over the network. Starting from the shared None quirks, Adjust learns one
 * flag per refusal, and those flags change what BuildOpenAi writes and how many tokens
 * OutputTokens asks for. The last test covers OnlineSettings lookups by provider::model reference.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using MeltaTix.Core.Models;
using MeltaTix.Core.Online;

namespace MeltaTix.Tests;

public class OnlineProtocolTests
{
    /// <summary>
    /// All four quirk flags are off, the state a provider starts in before Adjust has learned
    /// anything; other states are derived from it with `with`.
    /// </summary>
    private static readonly OnlineQuirks None = new(false, false, false, false);
    /// <summary>
    /// Three bytes whose Base64 text, AQID, is what the image assertions expect to find inside the
    /// request bodies.
    /// </summary>
    private static readonly byte[] Png = [1, 2, 3];

    /// <summary>
    /// Every prompt built here asks for 100 output tokens at temperature 0.5, so the token and
    /// temperature assertions compare against these two numbers.
    /// </summary>
    private static LlmPrompt Prompt(params LlmMessage[] messages) => new(messages, 100, 0.5);

    [Fact]
    public void OpenAiBodyPutsImagesInTheLastUserTurn()
    {
        // Images given to BuildOpenAi are attached only to the last user message. Earlier turns
        // keep plain string content, while that turn becomes an array of a text part followed by
        // an image_url part holding a PNG data URL.
        var body = OnlineProtocol.BuildOpenAi("gpt", Prompt(new LlmMessage("system", "be brief"), new LlmMessage("user", "first"), new LlmMessage("assistant", "ok"), new LlmMessage("user", "what is this?")), [Png], false, None);

        var messages = body["messages"]!.AsArray();
        Assert.Equal("be brief", (string?)messages[0]!["content"]);
        Assert.Equal("first", (string?)messages[1]!["content"]);
        var parts = messages[3]!["content"]!.AsArray();
        Assert.Equal("what is this?", (string?)parts[0]!["text"]);
        Assert.Equal("data:image/png;base64,AQID", (string?)parts[1]!["image_url"]!["url"]);
        // max_tokens equals MinOutputTokens rather than the prompt's 100, so MinOutputTokens is at
        // least 100 and takes the prompt's place.
        Assert.Equal(OnlineProtocol.MinOutputTokens, (int)body["max_tokens"]!);
        Assert.Equal(0.5, (double)body["temperature"]!);
    }

    [Fact]
    public void OpenAiBodyFollowsTheQuirks()
    {
        // The first, second and fourth quirk flags are set and streaming is requested. The body
        // swaps max_tokens for max_completion_tokens, drops temperature, asks for 16384 tokens
        // instead of the prompt's 100, and turns streaming on.
        var body = OnlineProtocol.BuildOpenAi("o3", Prompt(new LlmMessage("user", "hi")), null, true, new OnlineQuirks(true, true, false, true));

        Assert.Null(body["max_tokens"]);
        Assert.Equal(16384, (int)body["max_completion_tokens"]!);
        Assert.Null(body["temperature"]);
        Assert.True((bool)body["stream"]!);
        // OutputTokens on its own: with only the third flag set, a prompt asking for 3 tokens is
        // sent with 16.
        Assert.Equal(16, OnlineProtocol.OutputTokens(new LlmPrompt(Array.Empty<LlmMessage>(), 3, 0), new OnlineQuirks(false, false, true, false)));
    }

    [Fact]
    public void AnthropicBodyJoinsSystemMergesTurnsAndPutsImagesFirst()
    {
        // The two system messages leave the message list. The opening assistant turn gets a user
        // turn placed before it, and the two trailing user turns merge into one, which is why
        // three messages remain.
        var body = OnlineProtocol.BuildAnthropic("claude", Prompt(new LlmMessage("system", "a"), new LlmMessage("system", "b"), new LlmMessage("assistant", "hello"), new LlmMessage("user", "one"), new LlmMessage("user", "two")), [Png], false);

        Assert.Equal("a\n\nb", (string?)body["system"]);
        var messages = body["messages"]!.AsArray();
        Assert.Equal(3, messages.Count);
        Assert.Equal("user", (string?)messages[0]!["role"]); // a conversation starts with the user
        // The merged last turn lists the image block first, then each user text in its original
        // order. The image data is bare Base64, without the data-URL prefix the OpenAI body uses.
        var last = messages[2]!["content"]!.AsArray();
        Assert.Equal("image", (string?)last[0]!["type"]);
        Assert.Equal("AQID", (string?)last[0]!["source"]!["data"]);
        Assert.Equal("one", (string?)last[1]!["text"]);
        Assert.Equal("two", (string?)last[2]!["text"]);
        Assert.Equal(0.5, (double)body["temperature"]!);
        // BuildAnthropic takes quirks as an optional argument, and NoTemperature removes
        // temperature here just as it does for OpenAI.
        Assert.Null(OnlineProtocol.BuildAnthropic("claude", Prompt(new LlmMessage("user", "q")), null, false, None with { NoTemperature = true })["temperature"]);

        // A prompt that ends on an assistant turn gets a final user turn with the text Continue.,
        // so the request still ends with the user.
        var ending = OnlineProtocol.BuildAnthropic("claude", Prompt(new LlmMessage("user", "q"), new LlmMessage("assistant", "a")), null, false);
        Assert.Equal("Continue.", (string?)ending["messages"]!.AsArray()[^1]!["content"]![0]!["text"]);
    }

    [Fact]
    public void AnswersAreReadAndThinkingStripped()
    {
        // ReadAnswer returns an empty string rather than null for null content, and joins the text
        // parts when OpenAI content is an array. For Anthropic it skips thinking blocks and keeps
        // only text blocks.
        Assert.Equal("Hello", OnlineProtocol.ReadAnswer(OnlineApiKind.OpenAi, """{"choices":[{"message":{"content":"Hello"}}]}"""));
        Assert.Equal("", OnlineProtocol.ReadAnswer(OnlineApiKind.OpenAi, """{"choices":[{"message":{"content":null}}]}"""));
        Assert.Equal("ab", OnlineProtocol.ReadAnswer(OnlineApiKind.OpenAi, """{"choices":[{"message":{"content":[{"text":"a"},{"text":"b"}]}}]}"""));
        Assert.Equal("Hi", OnlineProtocol.ReadAnswer(OnlineApiKind.Anthropic, """{"content":[{"type":"thinking","thinking":"x"},{"type":"text","text":"Hi"}]}"""));

        // StripThinking drops a closed think block and the whitespace after it. An opening tag
        // with no close makes the whole text count as thinking, so the result is empty.
        Assert.Equal("answer", OnlineProtocol.StripThinking("<think>plan</think>\n answer"));
        Assert.Equal("", OnlineProtocol.StripThinking("<think>ran out of tokens"));
    }

    [Fact]
    public void ChatModelsTakeTheOpenAiShape()
    {
        // The typed request is built by hand and serialised with no options. The part classes
        // themselves must therefore emit the type values text and image_url and the snake_case
        // image_url property.
        var request = new ChatRequest { Model = "gpt", Messages = [new RequestMessage { Content = [
            new TextRequestMessagePart { Text = "what is this?" },
            new ImageRequestMessagePart { ImageUrl = new ImageUrl { Url = "data:image/png;base64,AQID" } }] }] };

        var parts = JsonNode.Parse(JsonSerializer.Serialize(request))!["messages"]![0]!["content"]!.AsArray();
        Assert.Equal("text", (string?)parts[0]!["type"]);
        Assert.Equal("what is this?", (string?)parts[0]!["text"]);
        Assert.Equal("image_url", (string?)parts[1]!["type"]);
        Assert.Equal("data:image/png;base64,AQID", (string?)parts[1]!["image_url"]!["url"]);

        // Deserialising the response must tolerate extra fields such as index and finish_reason
        // while filling choices[0].message.content.
        var response = JsonSerializer.Deserialize<ChatResponse>("""{"choices":[{"index":0,"message":{"role":"assistant","content":"Hello"},"finish_reason":"stop"}]}""");
        Assert.Equal("Hello", response!.Choices![0].Message!.Content);
    }

    [Fact]
    public void ToolsAreDeclaredAndTheirCallsRead()
    {
        // One tool with a minimal object schema is declared in both formats. OpenAI nests the name
        // under function inside tools, while Anthropic puts the schema under input_schema.
        var tools = new[] { new ToolSpec("run", "Runs it", new JsonObject { ["type"] = "object" }) };
        var openAi = new JsonObject();
        OnlineProtocol.AddTools(openAi, OnlineApiKind.OpenAi, tools);
        Assert.Equal("run", (string?)openAi["tools"]![0]!["function"]!["name"]);
        var anthropic = new JsonObject();
        OnlineProtocol.AddTools(anthropic, OnlineApiKind.Anthropic, tools);
        Assert.Equal("object", (string?)anthropic["tools"]![0]!["input_schema"]!["type"]);

        // The OpenAI tool turn has thinking in its text and two calls, the second with arguments
        // that are not JSON.
        var turn = OnlineProtocol.ReadToolTurn(OnlineApiKind.OpenAi,
            """{"choices":[{"message":{"content":"<think>x</think>ok","tool_calls":[{"function":{"name":"run","arguments":"{\"cmd\":\"ls\"}"}},{"function":{"name":"bad","arguments":"not json"}}]}}]}""");
        // The text loses its thinking just as a plain answer does. The call with unparseable
        // arguments is still returned in its place, with an empty argument object, instead of
        // failing the whole turn.
        Assert.Equal("ok", turn.Text);
        Assert.Equal("ls", (string?)turn.Calls[0].Arguments["cmd"]);
        Assert.Empty(turn.Calls[1].Arguments);

        // Anthropic returns text and tool_use blocks side by side. Text blocks become Text, and
        // each tool_use input becomes a call's Arguments; here there is exactly one call.
        var claude = OnlineProtocol.ReadToolTurn(OnlineApiKind.Anthropic,
            """{"content":[{"type":"text","text":"sure"},{"type":"tool_use","name":"run","input":{"cmd":"pwd"}}]}""");
        Assert.Equal("sure", claude.Text);
        Assert.Equal("pwd", (string?)claude.Calls.Single().Arguments["cmd"]);
        // RefusesTools recognises an error body saying the model cannot do function calling, while
        // an unrelated error such as a bad key does not count.
        Assert.True(OnlineProtocol.RefusesTools("this model does not support function calling"));
        Assert.False(OnlineProtocol.RefusesTools("bad key"));
    }

    [Fact]
    public void StreamLinesGiveDeltasEndsAndErrors()
    {
        // Each stream line yields a tuple of text delta, end flag and error message. An OpenAI
        // delta carries text, and the bare [DONE] line ends the stream.
        Assert.Equal(("Hi", false, null), OnlineProtocol.ReadStreamLine(OnlineApiKind.OpenAi, """{"choices":[{"delta":{"content":"Hi"}}]}"""));
        Assert.Equal((null, true, null), OnlineProtocol.ReadStreamLine(OnlineApiKind.OpenAi, "[DONE]"));
        // For Anthropic: content_block_delta carries text, message_stop ends the stream, and ping
        // yields nothing without ending it. An error event both ends the stream and passes on its
        // message.
        Assert.Equal(("Yo", false, null), OnlineProtocol.ReadStreamLine(OnlineApiKind.Anthropic, """{"type":"content_block_delta","delta":{"text":"Yo"}}"""));
        Assert.Equal((null, true, null), OnlineProtocol.ReadStreamLine(OnlineApiKind.Anthropic, """{"type":"message_stop"}"""));
        Assert.Equal((null, false, null), OnlineProtocol.ReadStreamLine(OnlineApiKind.Anthropic, """{"type":"ping"}"""));
        Assert.Equal((null, true, "overloaded"), OnlineProtocol.ReadStreamLine(OnlineApiKind.Anthropic, """{"type":"error","error":{"message":"overloaded"}}"""));
    }

    [Fact]
    public void CutShortAnswersAreRecognised()
    {
        // CutShort reports an answer stopped by the token limit: finish_reason length for OpenAI,
        // stop_reason max_tokens for Anthropic. A normal stop, or a body that is not JSON, gives
        // false rather than an exception.
        Assert.True(OnlineProtocol.CutShort(OnlineApiKind.OpenAi, """{"choices":[{"finish_reason":"length"}]}"""));
        Assert.False(OnlineProtocol.CutShort(OnlineApiKind.OpenAi, """{"choices":[{"finish_reason":"stop"}]}"""));
        Assert.True(OnlineProtocol.CutShort(OnlineApiKind.Anthropic, """{"stop_reason":"max_tokens"}"""));
        Assert.False(OnlineProtocol.CutShort(OnlineApiKind.Anthropic, "not json"));
    }

    [Fact]
    public void RetryDelaysOnlyForTransientFailures()
    {
        // A 503 on attempt 0 waits 2 seconds and a 502 on attempt 2 waits 12. Attempt 3 gets null,
        // which means no further retry.
        Assert.Equal(TimeSpan.FromSeconds(2), OnlineProtocol.RetryDelay(HttpStatusCode.ServiceUnavailable, "", null, 0));
        Assert.Equal(TimeSpan.FromSeconds(12), OnlineProtocol.RetryDelay(HttpStatusCode.BadGateway, "", null, 2));
        Assert.Null(OnlineProtocol.RetryDelay(HttpStatusCode.BadGateway, "", null, 3));
        // A 400 gets no retry, and neither does a 429 whose body reports an exceeded quota.
        Assert.Null(OnlineProtocol.RetryDelay(HttpStatusCode.BadRequest, "", null, 0));
        Assert.Null(OnlineProtocol.RetryDelay(HttpStatusCode.TooManyRequests, "You exceeded your current quota", null, 0));
        // A plain 429 uses the suggested wait of 7 seconds as given. A suggested wait of 2 minutes
        // is refused with null instead of holding the request that long.
        Assert.Equal(TimeSpan.FromSeconds(7), OnlineProtocol.RetryDelay(HttpStatusCode.TooManyRequests, "", TimeSpan.FromSeconds(7), 0));
        Assert.Null(OnlineProtocol.RetryDelay(HttpStatusCode.TooManyRequests, "", TimeSpan.FromMinutes(2), 0));
    }

    [Fact]
    public void QuirksAreLearnedOneRefusalAtATime()
    {
        // Adjust reads a 400 body and returns the quirks with one more flag set. The
        // max_completion_tokens hint sets UseMaxCompletionTokens, and a later complaint about
        // temperature adds NoTemperature on top of that.
        var first = OnlineProtocol.Adjust(None, HttpStatusCode.BadRequest, "Use 'max_completion_tokens' instead.");
        Assert.Equal(None with { UseMaxCompletionTokens = true }, first);
        Assert.Equal(first! with { NoTemperature = true }, OnlineProtocol.Adjust(first!, HttpStatusCode.BadRequest, "Unsupported value: 'temperature'"));
        // A token limit reported as too large turns MoreTokens off and sets the third flag in its
        // place.
        Assert.Equal(new OnlineQuirks(false, false, true, false),
            OnlineProtocol.Adjust(None with { MoreTokens = true }, HttpStatusCode.BadRequest, "max_tokens: 16384 is too large, the maximum is 8192"));
        // Null means the error is not a quirk Adjust knows. That covers an unrelated 400 message,
        // and also a matching word in a 401, which is not read as a refusal of a parameter.
        Assert.Null(OnlineProtocol.Adjust(None, HttpStatusCode.BadRequest, "invalid image"));
        Assert.Null(OnlineProtocol.Adjust(None, HttpStatusCode.Unauthorized, "temperature"));
    }

    [Fact]
    public void ErrorsAreExplainedWithTheServersWords()
    {
        // Explain joins the provider name, a sentence chosen by status code with the code in
        // brackets, and the server's error.message at the end.
        Assert.Equal("OpenAI refused the key (401). Check the key and that it may use this model. Incorrect API key",
            OnlineProtocol.Explain("OpenAI", HttpStatusCode.Unauthorized, """{"error":{"message":"Incorrect API key"}}"""));
        // A JSON array wrapped around the error, as in this Gemini body, still gets the 404
        // explanation.
        Assert.StartsWith("Gemini does not know this model", OnlineProtocol.Explain("Gemini", HttpStatusCode.NotFound, """[{"error":{"message":"no"}}]"""));
        // With an empty body only the status sentence remains. A body that is not JSON is appended
        // as it stands.
        Assert.Equal("X has a problem right now (503). Try again later.", OnlineProtocol.Explain("X", HttpStatusCode.ServiceUnavailable, ""));
        Assert.EndsWith("plain text", OnlineProtocol.Explain("X", HttpStatusCode.BadRequest, "plain text"));
    }

    [Fact]
    public void ModelListsAreReadFromEveryShape()
    {
        // ReadModels accepts a data list of ids, a models list of names with the models/ prefix
        // removed, or a bare array of strings. It drops duplicates and empty names and sorts
        // ignoring case, so a comes before B.
        Assert.Equal(["a", "B"], OnlineProtocol.ReadModels("""{"data":[{"id":"B"},{"id":"a"},{"id":"a"}]}"""));
        Assert.Equal(["gemini-2.5-flash"], OnlineProtocol.ReadModels("""{"models":[{"name":"models/gemini-2.5-flash"}]}"""));
        Assert.Equal(["x"], OnlineProtocol.ReadModels("""["x", ""]"""));
        // A body with no list it knows gives an empty result rather than an error.
        Assert.Empty(OnlineProtocol.ReadModels("""{"object":"list"}"""));
    }

    [Fact]
    public void SettingsFindOnlyEnabledProvidersAndModels()
    {
        // The first provider keeps its default Enabled and the second is switched off.
        // OnlineSettings itself starts with its own Enabled switch off.
        var on = new OnlineProvider { Id = "p1", Name = "One", Models = [new OnlineModel { Id = "m" }] };
        var off = new OnlineProvider { Id = "p2", Name = "Two", Enabled = false, Models = [new OnlineModel { Id = "m" }] };
        var settings = new OnlineSettings { Providers = [on, off] };

        Assert.Null(settings.Find("p1::m")); // the master switch is off
        Assert.Empty(settings.Available());
        settings.Enabled = true;
        // Once the master switch is on, Find resolves provider::model to the provider object
        // itself. A disabled provider, an unknown model or a string without the separator all give
        // null.
        Assert.Same(on, settings.Find("p1::m")!.Value.Provider);
        Assert.Null(settings.Find("p2::m"));
        Assert.Null(settings.Find("p1::gone"));
        Assert.Null(settings.Find("garbage"));
        // Available lists only the enabled provider's model, as the reference string Find would
        // accept.
        Assert.Equal(["p1::m"], settings.Available().Select(a => a.Reference));

        // Parse splits at the first :: only, so the model id may itself contain ::. An empty model
        // part is refused.
        Assert.Equal(new OnlineModelRef("p", "a::b"), OnlineModelRef.Parse("p::a::b"));
        Assert.Null(OnlineModelRef.Parse("p::"));
        // A TimeoutSeconds above 600 is capped at 600.
        Assert.Equal(600, new OnlineSettings { TimeoutSeconds = 5000 }.TimeoutSeconds);
    }
}
