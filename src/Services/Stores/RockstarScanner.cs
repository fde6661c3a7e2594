using Microsoft.Win32;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services.Stores;

/// <summary>
/// Finds games installed with the Rockstar Games Launcher, which records each game under a key
/// named for its title with the folder in "InstallFolder".
/// </summary>
public static class RockstarScanner
{
    /// <summary>This is the 32-bit registry view. The launcher records itself beside its games.</summary>
    private const string GamesKey = @"SOFTWARE\WOW6432Node\Rockstar Games";
    private const string LauncherKey = GamesKey + @"\Launcher";

    /// <summary>Keys beside the games that belong to the launcher and its services.</summary>
    private static readonly string[] NotGames = ["Launcher", "Rockstar Games Social Club", "Social Club"];

    /// <summary>
    /// This is true only when the launcher's key opens. Access failures count as absent.
    /// </summary>
    public static bool IsAvailable
    {
        get
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(LauncherKey);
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
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(GamesKey);
            if (root == null) return games;
            foreach (var name in root.GetSubKeyNames())
            {
                if (NotGames.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                using var entry = root.OpenSubKey(name);
                var dir = (entry?.GetValue("InstallFolder") as string)?.Trim().Trim('"').Replace('/', '\\').TrimEnd('\\');
                // A copy bought on Steam or Epic is run through the launcher too; that store's scan has it.
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir) || GameExecutables.IsOtherStoresFolder(dir + "\\")) continue;
                var game = ReadGameFolder(name, dir);
                if (game != null) games.Add(game);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log.Error("Could not read Rockstar Games registry entries", ex);
        }
        return games;
    }

    /// <summary>
    /// The game in a Rockstar install folder. Its "Play…" program (PlayGTAV.exe) is preferred: it
    /// signs in through the launcher and then starts the game. The title is its sync key, so it is
    /// its id as well.
    /// </summary>
    internal static DetectedGame? ReadGameFolder(string title, string folder)
    {
        var exe = GameExecutables.Find(folder, null, "Play");
        if (exe is null) return null;
        var clean = StoreText.CleanTitle(title);
        return new DetectedGame(GameSource.Rockstar, clean, clean, folder,
            ExecutablePath: exe, WorkingDirectory: Path.GetDirectoryName(exe));
    }
}
