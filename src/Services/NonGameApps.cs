using System.Text.RegularExpressions;
using Melrizo.Models;

namespace Melrizo.Services;

/// <summary>
/// Library entries that are runtimes, SDKs or tools rather than games - recognised
/// by their Steam app IDs or title patterns.
/// </summary>
public static class NonGameApps
{
    /// <summary>Steam's runtimes, SDKs and tools by app ID.</summary>
    private static readonly HashSet<string> SteamAppIds = new(StringComparer.Ordinal)
    {
        "431960",  // Wallpaper Engine
        "993090",  // Lossless Scaling
        "250820",  // SteamVR
        "228980",  // Steamworks Common Redistributables
        "1070560", // Steam Linux Runtime
        "1391110", "1628350", "1493710", "365670",
        "431730",
        "1905180",
    };

    /// <summary>Proton builds are runtimes, whatever their version.</summary>
    private static readonly Regex ProtonName =
        new(@"^Proton[ \-](\d|Experimental|Hotfix|Next|EasyAntiCheat|BattlEye)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Title beginnings of tools and runtimes that would otherwise sit in the library.</summary>
    private static readonly string[] TitleStarts =
    [
        "Steam Linux Runtime", "Steamworks Common", "Steamworks Shared",
        "SteamVR", "Steam Controller",
        "Wallpaper Engine", "Lossless Scaling",
        "Source SDK Base", "Spacewar",
    ];

    /// <summary>Whether a library entry is a runtime, SDK or tool rather than a game.</summary>
    public static bool IsNonGame(GameSource source, string? sourceId, string title)
    {
        // An entry whose source is the enum's default is never non-game, even when its title
        // matches.
        if (source == default) return false;
        // App IDs are checked only for Steam. Other sources are judged by title alone.
        if (source == GameSource.Steam && sourceId != null && SteamAppIds.Contains(sourceId)) return true;

        // Leading spaces would defeat both the ^ anchor and StartsWith.
        string trimmed = title.Trim();
        // "Proton 8.0" and "Proton-Experimental" match; "Protonic" does not, because a space or
        // hyphen must follow.
        if (ProtonName.IsMatch(trimmed)) return true;
        foreach (string start in TitleStarts)
        {
            // Only the title's beginning is checked here, case-insensitively, so "steamvr beta"
            // matches but "Play SteamVR" does not.
            if (trimmed.StartsWith(start, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>Whether a game is a background tool: anything non-game, or a title naming
    /// Wallpaper Engine or Lossless Scaling anywhere in it.</summary>
    public static bool IsBackgroundTool(Game game) =>
        IsNonGame(game.Source, game.SourceId, game.Title)
        || game.Title.Contains("Wallpaper Engine", StringComparison.OrdinalIgnoreCase)
        || game.Title.Contains("Lossless Scaling", StringComparison.OrdinalIgnoreCase);
}
