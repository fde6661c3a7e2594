using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services.Stores;

/// <summary>Games Steam has installed on this computer, straight from its own library records.</summary>
public static class SteamScanner
{
    private const int StateFlagInstalled = 4;

    /// <summary>App IDs that appear in Steam's library but are tools rather than games.</summary>
    private static readonly HashSet<string> IgnoredAppIds = ["228980"]; // Steamworks Common Redistributables

    /// <summary>
    /// The result holds each app ID once, and the first library listed wins. IO, access and
    /// argument errors are logged and the folder or manifest skipped.
    /// </summary>
    public static IReadOnlyList<DetectedGame> ScanInstalled(string steamPath)
    {
        var games = new List<DetectedGame>();
        var seen = new HashSet<string>();

        foreach (var library in GetLibraryFolders(steamPath))
        {
            var steamapps = Path.Combine(library, "steamapps");
            List<string> manifests;
            try
            {
                if (!Directory.Exists(steamapps)) continue;
                // ToList runs inside the try, so errors while enumerating are caught here rather
                // than in the loop below.
                manifests = Directory.EnumerateFiles(steamapps, "appmanifest_*.acf").ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Log.Error("Could not read a Steam library folder", ex); continue; }

            foreach (var manifest in manifests)
            {
                try
                {
                    if (new FileInfo(manifest).Length > 1_000_000) continue;  // a .acf is a few kilobytes; a megabyte is not one
                    var root = Vdf.Parse(File.ReadAllText(manifest)).Child("AppState");
                    if (root is null) continue;

                    var appId = root.Str("appid");
                    var name = root.Str("name");
                    var installDirName = root.Str("installdir");
                    // All three fields are required; a manifest missing any of them is skipped.
                    if (!StoreText.IsNumericId(appId) || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(installDirName)) continue;
                    if (IgnoredAppIds.Contains(appId) || IsTool(name)) continue;

                    // 4 is the "installed" bit; without it the folder is only a partial download.
                    if (!int.TryParse(root.Str("StateFlags"), out var flags) || (flags & StateFlagInstalled) == 0) continue;

                    var common = Path.Combine(steamapps, "common");
                    var installDir = Path.Combine(common, installDirName);
                    // installdir is read from the manifest, so the joined path must pass
                    // StoreText.IsInside against common before it is used.
                    if (!StoreText.IsInside(common, installDir) || !Directory.Exists(installDir)) continue;
                    // Marked seen only after every check passes, so a broken copy in one library
                    // does not hide a good copy in another.
                    if (!seen.Add(appId)) continue;  // the same game, in two libraries

                    games.Add(new DetectedGame(GameSource.Steam, appId, StoreText.CleanTitle(name), installDir));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                { Log.Error("Skipped unreadable Steam manifest " + Path.GetFileName(manifest), ex); }
            }
        }

        return games;
    }

    /// <summary>Steam's tools show up in the library like games: Proton, the Linux runtime, the redistributables.</summary>
    private static bool IsTool(string name) =>
        name.StartsWith("Proton", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("Steam Linux Runtime", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("Steamworks Common", StringComparison.OrdinalIgnoreCase);

    /// <summary>Every library Steam knows about, from its own list, with nonsense folders thrown out.</summary>
    private static IEnumerable<string> GetLibraryFolders(string steamPath)
    {
        // Steam's own folder goes first, so its copy of a game wins over any other library.
        var paths = new List<string> { steamPath };

        try
        {
            var vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf) && new FileInfo(vdf).Length <= 1_000_000)
            {
                var root = Vdf.Parse(File.ReadAllText(vdf)).Child("libraryfolders");
                if (root is not null)
                    foreach (var (key, node) in root.Children)
                        if (key.All(char.IsDigit))
                        {
                            // Both shapes are accepted: a plain string value, or a block with a
                            // path key.
                            var path = node.Value ?? node.Str("path");
                            if (!string.IsNullOrWhiteSpace(path)) paths.Add(path);
                        }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Log.Error("Could not read Steam libraryfolders.vdf", ex); }

        // Comparing full paths without case means a folder listed twice, or in another case, is
        // yielded once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            string fullPath;
            // A malformed path from the file is dropped rather than ending the scan.
            try { fullPath = Path.GetFullPath(path); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { continue; }
            if (Directory.Exists(fullPath) && seen.Add(fullPath)) yield return fullPath;
        }
    }
}
