using System.Text.RegularExpressions;
using Microsoft.Win32;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services.Stores;

/// <summary>
/// Finds games installed with Battle.net. Battle.net keeps its own list in a binary database, but
/// registers every game it installs with Windows, with an uninstall command that runs its agent's
/// uninstaller with the game's product code (--uid=…); those entries are read.
/// </summary>
public static class BattleNetScanner
{
    /// <summary>These are 32-bit registry views. Battle.net's own entry is named "Battle.net".</summary>
    private const string UninstallKey = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string ClientEntry = UninstallKey + @"\Battle.net";

    private static readonly Regex ProductCode = new(@"--uid=([A-Za-z0-9_\-]{1,64})", RegexOptions.Compiled);

    /// <summary>
    /// This is true only when Battle.net's own uninstall entry opens. Access failures count as absent.
    /// </summary>
    public static bool IsAvailable
    {
        get
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(ClientEntry);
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
            using var uninstall = Registry.LocalMachine.OpenSubKey(UninstallKey);
            if (uninstall == null) return games;
            foreach (var name in uninstall.GetSubKeyNames())
            {
                using var entry = uninstall.OpenSubKey(name);
                if (entry?.GetValue("UninstallString") is not string command
                    || !command.Contains("Battle.net", StringComparison.OrdinalIgnoreCase)) continue;
                var code = ProductCode.Match(command);
                if (!code.Success) continue;
                var dir = (entry.GetValue("InstallLocation") as string)?.Trim().Trim('"').TrimEnd('\\');
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;
                var title = entry.GetValue("DisplayName") as string;
                var game = ReadGameFolder(code.Groups[1].Value, string.IsNullOrWhiteSpace(title) ? Path.GetFileName(dir) : title, dir);
                if (game != null && !games.Any(g => g.SourceId == game.SourceId)) games.Add(game);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log.Error("Could not read Battle.net registry entries", ex);
        }
        return games;
    }

    /// <summary>
    /// The game in a Battle.net install folder. Its "… Launcher.exe" is preferred: it is what the
    /// desktop shortcut runs, and it starts the game through Battle.net, which signs the player in.
    /// </summary>
    internal static DetectedGame? ReadGameFolder(string productCode, string title, string folder)
    {
        var exe = GameExecutables.Find(folder, null, "Launcher");
        if (exe is null) return null;
        return new DetectedGame(GameSource.Battlenet, productCode, StoreText.CleanTitle(title), folder,
            ExecutablePath: exe, WorkingDirectory: Path.GetDirectoryName(exe));
    }
}
