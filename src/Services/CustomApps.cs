using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services;

/// <summary>
/// Turns what the person typed in the Add app dialog into a <see cref="CustomApp"/>,
/// and knows how to start one and where its icon — or the glyph that stands in
/// for it — comes from.
///
/// The `Process.Start` call covers these cases:
/// <list type="bullet">
///   <item>a web address goes through the shell as itself;</item>
///   <item>a recorded path whose file is gone says the app can't be found rather
///     than letting Windows throw a bare "file not found";</item>
///   <item>a `.exe`, `.lnk`, `.bat` or `.cmd` goes through the shell; a shortcut
///     gets no arguments and no working directory, since it carries its own.</item>
/// </list>
/// </summary>
public static class CustomApps
{
    public const int MaxApps = 60;
    public const int MaxNameLength = 40;
    public const int MaxArgumentsLength = 500;

    private static readonly string[] FileExtensions = { ".exe", ".lnk", ".bat", ".cmd" };

    /// <summary>
    /// A web address for what landed in the target box, or null when the text
    /// isn't one. Text without a scheme, like "www.example.com/page" or
    /// "example.com", counts when it starts with "www." or has a dot, no
    /// backslash and no launchable file extension; "https://" is put in front.
    /// Only http and https addresses with a host are accepted.
    /// </summary>
    public static string? AsWebAddress(string text)
    {
        // A quoted path, such as "C:\Games\game.exe", loses its quotes here, and null is read as
        // empty text.
        string t = (text ?? "").Trim().Trim('"');
        // Text with spaces and rooted paths like C:\app.exe are never web addresses.
        if (t.Length == 0 || t.Length > 2000 || t.Any(char.IsWhiteSpace) || Path.IsPathRooted(t))
            return null;
        if (!t.Contains("://", StringComparison.Ordinal))
        {
            bool fileShaped = FileExtensions.Contains(Path.GetExtension(t), StringComparer.OrdinalIgnoreCase);
            if (!t.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                && !(t.Contains('.') && !t.Contains('\\') && !fileShaped))
                return null;
            t = "https://" + t;
        }
        if (!Uri.TryCreate(t, UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || uri.Host.Length == 0)
            return null;
        // The absolute form is what gets saved, so duplicate checks compare one spelling of each
        // address.
        return uri.AbsoluteUri;
    }

    /// <summary>What gets saved as the target: a web address in its full absolute
    /// form, a rooted path made full, and anything else as typed (trimmed and
    /// unquoted).</summary>
    public static string NormalizeTarget(string text)
    {
        string t = (text ?? "").Trim().Trim('"');
        string? asWeb = AsWebAddress(t);
        if (asWeb != null)
            return asWeb;
        try
        {
            // For example, C:\Apps\..\Game\g.exe becomes C:\Game\g.exe, so two spellings of one
            // file match as duplicates.
            return Path.IsPathRooted(t) ? Path.GetFullPath(t) : t;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path Windows can't normalise comes through unchanged, so Validate
            // can say what it found rather than a normalisation exception.
            return t;
        }
    }

    /// <summary>Returns the person-visible reason an app can't be saved, or null if it's fine.
    /// The name must be present and short enough; the target must be a web address or
    /// an existing file of a kind that can be started, given by its full path, with
    /// arguments of a bounded length; and the same target with the same arguments
    /// must not already be in the list.</summary>
    public static string? Validate(string name, string target, string? arguments, IEnumerable<CustomApp> others)
    {
        string trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0)
            return Loc.T("Enter a name for the app.");
        if (trimmed.Length > MaxNameLength)
            return Loc.F("The name is too long ({0} characters maximum).", MaxNameLength);
        if (string.IsNullOrWhiteSpace(target))
            return Loc.T("Choose the app’s file, or type its web address.");

        string normalized = NormalizeTarget(target);
        // This is tested on the normalised target, so a bare "example.com" counts as a web address
        // here too.
        bool isUrl = AsWebAddress(normalized) != null;
        if (!isUrl)
        {
            if (!Path.IsPathRooted(normalized))
                return Loc.T("Use the full path to the app, like C:\\Program Files\\App\\app.exe, or a web address like https://example.com.");
            if (!FileExtensions.Contains(Path.GetExtension(normalized), StringComparer.OrdinalIgnoreCase))
                return Loc.T("Melrizo can open .exe files, .lnk shortcuts, .bat or .cmd scripts and web addresses.");
            if (!File.Exists(normalized))
                return Loc.F("The file wasn’t found: {0}", normalized);
            // Arguments are limited only for files; a web address saves none.
            if ((arguments ?? "").Trim().Length > MaxArgumentsLength)
                return Loc.T("The launch arguments are too long.");
        }

        // A web app saves no arguments, so any that were typed play no part in the duplicate
        // check.
        string savedArgs = isUrl ? "" : (arguments ?? "").Trim();
        // Targets match case-insensitively, but arguments match exactly, since a program may treat
        // their case as meaningful.
        if (others.Any(o => string.Equals(o.Target, normalized, StringComparison.OrdinalIgnoreCase)
                         && string.Equals(o.Arguments ?? "", savedArgs, StringComparison.Ordinal)))
            return Loc.T("That app is already in the list.");
        return null;
    }

