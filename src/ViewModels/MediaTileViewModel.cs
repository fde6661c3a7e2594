using System.Windows.Media;
using System.Windows.Media.Imaging;
using Melrizo.Core;
using Melrizo.Services;

namespace Melrizo.ViewModels;

// One thumbnail of a game's screenshot or trailer strip. The thumbnail is a small file that
// comes from the media cache; the full picture waits until the viewer is actually opened.
public sealed class MediaTileViewModel : ObservableObject
{
    private ImageSource? _thumbnail;

    public MediaTileViewModel(MediaItem item, int index)
    {
        Item  = item;
        Index = index;
    }

    public MediaItem Item   { get; }
    public int       Index  { get; }
    public bool      IsVideo => Item.IsVideo;
    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        private set { if (SetProperty(ref _thumbnail, value)) OnPropertyChanged(nameof(HasThumbnail)); }
    }
    public bool HasThumbnail => _thumbnail is not null;

    // Returns whether the thumbnail is loaded.
    public async Task<bool> LoadAsync(bool download, CancellationToken ct)
    {
        // An already loaded thumbnail returns at once, so repeat calls never fetch it again.
        if (_thumbnail is not null) return true;

        string? path;
        try { path = await MediaCache.ThumbnailAsync(Item, download, ct); }
        catch (OperationCanceledException) { return false; }
        // No path means there is no thumbnail to show; cancellation is checked again because the
        // fetch can finish after the token fires.
        if (path is null || ct.IsCancellationRequested) return false;

        BitmapSource? bmp;
        try
        {
            // Decoding runs off the UI thread so a strip of pictures doesn't stall the window.
            bmp = await Task.Run(() => ImageLoader.Load(path, 400), ct);
        }
        catch (OperationCanceledException) { return false; }
        if (bmp is null) return false;

        // Set only on success, so a failed attempt leaves it null and a later call tries again.
        Thumbnail = bmp;
        return true;
    }
}
