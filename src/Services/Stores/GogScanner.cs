using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services.Stores;

/// <summary>
/// Finds GOG games.
///
/// GOG's installer records each game under a registry key by id, with its name, its
/// executable and where it was installed - ScanInstalled reads every base game recorded
/// there. Games Melrizo installed itself are listed in its settings with their folder;
/// ReadInstalledByMelrizo reads the goggame-&lt;id&gt;.info in that folder, which spells
/// out the executable and how to start it.
/// </summary>
public static class GogScanner
{
    /// <summary>
    /// The 32-bit registry view of HKLM, where GOG's installer records its games.
    /// </summary>
    private const string KeyPath = @"SOFTWARE\WOW6432Node\GOG.com\Games";

    public static bool IsAvailable
    {
        get
        {
            try { using var key = Registry.LocalMachine.OpenSubKey(KeyPath); return key != null; }
            catch { return false; }
        }
    }

    public static IReadOnlyList<DetectedGame> ScanInstalled(AppSettings settings)
    {
        var games = new List<DetectedGame>();

        // Titles Melrizo installed itself - the folder is known from the download, and the
        // game carries the same goggame-<id>.info GOG writes for its own installs.
        foreach ((string id, string folder) in settings.GogInstalls)
        {
            // Melrizo's own installs are added first, so when the registry lists the same id, the
            // entry from the .info file is the one kept.
            DetectedGame? g = ReadInstalledByMelrizo(id, folder);
            if (g is not null) games.Add(g);
        }

        try
        {
            using RegistryKey? root = Registry.LocalMachine.OpenSubKey(KeyPath);
            if (root == null) return games; // GOG not installed

            foreach (string subName in root.GetSubKeyNames())
            {
                using RegistryKey? k = root.OpenSubKey(subName);
                if (k == null) continue;

                // Values of any other registry type read as null, and the entry is then skipped.
                string? id = k.GetValue("gameID") as string;
                string? name = k.GetValue("gameName") as string;
                string? exe = k.GetValue("exe") as string;
                string? path = k.GetValue("path") as string;
                string? launchParam = k.GetValue("launchParam") as string;
                string? dependsOn = k.GetValue("dependsOn") as string;

                // Only a base game is launchable. Add-ons (DLC, expansions, season passes)
                // are recorded too and point dependsOn at the game they extend.
                if (!string.IsNullOrWhiteSpace(dependsOn)) continue;

                if (!StoreText.IsNumericId(id) || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(exe))
                    continue;
                // A title already found, here or among Melrizo's own installs, is counted once.
                if (games.Any(g => g.SourceId == id)) continue;

                // Validate returns a reason for rejecting; only null lets the game through.
                if (GameLauncher.Validate(exe) != null) continue;

                // The install folder falls back to the executable's folder, then to "".
                games.Add(new DetectedGame(GameSource.Gog, id!, StoreText.CleanTitle(name!), path ?? Path.GetDirectoryName(exe) ?? "",
                    ExecutablePath: exe,
                    Arguments: launchParam,
                    WorkingDirectory: path));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { Log.Error("Could not read GOG registry entries", ex); }

        return games;
    }

    /// <summary>
    /// A GOG game Melrizo installed itself, read from the goggame-&lt;id&gt;.info in its
    /// folder: the primary file task names the executable, its arguments and its working
    /// folder. The executable has to stay inside the folder and pass the launcher's checks;
    /// a working folder outside the game's folder falls back to the executable's own.
    /// </summary>
    public static DetectedGame? ReadInstalledByMelrizo(string id, string folder)
    {
        try
        {
            // A numeric id also keeps the built file name inside the folder.
            if (!StoreText.IsNumericId(id) || !Directory.Exists(folder)) return null;
            string info = Path.Combine(folder, $"goggame-{id}.info");
            if (!File.Exists(info) || new FileInfo(info).Length > 2_000_000) return null;

            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(info));
            JsonElement root = doc.RootElement;
            string? name = Str(root, "name");

            if (!root.TryGetProperty("playTasks", out var tasks) || tasks.ValueKind != JsonValueKind.Array)
                return null; // nothing to start the game with

            JsonElement? chosen = null;
            // The first FileTask is kept until a primary one turns up; a primary one wins and ends
            // the search.
            foreach (JsonElement task in tasks.EnumerateArray())
            {
                if (Str(task, "type") != "FileTask") continue; // URL tasks just open a page
                bool primary = task.TryGetProperty("isPrimary", out var ip) && ip.ValueKind == JsonValueKind.True;
                if (primary || chosen is null) chosen = task;
                if (primary) break;
            }
            if (chosen is null) return null;
            JsonElement playTask = chosen.Value;

            string? relExe = Str(playTask, "path");
            if (string.IsNullOrWhiteSpace(relExe)) return null;

            // The .info file uses forward slashes; they are converted before the path is resolved.
            string exe = Path.GetFullPath(Path.Combine(folder, relExe.Replace('/', Path.DirectorySeparatorChar)));
            // The listed game has to be a real program sitting in the folder the info file
            // belongs to.
            if (!StoreText.IsInside(folder, exe) || GameLauncher.Validate(exe) != null) return null;

            string? workingDir = Str(playTask, "workingDir");
            string? workingFull = string.IsNullOrWhiteSpace(workingDir)
                ? Path.GetDirectoryName(exe)
                : Path.GetFullPath(Path.Combine(folder, workingDir));
            // The working folder may be the game's folder itself or anything inside it.
            if (workingFull == null || !StoreText.IsInside(folder, workingFull + Path.DirectorySeparatorChar + "x"))
                workingFull = Path.GetDirectoryName(exe);

            // Without a name, the id is used as the title.
            return new DetectedGame(GameSource.Gog, id, StoreText.CleanTitle(string.IsNullOrWhiteSpace(name) ? id : name!), folder,
                ExecutablePath: exe,
                Arguments: Str(playTask, "arguments"),
                WorkingDirectory: workingFull);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        { Log.Error("Could not read a GOG game Melrizo installed", ex); return null; }
    }

    /// <summary>
    /// Null when the property is missing or not a JSON string.
    /// </summary>
    internal static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
}
