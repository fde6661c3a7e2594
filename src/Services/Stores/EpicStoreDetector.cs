using System.Text.Json;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services.Stores;

/// <summary>
/// Turns the Epic library into games. The library lists everything the account ever got,
/// engines, plugins and add-ons included, and carries no titles; Epic's catalog gives each
/// entry's title, classification and box art, and the rules EpicScanner applies to installed
/// records keep only the games.
/// </summary>
public static class EpicStoreDetector
{
    private const string CatalogUrl = "https://catalog-public-service-prod06.ol.epicgames.com/catalog/api/shared/namespace/";

    /// <summary>
    /// One catalog request per entry, at most six at a time; an entry whose lookup fails is
    /// skipped, so one bad answer doesn't sink the others. Cancellation propagates.
    /// </summary>
    public static async Task<IReadOnlyList<DetectedGame>> ToDetectedAsync(EpicOwnedLibrary owned, AppSettings settings, CancellationToken ct)
    {
        var locale = Locale(settings.Language);
        using var gate = new SemaphoreSlim(6);
        var found = await Task.WhenAll(owned.Items.Where(i => !IsEngine(i)).Select(async item =>
        {
            await gate.WaitAsync(ct);
            try
            {
                var url = $"{CatalogUrl}{item.Namespace}/bulk/items?id={item.CatalogItemId}"
                          + $"&includeDLCDetails=true&includeMainGameDetails=true&country=US&locale={locale}";
                using var json = await EpicAccount.GetJsonAsync(url, owned.AccessToken, ct);
                return json.RootElement.ValueKind == JsonValueKind.Object
                       && json.RootElement.TryGetProperty(item.CatalogItemId, out var catalogItem)
                    ? FromCatalog(item, catalogItem) : null;
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException
                                       || ex is TaskCanceledException && !ct.IsCancellationRequested)
            {
                Log.Info($"Epic catalog lookup skipped for an item ({ex.GetType().Name})");
                return null;
            }
            finally { gate.Release(); }
        }).ToList());
        var games = found.Where(g => g is not null).Select(g => g!).ToList();
        Log.Info($"Epic library: {owned.Items.Count} entries, {games.Count} games");
        return games;
    }

    /// <summary>The number the "It covers {0} games" note shows: the sync's games now in the library.</summary>
    public static int GameCount(int games) => games;

    /// <summary>
    /// The game a library entry is, from its catalog item; null for anything Epic classifies as an
    /// engine, plugin, add-on or extra (unless it is also a game), and for an add-on that names
    /// another item as its main game.
    /// </summary>
    internal static DetectedGame? FromCatalog(EpicOwnedItem item, JsonElement catalogItem)
    {
        if (catalogItem.ValueKind != JsonValueKind.Object) return null;
        if (catalogItem.TryGetProperty("categories", out var categories) && categories.ValueKind == JsonValueKind.Array)
        {
            // Paths such as "addons/durable" are judged by their first part.
            var kinds = categories.EnumerateArray()
                .Select(c => GogAccount.Str(c, "path")?.Split('/')[0] ?? "").ToList();
            if (!kinds.Contains("games", StringComparer.OrdinalIgnoreCase)
                && kinds.Any(k => EpicScanner.NotGameCategories.Contains(k, StringComparer.OrdinalIgnoreCase)))
                return null;
        }
        if (catalogItem.TryGetProperty("mainGameItem", out var main) && main.ValueKind == JsonValueKind.Object
            && GogAccount.Str(main, "id") is { } mainId && !string.Equals(mainId, item.CatalogItemId, StringComparison.OrdinalIgnoreCase))
            return null;
        var title = GogAccount.Str(catalogItem, "title");
        if (string.IsNullOrWhiteSpace(title)) return null;
        return new DetectedGame(GameSource.Epic, item.AppName, StoreText.CleanTitle(title), "",
            LaunchUri: $"com.epicgames.launcher://apps/{item.Namespace}%3A{item.CatalogItemId}%3A{item.AppName}?action=launch&silent=true",
            ArtworkUrl: EpicAccount.CoverOf(catalogItem));
    }

    /// <summary>Unreal Engine builds and the engine's marketplace: named UE_*, or in its "ue" namespace.</summary>
    private static bool IsEngine(EpicOwnedItem item) =>
        item.AppName.StartsWith("UE_", StringComparison.OrdinalIgnoreCase)
        || string.Equals(item.Namespace, "ue", StringComparison.OrdinalIgnoreCase);

    /// <summary>Titles come in the language Melrizo speaks, as the language setting chooses it.</summary>
    private static string Locale(string? language) => language switch
    {
        Loc.Spanish => "es-ES",
        Loc.Portuguese => "pt-BR",
        _ => Loc.IsSpanish ? "es-ES" : Loc.IsPortuguese ? "pt-BR" : "en-US",
    };
}
