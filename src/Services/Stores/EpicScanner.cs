using System.IO;
using System.Text.Json;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services.Stores;

/// <summary>
/// Finds games installed through the Epic Games Launcher.
///
/// Epic doesn't keep a simple install list, so this reads the launcher's own install
/// records: every game has a small .item file saying what it is, where it is, and what
/// catalog entry it came from. A game is only kept when everything needed to start it is
/// there and actually checks out - and it's launched through Epic itself, so Epic's own
/// launcher looks after opening the game.
///
/// Epic's record is not a list of games. It also lists Unreal Engine, every Unreal
/// plugin, the bundled C++ redistributables and add-ons - none of which is a game, and
/// none of which should have a cover, a genre or a row in the launcher's library. The test
/// is Epic's own classification - see `games` below - with a name check for what it leaves
/// unclassified.
/// </summary>
public static class EpicScanner
{
    /// <summary>
    /// Epic's data folder under the machine-wide application data folder.
    /// </summary>
    private static string EpicData =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic");

    /// <summary>
    /// Default folder the launcher writes its .item manifests to; it is always a candidate, even
    /// when the registry points somewhere else.
    /// </summary>
    private static string DefaultManifestDirectory =>
        Path.Combine(EpicData, "EpicGamesLauncher", "Data", "Manifests");

    private static string LauncherInstalledFile =>
        Path.Combine(EpicData, "UnrealEngineLauncher", "LauncherInstalled.dat");

