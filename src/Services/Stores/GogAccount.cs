/*
 * Signs a user in to GOG with the OAuth authorization-code flow and then lists the games they own.
 * The user opens LoginUrl; the code from the resulting redirect is read with CodeFromUrl or
 * ExtractCode and exchanged by SignInAsync for a GogSession, which RefreshAsync can later renew
 * from its refresh token. GetOwnedGamesAsync reads the owned ids, looks up each new one with at
 * most six requests in flight, and attaches a cover URL from GamesDB. Every request goes through
 * the one static HttpClient, and JSON fields are read through Str.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services.Stores;

/// <summary>
/// A signed-in GOG session. Deliberately holds no cookies or passwords: only the two
/// tokens GOG hands back.
/// </summary>
public sealed record GogSession(string AccessToken, string RefreshToken,
                                string UserId, DateTime ExpiresUtc);

public static class GogAccount
{
    // The OAuth client of the GOG launcher; GOG issue no API for third parties.
    private const string ClientId     = "YOUR_GOG_CLIENT_ID";
    private const string ClientSecret = "YOUR_GOG_CLIENT_SECRET";

    /// <summary>
    /// CodeFromUrl accepts only this host and path, and the token exchange sends this same value
    /// again.
    /// </summary>
    public const string RedirectUri = "https://embed.gog.com/on_login_success?origin=client";

    /// <summary>
    /// Built once when the type is initialised, with the redirect escaped so it survives as a
    /// single query value.
    /// </summary>
    public static readonly string LoginUrl =
        $"https://auth.gog.com/auth?client_id={ClientId}&redirect_uri={Uri.EscapeDataString(RedirectUri)}&response_type=code&layout=client2";

    private static HttpClient CreateClient()
    {
        // The 30-second timeout applies to every request made through the shared client.
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Melrizo/" + AppVersion.Short);
        return c;
    }

    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Anchored, so any value holding '&amp;', '=', spaces or fewer than 20 characters is rejected
    /// outright.
    /// </summary>
    private static readonly Regex CodePattern = new("^[A-Za-z0-9_\\-]{20,2000}$", RegexOptions.Compiled);

    // --- pasted code ---------------------------------------------------------

    /// <summary>
    /// The one-time code GOG puts in the URL of its own login page. Used via the
    /// "paste instead" fallback, for when the sign-in window cannot read the URL
    /// back (hosted WebView2 scripting is policy-controlled).
    /// </summary>
    public static string? CodeFromUrl(Uri? uri)
    {
        if (uri is null || uri.Scheme != Uri.UriSchemeHttps
            || !uri.Host.Equals("embed.gog.com", StringComparison.OrdinalIgnoreCase)
            || !uri.AbsolutePath.StartsWith("/on_login_success", StringComparison.OrdinalIgnoreCase))
            return null;

        foreach (var part in uri.Query.TrimStart('?').Split('&'))
        {
            var eq = part.IndexOf('=');
            // Skips parts with no '=' or with nothing before it; only the first "code" parameter
            // is judged. For example, "?origin=client&code=…" skips origin and returns the second
            // part's value, or null if that value fails the pattern.
            if (eq <= 0 || part[..eq] != "code") continue;
            var code = Uri.UnescapeDataString(part[(eq + 1)..]);
            return CodePattern.IsMatch(code) ? code : null;
        }
        return null;
    }

    /// <summary>
    /// Accepts either the bare code or the whole URL, so that pasting either works.
    /// </summary>
    public static string? ExtractCode(string pasted)
    {
        if (string.IsNullOrWhiteSpace(pasted)) return null;
        // Surrounding quotes are stripped so that a URL copied as a quoted string still parses.
        var text = pasted.Trim().Trim('"');
        // Anything that parses as an absolute URL must pass the GOG host and path checks; a URL
        // from another host gives null rather than being treated as a bare code.
        return Uri.TryCreate(text, UriKind.Absolute, out var u) ? CodeFromUrl(u)
             : CodePattern.IsMatch(text) ? text
             : null;
    }

    /// <summary>
    /// Cover art URLs come from GOG's answer, so only https URLs on GOG's own hosts
    /// get through.
    /// </summary>
    public static bool IsTrustedImageUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
           && (u.Host.EndsWith(".gog.com", StringComparison.OrdinalIgnoreCase)
               || u.Host.EndsWith(".gog-statics.com", StringComparison.OrdinalIgnoreCase));

    // --- tokens --------------------------------------------------------------

    public static Task<GogSession> SignInAsync(string code, CancellationToken ct)
        => RequestTokenAsync("grant_type=authorization_code&code=" + Uri.EscapeDataString(code)
                             + "&redirect_uri=" + Uri.EscapeDataString(RedirectUri), ct);

    public static Task<GogSession> RefreshAsync(string refreshToken, CancellationToken ct)
        => RequestTokenAsync("grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(refreshToken), ct);

    private static async Task<GogSession> RequestTokenAsync(string grant, CancellationToken ct)
    {
        // The grant text is appended as it stands; both callers have already escaped their values.
        var url = $"https://auth.gog.com/token?client_id={ClientId}&client_secret={ClientSecret}&{grant}";
        using var response = await Http.GetAsync(url, ct);
        // A non-success status throws HttpRequestException, which reaches the caller of
        // SignInAsync or RefreshAsync.
        response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var r = json.RootElement;
        var accessToken = Str(r, "access_token");
        var refreshToken = Str(r, "refresh_token");
        var userId = Str(r, "user_id");
        // When expires_in is missing or not an int32, one hour is assumed.
        var expiresIn = r.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var n) ? n : 3600;
        if (accessToken is null || refreshToken is null || userId is null)
            throw new JsonException("GOG returned an incomplete sign-in response.");
        // Expiry is set a minute early, but never less than 60 seconds ahead: 3600 gives now+3540
        // s, and 30 gives now+60 s.
        return new GogSession(accessToken, refreshToken, userId,
                              DateTime.UtcNow.AddSeconds(Math.Max(60, expiresIn - 60)));
    }

    /// <summary>Just so the tile can show whose library it is.</summary>
    public static async Task<string?> GetUserNameAsync(GogSession session, CancellationToken ct)
    {
        // The name is only for display, so failures, including caller cancellation, give null
        // instead of throwing.
        try
        {
            using var json = await GetJsonAsync("https://embed.gog.com/userData.json", session.AccessToken, ct);
            return Str(json.RootElement, "username");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        { return null; }
    }

    // --- library -------------------------------------------------------------

    /// <summary>
    /// `known` is every store id we already got, because each game has to be asked
    /// about (see below) and there is no point doing that twice.
    /// </summary>
    public static async Task<(IReadOnlyList<DetectedGame> Found, int Count)> GetOwnedGamesAsync(
        GogSession session, IReadOnlySet<string> known, CancellationToken ct)
    {
        List<string> ids = [];
        using (var json = await GetJsonAsync("https://embed.gog.com/user/data/games", session.AccessToken, ct))
        {
            if (json.RootElement.TryGetProperty("owned", out var owned) && owned.ValueKind == JsonValueKind.Array)
                foreach (var e in owned.EnumerateArray())
                {
                    // A numeric id is taken as raw JSON text, so it stays a digit string without a
                    // round trip through a number type.
                    var id = e.ValueKind == JsonValueKind.Number ? e.GetRawText()
                           : e.ValueKind == JsonValueKind.String ? e.GetString() : null;
                    if (StoreText.IsNumericId(id)) ids.Add(id!);
                }
        }

        // Duplicates and ids already known are dropped, so each product is queried once.
        var unknown = ids.Distinct().Where(id => !known.Contains(id)).ToList();

        // One request per game, at most six at a time.
        using var gate = new SemaphoreSlim(6);
        // ToList starts every lookup immediately; the semaphore then holds all but six of them
        // waiting.
        var found = await Task.WhenAll(unknown.Select(async id =>
        {
            // Acquired outside the try, so a cancellation while waiting does not reach the finally
            // and release a slot that was never taken.
            await gate.WaitAsync(ct);
            try
            {
                using var product = await GetJsonAsync($"https://api.gog.com/products/{id}", null, ct);
                var p = product.RootElement;
                var type = Str(p, "game_type");
                // A missing game_type counts as a game; only a different value is rejected.
                if (type is not null && type != "game") return null;          // DLC, demos, films
                var title = Str(p, "title");
                if (string.IsNullOrWhiteSpace(title)) return null;
                // The cover is fetched while the slot is still held, so each game uses up to two
                // requests inside its slot.
                return new DetectedGame(GameSource.Gog, id, StoreText.CleanTitle(title), "",
                                        ArtworkUrl: await GetCoverAsync(id, ct));
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException
                                       || ex is TaskCanceledException && !ct.IsCancellationRequested)
            {
                // One missing product must not sink the others.
                Log.Info($"GOG product lookup skipped for an item ({ex.GetType().Name})");
                // A timeout with no caller cancellation lands here; a real cancellation is not
                // caught and fails the whole WhenAll.
                return null;
            }
            finally { gate.Release(); }
        }).ToList());
        // Count is every numeric owned entry, including duplicates and known ids, while Found
        // holds only newly resolved games.
        return (found.Where(g => g is not null).Select(g => g!).ToList(), ids.Count);
    }

    /// <summary>
    /// The vertical cover from GOG's GamesDB.
    /// </summary>
    private static async Task<string?> GetCoverAsync(string id, CancellationToken ct)
    {
        try
        {
            using var json = await GetJsonAsync($"https://gamesdb.gog.com/platforms/gog/external_releases/{id}", null, ct);
            var r = json.RootElement;
            // Both game and vertical_cover must be JSON objects; any other shape means no cover.
            if (!r.TryGetProperty("game", out var g) || g.ValueKind != JsonValueKind.Object
                || !g.TryGetProperty("vertical_cover", out var cover) || cover.ValueKind != JsonValueKind.Object)
                return null;
            // url_format is a template: {formatter} is removed and {ext} becomes jpg, giving a
            // plain image URL.
            var url = Str(cover, "url_format")?
                .Replace("{formatter}", "").Replace("{ext}", "jpg");
            // The finished URL must still be https on a GOG host, or it is discarded.
            return IsTrustedImageUrl(url) ? url : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
                                   || ex is TaskCanceledException && !ct.IsCancellationRequested)
        { return null; }
    }

    /// <summary>
    /// With a null token the request is sent without an Authorization header, as the public product
    /// and GamesDB endpoints are called.
    /// </summary>
    internal static async Task<JsonDocument> GetJsonAsync(string url, string? accessToken, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (accessToken is not null) request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await Http.SendAsync(request, ct);
        // A non-2xx status throws HttpRequestException before any parsing; on success the caller
        // owns and disposes the returned document.
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
    }

    internal static string? Str(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        // Numbers come back as raw text so that ids such as user_id read as strings; any other
        // kind, including null, gives null.
        return v.ValueKind == JsonValueKind.String ? v.GetString()
             : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : null;
    }
}
