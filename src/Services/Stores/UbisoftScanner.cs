/*
 * Finds installed Ubisoft Connect games by reading the launcher's install entries under the
 * WOW6432Node branch of HKLM. Each numeric subkey whose InstallDir exists becomes a DetectedGame.
 * Its title comes from the matching uninstall entry, or else from the folder name, and it gets a
 * uplay launch URI. Registry access errors are logged, and the games collected before the error
 * are still returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services.Stores;

public static class UbisoftScanner
{
    private const string InstallsKey = @"SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs";
    private const string UninstallKey = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    public static bool IsAvailable
    {
        get
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(InstallsKey);
                // True only when the installs key opens; access errors count as unavailable.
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
            using var installs = Registry.LocalMachine.OpenSubKey(InstallsKey);
            if (installs == null) return games;
            foreach (var id in installs.GetSubKeyNames())
            {
                // Non-numeric subkey names are skipped, because the id is placed into a registry
                // path and a launch URI.
                if (!StoreText.IsNumericId(id)) continue;
                using var entry = installs.OpenSubKey(id);
                // Forward slashes become backslashes and trailing ones are trimmed, so
                // "C:/Games/Foo/" becomes "C:\Games\Foo" and the fallback title is "Foo".
                var dir = (entry?.GetValue("InstallDir") as string)?.Replace('/', '\\').TrimEnd('\\');
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;
                string? title = null;
                using (var display = Registry.LocalMachine.OpenSubKey(UninstallKey + @"\Uplay Install " + id))
                    title = display?.GetValue("DisplayName") as string;
                if (string.IsNullOrWhiteSpace(title)) title = Path.GetFileName(dir);
                games.Add(new DetectedGame(GameSource.Ubisoft, id, StoreText.CleanTitle(title), dir,
                    LaunchUri: $"uplay://launch/{id}/0"));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log.Error("Could not read Ubisoft Connect registry entries", ex);
        }
        return games;
    }
}
