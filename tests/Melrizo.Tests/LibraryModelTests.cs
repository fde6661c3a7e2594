/*
 * Tests of GameCatalog's library rules and of the parsers that fill in game details. MergeFound
 * takes the games found by a scan or an owned list and adds, updates or marks entries, touching
 * only the stores that were scanned. FoldCopies groups copies of one game into a single card by a
 * normalized title, and SharingCardWith lists the copies on one card. The last tests feed canned
 * Steam and Wikipedia answers to GameDetailsService and WikipediaDetails.
 */
using System.Net;
using Melrizo.Models;
using Melrizo.Services;
using Melrizo.Services.Stores;
using Xunit;

namespace Melrizo.Tests;

/// <summary>The library's rules and game details.</summary>
public class LibraryModelTests
{
    /// <summary>
    /// Installed entries get an old folder, C:\old\&lt;id&gt;, so the tests can tell whether a
    /// merge replaced it. Entries that are not installed get an empty folder.
    /// </summary>
    private static Game Entry(string title, GameSource source, string id, bool installed = true) =>
        new() { Title = title, Source = source, SourceId = id, IsInstalled = installed, InstallDirectory = installed ? @"C:\old\" + id : "" };

    [Fact]
    public void A_scan_adds_new_games_updates_paths_marks_missing_ones_and_skips_removed_ones()
    {
        var kept = Entry("Portal", GameSource.Steam, "400");
        var uninstalled = Entry("Left 4 Dead", GameSource.Steam, "500");
        var otherStore = Entry("Fortnite", GameSource.Epic, "fn");
        var library = new List<Game> { kept, uninstalled, otherStore };
        var found = new List<DetectedGame>
        {
            new(GameSource.Steam, "400", "Portal", @"D:\Steam\Portal", PlayMinutes: 5),
            new(GameSource.Steam, "620", "Portal 2", @"D:\Steam\Portal 2"),
            new(GameSource.Steam, "220", "Half-Life 2", @"D:\Steam\Half-Life 2"),
        };
        kept.PlayMinutes = 90;

        // Only Steam counts as scanned. The removed list is written in lower case, yet Half-Life 2
        // (220) is still skipped, even though RemovedIdentity writes "Steam:".
        var merge = GameCatalog.MergeFound(library, found, new HashSet<GameSource> { GameSource.Steam }, ["steam:220"]);

        Assert.Equal(["Portal 2"], merge.Added.Select(g => g.Title));
        Assert.True(merge.Added[0].IsInstalled);
        Assert.Equal(@"D:\Steam\Portal 2", merge.Added[0].InstallDirectory);
        Assert.Equal([kept], merge.Updated);
        Assert.Equal(@"D:\Steam\Portal", kept.InstallDirectory);
        // The library's 90 minutes stay, even though the scan reported only 5.
        Assert.Equal(90, kept.PlayMinutes);
        Assert.Equal([uninstalled], merge.NoLongerInstalled);
        Assert.False(uninstalled.IsInstalled);
        // Fortnite is left installed because Epic was not among the scanned stores.
        Assert.True(otherStore.IsInstalled);
        // Of the three games found, Half-Life 2 is skipped, so the count is 2: Portal and Portal
        // 2.
        Assert.Equal(2, merge.Games);
    }

    [Fact]
    public void An_owned_list_adds_games_as_not_installed_and_leaves_installed_ones_alone()
    {
        var installed = Entry("Portal", GameSource.Steam, "400");
        var owned = new List<DetectedGame> { new(GameSource.Steam, "400", "Portal", ""), new(GameSource.Steam, "70", "Half-Life", "", PlayMinutes: 30) };

        // A null set of scanned stores, with games that have empty folders, acts as an owned list.
        // Nothing is marked as no longer installed.
        var merge = GameCatalog.MergeFound([installed], owned, null, []);

        var added = Assert.Single(merge.Added);
        Assert.False(added.IsInstalled);
        Assert.Equal(30, added.PlayMinutes);
        Assert.True(installed.IsInstalled);
        // An owned entry with an empty folder does not clear the folder of the installed copy.
        Assert.Equal(@"C:\old\400", installed.InstallDirectory);
        Assert.Equal(2, merge.Games);
        Assert.Equal("Steam:400", GameCatalog.RemovedIdentity(GameSource.Steam, "400"));
        // A hand-added game with no id has no removed identity.
        Assert.Null(GameCatalog.RemovedIdentity(GameSource.Manual, null));
    }

    [Fact]
    public void Copies_of_one_game_fold_into_one_card_by_title()
    {
        var gog = Entry("The Witcher 3: Wild Hunt - Game of the Year Edition", GameSource.Gog, "1", installed: false);
        var steam = Entry("The Witcher 3 Wild Hunt", GameSource.Steam, "292030");
        var dlc = Entry("The Witcher 3: Wild Hunt - Blood and Wine DLC", GameSource.Xbox, "bw");
        var portal = Entry("Portal", GameSource.Steam, "400");
        var portal2 = Entry("Portal 2", GameSource.Steam, "620");
        var separate = Entry("Portal™", GameSource.Epic, "p");
        separate.KeepSeparate = true;

        // The Witcher titles differ by punctuation and an edition suffix, yet they fold onto the
        // installed Steam copy.
        var folds = GameCatalog.FoldCopies([gog, steam, dlc, portal, portal2, separate]);

        // Portal and Portal 2 stay apart. The Epic "Portal™" stays apart only because it is marked
        // KeepSeparate.
        Assert.Equal([steam, portal, portal2, separate], folds.Select(f => f.Card));
        var witcher = folds[0];
        // Each copy on a card comes with a flag, and the flag is true only for the DLC entry.
        Assert.Equal([(gog, false), (dlc, true)], witcher.Copies);
        Assert.All(folds.Skip(1), f => Assert.Empty(f.Copies));
        // A year in brackets keeps "DOOM (1993)" apart from "DOOM".
        Assert.Equal(2, GameCatalog.FoldCopies([Entry("DOOM (1993)", GameSource.Steam, "2280"), Entry("DOOM", GameSource.Steam, "379720")]).Count);
    }

    [Fact]
    public void A_favorite_and_collections_stay_on_the_card_when_another_copy_becomes_the_card()
    {
        var gog = Entry("Hades", GameSource.Gog, "g");
        var epic = Entry("Hades", GameSource.Epic, "e", installed: false);
        epic.AddedUtc = gog.AddedUtc.AddDays(-1);
        gog.IsFavorite = true;
        gog.Collections.Add("Roguelikes");
        // With only the GOG copy installed, that copy is the card.
        Assert.Same(gog, GameCatalog.FoldCopies([epic, gog])[0].Card);

        // Installing the Epic copy, which was added a day earlier, makes it the card.
        GameCatalog.MergeFound([epic, gog], [new(GameSource.Epic, "e", "Hades", @"D:\Epic\Hades")], new HashSet<GameSource> { GameSource.Epic }, []);
        var card = Assert.Single(GameCatalog.FoldCopies([epic, gog])).Card;

        Assert.Same(epic, card);
        Assert.True(card.IsFavorite);
        Assert.Equal(["Roguelikes"], card.Collections);
        // Clearing the favorite on the new card stays cleared on the next fold, so the GOG copy's
        // old flag is not applied again.
        card.IsFavorite = false;
        Assert.False(GameCatalog.FoldCopies([epic, gog])[0].Card.IsFavorite);
    }

    [Fact]
    public void Separating_copies_and_joining_them_back_touch_only_that_game()
    {
        var portal = Entry("Portal", GameSource.Steam, "400");
        var portalEpic = Entry("Portal", GameSource.Epic, "p");
        var portal2 = Entry("Portal 2", GameSource.Steam, "620");
        var dlc = Entry("Portal 2 - Peer Review DLC", GameSource.Steam, "621");
        List<Game> library = [portal, portalEpic, portal2, dlc];

        // Only the copies that share Portal's card are returned; Portal 2 and its DLC are not.
        var split = GameCatalog.SharingCardWith(library, portal, keptSeparateToo: false);
        Assert.Equal([portal, portalEpic], split);
        foreach (var g in split) g.KeepSeparate = true;
        portal2.KeepSeparate = true;

        // Portal 2 is marked KeepSeparate too, but it has its own title, so joining Portal's
        // copies back does not pull it in.
        Assert.Equal([portal, portalEpic], GameCatalog.SharingCardWith(library, portalEpic, keptSeparateToo: true));
    }

    [Fact]
    public void Library_search_folds_case_accents_and_punctuation()
    {
        // "leg" matches the start of "Légendes", so a partial word matches once accents are
        // folded.
        Assert.True(SearchKey.Matches("Pokémon Légendes: Arceus", SearchKey.Of("pokemon leg")));
        // The hyphen in "Half-Life" matches a space in the query.
        Assert.True(SearchKey.Matches("Half-Life 2", SearchKey.Of("half life")));
        Assert.False(SearchKey.Matches("Half-Life 2", SearchKey.Of("portal")));
    }

    /// <summary>
    /// An app details answer as Steam sends it, keyed by app id, with an HTML entity in the
    /// description.
    /// </summary>
    private const string AppDetails = """
        {"440": {"success": true, "data": {
          "name": "Team Fortress 2", "short_description": "Nine classes &amp; one war.",
          "developers": ["Valve"], "release_date": {"coming_soon": false, "date": "10 Oct, 2007"},
          "genres": [{"id": "1", "description": "Action"}, {"id": "37", "description": "Free to Play"}],
          "categories": [{"id": 1, "description": "Multi-player"}, {"id": 36, "description": "Online PvP"},
                         {"id": 9, "description": "Co-op"}],
          "metacritic": {"score": 92},
          "screenshots": [{"id": 0, "path_thumbnail": "https://cdn/s0.jpg", "path_full": "https://cdn/s0f.jpg"}],
          "movies": [{"id": 7, "thumbnail": "https://cdn/m7.jpg", "mp4": {"480": "https://cdn/m7.mp4"}}]
        }}}
        """;

    [Fact]
    public void The_steam_app_details_answer_becomes_details_with_genres_and_modes()
    {
        var details = GameDetailsService.ParseAppDetails(440, AppDetails, matchedByTitle: true)!;

        Assert.Equal("Nine classes & one war.", details.Description);
        Assert.Equal(("Valve", "10 Oct, 2007", 92), (details.Developer, details.Released, details.Metacritic));
        Assert.Equal(["Action", "Free to Play"], details.Genres);
        // The two genre ids are followed by "mp", which comes from the categories, since neither
        // genre gives it.
        Assert.Equal(["1", "37", "mp"], details.GenreIds);
        // Online PvP and Co-op set Online and Coop. With no local or single-player category, those
        // two stay false.
        Assert.Equal((true, false, true, false), (details.Online, details.Local, details.Coop, details.SinglePlayer));
        Assert.True(details.MatchedByTitle && details.HasModes);
        // The trailer comes before the screenshot, and it uses the mp4 address.
        Assert.Equal([true, false], details.Media.Select(m => m.IsVideo));
        Assert.Equal("https://cdn/m7.mp4", details.Media[0].VideoUrl);
        // A "success": false answer gives null instead of empty details.
        Assert.Null(GameDetailsService.ParseAppDetails(441, """{"441": {"success": false}}""", false));
    }

    private sealed class Canned(Func<string, string> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Every request succeeds, and the body is chosen by the URL, so one client can serve the
        /// search, claims and labels lookups.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer(request.RequestUri!.ToString())) });
    }

    [Fact]
    public async Task Wikipedia_fills_in_a_game_the_steam_store_does_not_have()
    {
        using var http = new HttpClient(new Canned(url =>
            url.Contains("props=claims") ? """
                {"entities": {"Q1": {"claims": {
                  "P31": [{"mainsnak": {"datavalue": {"value": {"id": "Q7889"}}}}],
                  "P178": [{"mainsnak": {"datavalue": {"value": {"id": "Q2"}}}}],
                  "P136": [{"mainsnak": {"datavalue": {"value": {"id": "Q3"}}}}],
                  "P577": [{"mainsnak": {"datavalue": {"value": {"time": "+1998-11-21T00:00:00Z", "precision": 10}}}}]}}}}
                """
            : url.Contains("props=labels") ? """
                {"entities": {"Q2": {"labels": {"en": {"value": "Studio"}}}, "Q3": {"labels": {"en": {"value": "action-adventure game"}}}}}
                """
            : """
                {"query": {"pages": [
                  {"index": 2, "title": "Ocarina (band)", "extract": "A band.", "description": "music group"},
                  {"index": 1, "title": "Ocarina (1998 video game)", "extract": "Ocarina is a video game.",
                   "description": "1998 video game", "pageprops": {"wikibase_item": "Q1"}}]}}
                """));

        // Of the two search pages, the band has no wikibase item and is not described as a video
        // game; the details come from the other page.
        var details = await WikipediaDetails.FindAsync(http, new Game { Title = "Ocarina" }, CancellationToken.None);

        Assert.NotNull(details);
        Assert.Equal(("wikipedia", false), (details.Origin, details.HasModes));
        // The developer and genre ids are turned into names through the labels lookup. The release
        // time keeps only its month and year at this precision.
        Assert.Equal(("Ocarina is a video game.", "Studio", "Nov 1998"), (details.Description, details.Developer, details.Released));
        // The genre label gets its first letter capitalized.
        Assert.Equal(["Action-adventure game"], details.Genres);
    }
}
