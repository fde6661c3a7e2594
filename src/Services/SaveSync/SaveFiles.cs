using System.IO;
using System.Text.Json;
using Melrizo.Core;

namespace Melrizo.Services.SaveSync;

/// <summary>
/// Puts a save in place on this PC and keeps the one it replaces. Every write goes to a token path
/// that expands inside the game's own patterns, the current save is backed up first, and a write
/// that fails puts the backed-up files back — a player never ends up with half of each save.
/// </summary>
internal static class SaveFiles
{
    private const string MetadataFile = "backup.json";
    private const string FilesFolder = "files";

    /// <summary>One file to put in place: its token path, where its bytes wait, and its write time.</summary>
    public sealed record Incoming(string Path, string Source, long ModifiedTicks);

    /// <summary>What a backup folder says about itself, next to the copied files.</summary>
    private sealed record Metadata(string Key, string Title, DateTime CreatedUtc, string Reason, List<SaveFile> Files);

    /// <summary>
    /// Where each token path lands on this PC, or null when any of them expands nowhere, names
    /// something that isn't save data, or lies outside every one of <paramref name="patterns"/>.
    /// </summary>
    public static List<string>? TargetsOf(IEnumerable<string> paths, IReadOnlyList<string> patterns, PathContext context)
    {
        var matchers = patterns.Select(p => SavePaths.Matcher.From(p, context)).OfType<SavePaths.Matcher>().ToList();
        var targets = new List<string>();
        foreach (var path in paths)
        {
            var target = SavePaths.Expand(path, context);
            // Windows drops a trailing dot or space from a name, so "x.dll." would be written as x.dll past the check.
            if (target is null || target.EndsWith('.') || target.EndsWith(' ')
                || !SavePaths.IsWritableSaveFile(target) || !matchers.Any(m => m.Covers(target))) return null;
            targets.Add(target);
        }
        return targets;
    }

