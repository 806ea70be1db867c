using System.Net;
using System.Net.Http.Headers;

namespace Rigel.Shared.Models;

/// <summary>
/// Downloads of model files (and tools) from a link. A download goes to a ".part" file first, so a
/// stopped download continues where it stopped the next time.
/// </summary>
public static class ModelDownload
{
    /// <summary>
    /// One client serves every download.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>A direct link to a .gguf or ggml-*.bin file; a Hugging Face page link ("/blob/") is turned
    /// into its download link ("/resolve/"). Null for anything else.</summary>
    public static string? DirectUrl(string? text)
    {
        // Only absolute http and https links pass.
        if (!Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return null;
        var url = uri.AbsoluteUri;
        // EndsWith also accepts subdomains of huggingface.co.
        if (uri.Host.EndsWith("huggingface.co", StringComparison.OrdinalIgnoreCase))
            url = url.Replace("/blob/", "/resolve/", StringComparison.Ordinal);
        var name = FileName(url);
        var usable = name.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase)
                     || (name.StartsWith("ggml-", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase));
        return usable ? url : null;
    }

    /// <summary>The file name a link downloads to: its last path segment, unescaped.</summary>
    public static string FileName(string url)
    {
        var path = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : url.Split('?')[0];
        return Uri.UnescapeDataString(path.TrimEnd('/').Split('/')[^1]);
    }

    /// <summary>Downloads <paramref name="url"/> into <paramref name="folder"/> and returns the saved file.
    /// Reports (received, total) bytes; total is 0 while unknown. A file already there is taken as done.</summary>
    public static async Task<string> DownloadAsync(string url, string folder, IProgress<(long Received, long Total)>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, FileName(url));
        if (File.Exists(target)) return target;
        var part = target + ".part";
        var have = File.Exists(part) ? new FileInfo(part).Length : 0;

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Asks for everything from the first missing byte: 1,000,000 bytes in the part file sends
        // "bytes=1000000-".
        if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && have > 0)
        {
            // The part file already holds everything.
            File.Move(part, target);
            return target;
        }
        response.EnsureSuccessStatusCode();
        var resumed = response.StatusCode == HttpStatusCode.PartialContent;
        if (!resumed) have = 0; // the server ignored the range: start again
        // Content-Range gives the full size when resuming; otherwise Content-Length plus what is
        // already there, and 0 when neither is sent. Resuming at 1,000 bytes with Content-Length
        // 9,000 gives 10,000.
        var total = response.Content.Headers.ContentRange?.Length
                    ?? (response.Content.Headers.ContentLength is { } length ? length + have : 0);

        // A resumed download appends; otherwise Create truncates the part file.
        await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var file = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, useAsync: true))
        {
            var buffer = new byte[1 << 16];
            var reported = DateTime.MinValue;
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                have += read;
                // At most one report per 200 ms; the first chunk reports at once because reported
                // starts at MinValue.
                if (DateTime.UtcNow - reported > TimeSpan.FromMilliseconds(200))
                {
                    reported = DateTime.UtcNow;
                    progress?.Report((have, total));
                }
            }
        }
        // The part file stays, so the next call resumes from it; with total unknown, any length
        // passes.
        if (total > 0 && have < total)
            throw new IOException($"The download ended early ({have:N0} of {total:N0} bytes). Download again to continue.");
        progress?.Report((have, total));
        // The part file becomes the target only once complete.
        File.Move(part, target, overwrite: true);
        return target;
    }

    private static HttpClient CreateClient()
    {
        // The default 100-second timeout would end large downloads, so only ct stops them.
        var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MeltaTix/1.1");
        return client;
    }
}
