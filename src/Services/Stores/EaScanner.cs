using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services.Stores;

/// <summary>
/// Finds games installed with the EA app. EA's installers record each game under a registry key
/// named for it, with its folder in "Install Dir"; the folder's __Installer\installerdata.xml,
/// which only EA's installer writes, confirms it and names the program its launcher runs.
/// </summary>
public static class EaScanner
{
    /// <summary>The EA app's own key, in the 64-bit view.</summary>
    private const string AppKey = @"SOFTWARE\Electronic Arts\EA Desktop";

    /// <summary>Where games record themselves: the 32-bit views first, then the 64-bit one.</summary>
    private static readonly string[] GameKeys =
        [@"SOFTWARE\WOW6432Node\EA Games", @"SOFTWARE\WOW6432Node\Electronic Arts", @"SOFTWARE\EA Games"];

    /// <summary>
    /// This is true only when the EA app's key opens. Access failures count as absent.
    /// </summary>
    public static bool IsAvailable
    {
        get
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(AppKey);
                return key != null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return false;
            }
        }
    }

    public static IReadOnlyList<DetectedGame> ScanInstalled()
    {
        var games = new List<DetectedGame>();
        foreach (var keyPath in GameKeys)
        {
            try
            {
                using var root = Registry.LocalMachine.OpenSubKey(keyPath);
                if (root == null) continue;
                foreach (var name in root.GetSubKeyNames())
                {
                    using var entry = root.OpenSubKey(name);
                    var dir = (entry?.GetValue("Install Dir") as string)?.Trim().Trim('"').Replace('/', '\\').TrimEnd('\\');
                    // A copy bought on Steam or Epic records itself here too; that store's scan has it.
                    if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir) || GameExecutables.IsOtherStoresFolder(dir + "\\")) continue;
                    // A game recorded under two keys is kept once, by its folder.
                    if (games.Any(g => string.Equals(g.InstallDirectory, dir, StringComparison.OrdinalIgnoreCase))) continue;
                    var title = entry?.GetValue("DisplayName") as string;
                    var game = ReadGameFolder(string.IsNullOrWhiteSpace(title) ? name : title, dir);
                    if (game != null) games.Add(game);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                Log.Error("Could not read EA app registry entries", ex);
            }
        }
        return games;
    }

    /// <summary>
    /// The game in an EA install folder; null when the folder holds no installerdata.xml or no
    /// program. The title is its sync key, so it is its id as well.
    /// </summary>
    internal static DetectedGame? ReadGameFolder(string title, string folder)
    {
        var manifest = Path.Combine(folder, "__Installer", "installerdata.xml");
        if (!File.Exists(manifest)) return null;
        var exe = GameExecutables.Find(folder, LauncherFileName(manifest));
        if (exe is null) return null;
        var clean = StoreText.CleanTitle(title);
        return new DetectedGame(GameSource.Ea, clean, clean, folder,
            ExecutablePath: exe, WorkingDirectory: Path.GetDirectoryName(exe));
    }

    /// <summary>
    /// The file name at the end of the first non-trial launcher's filePath, such as
    /// "[HKEY_LOCAL_MACHINE\SOFTWARE\EA Games\Game\Install Dir]bin\game.exe" → "game.exe".
    /// </summary>
    private static string? LauncherFileName(string manifest)
    {
        try
        {
            if (new FileInfo(manifest).Length > 2_000_000) return null;
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var reader = XmlReader.Create(manifest, settings);
            var launchers = XDocument.Load(reader).Descendants().Where(e => e.Name.LocalName == "launcher");
            foreach (var launcher in launchers)
            {
                string? Child(string name) => launcher.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
                if (Child("trial") == "1") continue;
                var path = Child("filePath");
                if (string.IsNullOrEmpty(path)) continue;
                var name = path[(path.LastIndexOf(']') + 1)..].Split('\\', '/')[^1].Trim();
                if (name.Length > 0) return name;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
        {
            Log.Info($"An EA installerdata.xml couldn't be read ({ex.GetType().Name}); the largest program is used");
        }
        return null;
    }
}
