using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.Services;

namespace Melrizo.ViewModels;

/// <summary>View model for the dashboard.</summary>
public sealed class HomeViewModel : ObservableObject
{
    private const int InstalledRowLimit = 24;
    private const int Ps5RowLimit = 24;

    private readonly GameCatalog _catalog;
    private readonly GameController _controller;
    private readonly AppSettings _settings;

    public HomeViewModel(GameCatalog catalog, GameController controller, AppSettings settings)
    {
        _catalog = catalog;
        _controller = controller;
        _settings = settings;

        OpenCommand = new RelayCommand(p => { if (p is GameViewModel g) _controller.Open(g); });
        PlayCommand = new RelayCommand(() => _controller.Play(Featured));
        ToggleFeaturedFavoriteCommand = new RelayCommand(() => Featured?.ToggleFavorite());
        FeaturedActionsCommand = new RelayCommand(() => { if (Featured != null) _controller.ShowActions(Featured); });
        DetailsCommand = new RelayCommand(() => { if (Featured != null) _controller.ShowDetails(Featured); });
        AddGameCommand = new RelayCommand(() => _controller.ShowAddGame());
        OpenLibraryCommand = new RelayCommand(() => Navigate?.Invoke("library"));
        OpenFavoritesCommand = new RelayCommand(() => Navigate?.Invoke("favorites"));
        OpenSettingsCommand = new RelayCommand(() => Navigate?.Invoke("settings"));
        OpenAppsCommand = new RelayCommand(() => Navigate?.Invoke("apps"));
        OpenDeviceCommand = new RelayCommand(() => Navigate?.Invoke("device"));
        PowerCommand = new RelayCommand(() => _controller.ShowPowerMenu());
        StatsCommand = new RelayCommand(() => _controller.ShowStats());
        AccountsCommand = new RelayCommand(() => _controller.ShowAccounts());
        ExitCommand = new RelayCommand(() => RequestExit?.Invoke());
        ScanCommand = new RelayCommand(() => { _ = _controller.ScanStoresAsync(true); });
        OpenCategoryCommand = new RelayCommand(p => { if (p is CategoryViewModel c) Navigate?.Invoke("library|" + c.Preset); });
        ViewRecentCommand = new RelayCommand(() => Navigate?.Invoke("library|recent"));
        ViewInstalledCommand = new RelayCommand(() => Navigate?.Invoke("library|installed"));
        OpenMediaCommand = new RelayCommand(p =>
        {
            // Media opens only once info for the featured game has loaded and has items.
            if (p is MediaTileViewModel tile && Featured is { } game && _info.AllMedia.Count > 0)
                _controller.ShowMedia(game, _info.AllMedia, tile.Index);
        });

        catalog.LibraryChanged += (_, _) => Rebuild();
        Rebuild();
    }

    public ObservableCollection<CategoryViewModel> Categories { get; } = new();

    public bool HasCategories => Categories.Count > 0;

    public HeroInfo Info { get => _info; private set { if (!ReferenceEquals(_info, value)) { _info = value; OnPropertyChanged(); } } }
    private HeroInfo _info = HeroInfo.Empty;
    private readonly Dictionary<string, HeroInfo> _infoCache = new();
    private readonly List<string> _infoOrder = new();

    public ICommand OpenCategoryCommand { get; }
    public ICommand ViewRecentCommand { get; }
    public ICommand ViewInstalledCommand { get; }
    public ICommand OpenMediaCommand { get; }

    /// <summary>The game the "Up next" peek offers: the next one after the featured game among recent and installed games.</summary>
    public GameViewModel? NextFeatured()
    {
        // Recent games are also installed, so Distinct keeps each game once, in the position where
        // it first appears.
        var all = Recent.Concat(Installed).Distinct().ToList();
        // With fewer than two distinct games there is nothing to offer besides the one already
        // featured.
        if (all.Count < 2) return null;
        var i = Featured is null ? -1 : all.IndexOf(Featured);
        // Stepping past the end wraps to the start. If Featured is null or not in the list, i is
        // -1, so the first game comes back. Example: with three games and Featured at index 2, (2
        // + 1) % 3 gives index 0.
        return all[(i + 1) % all.Count];
    }

