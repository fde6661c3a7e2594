using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Melrizo.Core;

namespace Melrizo.Services.Stores;

/// <summary>One entry of the Epic account's library: what the catalog is asked about, and what the launcher starts.</summary>
public sealed record EpicOwnedItem(string Namespace, string CatalogItemId, string AppName);

/// <summary>
/// The owned library, with the access token it was read with, since the catalog lookups that
/// follow need the same sign-in.
/// </summary>
public sealed record EpicOwnedLibrary(string AccessToken, IReadOnlyList<EpicOwnedItem> Items);

/// <summary>
/// The Epic account: sign-in, renewal and the owned library, the twin of GogAccount; and the
/// rules for Epic's store images.
/// </summary>
public static class EpicAccount
{
    // The OAuth client of the Epic Games Launcher; Epic issue no API for third parties.
    private const string ClientId     = "YOUR_EPIC_CLIENT_ID";
    private const string ClientSecret = "YOUR_EPIC_CLIENT_SECRET";

    private const string TokenUrl = "https://account-public-service-prod03.ol.epicgames.com/account/api/oauth/token";
    private const string LibraryUrl = "https://library-service.live.use1a.on.epicgames.com/library/api/public/items?includeMetadata=true";

    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Melrizo/" + AppVersion.Short);
        return c;
    }

    /// <summary>
    /// One client serves every request, as GogAccount's does; its timeout surfaces as
    /// TaskCanceledException, which callers catch.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>Epic's authorization codes: 32 letters and digits, the whole of a bare paste.</summary>
    private static readonly Regex BareCode = new("^[A-Za-z0-9]{32}$", RegexOptions.Compiled);
    /// <summary>The code inside the text Epic's redirect page shows: {"authorizationCode":"…"}.</summary>
    private static readonly Regex CodeInText = new("\"authorizationCode\"\\s*:\\s*\"([A-Za-z0-9]{32})\"", RegexOptions.Compiled);

    // --- pasted code ---------------------------------------------------------

    /// <summary>
    /// Accepts the bare code or the whole text of Epic's page (also what the sign-in window reads
    /// from the page); null when neither holds one, as on every page before the last.
    /// </summary>
    public static string? ExtractCode(string pasted)
    {
        if (string.IsNullOrWhiteSpace(pasted)) return null;
        var inText = CodeInText.Match(pasted);
        if (inText.Success) return inText.Groups[1].Value;
        var text = pasted.Trim().Trim('"');
        return BareCode.IsMatch(text) ? text : null;
    }

    // --- tokens --------------------------------------------------------------

    public static Task<EpicSession> SignInAsync(string code, CancellationToken ct)
        => RequestTokenAsync(new() { ["grant_type"] = "authorization_code", ["code"] = code, ["token_type"] = "eg1" }, ct);

    /// <summary>
    /// A new session from the stored, protected refresh token. A token that can't be unprotected
    /// (none stored, another Windows user) reads as a refused sign-in.
    /// </summary>
    public static async Task<EpicSession> RenewAsync(string refreshTokenProtected, CancellationToken ct)
    {
        var refreshToken = SecretProtector.TryUnprotect(refreshTokenProtected)
            ?? throw new HttpRequestException("Not linked", null, HttpStatusCode.Unauthorized);
        return await RequestTokenAsync(new() { ["grant_type"] = "refresh_token", ["refresh_token"] = refreshToken, ["token_type"] = "eg1" }, ct);
    }

    private static async Task<EpicSession> RequestTokenAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, TokenUrl) { Content = new FormUrlEncodedContent(form) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.ASCII.GetBytes(ClientId + ":" + ClientSecret)));
        using var response = await Http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var r = json.RootElement;
        var accessToken = GogAccount.Str(r, "access_token");
        var refreshToken = GogAccount.Str(r, "refresh_token");
        var accountId = GogAccount.Str(r, "account_id");
        if (accessToken is null || refreshToken is null || accountId is null)
            throw new JsonException("Epic returned an incomplete sign-in response.");
        return new EpicSession(accessToken, refreshToken, accountId, GogAccount.Str(r, "displayName") ?? "");
    }

    // --- library -------------------------------------------------------------

    /// <summary>
    /// Every record of the account's library, page by page. Records without a safe namespace,
    /// item id and app name can't be looked up or launched and are left out; telling games from
    /// the rest is EpicStoreDetector's job.
    /// </summary>
    public static async Task<EpicOwnedLibrary> GetOwnedGamesAsync(EpicSession session, CancellationToken ct)
    {
        var items = new List<EpicOwnedItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? cursor = null;
        do
        {
            var url = cursor is null ? LibraryUrl : LibraryUrl + "&cursor=" + Uri.EscapeDataString(cursor);
            using var json = await GetJsonAsync(url, session.AccessToken, ct);
            var root = json.RootElement;
            if (root.TryGetProperty("records", out var records) && records.ValueKind == JsonValueKind.Array)
                foreach (var record in records.EnumerateArray())
                {
                    var ns = GogAccount.Str(record, "namespace");
                    var id = GogAccount.Str(record, "catalogItemId");
                    var app = GogAccount.Str(record, "appName");
                    if (StoreText.IsSafeId(ns) && StoreText.IsSafeId(id) && StoreText.IsSafeId(app) && seen.Add(app!))
                        items.Add(new EpicOwnedItem(ns!, id!, app!));
                }
            var next = root.TryGetProperty("responseMetadata", out var meta) ? GogAccount.Str(meta, "nextCursor") : null;
            // A cursor that comes back unchanged would page forever.
            cursor = string.IsNullOrEmpty(next) || next == cursor ? null : next;
        }
        while (cursor is not null);
        return new EpicOwnedLibrary(session.AccessToken, items);
    }

    /// <summary>
    /// A signed-in GET. A non-success status throws HttpRequestException; the caller disposes
    /// the document.
    /// </summary>
    internal static async Task<JsonDocument> GetJsonAsync(string url, string accessToken, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await Http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
    }

    // --- images --------------------------------------------------------------

    /// <summary>Only https addresses on Epic's own image hosts are downloaded.</summary>
    public static bool IsTrustedImageUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
           && (u.Host.EndsWith(".epicgames.com", StringComparison.OrdinalIgnoreCase)
               || u.Host.EndsWith(".unrealengine.com", StringComparison.OrdinalIgnoreCase));

    /// <summary>The tall box art among a catalog item's key images; null when it has none that is trusted.</summary>
    public static string? CoverOf(JsonElement catalogItem)
    {
        if (!catalogItem.TryGetProperty("keyImages", out var images) || images.ValueKind != JsonValueKind.Array) return null;
        string? Of(string type) => images.EnumerateArray()
            .Where(i => i.ValueKind == JsonValueKind.Object
                        && i.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String && t.GetString() == type
                        && i.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String)
            .Select(i => i.GetProperty("url").GetString())
            .FirstOrDefault(IsTrustedImageUrl);
        return Of("DieselGameBoxTall") ?? Of("OfferImageTall");
    }
}
