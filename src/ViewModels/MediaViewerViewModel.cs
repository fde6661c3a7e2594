using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Melrizo.Core;
using Melrizo.Services;

namespace Melrizo.ViewModels;

// The popup that opens when a screenshot or a trailer's poster is clicked, paging through
// every item. The picture starts with the thumbnail and swaps to the full picture once that
// one arrives.
//
// The left-right arrows page through every screenshot the store had, not just the handful the
// hero section shows as thumbnails, so the hero hands over the full list.
public sealed class MediaViewerViewModel : DialogViewModel
{
    private readonly bool _download;
    private readonly CancellationTokenSource _cts = new();
    private MediaTileViewModel? _current;
    private ImageSource? _picture;
    /// <summary>
    /// Bumped on every Show; a load only writes Picture while its version is still current, so a
    /// late picture for an item already paged past never covers the one on screen.
    /// </summary>
    private int _version;

    public MediaViewerViewModel(GameViewModel game, IReadOnlyList<MediaItem> items, int index, bool download)
    {
        Game      = game;
        _download = download;
        for (int i = 0; i < items.Count; i++) Tiles.Add(new MediaTileViewModel(items[i], i));

        CloseCommand = new RelayCommand(() => Close());

        // A viewer that's closed while something is still on its way down doesn't need the
        // answer any more.
        CloseRequested += (_, _) => _cts.Cancel();

        // The whole list is in hand as soon as this is shown, so every thumbnail starts
        // coming down now rather than one arrow-press at a time. Each finishes on its own.
        foreach (MediaTileViewModel tile in Tiles) _ = tile.LoadAsync(download, _cts.Token);

        // An out-of-range index opens on the first or last item; with no items nothing is shown
        // and Current stays null.
        if (Tiles.Count > 0) Show(Tiles[Math.Clamp(index, 0, Tiles.Count - 1)]);
    }

    public GameViewModel Game { get; }

    public ObservableCollection<MediaTileViewModel> Tiles { get; } = new();

    public ICommand CloseCommand { get; }

    public MediaTileViewModel? Current => _current;

    // Which item the viewer opens on - the one that was actually clicked, not the first in the
    // strip.
    public int StartIndex => _current?.Index ?? 0;

    public ImageSource? Picture
    {
        get => _picture;
        private set => SetProperty(ref _picture, value);
    }

    public bool IsVideo => _current?.IsVideo ?? false;

    /// <summary>
    /// Only a video item with an absolute URL gives a URI; anything else gives null.
    /// </summary>
    public Uri? VideoUri =>
        _current is { IsVideo: true, Item.VideoUrl: { } url } && Uri.TryCreate(url, UriKind.Absolute, out Uri? u)
            ? u : null;

    /// <summary>
    /// One-based for display, e.g. the third of twelve reads "3 / 12".
    /// </summary>
    public string PositionText => _current is null ? "" : $"{_current.Index + 1} / {Tiles.Count}";

    public string KindText => (_current?.IsVideo ?? false) ? Loc.T("Trailer") : Loc.T("Screenshot");

    // Shows what's already there (the thumbnail) first so nothing seen before goes blank,
    // then fetches the fuller picture if there is one.
    public void Show(MediaTileViewModel tile)
    {
        // Picking the shown tile again starts no new load and keeps the version.
        if (ReferenceEquals(_current, tile)) return;
        _current = tile;
        int version = ++_version;
        // This may be null when the thumbnail hasn't arrived; LoadFullAsync fills it in.
        Picture = tile.Thumbnail;
        foreach (string p in new[] { nameof(Current), nameof(IsVideo), nameof(VideoUri), nameof(PositionText), nameof(KindText) })
            OnPropertyChanged(p);
        _ = LoadFullAsync(tile, version);
    }

    private async Task LoadFullAsync(MediaTileViewModel tile, int version)
    {
        try
        {
            // Its own thumbnail may not have been there when this was shown - fetch it now
            // rather than showing a blank frame until the bigger picture lands.
            if (tile.Thumbnail is null) await tile.LoadAsync(_download, _cts.Token);
            if (version != _version) return;
            // Fills only an empty frame, never replacing a picture already shown.
            Picture ??= tile.Thumbnail;

            string? path = await MediaCache.FullAsync(tile.Item, _download, _cts.Token);
            if (path is null || version != _version) return;

            BitmapSource? bmp = await Task.Run(() => ImageLoader.Load(path, 1600), _cts.Token);
            if (bmp is not null && version == _version) Picture = bmp;
        }
        catch (OperationCanceledException) { }
    }
}
