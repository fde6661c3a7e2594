/*
 * Works out whether a title, a launch command or a disc image belongs to GameCube or Wii, and
 * returns null when the evidence is missing or conflicts. FromNames checks platform tags in the
 * title and disc file names first. It then looks the names up in a title list embedded in the
 * assembly, keyed by TitleKey, and finally falls back to a saved artwork platform. Inspect turns a
 * game's launch arguments into local files through DiscPaths, and FromImage reads each file's
 * header, unwrapping container formats before Raw compares fixed words. Evidence is collected as
 * Match flags, and Single yields a platform only when exactly one flag is set.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Melrizo.Models;

namespace Melrizo.Services;

/// <summary>Identifies the console emulated by a title, launch command or disc
/// file.</summary>
public static partial class DolphinPlatform
{
    /// <summary>
    /// Built on the first access to Titles.Value and reused afterwards; if the resource is missing
    /// the dictionary is empty, so database lookups find nothing.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Match>> Titles = new(LoadTitles);
    private static readonly string[] DiscExtensions = [".iso", ".gcm", ".rvz", ".wia", ".wbfs", ".gcz", ".ciso"];

    /// <summary>
    /// Removes only the last bracketed group, so TitleKey applies it repeatedly to strip stacked
    /// tags such as "(USA) [!]".
    /// </summary>
    [GeneratedRegex(@"\s*(?:\([^()]*\)|\[[^\[\]]*\]|\{[^{}]*\})\s*$")]
    private static partial Regex TrailingTags();
    /// <summary>
    /// Recognises sort-order titles like "Game, The - Subtitle" so TitleKey can move the article
    /// back to the front.
    /// </summary>
    [GeneratedRegex("^(?<main>.+?), (?<article>The|A|An)(?<rest>\\s+-\\s+.*)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SortArticle();
    /// <summary>
    /// Accepts (GameCube), [NGC], {Nintendo Wii} and similar bracketed tags, or a trailing " - Wii"
    /// or " - GameCube" suffix.
    /// </summary>
    [GeneratedRegex(@"(?:\(|\[|\{)\s*(?:(?:Nintendo\s+)?(?<cube>Game\s*Cube|NGC|GCN)|(?:Nintendo\s+)?(?<wii>Wii))\s*(?:\)|\]|\})|\s+-\s+(?:(?<cube>Game\s*Cube)|(?<wii>Wii))\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PlatformTag();
    [GeneratedRegex(@"\((?:beta|demo|proto|sample|kiosk|taikenban)[^)]*\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NonRetail();
    [GeneratedRegex("%(?<name>[^%]+)%")]
    private static partial Regex EnvironmentReference();

    /// <summary>
    /// Flags let both platforms be recorded at once; Cube | Wii means the evidence conflicts.
    /// </summary>
    [Flags]
    private enum Match { None = 0, Cube = 1, Wii = 2 }

    /// <summary>
    /// Worked example: "Zelda_Game, The (USA) [!].iso" drops ".iso", then "[!]", then "(USA)". That
    /// leaves "Zelda Game, The", which becomes "The Zelda Game" and finally "thezeldagame".
    /// </summary>
    public static string? TitleKey(string title)
    {
        string extension = Path.GetExtension(title);
        // Only disc extensions are removed; any other dotted suffix stays and its letters become
        // part of the key.
        if (DiscExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            title = title[..^extension.Length];
        title = title.Replace('_', ' ').Trim();
        // Repeats until a pass changes nothing, because the regex is anchored at the end and
        // strips one group per pass.
        while (true)
        {
            string stripped = TrailingTags().Replace(title, "").Trim();
            if (stripped == title) break;
            title = stripped;
        }

        System.Text.RegularExpressions.Match article = SortArticle().Match(title);
        if (article.Success)
            title = article.Groups["article"].Value + " "
                  + article.Groups["main"].Value + article.Groups["rest"].Value;

        return new string(title.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    private static Dictionary<string, Match> LoadTitles()
    {
        var result = new Dictionary<string, Match>(StringComparer.Ordinal);
        using Stream? text = typeof(DolphinPlatform).Assembly.GetManifestResourceStream(
            nameof(Melrizo) + ".DolphinBoxArtTitles.txt");
        if (text is null) return result;
        using var reader = new StreamReader(text);
        while (reader.ReadLine() is { } line)
        {
            // Each line is a type character, a tab and the key; 'G' marks GameCube and any other
            // character marks Wii. A key listed under both types collects both flags.
            if (line.Length < 3 || line[1] != '\t') continue;
            string key = line[2..];
            result[key] = result.GetValueOrDefault(key) | (line[0] == 'G' ? Match.Cube : Match.Wii);
        }
        return result;
    }

    /// <summary>
    /// None and Cube | Wii both map to null, so only unambiguous evidence produces a platform.
    /// </summary>
    private static EmulatedPlatform? Single(Match match) => match switch
    {
        Match.Cube => EmulatedPlatforms.GameCube,
        Match.Wii => EmulatedPlatforms.Wii,
        _ => null
    };

    private static Match TagsIn(string value)
    {
        var result = Match.None;
        foreach (System.Text.RegularExpressions.Match tag in PlatformTag().Matches(value))
        {
            if (tag.Groups["cube"].Success) result |= Match.Cube;
            if (tag.Groups["wii"].Success) result |= Match.Wii;
        }

        return result;
    }

    /// <summary>Resolution order: platform tag, local title database, then the
    /// saved artwork platform.</summary>
    public static EmulatedPlatform? FromNames(
        string title, IReadOnlyList<string> arguments, bool useSavedArtwork, string? savedArtworkPlatform)
    {
        // Backslashes are converted first so Path.GetFileName splits Windows-style paths on any
        // OS; the title goes at index 0 ahead of the disc names.
        var names = arguments.Where(IsDiscPath).Select(p => Path.GetFileName(p.Replace('\\', '/'))).ToList();
        names.Insert(0, title);
        var tags = Match.None;
        foreach (string name in names)
            tags |= TagsIn(name);
        // Any tag ends the search, so conflicting tags return null without consulting the title
        // database.
        if (tags != Match.None)
            return Single(tags);

        var matches = Match.None;
        foreach (string name in names)
        {
            // Keys shorter than three characters are not looked up.
            if (TitleKey(name) is not { Length: >= 3 } key) continue;
            matches |= Titles.Value.GetValueOrDefault(key);
        }
        if (matches != Match.None)
            return Single(matches);

        // The saved platform counts only when useSavedArtwork is set and the text is exactly
        // "GameCube" or "Wii".
        return useSavedArtwork ? savedArtworkPlatform switch
        {
            "GameCube" => EmulatedPlatforms.GameCube,
            "Wii" => EmulatedPlatforms.Wii,
            _ => null
        } : null;
    }

    internal static bool IsDiscPath(string value) =>
        DiscExtensions.Contains(Path.GetExtension(value), StringComparer.OrdinalIgnoreCase);

    /// <summary>Resolves the platform from the GameCube and Wii artwork indexes.
    /// Non-retail entries (betas, demos, prototypes and the like) are ignored, and a
    /// title found in both indexes or in neither stays unresolved.</summary>
    public static EmulatedPlatform? FromArtworkIndexes(
        string title, IReadOnlyList<string> cube, IReadOnlyList<string> wii)
    {
        // Both indexes must be non-empty; with one empty, every title found in the other would
        // count as unique to it.
        if (cube.Count == 0 || wii.Count == 0) return null;

        // Non-retail names are excluded before their keys are compared.
        bool Contains(IEnumerable<string> names, string key) => names.Any(name =>
            !NonRetail().IsMatch(name) && TitleKey(name) == key);

        string? key = TitleKey(title);
        if (key is not { Length: >= 3 }) return null;
        // Each index is scanned in full for every call, with TitleKey computed per entry.
        bool inCube = Contains(cube, key), inWii = Contains(wii, key);
        if (inCube == inWii) return null;
        return inWii ? EmulatedPlatforms.Wii : EmulatedPlatforms.GameCube;
    }

    /// <summary>
    /// Unreadable files and images with no recognised header add nothing. The name is returned only
    /// if the recognised images all agree.
    /// </summary>
    internal static string? Inspect(Game game)
    {
        var matches = Match.None;
        foreach (string path in DiscPaths(game))
        {
            try
            {
                // FileShare.ReadWrite allows opening files that other processes hold open for
                // writing; the small buffer suits the short header reads.
                using var image = new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 512, FileOptions.RandomAccess);
                EmulatedPlatform? platform = FromImage(image);
                if (platform == EmulatedPlatforms.GameCube) matches |= Match.Cube;
                if (platform == EmulatedPlatforms.Wii) matches |= Match.Wii;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                     or ArgumentException or NotSupportedException)
            {
                continue;
            }
        }
        return Single(matches)?.Name;
    }

    /// <summary>Only local disc paths are inspected: paths with unresolved environment
    /// references, UNC paths and network drives are skipped. At most eight disc
    /// arguments are resolved.</summary>
    private static IEnumerable<string> DiscPaths(Game game)
    {
        (string executable, string arguments, string folder) = EmulatedPlatforms.LaunchInput(game);
        // Disc paths are gathered only for launches detected as GameCube or Wii.
        if (EmulatedPlatforms.Detect(executable, arguments) != EmulatedPlatforms.GameCubeOrWii) yield break;
        foreach (string value in EmulatedPlatforms.ArgumentTokens(arguments).Where(IsDiscPath).Take(8))
        {
            string path = Environment.ExpandEnvironmentVariables(value);
            // "%~dp0" is replaced by the launch folder. For example, "%~dp0\Games\x.rvz" with
            // folder C:\Launch becomes C:\Launch\Games\x.rvz.
            if (path.StartsWith("%~dp0", StringComparison.OrdinalIgnoreCase))
                path = Path.Combine(folder, path[5..].TrimStart('\\', '/'));
            // A %NAME% left after expansion means the variable was not defined.
            if (EnvironmentReference().IsMatch(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
                continue;
            string? resolved = null;
            try
            {
                // A relative path is resolved only when the launch folder itself is fully
                // qualified.
                if (!Path.IsPathFullyQualified(path))
                {
                    if (!Path.IsPathFullyQualified(folder))
                        continue;
                    path = Path.GetFullPath(path, folder);
                }
                if (OperatingSystem.IsWindows() && new DriveInfo(Path.GetPathRoot(path)!).DriveType == DriveType.Network)
                    continue;
                resolved = path;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                     or ArgumentException or NotSupportedException)
            {
            }
            // The yield sits outside the try because C# forbids yield return inside a try block
            // that has a catch clause.
            if (resolved != null) yield return resolved;
        }
    }

    /// <summary>Stamp of the disc files' paths, sizes and last write times.</summary>
    internal static string DiscStamp(Game game)
    {
        // Any change in a disc's path, size or last write time changes the stamp; missing and
        // unreadable files still contribute a marker line.
        var values = new List<string>();
        foreach (string path in DiscPaths(game))
        {
            try
            {
                var info = new FileInfo(path);
                values.Add(info.Exists ? $"{path}|{info.Length}|{info.LastWriteTimeUtc.Ticks}" : path + "|missing");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                     or ArgumentException or NotSupportedException)
            {
                values.Add(path + "|unreadable");
            }
        }
        return string.Join("\n", values);
    }

    /// <summary>Detects the platform from the disc magic word of a raw, RVZ/WIA,
    /// CISO or GCZ image.</summary>
    public static EmulatedPlatform? FromImage(Stream image)
    {
        try
        {
            // 120 bytes is the largest header any branch examines; ReadAtLeast guarantees 32 bytes
            // where available, and the loop tops up partial reads.
            Span<byte> header = stackalloc byte[120];
            image.Position = 0;
            int read = image.ReadAtLeast(header, 32, throwOnEndOfStream: false);
            while (read < header.Length)
            {
                int chunk = image.Read(header[read..]);
                if (chunk == 0) break;
                read += chunk;
            }
            if (read < 32) return null;

            if (header[..4].SequenceEqual("RVZ\x01"u8) || header[..4].SequenceEqual("WIA\x01"u8))
            {
                // Requires the full 120 bytes and a value of at least 48 at offset 12.
                if (read < 120 || BinaryPrimitives.ReadUInt32BigEndian(header[12..]) < 48) return null;
                uint discType = BinaryPrimitives.ReadUInt32BigEndian(header[72..]);
                EmulatedPlatform? raw = Raw(header[88..read]);
                EmulatedPlatform? platform = discType switch
                {
                    1 => EmulatedPlatforms.GameCube,
                    2 => EmulatedPlatforms.Wii,
                    _ => null
                };
                // A platform recognised from the bytes at 88 onward must agree with the value at
                // offset 72; a disagreement yields null.
                return raw is null || raw == platform
                    ? platform
                    : null;
            }
            if (header[..4].SequenceEqual("CISO"u8))
            {
                // Byte 8 must be 1 and the file must hold 32 bytes at offset 32768; the header
                // span is reused as the read buffer.
                if (header[8] != 1 || image.Length < 32768 + 32) return null;
                image.Position = 32768;
                image.ReadExactly(header[..32]);
                return Raw(header[..32]);
            }
            // At least 40 bytes are required because FromGcz reads a 64-bit entry at offset 32.
            if (read >= 40 && BinaryPrimitives.ReadUInt32LittleEndian(header) == 0xb10bc001)
            {
                return FromGcz(image, header);
            }
            return Raw(header[..read]);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or NotSupportedException)
        {
            return null;
        }
    }

    private static EmulatedPlatform? FromGcz(Stream image, Span<byte> header)
    {
        uint compressedOffset = BinaryPrimitives.ReadUInt32LittleEndian(header[24..]);
        uint blocks = BinaryPrimitives.ReadUInt32LittleEndian(header[28..]);
        // Rejects implausible header values before any seeking. The index that follows the header
        // spans 12 bytes per block.
        if (compressedOffset < 32 || compressedOffset > 1U << 20 || blocks == 0 || blocks > 2_000_000) return null;
        long indexEnd = 32L + 12L * blocks;
        ulong first = BinaryPrimitives.ReadUInt64LittleEndian(header[32..]);
        ulong firstOffset = first & 0x7fff_ffff_ffff_ffff;
        // The top bit of the first entry selects a direct 32-byte read; otherwise the data is
        // zlib-inflated, so only one byte must lie past the offset.
        int prefix = first >> 63 != 0 ? 32 : 1;
        long available = image.Length - indexEnd - prefix;
        // Example: with 1000 blocks the index ends at 12032, and a compressed entry at offset 16
        // seeks to 12048, which needs the file to be at least 12049 bytes.
        if (available < 0 || firstOffset > (ulong)available) return null;
        image.Position = indexEnd + (long)firstOffset;
        if (first >> 63 != 0)
        {
            image.ReadExactly(header[..32]);
            return Raw(header);
        }
        // leaveOpen keeps the caller's stream usable after the ZLibStream is disposed.
        using var compressed = new ZLibStream(image, CompressionMode.Decompress, leaveOpen: true);
        compressed.ReadExactly(header[..32]);
        return Raw(header);
    }

    private static EmulatedPlatform? Raw(ReadOnlySpan<byte> header)
    {
        // The Wii word at offset 24 is checked before the GameCube word at offset 28, so it takes
        // precedence if both match.
        if (header.Length < 32) return null;
        if (BinaryPrimitives.ReadUInt32BigEndian(header[24..]) == 0x5d1c9ea3)
            return EmulatedPlatforms.Wii;
        return BinaryPrimitives.ReadUInt32BigEndian(header[28..]) == 0xc2339f3d
            ? EmulatedPlatforms.GameCube
            : null;
    }
}
