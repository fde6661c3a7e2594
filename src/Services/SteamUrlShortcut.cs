using System.Text.RegularExpressions;
using Melrizo.Core;
using Melrizo.Services.Stores;

namespace Melrizo.Services;

/// <summary>
/// The internet shortcuts (.url) Steam puts on the desktop for a game. Windows would hand the
/// address to whatever handles it, so the shortcut is never stored: it becomes a launch of
/// steam.exe with that one address, and anything that isn't a Steam game address is refused.
/// </summary>
public static class SteamUrlShortcut
{
    /// <summary>A game id only: a Steam game's app id, or the 64-bit id Steam gives a shortcut of its own.</summary>
    private static readonly Regex GameAddress = new(@"^steam://rungameid/([0-9]{1,20})$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool IsUrlFile(string? path)
    {
        var text = (path ?? "").Trim().Trim('"');
        return text.EndsWith(".url", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// steam.exe and its arguments for the shortcut at <paramref name="path"/>, or null with the
    /// reason in <paramref name="error"/>.
    /// </summary>
    public static (string Executable, string Arguments)? Convert(string path, string? steamFolder, out string? error)
    {
        error = null;
        var url = ReadUrl(path);
        if (url is null)
        {
            error = Loc.F("The file wasn’t found: {0}", path);
            return null;
        }
        var match = GameAddress.Match(url);
        if (!match.Success)
        {
            error = Loc.T("Melrizo only accepts internet shortcuts (.url) made by Steam for a game. This one points somewhere else.");
            return null;
        }
        var steam = SteamLocator.FindSteamPath(steamFolder);
        var exe = steam is null ? null : Path.Combine(steam, "steam.exe");
        if (exe is null || !File.Exists(exe))
        {
            error = Loc.T("This is a Steam shortcut, but Steam wasn’t found on this PC. Set the Steam folder in Settings → Game libraries.");
            return null;
        }
        // The address is rebuilt from the digits alone, so nothing else from the file reaches the command line.
        return (exe, "steam://rungameid/" + match.Groups[1].Value);
    }

    /// <summary>
    /// The URL= line of the [InternetShortcut] section; "" when the file has none, null when it
    /// can't be read.
    /// </summary>
    private static string? ReadUrl(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // An internet shortcut is a few lines; anything large is not one.
            if (!info.Exists) return null;
            if (info.Length > 64 * 1024) return "";
            var inSection = false;
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith('['))
                    inSection = line.Equals("[InternetShortcut]", StringComparison.OrdinalIgnoreCase);
                else if (inSection && line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
                    return line[4..].Trim();
            }
            return "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Log.Error("Could not read the internet shortcut " + Path.GetFileName(path), ex);
            return null;
        }
    }
}
