using System.Text.RegularExpressions;
using Melrizo.Models;
using Melrizo.Services.Stores;

namespace Melrizo.Services;

/// <summary>
/// The library's rules that need no window: which entries are one game, how a scan changes the
/// library, and which store games the person removed. They work on plain Game records, so the
/// catalog and the tests run the very same code.
/// </summary>
public sealed partial class GameCatalog
{
    /// <summary>Edition names at the end of a title ("Skyrim Special Edition", "… - Game of the Year
    /// Edition", "(GOTY)"): another edition of the same game, not another game. A year alone in
    /// brackets ("DOOM (1993)") names another game of that name, so it stays.</summary>
    private static readonly Regex EditionTail = new(
        @"(?:\s*[\(\[](?!\d{4}[\)\]])[^\)\]]*[\)\]]|[\s:\-–—]+(?:(?:digital\s+)?(?:game\s+of\s+the\s+year|goty|deluxe|definitive|complete|enhanced|ultimate|gold|special|premium|standard|anniversary|legendary|collector'?s)\s+)?edition|[\s:\-–—]+goty)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The words stores put in the name of downloadable content.</summary>
    private static readonly Regex AddOnWords = new(@"\bDLC\s?\d*\b|\bSeason Pass\b|\bAdd-?On\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The title as the library search folds it, without an edition at its end, so that
    /// "The Witcher 3: Wild Hunt – Game of the Year Edition" and "The Witcher 3 Wild Hunt" meet.</summary>
    internal static string TitleKey(string title)
    {
        var t = title;
        while (EditionTail.Replace(t, "") is var shorter && shorter != t && SearchKey.Of(shorter).Length > 0)
            t = shorter;
        return SearchKey.Of(t);
    }

    internal static bool IsAddOnTitle(string title) => AddOnWords.IsMatch(title);

    /// <summary>What AppSettings.RemovedGames records for a store game; null for a game added by
    /// hand, which no scan brings back.</summary>
    internal static string? RemovedIdentity(GameSource source, string? sourceId) =>
        source == GameSource.Manual || string.IsNullOrWhiteSpace(sourceId) ? null : $"{source}:{sourceId}";

    private static bool IsRemoved(IReadOnlyCollection<string> removed, GameSource source, string? sourceId) =>
        RemovedIdentity(source, sourceId) is { } id && removed.Contains(id, StringComparer.OrdinalIgnoreCase);

    /// <summary>One card and the entries folded into it.</summary>
    internal sealed record Fold(Game Card, IReadOnlyList<(Game Copy, bool IsAddOn)> Copies);

    /// <summary>
    /// One card per game, in library order. Entries with the same title key are one game; an entry
    /// named as an add-on joins the game whose key its own starts with (the longest such key).
    /// An entry kept separate is always its own card. Within a game the card is an installed
    /// entry if there is one, then the one added first, so it changes only when what is installed
    /// does; the marks the person gave a copy (favorite, collections) move to the card, so they
    /// stay on the game's card whichever copy that is.
    /// </summary>
    internal static IReadOnlyList<Fold> FoldCopies(IReadOnlyList<Game> games)
    {
        var keys = games.Select(g => TitleKey(g.Title)).ToArray();
        var addOn = games.Select(g => !g.KeepSeparate && IsAddOnTitle(g.Title)).ToArray();
        var groups = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var order = new List<List<int>>();
        for (var i = 0; i < games.Count; i++)
        {
            if (games[i].KeepSeparate || addOn[i] || keys[i].Length == 0) { order.Add([i]); continue; }
            if (!groups.TryGetValue(keys[i], out var group)) order.Add(groups[keys[i]] = group = []);
            group.Add(i);
        }
        var addOnsOf = new Dictionary<List<int>, List<int>>();
        for (var i = 0; i < games.Count; i++)
        {
            if (!addOn[i]) continue;
            var home = groups.Where(p => p.Key.Length >= 3 && keys[i].StartsWith(p.Key, StringComparison.Ordinal))
                .OrderByDescending(p => p.Key.Length).Select(p => p.Value).FirstOrDefault();
            if (home is null) continue;
            order.RemoveAll(o => o.Count == 1 && o[0] == i);
            (addOnsOf.TryGetValue(home, out var list) ? list : addOnsOf[home] = []).Add(i);
        }
        return order.Select(group =>
        {
            var card = group.OrderByDescending(i => games[i].IsInstalled)
                .ThenBy(i => games[i].AddedUtc).ThenBy(i => i).First();
            foreach (var i in group.Where(i => i != card))
            {
                games[card].IsFavorite |= games[i].IsFavorite;
                foreach (var name in games[i].Collections)
                    if (!games[card].Collections.Contains(name, StringComparer.OrdinalIgnoreCase)) games[card].Collections.Add(name);
                games[i].IsFavorite = false;
                games[i].Collections.Clear();
            }
            var copies = group.Where(i => i != card).Select(i => (games[i], false))
                .Concat(addOnsOf.GetValueOrDefault(group, []).Select(i => (games[i], true)))
                .ToList();
            return new Fold(games[card], copies);
        }).ToList();
    }

    /// <summary>The card that <paramref name="game"/> is on and the entries folded into it; with
    /// <paramref name="keptSeparateToo"/>, as the fold would be were no entry kept separate. Worked
    /// out on copies of the records, so the trial fold changes nothing in the library.</summary>
    internal static IReadOnlyList<Game> SharingCardWith(IReadOnlyList<Game> games, Game game, bool keptSeparateToo)
    {
        var original = new Dictionary<Game, Game>();
        var trial = games.Select(g =>
        {
            var copy = g.Clone();
            copy.KeepSeparate &= !keptSeparateToo;
            original[copy] = g;
            return copy;
        }).ToList();
        var fold = FoldCopies(trial).First(f => original[f.Card] == game || f.Copies.Any(c => original[c.Copy] == game));
        return [original[fold.Card], .. fold.Copies.Select(c => original[c.Copy])];
    }

    /// <summary>What a scan or a store sync did to the library.</summary>
    internal sealed record Merge(IReadOnlyList<Game> Added, IReadOnlyList<Game> Updated,
        IReadOnlyList<Game> NoLongerInstalled, int Games);

    /// <summary>
    /// Brings what the stores report into the library, matching by store and store id. A found game
    /// with an install folder is installed here, and its paths and launch link follow the store;
    /// one without (an owned list) leaves the entry's install state alone. Play time only grows.
    /// New games join unless the person removed them. With <paramref name="scanned"/> (an installed
    /// scan), every entry of those stores that was not found is no longer installed.
    /// </summary>
    internal static Merge MergeFound(IReadOnlyList<Game> library, IReadOnlyList<DetectedGame> found,
        IReadOnlySet<GameSource>? scanned, IReadOnlyCollection<string> removed)
    {
        var byId = new Dictionary<(GameSource, string), Game>();
        foreach (var g in library)
            if (!string.IsNullOrEmpty(g.SourceId)) byId.TryAdd((g.Source, g.SourceId.ToUpperInvariant()), g);
        var seen = new HashSet<(GameSource, string)>();
        List<Game> added = [], updated = [], gone = [];
        var inLibrary = 0;
        foreach (var d in found)
        {
            if (string.IsNullOrWhiteSpace(d.SourceId) || !seen.Add((d.Source, d.SourceId.ToUpperInvariant()))) continue;
            var installed = !string.IsNullOrEmpty(d.InstallDirectory);
            if (byId.TryGetValue((d.Source, d.SourceId.ToUpperInvariant()), out var game))
            {
                inLibrary++;
                if (Update(game, d, installed)) updated.Add(game);
                continue;
            }
            if (IsRemoved(removed, d.Source, d.SourceId)) continue;
            var fresh = new Game { Title = d.Title, Source = d.Source, SourceId = d.SourceId, IsInstalled = installed };
            Update(fresh, d, installed);
            added.Add(fresh);
            inLibrary++;
        }
        if (scanned is not null)
            foreach (var g in library)
                if (g.IsInstalled && scanned.Contains(g.Source) && !string.IsNullOrEmpty(g.SourceId)
                    && !seen.Contains((g.Source, g.SourceId.ToUpperInvariant())))
                {
                    g.IsInstalled = false;
                    gone.Add(g);
                }
        return new Merge(added, updated, gone, inLibrary);
    }

    /// <summary>True when anything the card shows or launches changed.</summary>
    private static bool Update(Game game, DetectedGame d, bool installed)
    {
        var before = (game.IsInstalled, game.InstallDirectory, game.ExecutablePath, game.Arguments,
            game.WorkingDirectory, game.LaunchUri, game.ArtworkUrl, game.PlayMinutes);
        if (installed)
        {
            game.IsInstalled = true;
            game.InstallDirectory = d.InstallDirectory;
            game.ExecutablePath = d.ExecutablePath ?? "";
            game.Arguments = d.Arguments ?? "";
            game.WorkingDirectory = d.WorkingDirectory ?? "";
        }
        if (!string.IsNullOrEmpty(d.LaunchUri)) game.LaunchUri = d.LaunchUri;
        if (!string.IsNullOrEmpty(d.ArtworkUrl)) game.ArtworkUrl = d.ArtworkUrl;
        game.PlayMinutes = Math.Max(game.PlayMinutes, d.PlayMinutes ?? 0);
        return before != (game.IsInstalled, game.InstallDirectory, game.ExecutablePath, game.Arguments,
            game.WorkingDirectory, game.LaunchUri, game.ArtworkUrl, game.PlayMinutes);
    }
}
