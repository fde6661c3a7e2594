/*
 * Finds game artwork (portrait covers, square tiles, hero banners and logos) by trying a fixed
 * chain of online sources for each kind, and saves the first valid PNG or JPEG into the artwork
 * folder. Each public fetch method walks its sources in priority order through helpers that return
 * null on a miss and catch expected network, JSON and file errors, either logging them or ignoring
 * them, so the next source gets its turn. Every stored picture passes through DownloadAsync or
 * SaveImageAsync, which require HTTPS, a size cap and a PNG or JPEG signature. Static caches and a
 * single HttpClient are shared by all instances: Steam app ids, Steam asset addresses, GOG image
 * links and libretro name lists, the last also kept on disk. A game's RejectedArtIds keeps refused
 * matches out, and ArtMatchId records which match a cover came from.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.Services.Stores;

namespace Melrizo.Services;

/// <summary>
/// Instances carry only the settings that hold the SteamGridDB key; every cache, the HTTP client
/// and most helpers are static and shared.
/// </summary>
public sealed class ArtworkService(AppSettings settings)
{
    /// <summary>
    /// One client serves every request, so connections are reused across all lookups and downloads.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // When this 15-second timeout expires, HttpClient raises TaskCanceledException while the
        // caller's token is not cancelled. That is why many catch filters here test
        // ct.IsCancellationRequested: it separates a timeout from a real cancellation.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // Every request carries a product user agent built from AppVersion.Short.
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"Melrizo/{AppVersion.Short} (+https://launcher.example)");
        return client;
    }

    public const int SourcesVersion = 6;

    /// <summary>
    /// Decimal ten million bytes, not 10 MiB. It caps image bodies in DownloadAsync and
    /// DownloadPreviewAsync, the Xbox logo file, and the checks in SaveImageAsync and IsImage.
    /// </summary>
    private const long MaxBytes = 10_000_000;

    /// <summary>
    /// Caps GitHub tree listings. GetGitHubJsonAsync compares it with the declared length and,
    /// after reading, with the string's character count.
    /// </summary>
    private const long MaxIndexBytes = 12_000_000;

    /// <summary>
    /// AssetUrl prefixes this to asset formats that are not absolute https addresses, after
    /// trimming their leading slashes.
    /// </summary>
    private const string SteamAssetBase = "https://shared.akamai.steamstatic.com/store_item_assets/";

    /// <summary>
    /// The protected key is decrypted anew on each fetch, so a key changed in the settings applies
    /// at the next call without rebuilding the service.
    /// </summary>
    private readonly AppSettings _settings = settings;

    /// <summary>
    /// Only the name-search path of FetchSquareAsync uses this. The Steam-id path repeats the same
    /// dimensions and mimes inline.
    /// </summary>
    private const string SquareQuery = "dimensions=512x512,1024x1024&mimes=image/png,image/jpeg&types=static";

    /// <summary>
    /// Returns a local file path or null.
    /// </summary>
    public async Task<string?> FetchCoverAsync(Game game, CancellationToken ct)
    {
        // The game id becomes the prefix of every saved file name for this cover.
        var gameId = game.Id;
        // The cleaned title feeds SteamGridDB here. Each other source cleans the title again on
        // its own.
        var title = EmulatedPlatforms.CleanTitle(game.Title);
        var platform = EmulatedPlatforms.Detect(game);

        // For a game detected as GameCube or Wii, libretro runs first. FetchLibretroCoverAsync is
        // the step that settles which of the two consoles the game is and stores that on the game.
        if (platform == EmulatedPlatforms.GameCubeOrWii)
        {
            if (await TrySourceAsync(FetchLibretroCoverAsync, game, ct) is { } dolphin)
            {
                return dolphin;
            }
            // A failed identification does not decide the console family.
            platform = EmulatedPlatforms.Detect(game);
        }

        // A trusted store address beats every derived guess.
        if (EpicAccount.IsTrustedImageUrl(game.ArtworkUrl) ||
            GogAccount.IsTrustedImageUrl(game.ArtworkUrl))
        {
            // An address accepted by EpicAccount or GogAccount is downloaded as it is. A failed
            // download falls through to the next source, and ArtMatchId is left unchanged here.
            if (await DownloadAsync(game.ArtworkUrl!, gameId, ct) is { } stored)
            {
                return stored;
            }
        }
        // Steam's portrait first for its own games.
        // SteamGridDB remains the source of games the store never had.
        if (game is { Source: GameSource.Steam, SourceId: var steamId } &&
            StoreText.IsNumericId(steamId) &&
            await TrySourceAsync((_, token) => DownloadSteamCoverAsync(steamId, gameId, token), game, ct) is { } own)
        {
            return own;
        }
        // GOG games try the box art link from their own catalog record before any name search.
        // FetchGogOwnCoverAsync sets ArtMatchId to the gog: id when it succeeds.
        if (game.Source == GameSource.Gog &&
            await TrySourceAsync(FetchGogOwnCoverAsync, game, ct) is { } gogOwn)
        {
            return gogOwn;
        }

        // An empty or null result skips SteamGridDB entirely, and the chain continues with the
        // store and name-based sources.
        var apiKey = SecretProtector.TryUnprotect(_settings.SteamGridDbKeyProtected);
        if (!string.IsNullOrEmpty(apiKey))
        {
            try
            {
                // Searches 600x900 static PNG or JPEG grids for the first autocomplete game whose
                // sgdb: id is not rejected.
                var (gridUrl, matchId) = await FindSteamGridDbImageAsync(
                    apiKey, title, "grids",
                    "dimensions=600x900&mimes=image/png,image/jpeg&types=static",
                    game.RejectedArtIds,
                    ct);
                if (gridUrl is not null &&
                    await DownloadAsync(gridUrl, gameId, ct) is { } path)
                {
                    // Only a download the picture actually came from counts
                    game.ArtMatchId = matchId;
                    return path;
                }
            }
            catch (Exception exception) when (
                exception is HttpRequestException or TaskCanceledException or JsonException)
            {
                // Only HTTP, timeout or cancellation, and JSON errors are caught here. Any other
                // exception from this block leaves FetchCoverAsync.
                Log.Info($"SteamGridDB lookup failed ({exception.GetType().Name}); falling back to Steam store images");
            }
        }
        // Xbox games look up their package family name in the Microsoft catalog. This happens
        // after SteamGridDB but before any Steam name match.
        if (game.Source == GameSource.Xbox &&
            await TrySourceAsync(FetchMicrosoftStoreCoverAsync, game, ct) is { } msstore)
        {
            return msstore;
        }
        // Emulated platforms other than the GameCube/Wii pair try libretro and then Wikipedia
        // here. The pair already tried libretro at the top and skips this block.
        if (platform is not null && platform != EmulatedPlatforms.GameCubeOrWii)
        {
            foreach (var source in new Func<Game, CancellationToken, Task<string?>>[]
                         { FetchLibretroCoverAsync, FetchWikipediaCoverAsync })
            {
                if (await TrySourceAsync(source, game, ct) is { } boxart)
                {
                    return boxart;
                }
            }
        }
        try
        {
            // The name match passes the game's rejected ids, so a rejected steam: match is not
            // offered again. The match is recorded only after a download actually succeeds.
            if (await SteamMatchAsync(game, ct) is { } appId &&
                await DownloadSteamCoverAsync(appId.ToString(), gameId, ct) is { } steam)
            {
                game.ArtMatchId = $"steam:{appId}";
                return steam;
            }
        }
        catch (Exception exception) when (exception is
            HttpRequestException or JsonException or TaskCanceledException or IOException
            or UnauthorizedAccessException && !ct.IsCancellationRequested)
        {
            Log.Info($"Steam cover lookup failed ({exception.GetType().Name}); trying the next source");
        }
        // Reached when every earlier source missed. The result may be null, and the caller then
        // has no cover.
        return await FetchFromOtherSourcesAsync(game, ct);
    }

    /// <summary>
    /// Tries, in order, the GOG catalog by name, Wikipedia and the Xbox install's own logo. Each
    /// runs through TrySourceAsync, and the first non-null path wins.
    /// </summary>
    private static async Task<string?> FetchFromOtherSourcesAsync(Game game, CancellationToken ct)
    {
        foreach (var source in new Func<Game, CancellationToken, Task<string?>>[]
                     { FetchGogCoverAsync, FetchWikipediaCoverAsync, FetchXboxLocalLogoAsync })
        {
            if (await TrySourceAsync(source, game, ct) is { } path)
            {
                return path;
            }
        }
        return null;
    }

    // A failing cover source is logged and skipped; cancellation still propagates.
    private static async Task<string?> TrySourceAsync(
        Func<Game, CancellationToken, Task<string?>> source,
        Game game, CancellationToken ct)
    {
        try
        {
            // Example: a source that hits the 15-second client timeout throws
            // TaskCanceledException while ct is not cancelled. The filter matches, the failure is
            // logged, and null is returned.
            return await source(game, ct);
        }
        catch (Exception exception) when (exception is
            HttpRequestException or JsonException or TaskCanceledException or IOException
            or UnauthorizedAccessException && !ct.IsCancellationRequested)
        {
            Log.Info($"A cover source failed ({exception.GetType().Name}); trying the next one");
            return null;
        }
    }

    private static async Task<string?> FetchMicrosoftStoreCoverAsync(Game game, CancellationToken ct)
    {
        // Only Xbox games whose SourceId XboxScanner accepts as a package family name reach the
        // catalog.
        if (game.Source != GameSource.Xbox || !XboxScanner.IsFamilyName(game.SourceId))
        {
            return null;
        }
        // The catalog is queried by package family name for the US market in English. The value is
        // escaped because it goes into the query string.
        var query = Uri.EscapeDataString(game.SourceId);
        var url = "https://displaycatalog.mp.microsoft.com/v7.0/products/lookup" +
                  $"?market=US&languages=en-US&alternateId=PackageFamilyName&value={query}";
        using var response = await Http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!document.RootElement.TryGetProperty("Products", out var products) ||
            products.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        // Products are taken in response order. The first product that yields any downloadable
        // image wins.
        foreach (var product in products.EnumerateArray())
        {
            if (product.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var productId = JsonText(product, "ProductId");
            // Products without an id, with a rejected msstore: id, or without a
            // LocalizedProperties array are skipped.
            if (productId is null ||
                game.RejectedArtIds.Contains($"msstore:{productId}") ||
                !product.TryGetProperty("LocalizedProperties", out var propertySets) ||
                propertySets.ValueKind != JsonValueKind.Array)
            {
                continue;
            }
            // Poster is the 2:3 marketing art; BoxArt the square tile.
            foreach (var purpose in new[] { "Poster", "BoxArt" })
            {
                // Images are gathered across all localized property sets for one purpose at a
                // time. Every Poster image of a product is therefore tried before any BoxArt
                // image.
                var images = new List<(string Uri, int Width)>();
                foreach (var set in propertySets.EnumerateArray())
                {
                    if (!set.TryGetProperty("Images", out var list) ||
                        list.ValueKind != JsonValueKind.Array)
                    {
                        continue;
                    }
                    foreach (var image in list.EnumerateArray())
                    {
                        if (image.ValueKind != JsonValueKind.Object ||
                            JsonText(image, "ImagePurpose") != purpose)
                        {
                            continue;
                        }
                        var uri = JsonText(image, "Uri");
                        if (uri is null)
                        {
                            continue;
                        }
                        // A protocol-relative address becomes https, so that IsCoverHost, which
                        // accepts only https, can pass it.
                        if (uri.StartsWith("//", StringComparison.Ordinal))
                        {
                            uri = "https:" + uri;
                        }
                        // A missing or non-integer width counts as 0, which places the image in
                        // the second ordering group.
                        var width = image.TryGetProperty("Width", out var widthValue) &&
                                    widthValue.TryGetInt32(out var parsed) ? parsed : 0;
                        // Catalog domains only.
                        if (IsCoverHost(uri, "s-microsoft.com") ||
                            IsCoverHost(uri, "xboxlive.com"))
                        {
                            // Only hosts equal to, or under, the two Microsoft domains are kept.
                            images.Add((uri, width));
                        }
                    }
                }
                // Prefer resolutions up to 1500 px, then the largest available.
                foreach (var image in images
                             .OrderBy(static x => x.Width is > 0 and <= 1500 ? 0 : 1)
                             .ThenByDescending(static x => x.Width))
                {
                    // Example order: widths 800, 1500, 1920 and 0 are tried as 1500, 800, 1920, 0.
                    // The first group holds widths from 1 to 1500, then come the rest, each group
                    // largest first.
                    if (await DownloadAsync(image.Uri, game.Id, ct) is { } path)
                    {
                        // The msstore: id lets this product be rejected later, which makes the
                        // loop above skip it.
                        game.ArtMatchId = $"msstore:{productId}";
                        return path;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>Xbox games ship their own logo file; use it when nothing else matched.</summary>
    private static async Task<string?> FetchXboxLocalLogoAsync(Game game, CancellationToken ct)
    {
        if (game.Source != GameSource.Xbox)
        {
            return null;
        }
        // LocalLogoPath returns null when there is no install directory or no logo file, and the
        // source then misses.
        var path = XboxScanner.LocalLogoPath(game.InstallDirectory);
        if (path is null)
        {
            return null;
        }
        // The size is checked before reading, so an oversized file is never loaded. The same
        // bounds are checked again in SaveImageAsync.
        var length = new FileInfo(path).Length;
        if (length < 16 || length > MaxBytes)
        {
            return null;
        }
        var bytes = await File.ReadAllBytesAsync(path, ct);
        // PNG or JPEG are both accepted. ArtMatchId is not set, so this logo cannot be recorded as
        // a rejectable match.
        return await SaveImageAsync(bytes, game.Id, false, ct);
    }

    private static async Task<string?> FetchGogCoverAsync(Game game, CancellationToken ct)
    {
        var name = EmulatedPlatforms.CleanTitle(game.Title);
        // Asks the GOG catalog for the ten best-scored games or packs whose title is like the
        // cleaned name.
        var url = "https://catalog.gog.com/v1/catalog?limit=10&order=desc:score" +
                  $"&productType=in:game,pack&query=like:{Uri.EscapeDataString(name)}";
        using var response = await Http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!document.RootElement.TryGetProperty("products", out var products) ||
            products.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        // Only an exact normalized title matches. "Half-Life 2" gives "halflife2", so a product
        // titled "Half-Life 2: Episode One" ("halflife2episodeone") is skipped.
        var wanted = Normalize(name);
        foreach (var product in products.EnumerateArray())
        {
            if (product.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var title = JsonText(product, "title");
            var id = JsonText(product, "id");
            var cover = JsonText(product, "coverVerticalImage");
            if (cover is not null)
            {
                // WebP addresses are rewritten to .jpg before the host check, because
                // SaveImageAsync accepts only PNG or JPEG signatures.
                cover = GogJpeg(cover);
            }
            if (title is null || id is null || cover is null || Normalize(title) != wanted ||
                game.RejectedArtIds.Contains($"gog:{id}") ||
                !IsCoverHost(cover, "gog-statics.com"))
            {
                continue;
            }
            if (await DownloadAsync(cover, game.Id, ct) is { } path)
            {
                game.ArtMatchId = $"gog:{id}";
                return path;
            }
        }
        return null;
    }

    // English Wikipedia only, exact names only.
    private static async Task<string?> FetchWikipediaCoverAsync(Game game, CancellationToken ct)
    {
        var name = EmulatedPlatforms.CleanTitle(game.Title);
        var platform = EmulatedPlatforms.Detect(game);
        // The search appends the platform name, if one is detected, and "video game" to the
        // cleaned name. It asks for five pages with 600-pixel thumbnails.
        var url = "https://en.wikipedia.org/w/api.php?action=query&format=json&formatversion=2" +
                  "&generator=search&gsrnamespace=0&gsrlimit=5&prop=pageimages&piprop=thumbnail" +
                  $"&pithumbsize=600&pilicense=any&gsrsearch={Uri.EscapeDataString(
                      name + (platform is null ? "" : " " + platform.Name) + " video game")}";
        using var response = await Http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!document.RootElement.TryGetProperty("query", out var query) ||
            !query.TryGetProperty("pages", out var pages) ||
            pages.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        var wanted = Normalize(name);
        // Pages are tried in search rank order. A page without an integer index sorts last.
        foreach (var page in pages.EnumerateArray()
                     .Where(static p => p.ValueKind == JsonValueKind.Object)
                     .OrderBy(static p => p.TryGetProperty("index", out var index) &&
                                          index.TryGetInt32(out var value) ? value : int.MaxValue))
        {
            var title = JsonText(page, "title");
            var pageId = JsonText(page, "pageid");
            if (title is null || pageId is null)
            {
                continue;
            }
            // "(video game)" style disambiguation is ignored, exact names only.
            var lparen = title.IndexOf(" (", StringComparison.Ordinal);
            // Example: the page "Doom (1993 video game)" is cut at " (" to "Doom" and normalizes
            // to "doom". A title that starts with " (" gives lparen 0 and is compared whole.
            if (Normalize(lparen > 0 ? title[..lparen] : title) != wanted ||
                game.RejectedArtIds.Contains($"wiki:{pageId}"))
            {
                continue;
            }
            if (!page.TryGetProperty("thumbnail", out var thumbnail) ||
                thumbnail.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // Only https thumbnails on wikimedia.org or its subdomains are downloaded.
            var source = JsonText(thumbnail, "source");
            if (source is null || !IsCoverHost(source, "wikimedia.org"))
            {
                continue;
            }
            // Landscape shots are rejected here so screenshot pages and
            // landscape covers cannot become portrait fallbacks.
            if (thumbnail.TryGetProperty("width", out var widthElement) &&
                thumbnail.TryGetProperty("height", out var heightElement) &&
                widthElement.TryGetDouble(out var width) &&
                heightElement.TryGetDouble(out var height) &&
                height < width * 0.7)
            {
                // Example: a 600x400 thumbnail is skipped, because 400 < 420. A 600x420 thumbnail
                // is kept, since the test is strict. When a size is missing, the image is not
                // filtered.
                continue;
            }
            if (await DownloadAsync(source, game.Id, ct) is { } path)
            {
                // The wiki: page id lets this page be rejected on a later run.
                game.ArtMatchId = $"wiki:{pageId}";
                return path;
            }
        }
        return null;
    }

    // Strings and numbers as text; anything else, or blank text, is null.
    private static string? JsonText(JsonElement element, string name)
    {
        // Example: {"pageid": 12345} gives "12345" and {"title": "  "} gives null. Booleans,
        // objects and arrays also give null.
        if (!element.TryGetProperty(name, out var value))
            return null;
        string? text = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        };
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// Requires an absolute https address whose host is the domain itself or ends with "." plus the
    /// domain. "images.gog-statics.com" passes, while "notgog-statics.com" and any http address
    /// fail.
    /// </summary>
    private static bool IsCoverHost(string url, string domain) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps &&
        (uri.Host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
         uri.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));

    // Library portraits first, then the store's named assets, then the header.
    private static async Task<string?> DownloadSteamCoverAsync(string appId, string gameId, CancellationToken ct)
    {
        // The same portrait file is tried on two CDN paths. DownloadAsync treats a 4xx as a miss,
        // so the second path is tried next.
        if (await FirstDownloadAsync(new[]
            {
                $"https://cdn.cloudflare.steamstatic.com/steam/apps/{appId}/library_600x900.jpg",
                $"https://shared.cloudflare.steamstatic.com/store_item_assets/steam/apps/{appId}/library_600x900.jpg",
            }, gameId, ct) is { } direct)
        {
            return direct;
        }
        // Games without portrait art still have a capsule.
        if (await FirstDownloadAsync(
                await SteamAssetAsync(appId, ct, "library_capsule", "library_capsule_2x", "header"),
                gameId, ct) is { } named)
        {
            return named;
        }
        // A guessed header address is the final fallback. It is landscape art, not a portrait.
        return await DownloadAsync(
            $"https://cdn.cloudflare.steamstatic.com/steam/apps/{appId}/header.jpg", gameId, ct);
    }

    /// <summary>GOG ships its own background file per game; preferred over legacy guesses.</summary>
    private static async Task<string?> FetchGogOwnHeroAsync(
        Game game, string fileId, CancellationToken ct)
    {
        // GogImagesAsync gives a null pair for games that are not GOG games or have no numeric id.
        // Its results are cached per GOG id.
        var (_, background) = await GogImagesAsync(game, ct);
        return background is { } url ? await DownloadAsync(url, fileId, ct) : null;
    }

    public async Task<string?> FetchHeroAsync(Game game, CancellationToken ct)
    {
        var apiKey = SecretProtector.TryUnprotect(_settings.SteamGridDbKeyProtected);
        // The "-hero" suffix keeps banner files apart from the cover files of the same game.
        var fileId = game.Id + "-hero";
        if (!string.IsNullOrEmpty(apiKey))
        {
            try
            {
                // The match id is discarded here: heroes are searched with the cover's rejection
                // list but never set ArtMatchId.
                var heroUrl = (await FindSteamGridDbImageAsync(
                    apiKey, EmulatedPlatforms.CleanTitle(game.Title), "heroes",
                    "dimensions=1920x620,3840x1240,1600x650&mimes=image/png,image/jpeg&types=static",
                    game.RejectedArtIds, ct)).GridUrl;
                if (heroUrl is not null &&
                    await DownloadAsync(heroUrl, fileId, ct) is { } path)
                {
                    return path;
                }
            }
            catch (Exception exception) when (exception is
                HttpRequestException or TaskCanceledException or JsonException)
            {
                Log.Info($"SteamGridDB hero lookup failed ({exception.GetType().Name}); falling back to Steam store images");
            }
        }

        // A Steam game with a numeric SourceId uses its own app id and never goes through the name
        // search.
        var appId = game is { Source: GameSource.Steam, SourceId: var sourceId } &&
                    StoreText.IsNumericId(sourceId)
            ? long.Parse(sourceId)
            : (long?)null;
        // GOG's own background is tried only for GOG games. A failure is logged, and the code
        // moves on to a Steam name match.
        if (appId is null && game.Source == GameSource.Gog)
        {
            // GOG's own background image is the same art GOG Galaxy shows
            // and needs no Steam match.
            try
            {
                if (await FetchGogOwnHeroAsync(game, fileId, ct) is { } gogHero)
                {
                    return gogHero;
                }
            }
            catch (Exception exception) when (exception is
                HttpRequestException or JsonException &&
                                              !ct.IsCancellationRequested)
            {
                Log.Info($"GOG background lookup failed ({exception.GetType().Name})");
            }
        }
        // The name search runs only when no app id is known yet. Its result may come from
        // AppIdCache, as long as the game has no rejections.
        appId ??= await SteamMatchAsync(game, ct);
        // Without an app id no Steam address can be built, so there is no hero.
        if (appId is null)
        {
            return null;
        }

        // library_hero is the full-size banner wherever the studio shipped it.
        if (await FirstDownloadAsync(new[]
            {
                $"https://cdn.cloudflare.steamstatic.com/steam/apps/{appId}/library_hero.jpg",
                $"https://shared.cloudflare.steamstatic.com/store_item_assets/steam/apps/{appId}/library_hero.jpg",
            }, fileId, ct) is { } hero)
        {
            // Returned when either library_hero path downloads.
            return hero;
        }
        // Named store assets, with page_background as a full-size backdrop.
        if (await FirstDownloadAsync(
                await SteamAssetAsync(appId.ToString()!, ct,
                    "library_hero", "library_hero_2x", "page_background"), fileId, ct) is { } named)
        {
            // page_background is tried after both library_hero roles.
            return named;
        }
        // Last resort for titles with no modern art at all.
        return await FirstDownloadAsync(new[]
        {
            $"https://cdn.cloudflare.steamstatic.com/steam/apps/{appId}/page_bg_generated_v6b.jpg",
            $"https://cdn.cloudflare.steamstatic.com/steam/apps/{appId}/header.jpg",
        }, fileId, ct);
    }

    public async Task<string?> FetchLogoAsync(Game game, CancellationToken ct)
    {
        // The "-logo" suffix separates logo files from the cover and hero files.
        var fileId = game.Id + "-logo";
        var apiKey = SecretProtector.TryUnprotect(_settings.SteamGridDbKeyProtected);
        if (!string.IsNullOrEmpty(apiKey))
        {
            try
            {
                var logoUrl = (await FindSteamGridDbImageAsync(
                    apiKey, EmulatedPlatforms.CleanTitle(game.Title), "logos",
                    "mimes=image/png&types=static", game.RejectedArtIds, ct)).GridUrl;
                // pngOnly makes a JPEG body count as a miss, because logos need transparency that
                // PNG can carry.
                if (logoUrl is not null &&
                    await DownloadAsync(logoUrl, fileId, ct, pngOnly: true) is { } path)
                {
                    return path;
                }
            }
            catch (Exception exception) when (exception is
                HttpRequestException or TaskCanceledException or JsonException)
            {
                Log.Info($"SteamGridDB logo lookup failed ({exception.GetType().Name}); falling back to Steam store images");
            }
        }

        var appId = game is { Source: GameSource.Steam, SourceId: var sourceId } &&
                    StoreText.IsNumericId(sourceId)
            ? long.Parse(sourceId)
            : (long?)null;
        // Same fallback as for heroes: a Steam name match, where the cache may answer.
        appId ??= await SteamMatchAsync(game, ct);
        if (appId is null)
        {
            return null;
        }
        // First the guessed logo.png on two CDN paths, then the batch service's "logo" address.
        // Every attempt is PNG-only.
        return await FirstDownloadAsync(new[]
        {
            $"https://cdn.cloudflare.steamstatic.com/steam/apps/{appId}/logo.png",
            $"https://shared.cloudflare.steamstatic.com/store_item_assets/steam/apps/{appId}/logo.png",
        }, fileId, ct, pngOnly: true) is { } direct
            ? direct
            : await FirstDownloadAsync(
                await SteamAssetAsync(appId.ToString()!, ct, "logo"), fileId, ct, pngOnly: true);
    }

    /// <summary>
    /// Keys are normalized titles, with "=" in front for exact-only lookups: "Portal 2" gives
    /// "portal2" or "=portal2". Null results are stored too, so a title with no Steam match is not
    /// searched again while the process runs.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, long?> AppIdCache = new();

    /// <summary>
    /// Answers from AppIdCache when it can. Otherwise it runs one store search and caches the
    /// answer.
    /// </summary>
    internal static async Task<long?> FindSteamAppIdAsync(string title, CancellationToken ct,
        IReadOnlyCollection<string>? rejected = null, bool exactOnly = false)
    {
        var cacheKey = (exactOnly ? "=" : "") + Normalize(title);
        // Rejections change the answer, so such lookups bypass the cache.
        var hasRejected = rejected is { Count: > 0 };
        // Lookups with rejections neither read nor write the cache, so a rejected answer cached
        // earlier is not returned again.
        if (!hasRejected && AppIdCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }
        var found = await SearchSteamAppIdAsync(title, rejected ?? [], exactOnly, ct);
        if (!hasRejected)
        {
            AppIdCache[cacheKey] = found;
        }
        return found;
    }

    /// <summary>
    /// Always a non-exact lookup that carries the game's rejected ids.
    /// </summary>
    internal static Task<long?> SteamMatchAsync(Game game, CancellationToken ct) =>
        FindSteamAppIdAsync(EmulatedPlatforms.CleanTitle(game.Title), ct, game.RejectedArtIds);

    private static async Task<long?> SearchSteamAppIdAsync(
        string title, IReadOnlyCollection<string> rejected, bool exactOnly,
        CancellationToken ct)
    {
        // English, US-region store search on the title. No name check is done on the server side.
        var url = "https://store.steampowered.com/api/storesearch/" +
                  $"?term={Uri.EscapeDataString(title)}&l=english&cc=us";
        using var response = await Http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!document.RootElement.TryGetProperty("items", out var items) ||
            items.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        var wanted = Normalize(title);
        long? fallback = null;
        long? firstId = null;
        foreach (var item in items.EnumerateArray())
        {
            if (!item.TryGetProperty("name", out var name) ||
                !item.TryGetProperty("id", out var id) ||
                !id.TryGetInt64(out var appId))
            {
                continue;
            }
            // A rejected match is never offered again.
            if (rejected.Contains($"steam:{appId}"))
            {
                continue;
            }
            // Candidate names are normalized like the wanted title. A missing or null name becomes
            // an empty string and never matches.
            var candidate = Normalize(name.GetString() ?? "");
            // An exact match returns at once, even if an earlier result was already taken as the
            // fallback.
            if (candidate == wanted) return appId;
            // The fallback is the first prefix match in either direction with both strings at
            // least 4 long. Wanted "portal" and candidate "portal2" qualify; "doom" and "do" do
            // not.
            if (fallback is null && candidate.Length >= 4 && wanted.Length >= 4 &&
                (candidate.StartsWith(wanted) || wanted.StartsWith(candidate)))
            {
                fallback = appId;
            }
            // firstId is the first result that passed the rejection check.
            firstId ??= appId;
        }
        // With exactOnly only equality counts. Otherwise the prefix fallback is used. With neither
        // available, the first remaining result is used, but only when something was rejected.
        // Without rejections the answer is null.
        if (exactOnly) return null;
        // Nothing similar: after a rejection, move on to the first other result.
        return fallback ?? (rejected.Count > 0 ? firstId : null);
    }

    /// <summary>
    /// Square artwork from SteamGridDB; null without an API key.
    /// </summary>
    public async Task<string?> FetchSquareAsync(Game game, CancellationToken ct)
    {
        // Squares come only from SteamGridDB, so without a key there is nothing to try.
        var key = SecretProtector.TryUnprotect(_settings.SteamGridDbKeyProtected);
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }
        // A Steam game's own grid before any name match.
        var imageUrl = game is { Source: GameSource.Steam, SourceId: var steamId } &&
                       StoreText.IsNumericId(steamId)
            ? await FirstSteamGridDbImageAsync(key,
                "https://www.steamgriddb.com/api/v2/grids/steam/" + steamId +
                "?dimensions=512x512,1024x1024&mimes=image/png,image/jpeg&types=static", ct)
            : null;
        // When the Steam-id request finds nothing, or the game is not a Steam game, the title is
        // searched with the square query and the game's rejections.
        imageUrl ??= (await FindSteamGridDbImageAsync(
            key, EmulatedPlatforms.CleanTitle(game.Title), "grids", SquareQuery,
            game.RejectedArtIds, ct)).GridUrl;
        // Saved under the "-square" suffix. ArtMatchId is not touched.
        return imageUrl is null
            ? null
            : await DownloadAsync(imageUrl, game.Id + "-square", ct);
    }

    /// <summary>First image a SteamGridDB endpoint returns for an exact URL.</summary>
    /// <remarks>
    /// 4xx answers mean the endpoint has no image for that title and are a
    /// definite no.
    /// </remarks>
    private static async Task<string?> FirstSteamGridDbImageAsync(string key, string url, CancellationToken ct)
    {
        // The key goes in a Bearer header on each request, not on the shared client.
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using var response = await Http.SendAsync(request, ct);
        // A 4xx answer is a definite no. A 5xx answer makes EnsureSuccessStatusCode throw, and
        // FetchSquareAsync passes that on to its caller.
        if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // Only the first entry of "data" is used. A missing url gives null.
        return document.RootElement.TryGetProperty("data", out var data) &&
               data.ValueKind == JsonValueKind.Array &&
               data.GetArrayLength() > 0 &&
               data[0].TryGetProperty("url", out var value)
            ? value.GetString()
            : null;
    }

    /// <summary>First game id autocomplete returns for a title, with an image URL or null.</summary>
    private static async Task<(string? GridUrl, string? MatchId)> FindSteamGridDbImageAsync(
        string key, string title, string endpoint, string query,
        IReadOnlyCollection<string> rejected, CancellationToken ct)
    {
        // Only non-success statuses throw here, through GetJsonAsync, and the caller catches them.
        using var search = await GetJsonAsync(
            "https://www.steamgriddb.com/api/v2/search/autocomplete/" + Uri.EscapeDataString(title), key, ct);
        if (!search.RootElement.TryGetProperty("data", out var results) ||
            results.ValueKind != JsonValueKind.Array)
        {
            return (null, null);
        }
        // The first hit that was not rejected.
        long? id = null;
        // Results are scanned in autocomplete order. The first numeric id without a rejected sgdb:
        // id wins, and all later hits are ignored.
        foreach (var result in results.EnumerateArray())
        {
            if (result.TryGetProperty("id", out var idValue) &&
                idValue.TryGetInt64(out var parsed) &&
                !rejected.Contains($"sgdb:{parsed}"))
            {
                id = parsed;
                break;
            }
        }
        if (id is null)
        {
            return (null, null);
        }

        // The endpoint ("grids", "heroes" or "logos") and the filter query come from the caller.
        // The id is a parsed number, so nothing unescaped enters the path.
        using var data = await GetJsonAsync(
            $"https://www.steamgriddb.com/api/v2/{endpoint}/game/{id}?{query}", key, ct);
        if (!data.RootElement.TryGetProperty("data", out var images) ||
            images.ValueKind != JsonValueKind.Array ||
            images.GetArrayLength() == 0)
        {
            return (null, null);
        }
        // The sgdb: id is returned even when the first image has no url. Callers only use the id
        // after a download succeeds.
        return (images[0].TryGetProperty("url", out var url) ? url.GetString() : null,
            $"sgdb:{id}");
    }

    /// <summary>
    /// The caller owns and disposes the returned document. A non-success status throws
    /// HttpRequestException.
    /// </summary>
    private static async Task<JsonDocument> GetJsonAsync(string url, string key, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using var response = await Http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
    }

    private static async Task<string?> DownloadAsync(string url, string gameId, CancellationToken ct,
        bool pngOnly = false)
    {
        // Relative, malformed or non-https addresses are a miss, never an error.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var source) ||
            source.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }
        // Reading headers first lets the declared length be checked before any body bytes are
        // buffered.
        using var response = await Http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, ct);
        if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
        {
            return null; // not found at this URL: try the next candidate
        }
        // Server errors throw instead of returning null, so callers such as TrySourceAsync log
        // them as a failed source.
        response.EnsureSuccessStatusCode();

        // Declared length first: no body is buffered for an oversized file.
        if (response.Content.Headers.ContentLength > MaxBytes)
        {
            return null;
        }
        // ReadCappedAsync stops at MaxBytes. Its null result also ends the download as a miss,
        // which covers a body longer than its declared length.
        var bytes = await HttpLimits.ReadCappedAsync(response.Content, MaxBytes, ct);
        return bytes is null
            ? null
            : await SaveImageAsync(bytes, gameId, pngOnly, ct);
    }

    /// <summary>Validates image signatures and writes the artwork cache entry.</summary>
    /// <remarks>
    /// Shared by cover, logo and hero downloads: every image Melrizo shows
    /// goes through the same size cap and PNG/JPEG signature check.
    /// </remarks>
    private static async Task<string?> SaveImageAsync(byte[] bytes, string gameId, bool pngOnly, CancellationToken ct)
    {
        // Fewer than 16 bytes cannot be an image worth keeping. More than MaxBytes repeats the
        // download cap for bytes that arrive by other paths.
        if (bytes.Length < 16 || bytes.Length > MaxBytes)
        {
            return null;
        }
        // The extension comes from the file's leading bytes, not from the URL. A PNG-named address
        // that serves JPEG is saved as .jpg.
        var extension = bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47
            ? ".png"
            : bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF
                ? ".jpg"
                : null;
        // With pngOnly, a valid JPEG is still rejected. Logos use this.
        if (extension is null || (pngOnly && extension != ".png"))
        {
            return null;
        }

        Directory.CreateDirectory(AppPaths.ArtworkDirectory);
        // Names take the form game id, optional "-hero", "-logo" or "-square" suffix, then the
        // current UTC tick count and the extension. Each save therefore creates a new file instead
        // of replacing the old one.
        var path = Path.Combine(AppPaths.ArtworkDirectory,
            $"{gameId}-{DateTime.UtcNow.Ticks}{extension}");
        // The path is returned only after the write finishes. A failed write throws IOException or
        // UnauthorizedAccessException to the source wrappers.
        await File.WriteAllBytesAsync(path, bytes, ct);
        return path;
    }

    /// <summary>Lowercase letters and digits only, for fuzzy title comparison.</summary>
    private static string Normalize(string s) =>
        new(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Disk home of the libretro name lists, one text file per repository.
    /// </summary>
    private static string LibretroFolder =>
        Path.Combine(AppPaths.DataDirectory, "artwork-index");

    /// <summary>
    /// Exact "Name (Region)" box art from libretro-thumbnails.
    /// </summary>
    private static async Task<string?> FetchLibretroCoverAsync(Game game, CancellationToken ct)
    {
        // Games that EmulatedPlatforms does not recognise have no libretro repository.
        var platform = EmulatedPlatforms.Detect(game);
        if (platform is null)
        {
            return null;
        }
        var title = EmulatedPlatforms.CleanTitle(game.Title);
        // The GameCube/Wii pair is resolved by handing both consoles' first name lists to
        // DolphinPlatform. No match means no libretro cover.
        if (platform == EmulatedPlatforms.GameCubeOrWii)
        {
            var cube = await LibretroIndexAsync(EmulatedPlatforms.GameCube.LibretroRepos[0], ct);
            var wii = await LibretroIndexAsync(EmulatedPlatforms.Wii.LibretroRepos[0], ct);
            if (DolphinPlatform.FromArtworkIndexes(game.Title, cube, wii) is not { } resolved)
            {
                return null;
            }
            platform = resolved;
            // The resolved console name and title key are stored on the game. This happens even
            // when no download below succeeds.
            game.DolphinArtworkPlatform = platform.Name;
            game.DolphinArtworkTitle = DolphinPlatform.TitleKey(game.Title);
        }
        foreach (var repository in platform.LibretroRepos)
        {
            var names = await LibretroIndexAsync(repository, ct);
            // Exact matches only, in region order. A near name could be a different game in the
            // same series.
            foreach (var name in LibretroMatches(names, title, exactOnly: true))
            {
                // The id combines repository and box art name, so one picture can be rejected
                // without rejecting the others.
                var matchId = $"libretro:{repository}/{name}";
                if (game.RejectedArtIds.Contains(matchId))
                {
                    continue;
                }
                // A libretro file that no longer exists answers 4xx, and DownloadAsync returns
                // null, which moves on to the next name.
                if (await DownloadAsync(LibretroUrl(repository, name), game.Id, ct) is { } path)
                {
                    game.ArtMatchId = matchId;
                    return path;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Names are escaped because they hold spaces, parentheses and other characters. Example: "Name
    /// (USA)" becomes "Name%20(USA)" or a further escaped form in the path, followed by ".png".
    /// </summary>
    private static string LibretroUrl(string repository, string name) =>
        "https://raw.githubusercontent.com/libretro-thumbnails/" +
        $"{repository}/master/Named_Boxarts/" + Uri.EscapeDataString(name) + ".png";

    /// <summary>
    /// The in-memory copy of each repository's names. It is filled once per repository and process,
    /// including empty lists.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string[]>
        LibretroIndexes = new(StringComparer.Ordinal);
    /// <summary>
    /// A single gate for all repositories, so at most one index load or GitHub fetch runs at any
    /// time.
    /// </summary>
    private static readonly SemaphoreSlim LibretroGate = new(1, 1);

    /// <summary>
    /// A repository's box art names, cached on disk for 30 days.
    /// </summary>
    internal static async Task<string[]> LibretroIndexAsync(string repository, CancellationToken ct)
    {
        // The fast path runs without the gate. After the first load, lookups never wait.
        if (LibretroIndexes.TryGetValue(repository, out var memory))
        {
            return memory;
        }
        await LibretroGate.WaitAsync(ct);
        try
        {
            // Checked again inside the gate: a caller that waited may find the list loaded by the
            // one before it.
            if (LibretroIndexes.TryGetValue(repository, out memory))
            {
                return memory;
            }
            var cachePath = Path.Combine(LibretroFolder, repository + ".txt");
            string[]? cached = null;
            // A disk list is reused only if it is less than 30 days old and not empty. An older
            // list is kept in "cached" as a fallback in case GitHub fails.
            if (File.Exists(cachePath))
            {
                cached = await File.ReadAllLinesAsync(cachePath, ct);
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(cachePath) < TimeSpan.FromDays(30)
                    && cached.Length > 0)
                {
                    return LibretroIndexes[repository] = cached;
                }
            }
            try
            {
                const string root = "https://api.github.com/repos/libretro-thumbnails/";
                // Fetches the top-level tree of the master branch to find the Named_Boxarts
                // folder.
                using var head = await GetGitHubJsonAsync(root + repository + "/git/trees/master", ct);
                string? treeSha = null;
                if (head.RootElement.TryGetProperty("tree", out var entries) &&
                    entries.ValueKind == JsonValueKind.Array)
                {
                    // Every entry is scanned. If several qualify, the last one's sha is used.
                    foreach (var entry in entries.EnumerateArray())
                    {
                        if (JsonText(entry, "path") == "Named_Boxarts" &&
                            JsonText(entry, "type") == "tree")
                        {
                            treeSha = JsonText(entry, "sha");
                        }
                    }
                }
                // The sha must be 40 lowercase hex characters before it is put into the next
                // request path. Otherwise the stale disk list, or an empty one, is used and kept
                // in memory.
                if (treeSha is null || !Regex.IsMatch(treeSha, "^[0-9a-f]{40}$"))
                {
                    return LibretroIndexes[repository] = cached ?? [];
                }
                // The second request lists the folder's own tree, one entry per file.
                using var doc = await GetGitHubJsonAsync(
                    root + repository + "/git/trees/" + treeSha, ct);
                var names = new List<string>();
                if (doc.RootElement.TryGetProperty("tree", out var tree) &&
                    tree.ValueKind == JsonValueKind.Array)
                {
                    foreach (var entry in tree.EnumerateArray())
                    {
                        var path = JsonText(entry, "path");
                        // Only .png files are kept, with no path separator and no line break. A
                        // line break would split a name across two lines of the cache file.
                        if (path is not null && JsonText(entry, "type") == "blob" &&
                            path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) &&
                            path.IndexOfAny(['/', '\\', '\r', '\n']) < 0)
                        {
                            // Cutting ".png" gives the bare name: "Name (USA).png" becomes "Name
                            // (USA)".
                            names.Add(path[..^4]);
                        }
                    }
                }
                var fresh = names.ToArray();
                if (fresh.Length > 0)
                {
                    Directory.CreateDirectory(LibretroFolder);
                    // The list is written to a temporary file and moved over the old one, so the
                    // disk never holds a half-written list.
                    var temp = cachePath + ".tmp";
                    await File.WriteAllLinesAsync(temp, fresh, ct);
                    File.Move(temp, cachePath, overwrite: true);
                }
                // An empty fresh list falls back to the stale disk list. If there is none, the
                // empty list is stored, and GitHub is not asked again in this process.
                return LibretroIndexes[repository] = fresh.Length == 0 ? cached ?? fresh : fresh;
            }
            catch (Exception exception) when (exception is
                HttpRequestException or JsonException or IOException or UnauthorizedAccessException or InvalidDataException ||
                exception is TaskCanceledException && !ct.IsCancellationRequested)
            {
                Log.Info($"libretro box art list for {repository} unavailable ({exception.GetType().Name})");
                // On failure the stale list, when one exists, is kept in memory. Otherwise nothing
                // is stored, so a later call tries GitHub again.
                if (cached is not null)
                {
                    LibretroIndexes[repository] = cached;
                }
                return cached ?? [];
            }
        }
        finally
        {
            // Released on every path, including the early returns inside the try.
            LibretroGate.Release();
        }
    }

    /// <summary>
    /// GitHub's JSON media type is requested. Over-large lists raise InvalidDataException, which
    /// LibretroIndexAsync catches.
    /// </summary>
    private static async Task<JsonDocument> GetGitHubJsonAsync(string url, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.ParseAdd("application/vnd.github+json");
        using var response = await Http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // A declared length over the cap is rejected before the body is read.
        if (response.Content.Headers.ContentLength > MaxIndexBytes)
        {
            throw new InvalidDataException("List too large.");
        }
        var text = await response.Content.ReadAsStringAsync(ct);
        // Without a declared length the whole body is read first. Its character count is then
        // compared with the cap.
        if (text.Length > MaxIndexBytes)
        {
            throw new InvalidDataException("List too large.");
        }
        return JsonDocument.Parse(text);
    }

    /// <summary>
    /// Removes every parenthesised or bracketed tag and the spaces before it: "Name (USA) [!]"
    /// becomes "Name".
    /// </summary>
    private static readonly Regex Tags = new(@"\s*(\([^)]*\)|\[[^\]]*\])", RegexOptions.Compiled);
    /// <summary>
    /// Finds libretro's trailing-article form, with an optional " - subtitle" kept after the
    /// article.
    /// </summary>
    private static readonly Regex TrailingArticle = new(
        @"^(?<name>.+?), (?<article>The|A|An)(?<rest>\s+-\s+.*)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// libretro box art names that answer a title, English first. Exact
    /// matches only on the service path: these lists hold thousands of
    /// same-series games and a near match is a near miss.
    /// </summary>
    public static IEnumerable<string> LibretroMatches(
        IReadOnlyList<string> names, string title, bool exactOnly)
    {
        // Titles that normalize to fewer than two characters match nothing.
        var wanted = Normalize(title);
        if (wanted.Length < 2)
        {
            yield break;
        }
        var exact = new List<(string Name, int Rank)>();
        var near = new List<(string Name, int Rank)>();
        foreach (var name in names)
        {
            // Tags are removed before comparing, so region, revision and disc tags never block a
            // match.
            var core = Tags.Replace(name, "").Trim();
            var article = TrailingArticle.Match(core);
            if (article.Success)
            {
                // Example: "Legend of Zelda, The - A Link to the Past" becomes "The Legend of
                // Zelda - A Link to the Past".
                core = article.Groups["article"].Value + " " + article.Groups["name"].Value +
                       article.Groups["rest"].Value;
            }
            var candidate = Normalize(core);
            // Comparison uses the same letters-and-digits form as the wanted title.
            if (candidate == wanted)
            {
                exact.Add((name, RegionRank(name)));
            }
            else if (!exactOnly && wanted.Length >= 4 && candidate.StartsWith(wanted, StringComparison.Ordinal))
            {
                // Near matches are collected only when exactOnly is false and the wanted form has
                // at least four characters. The candidate has to begin with it.
                near.Add((name, RegionRank(name)));
            }
        }
        // Exact names sort by region rank, then by shorter name. An untagged or lightly tagged
        // name comes first within a rank.
        foreach (var hit in exact.OrderBy(static c => c.Rank).ThenBy(static c => c.Name.Length))
        {
            yield return hit.Name;
        }
        // At most eight near names follow every exact name.
        foreach (var hit in near.OrderBy(static c => c.Rank).ThenBy(static c => c.Name.Length).Take(8))
        {
            yield return hit.Name;
        }
    }

    private static int RegionRank(string name)
    {
        // Lower ranks come first: USA 0, World 1, Europe 2, anything else 3, Japan 4. "(USA,
        // Europe)" also counts as USA.
        var rank = name.Contains("(USA") ? 0 :
            name.Contains("(World") ? 1 :
            name.Contains("(Europe") ? 2 :
            name.Contains("(Japan") ? 4 : 3;
        // Demo, beta, prototype, sample, kiosk and similar releases fall behind every normal
        // release.
        if (Regex.IsMatch(name, @"\((Demo|Beta|Proto|Sample|Taikenban|Kiosk)[^)]*\)",
                RegexOptions.IgnoreCase))
        {
            rank += 10;
        }
        // Later discs fall behind the first disc: "Name (USA) (Disc 2)" ranks 5, "Name (Europe)
        // (Demo)" ranks 12.
        if (name.Contains("(Disc 2") || name.Contains("(Disc 3"))
        {
            rank += 5;
        }
        return rank;
    }

    /// <summary>
    /// All five sources run at the same time, and the merged list is capped at 40 candidates for
    /// the chooser.
    /// </summary>
    public async Task<IReadOnlyList<ArtCandidate>> FindCandidatesAsync(Game game, CancellationToken ct)
    {
        var title = EmulatedPlatforms.CleanTitle(game.Title);
        var platform = EmulatedPlatforms.Detect(game);
        // Without a key, the SteamGridDB slot yields an empty list without a request.
        var apiKey = SecretProtector.TryUnprotect(_settings.SteamGridDbKeyProtected);
        var results = await Task.WhenAll(
            Guarded("SteamGridDB", () => string.IsNullOrEmpty(apiKey)
                ? Task.FromResult(new List<ArtCandidate>())
                : SteamGridDbCandidatesAsync(apiKey, title, ct)),
            Guarded("Steam", () => SteamCandidatesAsync(game, title, ct)),
            Guarded("libretro", () => LibretroCandidatesAsync(platform, title, ct)),
            Guarded("GOG", () => GogCandidatesAsync(game, title, ct)),
            Guarded("Wikipedia", () => WikipediaCandidatesAsync(title, platform, ct)));
        // One picture per address, cover sources' own ranking first
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var merged = new List<ArtCandidate>();
        // Task.WhenAll keeps argument order, so SteamGridDB comes first, then Steam, libretro, GOG
        // and Wikipedia, each in its own order.
        foreach (var candidate in results.SelectMany(static l => l))
        {
            // Duplicates are detected by full-size address, ignoring case. The first source to
            // offer an address keeps it.
            if (seen.Add(candidate.ImageUrl) && merged.Count < 40)
            {
                merged.Add(candidate);
            }
        }
        return merged;

        // A source that fails contributes nothing; the others still count.
        static async Task<List<ArtCandidate>> Guarded(string name, Func<Task<List<ArtCandidate>>> source)
        {
            try
            {
                // Any of the listed exception types turns that source into an empty list. Other
                // exceptions end the whole lookup.
                return await source();
            }
            catch (Exception exception) when (exception is
                HttpRequestException or JsonException or TaskCanceledException or IOException
                or InvalidDataException or UnauthorizedAccessException)
            {
                Log.Info($"Artwork chooser: {name} gave nothing ({exception.GetType().Name})");
                return new List<ArtCandidate>();
            }
        }
    }

    private static async Task<List<ArtCandidate>> SteamGridDbCandidatesAsync(
        string key, string title, CancellationToken ct)
    {
        var list = new List<ArtCandidate>();
        using var search = await GetJsonAsync(
            "https://www.steamgriddb.com/api/v2/search/autocomplete/" + Uri.EscapeDataString(title),
            key, ct);
        if (!search.RootElement.TryGetProperty("data", out var games) ||
            games.ValueKind != JsonValueKind.Array)
        {
            return list;
        }
        // Only the first three autocomplete games are used, which makes one search request plus up
        // to three grid requests.
        foreach (var match in games.EnumerateArray().Take(3))
        {
            if (!match.TryGetProperty("id", out var idElement) ||
                !idElement.TryGetInt64(out var id))
            {
                continue;
            }
            // A match without a name is labelled with the searched title.
            var name = JsonText(match, "name") ?? title;
            using var data = await GetJsonAsync(
                $"https://www.steamgriddb.com/api/v2/grids/game/{id}" +
                "?dimensions=600x900&mimes=image/png,image/jpeg&types=static", key, ct);
            if (!data.RootElement.TryGetProperty("data", out var grids) ||
                grids.ValueKind != JsonValueKind.Array)
            {
                continue;
            }
            // At most eight grids per game, so at most 24 SteamGridDB candidates.
            foreach (var grid in grids.EnumerateArray().Take(8))
            {
                var url = JsonText(grid, "url");
                // Without a separate thumbnail, the full image serves as the preview.
                var thumb = JsonText(grid, "thumb") ?? url;
                // Both addresses must be https under steamgriddb.com.
                if (url is null || thumb is null ||
                    !IsCoverHost(url, "steamgriddb.com") ||
                    !IsCoverHost(thumb, "steamgriddb.com"))
                {
                    continue;
                }
                // The thumbnail goes before the full-size address, and the id carries the sgdb:
                // prefix used by rejections.
                list.Add(new ArtCandidate("sgdb:" + id, "SteamGridDB", name, thumb, url));
            }
        }
        return list;
    }

    private static async Task<List<ArtCandidate>> SteamCandidatesAsync(
        Game game, string title, CancellationToken ct)
    {
        var games = new List<(string Id, string Name)>();
        // A Steam game's own app id comes first and is labelled with the game's own title.
        if (game.Source == GameSource.Steam && StoreText.IsNumericId(game.SourceId))
        {
            games.Add((game.SourceId, game.Title));
        }
        var url = "https://store.steampowered.com/api/storesearch/" +
                  $"?term={Uri.EscapeDataString(title)}&l=english&cc=us";
        using var response = await Http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (document.RootElement.TryGetProperty("items", out var items) &&
            items.ValueKind == JsonValueKind.Array)
        {
            // Up to six search results are added. Ids already present are skipped, comparing their
            // decimal text.
            foreach (var item in items.EnumerateArray().Take(6))
            {
                if (item.TryGetProperty("id", out var idElement) &&
                    idElement.TryGetInt64(out var id) &&
                    !games.Any(g => g.Id == id.ToString()))
                {
                    games.Add((id.ToString(), JsonText(item, "name") ?? title));
                }
            }
        }
        Dictionary<string, IReadOnlyDictionary<string, string>> assets;
        try
        {
            // The asset lookup is one batched request for every listed app. A list of at most
            // seven ids stays within its limit of 20.
            assets = (await SteamAssetUrlsAsync(games.Select(static g => g.Id), ct))
                .ToDictionary(static p => p.Key, static p => p.Value);
        }
        catch (Exception exception) when (exception is
            HttpRequestException or JsonException &&
                                          !ct.IsCancellationRequested)
        {
            // HTTP and JSON failures leave the dictionary empty. Every candidate then uses the
            // guessed portrait address.
            assets = new();
        }
        var list = new List<ArtCandidate>();
        foreach (var (id, name) in games)
        {
            // Uses the library_capsule address the store reports when there is one, otherwise the
            // standard portrait path.
            var image = assets.TryGetValue(id, out var urls) &&
                        urls.TryGetValue("library_capsule", out var capsule)
                ? capsule
                : $"https://cdn.cloudflare.steamstatic.com/steam/apps/{id}/library_600x900.jpg";
            list.Add(new ArtCandidate("steam:" + id, "Steam", name, image, image));
        }
        return list;
    }

    private static async Task<List<ArtCandidate>> LibretroCandidatesAsync(
        EmulatedPlatform? platform, string title, CancellationToken ct)
    {
        var list = new List<ArtCandidate>();
        // No detected platform means no libretro repository to search.
        if (platform is null)
        {
            return list;
        }
        foreach (var repository in platform.LibretroRepos)
        {
            var names = await LibretroIndexAsync(repository, ct);
            // Near matches are allowed here, unlike the automatic cover path, because a person
            // picks from them.
            foreach (var name in LibretroMatches(names, title, exactOnly: false).Take(8))
            {
                var url = LibretroUrl(repository, name);
                list.Add(new ArtCandidate("libretro:" + repository + "/" + name, "libretro", name, url, url));
            }
        }
        return list;
    }

    private static async Task<List<ArtCandidate>> GogCandidatesAsync(
        Game game, string title, CancellationToken ct)
    {
        var list = new List<ArtCandidate>();
        try
        {
            // The game's own GOG box art comes first when the game is a GOG game. Lookup failures
            // are ignored, and the catalog search below still runs.
            if ((await GogImagesAsync(game, ct)).Vertical is { } own)
            {
                list.Add(new ArtCandidate("gog:" + game.SourceId, "GOG", game.Title, own, own));
            }
        }
        catch (Exception exception) when (exception is
            HttpRequestException or JsonException &&
                                          !ct.IsCancellationRequested)
        {
            // The rest of the candidate set is still useful.
        }
        // Six best-scored catalog results for the title, with no name check. The chooser shows
        // them all.
        var url = "https://catalog.gog.com/v1/catalog?limit=6&order=desc:score" +
                  $"&productType=in:game,pack&query=like:{Uri.EscapeDataString(title)}";
        using var response = await Http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!document.RootElement.TryGetProperty("products", out var products) ||
            products.ValueKind != JsonValueKind.Array)
        {
            return list;
        }
        foreach (var product in products.EnumerateArray())
        {
            var id = JsonText(product, "id");
            var image = JsonText(product, "coverVerticalImage");
            if (image is not null)
            {
                image = GogJpeg(image);
            }
            // Each image is converted from WebP to JPEG and checked for the gog-statics.com host.
            // It is skipped when it repeats the game's own box art or an earlier result.
            if (id is null || image is null || !IsCoverHost(image, "gog-statics.com") ||
                list.Any(c => c.ImageUrl == image))
            {
                continue;
            }
            list.Add(new ArtCandidate("gog:" + id, "GOG", JsonText(product, "title") ?? title, image, image));
        }
        return list;
    }

    private static async Task<List<ArtCandidate>> WikipediaCandidatesAsync(
        string title, EmulatedPlatform? platform, CancellationToken ct)
    {
        var list = new List<ArtCandidate>();
        // The same search as the automatic Wikipedia source but with six results.
        var url = "https://en.wikipedia.org/w/api.php?action=query&format=json&formatversion=2" +
                  "&generator=search&gsrnamespace=0&gsrlimit=6&prop=pageimages&piprop=thumbnail" +
                  $"&pithumbsize=600&gsrsearch={Uri.EscapeDataString(
                      title + (platform is null ? "" : " " + platform.Name) + " video game")}";
        using var response = await Http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!document.RootElement.TryGetProperty("query", out var query) ||
            !query.TryGetProperty("pages", out var pages) ||
            pages.ValueKind != JsonValueKind.Array)
        {
            return list;
        }
        var wanted = Normalize(title);
        // Pages are in search rank order. A page without an integer index sorts last.
        foreach (var page in pages.EnumerateArray()
                     .OrderBy(static p => p.TryGetProperty("index", out var value) &&
                                          value.TryGetInt32(out var number) ? number : int.MaxValue))
        {
            var pageId = JsonText(page, "pageid");
            if (pageId is null ||
                !page.TryGetProperty("thumbnail", out var thumbnail) ||
                thumbnail.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var pageTitle = JsonText(page, "title") ?? "";
            var lparen = pageTitle.IndexOf(" (", StringComparison.Ordinal);
            var candidateTitle = Normalize(lparen > 0 ? pageTitle[..lparen] : pageTitle);
            // Looser than the automatic path. Exact normalized titles pass, as do prefix matches
            // in either direction when both are at least 4 long: "halflife" matches "halflife2",
            // while "do" and "doom" do not. Titles of fewer than two characters never match.
            if (candidateTitle.Length < 2 ||
                candidateTitle != wanted &&
                (wanted.Length < 4 || candidateTitle.Length < 4 ||
                 !candidateTitle.StartsWith(wanted) && !wanted.StartsWith(candidateTitle)))
            {
                continue;
            }
            // Same landscape rule as the cover source: a height under 0.7 of the width is skipped.
            if (thumbnail.TryGetProperty("width", out var widthElement) &&
                thumbnail.TryGetProperty("height", out var heightElement) &&
                widthElement.TryGetDouble(out var width) &&
                heightElement.TryGetDouble(out var height) &&
                height < width * 0.7)
            {
                continue;
            }
            var source = JsonText(thumbnail, "source");
            if (source is null || !IsCoverHost(source, "wikimedia.org"))
            {
                continue;
            }
            // The preview and the full image are the same thumbnail address.
            list.Add(new ArtCandidate("wiki:" + pageId, "Wikipedia",
                JsonText(page, "title") ?? title, source, source));
        }
        return list;
    }

    /// <summary>
    /// Downloads a previewable artwork source for the chooser. Failures
    /// return null.
    /// </summary>
    public static async Task<byte[]?> DownloadPreviewAsync(string url, CancellationToken ct)
    {
        // Only absolute https addresses are fetched.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var source) ||
            source.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }
        try
        {
            using var response = await Http.GetAsync(
                source, HttpCompletionOption.ResponseHeadersRead, ct);
            // Unlike DownloadAsync, every non-success status, 5xx included, gives null instead of
            // throwing.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            if (response.Content.Headers.ContentLength > MaxBytes)
            {
                return null;
            }
            var bytes = await HttpLimits.ReadCappedAsync(response.Content, MaxBytes, ct);
            // The bytes are returned without being saved, so the chooser can show them.
            // SaveChosenAsync may reuse them later.
            return bytes is not null && IsImage(bytes) ? bytes : null;
        }
        catch (Exception exception) when (exception is HttpRequestException ||
                                           exception is TaskCanceledException &&
                                           !ct.IsCancellationRequested)
        {
            // Timeouts give null. A real cancellation through ct still propagates.
            return null;
        }
    }

    /// <summary>
    /// Same size bounds and signatures as SaveImageAsync, with no PNG-only option.
    /// </summary>
    private static bool IsImage(byte[] bytes) =>
        bytes.Length >= 16 && bytes.Length <= MaxBytes &&
        (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47 ||
         bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF);

    /// <summary>
    /// Stores the selected picture, preferring the candidate's own full-size
    /// URL.
    /// </summary>
    public static async Task<string?> SaveChosenAsync(
        Game game, ArtCandidate candidate, byte[]? previewBytes, CancellationToken ct)
    {
        // An image whose full-size address equals its preview is saved from
        // the bytes already in hand: no second transfer.
        if (previewBytes is not null &&
            string.Equals(candidate.PreviewUrl, candidate.ImageUrl, StringComparison.Ordinal))
        {
            // The preview bytes have already passed IsImage, and SaveImageAsync checks them once
            // more before writing.
            return await SaveImageAsync(previewBytes, game.Id, false, ct);
        }
        // A separate full-size address is fetched and saved under the game id. A 4xx answer gives
        // null.
        return await DownloadAsync(candidate.ImageUrl, game.Id, ct);
    }

    /// <summary>
    /// Current image addresses for the given apps from the store's batch
    /// item service, keyed appid, file role.
    /// </summary>
    /// <remarks>
    /// Results are cached for the run.
    /// </remarks>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, IReadOnlyDictionary<string, string>>
        SteamAssetCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns cached entries plus fresh ones from a single batch request. Ids that are not numeric
    /// are dropped silently.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>> SteamAssetUrlsAsync(
        IEnumerable<string> appIds, CancellationToken ct)
    {
        var result = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        var wanted = new List<string>();
        // Duplicate ids are collapsed before the cache check.
        foreach (var appId in appIds.Distinct())
        {
            if (StoreText.IsNumericId(appId))
            {
                // Cached maps, empty ones included, are returned without a request.
                if (SteamAssetCache.TryGetValue(appId, out var cached))
                {
                    result[appId] = cached;
                }
                else
                {
                    wanted.Add(appId);
                }
            }
        }
        // When everything was cached or invalid, no request is made.
        if (wanted.Count == 0)
        {
            return result;
        }

        // The service takes its whole request as JSON in the query string.
        var input = System.Text.Json.JsonSerializer.Serialize(new
        {
            ids = wanted.Take(20).Select(static id => new { appid = long.Parse(id) }).ToArray(),
            context = new { language = "english", country_code = "US", steam_realm = 1 },
            data_request = new { include_assets = true },
        });
        // Only the first 20 uncached ids are requested. Any others are neither returned nor
        // cached, and a later call asks for them again.
        var url = "https://api.steampowered.com/IStoreBrowseService/GetItems/v1/" +
                  "?input_json=" + Uri.EscapeDataString(input);
        using var response = await Http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // An answer without response.store_items gives only the cached entries.
        if (!document.RootElement.TryGetProperty("response", out var body) ||
            !body.TryGetProperty("store_items", out var items) ||
            items.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (var item in items.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // The app id may be a number, which JsonText turns into decimal text, so it can be
            // compared with the requested strings.
            var appId = JsonText(item, "appid") ?? JsonText(item, "id");
            // Items that were not asked for are ignored, so the cache holds only requested ids.
            if (appId is null || !wanted.Contains(appId))
            {
                continue;
            }
            var urls = new Dictionary<string, string>(StringComparer.Ordinal);
            // A usable format must contain the ${FILENAME} placeholder. Otherwise the app is
            // cached with an empty map.
            if (item.TryGetProperty("assets", out var assets) &&
                assets.ValueKind == JsonValueKind.Object &&
                JsonText(assets, "asset_url_format") is { } format &&
                format.Contains("${FILENAME}", StringComparison.Ordinal))
            {
                foreach (var asset in assets.EnumerateObject())
                {
                    if (asset.Name == "asset_url_format" ||
                        asset.Value.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }
                    var file = asset.Value.GetString();
                    // Only plain file names are substituted. A value with a slash, backslash,
                    // query or fragment marker could change the path or the query.
                    if (string.IsNullOrWhiteSpace(file) || file.IndexOfAny(['/', '\\', '?', '#']) >= 0)
                    {
                        continue; // plain file names only
                    }
                    // Each asset role keeps its JSON property name as its key, such as
                    // "library_capsule" or "header".
                    var address = AssetUrl(format, file);
                    if (IsCoverHost(address, "steamstatic.com"))
                    {
                        urls[asset.Name] = address;
                    }
                }
                // "logo" is always added with the conventional logo.png name when the format is
                // valid. Whether that file exists shows only when it is downloaded.
                var logo = AssetUrl(format, "logo.png");
                if (IsCoverHost(logo, "steamstatic.com"))
                {
                    urls["logo"] = logo;
                }
            }
            // Empty maps are cached too, so an app with no assets is not asked about again while
            // the process runs.
            SteamAssetCache[appId] = urls;
            result[appId] = urls;
        }
        return result;
    }

    /// <summary>
    /// An absolute asset address is taken as it is; any other is relative
    /// to the asset host.
    /// </summary>
    private static string AssetUrl(string format, string filename)
    {
        // Example: the format "a/${FILENAME}" with "x.jpg" gives "a/x.jpg", and SteamAssetBase is
        // put in front because it is not absolute.
        var url = format.Replace("${FILENAME}", filename, StringComparison.Ordinal);
        // Only https absolute formats are used as they are. Any other text is treated as relative
        // to the asset base.
        return url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? url
            : SteamAssetBase + url.TrimStart('/');
    }

    /// <summary>Named file URLs for one app from the current asset picture.</summary>
    private static async Task<IEnumerable<string>> SteamAssetAsync(
        string appId, CancellationToken ct, params string[] kinds)
    {
        try
        {
            // Returns addresses for the requested roles that the app has, in the order asked.
            // Roles it lacks are left out, so an app without assets gives an empty list.
            return await SteamAssetUrlsAsync([appId], ct) is { } all &&
                   all.TryGetValue(appId, out var urls)
                ? kinds.Where(urls.ContainsKey).Select(k => urls[k]).ToList()
                : [];
        }
        catch (Exception exception) when (exception is
            HttpRequestException or JsonException or TaskCanceledException &&
                                          !ct.IsCancellationRequested)
        {
            Log.Info($"Steam picture addresses unavailable ({exception.GetType().Name})");
            return [];
        }
    }

    /// <summary>
    /// Tries each address in order and stops at the first one saved. A 4xx moves to the next
    /// address, while a 5xx or network error propagates.
    /// </summary>
    private static async Task<string?> FirstDownloadAsync(IEnumerable<string> urls, string fileId,
        CancellationToken ct, bool pngOnly = false)
    {
        foreach (var url in urls)
        {
            if (await DownloadAsync(url, fileId, ct, pngOnly) is { } path)
            {
                return path;
            }
        }
        return null;
    }

    /// <summary>
    /// Keyed by GOG id. A 4xx answer is cached as a null pair, so a missing game is not requested
    /// again during the run.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string,
        (string? Vertical, string? Background)> GogImageCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Example: "…/cover.webp" becomes "…/cover.jpg". Any other address is returned unchanged.
    /// </summary>
    internal static string? GogJpeg(string url) =>
        url.EndsWith(".webp", StringComparison.OrdinalIgnoreCase)
            ? url[..^5] + ".jpg"
            : url;

    /// <summary>
    /// GOG's own absolute image addresses for a game, from its catalog
    /// record: box art (vertical) and background.
    /// </summary>
    private static async Task<(string? Vertical, string? Background)> GogImagesAsync(
        Game game, CancellationToken ct)
    {
        // Only GOG games with a numeric SourceId have a catalog record to ask for.
        if (game.Source != GameSource.Gog || !StoreText.IsNumericId(game.SourceId))
        {
            return (null, null);
        }
        if (GogImageCache.TryGetValue(game.SourceId, out var cached))
        {
            return cached;
        }
        using var response = await Http.GetAsync(
            "https://api.gog.com/v2/games/" + game.SourceId + "?locale=en-US", ct);
        // A 4xx answer means GOG has no such game. It is cached as a null pair instead of
        // throwing.
        if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
        {
            return GogImageCache[game.SourceId] = (null, null);
        }
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // The background prefers galaxyBackgroundImage and falls back to backgroundImage. The pair
        // is cached only after a successful parse.
        return GogImageCache[game.SourceId] = (Verified("boxArtImage"), Verified("galaxyBackgroundImage") ?? Verified("backgroundImage"));
        // Reads _links.<name>.href from the record and turns WebP into JPEG. The address is kept
        // only on https hosts under gog-statics.com or gog.com.
        string? Verified(string name)
        {
            if (!document.RootElement.TryGetProperty("_links", out var links) ||
                !links.TryGetProperty(name, out var link))
            {
                return null;
            }
            var url = JsonText(link, "href");
            if (url is null)
            {
                return null;
            }
            url = GogJpeg(url);
            return !IsCoverHost(url, "gog-statics.com") && !IsCoverHost(url, "gog.com")
                ? null
                : url;
        }
    }

    private static async Task<string?> FetchGogOwnCoverAsync(Game game, CancellationToken ct)
    {
        var (vertical, _) = await GogImagesAsync(game, ct);
        if (vertical is null)
        {
            return null;
        }
        // The cover is saved under the game id like every other cover source.
        var path = await DownloadAsync(vertical, game.Id, ct);
        if (path is not null)
        {
            // The match is recorded by the game's own GOG id, the same form that catalog name
            // matches use.
            game.ArtMatchId = "gog:" + game.SourceId;
        }
        return path;
    }
}
