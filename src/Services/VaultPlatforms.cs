/*
 * Defines the platform catalogue behind Vault rooms and shelf groups: each VaultPlatform pairs a
 * key and display name with a media kind and with the console kind that VaultInsertion animates.
 * All is the fixed list, and ByName turns platform names, including a few aliases, into catalogue
 * entries or ad hoc other: entries. Of decides a game's platform from its source, its Platform tag
 * and EmulatedPlatforms detection, feeding detected names through ByName. Group buckets games by
 * that platform with PC first, and AdditionalPlatforms exposes the console entries as
 * EmulatedPlatform values with empty hint lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melrizo.Models;

namespace Melrizo.Services;

/// How a title physically slots into its rack case.
public enum VaultMediaKind
{
    /// <summary>
    /// MediaText gives own labels only to Pc, Disc, MiniDisc, Umd, HuCard and the card kinds; every
    /// other kind reads as Cartridge.
    /// </summary>
    Pc, Cartridge, Disc, MiniDisc, HuCard, Snes, Nes, Genesis, Gb, Gbc,
    Gba, N64, DsCard, ThreeDsCard, SwitchCard, VitaCard, Umd, Lynx
}

/// Which console chassis the insertion animation draws.
public enum VaultConsoleKind
{
    /// <summary>
    /// None has no case in VaultInsertion.At and falls to its generic motion, as do Snes,
    /// TopCartridge, N64 and Genesis.
    /// </summary>
    None, Switch, Switch2, Psp, Vita, Ds, ThreeDs, Gb, Gbc, Gba,
    Ps1, GameCube, Saturn, Dreamcast, TopDisc, Ps2, Ps3, Ps4, Tray,
    Wii, WiiU, Nes, Snes, TopCartridge, N64, Genesis, HuCard
}

/// <summary>
/// Key is the grouping identity and what the handheld and Game Gear checks test, while Name is what
/// ByName matches against.
/// </summary>
public sealed record VaultPlatform(
    string Key, string Name, VaultMediaKind Media, VaultConsoleKind Console,
    string Color, string Mark)
{
    /// <summary>
    /// Among the entries in All and ByName's fallback, only Pc has Pc media, so unknown platform
    /// names never count as PC.
    /// </summary>
    public bool IsPc => Media == VaultMediaKind.Pc;

    /// Portable consoles, including those drawn with another chassis.
    public bool IsHandheld => Console is VaultConsoleKind.Switch or VaultConsoleKind.Switch2
        or VaultConsoleKind.Psp or VaultConsoleKind.Vita
        or VaultConsoleKind.Ds or VaultConsoleKind.ThreeDs
        or VaultConsoleKind.Gb or VaultConsoleKind.Gbc or VaultConsoleKind.Gba
        || Key is "gg" or "lynx" or "ngpc" or "ws" or "wsc";

    /// <summary>
    /// Disc and cartridge labels go through Loc.T, while PC, UMD and HuCard stay as they are; Lynx
    /// counts as a game card.
    /// </summary>
    public string MediaText => Media switch
    {
        VaultMediaKind.Pc => "PC",
        VaultMediaKind.Disc => Loc.T("Disc"),
        VaultMediaKind.MiniDisc => Loc.T("Mini disc"),
        VaultMediaKind.Umd => "UMD",
        VaultMediaKind.HuCard => "HuCard",
        VaultMediaKind.SwitchCard or VaultMediaKind.DsCard
            or VaultMediaKind.ThreeDsCard or VaultMediaKind.VitaCard
            or VaultMediaKind.Lynx => Loc.T("Game card"),
        _ => Loc.T("Cartridge")
    };
}

/// Platform vocabulary for Vault rooms and shelf groups.  The list favours
/// retail platform names over emulator engine names.
public static class VaultPlatforms
{
    /// <summary>
    /// ByName and Of return this same instance for every PC case, and its Key "pc" is what Group
    /// sorts ahead of the other groups.
    /// </summary>
    public static readonly VaultPlatform Pc = new("pc", "PC", VaultMediaKind.Pc,
        VaultConsoleKind.None, "#3478F6", "PC");

    /// <summary>
    /// Console chooses the insertion motion, so entries sharing a kind animate alike: Game Gear,
    /// Neo Geo Pocket Color and WonderSwan all use the Gba chassis, and only the gg key changes the
    /// start height there. No two entries share a Name, so ByName's first match is the only one.
    /// </summary>
    public static IReadOnlyList<VaultPlatform> All { get; } =
    [
        Pc,
        new("switch", "Nintendo Switch", VaultMediaKind.SwitchCard,
            VaultConsoleKind.Switch, "#E94A52", "NINTENDO SWITCH"),
        new("switch2", "Nintendo Switch 2", VaultMediaKind.SwitchCard,
            VaultConsoleKind.Switch2, "#F04B50", "NINTENDO SWITCH 2"),
        new("ps1", "PlayStation", VaultMediaKind.Disc, VaultConsoleKind.Ps1,
            "#C4CAD8", "PlayStation"),
        new("ps2", "PlayStation 2", VaultMediaKind.Disc, VaultConsoleKind.Ps2,
            "#6198FF", "PlayStation 2"),
        new("ps3", "PlayStation 3", VaultMediaKind.Disc, VaultConsoleKind.Ps3,
            "#93A3B9", "PS3"),
        new("ps4", "PlayStation 4", VaultMediaKind.Disc, VaultConsoleKind.Ps4,
            "#357ACB", "PS4"),
        new("psp", "PlayStation Portable", VaultMediaKind.Umd, VaultConsoleKind.Psp,
            "#CED9E8", "PSP · UMD"),
        new("vita", "PlayStation Vita", VaultMediaKind.VitaCard, VaultConsoleKind.Vita,
            "#3C89D4", "PS VITA"),
        new("snes", "Super Nintendo", VaultMediaKind.Snes,
            VaultConsoleKind.Snes, "#A99AD0", "SUPER NINTENDO"),
        new("sfc", "Super Famicom", VaultMediaKind.Snes,
            VaultConsoleKind.Snes, "#B2B8C3", "SUPER FAMICOM"),
        new("nes", "NES", VaultMediaKind.Nes, VaultConsoleKind.Nes,
            "#C1C4CE", "NINTENDO"),
        new("famicom", "Famicom", VaultMediaKind.Snes, VaultConsoleKind.TopCartridge,
            "#B64A50", "FAMILY COMPUTER"),
        new("n64", "Nintendo 64", VaultMediaKind.N64, VaultConsoleKind.N64,
            "#8EA69A", "NINTENDO 64"),
        new("gb", "Game Boy", VaultMediaKind.Gb, VaultConsoleKind.Gb,
            "#A4B578", "Nintendo GAME BOY"),
        new("gbc", "Game Boy Color", VaultMediaKind.Gbc, VaultConsoleKind.Gbc,
            "#9D88C7", "GAME BOY COLOR"),
        new("gba", "Game Boy Advance", VaultMediaKind.Gba, VaultConsoleKind.Gba,
            "#9C85D2", "GAME BOY ADVANCE"),
        new("ds", "Nintendo DS", VaultMediaKind.DsCard, VaultConsoleKind.Ds,
            "#B9C7D9", "NINTENDO DS"),
        new("3ds", "Nintendo 3DS", VaultMediaKind.ThreeDsCard, VaultConsoleKind.ThreeDs,
            "#78C5D7", "NINTENDO 3DS"),
        new("gc", "GameCube", VaultMediaKind.MiniDisc, VaultConsoleKind.GameCube,
            "#9D88DC", "NINTENDO GAMECUBE"),
        new("wii", "Wii", VaultMediaKind.Disc, VaultConsoleKind.Wii,
            "#75C8EA", "Wii"),
        new("wiiu", "Wii U", VaultMediaKind.Disc, VaultConsoleKind.WiiU,
            "#4DB8D3", "Wii U"),
        // Combined bucket for libraries that hold GameCube and Wii discs together.
        new("gcwii", "GameCube / Wii", VaultMediaKind.Disc, VaultConsoleKind.None,
            "#A6B8D3", "GameCube / Wii"),

        new("vb", "Virtual Boy", VaultMediaKind.Cartridge, VaultConsoleKind.TopCartridge,
            "#D35056", "VIRTUAL BOY"),
        new("sms", "Master System", VaultMediaKind.Cartridge, VaultConsoleKind.TopCartridge,
            "#D46968", "MASTER SYSTEM"),
        new("genesis", "Sega Genesis", VaultMediaKind.Genesis, VaultConsoleKind.Genesis,
            "#A5A9B4", "MEGA DRIVE"),
        new("gg", "Game Gear", VaultMediaKind.Gba, VaultConsoleKind.Gba,
            "#6571AD", "GAME GEAR"),
        new("segacd", "SEGA CD", VaultMediaKind.Disc, VaultConsoleKind.Tray,
            "#7AB2DA", "SEGA CD"),
        new("32x", "SEGA 32X", VaultMediaKind.Genesis, VaultConsoleKind.TopCartridge,
            "#D1B657", "SEGA 32X"),
        new("saturn", "Sega Saturn", VaultMediaKind.Disc, VaultConsoleKind.Saturn,
            "#9C94CE", "SEGA SATURN"),
        new("dreamcast", "Dreamcast", VaultMediaKind.Disc, VaultConsoleKind.Dreamcast,
            "#EA9A64", "Dreamcast · GD-ROM"),
        new("xbox", "Xbox", VaultMediaKind.Disc, VaultConsoleKind.Tray,
            "#8DBB65", "XBOX"),
        new("x360", "Xbox 360", VaultMediaKind.Disc, VaultConsoleKind.Tray,
            "#B0C48E", "XBOX 360"),

        new("a2600", "Atari 2600", VaultMediaKind.Cartridge, VaultConsoleKind.TopCartridge,
            "#BF8B5C", "ATARI 2600"),
        new("a5200", "Atari 5200", VaultMediaKind.Cartridge, VaultConsoleKind.TopCartridge,
            "#AEB6C6", "ATARI 5200"),
        new("a7800", "Atari 7800", VaultMediaKind.Cartridge, VaultConsoleKind.TopCartridge,
            "#B0B4BE", "ATARI 7800"),
        new("lynx", "Atari Lynx", VaultMediaKind.Lynx, VaultConsoleKind.HuCard,
            "#D8BB6E", "ATARI LYNX"),
        new("jaguar", "Atari Jaguar", VaultMediaKind.Genesis, VaultConsoleKind.TopCartridge,
            "#B96665", "ATARI JAGUAR"),
        new("jaguarcd", "Jaguar CD", VaultMediaKind.Disc, VaultConsoleKind.TopDisc,
            "#A75E61", "JAGUAR CD"),

        new("pce", "PC Engine", VaultMediaKind.HuCard, VaultConsoleKind.HuCard,
            "#E3C78D", "PC ENGINE · HuCard"),
        new("pcecd", "PC Engine CD", VaultMediaKind.Disc, VaultConsoleKind.TopDisc,
            "#E4D5BB", "PC ENGINE CD-ROM²"),
        new("neogeo", "Neo Geo AES", VaultMediaKind.Cartridge, VaultConsoleKind.TopCartridge,
            "#D4B65D", "NEO GEO"),
        new("neogeocd", "Neo Geo CD", VaultMediaKind.Disc, VaultConsoleKind.TopDisc,
            "#D4B65D", "NEO GEO CD"),
        // Pocket-sized handhelds reuse the Game Boy Advance chassis.
        new("ngpc", "Neo Geo Pocket Color", VaultMediaKind.Gba, VaultConsoleKind.Gba,
            "#5A93B6", "NEO GEO POCKET COLOR"),
        new("ws", "WonderSwan", VaultMediaKind.Gba, VaultConsoleKind.Gba,
            "#9BA8B3", "WonderSwan"),
        new("wsc", "WonderSwan Color", VaultMediaKind.Gba, VaultConsoleKind.Gba,
            "#7799BD", "WonderSwan Color"),
        new("coleco", "ColecoVision", VaultMediaKind.Cartridge, VaultConsoleKind.TopCartridge,
            "#AAA8B1", "COLECOVISION"),
        new("intv", "Intellivision", VaultMediaKind.Cartridge, VaultConsoleKind.HuCard,
            "#BDA878", "INTELLIVISION"),
        new("3do", "3DO", VaultMediaKind.Disc, VaultConsoleKind.Tray,
            "#A8A8B4", "3DO"),
        new("cdi", "Philips CD-i", VaultMediaKind.Disc, VaultConsoleKind.Tray,
            "#9FAFC1", "PHILIPS CD-i")
    ];

    /// Every console platform except PC and the combined GameCube / Wii
    /// bucket, each as an emulated platform without extra hints.
    public static IEnumerable<EmulatedPlatform> AdditionalPlatforms =>
        All.Where(p => !p.IsPc && p.Key != "gcwii")
            .Select(p => new EmulatedPlatform(p.Name,
                Array.Empty<string>()));

    /// <summary>
    /// Resolves a platform name to a catalogue entry. Blank input, "none" and any casing of "PC"
    /// give Pc. A few aliases are rewritten to names in All, and then the Name match that ignores
    /// case wins. An unknown name gets a new entry keyed "other:" plus the name, with cartridge
    /// media and no chassis, so each distinct unknown name forms its own group.
    /// </summary>
    public static VaultPlatform ByName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name == "none"
            || name.Equals("PC", StringComparison.OrdinalIgnoreCase))
            return Pc;
        // These alias checks are exact and case-sensitive, so "snes" is not rewritten and,
        // matching no Name, becomes an other:snes entry.
        if (name == "GameCube Wii") name = "GameCube / Wii";
        if (name == "PSP") name = "PlayStation Portable";
        if (name == "SNES") name = "Super Nintendo";
        if (name is "Genesis" or "Mega Drive") name = "Sega Genesis";
        return All.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
               ?? new VaultPlatform("other:" + name, name, VaultMediaKind.Cartridge,
                   VaultConsoleKind.None, "#8F9FB6", name);
    }

    /// <summary>
    /// Non-manual games with no Platform are PC; otherwise the detected platform's Name goes
    /// through ByName, so a detected name missing from All still yields an other: platform rather
    /// than PC.
    /// </summary>
    public static VaultPlatform Of(Models.Game game)
    {
        // PC is the only library without a Platform tag.
        if (game.Source != GameSource.Manual
            && string.IsNullOrEmpty(game.Platform))
            return Pc;
        // Manually added games go through detection even without a Platform; anything
        // detection cannot place lands under PC.
        return EmulatedPlatforms.Detect(game) is { } p
            ? ByName(p.Name)
            : Pc;
    }

    /// <summary>
    /// Groups items by platform Key, puts the pc group first and orders the rest by platform Name
    /// under the current culture, ignoring case; keys ps2, pc and gb come out as PC, Game Boy,
    /// PlayStation 2. Of runs once per item to group and again on each group's first item to sort,
    /// so each game must map to the same platform both times.
    /// </summary>
    public static IEnumerable<IGrouping<string, T>> Group<T>(
        IEnumerable<T> games, Func<T, Models.Game> select)
        => games.GroupBy(g => Of(select(g)).Key)
                // Real PC titles stay ahead of emulator rooms.
                .OrderBy(g => g.Key == "pc" ? 0 : 1)
                .ThenBy(g => Of(select(g.First())).Name,
                        StringComparer.CurrentCultureIgnoreCase);
}
