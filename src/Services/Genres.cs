using System.Windows.Media;
using Melrizo.Models;

namespace Melrizo.Services;

/// <summary>
/// One entry of the filter list — the name Steam itself uses, the icon shown in the panel, and a colour so the
/// filter buttons aren’t all the same grey pill.
/// </summary>
public sealed record GenreInfo(string Key, string Name, string Glyph, System.Windows.Media.Color Tint);

/// <summary>
/// Fixed list of things a game’s genre list can be filtered by, with the icon and colour of each.
/// </summary>
public static class Genres
{
    /// <summary>
    /// The key of the Multiplayer entry, the one entry without a numeric id.
    /// </summary>
    public const string Multiplayer = "mp";

    /// <summary>
    /// Yields the entries in the order Known lists them.
    /// </summary>
    public static IReadOnlyList<GenreInfo> All => Known;

    /// <summary>
    /// Keys must be unique. ByKey is built with ToDictionary, so a repeated key throws when the
    /// type is first used.
    /// </summary>
    private static readonly GenreInfo[] Known =
    {
        new("1",  "Action",                      "\uE945", System.Windows.Media.Color.FromRgb(0xFF, 0x5A, 0x5F)),
        new("25", "Adventure",                   "\uE909", System.Windows.Media.Color.FromRgb(0x4C, 0xC9, 0xF0)),
        new("3",  "RPG",                         "\uEA18", System.Windows.Media.Color.FromRgb(0xE8, 0xEC, 0xF4)),
        new("2",  "Strategy",                    "\uE7C1", System.Windows.Media.Color.FromRgb(0xF5, 0xC5, 0x42)),
        new("28", "Simulation",                  "\uE709", System.Windows.Media.Color.FromRgb(0x7D, 0xD3, 0xFC)),
        new("9",  "Racing",                      "\uE804", System.Windows.Media.Color.FromRgb(0xFF, 0x8A, 0x3D)),
        new("18", "Sports",                      "\uE805", System.Windows.Media.Color.FromRgb(0x5E, 0xE0, 0x9B)),
        new("23", "Indie",                       "\uE790", System.Windows.Media.Color.FromRgb(0x4A, 0xDE, 0x80)),
        new("4",  "Casual",                      "\uEA86", System.Windows.Media.Color.FromRgb(0xF4, 0x72, 0xB6)),
        new(Multiplayer,
                  "Multiplayer",                 "\uE716", System.Windows.Media.Color.FromRgb(0x60, 0xA5, 0xFA)),
        new("29", "Massively multiplayer",       "\uE774", System.Windows.Media.Color.FromRgb(0xA7, 0x8B, 0xFA)),
        new("37", "Free to play",                "\uE8EC", System.Windows.Media.Color.FromRgb(0x34, 0xD3, 0x99)),
        new("70", "Early access",                "\uE823", System.Windows.Media.Color.FromRgb(0xFB, 0xBF, 0x24)),
    };

    /// <summary>
    /// Keys are compared with the default ordinal, case-sensitive comparer.
    /// </summary>
    private static readonly Dictionary<string, GenreInfo> ByKey = Known.ToDictionary(g => g.Key);

    /// <summary>
    /// A null key returns null before the lookup, since the dictionary throws on a null key.
    /// </summary>
    public static GenreInfo? Find(string? key) => key != null && ByKey.TryGetValue(key, out var g) ? g : null;

    /// <summary>
    /// False for null, without touching the dictionary.
    /// </summary>
    public static bool IsKnown(string? key) => key != null && ByKey.ContainsKey(key);

    /// <summary>The filter button’s label — translated, and falling back to the stored key for one nobody knows.</summary>
    public static string NameOf(string? key) => Find(key) is { } g ? Loc.T(g.Name) : key!;

    /// <summary>The game’s genres that are in the list; unknown leftovers are skipped.</summary>
    public static IEnumerable<string> Of(Game game) => (game.Genres ?? new List<string>()).Where(IsKnown);
}
