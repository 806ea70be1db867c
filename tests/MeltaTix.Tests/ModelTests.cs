using System.Net;
using MeltaTix.Core.Models;
using MeltaTix.Engines;
using Rigel.Shared.Models;

namespace MeltaTix.Tests;

public class ModelTests
{
    private static readonly byte[] Content = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();

    /// <summary>Serves <see cref="Content"/> at any path, honouring a Range request; records the ranges asked for.</summary>
    private static LocalServer FileServer(List<string?> ranges) => new(context =>
    {
        var range = context.Request.Headers["Range"];
        lock (ranges) ranges.Add(range);
        var from = range is null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
        if (range is not null)
        {
            context.Response.StatusCode = 206;
            context.Response.Headers["Content-Range"] = $"bytes {from}-{Content.Length - 1}/{Content.Length}";
        }
        context.Response.ContentLength64 = Content.Length - from;
        context.Response.OutputStream.Write(Content, from, Content.Length - from);
    });

    [Fact]
    public async Task DownloadsAWholeFileAndReportsProgress()
    {
        using var temp = new TempFolder();
        var ranges = new List<string?>();
        using var server = FileServer(ranges);
        var reports = new List<(long Received, long Total)>();

        var path = await ModelDownload.DownloadAsync(server.Url + "/files/model%20a.gguf?download=true", temp.Root, new SyncProgress(reports.Add), default);

        Assert.Equal(Path.Combine(temp.Root, "model a.gguf"), path);
        Assert.Equal(Content, File.ReadAllBytes(path));
        Assert.Equal((Content.Length, Content.Length), reports[^1]);
        Assert.Equal([null], ranges);
        Assert.Equal(path, await ModelDownload.DownloadAsync(server.Url + "/files/model%20a.gguf", temp.Root, null, default)); // already there
        Assert.Single(ranges);
    }

    [Fact]
    public async Task AStoppedDownloadContinuesWhereItStopped()
    {
        using var temp = new TempFolder();
        var ranges = new List<string?>();
        using var server = FileServer(ranges);
        File.WriteAllBytes(Path.Combine(temp.Root, "m.gguf.part"), Content[..100_000]);

        var path = await ModelDownload.DownloadAsync(server.Url + "/m.gguf", temp.Root, null, default);

        Assert.Equal(["bytes=100000-"], ranges);
        Assert.Equal(Content, File.ReadAllBytes(path));
        Assert.False(File.Exists(path + ".part"));
    }

    [Fact]
    public void DirectUrlTakesOnlyModelFileLinks()
    {
        Assert.Equal("https://huggingface.co/org/repo/resolve/main/model-Q4.gguf",
            ModelDownload.DirectUrl(" https://huggingface.co/org/repo/blob/main/model-Q4.gguf "));
        Assert.Equal("https://example.com/ggml-base.bin", ModelDownload.DirectUrl("https://example.com/ggml-base.bin"));
        Assert.Null(ModelDownload.DirectUrl("https://huggingface.co/org/repo"));
        Assert.Null(ModelDownload.DirectUrl("https://example.com/weights.bin"));
        Assert.Null(ModelDownload.DirectUrl("ftp://example.com/model.gguf"));
        Assert.Null(ModelDownload.DirectUrl("not a link"));
        Assert.Equal("a b.gguf", ModelDownload.FileName("https://x.org/d/a%20b.gguf?download=1"));
    }

