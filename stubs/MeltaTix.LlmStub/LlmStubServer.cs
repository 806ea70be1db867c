// STAND-IN: not a model. A small local HTTP server that speaks the two online APIs MeltaTix uses —
// OpenAI-compatible (/v1/models, /v1/chat/completions) and Anthropic (/v1/messages) — because no
// real model server can be had here. Its answers are computed from the request: what the last user
// turn asked and how many images came with it. A wrong or missing key gets 401 with an error body
// shaped as each provider sends it.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MeltaTix.LlmStub;

public sealed class LlmStubServer : IDisposable
{
    public static readonly string[] Models = ["stub-vision", "stub-text", "stub-claude"];

    private readonly HttpListener _listener = new();
    private readonly string _key;
    private readonly Task _loop;

    /// <summary>Listens on 127.0.0.1 at <paramref name="port"/> (0: a free port) and accepts only <paramref name="key"/>.</summary>
    public LlmStubServer(int port, string key)
    {
        _key = key;
        for (var tries = 0; ; tries++)
        {
            Port = port != 0 ? port : FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            try { _listener.Start(); break; }
            catch (HttpListenerException) when (port == 0 && tries < 5) { _listener.Prefixes.Clear(); }
        }
        _loop = Task.Run(LoopAsync);
    }

    public int Port { get; }

    /// <summary>The address to give a provider: http://127.0.0.1:PORT/v1.</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}/v1";

    private static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        var anthropic = path == "/v1/messages" || request.Headers["anthropic-version"] is not null;
        var key = anthropic ? request.Headers["x-api-key"] : request.Headers["Authorization"]?.Replace("Bearer ", "");
        try
        {
            if (key != _key)
            {
                Send(context, 401, anthropic
                    ? new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = "authentication_error", ["message"] = "invalid x-api-key" } }
                    : new JsonObject { ["error"] = new JsonObject { ["message"] = "Incorrect API key provided.", ["type"] = "invalid_request_error", ["code"] = "invalid_api_key" } });
                return;
            }
            switch (request.HttpMethod, path)
            {
                // The model list is fixed to Models, and each entry has only id and object,
                // whereas the OpenAI models endpoint also gives fields such as created and
                // owned_by.
                case ("GET", "/v1/models"):
                    Send(context, 200, new JsonObject
                    {
                        ["object"] = "list",
                        ["data"] = new JsonArray(Models.Select(m => (JsonNode)new JsonObject { ["id"] = m, ["object"] = "model" }).ToArray()),
                    });
                    return;
                case ("POST", "/v1/chat/completions"):
                    Send(context, 200, OpenAiAnswer(Read(request)));
                    return;
                case ("POST", "/v1/messages"):
                    Send(context, 200, AnthropicAnswer(Read(request)));
                    return;
                default:
                    Send(context, 404, new JsonObject { ["error"] = new JsonObject { ["message"] = $"No route {request.HttpMethod} {path}." } });
                    return;
            }
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or KeyNotFoundException or NullReferenceException)
        {
            Send(context, 400, new JsonObject { ["error"] = new JsonObject { ["message"] = "Bad request: " + e.Message } });
        }
    }

    private static JsonObject Read(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        return JsonNode.Parse(reader.ReadToEnd())!.AsObject();
    }

    /// <summary>What the answer says: the last user turn's text and how many images it carried.</summary>
    private static string Reply(string model, string asked, int images) =>
        $"{model} read: \"{asked}\" with {images} image{(images == 1 ? "" : "s")}.";

    private static JsonObject OpenAiAnswer(JsonObject body)
    {
        var model = (string)body["model"]!;
        var last = body["messages"]!.AsArray().Last(m => (string?)m!["role"] == "user")!["content"]!;
        var (asked, images) = last is JsonArray parts
            ? (string.Concat(parts.Where(p => (string?)p!["type"] == "text").Select(p => (string?)p!["text"])),
               parts.Count(p => (string?)p!["type"] == "image_url"))
            : ((string)last!, 0);
        // The completion has a fixed id and no usage block, unlike the OpenAI API, which gives
        // each completion its own id and reports token usage.
        return new JsonObject
        {
            ["id"] = "chatcmpl-stub",
            ["object"] = "chat.completion",
            ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = Reply(model, asked, images) },
                ["finish_reason"] = "stop",
            }),
        };
    }

    private static JsonObject AnthropicAnswer(JsonObject body)
    {
        var model = (string)body["model"]!;
        // Content must be an array of blocks here. A plain string, which the Anthropic API also
        // accepts, makes AsArray throw InvalidOperationException, so the request gets 400.
        var blocks = body["messages"]!.AsArray().Last(m => (string?)m!["role"] == "user")!["content"]!.AsArray();
        var asked = string.Join(" ", blocks.Where(b => (string?)b!["type"] == "text").Select(b => (string?)b!["text"]));
        var images = blocks.Count(b => (string?)b!["type"] == "image");
        // The message has a fixed id and no usage block, unlike the Anthropic API, which gives
        // each message its own id and reports token usage.
        return new JsonObject
        {
            ["id"] = "msg_stub",
            ["type"] = "message",
            ["role"] = "assistant",
            ["model"] = model,
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = Reply(model, asked, images) }),
            ["stop_reason"] = "end_turn",
        };
    }

    private static void Send(HttpListenerContext context, int status, JsonObject body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        _loop.Wait(TimeSpan.FromSeconds(5));
    }
}
