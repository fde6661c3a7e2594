using System.IO;
using System.Text.RegularExpressions;
using Melrizo.Models;

namespace Melrizo.Services;

/// <summary>
/// Which platform an emulated game belongs to. The specific emulator decides for most — a
/// Switch emulator only ever plays Switch games — with the game file's extension covering the
/// emulators that play several platforms (Dolphin, PCSX2, MAME, ...).
/// </summary>
public static partial class EmulatedPlatforms
{
    /// <summary>
    /// Stored in a game's Platform to mean no platform on purpose. Detect compares it
    /// case-sensitively, so "None" is looked up as a platform name instead.
    /// </summary>
    public const string NoPlatform = "none";

    /// <summary>
    /// Detect and the Dolphin checks match these display names exactly, case included. A Game whose
    /// Platform holds a name since changed finds no platform.
    /// </summary>
    public static readonly EmulatedPlatform Switch = new("Nintendo Switch", []);
    public static readonly EmulatedPlatform Ps1 = new("PlayStation", ["Sony_-_PlayStation"]);
    public static readonly EmulatedPlatform Ps2 = new("PlayStation 2", ["Sony_-_PlayStation_2"]);
    public static readonly EmulatedPlatform Ps3 = new("PlayStation 3", ["Sony_-_PlayStation_3"]);
    public static readonly EmulatedPlatform Psp = new("PlayStation Portable", ["Sony_-_PlayStation_Portable"]);
    public static readonly EmulatedPlatform Vita = new("PlayStation Vita", ["Sony_-_PlayStation_Vita"]);
    public static readonly EmulatedPlatform GameCube = new("GameCube", ["Nintendo_-_GameCube"]);
    public static readonly EmulatedPlatform Wii = new("Wii", ["Nintendo_-_Wii"]);

    /// <summary>A disc Dolphin hasn't classified — either GameCube or Wii, resolved later.</summary>
    public static readonly EmulatedPlatform GameCubeOrWii = new("GameCube Wii", ["Nintendo_-_GameCube", "Nintendo_-_Wii"]);

    public static readonly EmulatedPlatform WiiU = new("Wii U", []);
    public static readonly EmulatedPlatform N3ds = new("Nintendo 3DS", ["Nintendo_-_Nintendo_3DS"]);
    public static readonly EmulatedPlatform Nds = new("Nintendo DS", ["Nintendo_-_Nintendo_DS"]);
    public static readonly EmulatedPlatform Gba = new("Game Boy Advance", ["Nintendo_-_Game_Boy_Advance"]);
    public static readonly EmulatedPlatform Gbc = new("Game Boy Color", ["Nintendo_-_Game_Boy_Color"]);
    public static readonly EmulatedPlatform Gb = new("Game Boy", ["Nintendo_-_Game_Boy"]);
    public static readonly EmulatedPlatform N64 = new("Nintendo 64", ["Nintendo_-_Nintendo_64"]);
    public static readonly EmulatedPlatform Snes = new("Super Nintendo", ["Nintendo_-_Super_Nintendo_Entertainment_System"]);
    public static readonly EmulatedPlatform Nes = new("NES", ["Nintendo_-_Nintendo_Entertainment_System"]);
    public static readonly EmulatedPlatform Dreamcast = new("Dreamcast", ["Sega_-_Dreamcast"]);
    public static readonly EmulatedPlatform Genesis = new("Sega Genesis", ["Sega_-_Mega_Drive_-_Genesis"]);
    public static readonly EmulatedPlatform Saturn = new("Sega Saturn", ["Sega_-_Saturn"]);
    public static readonly EmulatedPlatform Xbox = new("Xbox", ["Microsoft_-_Xbox"]);
    public static readonly EmulatedPlatform Xbox360 = new("Xbox 360", []);
    public static readonly EmulatedPlatform Ps4 = new("PlayStation 4", []);

