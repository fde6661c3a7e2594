using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.Services.Stores;

namespace Melrizo.Services;

/// <param name="Started">True when an uninstaller was at least started.</param>
/// <param name="Message">The line shown under the game.</param>
public sealed record UninstallResult(bool Started, string Message);

/// <summary>
/// Starts the removal of a game: through its store where the store offers one, otherwise with the uninstaller
/// Windows has registered for it.
/// </summary>
public static class GameUninstaller
{
    private const string UninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    public static UninstallResult Uninstall(Game game)
    {
        // Checked before the store switch, so no store or folder search is made for an emulated
        // file.
        if (game.Source == GameSource.Manual && EmulatedPlatforms.IsEmulated(game))
            return new UninstallResult(false, Loc.T("This game is a file played with an emulator. Delete its file yourself if you no longer want it, and remove it from Melrizo."));
        try
        {
            switch (game.Source)
            {
                case GameSource.Steam:
                    if (StoreText.IsNumericId(game.SourceId))
                        return Open("steam://uninstall/" + game.SourceId, Loc.T("Opening Steam to uninstall…"));
                    // A non-numeric Steam id can't form the uninstall URI, so the registered
                    // uninstaller is searched for instead, as for every source not handled above.
                    break;
                case GameSource.Epic:
                    // Epic has no uninstall URL, so open the launcher and let the person choose
                    return Open("com.epicgames.launcher://", Loc.F("Opening Epic Games: find {0} and choose Uninstall.", game.Title));
                case GameSource.Xbox:
                    return Open("ms-settings:appsfeatures", Loc.F("Opening Windows Settings: find {0} and choose Uninstall.", game.Title));
            }

            var found = FindUninstaller(game);
            if (found == null)
                return new UninstallResult(false, Loc.T("Melrizo didn’t find an uninstaller for this game. Remove it from Windows Settings or from its store."));
            return Run(found.Value.File, found.Value.Args);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException
                                   or IOException or UnauthorizedAccessException
                                   or System.Security.SecurityException or ArgumentException or NotSupportedException)
        {
            Log.Error($"Uninstalling \"{game.Title}\" failed", ex);
            return new UninstallResult(false, Loc.T("Couldn’t start the uninstaller."));
        }
    }

