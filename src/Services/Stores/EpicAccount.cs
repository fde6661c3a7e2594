using System.Text.Json;

namespace Melrizo.Services.Stores;

/// <summary>
/// The Epic account: sign-in, renewal and the owned library, the twin of GogAccount; and the
/// rules for Epic's store images.
/// </summary>
public static class EpicAccount
{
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
