using System.Collections.Concurrent;
using System.Text.Json;
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.Services.Stores;

namespace Melrizo.Services;

/// <summary>
/// What a game is: description, developer, release, genres, play modes and its screenshots and
/// trailers. The Steam store answers for Steam games by their app id and for others by the same
/// title match the artwork uses; Wikipedia answers when Steam has no such game. Answers are kept
/// for the session, and nothing is asked while "Download covers automatically" is off.
/// </summary>
public sealed partial class GameDetailsService(AppSettings settings)
{
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"Melrizo/{AppVersion.Short}");
        return client;
    }

    /// <summary>Keyed by entry and title: a renamed game is looked up again.</summary>
    private readonly ConcurrentDictionary<string, GameDetails?> _cache = new();

    public async Task<GameDetails?> GetAsync(Game game, CancellationToken ct) =>
        (await LookupAsync(game, ct)).Details;

    /// <summary>
    /// Failed means the store or the network did not answer (the caller tries later); a game that
    /// has no details is not a failure. Cancelling through <paramref name="ct"/> throws.
    /// </summary>
    public async Task<DetailsLookup> LookupAsync(Game game, CancellationToken ct)
    {
        var key = game.Id + "|" + game.Title;
        if (_cache.TryGetValue(key, out var cached)) return new DetailsLookup(cached, Failed: false, FromCache: true);
        // No request is made, so nothing was waited for either.
        if (!settings.AutoFetchArtwork) return new DetailsLookup(null, Failed: false, FromCache: true);
        try
        {
            var own = game.Source == GameSource.Steam && StoreText.IsNumericId(game.SourceId)
                ? long.Parse(game.SourceId) : (long?)null;
            var appId = own ?? await ArtworkService.SteamMatchAsync(game, ct);
            var details = appId is long id ? await SteamAsync(id, matchedByTitle: own is null, ct) : null;
            details ??= await WikipediaDetails.FindAsync(Http, game, ct);
            _cache[key] = details;
            return new DetailsLookup(details, Failed: false, FromCache: false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested
                                   && ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log.Info($"Game details lookup failed ({ex.GetType().Name})");
            return new DetailsLookup(null, Failed: true, FromCache: false);
        }
    }

    private static async Task<GameDetails?> SteamAsync(long appId, bool matchedByTitle, CancellationToken ct)
    {
        // The reader's language, as the Wikipedia answer has it.
        var language = Loc.IsSpanish ? "spanish" : Loc.IsPortuguese ? "brazilian" : "english";
        var url = $"https://store.steampowered.com/api/appdetails?appids={appId}&l={language}&cc=us";
        using var response = await Http.GetAsync(url, ct);
        // A refusal (too many requests) throws here and counts as failed, not as "no details".
        response.EnsureSuccessStatusCode();
        return ParseAppDetails(appId, await response.Content.ReadAsStringAsync(ct), matchedByTitle);
    }
}
