using Melrizo.Core;
using Melrizo.Models;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Melrizo.Services.SaveSync;

/// <summary>
/// Keeps a local copy of the Ludusavi manifest, which lists where games keep their saves,
/// and matches its entries against the games in the library.
/// </summary>
/// <remarks>
/// The manifest is downloaded again weekly.  It is large and hard to query, hence
/// the index step: the file is converted to JSONL, keeping only the games that have
/// Windows save files.
/// </remarks>
public sealed class LudusaviManifest
{
    private const string Url = "https://raw.githubusercontent.com/mtkennerly/ludusavi-manifest/master/data/manifest.yaml";
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromDays(7);
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Refresh and reload are serialized, so the index is never rebuilt while LoadFor reads it. The
    /// lookup swaps also cannot interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Replaced as a whole, so a concurrent reader sees a coherent index.
    private volatile Dictionary<string, ManifestGame> _bySteam = new();
    private volatile Dictionary<string, ManifestGame> _byGog = new();
    private volatile Dictionary<string, ManifestGame> _byName = new();
    private volatile Dictionary<string, ManifestGame> _byInstallDir = new();

    /// <summary>
    /// Whether a local index exists.  The first refresh is a network download, and that
    /// download can fail; callers turn a missing index into something the user can see.
    /// </summary>
    public bool HasIndex => File.Exists(SyncFolders.ManifestIndexFile);