    /// <summary>Opens the app. A web address goes through the shell as itself;
    /// anything else is a file, started with its saved arguments in its own
    /// folder, unless it's a shortcut.</summary>
    public static LaunchResult Launch(CustomApp app)
    {
        try
        {
            ProcessStartInfo psi;
            // The kind is worked out again at launch, and the saved form is not relied on.
            string? asWeb = AsWebAddress(app.Target);
            if (asWeb != null)
            {
                psi = new ProcessStartInfo(asWeb) { UseShellExecute = true };
            }
            else
            {
                // Normalised on the way in too — an apps.json written before this,
                // or edited by hand, can carry the target unchanged.
                string path = NormalizeTarget(app.Target);
                // Even an entry that got into the list without Validate is started only if it is a
                // rooted file of a launchable kind.
                if (!Path.IsPathRooted(path)
                    || !FileExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                    return new LaunchResult(false, Loc.T("That app can’t be opened."));
                if (!File.Exists(path))
                    return new LaunchResult(false, Loc.F("{0} wasn’t found. It may have been moved or uninstalled.", app.Name));

                // A shortcut carries its own arguments and folder, so none are passed.
                bool isShortcut = string.Equals(Path.GetExtension(path), ".lnk", StringComparison.OrdinalIgnoreCase);
                psi = new ProcessStartInfo(path)
                {
                    UseShellExecute = true,
                    Arguments = isShortcut ? "" : app.Arguments ?? "",
                    WorkingDirectory = isShortcut ? "" : Path.GetDirectoryName(path) ?? ""
                };
            }
            // With the shell, Start can return null; any process handle is disposed at once
            // because the app isn't tracked.
            Process.Start(psi)?.Dispose();
            return new LaunchResult(true);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED — the person said no to the UAC prompt.
            return new LaunchResult(false, null, Cancelled: true);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Log.Error($"Could not open {app.Name}", ex);
            return new LaunchResult(false, Loc.F("Windows couldn’t open {0}.", app.Name));
        }
    }

    /// <summary>What to show under the name — the address's host, without a
    /// leading "www.", for a web app.</summary>
    public static string Describe(CustomApp app)
    {
        string? asWeb = AsWebAddress(app.Target);
        if (asWeb == null || !Uri.TryCreate(asWeb, UriKind.Absolute, out Uri? uri))
            return Loc.T("Added by you");
        return uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
    }

    /// <summary>The Segoe MDL2 Assets glyph to draw until the icon arrives.</summary>
    public static string GlyphOf(CustomApp app)
    {
        if (AsWebAddress(app.Target) != null)
            return "\uE774"; // globe
        // This uses the raw target, so a null target gives an empty extension and the app tile.
        string ext = Path.GetExtension(app.Target ?? "");
        return ext.Equals(".bat", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".cmd", StringComparison.OrdinalIgnoreCase)
                ? "\uE756" // command prompt
                : "\uE71D"; // app tile
    }

    /// <summary>An app's own icon — the .exe's icon, or for a shortcut its
    /// target's — or null when there's none (a web address, a .bat/.cmd, or
    /// anything else), which keeps the glyph.</summary>
    public static ImageSource? IconOf(CustomApp app)
    {
        if (AsWebAddress(app.Target) != null)
            return null;
        // Normalised as in Launch, so a target with a relative or unnormalised spelling still
        // finds its file.
        string path = NormalizeTarget(app.Target);
        string ext = Path.GetExtension(path);
        if (ext.Equals(".exe", StringComparison.OrdinalIgnoreCase))
            return StoreApps.IconOf(path);
        if (ext.Equals(".lnk", StringComparison.OrdinalIgnoreCase))
            return StoreApps.IconOf(ShortcutResolver.TargetOf(path));
        return null;
    }
}
