using Melrizo.Services;

namespace Melrizo.ViewModels;

// What's been put together about a game for its detail panel: the store's description, its
// tags, and where the store keeps screenshots and a trailer, the pictures themselves. The full
// collection is kept next to the trimmed strip so the viewer can page through every one of
// them - the strip only holds a handful to keep the hero section from becoming a gallery.
public sealed class HeroInfo
{
    /// <summary>
    /// A shared instance with no description, tags or media, so every Has flag is false.
    /// </summary>
    public static readonly HeroInfo Empty =
        new(null, Array.Empty<string>(), Array.Empty<MediaItem>(), Array.Empty<Melrizo.ViewModels.MediaTileViewModel>());

    public HeroInfo(string? description, IReadOnlyList<string> tags,
                    IReadOnlyList<MediaItem> allMedia, IReadOnlyList<MediaTileViewModel> strip)
    {
        Description = description;
        Tags        = tags;
        AllMedia    = allMedia;
        Strip       = strip;
    }

    public string? Description { get; }
    /// <summary>
    /// A description of only whitespace counts as none.
    /// </summary>
    public bool    HasDescription => !string.IsNullOrWhiteSpace(Description);

    public IReadOnlyList<string> Tags { get; }
    public bool HasTags => Tags.Count > 0;

    // Every picture and trailer the store offers. The viewer's left-right arrows walk this;
    // `Strip` is what the hero section itself shows as thumbnails.
    public IReadOnlyList<MediaItem> AllMedia { get; }

    public IReadOnlyList<MediaTileViewModel> Strip { get; }
    /// <summary>
    /// Reads Strip only; AllMedia can hold items even when this is false.
    /// </summary>
    public bool HasMedia => Strip.Count > 0;
}
