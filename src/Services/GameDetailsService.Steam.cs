using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Melrizo.Services;

/// <summary>
/// Reading the Steam store's app details answer. Kept apart from the requests, so the same code
/// reads what the store sends and what a test holds.
/// </summary>
public sealed partial class GameDetailsService
{
    // Steam's category ids: what the store page lists under "features".
    private static readonly int[] OnlineCategories = [20, 27, 36, 38];   // MMO, cross-platform, online PvP, online co-op
    private static readonly int[] LocalCategories = [24, 37, 39];        // shared/split screen, and its PvP and co-op
    private static readonly int[] CoopCategories = [9, 38, 39, 48];      // co-op: any, online, split screen, LAN
    private const int MultiPlayerCategory = 1, SinglePlayerCategory = 2;
    /// <summary>Genres.Multiplayer: the genre row for games that can be played together.</summary>
    private const string MultiplayerGenre = "mp";

    /// <summary>
    /// The details of one app from the store's <c>appdetails</c> answer, or null when the store has
    /// none (an unknown or withdrawn app). Genre ids are the store's, plus the multiplayer row for
    /// any game with a multiplayer feature; trailers come before screenshots in the media strip.
    /// </summary>
    internal static GameDetails? ParseAppDetails(long appId, string json, bool matchedByTitle)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty(appId.ToString(), out var entry)
            || !entry.TryGetProperty("success", out var success) || success.ValueKind != JsonValueKind.True
            || !entry.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
            return null;

        var categories = Items(data, "categories")
            .Select(c => c.TryGetProperty("id", out var id) && id.TryGetInt32(out var n) ? n : 0).ToHashSet();
        bool online = OnlineCategories.Any(categories.Contains), local = LocalCategories.Any(categories.Contains);
        var genres = Items(data, "genres").Select(g => (Id: Text(g, "id"), Name: Text(g, "description")))
            .Where(g => g.Name is not null).ToList();
        var genreIds = genres.Select(g => g.Id).OfType<string>().ToList();
        if (online || local || categories.Contains(MultiPlayerCategory)) genreIds.Add(MultiplayerGenre);

        var media = new List<MediaItem>();
        foreach (var movie in Items(data, "movies"))
        {
            var thumbnail = Text(movie, "thumbnail");
            var video = Text(movie, "mp4", "max") ?? Text(movie, "mp4", "480") ?? Text(movie, "webm", "max");
            if (thumbnail is not null && video is not null)
                media.Add(new MediaItem(appId, "movie" + Text(movie, "id"), true, thumbnail, thumbnail, video));
        }
        foreach (var shot in Items(data, "screenshots"))
            if (Text(shot, "path_thumbnail") is { } thumbnail && Text(shot, "path_full") is { } full)
                media.Add(new MediaItem(appId, "shot" + Text(shot, "id"), false, thumbnail, full, ""));

        var description = Text(data, "short_description") ?? Regex.Replace(Text(data, "about_the_game") ?? "", "<[^>]+>", " ");
        int? metacritic = data.TryGetProperty("metacritic", out var mc) && mc.ValueKind == JsonValueKind.Object
                          && mc.TryGetProperty("score", out var score) && score.TryGetInt32(out var value) ? value : null;
        return new GameDetails(
            WebUtility.HtmlDecode(description).Trim(),
            string.Join(", ", Items(data, "developers").Select(d => d.ValueKind == JsonValueKind.String ? d.GetString() : null)
                .OfType<string>().Where(d => d.Trim().Length > 0).Take(2)),
            Text(data, "release_date", "date") ?? "",
            genres.Select(g => g.Name!).ToList(),
            Online: online,
            Local: local,
            Coop: CoopCategories.Any(categories.Contains),
            SinglePlayer: categories.Contains(SinglePlayerCategory),
            Metacritic: metacritic,
            MatchedByTitle: matchedByTitle)
        {
            AppId = appId,
            GenreIds = genreIds,
            Media = media,
        };
    }

    private static IEnumerable<JsonElement> Items(JsonElement element, string name) =>
        element.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().ToList()
            : [];

    /// <summary>A string or number down a path of properties, or null when missing or blank.</summary>
    private static string? Text(JsonElement element, params string[] path)
    {
        foreach (var name in path)
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out element)) return null;
        var text = element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.GetRawText(),
            _ => null,
        };
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }
}
