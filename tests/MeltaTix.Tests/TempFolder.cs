using MeltaTix.Core.Infrastructure;

namespace MeltaTix.Tests;

/// <summary>A temporary data folder and models folder, deleted after the test.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance gets its own folder under the system temp directory.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("meltatix-").FullName;

    public AppPaths Paths => new(Path.Combine(Root, "data"), Path.Combine(Root, "models"));

    public void Dispose()
    {
        // Only IOException is swallowed, so a file still held open does not fail the test; other
        // errors propagate.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
