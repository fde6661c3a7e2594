using Melrizo.Services.SaveSync;

namespace Melrizo.Services;

/// <summary>
/// The library search's folding of titles: the same folding that finds one game across PCs
/// (case and accents folded, spaces and punctuation dropped).
/// </summary>
public static class SearchKey
{
    public static string Of(string? text) => SyncKeys.Normalize(text);

    public static bool Matches(string title, string key) => Of(title).Contains(key, StringComparison.Ordinal);
}