    /// <summary>Asks the page to move keyboard focus: "hero", "row", "list".</summary>
    public event Action<string>? FocusRequested;

    /// <param name="where">"hero", "row", "first" or "grid".</param>
    public void RequestFocus(string where) => FocusRequested?.Invoke(where);

    public void RebuildCategories()
    {
        var games = _catalog.Shown;
        var built = new List<CategoryViewModel>();
        var favs = games.Count(g => g.IsFavorite);
        if (favs > 0)
            built.Add(new CategoryViewModel("favorites", Loc.T("Favorites"), "\uE735", Color.FromRgb(0xF5, 0xC5, 0x42), favs));
        var counts = new Dictionary<string, int>();
        foreach (var g in games)
            foreach (var k in Genres.Of(g.Game).Distinct())
                counts[k] = counts.TryGetValue(k, out var c) ? c + 1 : 1;
        // Genres are sorted by game count, highest first. OrderByDescending is stable, so genres
        // with equal counts keep their Genres.All order.
        foreach (var gi in Genres.All.Where(g => counts.ContainsKey(g.Key)).OrderByDescending(g => counts[g.Key]))
            built.Add(new CategoryViewModel("genre:" + gi.Key, Loc.T(gi.Name), gi.Glyph, gi.Tint, counts[gi.Key]));
        foreach (var collection in _settings.Collections)
        {
            // Collection names match without regard to case.
            var n = games.Count(g => g.Game.Collections.Contains(collection, StringComparer.OrdinalIgnoreCase));
            if (n > 0)
                built.Add(new CategoryViewModel("collection:" + collection, collection, "\uE8B7", Color.FromRgb(0xA5, 0xB4, 0xFC), n));
        }
        // When the new tiles match the current ones in order by preset, count and title, the
        // collection is left alone. This spares the view a clear and re-add.
        if (built.Count == Categories.Count
            && built.Zip(Categories).All(p => p.Item1.Preset == p.Item2.Preset && p.Item1.Count == p.Item2.Count && p.Item1.Title == p.Item2.Title))
            return;
        Categories.Clear();
        // At most 14 tiles are shown.
        foreach (var c in built.Take(14)) Categories.Add(c);
        OnPropertyChanged(nameof(HasCategories));
    }

    /// <summary>The info pane under the logo: what the game is and where it comes from. Skipped
    /// for themes that do not show the pane.</summary>
    private void LoadInfoSoon()
    {
        if (UiThemes.Current != "Modern") return;
        _infoCts?.Cancel();
        // Each call cancels the previous load, so a slower earlier lookup cannot overwrite Info
        // for a game that is no longer featured.
        var own = _infoCts = new CancellationTokenSource();
        _ = LoadInfoAsync(Featured, own.Token);
    }

