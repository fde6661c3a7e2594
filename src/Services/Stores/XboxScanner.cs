/*
 * Finds installed packaged games from two sources: app package entries in the current user's
 * registry, and subfolders of game library folders on fixed drives. Each candidate folder is
 * passed to ReadGameFolder. A case-insensitive set of source ids keeps only the first find, so
 * registry entries win over the folder scan. The helpers derive package family names and publisher
 * ids, pick a logo from MicrosoftGame.config, and read each drive's .GamingRoot list of library
 * folders. Missing files, access errors and malformed data give empty or null results.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services.Stores;

public static partial class XboxScanner
{
    private const string PackagesKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
    /// <summary>
    /// MicrosoftGame.config files larger than this are not parsed.
    /// </summary>
    private const long MaxXmlBytes = 2_000_000;

    private static readonly Regex AddOnTitle = new(@"\bDLC\s?\d*\b|\bSeason Pass\b|\bAdd-?On\b", RegexOptions.Compiled);

    public static IReadOnlyList<DetectedGame> ScanInstalled()
    {
        var games = new List<DetectedGame>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var packages = Registry.CurrentUser.OpenSubKey(PackagesKey);
            if (packages != null)
            {
                foreach (var packageKeyName in packages.GetSubKeyNames())
                {
                    using var key = packages.OpenSubKey(packageKeyName);
                    if (key?.GetValue("PackageRootFolder") is not string root || string.IsNullOrWhiteSpace(root))
                        continue;
                    // The subkey name is a full package name; its family name, or null, is passed
                    // along with the folder.
                    var game = ReadGameFolder(root, FamilyNameOf(packageKeyName));
                    if (game != null && seen.Add(game.SourceId)) games.Add(game);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // A registry failure is logged, and the drive folder scan below still runs.
            Log.Error("Could not read the list of installed app packages", ex);
        }
        foreach (var drive in GameRoots())
        {
            foreach (var gameRoot in SafeDirectories(drive))
            {
                var content = Path.Combine(gameRoot, "Content");
                // Each library subfolder is tried through its Content folder when one exists,
                // otherwise directly, and with no family name.
                var game = ReadGameFolder(Directory.Exists(content) ? content : gameRoot, null);
                if (game != null && seen.Add(game.SourceId)) games.Add(game);
            }
        }
        return games;
    }

    // "Package name_version_neutral_~_publisher id"
    public static string? FamilyNameOf(string packageFullName)
    {
        var parts = packageFullName.Split('_');
        if (parts.Length < 5) return null;
        var family = parts[0] + "_" + parts[^1];
        return IsFamilyName(family) ? family : null;
    }

    /// <summary>
    /// Accepts 2 to 80 letters, digits, dots or hyphens, then an underscore, then 13 lowercase
    /// letters or digits.
    /// </summary>
    public static bool IsFamilyName(string? s) =>
        s is not null && s.Length <= 120 && Regex.IsMatch(s, @"^[A-Za-z0-9.\-]{2,80}_[a-z0-9]{13}$");

    // How a packaging tool turns the publisher name into the last 13 characters of a package
    // family name: base32 of the first 64 bits of the SHA256, padded to 65 bits, MSB first.
    public static string PublisherId(string publisher)
    {
        // The publisher string is hashed as UTF-16LE bytes, and the first 8 bytes of the hash are
        // read big-endian.
        ulong head = BinaryPrimitives.ReadUInt64BigEndian(SHA256.HashData(Encoding.Unicode.GetBytes(publisher)));
        UInt128 value = new(0, head);
        // Shifting left by one bit gives 65 bits, exactly 13 five-bit groups; the lowest group
        // always ends in a zero bit.
        value <<= 1;
        var chars = new char[13];
        for (var i = 0; i < 13; i++)
            chars[i] = "0123456789abcdefghjkmnpqrstvwxyz"[(int)((value >> (60 - 5 * i)) & 0x1F)];
        return new string(chars);
    }

    // MicrosoftGame.config ShellVisuals names a logo asset inside the installation.
    public static string? LocalLogoPath(string? installDirectory)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(installDirectory)) return null;
            var config = Path.Combine(installDirectory, "MicrosoftGame.config");
            if (!File.Exists(config)) return null;
            var shell = First(LoadXml(config), "ShellVisuals");
            if (shell == null) return null;
            // The attributes are tried in this order, and the first one that names an existing
            // file is returned.
            foreach (var attribute in new[] { "Square480x480Logo", "Square150x150Logo", "StoreLogo" })
            {
                var value = shell.Attribute(attribute)?.Value;
                if (string.IsNullOrWhiteSpace(value)) continue;
                var candidate = Path.GetFullPath(Path.Combine(installDirectory, value.Trim()));
                // The containment check rejects values such as "..\x.png" that resolve outside the
                // install directory.
                if (StoreText.IsInside(installDirectory, candidate) && File.Exists(candidate)) return candidate;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Xml.XmlException or ArgumentException or NotSupportedException or System.Security.SecurityException) { }
        // The errors caught above, including a DTD in the config, also end here with null.
        return null;
    }

    private static XDocument? LoadXml(string path)
    {
        // Oversized files return null instead of being loaded.
        if (new FileInfo(path).Length > MaxXmlBytes) return null;
        // Prohibiting DTDs makes a document that contains one throw XmlException, which
        // LocalLogoPath catches.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using var reader = XmlReader.Create(path, settings);
        return XDocument.Load(reader);
    }

    /// <summary>
    /// Matches elements by local name anywhere in the document, ignoring XML namespaces.
    /// </summary>
    private static XElement? First(XDocument? doc, string localName) =>
        doc?.Descendants().FirstOrDefault(e => e.Name.LocalName == localName);

    private static IEnumerable<string> GameRoots()
    {
        var roots = new List<string>();
        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return roots; }
        foreach (var drive in drives)
        {
            try
            {
                // Only fixed, ready drives are searched; an error on one drive skips just that
                // drive.
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                var driveRoot = drive.RootDirectory.FullName;
                // Without a usable .GamingRoot, the drive's XboxGames folder is tried.
                var names = ReadGamingRoot(Path.Combine(driveRoot, ".GamingRoot")).DefaultIfEmpty("XboxGames");
                foreach (var name in names)
                {
                    var candidate = Path.GetFullPath(Path.Combine(driveRoot, name));
                    // A name must resolve inside the drive root and exist; duplicates are dropped
                    // without regard to case.
                    if (!StoreText.IsInside(driveRoot, candidate) || !Directory.Exists(candidate)) continue;
                    if (!roots.Contains(candidate, StringComparer.OrdinalIgnoreCase)) roots.Add(candidate);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        }
        return roots;
    }

    // .GamingRoot: "RGBX", little-endian count, then null-terminated folder names.
    private static IReadOnlyList<string> ReadGamingRoot(string path)
    {
        var names = new List<string>();
        if (!File.Exists(path)) return names;
        // Read errors propagate to GameRoots, which then skips that drive.
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 8 || bytes.Length > 64_000 || Encoding.ASCII.GetString(bytes, 0, 4) != "RGBX")
            return names;
        // The count is capped at 16 and limits how many names are taken.
        var count = Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4, 4)), 16u);
        // Names are decoded as UTF-16 from byte 8, and an odd trailing byte is dropped: 27 bytes
        // after the header decode as 26.
        var text = Encoding.Unicode.GetString(bytes, 8, (bytes.Length - 8) / 2 * 2);
        foreach (var part in text.Split('\0', StringSplitOptions.RemoveEmptyEntries).Take((int)count))
        {
            // A name stored as "\XboxGames" becomes "XboxGames"; names containing ".." or invalid
            // path characters are dropped.
            var name = part.Trim().TrimStart('\\');
            if (name.Length > 0 && name.IndexOfAny(Path.GetInvalidPathChars()) < 0 && !name.Contains(".."))
                names.Add(name);
        }
        return names;
    }

    private static IEnumerable<string> SafeDirectories(string path)
    {
        // An unreadable folder yields an empty list, so the scan goes on to the next root.
        try { return Directory.GetDirectories(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }
}
