// STAND-IN: starts the stand-in model server (LlmStubServer) until Enter or Ctrl+C.
// Usage: dotnet run --project stubs/MeltaTix.LlmStub -- [port] [key]
using MeltaTix.LlmStub;

var port = args.Length > 0 ? int.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture) : 8089;
var key = args.Length > 1 ? args[1] : "stub-key";
using var server = new LlmStubServer(port, key);
Console.WriteLine($"Stand-in model server at {server.BaseUrl} (key: {key}); models: {string.Join(", ", LlmStubServer.Models)}. Enter stops it.");
Console.ReadLine();