    [Fact]
    public void LibraryScansTheFolderAndRemembersModelsKeptElsewhere()
    {
        using var temp = new TempFolder();
        var root = Path.Combine(temp.Root, "models");
        Gguf(Path.Combine(root, "vision", "qwen", "qwen.gguf"));
        Gguf(Path.Combine(root, "vision", "qwen", "mmproj-qwen.gguf"));
        Gguf(Path.Combine(root, "chat", "small.gguf"));
        File.WriteAllText(Path.Combine(root, "chat", "broken.gguf"), "nope");
        var elsewhere = Path.Combine(temp.Root, "elsewhere", "mine.gguf");
        Gguf(elsewhere);
        var library = new ModelLibrary(root);
        var changes = 0;
        Action changed = () => changes++;
        ModelLibrary.Changed += changed;
        try
        {
            Assert.Equal(["small", "qwen"], library.All().Select(m => m.Name));
            var vision = Assert.Single(library.For(LibraryModelKind.Vision));
            Assert.Equal(Path.Combine(root, "vision", "qwen", "mmproj-qwen.gguf"), vision.ProjectorPath);
            Assert.False(vision.UserAdded);

            var added = library.Add(elsewhere, LibraryModelKind.Chat, name: "My model", sourceUrl: "https://x/mine.gguf");
            var reloaded = new ModelLibrary(root).All();
            Assert.Equal("My model", reloaded[0].Name);
            Assert.True(reloaded[0].UserAdded && reloaded[0].Exists);
            Assert.Equal("Chat", reloaded[0].KindText);

            library.Remove(added);
            Assert.DoesNotContain(new ModelLibrary(root).All(), m => m.Path == elsewhere);
            Assert.True(File.Exists(elsewhere));
            Assert.Equal(2, changes);
            Assert.Throws<FileNotFoundException>(() => library.Add(elsewhere + ".gone", LibraryModelKind.Chat));
        }
        finally
        {
            ModelLibrary.Changed -= changed;
        }
    }

    [Fact]
    public void DetectSaysWhatAFileIs()
    {
        using var temp = new TempFolder();
        var model = Path.Combine(temp.Root, "m.gguf");
        Gguf(model);
        Assert.Equal((LibraryModelKind.Chat, null, null), ModelLibrary.Detect(model));
        Gguf(Path.Combine(temp.Root, "mmproj-m.gguf"));
        Assert.Equal((LibraryModelKind.Vision, Path.Combine(temp.Root, "mmproj-m.gguf"), null), ModelLibrary.Detect(model));

        Assert.Contains("projector", ModelLibrary.Detect(Path.Combine(temp.Root, "mmproj-m.gguf")).Problem);
        File.WriteAllText(Path.Combine(temp.Root, "bad.gguf"), "x");
        Assert.Contains("not a GGUF model", ModelLibrary.Detect(Path.Combine(temp.Root, "bad.gguf")).Problem);
        File.WriteAllText(Path.Combine(temp.Root, "notes.txt"), "x");
        Assert.Contains("Only .gguf", ModelLibrary.Detect(Path.Combine(temp.Root, "notes.txt")).Problem);
        Assert.NotNull(ModelLibrary.Detect(Path.Combine(temp.Root, "missing.gguf")).Problem);
    }

    [Fact]
    public async Task CatalogDownloadsBothFilesIntoTheModelsOwnFolder()
    {
        using var temp = new TempFolder();
        var paths = temp.Paths;
        var ranges = new List<string?>();
        using var server = FileServer(ranges);
        var model = new VisionModel("test", "Test", false, "1 MB", "", "MIT", server.Url + "/m/Test-Q4.gguf", server.Url + "/m/mmproj-Test.gguf");

        Assert.Equal(Path.Combine(paths.VisionModelsDir, "test", "Test-Q4.gguf"), ModelDownloader.MainPath(model, paths));
        Assert.False(ModelDownloader.HasPartialDownload(model, paths));
        Directory.CreateDirectory(Path.GetDirectoryName(ModelDownloader.MainPath(model, paths))!);
        File.WriteAllBytes(ModelDownloader.MainPath(model, paths) + ".part", [1]);
        Assert.True(ModelDownloader.HasPartialDownload(model, paths));

        DownloadProgress last = default;
        await ModelDownloader.DownloadAsync(model, paths, new SyncProgress<DownloadProgress>(p => last = p), default);

        Assert.True(ModelDownloader.IsDownloaded(model, paths));
        Assert.False(ModelDownloader.HasPartialDownload(model, paths));
        Assert.Equal(File.ReadAllBytes(ModelDownloader.ProjectorPath(model, paths)), Content);
        Assert.Equal(2L * Content.Length, last.Total);
        Assert.Equal(1.0, last.Fraction);
        ModelDownloader.Delete(model, paths);
        Assert.False(ModelDownloader.IsDownloaded(model, paths));
    }

    private static void Gguf(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, [(byte)'G', (byte)'G', (byte)'U', (byte)'F', 3, 0, 0, 0]);
    }

    private sealed class SyncProgress(Action<(long, long)> report) : IProgress<(long Received, long Total)>
    {
        public void Report((long Received, long Total) value) => report(value);
    }

    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