    private async Task LoadInfoAsync(GameViewModel? game, CancellationToken ct)
    {
        try
        {
            if (game is null) { Info = HeroInfo.Empty; return; }
            // Coming back to a game you saw: show it without a network wait.
            if (_infoCache.TryGetValue(game.Game.Id, out var cached)) { Info = cached; _catalog.EnsureHeroAsync(game); return; }
            // Clearing the pane first keeps the previous game's text from showing while the new
            // lookup waits.
            Info = HeroInfo.Empty;
            await Task.Delay(220, ct); // riding the arrow key should not hit the network
            _catalog.EnsureHeroAsync(game);
            var lookup = await _controller.Details.LookupAsync(game.Game, ct);
            var details = lookup.Details;
            // Local genre keys come first. The "mp" key is never turned into a tag.
            var tags = Genres.Of(game.Game).Where(k => k != "mp").Select(Genres.NameOf).ToList();
            // The lookup's genres are used only when no local genre applies.
            if (tags.Count == 0 && details is not null) tags = details.Genres.ToList();
            // Only one play-mode tag is added, chosen in the order Online, Co-op, Single-player.
            if (details is not null && details.Online) tags.Add(Loc.T("Online"));
            else if (details is not null && details.Coop) tags.Add(Loc.T("Co-op"));
            else if (details is not null && details.SinglePlayer) tags.Add(Loc.T("Single-player"));
            // Keep all that carried pixels, full size for the lightbox. The strip takes four.
            var media = details?.Media ?? Array.Empty<MediaItem>();
            var strip = new List<MediaTileViewModel>();
            var download = _catalog.AutoFetchEnabled;
            // At most four tiles go into the strip, and a tile that fails to load is skipped. Each
            // tile keeps its index in the full media list, so OpenMediaCommand opens the lightbox
            // at the matching item in AllMedia.
            for (var i = 0; i < media.Count && strip.Count < 4; i++)
            {
                var tile = new MediaTileViewModel(media[i], i);
                if (await tile.LoadAsync(download, ct)) strip.Add(tile);
                // Stopping here means a partly built strip is never cached or shown.
                if (ct.IsCancellationRequested) return;
            }
            var fresh = new HeroInfo(details?.Description,
                tags.Distinct().Take(4).ToList(), media, strip);
            // A lookup that failed (offline) must not be cached as "no details".
            if (!lookup.Failed) Remember(game.Game.Id, fresh);
            // The result is still cached after the loop even if another game has become featured,
            // but it is only shown if this load is still current.
            if (!ct.IsCancellationRequested) Info = fresh;
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// A small recency cache of 24 entries. Storing an id again moves it to the end, and the oldest
    /// stored id is evicted first. Reading from the cache does not change this order.
    /// </summary>
    private void Remember(string id, HeroInfo info)
    {
        _infoCache[id] = info;
        _infoOrder.Remove(id);
        _infoOrder.Add(id);
        while (_infoOrder.Count > 24) { _infoCache.Remove(_infoOrder[0]); _infoOrder.RemoveAt(0); }
    }

    /// <summary>The library row shown as the carousel.</summary>
    public ObservableCollection<GameViewModel> CarouselRow => Ps5Row;

    /// <summary>The game to highlight: the most recently played one, else the first installed.</summary>
    public GameViewModel? JumpBackIn => Recent.FirstOrDefault() ?? Installed.FirstOrDefault();

    /// <summary>The game the hero foregrounds on first load: the first favorite not already in the
    /// Jump back in row, else the first such installed game.</summary>
    public GameViewModel? Spotlight { get; private set; }

    public ObservableCollection<GameViewModel> Installed { get; } = new();
    public ObservableCollection<GameViewModel> Favorites { get; } = new();
    public ObservableCollection<GameViewModel> Recent { get; } = new();
    public ObservableCollection<GameViewModel> JumpBackInRest { get; } = new();
    public ObservableCollection<GameViewModel> JumpBackInRow { get; } = new();
    public ObservableCollection<GameViewModel> Ps5Row { get; } = new();

    /// <summary>Raised after section collections are rebuilt, so a cursor can point at a fresh list.</summary>
    public event EventHandler? ListsChanged;

    /// <summary>All installed games, alphabetical, for a view-all page.</summary>
    public IReadOnlyList<GameViewModel> AllInstalled() =>
        _catalog.Shown.Where(g => g.IsInstalled).OrderBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>Every game in the library, alphabetical, installed or not.</summary>
    public IReadOnlyList<GameViewModel> AllGames() =>
        _catalog.Shown.OrderBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>All favorites, alphabetical, for a view-all page.</summary>
    public IReadOnlyList<GameViewModel> AllFavorites() =>
        _catalog.Shown.Where(g => g.IsFavorite).OrderBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase).ToList();

    private GameViewModel? _selected;
    private GameViewModel? _default;

    /// <summary>
    /// A user selection takes precedence. Without one, the rebuilt default is featured.
    /// </summary>
    public GameViewModel? Featured => _selected ?? _default;

    public event EventHandler? FeaturedChanged;

    public bool HasGames => Installed.Count > 0;
    public bool HasRecent => Recent.Count > 0;
    public bool HasFavorites => Favorites.Count > 0;
    /// <summary>
    /// True when there are more installed games than the 24 the row holds.
    /// </summary>
    public bool HasMoreInstalled => _catalog.Shown.Count(g => g.IsInstalled) > Installed.Count;

    public string LibraryCountText
    {
        get
        {
            var total = _catalog.Shown.Count;
            var installed = _catalog.Shown.Count(g => g.IsInstalled);
            if (total == 0) return Loc.T("Your games");
            var t = Loc.Count(total, "{0} game", "{0} games");
            // The installed count is added only when some games are not installed.
            return installed == total ? t : t + " · " + Loc.F("{0} installed", installed);
        }
    }

    public ICommand OpenCommand { get; }
    public ICommand PlayCommand { get; }
    public ICommand ToggleFeaturedFavoriteCommand { get; }
    public ICommand FeaturedActionsCommand { get; }
    public ICommand DetailsCommand { get; }

    /// <summary>The small line above the featured game's stats, saying why this game is shown.</summary>
    public string LumenKicker
    {
        get
        {
            var g = Featured;
            if (g is null) return "";
            if (g.IsRunning) return Loc.T("Playing now");
            if (ReferenceEquals(g, Recent.FirstOrDefault())) return Loc.T("Continue where you left off");
            if (g.IsFavorite) return Loc.T("One of your favorites");
            return g.LastPlayedUtc != null ? Loc.T("From your library") : Loc.T("Ready to play");
        }
    }
    public ICommand AddGameCommand { get; }
    public ICommand OpenLibraryCommand { get; }
    public ICommand OpenFavoritesCommand { get; }
    public ICommand OpenSettingsCommand { get; }
    public ICommand OpenAppsCommand { get; }
    public ICommand OpenDeviceCommand { get; }

    private bool _showDevice;
    public bool ShowDevice
    {
        get => _showDevice;
        set => SetProperty(ref _showDevice, value);
    }
    public ICommand PowerCommand { get; }
    public ICommand StatsCommand { get; }
    public ICommand AccountsCommand { get; }
    public ICommand ExitCommand { get; }
    public Action? RequestExit { get; set; }
    /// <summary>Shell asks the page to route to a section page.</summary>
    public Action<string>? Navigate { get; set; }
    public ICommand ScanCommand { get; }

    /// <summary>Every game shown on Home, grid and row.</summary>
    public IEnumerable<GameViewModel> AllShown => Installed.Concat(Favorites).Concat(Recent).Concat(Ps5Row).Concat(JumpBackInRow).Distinct();

    /// <summary>Put covers back on games loaded at a small size, so enlarging one looks right.</summary>
    public void RestoreCovers()
    {
        foreach (var g in AllShown) g.RestoreCover();
    }

    /// <summary>Selecting a game from any row moves the shared hero. The hero does not move focus.</summary>
    public void SetSelected(GameViewModel game)
    {
        // Selecting the current game again raises no events.
        if (ReferenceEquals(_selected, game)) return;
        _selected = game;
        RaiseFeatured();
    }

    private void RaiseFeatured()
    {
        OnPropertyChanged(nameof(Featured));
        OnPropertyChanged(nameof(LumenKicker));
        FeaturedChanged?.Invoke(this, EventArgs.Empty);
        // Property events fire on every call, but info and logo reload only when the featured game
        // itself changes.
        if (!ReferenceEquals(_lastFeatured, Featured))
        {
            _lastFeatured = Featured;
            LoadInfoSoon();
            LoadLogoSoon();
        }
    }

    private GameViewModel? _lastFeatured;
    private CancellationTokenSource? _infoCts;

    /// <summary>Game logos show only in the Nebula and Lumen themes, and only when the setting is on.</summary>
    public bool ShowGameLogos => _settings.Ps5ShowLogos && UiThemes.Current is "Nebula" or "Lumen";

    public void OnGameLogosChanged()
    {
        OnPropertyChanged(nameof(ShowGameLogos));
        LoadLogoSoon();
    }

    /// <summary>A game that still has no art waits a moment first, since moving the cursor past it
    /// should not download it.</summary>
    private CancellationTokenSource? _logoCts;

    private void LoadLogoSoon()
    {
        _logoCts?.Cancel();
        // The pending logo wait is cancelled before these checks, so it also stops when logos get
        // turned off or no game is featured.
        if (!ShowGameLogos || Featured is not { } game) return;
        // A game that already has a logo loads at once, without waiting.
        if (game.HasLogo)
        {
            _ = _catalog.EnsureLogoAsync(game);
            return;
        }
        var own = _logoCts = new CancellationTokenSource();
        _ = LoadLogoAsync(game, own.Token);
    }

    private async Task LoadLogoAsync(GameViewModel game, CancellationToken ct)
    {
        try
        {
            // A game that already has art on disk shows it on the next tick; a new one waits out
            // the quick moves along the rail.
            await Task.Delay(game.Game.LogoPath is null ? 260 : 60, ct);
            await _catalog.EnsureLogoAsync(game);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.Error("Could not load a game logo", ex); }
    }

    /// <summary>The theme decides whether the logo is shown, so the page has to refresh when it changes.</summary>
    public void OnThemeChanged()
    {
        OnPropertyChanged(nameof(ShowGameLogos));
        // Load the info pane and logo again for the new theme.
        _lastFeatured = null;
        RaiseFeatured();
    }

    private void Rebuild()
    {
        var byName = StringComparer.CurrentCultureIgnoreCase;
        // Installed games, alphabetical.
        var all = _catalog.Shown.Where(g => g.IsInstalled).OrderBy(g => g.Title, byName).ToList();

        CollectionSync.Sync(Installed, all.Take(InstalledRowLimit).ToList());

        // Favorites can include games that are not installed.
        CollectionSync.Sync(Favorites, _catalog.Shown.Where(g => g.IsFavorite)
            .OrderBy(g => g.Title, byName).Take(InstalledRowLimit).ToList());

        // Recent is built only from installed games: at most 12, newest first.
        CollectionSync.Sync(Recent, all.Where(g => g.LastPlayedUtc != null)
            .OrderByDescending(g => g.LastPlayedUtc).Take(12).ToList());

        // When favorites lead the row, the limit grows by the favorite count so they do not push
        // out other games. Example: 5 favorites allow up to 29 games.
        var row = _settings.ShowFavoritesOnHome && Favorites.Count > 0
            ? Favorites.Concat(Recent).Concat(all).Distinct().Take(Ps5RowLimit + Favorites.Count).ToList()
            : Recent.Concat(all).Distinct().Take(Ps5RowLimit).ToList();
        CollectionSync.Sync(Ps5Row, row);

        // Default hero: most recently played, else first installed.
        _default = Recent.FirstOrDefault() ?? Installed.FirstOrDefault();
        var first = JumpBackIn;
        // The row skips the game the Jump back in column is showing, like the PS5 does.
        var rest = (Recent.Count > 0 ? Recent.Skip(1) : Installed.Skip(1))
            .Concat(Installed.Where(g => !Recent.Contains(g) && !ReferenceEquals(g, first)))
            .Distinct().Take(6).ToList();
        CollectionSync.Sync(JumpBackInRest, rest);
        // The row is the Jump back in game followed by the rest, so it holds at most 7 games.
        CollectionSync.Sync(JumpBackInRow, first is null ? rest : new[] { first }.Concat(rest).ToList());
        // Spotlight avoids every game already in the row and is null when none is left.
        Spotlight = Favorites.FirstOrDefault(g => !ReferenceEquals(g, first) && !rest.Contains(g))
            ?? Installed.FirstOrDefault(g => !ReferenceEquals(g, first) && !rest.Contains(g));
        OnPropertyChanged(nameof(JumpBackIn));
        OnPropertyChanged(nameof(Spotlight));

        // A selection that has left the catalog is dropped so Featured falls back to the default.
        // This has to happen before RaiseFeatured runs below.
        if (_selected != null && !_catalog.Shown.Contains(_selected)) _selected = null;

        RestoreCovers();

        OnPropertyChanged(nameof(HasGames));
        OnPropertyChanged(nameof(HasRecent));
        OnPropertyChanged(nameof(HasFavorites));
        OnPropertyChanged(nameof(HasMoreInstalled));
        OnPropertyChanged(nameof(LibraryCountText));
        RebuildCategories();
        // RaiseFeatured runs after the lists are rebuilt so LumenKicker compares against the new
        // Recent. ListsChanged fires last, once everything is current.
        RaiseFeatured();
        ListsChanged?.Invoke(this, EventArgs.Empty);
    }
}
