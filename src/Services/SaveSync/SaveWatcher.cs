using System.Collections.Concurrent;
using System.IO;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services.SaveSync;

/// <summary>
/// Watches the folders a game writes to and records every changed file while it runs —
/// how a saves folder is learned when no manifest knows the game.
/// </summary>
public sealed class SaveWatcher : IDisposable
{
    /// <summary>Everything known about the game, so filenames can be matched against it.</summary>
    private readonly string[] _names;
    private readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// Used as a set of full paths, compared ignoring case; the byte value is never read. Events
    /// from several watchers arrive on pool threads, hence the concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _changed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Conclude ignores files last written more than 5 seconds before this moment.
    /// </summary>
    private readonly DateTime _startedUtc = DateTime.UtcNow;

    /// <summary>Software whose files aren't worth recording at all — never the game's saves.</summary>
    private static readonly string[] OtherSoftware =
    [
        "microsoft", "packages", "google", "mozilla", "bravesoftware", "opera software",
        "vivaldi", "discord", "spotify", "slack", "zoom", "nvidia", "nvidia corporation",
        "amd", "intel", "steam", "epic", "epicgameslauncher", "gog.com", "galaxy",
        "ubisoft game launcher", "electronic arts", "ea desktop", "origin", "battle.net",
        "blizzard entertainment", "riot games", "overwolf", "medal", "obs-studio",
        "melrizo", "temp", "crashdumps", "d3dscache", "connecteddevicesplatform", "comms",
        "onedrive", "dropbox", "jetbrains", "code", "npm", "npm-cache", "pip", "nuget",
        "asus", "armoury crate", "armourycrate", "rog", "msi", "razer", "logitech",
        "lghub", "corsair", "steelseries", "playnite", "launchbox", "handheld companion",
        "rtss", "rivatuner statistics server", "afterburner", "fancontrol",
        "lossless scaling", "wallpaper engine", "peripherals",
        // Shared by every Windows title and carries no save.
        "my games\\microsoft"
    ];

