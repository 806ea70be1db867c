using System.Net;
using System.Net.Sockets;

namespace MeltaTix.Tests;

/// <summary>A test's own HTTP listener on 127.0.0.1: each request goes to the handler.</summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalServer(Action<HttpListenerContext> handler)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                try { handler(context); }
                finally { context.Response.Close(); }
            }
        });
    }

    public int Port { get; }

    public string Url => $"http://127.0.0.1:{Port}";

    public static void Send(HttpListenerContext context, int status, string body)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.OutputStream.Write(bytes);
    }

    public void Dispose() => _listener.Close();
}