    /// <summary>
    /// Backs up the game's current save (with <paramref name="reason"/>), then swaps the incoming
    /// files in. Throws <see cref="SaveSyncException"/> with the player's sentence on failure.
    /// </summary>
    public static void Place(string key, string title, string reason, IReadOnlyList<Incoming> incoming,
        IReadOnlyList<string> patterns, PathContext context)
    {
        var targets = TargetsOf(incoming.Select(f => f.Path), patterns, context)
            ?? throw new SaveSyncException(Loc.T("The other PC’s save has files in places this PC doesn’t use for this game. Nothing was changed."));

        // The backup holds the whole save as it is, plus any file about to be overwritten that
        // the patterns didn't collect, so a rollback can always put it back.
        Dictionary<string, string> current;
        string? backup;
        try
        {
            current = SavePaths.Collect(patterns, context) ?? new(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < incoming.Count; i++)
                if (File.Exists(targets[i])) current.TryAdd(incoming[i].Path, targets[i]);
            backup = current.Count == 0 ? null : Backup(key, title, reason, current);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error("Could not back up the save of " + title, ex);
            throw new SaveSyncException(Loc.T("The save couldn’t be copied. Nothing was changed on this PC."));
        }

        var written = new List<(string Path, string Target)>();
        try
        {
            for (var i = 0; i < incoming.Count; i++)
            {
                Write(incoming[i].Source, targets[i], incoming[i].ModifiedTicks);
                written.Add((incoming[i].Path, targets[i]));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error("Could not write the save of " + title + "; putting the previous one back", ex);
            foreach (var (path, target) in written)
            {
                try
                {
                    var stored = backup is null ? null : StoredPath(backup, path);
                    if (stored is not null && File.Exists(stored)) Write(stored, target, File.GetLastWriteTimeUtc(stored).Ticks);
                    else File.Delete(target);
                }
                catch (Exception again) when (again is IOException or UnauthorizedAccessException)
                {
                    Log.Error("Could not put back " + target, again);
                }
            }
            throw new SaveSyncException(Loc.T("The save couldn’t be written (a file may be in use). This PC’s save was put back as it was."));
        }
        Log.Info("Save sync: placed " + incoming.Count + " file(s) of " + title);
    }

    /// <summary>Copies <paramref name="files"/> (token path → file) into a new backup folder.</summary>
    private static string Backup(string key, string title, string reason, Dictionary<string, string> files)
    {
        var created = DateTime.UtcNow;
        var folder = Path.Combine(SyncFolders.BackupsDirectory, SyncKeys.FolderNameOf(key),
            created.ToString("yyyyMMdd-HHmmss-fffffff", System.Globalization.CultureInfo.InvariantCulture));
        var list = new List<SaveFile>();
        try
        {
            foreach (var (path, source) in files)
            {
                var stored = StoredPath(folder, path) ?? throw new IOException("Unusable save path " + path);
                Directory.CreateDirectory(Path.GetDirectoryName(stored)!);
                File.Copy(source, stored);
                var info = new FileInfo(source);
                File.SetLastWriteTimeUtc(stored, info.LastWriteTimeUtc);
                list.Add(new SaveFile(path, info.Length, info.LastWriteTimeUtc.Ticks, ""));
            }
            File.WriteAllText(Path.Combine(folder, MetadataFile),
                JsonSerializer.Serialize(new Metadata(key, title, created, reason, list)));
            return folder;
        }
        catch (Exception) when (Directory.Exists(folder))
        {
            // Half a backup would only be listed as unreadable.
            Directory.Delete(folder, true);
            throw;
        }
    }

    /// <summary>This PC's backups of a game, newest first; unreadable folders are left out.</summary>
    public static IReadOnlyList<SaveBackup> BackupsOf(string key)
    {
        var folder = Path.Combine(SyncFolders.BackupsDirectory, SyncKeys.FolderNameOf(key));
        var found = new List<SaveBackup>();
        try
        {
            if (!Directory.Exists(folder)) return found;
            foreach (var dir in Directory.EnumerateDirectories(folder))
                if (Read(dir) is { } meta && meta.Key == key)
                    found.Add(new SaveBackup(dir, meta.Key, meta.Title, meta.CreatedUtc, meta.Reason, meta.Files.Count));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error("Could not list the save backups in " + folder, ex);
        }
        return found.OrderByDescending(b => b.CreatedUtc).ToList();
    }

    /// <summary>The files a backup holds, ready for <see cref="Place"/>; null when it can't be read whole.</summary>
    public static List<Incoming>? FilesOf(SaveBackup backup)
    {
        if (Read(backup.Folder) is not { } meta) return null;
        var files = new List<Incoming>();
        foreach (var file in meta.Files)
        {
            var stored = file?.Path is null ? null : StoredPath(backup.Folder, file.Path);
            if (stored is null || !File.Exists(stored)) return null;
            files.Add(new Incoming(file.Path, stored, file.ModifiedTicks));
        }
        return files;
    }

    private static Metadata? Read(string folder)
    {
        try
        {
            var meta = JsonSerializer.Deserialize<Metadata>(File.ReadAllText(Path.Combine(folder, MetadataFile)));
            return meta is { Key: not null, Files: not null } ? meta : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Error("Could not read the save backup " + folder, ex);
            return null;
        }
    }

    /// <summary>
    /// Where a token path is kept inside a backup: "&lt;winAppData&gt;/Game/save.dat" becomes
    /// files\winAppData\Game\save.dat, readable when the folder is opened by hand. Null for a path
    /// that would climb out of the folder.
    /// </summary>
    private static string? StoredPath(string folder, string tokenPath)
    {
        var close = tokenPath.IndexOf('>');
        if (!tokenPath.StartsWith('<') || close < 2) return null;
        var parts = tokenPath[(close + 1)..].Split('/', '\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts.Any(p => p is "." or ".." || p.Contains(':'))) return null;
        return Path.Combine([folder, FilesFolder, tokenPath[1..close], .. parts]);
    }

    /// <summary>Writes beside the target first, so a failure never leaves a half-written save file.</summary>
    private static void Write(string source, string target, long modifiedTicks)
    {
        var folder = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(folder);
        // ".melrizo" files are never taken for saves, so a leftover is never synced.
        var temp = Path.Combine(folder, ".melrizo-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.Copy(source, temp);
            File.SetLastWriteTimeUtc(temp, new DateTime(modifiedTicks, DateTimeKind.Utc));
            File.Move(temp, target, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