    /// <summary>
    /// Epic records where its manifests are kept: the EOS key first, then the launcher's
    /// own data path. Anything that isn't an existing folder is skipped, and the default
    /// is tried too - a machine can have manifests in both.
    /// </summary>
    private static List<string> ManifestDirectories()
    {
        // Order matters: manifests are read folder by folder in this order, and the first valid
        // record for an app name wins, so an earlier folder beats a later one.
        var candidates = new List<string?>
        {
            ReadRegistry(@"HKEY_CURRENT_USER\Software\Epic Games\EOS", "ModSdkMetadataDir"),
            Combine(ReadRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Epic Games\EpicGamesLauncher", "AppDataPath"), "Manifests"),
            Combine(ReadRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Epic Games\EpicGamesLauncher", "AppDataPath"), "Manifests"),
            DefaultManifestDirectory
        };

        var folders = new List<string>();
        foreach (string? candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            try
            {
                // Registry values can carry surrounding spaces or quotes; GetFullPath normalises
                // the rest so one folder written two ways compares equal.
                string full = Path.GetFullPath(candidate.Trim().Trim('"'));
                // A relative or drive-less value would resolve against the current folder,
                // which is somewhere this program has no business reading Epic data from.
                if (!Path.IsPathRooted(full) || !Directory.Exists(full)) continue;
                // Compared without a trailing separator and ignoring case, so "C:\Epic\Manifests\"
                // and "c:\epic\manifests" count once.
                if (!folders.Contains(full.TrimEnd('\\', '/'), StringComparer.OrdinalIgnoreCase))
                    folders.Add(full.TrimEnd('\\', '/'));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }
        return folders;
    }

    /// <summary>
    /// A missing key or a value that isn't a string both come back as null.
    /// </summary>
    private static string? ReadRegistry(string key, string name)
    {
        try { return Microsoft.Win32.Registry.GetValue(key, name, null) as string; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException) { return null; }
    }

    /// <summary>
    /// An empty value or one Path.Combine rejects gives null, which the caller skips.
    /// </summary>
    private static string? Combine(string? folder, string child)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        try { return Path.Combine(folder.Trim().Trim('"'), child); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Epic is "available" when either a manifest folder or the launcher's own list of
    /// installed games is there.
    /// </summary>
    public static bool IsAvailable
    {
        get
        {
            // The availability check never throws; any failure reads as "not available".
            try { return ManifestDirectories().Count > 0 || File.Exists(LauncherInstalledFile); }
            catch { return false; }
        }
    }

    /// <summary>
    /// Epic's own list of installed games: app name to install folder. A .item manifest's
    /// recorded folder can be out of date, so this list is the fallback for it. Read
    /// defensively: when it can't be read the manifests alone are used.
    /// </summary>
    private static Dictionary<string, string> ReadLauncherInstalled()
    {
        var folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(LauncherInstalledFile)) return folders;
            // A file over 5 MB is treated as unreadable and gives an empty list, the same as a
            // missing file.
            if (new FileInfo(LauncherInstalledFile).Length > 5_000_000) return folders;

            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(LauncherInstalledFile));
            if (!doc.RootElement.TryGetProperty("InstallationList", out var list) || list.ValueKind != JsonValueKind.Array)
                return folders;
            foreach (var entry in list.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                string? appName = Str(entry, "AppName");
                string? location = Str(entry, "InstallLocation");
                // A repeated AppName keeps the last entry; entries with an unsafe name or no
                // location are dropped.
                if (StoreText.IsSafeId(appName) && !string.IsNullOrWhiteSpace(location)) folders[appName!] = location!;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { Log.Error("Could not read Epic's list of installed games", ex); }
        return folders;
    }

    /// <summary>
    /// Epic's own covers for the games in its catalog cache, keyed by catalog namespace
    /// and item id. The cache is looked for in the default data folder and beside every
    /// manifest folder.
    /// </summary>
    private static Dictionary<string, string> ReadCatalogCovers(IEnumerable<string> manifestFolders)
    {
        var covers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The default cache goes first, so its cover wins for a key that several caches share.
        var files = new List<string> { Path.Combine(EpicData, "EpicGamesLauncher", "Data", "Catalog", "catcache.bin") };
        foreach (string folder in manifestFolders)
        {
            try
            {
                // Trimmed first so the parent really is the parent: "...\Data\Manifests\" gives
                // "...\Data", then "...\Data\Catalog\catcache.bin".
                string? parent = Path.GetDirectoryName(folder.TrimEnd('\\', '/'));
                if (!string.IsNullOrEmpty(parent)) files.Add(Path.Combine(parent, "Catalog", "catcache.bin"));
            }
            catch (Exception ex) when (ex is ArgumentException or PathTooLongException) { }
        }

        foreach (string file in files.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // A cache over 64 MB is skipped rather than loaded whole.
                if (!File.Exists(file) || new FileInfo(file).Length > 64_000_000) continue;

                string text = File.ReadAllText(file).Trim();
                byte[] data;
                // Base64 is tried first; text that isn't Base64 is parsed as JSON as it stands.
                try { data = Convert.FromBase64String(text); }
                catch (FormatException) { data = System.Text.Encoding.UTF8.GetBytes(text); } // older caches are plain JSON

                using JsonDocument doc = JsonDocument.Parse(data);
                if (doc.RootElement.ValueKind != JsonValueKind.Array) continue;
                foreach (var item in doc.RootElement.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    string? ns = Str(item, "namespace");
                    string? id = Str(item, "id");
                    if (!StoreText.IsSafeId(ns) || !StoreText.IsSafeId(id)) continue;
                    string? cover = EpicAccount.CoverOf(item);
                    // TryAdd keeps the first cover seen for a key, so files read earlier win.
                    if (cover != null) covers.TryAdd(ns + ":" + id, cover);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
            { Log.Info($"Epic's catalog cache couldn't be read ({ex.GetType().Name}); Epic covers come from other sources"); }
        }
        return covers;
    }

    /// <summary>Epic categories that mark a record as something other than a game.</summary>
    internal static readonly string[] NotGameCategories = ["engines", "plugins", "addons", "digitalextras"];

    public static IReadOnlyList<DetectedGame> ScanInstalled()
    {
        var games = new List<DetectedGame>();
        // App names are compared ignoring case, here and in the launcher's list.
        var seenAppNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Read every folder Epic records, not just one - a machine can have manifests in
        // the EOS-recorded folder as well as the default.
        var manifestFolders = ManifestDirectories();
        var launcherInstalled = ReadLauncherInstalled();
        var epicCovers = ReadCatalogCovers(manifestFolders);
        var manifests = new List<string>();
        foreach (string folder in manifestFolders)
        {
            try { manifests.AddRange(Directory.EnumerateFiles(folder, "*.item")); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Log.Error("Could not read Epic manifests in " + folder, ex); }
        }

        // These counts only feed the summary log.
        int notGames = 0, unfinished = 0, missing = 0, broken = 0;
        foreach (string manifest in manifests)
        {
            try
            {
                // A manifest that can't be a real one is skipped before it's read.
                if (new FileInfo(manifest).Length > 1_000_000) continue;
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(manifest));
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) continue;

                // Checked before anything else, so an unfinished install is never counted as
                // missing or as not a game.
                if (root.TryGetProperty("bIsIncompleteInstall", out var inc) && inc.ValueKind == JsonValueKind.True)
                {
                    unfinished++;
                    continue; // mid-download or mid-install
                }

                string? appName = Str(root, "AppName");

                // Engines, plugins, add-ons and extras are marked so by Epic's own
                // classification; a record that is also in "games" stays.
                if (root.TryGetProperty("AppCategories", out var cats) && cats.ValueKind == JsonValueKind.Array)
                {
                    // Non-string entries are ignored; a null string becomes "" and matches
                    // nothing.
                    var categories = cats.EnumerateArray()
                        .Where(c => c.ValueKind == JsonValueKind.String).Select(c => c.GetString() ?? "").ToList();
                    // "games" overrides any non-game category; no categories, or only unknown
                    // ones, lets the record through to the name checks.
                    if (!categories.Contains("games", StringComparer.OrdinalIgnoreCase)
                        && categories.Any(c => NotGameCategories.Contains(c, StringComparer.OrdinalIgnoreCase)))
                    { notGames++; continue; }
                }

                // Unreal Engine builds and their redistributables are named UE_*, classified or not.
                if (appName != null && appName.StartsWith("UE_", StringComparison.OrdinalIgnoreCase)) { notGames++; continue; }

                // A record naming itself as its main game is a base game and is kept.
                string? parentApp = Str(root, "MainGameAppName");
                if (!string.IsNullOrEmpty(parentApp) && !string.Equals(parentApp, appName, StringComparison.OrdinalIgnoreCase))
                { notGames++; continue; } // extras declare the game they belong to

                string? displayName = Str(root, "DisplayName");
                string? installDir = Str(root, "InstallLocation");
                string? launchExe = Str(root, "LaunchExecutable");
                // Records without a safe app name or a display name are dropped without being
                // counted.
                if (!StoreText.IsSafeId(appName) || string.IsNullOrWhiteSpace(displayName)) continue;

                if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir))
                {
                    // The manifest's recorded folder can be out of date; the launcher's own
                    // list is the fallback.
                    if (launcherInstalled.TryGetValue(appName!, out var fromLauncher) && Directory.Exists(fromLauncher))
                        installDir = fromLauncher;
                }
                // Checked again after the fallback: neither source gave an existing folder.
                if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir))
                { missing++; continue; }

                // Done after the validity checks, so an invalid copy in an earlier folder doesn't
                // block a valid one in a later folder.
                if (!seenAppNames.Add(appName!)) continue;

                string? ns = Str(root, "CatalogNamespace");
                string? catalogId = Str(root, "CatalogItemId");

                string? launchUri = null;
                string? folderExe = null;
                // Namespace, item id and app name joined by encoded colons. For "ns1", "item9" and
                // "Foo" this gives apps/ns1%3Aitem9%3AFoo?action=launch&silent=true.
                if (StoreText.IsSafeId(ns) && StoreText.IsSafeId(catalogId))
                {
                    // Epic's own protocol handler - the launcher looks the game up in its
                    // catalog and starts it.
                    launchUri = $"com.epicgames.launcher://apps/{ns}%3A{catalogId}%3A{appName}?action=launch&silent=true";
                }
                else if (!string.IsNullOrWhiteSpace(launchExe))
                {
                    // Last resort only: the manifest's own launch path, kept inside its folder.
                    string candidate = Path.GetFullPath(Path.Combine(installDir, launchExe));
                    // A path that leaves the install folder or doesn't exist drops the record
                    // without a count.
                    if (!StoreText.IsInside(installDir, candidate) || !File.Exists(candidate)) continue;
                    folderExe = candidate;
                }
                else continue; // no safe identity and no executable - nothing to show or to launch

                // Same "namespace:id" key that ReadCatalogCovers builds; no cover without both
                // ids.
                string? cover = StoreText.IsSafeId(ns) && StoreText.IsSafeId(catalogId)
                    ? epicCovers.GetValueOrDefault(ns + ":" + catalogId) : null;
                games.Add(new DetectedGame(GameSource.Epic, appName!, StoreText.CleanTitle(displayName!), installDir,
                    ExecutablePath: folderExe,
                    Arguments: null, WorkingDirectory: null,
                    LaunchUri: launchUri, ArtworkUrl: cover));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException)
            { broken++; Log.Error("Skipped unreadable Epic manifest " + Path.GetFileName(manifest), ex); }
        }

        // One summary line, so a short list can be traced to the skip that caused it.
        Log.Info($"Epic scan: {manifestFolders.Count} manifest folder(s), {manifests.Count} manifest(s), " +
                 $"{launcherInstalled.Count} in the launcher's list, {games.Count} game(s) found; skipped {notGames} not games, " +
                 $"{unfinished} unfinished installs, {missing} whose folder is missing, {broken} unreadable; " +
                 $"{games.Count(g => g.ArtworkUrl != null)} with Epic's own cover");
        return games;
    }

    /// <summary>
    /// Null when the property is missing or not a JSON string.
    /// </summary>
    private static string? Str(JsonElement e, string name)
    {
        return e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    }
}
