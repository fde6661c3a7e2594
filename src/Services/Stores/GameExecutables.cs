using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Melrizo.Services.Stores;

/// <summary>
/// Picks the game's own .exe out of an install folder, shared by every store.
/// </summary>
public static class GameExecutables
{
    /// <summary>
    /// Each word matches case-insensitively anywhere in the file name. "MyGameSetup.exe" is
    /// dropped, as is any game exe whose name happens to contain one of these words.
    /// </summary>
    private static readonly string[] NotTheGame =
        ["unins", "setup", "crash", "report", "redist", "vcredist", "vc_redist", "dxsetup",
         "installer", "updater", "helper", "anticheat", "easyanticheat", "benchmark",
         "cleanup", "touchup", "dotnet", "diagnostic", "bootstrap"];

    public static string? Find(string? folder, string? exactName = null, params string[] preferredWords)
    {
        try
        {
            // Directory.Exists returns false for null, so a null folder gives null.
            if (!Directory.Exists(folder)) return null;
            var root = Path.GetFullPath(folder);

            // Many stores record the executable name outright, and trusting it removes
            // the guesswork that can land on a launcher or an anti-cheat stub. It is a
            // simple name, so Combine() cannot step outside the folder via its value.
            if (!string.IsNullOrWhiteSpace(exactName) && exactName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
            {
                var recorded = Path.Combine(root, exactName);
                if (File.Exists(recorded)) return recorded;

                // The recorded name is looked for two folder levels below the root at most, and
                // the first hit in directory order wins.
                foreach (var subdir in SafeDirectories(root))
                {
                    var nested = Path.Combine(subdir, exactName);
                    if (File.Exists(nested)) return nested;
                    foreach (var deeper in SafeDirectories(subdir))
                    {
                        var deepest = Path.Combine(deeper, exactName);
                        if (File.Exists(deepest)) return deepest;
                    }
                }
            }

            // Subfolders are searched only when the root holds no candidate, and then only one
            // level down.
            var candidates = Exes(root).ToList();
            if (candidates.Count == 0)
                candidates = SafeDirectories(root).SelectMany(Exes).ToList();

            // Files whose names hold a preferred word come first, then the largest file. Without
            // preferred words, an 80 MB game.exe beats a 2 MB start.exe.
            return candidates
                .OrderByDescending(f => preferredWords.Any(w => Path.GetFileName(f)!.Contains(w, StringComparison.OrdinalIgnoreCase)) ? 1 : 0)
                .ThenByDescending(f => new FileInfo(f).Length)
                .FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                   or NotSupportedException or System.Security.SecurityException)
        { return null; }
    }

    private static IEnumerable<string> Exes(string folder)
    {
        IEnumerable<string> all;
        try { all = Directory.EnumerateFiles(folder, "*.exe"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { yield break; }
        foreach (var f in all)
        {
            var name = Path.GetFileName(f);
            if (!NotTheGame.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase))) yield return f;
        }
    }

    /// <summary>
    /// The immediate subfolders, or none when the folder cannot be read.
    /// </summary>
    private static IEnumerable<string> SafeDirectories(string folder)
    {
        try { return Directory.GetDirectories(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return []; }
    }

    /// <summary>A GOG shortname: lower-case letters, digits and hyphens, as GOG writes it.</summary>
    public static string Slug(string text)
    {
        // Any character outside ASCII letters and digits becomes a hyphen, and runs of hyphens
        // collapse. "The Witcher 3: Wild Hunt" becomes "the-witcher-3-wild-hunt". Text that leaves
        // nothing gives "game".
        var raw = new string(text.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray());
        var s = Regex.Replace(raw, "-{2,}", "-").Trim('-');
        if (s.Length > 60) s = s[..60].TrimEnd('-');
        return s.Length == 0 ? "game" : s;
    }

    /// <summary>
    /// True when the path sits inside a Steam library (<c>steamapps</c>) or Epic's
    /// games folder.
    /// </summary>
    public static bool IsOtherStoresFolder(string folder)
        => folder.Contains(@"\steamapps\", System.StringComparison.OrdinalIgnoreCase)
        || folder.Contains(@"\Epic Games\", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Fixed drives that are ready right now. Shared by every store that keeps no record of where its games are.</summary>
    public static IEnumerable<string> DriveRoots()
    {
        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { yield break; }
        foreach (var d in drives)
        {
            string? root = null;
            // A drive that cannot be queried is skipped rather than allowed to take the others with it.
            try { if (d.DriveType == DriveType.Fixed && d.IsReady) root = d.RootDirectory.FullName; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { }
            if (root is not null) yield return root;
        }
    }
}
