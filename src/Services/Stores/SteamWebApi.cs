/*
 * Fetches the games a Steam account owns through the Steam Web API and turns them into
 * DetectedGame records with no install directory. One shared client with a 20-second timeout
 * serves every call. A non-success status throws, and a response without a game count is reported
 * as a hidden profile.
 */
using System.Text.Json;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services.Stores;

/// <summary>Games an account owns on Steam, for when the computer itself has never seen them.</summary>
public static class SteamWebApi
{
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Melrizo/" + AppVersion.Short);
        return client;
    }

    public static async Task<SteamOwnedResult> GetOwnedGamesAsync(string apiKey, string steamId, CancellationToken ct)
    {
        // Key and ID are escaped so that characters such as & or + cannot break the query string.
        // include_appinfo asks for game names; without them every entry would be skipped below.
        var url = "https://api.steampowered.com/IPlayerService/GetOwnedGames/v1/?key=" + Uri.EscapeDataString(apiKey)
                  + "&steamid=" + Uri.EscapeDataString(steamId) + "&include_appinfo=1&include_played_free_games=1&format=json";

        using var response = await Http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var json = await JsonDocument.ParseAsync(stream, cancellationToken: ct);

        if (!json.RootElement.TryGetProperty("response", out var body) || !body.TryGetProperty("game_count", out _))
            return new SteamOwnedResult([], ProfileHidden: true);  // Steam's way of saying the profile's games are hidden

        var games = new List<DetectedGame>();
        if (body.TryGetProperty("games", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var game in list.EnumerateArray())
            {
                if (!game.TryGetProperty("appid", out var appId) || appId.ValueKind != JsonValueKind.Number) continue;
                var id = appId.GetInt64().ToString();
                var name = game.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
                if (!StoreText.IsNumericId(id) || string.IsNullOrWhiteSpace(name)) continue;

                // A missing or non-numeric playtime leaves minutes null rather than zero, so
                // unknown stays distinct from never played.
                int? minutes = game.TryGetProperty("playtime_forever", out var playEl) && playEl.ValueKind == JsonValueKind.Number
                    ? playEl.GetInt32() : null;
                // The empty install directory marks the game as owned but not installed here.
                games.Add(new DetectedGame(GameSource.Steam, id, StoreText.CleanTitle(name), "", PlayMinutes: minutes));
            }
        }
        return new SteamOwnedResult(games, ProfileHidden: false);
    }
}