    // The rest of the ScreenScraper list.
    public static readonly EmulatedPlatform MasterSystem = new("Master System", ["Sega_-_Master_System_-_Mark_III"]);
    public static readonly EmulatedPlatform GameGear = new("Game Gear", ["Sega_-_Game_Gear"]);
    public static readonly EmulatedPlatform SegaCd = new("SEGA CD", ["Sega_-_Mega-CD_-_Sega_CD"]);
    public static readonly EmulatedPlatform Sega32X = new("SEGA 32X", ["Sega_-_32X"]);
    public static readonly EmulatedPlatform PcEngine = new("PC Engine", ["NEC_-_PC_Engine_-_TurboGrafx_16"]);
    public static readonly EmulatedPlatform PcEngineCd = new("PC Engine CD", ["NEC_-_PC_Engine_CD_-_TurboGrafx-CD"]);
    public static readonly EmulatedPlatform NeoGeo = new("Neo Geo AES", ["SNK_-_Neo_Geo"]);
    public static readonly EmulatedPlatform NeoGeoCd = new("Neo Geo CD", ["SNK_-_Neo_Geo_CD"]);
    public static readonly EmulatedPlatform NeoGeoPocket = new("Neo Geo Pocket Color", ["SNK_-_Neo_Geo_Pocket_Color", "SNK_-_Neo_Geo_Pocket"]);
    public static readonly EmulatedPlatform WonderSwan = new("WonderSwan", ["Bandai_-_WonderSwan"]);
    public static readonly EmulatedPlatform WonderSwanColor = new("WonderSwan Color", ["Bandai_-_WonderSwan_Color"]);
    public static readonly EmulatedPlatform Atari2600 = new("Atari 2600", ["Atari_-_2600"]);
    public static readonly EmulatedPlatform Atari5200 = new("Atari 5200", ["Atari_-_5200"]);
    public static readonly EmulatedPlatform Atari7800 = new("Atari 7800", ["Atari_-_7800"]);
    public static readonly EmulatedPlatform Lynx = new("Atari Lynx", ["Atari_-_Lynx"]);
    public static readonly EmulatedPlatform Jaguar = new("Atari Jaguar", ["Atari_-_Jaguar"]);
    public static readonly EmulatedPlatform VirtualBoy = new("Virtual Boy", ["Nintendo_-_Virtual_Boy"]);
    public static readonly EmulatedPlatform ColecoVision = new("ColecoVision", ["Coleco_-_ColecoVision"]);
    public static readonly EmulatedPlatform Intellivision = new("Intellivision", ["Mattel_-_Intellivision"]);
    public static readonly EmulatedPlatform ThreeDo = new("3DO", ["The_3DO_Company_-_3DO"]);
    public static readonly EmulatedPlatform CdI = new("Philips CD-i", ["Philips_-_CD-i"]);

    /// <summary>Executable name prefix → platform.</summary>
    private static readonly (string Prefix, EmulatedPlatform Platform)[] Emulators =
    [
        ("yuzu", Switch), ("ryujinx", Switch), ("suyu", Switch), ("sudachi", Switch), ("citron", Switch), ("torzu", Switch), ("eden", Switch),
        ("pcsx2", Ps2), ("rpcs3", Ps3), ("ppsspp", Psp), ("vita3k", Vita), ("duckstation", Ps1), ("epsxe", Ps1), ("pcsx-redux", Ps1),
        ("dolphin", GameCubeOrWii), ("cemu", WiiU),
        ("citra", N3ds), ("lime3ds", N3ds), ("azahar", N3ds), ("mandarine", N3ds), ("melonds", Nds), ("desmume", Nds),
        ("mgba", Gba), ("visualboyadvance", Gba), ("project64", N64), ("simple64", N64), ("rmg", N64),
        ("snes9x", Snes), ("bsnes", Snes), ("redream", Dreamcast), ("flycast", Dreamcast), ("xemu", Xbox), ("xenia", Xbox360), ("shadps4", Ps4),
        ("kega", Genesis), ("blastem", Genesis), ("stella", Atari2600), ("bigpemu", Jaguar), ("virtualjaguar", Jaguar),
    ];

