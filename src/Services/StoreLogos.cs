using System.IO;
using System.Windows.Media;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services;

/// <summary>
/// The stores' own marks, shown next to the store name on a card. They are decoded off the UI
/// thread once the library is on screen, so the first paint never waits for them; until then,
/// and for a store with no file in the store-logos folder, there is no mark.
/// </summary>
public static class StoreLogos
{
    private static volatile IReadOnlyDictionary<GameSource, ImageSource> _loaded =
        new Dictionary<GameSource, ImageSource>();

    public static ImageSource? Of(GameSource source) => _loaded.GetValueOrDefault(source);

    /// <summary>Reads "&lt;store&gt;.png" for every store; a missing or unreadable file leaves that store
    /// without a mark. Safe to run on any thread: the images are frozen and swapped in at once.</summary>
    public static void Load()
    {
        var found = new Dictionary<GameSource, ImageSource>();
        foreach (var source in Enum.GetValues<GameSource>())
        {
            var path = Path.Combine(AppPaths.StoreLogosDirectory, source.ToString().ToLowerInvariant() + ".png");
            if (ImageLoader.Load(path, 128) is { } image) found[source] = image;
        }
        _loaded = found;
    }
}
