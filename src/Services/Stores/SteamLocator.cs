using Microsoft.Win32;
using Melrizo.Core;

namespace Melrizo.Services.Stores;

/// <summary>Where the Steam client lives on this PC, and which account uses it.</summary>
public static class SteamLocator
{
    /// <summary>
    /// A configured folder is the only one tried: null when it holds no steamapps folder, which is how
    /// Settings refuses it. Without one, the client's own registry entries, else the default install
    /// folder; null when none of them holds steamapps.
    /// </summary>
    public static string? FindSteamPath(string? configuredFolder)
    {
        if (!string.IsNullOrWhiteSpace(configuredFolder))
            return HasSteamApps(configuredFolder) ? Path.GetFullPath(configuredFolder.Trim()) : null;
        var candidates = new[]
        {
            RegistryText(Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath"),
            RegistryText(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"),
        };
        return candidates.Where(HasSteamApps).Select(p => Path.GetFullPath(p!)).FirstOrDefault();
    }

    /// <summary>
    /// The given SteamID when it is valid; else the most recent account of loginusers.vdf; else the
    /// client's active user. <paramref name="problem"/> says why none was found.
    /// </summary>
    public static SteamAccount? FindAccount(string? steamFolder, string? steamId, out string? problem)
    {
        problem = null;
        if (steamId is not null && SteamIds.TryNormalize(steamId, out var id)) return new SteamAccount(id, null!, "settings");
        if (steamFolder is not null && FromLoginUsers(steamFolder) is { } remembered) return remembered;
        if (OperatingSystem.IsWindows()
            && Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam\ActiveProcess", "ActiveUser", null) is int active
            && active != 0)
            return new SteamAccount(SteamIds.FromAccountId((uint)active), null!, "registry");
        problem = "No Steam account has signed in on this PC.";
        return null;
    }

    private static SteamAccount? FromLoginUsers(string steamFolder)
    {
        try
        {
            var file = Path.Combine(steamFolder, "config", "loginusers.vdf");
            if (!File.Exists(file) || new FileInfo(file).Length > 1_000_000) return null;
            var users = Vdf.Parse(File.ReadAllText(file)).Child("users");
            if (users is null) return null;
            // The account marked most recent wins; otherwise the latest sign-in.
            var best = users.Children
                .Where(u => SteamIds.IsSteamId64(u.Key))
                .OrderByDescending(u => u.Value.Str("MostRecent") == "1")
                .ThenByDescending(u => long.TryParse(u.Value.Str("Timestamp"), out var t) ? t : 0)
                .FirstOrDefault();
            return best.Key is null ? null : new SteamAccount(best.Key, best.Value.Str("PersonaName")!, "loginusers.vdf");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error("Could not read Steam's loginusers.vdf", ex);
            return null;
        }
    }

    private static bool HasSteamApps(string? folder)
    {
        try { return !string.IsNullOrWhiteSpace(folder) && Directory.Exists(Path.Combine(folder.Trim(), "steamapps")); }
        catch (ArgumentException) { return false; }
    }

    private static string? RegistryText(RegistryKey hive, string key, string name)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var opened = hive.OpenSubKey(key);
            return (opened?.GetValue(name) as string)?.Replace('/', '\\');
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }
}