    private static UninstallResult Open(string uri, string message)
    {
        // Shell execution lets Windows hand the URI to whatever is registered for its scheme.
        // Start may return null here, and the using tolerates that.
        using var p = Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true });
        return new UninstallResult(true, message);
    }

    private static UninstallResult Run(string file, string args)
    {
        try
        {
            // Shell execution lets Windows show the elevation prompt. Other start failures reach
            // the catch in Uninstall.
            using var p = Process.Start(new ProcessStartInfo { FileName = file, Arguments = args, UseShellExecute = true });
            return new UninstallResult(true, Loc.T("Starting the uninstaller…"));
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED
        {
            // 1223 is raised when the person declines the elevation prompt. It is reported as a
            // cancel, not as a failure.
            return new UninstallResult(false, Loc.T("Uninstall cancelled."));
        }
    }

    // ---- finding the game's own uninstaller ----

    // Matched three ways, best first: an entry whose install location or uninstaller lies in this game’s own folder,
    // then an entry whose name is exactly the game’s, then an unins*.exe inside the game’s folder.
    private static (string File, string Args)? FindUninstaller(Game game)
    {
        var folder = GameFolder(game);
        var entries = ReadEntries();
        // Only an entry whose command splits into a usable executable can match, so an unusable
        // entry doesn't end the search.
        if (folder != null)
            foreach (var e in entries)
                if (Split(e.Command) is var parts && parts != null
                    && (SamePath(e.Location, folder) || (Path.GetDirectoryName(parts.Value.File) is { Length: > 0 } dir && SamePath(dir, folder))))
                    return parts;
        // Ties go to the first entry read: machine-wide, then 32-bit, then per-user.
        foreach (var e in entries)
            if (string.Equals(e.Name, game.Title, StringComparison.OrdinalIgnoreCase) && Split(e.Command) is var parts && parts != null)
                return parts;
        // An uninstaller left in the game's folder (unins000.exe of Inno Setup installs)
        if (folder != null && Directory.Exists(folder))
            foreach (var file in Directory.EnumerateFiles(folder, "unins*.exe"))
                return (file, "");
        return null;
    }

    // The game’s folder: its own InstallDirectory, or else the folder of the executable or shortcut target it
    // launches — and either is checked by `Usable` before it is trusted.
    private static string? GameFolder(Game game)
    {
        // An existing InstallDirectory decides alone. If Usable rejects it, the result is null,
        // without trying the executable's folder.
        if (!string.IsNullOrWhiteSpace(game.InstallDirectory) && Directory.Exists(game.InstallDirectory))
            return Usable(Normalize(game.InstallDirectory));
        var path = game.ExecutablePath ?? "";
        // An unresolvable shortcut leaves no path, so no folder is found.
        if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            path = ShortcutResolver.TargetOf(path) ?? "";
        if (!string.IsNullOrWhiteSpace(path) && Path.GetDirectoryName(path) is { Length: > 0 } dir && Directory.Exists(dir))
            return Usable(Normalize(dir));
        return null;
    }

    // A drive root, Windows, Program Files and the per-user folders people keep things in (desktop, downloads,
    // documents) are never a game’s own folder, so an `unins...exe` placed there is never mistaken for its uninstaller.
    private static string? Usable(string folder)
    {
        // Normalize has already trimmed the separator, so "C:\" arrives as "C:", length 2.
        if (folder.Length <= 3) return null; // a filesystem root such as "C:\"
        var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var location in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
            user,
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            string.IsNullOrEmpty(user) ? "" : Path.Combine(user, "Downloads"),
        })
        {
            // GetFolderPath returns empty for a folder this machine doesn't have.
            if (location.Length == 0) continue;
            // the folder itself is never a game's
            var exact = location.TrimEnd('\\', '/');
            if (folder.Equals(exact, StringComparison.OrdinalIgnoreCase)) return null;
            // nor is anything inside Windows
            if (location == Environment.GetFolderPath(Environment.SpecialFolder.Windows)
                && folder.StartsWith(exact + "\\", StringComparison.OrdinalIgnoreCase)) return null;
        }
        return folder;
    }

    /// <summary>
    /// GetFullPath throws on a null or malformed path. SamePath treats that as no match, since
    /// ArgumentNullException is an ArgumentException.
    /// </summary>
    private static string Normalize(string path) => Path.GetFullPath(path).TrimEnd('\\', '/');

    private static bool SamePath(string? a, string b)
    {
        try
        {
            return string.Equals(Normalize(a!), Normalize(b), StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    // "\"C:\Program Files\X\unins.exe\" /SILENT" and "MsiExec.exe /X{guid}" are the two shapes entries are written
    // in; both come back as the executable and what follows it.
    private static (string File, string Args)? Split(string command)
    {
        command = command.Trim();
        if (command.Length == 0) return null;
        string file, args;
        if (command[0] == '"')
        {
            // An unmatched opening quote gives no command.
            int close = command.IndexOf('"', 1);
            if (close < 0) return null;
            file = command.Substring(1, close - 1);
            args = command.Substring(close + 1).Trim();
        }
        else
        {
            // Splits at the first ".exe". "MsiExec.exe /X{guid}" gives "MsiExec.exe" and
            // "/X{guid}". An unquoted path with spaces stays whole up to ".exe".
            int exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe < 0) return null;
            file = command.Substring(0, exe + 4);
            args = command.Substring(exe + 4).Trim();
        }
        // MsiExec is found by Windows itself; any other uninstaller must be a full path that exists
        if (!string.Equals(Path.GetFileName(file), "msiexec.exe", StringComparison.OrdinalIgnoreCase)
            && !(Path.IsPathRooted(file) && File.Exists(file)))
            return null;
        return (file, args);
    }

    private sealed record Entry(string Name, string? Location, string Command);

    private static List<Entry> ReadEntries()
    {
        var list = new List<Entry>();
        // A key that can't be read is skipped, so the other locations are still read.
        void Read(RegistryKey hive, string path)
        {
            try
            {
                using var key = hive.OpenSubKey(path);
                if (key == null) return;
                foreach (var name in key.GetSubKeyNames())
                    using (var entry = key.OpenSubKey(name))
                    {
                        if (entry?.GetValue("DisplayName") is not string display || string.IsNullOrWhiteSpace(display)) continue;
                        if (entry.GetValue("UninstallString") is not string cmd || string.IsNullOrWhiteSpace(cmd)) continue;
                        // The name is trimmed because the title match is exact apart from case.
                        list.Add(new Entry(display.Trim(), entry.GetValue("InstallLocation") as string, cmd));
                    }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }
        // This order sets the priority used by both matching passes.
        Read(Registry.LocalMachine, UninstallPath);
        Read(Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
        Read(Registry.CurrentUser, UninstallPath);
        return list;
    }
}
