using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Melrizo.Core;
using Melrizo.Services.Stores;

namespace Melrizo.Services;

/// <summary>
/// Finds the apps a player is likely to want, launches them, and gets hold of their icons. Everything found is either a
/// desktop program on this machine or a package installed with Windows. App targets are never taken from the network or
/// from anyone typing them in; they come out of the registry or from a fixed list, so launching one stays within what the
/// operating system registers as that app.
/// </summary>
public static class StoreApps
{
    private const string UninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string PackagesKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    // A package family, '!' and an application id; anything else won't be handed over (a path or a space injected into one
    // of those doesn't match).
    private static readonly Regex PackagedAppPattern = new(@"^[A-Za-z0-9.\-]{2,80}_[a-z0-9]{13}![A-Za-z0-9_.\-]{1,128}$", RegexOptions.Compiled);

    // Two exact addresses and nothing else: a field, however it got there, must not turn into an arbitrary open (shell:startup,
    // a UNC path, …) when something reads its target.
    private static readonly string[] AllowedUris = ["steam://open/bigpicture", "steam://open/main"];

    /// <summary>What’s worth offering for these storefronts, in the order they should appear in the window.</summary>
    public static IReadOnlyList<AppInfo> Detect(string? steamFolder)
    {
        var apps = new List<AppInfo>();
        var installed = ReadUninstallEntries();     // read once, then searched in memory
        var store = Loc.T("Game store");

        // Only the listed exceptions are caught and logged. Any other exception ends Detect. A
        // lookup that finds nothing adds nothing, and the order of the Add calls is the order
        // shown.
        void Add(Func<AppInfo?> find)
        {
            try { if (find() is { } app) apps.Add(app); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
            {
                Log.Info($"An app lookup failed ({ex.GetType().Name})");
            }
        }

        Add(() => { var steam = SteamLocator.FindSteamPath(steamFolder); var exe = steam is null ? null : ExistingExe(Path.Combine(steam, "steam.exe"));
                    return exe is null ? null : new AppInfo("Steam", store, AppKind.Executable, exe, exe, "\uE7FC"); });
        // Big Picture is offered only when steam.exe itself exists, even though it launches by
        // address.
        Add(() => { var steam = SteamLocator.FindSteamPath(steamFolder); var exe = steam is null ? null : ExistingExe(Path.Combine(steam, "steam.exe"));
                    return exe is null ? null : new AppInfo("Steam Big Picture", Loc.T("Steam’s controller mode"), AppKind.Uri, "steam://open/bigpicture", exe, "\uE7FC"); });
        // The registered protocol handler is tried first, and the uninstall entry only if that
        // gives nothing.
        Add(() => { var exe = ExeFromProtocol("com.epicgames.launcher") ?? FromUninstall(installed, "Epic Games Launcher",
                        @"Launcher\Portal\Binaries\Win64\EpicGamesLauncher.exe");
                    return exe is null ? null : new AppInfo("Epic Games", store, AppKind.Executable, exe, exe, "\uE7FC"); });
        Add(() => { string? exe = null;
                    // This is the 32-bit registry view, read by explicit path. The value is a
                    // folder, not the executable.
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\GOG.com\GalaxyClient\paths"))
                        if (key?.GetValue("client") is string dir) exe = ExistingExe(Path.Combine(dir, "GalaxyClient.exe"));
                    exe ??= FromUninstall(installed, "GOG GALAXY", "GalaxyClient.exe");
                    return exe is null ? null : new AppInfo("GOG GALAXY", store, AppKind.Executable, exe, exe, "\uE7FC"); });
        // The trailing underscore ends the family name, so a longer name with the same start
        // doesn't count.
        Add(() => HasPackage("Microsoft.GamingApp_")
                ? new AppInfo("Xbox", Loc.T("Xbox app and PC Game Pass"), AppKind.PackagedApp, "Microsoft.GamingApp_8wekyb3d8bbwe!Microsoft.Xbox.App", null, "\uE990") : null);
        Add(() => HasPackage("Microsoft.WindowsStore_")
                ? new AppInfo("Microsoft Store", store, AppKind.PackagedApp, "Microsoft.WindowsStore_8wekyb3d8bbwe!App", null, "\uE719") : null);
        Add(() => { string? exe = null;
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Ubisoft\Launcher"))
                        if (key?.GetValue("InstallDir") is string dir) exe = ExistingExe(Path.Combine(dir, "UbisoftConnect.exe")) ?? ExistingExe(Path.Combine(dir, "upc.exe"));
                    exe ??= FromUninstall(installed, "Ubisoft Connect", "UbisoftConnect.exe", "upc.exe");
                    return exe is null ? null : new AppInfo("Ubisoft Connect", store, AppKind.Executable, exe, exe, "\uE7FC"); });
        // The uninstall entry may appear under either name, and the fixed folder is the last
        // resort.
        Add(() => { var exe = FromUninstall(installed, "EA app", "EADesktop.exe") ?? FromUninstall(installed, "EA Desktop", "EADesktop.exe")
                        ?? ExistingExe(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Electronic Arts", "EA Desktop", "EA Desktop", "EADesktop.exe"));
                    return exe is null ? null : new AppInfo("EA app", store, AppKind.Executable, exe, exe, "\uE7FC"); });
        Add(() => { var exe = FromUninstall(installed, "Battle.net", "Battle.net Launcher.exe", "Battle.net.exe")
                        ?? ExistingExe(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Battle.net", "Battle.net Launcher.exe"));
                    return exe is null ? null : new AppInfo("Battle.net", store, AppKind.Executable, exe, exe, "\uE7FC"); });
        Add(() => { var exe = FromUninstall(installed, "Rockstar Games Launcher", "Launcher.exe", "LauncherPatcher.exe");
                    return exe is null ? null : new AppInfo("Rockstar Games", store, AppKind.Executable, exe, exe, "\uE7FC"); });
        Add(() => { var exe = FromUninstall(installed, "itch", "itch.exe");
                    return exe is null ? null : new AppInfo("itch.io", store, AppKind.Executable, exe, exe, "\uE7FC"); });
        // The browser always comes last.
        Add(DefaultBrowser);
        return apps;
    }

    /// <summary>
    /// The default web browser: the program the player has chosen to open web addresses with, or Edge where that choice
    /// doesn't lead to a program on this disk.
    /// </summary>
    private static AppInfo? DefaultBrowser()
    {
        using var choice = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice");
        // The ProgId the user picked for https addresses. Its open command under HKCR names the
        // program.
        var progId = choice?.GetValue("ProgId") as string;
        string? exe = string.IsNullOrWhiteSpace(progId) ? null
                    : ExeFromCommand(Registry.ClassesRoot, progId + @"\shell\open\command");
        if (exe is null)
        {
            // The default value of the App Paths key holds msedge.exe's full path.
            using var edge = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe");
            exe = ExistingExe(edge?.GetValue(null) as string);
        }
        if (exe is null) return null;
        string name;
        try
        {
            var info = FileVersionInfo.GetVersionInfo(exe);
            name = (info.FileDescription ?? info.ProductName ?? "").Trim();
        }
        catch (Exception ex) when (ex is IOException or ArgumentException) { name = ""; }
        // file descriptions run from the polite name to the legal boilerplate; a long one makes a crowded grid
        if (name.Length > 40 || name.Length == 0) name = Path.GetFileNameWithoutExtension(exe);
        return new AppInfo(name, Loc.T("Web browser"), AppKind.Executable, exe, exe, "\uE774");
    }

    public static LaunchResult Launch(AppInfo app)
    {
        try
        {
            switch (app.Kind)
            {
                case AppKind.Executable:
                {
                    // The file is checked again at launch, because it can be removed between
                    // detection and the click.
                    var exe = ExistingExe(app.Target);
                    if (exe is null) return new LaunchResult(false, Loc.F("{0} wasn’t found. It may have been uninstalled.", app.Name));
                    // Shell execution lets Windows show its elevation prompt for a program that
                    // asks for admin rights; that prompt is where error 1223 comes from. The
                    // working directory is the program's own folder, not this app's.
                    var startInfo = new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) ?? "" };
                    // Start can return null. No process is tracked after launch, so its handle is
                    // released at once.
                    Process.Start(startInfo)?.Dispose();
                    return new LaunchResult(true);
                }
                case AppKind.Uri:
                {
                    // A uri launches only if it's one of the fixed addresses above; nothing else is handed on to Windows to open.
                    if (Array.IndexOf(AllowedUris, app.Target) < 0)
                        return new LaunchResult(false, Loc.T("That address can’t be opened."));
                    var startInfo = new ProcessStartInfo(app.Target) { UseShellExecute = true };
                    Process.Start(startInfo)?.Dispose();
                    return new LaunchResult(true);
                }
                case AppKind.PackagedApp:
                {
                    // The target is checked against the pattern again here, whatever built the
                    // AppInfo.
                    if (!PackagedAppPattern.IsMatch(app.Target)) return new LaunchResult(false, Loc.T("That app can’t be opened."));
                    return AppActivation.TryActivate(app.Target, out _)
                        ? new LaunchResult(true)
                        : new LaunchResult(false, Loc.F("Windows couldn’t open {0}.", app.Name));
                }
                default:
                    return new LaunchResult(false, Loc.T("That app can’t be opened."));
            }
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)   // the player can decline Windows’ own elevation prompt
        {
            // No message is given for a declined prompt. Cancelled tells it apart from a real
            // failure.
            return new LaunchResult(false, null, Cancelled: true);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            Log.Error("Could not open " + app.Name, ex);
            return new LaunchResult(false, Loc.F("Windows couldn’t open {0}.", app.Name));
        }
    }

    /// <summary>The program’s own icon at 128 px, or none if there isn’t one there.</summary>
    public static ImageSource? IconOf(string? exe)
    {
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return null;
        var icons = new IntPtr[1];
        var ids = new int[1];
        try
        {
            // Only one image at index 0 and 128×128 is asked for. A count of zero or less, or a
            // zero handle, means the file has no icon to give.
            if (PrivateExtractIcons(exe, 0, 128, 128, icons, ids, 1, 0) <= 0 || icons[0] == IntPtr.Zero) return null;
            // converted to 32-bit premultiplied pixels rather than left in whatever format the icon carries
            var converted = new FormatConvertedBitmap(
                Imaging.CreateBitmapSourceFromHIcon(icons[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()),
                PixelFormats.Pbgra32, null, 0);
            // copied into a plain bitmap and frozen, so it no longer depends on the icon handle and can be shared across threads
            int stride = converted.PixelWidth * 4;
            // Four bytes per Pbgra32 pixel. At 128×128 that is a 512-byte stride and 65,536 bytes
            // in all.
            var pixels = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(pixels, stride, 0);
            var icon = BitmapSource.Create(converted.PixelWidth, converted.PixelHeight, 96, 96, PixelFormats.Pbgra32, null, pixels, stride);
            icon.Freeze();
            return icon;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or ArgumentException or EntryPointNotFoundException
                                   or DllNotFoundException or InvalidOperationException or System.NotSupportedException)
        {
            return null;
        }
        finally
        {
            // The handle is released on every path, success or failure. This is why the pixels are
            // copied out beforehand.
            if (icons[0] != IntPtr.Zero) DestroyIcon(icons[0]);
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int PrivateExtractIcons(string fileName, int iconIndex, int cx, int cy,
                                                  IntPtr[] icons, int[] ids, int count, int flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    // ---- detection helpers -----------------------------------------------------------------------------

    /// <summary>
    /// The entry’s own executable: one of the given names in its install folder, or else whatever was recorded as its icon,
    /// unless that is the uninstaller.
    /// </summary>
    private static string? FromUninstall(List<Installed> installed, string displayName, params string[] exeNames)
    {
        // Several entries can share a name across the three views. They are tried in the order
        // ReadUninstallEntries reads them, and the first that yields a program wins.
        foreach (var entry in installed.Where(e => string.Equals(e.Name, displayName, StringComparison.OrdinalIgnoreCase)))
        {
            // The named executables in the install folder come before the icon path.
            if (entry.Location is { Length: > 0 } folder)
                foreach (var name in exeNames)
                {
                    var candidate = ExistingExe(Path.Combine(folder, name));
                    if (candidate is not null) return candidate;
                }
            if (entry.Icon is { Length: > 0 } icon)
            {
                var exe = icon.Trim();
                // The comma is taken as an icon index only when the text doesn't already end in
                // ".exe". So "C:\Games\app.exe,0" becomes "C:\Games\app.exe", while
                // "C:\A,B\app.exe" stays whole. A comma at position 0 is never cut at.
                var comma = exe.LastIndexOf(',');                       // “C:\…\app.exe,0” → the icon index on the end of the path
                if (comma > 0 && !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    exe = exe[..comma];
                // An icon that points at the uninstaller is no use for launching. continue moves
                // on to the next entry with the same name rather than giving up.
                if (Path.GetFileName(exe = exe.Trim().Trim('"')).Contains("unins", StringComparison.OrdinalIgnoreCase)) continue;  // the uninstaller
                var candidate = ExistingExe(exe);
                if (candidate is not null) return candidate;
            }
        }
        return null;
    }

    private sealed record Installed(string Name, string? Icon, string? Location);

    /// <summary>
    /// Every program Windows keeps an uninstall entry for, as the name under which it appears there (the machine's 64- and
    /// 32-bit views and the current user's), with the entry’s DisplayIcon and InstallLocation where present.
    /// </summary>
    private static List<Installed> ReadUninstallEntries()
    {
        var entries = new List<Installed>();
        void Read(RegistryKey hive, string path)
        {
            // A failure inside one view drops the rest of that view only; the other views are
            // still read.
            try
            {
                using var entryRoot = hive.OpenSubKey(path);
                if (entryRoot is null) return;
                foreach (var childName in entryRoot.GetSubKeyNames())
                {
                    using var entryKey = entryRoot.OpenSubKey(childName);
                    // Entries without a DisplayName can't be matched by name, so they are skipped.
                    if (entryKey?.GetValue("DisplayName") is not string name || string.IsNullOrWhiteSpace(name)) continue;
                    entries.Add(new Installed(name.Trim(), entryKey.GetValue("DisplayIcon") as string,
                                              entryKey.GetValue("InstallLocation") as string));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
            }
        }
        // This order decides which of two same-named entries FromUninstall tries first.
        Read(Registry.LocalMachine, UninstallPath);
        Read(Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
        Read(Registry.CurrentUser, UninstallPath);
        return entries;
    }

    /// <summary>The command a registry entry runs, as a program on this disk; null if it doesn’t name one that exists.</summary>
    private static string? ExeFromCommand(RegistryKey root, string path)
    {
        using var key = root.OpenSubKey(path);
        if (key?.GetValue(null) is not string command || string.IsNullOrWhiteSpace(command)) return null;
        command = command.Trim();
        string exe;
        if (command.StartsWith('"'))
        {
            int q = command.IndexOf('"', 1);
            // IndexOf gives -1 when there's no closing quote and 1 for an empty pair (""). Both
            // leave no program name, so either one rejects the command.
            if (q <= 1) return null;
            exe = command[1..q];
        }
        else
        {
            int dot = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (dot < 0) return null;
            // The cut is made at ".exe" rather than at the first space, so an unquoted path with
            // spaces survives. "C:\Program Files\B\b.exe --url %1" gives "C:\Program
            // Files\B\b.exe".
            exe = command[..(dot + 4)];
        }
        return ExistingExe(exe);
    }

    /// <summary>A protocol’s registered command, reduced to the program it runs; null if there isn’t one or it isn’t there.</summary>
    private static string? ExeFromProtocol(string protocol)
        => ExeFromCommand(Registry.ClassesRoot, protocol + @"\shell\open\command");

    private static bool HasPackage(string familyPrefix)
    {
        using var packages = Registry.CurrentUser.OpenSubKey(PackagesKey);
        // Subkey names are full package names that begin with the family name, so a prefix match
        // is enough.
        return packages is not null && packages.GetSubKeyNames().Any(n => n.StartsWith(familyPrefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Explicitly an existing .exe, or null.</summary>
    private static string? ExistingExe(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            // Quotes are removed and variables such as %ProgramFiles% are expanded before the path
            // is made absolute. A relative path resolves against the current directory.
            var full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')));
            // Anything that isn't an existing file ending in ".exe" gives null, including folders.
            return full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(full) ? full : null;
        }
        catch (Exception ex) when (ex is ArgumentException or System.NotSupportedException or PathTooLongException or IOException)
        {
            return null;
        }
    }
}