    /// <summary>Game file extension → platform, for the emulators that play several platforms.</summary>
    private static readonly Dictionary<string, EmulatedPlatform> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        [".nsp"] = Switch, [".xci"] = Switch, [".nsz"] = Switch, [".xcz"] = Switch, [".nro"] = Switch,
        [".gcm"] = GameCube, [".gcz"] = GameCubeOrWii, [".wbfs"] = Wii, [".wad"] = Wii, [".rvz"] = GameCubeOrWii, [".wia"] = GameCubeOrWii,
        [".wua"] = WiiU, [".wux"] = WiiU, [".rpx"] = WiiU,
        [".3ds"] = N3ds, [".cci"] = N3ds, [".cia"] = N3ds, [".cxi"] = N3ds, [".nds"] = Nds,
        [".gba"] = Gba, [".gbc"] = Gbc, [".gb"] = Gb, [".n64"] = N64, [".z64"] = N64, [".v64"] = N64, [".sfc"] = Snes, [".smc"] = Snes, [".nes"] = Nes,
        [".cso"] = Psp, [".gdi"] = Dreamcast, [".cdi"] = Dreamcast, [".gen"] = Genesis, [".smd"] = Genesis,
        [".xex"] = Xbox360, [".md"] = Genesis,
        [".sms"] = MasterSystem, [".gg"] = GameGear, [".32x"] = Sega32X, [".pce"] = PcEngine,
        [".ngp"] = NeoGeoPocket, [".ngc"] = NeoGeoPocket, [".ws"] = WonderSwan, [".wsc"] = WonderSwanColor,
        [".a26"] = Atari2600, [".a52"] = Atari5200, [".a78"] = Atari7800, [".lnx"] = Lynx, [".j64"] = Jaguar, [".jag"] = Jaguar,
        [".vb"] = VirtualBoy, [".col"] = ColecoVision,
    };

    /// <summary>Every known platform, the vault's additional ones included, one per name.</summary>
    public static IReadOnlyList<EmulatedPlatform> All { get; } =
        new EmulatedPlatform[]
            {
                Switch, Ps1, Ps2, Ps3, Psp, Vita, GameCube, Wii, GameCubeOrWii, WiiU, N3ds, Nds, Gba, Gbc, Gb, N64, Snes, Nes,
                Dreamcast, Genesis, Saturn, Xbox, Xbox360, Ps4, MasterSystem, GameGear, SegaCd, Sega32X, PcEngine, PcEngineCd,
                NeoGeo, NeoGeoCd, NeoGeoPocket, WonderSwan, WonderSwanColor, Atari2600, Atari5200, Atari7800, Lynx, Jaguar,
                VirtualBoy, ColecoVision, Intellivision, ThreeDo, CdI,
            }
            .Concat(VaultPlatforms.AdditionalPlatforms)
            .DistinctBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// The platform to set a Game's <c>Platform</c> to: its explicit one (the _Emulated_ vault's
    /// card editor, and games added by hand), else detected from the launch. Null for a game
    /// that isn't emulated.
    /// </summary>
    public static EmulatedPlatform? Detect(Game game)
    {
        // An explicit platform ends detection either way. A name no entry in All carries, compared
        // case-sensitively, gives null rather than a detected platform.
        if (!string.IsNullOrEmpty(game.Platform))
        {
            // "none" is no platform at all — and must not fall THROUGH to detection, which
            // would give the game one straight back.
            return game.Platform == NoPlatform
                ? null
                : All.FirstOrDefault(p => p.Name == game.Platform);
        }

        // A library game's platform is what Steam says, not what its launch options suggest —
        // an unconfigured emulator parses "%command%" as an argument and would guess wrong.
        if (game.Source != GameSource.Manual)
            return null;

        // Detect from the launch arguments, which also catch a .lnk, .bat or .cmd with the
        // game inside. Dolphin plays GameCube and Wii alike and can't say which from the
        // command line, so a disc asks Dolphin itself (through the _Emulated_ vault) and a
        // game Dolphin hasn't scanned yet gets a guess cleared up once it has.
        var (executable, arguments, _) = LaunchInput(game);
        // The file type decides before the program, so "dolphin.exe game.wbfs" is Wii. Only an
        // undecided Dolphin result goes on to the checks below.
        var platform = Detect(executable, arguments);
        if (platform != GameCubeOrWii)
            return platform;

        // Dolphin's own classification of the disc, once known, beats any guess from names.
        if (game.DolphinDiscPlatform == GameCube.Name) return GameCube;
        if (game.DolphinDiscPlatform == Wii.Name) return Wii;
        // FromNames gets the title, the launch tokens and whether the title key equals
        // DolphinArtworkTitle. A null answer leaves the game as GameCubeOrWii.
        var titleKey = DolphinPlatform.TitleKey(game.Title);
        return DolphinPlatform.FromNames(
                   game.Title,
                   ArgumentTokens(arguments).ToArray(),
                   titleKey == game.DolphinArtworkTitle,
                   game.DolphinArtworkPlatform)
               ?? GameCubeOrWii;
    }

    /// <summary>
    /// What <see cref="Detect"/> and the Dolphin match actually look at, read the way the OS
    /// launches the game: a shortcut is followed to its target and parameters, a script to the
    /// command it runs. Working directory last — it's where a relative path resolves.
    /// </summary>
    internal static (string Executable, string Arguments, string WorkingDirectory) LaunchInput(Game game)
    {
        // ExecutablePath may be null; "" keeps every path call below on a string.
        var executable = game.ExecutablePath ?? "";
        var workingDirectory = game.WorkingDirectory;
        // With no working directory set, relative paths fall back to the executable's folder.
        if (string.IsNullOrWhiteSpace(workingDirectory))
            workingDirectory = Path.GetDirectoryName(executable) ?? "";

        if (executable.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
        {
            // A null target keeps the .lnk itself as executable. The game's own arguments come
            // first: "-b" and a shortcut's "D:\Roms\x.iso" give "-b D:\Roms\x.iso".
            var (target, shortcutArguments) = ShortcutResolver.Read(executable);
            return (target ?? executable, game.Arguments + " " + shortcutArguments, workingDirectory);
        }

        // The executable is blanked, so ByProgram sees nothing and the script's text alone
        // decides, through a game file or an emulator .exe in it.
        if (executable.EndsWith(".bat", StringComparison.OrdinalIgnoreCase) ||
            executable.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase))
        {
            // The script is the launcher's own argument: every token after it is the command's.
            return ("", game.Arguments + " " + ScriptText(executable), workingDirectory);
        }

        // A plain program: arguments as given, null read as empty.
        return (executable, game.Arguments ?? "", workingDirectory);
    }

    /// <summary>The game file the launch points at, for the Dolphin vault's own card editor.</summary>
    public static string? GameFileOf(Game game)
    {
        // Only these four kinds of failure are turned into null; any other exception still
        // propagates.
        try
        {
            var (_, arguments, workingDirectory) = LaunchInput(game);
            foreach (var token in ArgumentTokens(arguments))
            {
                // Variables such as %ROMS% are expanded before the path is judged.
                var path = Environment.ExpandEnvironmentVariables(token.Trim());
                string extension;
                try { extension = Path.GetExtension(path); }
                catch (ArgumentException) { continue; } // quote or `<` the token's own

                // GameFileExtensions also lists .exe, .lnk and .url, so this rejects them first;
                // otherwise the emulator or a launcher would come back as the game file. Length
                // below 2 drops "" and a bare ".".
                if (extension.Length < 2 ||
                    extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
                    extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase) ||
                    extension.Equals(".url", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Only an extension one of the two tables knows counts, so .bat, .cmd or a config
                // file never does.
                if (!Extensions.ContainsKey(extension) && !GameFileExtensions.Contains(extension))
                    continue;

                string full;
                // A relative path is resolved only against a fully qualified working directory,
                // never the process's current one; otherwise the token is skipped.
                if (Path.IsPathFullyQualified(path))
                    full = path;
                else if (Path.IsPathFullyQualified(workingDirectory))
                    full = Path.GetFullPath(path, workingDirectory);
                else
                    continue;
                // The first token naming an existing file wins, in argument order.
                if (File.Exists(full))
                    return full;
            }
        }
        catch (Exception ex) when (
            ex is ArgumentException
                or NotSupportedException
                or IOException
                or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>Whether an emulator plays this game — false when detection itself throws.</summary>
    public static bool IsEmulated(Game game)
    {
        // Failures of these four kinds count as not emulated; any other exception still
        // propagates.
        try { return Detect(game) != null; }
        catch (Exception ex) when (
            ex is ArgumentException
                or NotSupportedException
                or IOException
                or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Every token of an argument string — quote-aware, so `"A B"` stays whole.</summary>
    internal static IEnumerable<string> ArgumentTokens(string arguments)
    {
        // Group 1 is a quoted token without its quotes, group 2 a plain one: -e "C:\My Roms\a.iso"
        // gives -e and C:\My Roms\a.iso.
        foreach (Match match in QuotedOrPlain.Matches(arguments))
        {
            var token = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
            yield return token.TrimStart('@'); // @"ROM.ext": dolphin-emu's launch script
        }
    }

    /// <summary>The platform an emulator plays, by the name of its executable <paramref name="fileName"/>.</summary>
    private static EmulatedPlatform? ByProgram(string fileName)
    {
        string executable;
        try
        {
            // Backslashes become '/', a separator on every OS. The name is lowercased because
            // every prefix is lowercase and compared ordinally.
            executable = Path.GetFileNameWithoutExtension(
                (fileName ?? "").Replace('\\', '/')).ToLowerInvariant();
        }
        catch (ArgumentException) { return null; } // illegal path char the Windows form doesn't mind
        // An empty name, as for a script launch, names no emulator.
        if (executable.Length == 0) return null;

        // When several prefixes fit, array order decides and the first wins.
        foreach (var (prefix, platform) in Emulators)
        {
            if (!executable.StartsWith(prefix, StringComparison.Ordinal)) continue;
            // A prefix under five letters must end the name or be followed by a non-letter: "kega
            // fusion" and "cemu_2" match, "cemuhook" doesn't. Longer ones match as plain prefixes,
            // so "dolphin" takes "dolphin-emu".
            if (executable.Length != prefix.Length && prefix.Length < 5 &&
                char.IsLetter(executable[prefix.Length])) continue;
            return platform;
        }
        return null;
    }

    /// <summary>The platform a launch belongs to: a recognized game file wins, then the emulator's executable.</summary>
    public static EmulatedPlatform? Detect(string executable, string arguments)
    {
        // First pass: the first token with an extension in Extensions decides, ahead of the
        // executable. "pcsx2.exe game.iso" falls through here, .iso being absent, and the program
        // gives PlayStation 2.
        foreach (Match match in QuotedOrPlain.Matches(arguments ?? ""))
        {
            var token = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
            string extension;
            try { extension = Path.GetExtension(token); }
            catch (ArgumentException) { continue; } // quote or `<` inside the token
            // Length above 1 drops a token ending in a bare dot.
            if (extension.Length > 1 && Extensions.TryGetValue(extension, out var platform))
                return platform;
        }

        if (ByProgram(executable ?? "") is { } byProgram)
            return byProgram;

        // The emulator may also sit in the arguments, behind a launcher: an .exe token there
        // names it. The file type above still wins, so this is only a fallback.
        foreach (Match match in QuotedOrPlain.Matches(arguments ?? ""))
        {
            var token = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
            // ByProgram reads the file name out of a full path, so "C:\Emu\duckstation.exe" after
            // a launcher gives PlayStation.
            if (!token.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
            if (ByProgram(token) is { } platform) return platform;
        }
        // Nothing recognized: for a manual game this means not emulated.
        return null;
    }

    /// <summary>
    /// A guessed launch title, tidied: a game file's extension, bracketed tags, version marks
    /// and "_". Falls back to the trimmed title when nothing else is left.
    /// </summary>
    public static string CleanTitle(string title)
    {
        // "Super_Mario_World (USA) [!] v1.1.sfc" becomes "Super Mario World".
        var value = (title ?? "").Trim();
        // Null and whitespace-only titles come back as "".
        if (value.Length == 0) return value;

        // The extension is stripped only if GameFileExtensions lists it, so "Dr. Mario" keeps its
        // ". Mario".
        var extension = Path.GetExtension(value);
        if (extension.Length > 1 && GameFileExtensions.Contains(extension))
            value = value[..^extension.Length];

        // Tags become a space, not nothing, so "Game[!]Two" stays two words; the doubled spaces
        // are collapsed below.
        value = Bracketed.Replace(value, " ");
        // The plain "v" mark is case-sensitive: "v1.1" goes, "V1.1" stays. "ver", "version" and
        // "rev" match in any case.
        value = Version.Replace(value, " ");
        value = value.Replace('_', ' ');
        // Trimming '-', '.' and ',' drops separators left dangling: "Title - (USA) v1.0" ends as
        // "Title".
        value = Spaces.Replace(value, " ").Trim(' ', '-', '.', ',');
        // When stripping leaves nothing, the trimmed input comes back whole: "(USA).zip" stays
        // "(USA).zip".
        return value.Length == 0 ? (title ?? "").Trim() : value;
    }

    /// <summary>Version marks — "v2.30.5", "ver 2.0", "rev 1".</summary>
    private static readonly Regex Version = new(
        @"\bv\d+(\.\d+)*\b|\b(?i:ver\.?|version)\s*\d+(\.\d+)*\b|\b(?i:rev)\s*\d+\b",
        RegexOptions.Compiled);

    /// <summary>Quote-aware tokens: `"Bundle ROMs/Pokemon.iso"` wins over its inner space.</summary>
    private static readonly Regex QuotedOrPlain = new("\"([^\"]+)\"|(\\S+)", RegexOptions.Compiled);

    /// <summary>Runs of whitespace left where something was stripped.</summary>
    private static readonly Regex Spaces = new(@"\s{2,}", RegexOptions.Compiled);

    /// <summary>Script text read for the program it launches, with the modification time it was read at.</summary>
    private static readonly Dictionary<string, (DateTime Modified, string Text)> ScriptCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>"[Name]", "(USA)", "{Ver}" — the tags ROM collections carry.</summary>
    private static readonly Regex Bracketed = new(@"\[[^\]]*\]|\([^)]*\)|\{[^}]*\}", RegexOptions.Compiled);

    /// <summary>Extensions that mark a file as a game even without a known emulator on the line.</summary>
    private static readonly HashSet<string> GameFileExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".iso", ".chd", ".cue", ".bin", ".zip", ".7z", ".rvz", ".nsp", ".xci", ".nsz", ".xcz", ".wbfs",
        ".cso", ".pbp", ".3ds", ".cia", ".nds", ".gba", ".gbc", ".gb", ".z64", ".n64", ".sfc", ".smc",
        ".nes", ".gdi", ".cdi", ".exe", ".lnk", ".url", ".md", ".sms", ".gg", ".32x", ".pce", ".ngp", ".ngc",
        ".ws", ".wsc", ".a26", ".a52", ".a78", ".lnx", ".j64", ".jag", ".vb", ".col",
    };
}
