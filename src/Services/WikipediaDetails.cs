using System.Globalization;
using System.Net.Http;
using System.Text.Json;

using Melrizo.Models;

namespace Melrizo.Services;

/// <summary>Fills in what the launcher's own metadata has a gap on, from Wikipedia and Wikidata.</summary>
internal static class WikipediaDetails
{
    /// <summary>A paragraph you can read on a showcase, not a game manual.</summary>
    const int MaxDescription = 1400;

    /// <summary>"video game" in Wikidata's vocabulary, for checking what an item is <i>an instance of</i>.</summary>
    const string VideoGame = "Q7889";

    /// <summary>
    /// The game's article, its developer, its first release and its genres, or everything as null.
    /// </summary>
    public static async Task<GameDetails?> FindAsync(
        HttpClient http, Game game, CancellationToken ct)
    {
        var title    = EmulatedPlatforms.CleanTitle(game.Title);
        var platform = EmulatedPlatforms.Detect(game);
        // The reader's language comes first. Every list ends in English, so a game with no Spanish
        // or Portuguese article can still get the English one.
        var languages = Loc.IsSpanish    ? new[] { "es", "en" }
                      : Loc.IsPortuguese ? new[] { "pt", "en" }
                      :                    new[] { "en" };

        foreach (var language in languages)
        {
            var page = await FindPageAsync(http, language, title, platform, ct);
            // No matching article in this language, so the next language is tried.
            if (page is not var (description, item)) continue;

            // With no Wikidata item, facts stays default, so developer, release and genres come
            // back null and genres becomes an empty list.
            var facts = item is null ? default : await ReadFactsAsync(http, item, language, ct);
            // An article with no item is used as it is. One whose item is not a video game passes
            // on to the next language.
            if (item is null || facts.IsGame)
                return new(description, facts.Developer, facts.Released, facts.Genres ?? [],
                    Online: false, Local: false, Coop: false, SinglePlayer: false, Metacritic: null, MatchedByTitle: true)
                {
                    Origin = "wikipedia",
                    HasModes = false,
                };
        }
        // Null only when no language gave a usable article.
        return null;
    }

    static string GameWord(string language) => language switch
    {
        "es" => "videojuego",
        "pt" => "jogo eletrônico",
        _    => "video game",
    };

    /// <summary>
    /// The first search result whose title is this game's and that reads as an article about a
    /// video game, with its lead and its Wikidata item. No Wikipedia account, no token, no key.
    /// </summary>
    static async Task<(string Description, string? Item)?> FindPageAsync(
        HttpClient http, string language, string title, EmulatedPlatform? platform,
        CancellationToken ct)
    {
        // For example, "Doom" with no platform in Portuguese searches "Doom jogo eletrônico". A
        // platform name is placed before the game word.
        var query = $"{title}{(platform is null ? "" : " " + platform.Name)} {GameWord(language)}";
        var url = $"https://{language}.wikipedia.org/w/api.php?action=query&format=json" +
                  "&formatversion=2&redirects=1&generator=search&gsrnamespace=0&gsrlimit=6" +
                  $"&gsrsearch={Uri.EscapeDataString(query)}" +
                  "&prop=extracts|description|pageprops&exintro=1&explaintext=1&exlimit=6" +
                  "&ppprop=wikibase_item";

        using var response = await http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!doc.RootElement.TryGetProperty("query", out var q)
            || !q.TryGetProperty("pages", out var pages) || pages.ValueKind != JsonValueKind.Array)
            return null;

