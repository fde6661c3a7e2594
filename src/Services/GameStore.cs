using System.IO;
using System.Text.Json;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services;

/// <summary>Reads and writes the library file, games.json in the data folder.</summary>
public sealed class GameStore
{
    /// <summary>
    /// Highest sequence written so far. It starts at 0, so a save with a sequence of 0 or less is
    /// always skipped as stale.
    /// </summary>
    private long _lastWritten;
    private const int DailyCopiesKept = 3;

    // Set when games.json was itself unreadable and the previous backup had to be used.
    public bool RestoredFromBackup { get; private set; }

    public List<Game> Load()
    {
        try
        {
            var (file, backedUp) = SafeFile.ReadWithFallback(AppPaths.GamesFile,
                text => JsonSerializer.Deserialize<GamesFile>(text));
            RestoredFromBackup = backedUp;
            // Entries without a title are dropped. So are local games without an executable and
            // store games without a store id, since none of these can be launched.
            var kept = (file?.Games ?? new List<Game>())
                .Where(g => !string.IsNullOrWhiteSpace(g.Title)
                            && (g.Source == GameSource.Manual
                                ? !string.IsNullOrWhiteSpace(g.ExecutablePath)
                                : !string.IsNullOrWhiteSpace(g.SourceId)))
                .ToList();
            // Fill fields added after this file was written, and give old/duplicate entries fresh ids.
            var seen = new HashSet<string>();
            foreach (var g in kept)
            {
                g.Collections ??= new List<string>();
                g.RejectedArtIds ??= new List<string>();
                // The first entry with a given id keeps it. Later duplicates, and entries with a
                // blank id, get a new one.
                if (string.IsNullOrWhiteSpace(g.Id) || !seen.Add(g.Id))
                {
                    g.Id = Guid.NewGuid().ToString("N");
                    seen.Add(g.Id);
                }
            }
            return kept;
        }
        catch (Exception ex)
        {
            Log.Error("games.json and its backup are unreadable; starting with an empty library (a .bad copy was kept)", ex);
            // Sets the unreadable file aside. A failed copy is ignored, so an empty library is
            // still returned.
            try { File.Copy(AppPaths.GamesFile, AppPaths.GamesFile + ".bad", overwrite: true); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            return new List<Game>();
        }
    }

    // One lock orders the writes, and an older snapshot never replaces a newer library.
    private readonly object _writeLock = new();

    public bool Save(IEnumerable<Game> games, long sequence = long.MaxValue)
    {
        lock (_writeLock)
        {
            // long.MaxValue marks an unordered save: it is always written and never moves
            // _lastWritten. A stale snapshot returns true because a newer one is already on disk.
            if (sequence != long.MaxValue && sequence <= _lastWritten) return true;
            bool saved = SaveCore(games);
            // A failed write leaves _lastWritten as it was, so a retry with the same sequence is
            // not skipped.
            if (saved && sequence != long.MaxValue) _lastWritten = sequence;
            return saved;
        }
    }

    /// <summary>At most one copy per day in a backups folder, and only the newest few are kept.</summary>
    private static void KeepDailyCopy()
    {
        try
        {
            string backups = Path.Combine(AppPaths.DataDirectory, "backups");
            string file = Path.Combine(backups, $"games-{DateTime.Now:yyyyMMdd}.json");
            // The first save of a day makes that day's copy, and later saves that day leave it
            // unchanged.
            if (File.Exists(file)) return;
            Directory.CreateDirectory(backups);
            File.Copy(AppPaths.GamesFile, file, overwrite: false);
            // yyyyMMdd sorts like the days themselves, so the newest copies come first by name
            foreach (var old in Directory.GetFiles(backups, "games-*.json").OrderByDescending(f => f).Skip(DailyCopiesKept))
                File.Delete(old);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Info($"Daily library copy skipped ({ex.GetType().Name})"); }
    }

    private static bool SaveCore(IEnumerable<Game> games)
    {
        try
        {
            SafeFile.WriteAllText(AppPaths.GamesFile, JsonSerializer.Serialize(new GamesFile { Games = games.ToList() }, Options));
            // The copy is taken from the file just written. A failed copy is logged and the save
            // still counts as done.
            KeepDailyCopy();
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Could not save games.json", ex);
            return false;
        }
    }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

    private sealed class GamesFile
    {
        /// <summary>
        /// Written with every save; Load reads only Games.
        /// </summary>
        public int Version { get; set; } = 1;
        public List<Game> Games { get; set; } = new();
    }
}
