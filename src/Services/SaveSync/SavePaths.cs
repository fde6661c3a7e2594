using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services.SaveSync;

/// <summary>
/// Everything path-shaped about save sync: translating rule tokens to folders, committing to rule
/// patterns, turning a folder on disk into a snapshot, and fencing what may ever be written back. All
/// of it is pure or reads the filesystem only — no mutation. The guarantees live here: sync writes only
/// inside the three user-data roots (LocalLow must appear before its AppData parent), a rule executes
/// only as a pattern flowing from such a root down to a concrete in-game save folder, and nothing a
/// game could replace with code ever joins a snapshot.
/// </summary>
public static class SavePaths
{
    /// <summary>The game's install folder, as the structured locations store it.</summary>
    public const string GameToken = "<game>";
    /// <summary>The detected Steam install folder.</summary>
    public const string SteamToken = "<steam>";

    /// <summary>A committed folder holds at most this many files…</summary>
    public const int MaxFiles = 4_000;
    /// <summary>…and at most this many bytes across them.</summary>
    public const long MaxTotalBytes = 768L * 1024 * 1024;
    /// <summary>No single copied file is allowed to be larger than this.</summary>
    public const long MaxFileBytes = 512L * 1024 * 1024;

    /// <summary>Extensions that should never be copied back into a game or a game-adjacent folder.</summary>
    private static readonly HashSet<string> BlockedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".sys", ".com", ".scr", ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js",
        ".jse", ".wsf", ".wsh", ".msi", ".msp", ".lnk", ".url", ".reg", ".cpl", ".hta", ".jar", ".appx",
        ".msix", ".inf",
    };

    /// <summary>A rule scanning up a whole subtree may not sweep these regardless of accepted shape.</summary>
    private static readonly HashSet<string> NoiseExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".log", ".tmp", ".temp", ".dmp", ".mdmp", ".etl", ".lock", ".lck", ".pdb", ".crash", ".pid",
    };

    /// <summary>
    /// Each entry has backslashes on both sides, so it matches only a whole directory segment,
    /// anywhere in the lowercased full path.
    /// </summary>
    private static readonly string[] NoiseFolders =
    {
        @"\temp\", @"\cache\", @"\caches\", @"\cache2\", @"\shadercache\", @"\shader cache\",
        @"\shadercaches\", @"\gpucache\", @"\code cache\", @"\dxcache\", @"\d3dscache\", @"\logs\",
        @"\log\", @"\crashes\", @"\crashdumps\", @"\crashreports\", @"\webcache\", @"\pipelinecache\",
        @"\vulkancache\",
    };

    /// <summary>
    /// Digests keyed by full path, case-insensitive. An entry is reused only while both length and
    /// last-write ticks match. Entries are overwritten, never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Length, long Ticks, string Sha)> HashCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The user-data folders a rule may start from, paired with the token it is written with, most
    /// specific first.
    /// </summary>
    public static IReadOnlyList<(string Token, string Folder)> KnownFolders()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        List<(string Token, string Folder)> list = new();
        // LocalLow has no framework constant; it sits under the profile's AppData folder.
        if (home.Length > 0) Add("<winLocalAppDataLow>", Path.Combine(home, "AppData", "LocalLow"), list);
        Add("<winLocalAppData>", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), list);
        Add("<winAppData>", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), list);
        Add("<winDocuments>", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), list);
        // PUBLIC may be unset. Add drops null or blank folders, so the token is simply absent.
        Add("<winPublic>", Environment.GetEnvironmentVariable("PUBLIC"), list);
        Add("<winProgramData>", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), list);
        Add("<home>", home, list);
        return list;
    }

    /// <summary>
    /// Expand a structured save-location token into a real folder.
    /// </summary>
    /// <returns>null when the token is unknown or the game has no such folder.</returns>
    public static string? Expand(string tokenPath, PathContext context)
    {
        if (string.IsNullOrWhiteSpace(tokenPath) || !tokenPath.StartsWith('<')) return null;
        int close = tokenPath.IndexOf('>');
        if (close < 0) return null;
        string token = tokenPath[..(close + 1)];
        string tail = tokenPath[(close + 1)..].TrimStart('/', '\\');

        string? root = token switch
        {
            GameToken => context.GameDirectory,
            SteamToken => context.SteamDirectory,
            _ => KnownFolders().FirstOrDefault(k => k.Token == token).Folder,
        };
        if (string.IsNullOrEmpty(root)) return null;
        // A second token inside the tail would be expanded by nobody, so it is refused.
        if (tail.Contains('<') || tail.Contains('>')) return null;

        string[] parts = tail.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        // No parent or current-folder reference of any kind: stored locations may only reach INTO a
        // root, never OUT of it or through a colon, however the JSON was spelled.
        if (parts.Any(p => p == ".." || p == "." || p.Contains(':'))) return null;
        // Both separator kinds become backslashes and empty segments vanish: "<winAppData>/A//b"
        // gives "...\Roaming\A\b". Wildcards are kept as written for Matcher.
        return parts.Length == 0 ? root : root + '\\' + string.Join('\\', parts);
    }

    /// <summary>
    /// Replace a concrete folder with the most specific known token that covers it, leaving the
    /// remainder for that token to be re-expanded on another machine.
    /// </summary>
    public static string? Tokenize(string fullPath, PathContext context)
    {
        string normal;
        // GetFullPath resolves ".." and "." first, so the prefix tests below see the real
        // location.
        try { normal = Path.GetFullPath(fullPath).TrimEnd('\\'); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }

        List<(string Token, string Folder)> candidates = new();
        if (context.GameDirectory is not null) candidates.Add((GameToken, context.GameDirectory));
        if (context.SteamDirectory is not null) candidates.Add((SteamToken, context.SteamDirectory));
        candidates.AddRange(KnownFolders());

        // Longest folder first, so LocalLow wins over LocalAppData and a game inside Steam gets
        // <game>, not <steam>.
        foreach ((string token, string folder) in candidates.OrderByDescending(c => c.Folder.Length))
        {
            if (string.Equals(normal, folder, StringComparison.OrdinalIgnoreCase)) return token;
            // The separator is required so "C:\Games2\x" never matches a root of "C:\Games".
            // Example: "...\Roaming\Foo\s.sav" gives "<winAppData>/Foo/s.sav".
            if (normal.StartsWith(folder + '\\', StringComparison.OrdinalIgnoreCase))
                return token + '/' + normal[(folder.Length + 1)..].Replace('\\', '/');
        }
        return null;
    }

    /// <summary>
    /// Whether <paramref name="pattern"/> is a shape sync will apply.
    /// </summary>
    public static bool IsSafePattern(string pattern)
    {
        // Patterns longer than 400 characters, or not starting with a root token, are refused
        // before any parsing.
        if (string.IsNullOrWhiteSpace(pattern) || pattern.Length > 400 || !pattern.StartsWith('<')) return false;
        int close = pattern.IndexOf('>');
        if (close < 0) return false;
        string token = pattern[..(close + 1)];
        // The leading token must be one of the two context tokens or a folder that KnownFolders
        // resolved on this machine.
        if (token is not GameToken and not SteamToken
            && !KnownFolders().Any(k => k.Token == token)) return false;

        string tail = pattern[(close + 1)..].Replace('\\', '/').TrimStart('/');
        string[] parts = tail.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(p => p == ".." || p == "." || p.Contains(':') || p.Contains('<') || p.Contains('>')))
            return false;

        // The concrete prefix sync is allowed to enumerate after expansion.
        int concrete = parts.TakeWhile(p => !HasWildcard(p)).Count();
        // A pattern with no concrete folder at all ("<game>/*.sav", say) is accepted only in the
        // narrow shape of a single game-root file that names a run of save files itself. Every
        // other root folder is someone else's user data.
        if (parts.Length == 0) return false;
        if (concrete == 0)
        {
            string last = parts[^1];
            bool granted = token == GameToken && parts.Length == 1 && last.Contains('.')
                && !last.EndsWith(".*", StringComparison.Ordinal);
            if (!granted) return false;
        }

        // Known application/system areas never appear as a sync prefix.
        string lowerTail = "/" + tail.ToLowerInvariant() + "/";
        // The prefix checks compare whole segments: "/microsoft/" blocks "Microsoft/..." but not
        // "MicrosoftGames/...". Lowercasing makes them case-insensitive.
        if (token == "<winAppData>" && (lowerTail.StartsWith("/microsoft/") || lowerTail.StartsWith("/melrizo/")))
            return false;
        if (token == "<winLocalAppData>" && (lowerTail.StartsWith("/microsoft/") || lowerTail.StartsWith("/packages/")
            || lowerTail.StartsWith("/melrizo/") || lowerTail.StartsWith("/temp/"))) return false;
        if (token == "<home>" && (lowerTail.StartsWith("/appdata/") || lowerTail.StartsWith("/desktop/")
            || lowerTail.StartsWith("/.ssh/"))) return false;
        if (token == "<winProgramData>" && (lowerTail.StartsWith("/microsoft/") || lowerTail.StartsWith("/packages/")))
            return false;
        // Under Steam, only the per-user userdata tree may be synced.
        if (token == SteamToken && !lowerTail.StartsWith("/userdata/")) return false;
        return true;
    }

    public static bool HasWildcard(string text) => text.IndexOfAny(new[] { '*', '?' }) >= 0;

    /// <summary>
    /// Whether <paramref name="fullPath"/> is a file sync is willing to read and later write back: the
    /// fence for content that must never be copied back in, whatever a rule matched it as.
    /// </summary>
    public static bool IsWritableSaveFile(string fullPath)
    {
        // Everything a *rule* treats as a save must be clearly data — never code a game could run.
        string extension = Path.GetExtension(fullPath);
        // Only the last extension counts, case-insensitively. A file with no extension passes.
        if (BlockedExtensions.Contains(extension)) return false;
        string name = Path.GetFileName(fullPath);
        // desktop.ini and the app's own ".melrizo" files are never treated as saves.
        return !name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)
            && !name.StartsWith(".melrizo", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether a matched file is noise a rule that sweeps a subtree should not claim.</summary>
    public static bool IsNoise(string fullPath)
    {
        if (NoiseExtensions.Contains(Path.GetExtension(fullPath))) return true;
        string lower = fullPath.ToLowerInvariant();
        return NoiseFolders.Any(lower.Contains);
    }

    /// <summary>
    /// A rule compiled to something that can be asked about concrete paths: enumerate the folder once
    /// and test each file.
    /// </summary>
    public sealed class Matcher
    {
        private readonly Regex _regex;

        private Matcher(string baseFolder, Regex regex, bool exact, int depth)
        {
            BaseFolder = baseFolder;
            _regex = regex;
            IsExact = exact;
            Depth = depth;
        }

        /// <summary>The longest concrete directory the pattern names; nothing useful lives above it.</summary>
        public string BaseFolder { get; }
        /// <summary>True when the pattern names one exact file.</summary>
        public bool IsExact { get; }
        /// <summary>How many folder levels below <see cref="BaseFolder"/> to enumerate.</summary>
        public int Depth { get; }

        /// <summary>
        /// Compile a committed pattern into a value answering, for any concrete path, whether it is one
        /// of the folder's files. The regex is built from the pattern's own expansion, so whatever
        /// wildcard the rule uses keeps its meaning here. Returns null when the pattern cannot be
        /// expanded or names no usable folder.
        /// </summary>
        public static Matcher? From(string tokenPattern, PathContext context)
        {
            string? expanded = Expand(tokenPattern, context);
            if (expanded is null) return null;
            string[] parts = expanded.Split('\\');
            int concrete = parts.TakeWhile(p => !HasWildcard(p)).Count();
            string concreteDir = string.Join('\\', parts.Take(concrete));
            // Nothing fixed (sweeping a drive) is too broad to enumerate safely, and a folder that names
            // only a root cannot belong to this game.
            if (concreteDir.Length < 4) return null;

            StringBuilder regex = new("^");
            for (int i = 0; i < expanded.Length; i++)
            {
                char c = expanded[i];
                if (c == '*')
                {
                    // "**" may cross folders, a single "*" stays inside one segment, and "?" is
                    // one non-separator character.
                    if (i + 1 < expanded.Length && expanded[i + 1] == '*') { regex.Append(".*"); i++; }
                    else regex.Append("[^\\\\]*");
                }
                else if (c == '?')
                {
                    regex.Append("[^\\\\]");
                }
                else
                {
                    // Everything else is literal, including '.' and '\'.
                    regex.Append(Regex.Escape(c.ToString()));
                }
            }
            regex.Append('$');
            int remaining = parts.Length - concrete;
            string fileName = parts[^1];
            // A fully concrete pattern, one with "**", or one whose last segment has no dot may
            // name a folder, so up to 12 levels are scanned. Otherwise the wildcard segments above
            // the file name set the depth: "Saves\*\slot?.sav" gives 1.
            int depth = concrete == parts.Length || expanded.Contains("**") || !fileName.Contains('.')
                ? 12
                : Math.Max(0, remaining - 1);
            // IsExact holds only when the expansion contains no wildcard at all.
            return new Matcher(concreteDir, new Regex(regex.ToString(),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), concrete == parts.Length, depth);
        }

        /// <summary>
        /// Whether <paramref name="fullPath"/> is one of those files. The pattern may itself point at a
        /// DIRECTORY that holds the files, so a path also matches when one of its ancestors up to
        /// <see cref="BaseFolder"/> is.
        /// </summary>
        public bool Covers(string fullPath)
        {
            // The path must be BaseFolder itself or lie below it on a separator boundary.
            if (!fullPath.StartsWith(BaseFolder, StringComparison.OrdinalIgnoreCase)) return false;
            if (fullPath.Length > BaseFolder.Length && fullPath[BaseFolder.Length] != '\\') return false;
            string current = fullPath;
            while (current.Length >= BaseFolder.Length)
            {
                // The path is tried first, then each ancestor down to BaseFolder. A pattern naming
                // "Saves\Slot*" therefore covers "Saves\Slot1\data.bin".
                if (_regex.IsMatch(current)) return true;
                int up = current.LastIndexOf('\\');
                if (up <= 0) break;
                current = current[..up];
            }
            return false;
        }
    }

    /// <summary>
    /// Enumerate every file a game's saves rules cover. Bounded: at most <see cref="MaxFiles"/> files
    /// and <see cref="MaxTotalBytes"/> bytes overall and <see cref="MaxFileBytes"/> per file, so a rule
    /// pointed at a whole drive yields null, not a backup. Unreadable folders are skipped and logged.
    /// </summary>
    public static Dictionary<string, string>? Collect(IEnumerable<string> patterns, PathContext context)
    {
        Dictionary<string, string> files = new(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        // Patterns differing only in case are collected once.
        foreach (string raw in patterns.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            Matcher? matcher = Matcher.From(raw, context);
            if (matcher is null) continue;
            try
            {
                IEnumerable<string> found;
                // A fully concrete pattern naming a file makes BaseFolder that file.
                if (File.Exists(matcher.BaseFolder))
                {
                    found = new[] { matcher.BaseFolder };
                }
                else if (Directory.Exists(matcher.BaseFolder))
                {
                    // Reparse points are skipped so junctions cannot lead enumeration outside the
                    // tree. RecurseSubdirectories is off at depth 0, so the minimum of 1 never
                    // widens that case.
                    found = Directory.EnumerateFiles(matcher.BaseFolder, "*", new EnumerationOptions
                    {
                        RecurseSubdirectories = matcher.Depth > 0,
                        IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
                        MaxRecursionDepth = Math.Max(1, matcher.Depth),
                    });
                }
                else continue;

                foreach (string path in found)
                {
                    if (!matcher.Covers(path)) continue;
                    if (IsNoise(path) || !IsWritableSaveFile(path)) continue;
                    string? token = Tokenize(path, context);
                    // When patterns overlap, the first to claim a file keeps it, and its bytes
                    // count once.
                    if (token is null || files.ContainsKey(token)) continue;
                    long length = new FileInfo(path).Length;
                    // One oversized file fails the whole collection rather than being skipped.
                    if (length > MaxFileBytes) return null;
                    total += length;
                    files[token] = path;
                    // Limits are checked after adding, so file number 4,001 is what returns null.
                    if (files.Count > MaxFiles || total > MaxTotalBytes) return null;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                // Files already taken from this folder before the failure stay in the result.
                Log.Error("Could not read the save folder " + matcher.BaseFolder, ex);
            }
        }
        return files;
    }

    /// <summary>Hash a collected folder, reusing a prior digest for any file whose size and time match.</summary>
    public static SaveSnapshot Snapshot(Dictionary<string, string> files)
    {
        List<SaveFile> summary = new(files.Count);
        foreach ((string token, string path) in files)
        {
            try
            {
                FileInfo info = new(path);
                // A file removed since collection is left out of the snapshot.
                if (!info.Exists) continue;
                long ticks = info.LastWriteTimeUtc.Ticks;
                if (!HashCache.TryGetValue(path, out var cached) || cached.Length != info.Length
                    || cached.Ticks != ticks)
                {
                    using FileStream stream = new(path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete, 81920);
                    // Lowercase hex SHA-256 of the contents, 64 characters. FileShare
                    // ReadWrite|Delete lets hashing proceed while a running game holds the file
                    // open.
                    cached = (info.Length, ticks, Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant());
                    HashCache[path] = cached;
                }
                summary.Add(new SaveFile(token, info.Length, ticks, cached.Sha));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Error("Could not read the save file " + path, ex);
                // Unlike Collect, any read failure aborts the snapshot, so a partial snapshot is
                // never returned.
                throw;
            }
        }
        return new SaveSnapshot(summary);
    }

    private static void Add(string token, string? folder, List<(string Token, string Folder)> into)
    {
        if (string.IsNullOrWhiteSpace(folder)) return;
        // Trailing backslashes are trimmed, so joining with '\' later never doubles the separator.
        // Paths that fail to normalize are dropped.
        try { into.Add((token, Path.GetFullPath(folder).TrimEnd('\\'))); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { }
    }
}