    /// <summary>File kinds that are the game's assets, never saves.</summary>
    private static readonly HashSet<string> GameDataExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pak", ".ucas", ".utoc", ".sig", ".bundle", ".assets", ".resource", ".resS",
        ".bk2", ".bik", ".usm", ".wem", ".bnk", ".pck", ".rpf", ".big", ".arc", ".cpk",
        ".vpk", ".forge", ".dat_", ".manifest", ".mod", ".shader", ".cache"
    };

    /// <summary>
    /// Only checked for text config kinds; see LooksLikeSettings.
    /// </summary>
    private static readonly string[] SettingsNames =
    [
        "settings", "config", "options", "prefs", "preferences", "graphics", "display",
        "video", "input", "keybind", "controls", "launcher"
    ];

    public SaveWatcher(Game game, PathContext context)
    {
        Game = game;
        _context = context;
        // The candidate names are the title, the program's file name and the install folder's
        // name, all normalized. Nulls normalize to empty, and names under 3 characters are dropped
        // because they would be found inside too many folder names.
        var program = SaveLocator.ProgramOf(game);
        _names = new[]
            {
                game.Title,
                program == null ? null : Path.GetFileNameWithoutExtension(program),
                context.GameDirectory == null ? null : Path.GetFileName(context.GameDirectory)
            }
            .Select(SyncKeys.Normalize)
            .Where(n => n.Length >= 3)
            .Distinct()
            .ToArray();

        foreach (var (token, path) in SavePaths.KnownFolders())
        {
            // Only these known folders are watched. For the public folder, only its Documents
            // subfolder is watched.
            if (token is "<winDocuments>" or "<winAppData>" or "<winLocalAppData>"
                or "<winLocalAppDataLow>" or "<winPublic>")
                Watch(token == "<winPublic>" ? Path.Combine(path, "Documents") : path);
        }

        // Saved Games sits in the user's profile folder, outside the known folders above.
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // An empty result means there is no profile folder, so Saved Games is not watched.
        if (profile.Length > 0)
            Watch(Path.Combine(profile, "Saved Games"));
        if (context.GameDirectory != null)
            Watch(context.GameDirectory);
    }

    public Game Game { get; }
    private readonly PathContext _context;

    /// <summary>Too much change is noise — cache files, logs and shared data drown it out.</summary>
    private const int MaxRecorded = 20000;

    private void Watch(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return;
            // If changes outrun the 64 KB buffer, events are lost and Error fires. That is only
            // logged, so those files are never recorded. A folder that doesn't exist is skipped
            // without a log.
            var watcher = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 64 * 1024
            };
            watcher.Changed += OnChange;
            watcher.Created += OnChange;
            // A rename records only the new name.
            watcher.Renamed += (_, e) => Record(e.FullPath);
            watcher.Error += (_, e) => Log.Error("Save watcher overflowed (some changes were missed)", e.GetException());
            watcher.EnableRaisingEvents = true;
            _watchers.Add(watcher);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            Log.Error("Could not watch " + folder + " for saves", ex);
        }
    }

    private void OnChange(object sender, FileSystemEventArgs e) => Record(e.FullPath);

    private void Record(string path)
    {
        // Once the cap is reached, new paths are dropped rather than replacing old ones. The count
        // check and TryAdd are separate steps, so concurrent events can land a few past the cap.
        if (_changed.Count >= MaxRecorded) return;
        _changed.TryAdd(path, 0);
    }

    /// <summary>
    /// Turns what changed into folder patterns that look like saves. Returns an empty
    /// list when what was written is too big to be the game's saves.
    /// </summary>
    public List<string> Conclude()
    {
        // Events stop first, so no path is added while the set is read below.
        foreach (var watcher in _watchers) watcher.EnableRaisingEvents = false;

        var folders = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var loose = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in _changed.Keys)
        {
            try
            {
                // Files deleted after they changed, such as temporary files, are skipped here.
                if (!File.Exists(path)) continue;
                var info = new FileInfo(path);
                // A path whose file was last written before the run began counts only within this
                // 5-second margin. A file that was only renamed into place keeps its older write
                // time.
                if (info.LastWriteTimeUtc < _startedUtc.AddSeconds(-5)) continue;
                // Files over 512 MB (536,870,912 bytes) are never taken as saves.
                if (info.Length > SavePaths.MaxFileBytes) continue;
                if (SavePaths.IsNoise(path) || !SavePaths.IsWritableSaveFile(path)) continue;
                if (LooksLikeSettings(path)) continue;
                // The appended separator stops C:\Games\Foo from claiming a file in
                // C:\Games\FooBar.
                var inGameFolder = _context.GameDirectory != null
                    && path.StartsWith(_context.GameDirectory + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase);
                // Asset kinds are rejected only inside the install folder. Elsewhere the name
                // checks below decide.
                if (inGameFolder && GameDataExtensions.Contains(info.Extension)) continue;
                // Outside the game's own folder a change only counts where the path names
                // the game and belongs to no other known software.
                if (!inGameFolder)
                {
                    if (BelongsToOtherSoftware(path) || !MatchesGame(path)) continue;
                }

                var dir = Path.GetDirectoryName(path);
                if (dir == null) continue;
                var folder = SavePaths.Tokenize(dir, _context);
                if (folder == null) continue;

                // A change in a folder shared with other games (%USERPROFILE%, the game's
                // own install folder) says nothing about the save; it becomes a file match.
                if (!folder.Contains('/') || folder == "<game>")
                {
                    var file = SavePaths.Tokenize(path, _context);
                    if (file != null) loose.Add(file);
                    continue;
                }
                folders[folder] = folders.GetValueOrDefault(folder) + 1;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
            }
        }

        // Shorter first, so a child folder is dropped when its parent is already there.
        var result = new List<string>();
        foreach (var folder in folders.Keys.OrderBy(f => f.Length))
        {
            // Appending "/" stops "<x>/Save" from swallowing a sibling "<x>/Saves".
            if (result.Any(r => folder.StartsWith(r + "/", StringComparison.OrdinalIgnoreCase))) continue;
            result.Add(folder);
        }
        result.AddRange(loose);
        result = [.. result.Where(SavePaths.IsSafePattern)];

        if (SavePaths.Collect(result, _context) is null)
        {
            Log.Info("Save sync: what " + Game.Title + " wrote is too big to be its saves; not learned");
            return [];
        }

        return result;
    }

    /// <summary>Does the path belong to the game by name?</summary>
    private bool MatchesGame(string path)
    {
        var token = SavePaths.Tokenize(path, _context);
        if (token == null) return false;
        // Only the folder segments between the root token and the file name are compared. For
        // example, "<winDocuments>/My Games/Foo Bar/save1.sav" gives "mygames" and "foobar".
        var parts = token.Split('/').Skip(1).SkipLast(1).Select(SyncKeys.Normalize).Where(s => s.Length >= 3);
        foreach (var part in parts)
        {
            foreach (var name in _names)
            {
                // Each segment is tried against each name in three ways, and any single hit is
                // enough.
                if (part.Contains(name)) return true;
                // A folder named for part of the game's name.
                if (part.Length >= 4 && name.Contains(part)) return true;
                // A folder that starts like the game's name, e.g. a shared series name.
                if (SharesWord(part, name)) return true;
            }
        }
        return false;
    }

    private static bool SharesWord(string a, string b)
    {
        // Counts the common leading characters. "darksoulsiii" and "darksoulsremastered" share 9,
        // which passes; 5 or fewer never does.
        var shared = 0;
        while (shared < a.Length && shared < b.Length && a[shared] == b[shared]) shared++;
        return shared >= 6;
    }

    private static bool BelongsToOtherSoftware(string path)
    {
        var lower = path.ToLowerInvariant();
        // Entries match whole segments between backslashes, so a name that appears only as the
        // file name, or only inside a longer folder name, doesn't count. "my games\microsoft"
        // spans two segments.
        return OtherSoftware.Any(s => lower.Contains("\\" + s + "\\"));
    }

    private static bool LooksLikeSettings(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Only text config kinds can be settings. "graphics.ini" is skipped and "save1.json" is
        // kept, but "config" anywhere in the name also skips a file like "myconfigsave.json".
        if (ext is not (".ini" or ".cfg" or ".xml" or ".txt" or ".json" or ".yaml" or ".toml" or ".conf"))
            return false;
        return SettingsNames.Any(name.Contains);
    }

    /// <summary>
    /// Safe to call with or without Conclude first. Errors from an already-disposed watcher are
    /// ignored.
    /// </summary>
    public void Dispose()
    {
        foreach (var w in _watchers)
        {
            try { w.Dispose(); }
            catch (Exception ex) when (ex is ObjectDisposedException or IOException) { }
        }
        _watchers.Clear();
    }
}