        var wanted = Key(title);
        // Search rank is in "index", so pages are read in rank order and pages without one go
        // last.
        foreach (var page in pages.EnumerateArray().OrderBy(p =>
            p.TryGetProperty("index", out var index) && index.TryGetInt32(out var i)
                ? i : int.MaxValue))
        {
            var name    = Text(page, "title");
            var extract = Text(page, "extract");
            if (name is null || extract is null) continue;
            var bare = name.IndexOf(" (", StringComparison.Ordinal);
            // A suffix such as " (1993 video game)" is dropped before the titles are compared. A
            // title starting with " (" is compared whole.
            if (Key(bare > 0 ? name[..bare] : name) != wanted) continue;

            // Read as an article about a video game: its short description and the start of its lead.
            var opening = Text(page, "description") + " " + (extract.Length > 300 ? extract[..300] : extract);
            // The English phrase and the bare "juego"/"jogo" count in every language, not only the
            // reader's own word. Only the short description and the first 300 characters are
            // checked.
            if (!opening.Contains(GameWord(language), StringComparison.OrdinalIgnoreCase)
                && !opening.Contains("video game", StringComparison.OrdinalIgnoreCase)
                && !opening.Contains("juego", StringComparison.OrdinalIgnoreCase)
                && !opening.Contains("jogo", StringComparison.OrdinalIgnoreCase))
                continue;

            string? item = null;
            if (page.TryGetProperty("pageprops", out var props) && props.ValueKind == JsonValueKind.Object)
                item = Text(props, "wikibase_item");
            // A Q-number alone, not a sentence: it goes into the Wikidata URL as it stands.
            if (item is not null && !System.Text.RegularExpressions.Regex.IsMatch(item, "^Q[0-9]{1,12}$"))
                item = null;
            // The first page that passes is used even when it has no Wikidata item.
            return (Shorten(extract), item);
        }
        return null;
    }

    /// <summary>What Wikidata says about an item: whether it is a game, who developed it, when, and in what genres.</summary>
    readonly record struct Facts(bool IsGame, string? Developer, string? Released, List<string>? Genres);

    /// <summary>
    /// P31/P178/P577/P136 from one <c>wbgetentities</c> call, with labels for what they name in the
    /// language the reader has.
    /// </summary>
    static async Task<Facts> ReadFactsAsync(
        HttpClient http, string item, string language, CancellationToken ct)
    {
        var url = "https://www.wikidata.org/w/api.php?action=wbgetentities&format=json" +
                  $"&props=claims&ids={item}";
        using var response = await http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));

        // A missing entity or claims still counts as a game, with no facts, so the article is
        // kept.
        if (!doc.RootElement.TryGetProperty("entities", out var entities)
            || !entities.TryGetProperty(item, out var entity)
            || !entity.TryGetProperty("claims", out var claims))
            return new(true, null, null, null);

        var types = Ids(claims, "P31");
        // No P31 claim at all still counts as a game: the caller has already matched an
        // article on this exact title.
        var isGame    = types.Count == 0 || types.Contains(VideoGame);
        // At most two developers and four genres, in claim order.
        var developer = Ids(claims, "P178").Take(2).ToList();
        var genres    = Ids(claims, "P136").Take(4).ToList();
        var released  = FirstDate(claims, language);

        // One label request serves both lists. Distinct keeps an id that appears in both from
        // being requested twice.
        var labels = await LabelsAsync(http, developer.Concat(genres).Distinct().ToList(), language, ct);
        // Ids with no label in either language are dropped, so raw Q-numbers are never shown.
        var names  = string.Join(", ", developer.Select(id => labels.GetValueOrDefault(id)!).Where(l => l != null));
        var kinds  = genres.Select(id => labels.GetValueOrDefault(id)!).Where(l => l != null)
                           .Select(l => Capitalize(l, language)).ToList();
        // Once claims are read, genres is never null, only possibly empty.
        return new(isGame, names.Length == 0 ? null : names, released, kinds);
    }

    static List<string> Ids(JsonElement claims, string property)
    {
        var ids = new List<string>();
        if (!claims.TryGetProperty(property, out var list) || list.ValueKind != JsonValueKind.Array) return ids;
        foreach (var claim in list.EnumerateArray())
            if (claim.TryGetProperty("mainsnak", out var snak)
                && snak.TryGetProperty("datavalue", out var data)
                && data.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Object
                && Text(value, "id") is { } id && System.Text.RegularExpressions.Regex.IsMatch(id, "^Q[0-9]{1,12}$"))
                ids.Add(id);
        return ids;
    }

    /// <summary>P577 <c>"+1995-11-21T00:00:00Z"</c>, earliest first release, as a display date at Wikidata's precision.</summary>
    static string? FirstDate(JsonElement claims, string language)
    {
        if (!claims.TryGetProperty("P577", out var list) || list.ValueKind != JsonValueKind.Array) return null;
        DateTime? first = null;
        // Wikidata precision: 9 is year, 10 month, 11 day. Year is the default when a claim gives
        // none.
        int precision = 9;
        foreach (var claim in list.EnumerateArray())
        {
            if (!claim.TryGetProperty("mainsnak", out var snak)
                || !snak.TryGetProperty("datavalue", out var data)
                || !data.TryGetProperty("value", out var value) || value.ValueKind != JsonValueKind.Object)
                continue;
            var time = Text(value, "time");
            // Only positive years whose text reaches at least "+YYYY-MM-DD" are read. The fixed
            // offsets below assume a four-digit year.
            if (time is null || time.Length < 11 || time[0] != '+') continue;
            var p = value.TryGetProperty("precision", out var pe) && pe.TryGetInt32(out var pv) ? pv : 9;
            if (!int.TryParse(time.AsSpan(1, 4), out var year)
                || !int.TryParse(time.AsSpan(6, 2), out var month)
                || !int.TryParse(time.AsSpan(9, 2), out var day)
                || year < 1950 || year > 2100) continue;
            // Wikidata writes 00 for a month or day below its precision, as in
            // "+1995-00-00T00:00:00Z". These become 1 so that DateTime accepts them.
            var d = new DateTime(year, Math.Max(1, month), Math.Max(1, day));
            // The earliest date wins and carries its own precision. A tie keeps the earlier claim.
            if (first is null || d < first) { first = d; precision = p; }
        }
        if (first is null) return null;
        var culture = language switch
        {
            "es" => new CultureInfo("es"),
            "pt" => new CultureInfo("pt-BR"),
            _    => CultureInfo.InvariantCulture,
        };
        // For example, 21 Nov 1995 shows as "21 Nov 1995" at precision 11, "Nov 1995" at 10, and
        // "1995" at 9 or below.
        return precision >= 11 ? first.Value.ToString("d MMM yyyy", culture)
             : precision == 10 ? first.Value.ToString("MMM yyyy", culture)
             : first.Value.Year.ToString(CultureInfo.InvariantCulture);
    }

    static async Task<Dictionary<string, string?>> LabelsAsync(
        HttpClient http, List<string> ids, string language, CancellationToken ct)
    {
        var labels = new Dictionary<string, string?>();
        if (ids.Count == 0) return labels;
        // English is asked for too, so a label missing in the reader's language can fall back to
        // it.
        var langs = language == "en" ? "en" : language + "|en";
        var url = "https://www.wikidata.org/w/api.php?action=wbgetentities&format=json" +
                  $"&props=labels&languages={langs}&ids={string.Join("|", ids)}";
        using var response = await http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!doc.RootElement.TryGetProperty("entities", out var entities) || entities.ValueKind != JsonValueKind.Object)
            return labels;
        foreach (var id in ids)
        {
            if (!entities.TryGetProperty(id, out var entity) || !entity.TryGetProperty("labels", out var items)) continue;
            // The reader's language is tried before English. For "en" the same key is simply
            // checked twice.
            foreach (var lang in new[] { language, "en" })
                if (items.TryGetProperty(lang, out var label) && Text(label, "value") is { } text)
                { labels[id] = text; break; }
        }
        return labels;
    }

    static string Capitalize(string text, string language)
        => text.Length == 0 ? text : char.ToUpper(text[0],
            language == "en" ? CultureInfo.InvariantCulture : new CultureInfo(language)) + text[1..];

    /// <summary>The lead of the article, whole sentences only, capped where it stops being skim-able.</summary>
    static string Shorten(string text)
    {
        text = text.Trim();
        if (text.Length <= MaxDescription) return text;
        // This is the last ". " found searching back from the cap. The cut at cut + 1 keeps the
        // full stop.
        var cut = text.LastIndexOf(". ", MaxDescription, StringComparison.Ordinal);
        // A sentence end within the first 200 characters would leave too little text, so the text
        // is cut hard at the cap with an ellipsis instead.
        return cut > 200 ? text[..(cut + 1)] : text[..MaxDescription] + "…";
    }

    /// <summary>Letters and digits only, so "Metal Gear Solid: Peace Walker" meets "metal gear solid peace walker".</summary>
    internal static string Key(string text)
        => new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>A string or number property as text, or null when it is missing or blank.</summary>
    static string? Text(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)) return null;
        var text = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _                    => null,
        };
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }
}
