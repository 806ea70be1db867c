using System.Net;
using MeltaTix.Core.Online;
using MeltaTix.Core.Settings;
using MeltaTix.Engines;
using MeltaTix.LlmStub;

namespace MeltaTix.Tests;

public class OnlineClientTests
{
    private static readonly LlmPrompt Ask = new([new LlmMessage("system", "Be short."), new LlmMessage("user", "What is this?")], 100, 0);

    [Fact]
    public async Task BothKindsAnswerWithTheImagesSent()
    {
        using var stub = new LlmStubServer(0, "k1");
        var openAi = new OnlineProvider { Name = "Stub", Kind = OnlineApiKind.OpenAi, BaseUrl = stub.BaseUrl };
        var anthropic = new OnlineProvider { Name = "Stub", Kind = OnlineApiKind.Anthropic, BaseUrl = stub.BaseUrl + "/" };

        using var gpt = new OnlineClient(openAi, "stub-vision", "k1", TimeSpan.FromSeconds(30));
        using var claude = new OnlineClient(anthropic, "stub-claude", "k1", TimeSpan.FromSeconds(30));

        Assert.Equal("stub-vision read: \"What is this?\" with 2 images.", await gpt.CompleteAsync(Ask, [[1], [2]]));
        Assert.Equal("stub-claude read: \"What is this?\" with 1 image.", await claude.CompleteAsync(Ask, [[1]]));
        Assert.Equal("stub-vision read: \"What is this?\" with 0 images.", await gpt.CompleteAsync(Ask));
        Assert.Equal(LlmStubServer.Models.Order(), await OnlineClient.ListModelsAsync(anthropic, "k1", default));
    }

    [Fact]
    public async Task AWrongKeyIsExplained()
    {
        using var stub = new LlmStubServer(0, "right");
        var provider = new OnlineProvider { Name = "Stub", Kind = OnlineApiKind.OpenAi, BaseUrl = stub.BaseUrl };
        using var client = new OnlineClient(provider, "stub-text", "wrong", TimeSpan.FromSeconds(30));

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.CompleteAsync(Ask));
        Assert.Equal("Stub refused the key (401). Check the key and that it may use this model. Incorrect API key provided.", error.Message);
        var list = await Assert.ThrowsAsync<HttpRequestException>(() => OnlineClient.ListModelsAsync(provider, "", default));
        Assert.Equal(HttpStatusCode.Unauthorized, list.StatusCode);
    }

    [Fact]
    public async Task AQuirkAndATransientFailureAreRetried()
    {
        var bodies = new List<string>();
        using var server = new LocalServer(context =>
        {
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            lock (bodies) bodies.Add(body);
            switch (bodies.Count)
            {
                case 1:
                    LocalServer.Send(context, 400, """{"error":{"message":"Unsupported parameter: 'max_tokens'. Use 'max_completion_tokens' instead."}}""");
                    break;
                case 2:
                    context.Response.Headers["Retry-After"] = "0";
                    LocalServer.Send(context, 503, "busy");
                    break;
                default:
                    LocalServer.Send(context, 200, """{"choices":[{"message":{"content":"<think>hm</think>done"},"finish_reason":"stop"}]}""");
                    break;
            }
        });
        var provider = new OnlineProvider { Name = "Local", BaseUrl = server.Url + "/v1" };
        using var client = new OnlineClient(provider, "reasoner", "", TimeSpan.FromSeconds(30));

        Assert.Equal("done", await client.CompleteAsync(Ask));
        Assert.Equal(3, bodies.Count);
        Assert.Contains("\"max_tokens\"", bodies[0]);
        Assert.Contains("\"max_completion_tokens\"", bodies[2]);

        using var again = new OnlineClient(provider, "reasoner", "", TimeSpan.FromSeconds(30));
        await again.CompleteAsync(Ask);
        Assert.Contains("\"max_completion_tokens\"", bodies[3]); // remembered for the model
    }

    [Fact]
    public async Task ACutShortAnswerIsRetriedOnceThenRefused()
    {
        var tokens = new List<string>();
        using var server = new LocalServer(context =>
        {
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            lock (tokens) tokens.Add(System.Text.Json.Nodes.JsonNode.Parse(body)!["max_tokens"]!.ToJsonString());
            LocalServer.Send(context, 200, """{"choices":[{"message":{"content":"half an ans"},"finish_reason":"length"}]}""");
        });
        var provider = new OnlineProvider { Name = "Local", BaseUrl = server.Url };
        using var client = new OnlineClient(provider, "short", "", TimeSpan.FromSeconds(30));

        await Assert.ThrowsAsync<InvalidOperationException>(() => client.CompleteAsync(Ask));
        Assert.Equal(["4096", "16384"], tokens);
    }

    [Fact]
    public async Task VisionEngineAsksTheChosenOnlineModel()
    {
        using var stub = new LlmStubServer(0, "k");
        var provider = new OnlineProvider { Id = "p", Name = "Stub", BaseUrl = stub.BaseUrl, ProtectedKey = "sealed-k", Models = [new OnlineModel { Id = "stub-vision" }] };
        var online = new OnlineSettings { Enabled = true, Providers = [provider] };
        var settings = new VisionSettings { OnlineModel = "p::stub-vision" };
        using var engine = new VisionEngine(settings) { OnlineModels = new OnlineVision(() => online, p => p.ProtectedKey[7..]) };

        var (text, used) = await engine.AskAsync("Read it.", [1, 2], default);

        Assert.Equal("stub-vision read: \"Read it.\" with 1 image.", text);
        Assert.Equal("Stub · stub-vision", used);
        Assert.Equal("Online: Stub · stub-vision", engine.Status);

        provider.Enabled = false;
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.AskAsync("Read it.", [1], default));
    }

    [Fact]
    public async Task VisionEngineWithNoModelSaysSo()
    {
        using var engine = new VisionEngine(new VisionSettings());

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.AskAsync("Read it.", [1], default));
        Assert.Contains("No AI model is set up", error.Message);
        Assert.StartsWith("No model yet", engine.Status);
        await engine.WarmUpAsync(default); // nothing to load
    }
}
