/*
 * Text and path checks shared by store scanners: id validation with fixed regexes, title cleanup,
 * and a test of whether a path lies under a folder.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Melrizo.Services.Stores;

public static class StoreText
{
    private static readonly Regex SafeIdPattern = new(@"^[A-Za-z0-9_.\-]{1,128}$", RegexOptions.Compiled);
    private static readonly Regex DigitsPattern = new(@"^[0-9]{1,12}$", RegexOptions.Compiled);

    /// <summary>
    /// Accepts 1 to 128 letters, digits, underscores, dots or hyphens, but rejects "." and ".." on
    /// their own.
    /// </summary>
    public static bool IsSafeId(string? s) => s is not null && s != "." && s != ".." && SafeIdPattern.IsMatch(s);
    public static bool IsNumericId(string? s) => s is not null && DigitsPattern.IsMatch(s);

    public static string CleanTitle(string? s)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var ch in s ?? "") if (!char.IsControl(ch)) sb.Append(ch);
        var t = sb.ToString().Trim();
        // Titles over 100 characters are cut, then end-trimmed; an empty result becomes "Unknown
        // game".
        if (t.Length > 100) t = t[..100].TrimEnd();
        return t.Length == 0 ? "Unknown game" : t;
    }

    public static bool IsInside(string parent, string path)
    {
        // The appended separator stops "C:\Games" from matching "C:\GamesX\a". The parent path
        // itself also fails the test, and case is ignored.
        var p = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(p, StringComparison.OrdinalIgnoreCase);
    }
}
