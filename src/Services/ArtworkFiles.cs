using System.IO;
using Melrizo.Core;

namespace Melrizo.Services;

/// <summary>
/// Removes cached artwork <b>only from inside the artwork folder</b>. Callers pass stored file paths;
/// a corrupted or hostile path must never delete an arbitrary file, so the resolved path is required
/// to start with the resolved artwork directory plus a separator.
/// </summary>
public static class ArtworkFiles
{
    public static void TryDelete(string? path)
    {
        TryDeleteIn(AppPaths.ArtworkDirectory, path);
    }

    /// <summary>Deletes the file only if it lies inside <paramref name="folder"/>.</summary>
    public static void TryDeleteIn(string folder, string? path)
    {
        try
        {
            // A null or empty path does nothing.
            if (string.IsNullOrEmpty(path)) return;
            // Full paths resolve ".." segments and relative paths first, so "artwork\..\file"
            // fails the prefix test. The case-insensitive compare matches Windows file names.
            var resolvedArtwork = Path.GetFullPath(folder);
            var prefix = resolvedArtwork + Path.DirectorySeparatorChar;
            // The resolved file must live *inside* the folder. A sibling whose name merely begins with
            // the folder's path (…\images-old\…) must not pass, hence the separator in the prefix.
            if (Path.GetFullPath(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && File.Exists(path))
                File.Delete(path);
        }
        // Swallowed: artwork cleanup never fails the operation that requested it.
        catch (Exception e) { Log.Error("Could not delete cached artwork", e); }
    }
}
