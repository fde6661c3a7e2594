using System.Globalization;
using System.IO;
using System.Text;
using Melrizo.Models;
using Melrizo.Services.Stores;

namespace Melrizo.Services.SaveSync;

/// <summary>
/// Stable sync keys that survive a re-scan and locate the same game on another PC.
/// Database ids and exe paths are re-created on every scan; using them as the key
/// would silently split one game into two records the moment a launcher id changed.
/// </summary>
public static class SyncKeys
{
    /// <summary>
    /// The key for a game, by store identity where there is one. Manual games have none,
    /// so they get a title key; emulated games get no key.
    /// </summary>
    public static string? KeyOf(Game game) => game.Source switch
    {
        GameSource.Steam when StoreText.IsNumericId(game.SourceId) => "steam:" + game.SourceId,
        // Case differs between Epic records for the same install across PCs.
        GameSource.Epic when !string.IsNullOrEmpty(game.SourceId) => "epic:" + game.SourceId.ToLowerInvariant(),
        GameSource.Gog when !string.IsNullOrEmpty(game.SourceId) => "gog:" + game.SourceId,
        GameSource.Ubisoft when !string.IsNullOrEmpty(game.SourceId) => "ubisoft:" + game.SourceId,
        GameSource.Ea or GameSource.Battlenet or GameSource.Rockstar => TitleKey(game.Title),
        GameSource.Manual when !EmulatedPlatforms.IsEmulated(game) => TitleKey(game.Title),
        _ => null
    };

    /// <summary>A key from the normalized title; null when nothing of the title is left.</summary>
    public static string? TitleKey(string title)
    {
        var t = Normalize(title);
        // Titles that normalize alike share a key, whatever their source. "Half-Life 2" from EA
        // and a manual "Half Life 2" both become "title:halflife2".
        return t.Length == 0 ? null : "title:" + t;
    }

    /// <summary>
    /// Lowercased, accent-stripped, letters and digits only — used to find the same game
    /// across PCs and to name the local save folder.
    /// </summary>
    public static string Normalize(string? text)
    {
        // Null and empty text give an empty result, which TitleKey and SaveWatcher's name list
        // treat as nothing.
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length);
        // Decompose accents so "Pokémon" and "Pokemon" key identically.
        foreach (var c in text.Normalize(NormalizationForm.FormD))
        {
            // After FormD decomposition the accent is a separate mark. Dropping it turns "é" into
            // "e".
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // Spaces and punctuation are dropped. Letters from any script are kept and lowercased
            // invariantly.
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// A key made safe as a single path component, at most 80 characters and free of
    /// <see cref="Path.GetInvalidFileNameChars"/>.
    /// </summary>
    public static string FolderNameOf(string key)
    {
        var sb = new StringBuilder();
        foreach (var c in key)
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_' ? c : '_');
        // Example: "steam:12345" becomes "steam_12345". Keys that differ only after the 80th
        // character get the same folder name.
        return sb.Length <= 80 ? sb.ToString() : sb.ToString(0, 80);
    }
}
