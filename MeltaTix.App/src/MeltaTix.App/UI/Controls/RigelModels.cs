using System.IO;
using Rigel.Shared.Models;
using MeltaTix.App.Services;

namespace MeltaTix.App.UI.Controls;

/// <summary>
/// The models every other page shares: the models folder is scanned, and models kept elsewhere are
/// remembered. New downloads and switches elsewhere show up here without a restart.
/// </summary>
internal static class RigelModels
{
    /// <summary>
    /// A new library is built on every call, so AppHost.Current must already be set.
    /// </summary>
    public static ModelLibrary Library() => new(AppHost.Current.Paths.SharedModelsRoot);

    /// <summary>Record a model that is already on disk under any folder, without copying it.</summary>
    public static void Remember(string path, LibraryModelKind kind, string? projector = null)
    {
        try
        {
            // Files under the shared root are skipped because the folder scan already finds them.
            // The comparison ignores case.
            if (File.Exists(path) && !path.StartsWith(AppHost.Current.Paths.SharedModelsRoot, StringComparison.OrdinalIgnoreCase))
            {
                Library().Add(path, kind, projector: projector);
            }
        }
        catch (Exception error)
        {
            // Failures are logged and not thrown, so callers continue either way.
            Rigel.Shared.Log.Warn("Adding the model to the library failed", error);
        }
    }
}