    // Every request carries a User-Agent; the timeout allows for the size of the file.
    private static HttpClient CreateClient()
    {
        HttpClient http = new() { Timeout = TimeSpan.FromMinutes(4) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("MelrizoLauncher/1.0");

        return http;
    }

    public ManifestGame? Find(Game game)
    {
        // Store IDs are tried first, and only for a game from that same store. Title and folder
        // matches come after them.
        if (game.Source == GameSource.Steam && game.SourceId is not null
            && _bySteam.TryGetValue(game.SourceId, out ManifestGame? steam))
        {
            return steam;
        }

        if (game.Source == GameSource.Gog && game.SourceId is not null
            && _byGog.TryGetValue(game.SourceId, out ManifestGame? gog))
        {
            return gog;
        }

        // Titles that normalize to empty are never added in LoadFor, so they cannot match here.
        if (_byName.TryGetValue(SyncKeys.Normalize(game.Title), out ManifestGame? byName))
        {
            return byName;
        }

        // Last resort: the name of the install folder, matched against the manifest's
        // installDir keys.
        string? folder = InstallFolderName(game);
        if (folder is not null && _byInstallDir.TryGetValue(folder, out ManifestGame? byDir))
        {
            return byDir;
        }

        return null;
    }

    private static string? InstallFolderName(Game game)
    {
        // Manually added games never take part in folder matching.
        if (game.Source == GameSource.Manual || string.IsNullOrWhiteSpace(game.InstallDirectory))
        {
            return null;
        }

        try
        {
            // Trailing separators are trimmed first, so "C:\Games\Foo\" yields "foo" instead of an
            // empty name.
            return Path.GetFileName(game.InstallDirectory.TrimEnd('\\', '/')).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Downloads the manifest when the index is missing or older than a week, rebuilds the
    /// index from a new copy, then loads the entries for the games in
    /// <paramref name="library"/>.  A failure keeps the previous index.
    /// </summary>
    public async Task RefreshAsync(IReadOnlyList<Game> library, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            // Age is read from the index, not the manifest. A 304 refreshes both timestamps, so an
            // unchanged manifest is not fetched again for another week.
            bool rebuild = !File.Exists(SyncFolders.ManifestIndexFile)
                || DateTime.UtcNow - File.GetLastWriteTimeUtc(SyncFolders.ManifestIndexFile) > RefreshEvery;

            if (rebuild)
            {
                // False here means a 304 with the index still present. Errors throw instead, and
                // the catch below keeps the current index.
                rebuild = await DownloadAsync(ct).ConfigureAwait(false);
            }

            if (rebuild)
            {
                await Task.Run(() => BuildIndex(ct), ct).ConfigureAwait(false);
            }

            // This runs even without a rebuild, so changes to the library are picked up from the
            // existing index.
            await Task.Run(() => LoadFor(library), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // App shutting down.
        }
        catch (Exception ex)
        {
            // Still usable: the previous index, or none at all.
            Log.Error("Could not update the save location list", ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Rereads the library against the local index, without the network.</summary>
    public async Task ReloadForAsync(IReadOnlyList<Game> library, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            await Task.Run(() => LoadFor(library), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // App shutting down.
        }
        catch (Exception ex)
        {
            Log.Error("Could not read the save location list", ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <returns>Whether the index has to be rebuilt.</returns>
    private static async Task<bool> DownloadAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(SyncFolders.LocalRoot);

        using HttpRequestMessage request = new(HttpMethod.Get, Url);

        // The If-None-Match header is sent only when the manifest file is also present. Otherwise
        // a 304 would leave no manifest to build an index from.
        if (File.Exists(SyncFolders.ManifestFile) && File.Exists(SyncFolders.ManifestEtagFile))
        {
            string etag = (await File.ReadAllTextAsync(SyncFolders.ManifestEtagFile, ct).ConfigureAwait(false)).Trim();

            // Anything implausible is discarded rather than echoed back into a request header.
            if (etag.Length > 0 && etag.Length < 200)
            {
                request.Headers.TryAddWithoutValidation("If-None-Match", etag);
            }
        }

        using HttpResponseMessage response = await Http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.NotModified)
        {
            // Still the newest — refresh the age so the weekly check starts over.
            File.SetLastWriteTimeUtc(SyncFolders.ManifestFile, DateTime.UtcNow);

            // A crash between moving the manifest and writing its index leaves an
            // old manifest with no index; the index is then rebuilt.
            if (File.Exists(SyncFolders.ManifestIndexFile))
            {
                File.SetLastWriteTimeUtc(SyncFolders.ManifestIndexFile, DateTime.UtcNow);
                return false;
            }
            return true;
        }

        // Any other non-success status throws, and RefreshAsync catches it.
        response.EnsureSuccessStatusCode();

        long? length = response.Content.Headers.ContentLength;
        // A missing Content-Length makes this comparison false, so such responses rely on the
        // running total in the read loop.
        if (length > 200_000_000)
        {
            throw new InvalidDataException("The save location list is unexpectedly large.");
        }

        // The download goes to a side file, so a partial or rejected download never replaces the
        // existing manifest.
        string temp = SyncFolders.ManifestFile + ".download";
        await using (Stream source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (FileStream target = new(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            byte[] buffer = new byte[81920];
            long total = 0;
            int count;
            while ((count = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                total += count;
                if (total > 200_000_000)
                {
                    throw new InvalidDataException("The save location list is unexpectedly large.");
                }
                await target.WriteAsync(buffer.AsMemory(0, count), ct).ConfigureAwait(false);
            }
        }

        // The manifest is moved into place before the ETag is written. If the process stops
        // between the two, the next request sends the old ETag and gets a full download rather
        // than a 304 that would keep a stale file.
        File.Move(temp, SyncFolders.ManifestFile, overwrite: true);

        // The ETag text, quotes included, is stored as received and sent back unchanged later.
        string? etagOut = response.Headers.ETag?.ToString();
        if (!string.IsNullOrEmpty(etagOut))
        {
            await File.WriteAllTextAsync(SyncFolders.ManifestEtagFile, etagOut, ct).ConfigureAwait(false);
        }

        Log.Info("Save location list downloaded");

        return true;
    }

    /// <summary>
    /// Rewrites the YAML file as JSONL, one game per line, holding only what this app uses.
    /// Written beside its target and swapped in, so an abort leaves the previous index
    /// whole — the same contract the download has.
    /// </summary>
    private static void BuildIndex(CancellationToken ct)
    {
        if (!File.Exists(SyncFolders.ManifestFile))
        {
            return;
        }

        // The index is written beside its target and moved into place only after the count check
        // passes.
        string temp = SyncFolders.ManifestIndexFile + ".tmp";

        int kept = 0;

        using (StreamReader source = new(SyncFolders.ManifestFile, Encoding.UTF8))
        using (StreamWriter target = new(temp, false, new UTF8Encoding(false)))
        {
            foreach (var block in MiniYaml.TopLevelBlocks(source))
            {
                // Cancellation is checked once per top-level block. A throw leaves the temporary
                // file behind and the existing index untouched.
                ct.ThrowIfCancellationRequested();

                foreach (var (key, value) in MiniYaml.ParseBlock(block))
                {
                    if (ToGame(key, value as Dictionary<string, object?>) is { } game)
                    {
                        target.WriteLine(JsonSerializer.Serialize(game));
                        kept++;
                    }
                }
            }
        }

        // Ludusavi has thousands of games. The lower bound is a file that parsed to
        // nothing — the format changed under the parser — and is treated as the download
        // having failed, so the previous index stays.
        if (kept < 100)
        {
            throw new InvalidDataException($"The save location list looks damaged ({kept} games).");
        }

        File.Move(temp, SyncFolders.ManifestIndexFile, overwrite: true);
        Log.Info($"Save location list indexed: {kept} games with Windows saves");
    }

    private static ManifestGame? ToGame(string name, Dictionary<string, object?>? entry)
    {
        // Alias entries are skipped; only the entry they point to is indexed.
        if (entry is null || entry.ContainsKey("alias"))
        {
            return null;
        }

        ManifestGame game = new() { Name = name };

        if (entry.TryGetValue("files", out object? filesValue) && filesValue is Dictionary<string, object?> files)
        {
            foreach (var (path, value) in files)
            {
                var flags = value as Dictionary<string, object?>;

                // Files tagged only as something other than saves (configs, logs) are
                // skipped; untagged files are kept.
                var tags = (flags?.GetValueOrDefault("tags") as List<object?>)?.OfType<string>().ToList();
                // For example, tags [config] drop the file, while [save, config] or no tags keep
                // it.
                if (tags is { Count: > 0 } && !tags.Contains("save"))
                {
                    continue;
                }

                List<string> stores = [];
                bool applies = true;

                // A file with "when" conditions is kept only if at least one condition is Windows
                // or names no OS. For example, [{os: linux}] drops the file, [{os: windows, store:
                // steam}] scopes it to steam, and [{store: gog}, {os: windows}] keeps it for every
                // store.
                if (flags?.GetValueOrDefault("when") is List<object?> conditions && conditions.Count > 0)
                {
                    applies = false;

                    bool generic = false;
                    // Entries that are not mappings are ignored, so a list holding only such
                    // entries leaves the file not applying.
                    foreach (Dictionary<string, object?> when
                        in conditions.OfType<Dictionary<string, object?>>())
                    {
                        if (when.GetValueOrDefault("os") as string is { } os && os != "windows")
                        {
                            continue;
                        }

                        applies = true;

                        if (when.GetValueOrDefault("store") is string store)
                        {
                            stores.Add(store);
                        }
                        else
                        {
                            // A Windows condition with no store means Windows itself: the file
                            // can be there whichever store owns the game.
                            generic = true;
                        }
                    }

                    // Mixed conditions are kept unscoped.
                    if (generic)
                    {
                        stores.Clear();
                    }
                }

                if (!applies)
                {
                    continue;
                }

                // <xdg*> is Linux, <winDir> is other games' folders, <regH> the registry:
                // a synced snapshot cannot carry any of those meaningfully.
                if (path.Contains("<xdg", StringComparison.Ordinal) ||
                    path.Contains("<winDir>", StringComparison.Ordinal) ||
                    path.Contains("<regH", StringComparison.Ordinal))
                {
                    continue;
                }

                game.Files.Add(new ManifestPath { Path = path, Stores = stores.Distinct().ToList() });
            }
        }

        // Games with no usable Windows save path are left out of the index, so Find returns null
        // for them.
        if (game.Files.Count == 0)
        {
            return null;
        }

        if (entry.TryGetValue("installDir", out object? dirsValue) && dirsValue is Dictionary<string, object?> dirs)
        {
            // Folder names are lowercased to match InstallFolderName, which lowercases the library
            // side.
            game.InstallDirs = dirs.Keys.Select(k => k.ToLowerInvariant()).ToList();
        }

        if (entry.GetValueOrDefault("steam") is Dictionary<string, object?> steam
            && steam.GetValueOrDefault("id") is string steamId)
        {
            game.SteamId = steamId;
        }

        if (entry.GetValueOrDefault("gog") is Dictionary<string, object?> gog
            && gog.GetValueOrDefault("id") is string gogId)
        {
            game.GogId = gogId;
        }

        if (entry.GetValueOrDefault("cloud") is Dictionary<string, object?> cloud)
        {
            // Only stores whose value is the string "true" are listed.
            game.Cloud = cloud.Where(c => c.Value as string == "true").Select(c => c.Key).ToList();
        }

        return game;
    }

    /// <summary>
    /// Reads only the manifest entries that correspond to the currently-loaded games, so
    /// removed or renamed games do not leave orphaned old entries.
    /// </summary>
    private void LoadFor(IReadOnlyList<Game> library)
    {
        // Without an index, the current lookups are kept as they are.
        if (!File.Exists(SyncFolders.ManifestIndexFile))
        {
            return;
        }

        HashSet<string> steamIds = library
            .Where(g => g.Source == GameSource.Steam && g.SourceId is not null)
            .Select(g => g.SourceId!)
            .ToHashSet();

        HashSet<string> gogIds = library
            .Where(g => g.Source == GameSource.Gog && g.SourceId is not null)
            .Select(g => g.SourceId!)
            .ToHashSet();

        HashSet<string> titles = library
            .Select(g => SyncKeys.Normalize(g.Title))
            .Where(n => n.Length > 0)
            .ToHashSet();

        HashSet<string> folders = library
            .Select(InstallFolderName)
            .Where(f => f is not null)
            .Select(f => f!)
            .ToHashSet();

        Dictionary<string, ManifestGame> bySteam = [];
        Dictionary<string, ManifestGame> byGog = [];
        Dictionary<string, ManifestGame> byName = [];
        Dictionary<string, ManifestGame> byDir = [];

        // One document per line lets the index be matched against the library
        // without holding the whole of it in memory at once.
        foreach (string line in File.ReadLines(SyncFolders.ManifestIndexFile))
        {
            // Blank or very short lines are skipped without an attempt to parse them.
            if (line.Length < 10)
            {
                continue;
            }

            ManifestGame? game;
            try
            {
                game = JsonSerializer.Deserialize<ManifestGame>(line);
            }
            catch (JsonException)
            {
                continue;
            }

            if (game is null)
            {
                continue;
            }

            string normal = SyncKeys.Normalize(game.Name);

            if (game.SteamId is not null && steamIds.Contains(game.SteamId))
            {
                // If two entries share an ID, the later one in the file wins.
                bySteam[game.SteamId] = game;
            }

            if (game.GogId is not null && gogIds.Contains(game.GogId))
            {
                byGog[game.GogId] = game;
            }

            if (titles.Contains(normal))
            {
                // For names and folders, the first entry in the file wins.
                byName.TryAdd(normal, game);
            }

            foreach (string dir in game.InstallDirs)
            {
                if (folders.Contains(dir))
                {
                    byDir.TryAdd(dir, game);
                }
            }
        }

        // Swapped in whole, so a reader never sees half old and half new
        _bySteam = bySteam;
        _byGog = byGog;
        _byName = byName;
        _byInstallDir = byDir;
    }

    /// <summary>
    /// The manifest's save paths for this game, as Melrizo's own search patterns; paths with
    /// placeholders Melrizo cannot evaluate are dropped.
    /// </summary>
    public static List<string> PatternsFor(ManifestGame entry, Game game, string? installFolderName)
    {
        // These are the store keys used in the manifest's "when" conditions. Sources not listed
        // map to "other".
        string store = game.Source switch
        {
            GameSource.Steam => "steam",
            GameSource.Epic => "epic",
            GameSource.Gog => "gog",
            GameSource.Ubisoft => "uplay",
            GameSource.Ea => "origin",
            _ => "other",
        };

        List<string> patterns = [];

        foreach (ManifestPath file in entry.Files)
        {
            // Paths scoped to stores apply only when the game's store is one of them. Unscoped
            // paths apply to every game.
            if (file.Stores.Count > 0 && !file.Stores.Contains(store))
            {
                continue;
            }

            string path = file.Path.Replace('\\', '/');

            // <base> is the install folder Ludusavi files per game; <game> is its older
            // name, which some entries still use.
            path = path.Replace("<base>", "<game>").Replace("<root>/<game>", "<game>");

            // <root> is the per-store prefix: Steam's own folder for Steam games.
            if (path.StartsWith("<root>/", StringComparison.Ordinal))
            {
                if (game.Source != GameSource.Steam)
                {
                    continue;
                }

                // For example, "<root>/userdata/x" becomes "<steam>/userdata/x".
                path = "<steam>" + path["<root>".Length..];
            }

            // A leading <game> is kept as a placeholder. Elsewhere it becomes the folder name, so
            // "<home>/Saves/<game>" with folder "foo" gives "<home>/Saves/foo".
            if (path.Contains("<game>", StringComparison.Ordinal) && !path.StartsWith("<game>", StringComparison.Ordinal))
            {
                if (string.IsNullOrEmpty(installFolderName))
                {
                    continue;
                }
                path = path.Replace("<game>", installFolderName);
            }

            // <storeGameId> is the store's own identifier for the game.
            if (path.Contains("<storeGameId>"))
            {
                if (string.IsNullOrEmpty(game.SourceId))
                {
                    continue;
                }
                path = path.Replace("<storeGameId>", game.SourceId);
            }

            // One copy is kept, shared by every account on the machine.
            path = path.Replace("<storeUserId>", "*").Replace("<osUserName>", "*");

            // A placeholder left anywhere but at the start could not be resolved, and
            // unsafe patterns are skipped too.
            if (path.IndexOf('<', 1) >= 0 || !SavePaths.IsSafePattern(path))
            {
                continue;
            }

            patterns.Add(path);
        }

        return patterns;
    }
}
