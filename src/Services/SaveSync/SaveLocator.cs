using Melrizo.Models;

namespace Melrizo.Services.SaveSync;

/// <summary>
/// The paths one game can save to.
/// </summary>
public sealed record SaveLocation(
    IReadOnlyList<string> Patterns,
    PathContext Context,
    bool HandledByStoreCloud,
    string Source)
{
    /// <summary>True when some source knew where to look and no store cloud already covers the game.</summary>
    public bool IsKnown => Patterns.Count > 0 && !HandledByStoreCloud;
}

/// <summary>
/// Turns "where does this game save to" into a list of path patterns, gathered
/// from the learned paths, a paired PC, the Ludusavi manifest and emulator folders.
/// </summary>
public sealed class SaveLocator
{
    private readonly SyncStateStore _state;
    private readonly LudusaviManifest _manifest;
    private readonly AppSettings _settings;

    public SaveLocator(SyncStateStore state, LudusaviManifest manifest, AppSettings settings)
    {
        _state = state;
        _manifest = manifest;
        _settings = settings;
    }

    /// <summary>
    /// A store game whose install folder exists uses that folder. Otherwise the folder of the
    /// executable, or of the shortcut's target, is used.
    /// </summary>
    public PathContext ContextOf(Game game)
    {
        string? gameDirectory = null;
        // A manually added game's install folder is never used, even when set. Its folder comes
        // only from the executable.
        if (game.Source != GameSource.Manual
            && !string.IsNullOrWhiteSpace(game.InstallDirectory)
            && Directory.Exists(game.InstallDirectory))
        {
            gameDirectory = game.InstallDirectory;
        }
        else if (!string.IsNullOrWhiteSpace(game.ExecutablePath))
        {
            // A manual entry can point at a shortcut, and the folder of a .lnk is not
            // the game's folder — it is wherever the shortcut file happens to live.
            var program = game.ExecutablePath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                ? ShortcutResolver.TargetOf(game.ExecutablePath) : game.ExecutablePath;
            // A path that Path rejects leaves the game without a folder rather than failing the
            // whole lookup.
            try
            {
                gameDirectory = string.IsNullOrEmpty(program) ? null : Path.GetDirectoryName(program);
            }
            catch (ArgumentException)
            {
                gameDirectory = null;
            }
        }

        return new PathContext(gameDirectory,
            Stores.SteamLocator.FindSteamPath(_settings.SteamPath));
    }

    /// <summary>The program a game launches, resolving a .lnk, which is what an emulator is named by.</summary>
    public static string? ProgramOf(Game game)
    {
        if (string.IsNullOrWhiteSpace(game.ExecutablePath)) return null;
        return game.ExecutablePath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
            ? ShortcutResolver.TargetOf(game.ExecutablePath)
            : game.ExecutablePath;
    }

    public SaveLocation Locate(Game game, string key)
    {
        var context = ContextOf(game);
        var patterns = new List<string>();
        var sources = new List<string>();

        // The sets are copied inside Use, so the lists can be read after it returns.
        var (learned, shared) = _state.Use(s =>
            s.Games.TryGetValue(key, out var g)
                ? (g.Learned.ToList(), g.Shared.ToList())
                : (new List<string>(), new List<string>()));

        if (learned.Count > 0) { patterns.AddRange(learned); sources.Add("learned"); }
        // A path written on another PC can be wrong here — the game may be somewhere
        // else entirely, where it would happily write its new save into a fresh folder.
        if (shared.Count > 0) { patterns.AddRange(shared.Where(SavePaths.IsSafePattern)); sources.Add("paired PC"); }

        var manifest = _manifest.Find(game);
        var handledByStoreCloud = false;
        if (manifest != null)
        {
            var folder = string.IsNullOrWhiteSpace(game.InstallDirectory) ? null
                : Path.GetFileName(game.InstallDirectory.TrimEnd('\\', '/'));
            var fromManifest = LudusaviManifest.PatternsFor(manifest, game, folder);
            if (fromManifest.Count > 0) { patterns.AddRange(fromManifest); sources.Add("Ludusavi"); }

            // Only Steam and Epic games are checked against the manifest. A game from any other
            // source is never counted as store-covered here.
            handledByStoreCloud = game.Source switch
            {
                GameSource.Steam => manifest.Cloud.Contains("steam"),
                GameSource.Epic => manifest.Cloud.Contains("epic"),
                _ => false,
            };
        }

        // A game whose manifest entry has no cloud field can still be a Steam Cloud
        // game. The file the Steam client keeps for a cloud-synced app is the other
        // way to know it.
        if (game.Source == GameSource.Steam && !handledByStoreCloud)
            handledByStoreCloud = UsesSteamCloud(context, game.SourceId);

        // Emulators save to folders the manifest does not name at all: a RetroArch
        // core writes to wherever RetroArch is installed, which is not the rom's.
        var emulator = EmulatorSaves.PatternsFor(ProgramOf(game), context);
        if (emulator.Count > 0) { patterns.AddRange(emulator); sources.Add("emulator"); }

        // Every pattern, whatever its source, must pass IsSafePattern. Duplicates that differ only
        // in case collapse, and sorting keeps the result independent of source order.
        return new SaveLocation(
            patterns
                .Where(SavePaths.IsSafePattern)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            context,
            handledByStoreCloud,
            string.Join(", ", sources));
    }

    private static bool UsesSteamCloud(PathContext context, string appId)
    {
        // A non-numeric id cannot name a userdata folder, so it is not looked up.
        if (context.SteamDirectory == null || !Stores.StoreText.IsNumericId(appId)) return false;
        try
        {
            var userdata = Path.Combine(context.SteamDirectory, "userdata");
            if (!Directory.Exists(userdata)) return false;
            // remotecache.vdf is what the Steam client keeps for a cloud-synced game.
            return Directory.EnumerateDirectories(userdata).Any(user =>
                File.Exists(Path.Combine(user, appId, "remotecache.vdf")));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A folder that cannot be read counts as not covered, so the game is still offered for
            // sync.
            Core.Log.Error("Could not check Steam Cloud", ex);
            return false;
        }
    }
}
