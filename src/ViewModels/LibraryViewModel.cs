/*
 * Filters, sorts and pages the catalog's shown games into the bindable Games collection for the
 * library grid. Each change of shelf, store, search or sort goes through ResetAndRebuild or
 * Rebuild. Rebuild recomputes the full ordered list into _matches and copies only its first _limit
 * entries into Games. The shelf lives in one string, _show, which holds a fixed shelf name, a
 * "genre:" key or a bare collection name, while the store and a sort override are kept apart.
 * Typing is debounced by a timer, and ShowMoreCommand or Jump widen _limit so that more of
 * _matches reaches Games.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.Services;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace Melrizo.ViewModels;

public sealed class LibraryViewModel : ObservableObject
{
    /// <summary>
    /// The paging step. _limit only ever starts at, grows by or is rounded up to this, so it stays
    /// a multiple of 48.
    /// </summary>
    private const int PageSize = 48;

    /// <summary>How many covers make up the first screen, which paints fully first.</summary>
    public const int FirstScreenCovers = 24;
    private readonly GameCatalog _catalog;
    private readonly GameController _controller;
    private readonly AppSettings _settings;
    private readonly Action _persist;
    private string? _sortOverride;
    private GameSource? _store;
    private readonly bool _favoritesPage;
    /// <summary>
    /// The override only comes from the "recent" preset and beats the saved setting. Cycling the
    /// sort, OnSortChanged and ApplyPreset all clear it.
    /// </summary>
    private string Sort => _sortOverride ?? _settings.LibrarySort;
    private string _searchText = "";
    /// <summary>
    /// How many entries of _matches are copied into Games. Everything past it is matched and
    /// ordered but not loaded.
    /// </summary>
    private int _limit = PageSize;

    /// <summary>
    /// Each search keystroke stops and restarts this timer, so a burst of typing rebuilds once, 180
    /// ms after the last change.
    /// </summary>
    private readonly DispatcherTimer _searchTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(180)
    };
    /// <summary>
    /// Set only in Rebuild, equal to _matches.Count. It drives HasMore, HasNoResults and
    /// ResultsSummary.
    /// </summary>
    private int _matchCount;

    private const string ShowAll = "All games";
    private const string ShowInstalled = "Installed";
    private const string ShowFavorites = "Favorites";
    private const string GenrePrefix = "genre:";
    /// <summary>
    /// Holds All games, Installed, Favorites, a "genre:"-prefixed key or a collection name taken as
    /// it stands.
    /// </summary>
    private string _show = ShowAll;

    public ObservableCollection<GameViewModel> Games { get; } = [];
    /// <summary>
    /// The full filtered and sorted list. Games always holds its first _limit entries, so Jump can
    /// look past what is loaded.
    /// </summary>
    private List<GameViewModel> _matches = [];

    public LibraryViewModel(
        GameCatalog catalog,
        GameController controller,
        AppSettings settings,
        Action persist,
        bool favoritesPage = false)
    {
        _catalog = catalog;
        _controller = controller;
        _settings = settings;
        _persist = persist;
        _favoritesPage = favoritesPage;
        // The favourites page starts on, and returns to, the Favorites shelf rather than All
        // games.
        if (favoritesPage)
        {
            _show = ShowFavorites;
        }
        // The tick stops the timer first, so it fires once per burst of typing instead of every
        // 180 ms.
        _searchTimer.Tick += (_, _) =>
        {
            _searchTimer.Stop();
            ResetAndRebuild();
        };
        OpenCommand = new RelayCommand(p =>
        {
            if (p is GameViewModel g)
            {
                _controller.Open(g);
            }
        });
        AddGameCommand = new RelayCommand(() => _controller.ShowAddGame());
        AccountsCommand = new RelayCommand(() => _controller.ShowAccounts());
        ScanCommand = new RelayCommand(() => _controller.ScanStoresAsync(userInitiated: true));
        RefreshCommand = new RelayCommand(() => _controller.RefreshLibraryAsync());
        // Clears the search, shelf and store but keeps the sort. On the favourites page the shelf
        // goes back to Favorites, not All games.
        ClearFiltersCommand = new RelayCommand(() =>
        {
            _searchText = "";
            OnPropertyChanged(nameof(SearchText));
            _show = _favoritesPage ? ShowFavorites : ShowAll;
            _store = null;
            OnPropertyChanged(nameof(FavoritesOnly));
            OnPropertyChanged(nameof(InstalledOnly));
            OnPropertyChanged(nameof(ShowText));
            OnPropertyChanged(nameof(StoreText));
            OnPropertyChanged(nameof(ViewTitle));
            ResetAndRebuild();
        });
        ShowMoreCommand = new RelayCommand(() =>
        {
            // The handler compares the count before and after to learn where the new covers start.
            // MoreShown gets that index only if Games grew: with 48 loaded and 70 matches, it
            // receives 48 and Games reaches 70.
            int before = Games.Count;
            _limit += PageSize;
            Rebuild();
            if (Games.Count > before)
            {
                MoreShown?.Invoke(this, before);
            }
        });
        CycleSortCommand = new RelayCommand(() =>
        {
            // IndexOf gives -1 for an unknown sort, so the next choice is index 0, Alphabetical.
            // It reads the effective Sort, so with a "Recent" override the saved sort becomes
            // MostPlayed. From Added, at index 3, it wraps to 0.
            int next = (Array.IndexOf(SortChoices, Sort) + 1) % SortChoices.Length;
            _sortOverride = null;
            _settings.LibrarySort = SortChoices[next];
            _persist();
            OnPropertyChanged(nameof(SortText));
            OnPropertyChanged(nameof(ViewTitle));
            ResetAndRebuild();
            SortChanged?.Invoke(this, EventArgs.Empty);
        });
        ChooseShowCommand = new RelayCommand(OpenShowChoices);
        CycleStoreCommand = new RelayCommand(() =>
        {
            // Cycles through the sorted distinct sources of the shown games, then back to null,
            // which means every store. With no store chosen, index -1 picks the first. A chosen
            // store no longer present also yields -1 and restarts the cycle.
            var stores = _catalog.Shown.Select(g => g.Game.Source).Distinct().OrderBy(x => x).ToList();
            int index = _store is { } current ? stores.IndexOf(current) : -1;
            SetStore(index + 1 < stores.Count ? stores[index + 1] : null);
        });
        // Catalog changes rebuild without resetting _limit, so covers already loaded stay loaded.
        catalog.LibraryChanged += (_, _) => Rebuild();
        Rebuild();
    }

    /// <summary>Every choice that applies to at least one of the games.</summary>
    private List<string> ShowChoices()
    {
        // OnCollectionsChanged uses this to check that _show still names something valid. Genres
        // only count if at least one shown game has them.
        var present = _catalog.Shown.SelectMany(g => Genres.Of(g.Game)).ToHashSet();
        var presentGenres = Genres.All.Where(g => present.Contains(g.Key)).Select(g => GenrePrefix + g.Key);
        return new List<string> { ShowAll, ShowInstalled, ShowFavorites }
            .Concat(_settings.Collections)
            .Concat(presentGenres)
            .ToList();
    }

    /// <summary>The shelves, collections, genres present and stores present, with a check
    /// beside the one that is shown. The store list only appears when there is a choice.</summary>
    private void OpenShowChoices()
    {
        var dialog = new ChoiceDialogViewModel(Loc.T("Show"));
        // Ticks an entry when its value equals _show ordinally. Callers pass a header only with
        // the first entry of each group and null after it.
        void add(string value, string text, string? header = null)
            => dialog.Add(text, () => SetShow(value), string.Equals(_show, value, StringComparison.Ordinal), header);

        // On the favourites page the shelf is fixed, so only the store choices can appear.
        if (!_favoritesPage)
        {
            add(ShowAll, Loc.T(ShowAll));
            add(ShowInstalled, Loc.T(ShowInstalled));
            add(ShowFavorites, Loc.T(ShowFavorites));
            string? header = Loc.T("Collections");
            foreach (string name in _settings.Collections)
            {
                add(name, name, header);
                header = null;
            }
            header = Loc.T("Genres");
            var present = _catalog.Shown.SelectMany(g => Genres.Of(g.Game)).ToHashSet();
            foreach (var g in Genres.All.Where(g => present.Contains(g.Key)))
            {
                add(GenrePrefix + g.Key, Melrizo.Services.Genres.NameOf(g.Key), header);
                header = null;
            }
        }

        var stores = _catalog.Shown.Select(g => g.Game.Source).Distinct().OrderBy(x => x).ToList();
        // The store section needs either more than one store or a store already chosen, so that a
        // lone chosen store can still be cleared.
        if (stores.Count > 1 || _store != null)
        {
            string storeHeader = Loc.T("Stores");
            dialog.Add(Loc.T("All stores"), () => SetStore(null), _store == null, storeHeader);
            foreach (var store in stores)
            {
                var value = store;
                dialog.Add(StoreLabel(value), () => SetStore(value), _store == value, null);
            }
        }

        // This can happen on the favourites page with a single store and none chosen. No dialog
        // opens then.
        if (dialog.Items.Count == 0)
        {
            return;
        }
        _controller.ShowDialog(dialog);
    }

    private void SetStore(GameSource? store)
    {
        // Returning early on the same store keeps the loaded page instead of dropping back to the
        // first 48.
        if (_store == store)
        {
            return;
        }
        _store = store;
        OnPropertyChanged(nameof(StoreText));
        OnPropertyChanged(nameof(ShowText));
        ResetAndRebuild();
    }

    /// <summary>
    /// Three sources get their labels here. Every other source uses GameViewModel.StoreLabel.
    /// </summary>
    private static string StoreLabel(GameSource store) => store switch
    {
        GameSource.Manual => Loc.T("Yours"),
        GameSource.Epic => "Epic",
        GameSource.Ubisoft => "Ubisoft",
        _ => GameViewModel.StoreLabel(store)
    };

    private void SetShow(string value)
    {
        // Choosing the shelf already shown does nothing, so paging is not reset.
        if (string.Equals(_show, value, StringComparison.Ordinal))
        {
            return;
        }
        _show = value;
        foreach (var p in new[] { nameof(ShowText), nameof(FavoritesOnly), nameof(InstalledOnly), nameof(ViewTitle) })
        {
            OnPropertyChanged(p);
        }
        ResetAndRebuild();
    }

    /// <summary>A shelf from the Library sidebar. Search, store and sort override are
    /// cleared; an unknown shelf shows the whole library.</summary>
    public void ApplyPreset(string preset)
    {
        // Favourites lives on its own tab: any leftover shelf falls back to it there.
        if (_favoritesPage)
        {
            preset = "favorites";
        }
        _searchText = "";
        _store = null;
        _sortOverride = null;
        _show = ShowAll;
        // Every field was reset above, so an unrecognised preset ends on All games. "recent" keeps
        // the All shelf and only sets the sort override. "collection:Indie" sets _show to "Indie",
        // the bare name that Rebuild matches against a game's collections.
        if (preset == "installed")
        {
            _show = ShowInstalled;
        }
        else if (preset == "favorites")
        {
            _show = ShowFavorites;
        }
        else if (preset == "recent")
        {
            _sortOverride = "Recent";
        }
        else if (preset.StartsWith(GenrePrefix, StringComparison.Ordinal))
        {
            _show = preset;
        }
        else if (preset.StartsWith("collection:", StringComparison.Ordinal))
        {
            _show = preset["collection:".Length..];
        }
        foreach (var p in new[]
                 {
                     nameof(SearchText), nameof(ShowText), nameof(StoreText), nameof(SortText),
                     nameof(FavoritesOnly), nameof(InstalledOnly), nameof(ViewTitle)
                 })
        {
            OnPropertyChanged(p);
        }
        ResetAndRebuild();
    }

    /// <summary>The name of the shelf the page is showing, with Recent-played sort
    /// understood as its own named list.</summary>
    public string ViewTitle => _show switch
    {
        ShowAll when _sortOverride == "Recent" => Loc.T("Recently played"),
        ShowAll => Loc.T(ShowAll),
        ShowInstalled => Loc.T(ShowInstalled),
        ShowFavorites => Loc.T(ShowFavorites),
        _ when _show.StartsWith(GenrePrefix, StringComparison.Ordinal)
               => Melrizo.Services.Genres.NameOf(_show[GenrePrefix.Length..]),
        _ => _show
    };

    /// <summary>A genre rule changed what a game is. If the one being shown is one of them,
    /// the shelf changes under your feet: show it again.</summary>
    public void OnGenresChanged()
    {
        // Only genre shelves depend on genre rules. Rebuild, not ResetAndRebuild, keeps the loaded
        // page.
        if (_show.StartsWith(GenrePrefix, StringComparison.Ordinal))
        {
            Rebuild();
        }
    }

    public void OnCollectionsChanged()
    {
        // A deleted collection, or a genre that no shown game has any more, drops out of
        // ShowChoices. In that case the page falls back to All games rather than showing an empty
        // shelf.
        if (!ShowChoices().Contains(_show))
        {
            _show = ShowAll;
            OnPropertyChanged(nameof(ShowText));
            OnPropertyChanged(nameof(ViewTitle));
            ResetAndRebuild();
        }
    }

    /// <summary>What is being shown: the shelf and one store are chosen separately.</summary>
    public string ShowText
    {
        get
        {
            // The favourites page's shelf never changes, so only the store is described.
            if (_favoritesPage)
            {
                return StoreText;
            }
            string? shelf = _show switch
            {
                ShowAll => null,
                ShowInstalled or ShowFavorites => Loc.T(_show),
                _ when _show.StartsWith(GenrePrefix, StringComparison.Ordinal)
                       => Genres.NameOf(_show[GenrePrefix.Length..]),
                _ => _show
            };
            string? store = _store is { } s ? StoreLabel(s) : null;
            // Neither a shelf nor a store gives "Show: All". Installed with Epic passes "Installed
            // · Epic" to the format, and either one alone is passed by itself.
            return shelf is null && store is null ? Loc.T("Show: All")
                : Loc.F("Show: {0}", shelf is not null && store is not null ? $"{shelf} · {store}" : shelf ?? store!);
        }
    }
    public ICommand ChooseShowCommand { get; }

    public bool IsFavoritesPage => _favoritesPage;

    public event EventHandler? SortChanged;

    /// <summary>
    /// Called when the sort changes elsewhere. Dropping the override lets the saved sort take
    /// effect, and paging restarts.
    /// </summary>
    public void OnSortChanged()
    {
        _sortOverride = null;
        OnPropertyChanged(nameof(SortText));
        OnPropertyChanged(nameof(ViewTitle));
        ResetAndRebuild();
    }

    public string StoreText => _store is { } s ? Loc.F("Store: {0}", StoreLabel(s)) : Loc.T("Store: All");
    public ICommand CycleStoreCommand { get; }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null becomes an empty string. SetProperty returns false for an unchanged value, so
            // the timer is left alone then.
            if (!SetProperty(ref _searchText, value ?? ""))
            {
                return;
            }
            // Clearing the search shows everything straight away.
            // A burst of strokes collapses into one rebuild.
            _searchTimer.Stop();
            // An empty search rebuilds at once. Any other text waits for the timer.
            if (_searchText.Length == 0)
            {
                ResetAndRebuild();
            }
            else
            {
                _searchTimer.Start();
            }
        }
    }

    public bool FavoritesOnly
    {
        get => _show == ShowFavorites;
        set
        {
            if (FavoritesOnly == value)
            {
                return;
            }
            // Setting true replaces any genre or collection shelf. Setting false only applies
            // while Favorites is shown, which the equality check above ensures, and it leads to
            // All games.
            _show = value ? ShowFavorites : ShowAll;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowText));
            OnPropertyChanged(nameof(ViewTitle));
            ResetAndRebuild();
        }
    }

    public bool InstalledOnly
    {
        get => _show == ShowInstalled;
        set
        {
            if (InstalledOnly == value)
            {
                return;
            }
            // Like FavoritesOnly, setting false only clears the Installed shelf. It never switches
            // off some other shelf.
            _show = value ? ShowInstalled : ShowAll;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowText));
            OnPropertyChanged(nameof(ViewTitle));
            ResetAndRebuild();
        }
    }

    public bool IsEmptyLibrary => _catalog.Shown.Count == 0;
    /// <summary>
    /// True only on the favourites page when the library has games but none are favourites.
    /// HasNoResults excludes this case, so the two empty states never both apply.
    /// </summary>
    public bool IsEmptyFavorites => _favoritesPage && _catalog.Shown.Count > 0
                                    && !_catalog.Shown.Any(g => g.IsFavorite);
    public bool HasNoResults => _catalog.Shown.Count > 0 && _matchCount == 0 && !IsEmptyFavorites;
    /// <summary>
    /// Compares all matches with what is loaded. It turns false once _limit covers every match.
    /// </summary>
    public bool HasMore => _matchCount > Games.Count;

    /// <summary>
    /// With every shown game matching, this reads as a plain count. Otherwise it reads as, for
    /// example, 12 of 80 games match.
    /// </summary>
    public string ResultsSummary => _matchCount == _catalog.Shown.Count
        ? Loc.Count(_catalog.Shown.Count, "{0} game", "{0} games")
        : Loc.F("{0} of {1} games match", _matchCount, _catalog.Shown.Count);

    /// <summary>
    /// An unknown sort counts as alphabetical, which agrees with the A–Z fallbacks in SortText and
    /// Rebuild.
    /// </summary>
    private bool Alphabetical => !SortChoices.Contains(Sort) || Sort == "Alphabetical";

    public string SortText => Sort switch
    {
        "Recent" => Loc.T("Sort: Recent"),
        "MostPlayed" => Loc.T("Sort: Most played"),
        "Added" => Loc.T("Sort: Newest"),
        _ => Loc.T("Sort: A–Z")
    };

    public ICommand CycleSortCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand AddGameCommand { get; }
    public ICommand AccountsCommand { get; }
    public ICommand ScanCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ClearFiltersCommand { get; }
    public ICommand ShowMoreCommand { get; }
    public event EventHandler<int>? MoreShown;

    /// <summary>Whether this cover is visible elsewhere on the page, so its cover is not
    /// held back after the first screen.</summary>
    public Func<GameViewModel, bool>? ShownElsewhere { get; set; }

    /// <summary>The first covers of the grid (for the initial fade).</summary>
    public IEnumerable<GameViewModel> FirstScreenGames => Games.Take(FirstScreenCovers);

    /// <summary>Back to the first shelf only (e.g. after switching sections).</summary>
    public void ResetPaging()
    {
        // Drops back to one page of covers while keeping the filters.
        _limit = PageSize;
        Rebuild();
    }

    // Searching and filtering start over from the first page
    // (see ResetPaging for switching the section itself).
    private void ResetAndRebuild()
    {
        // Every filter change lands here, so a new result set starts from one page rather than
        // inheriting the old length.
        _limit = PageSize;
        Rebuild();
    }

    /// <summary>What the page is currently showing, in the order it is shown in.</summary>
    public IReadOnlyList<GameViewModel> MatchingGames => _matches;

    /// <summary>The game a step away (or a letter over), no matter how many boxes were loaded
    /// yet. Loads up to the answer so there is a box to focus and run.</summary>
    public GameViewModel? Jump(GameViewModel? from, int direction)
    {
        // Letters are about beginnings: a title that does not start with a letter
        // belongs to the '#' group.
        static char Group(GameViewModel g)
        {
            // The first character of the title's search key. An empty key gives '\0', which is not
            // a letter and so falls in '#'.
            char c = SearchKey.Of(g.Title).FirstOrDefault();
            return char.IsLetter(c) ? char.ToUpperInvariant(c) : '#';
        }

        if (_matches.Count == 0)
        {
            return null;
        }
        // A null or unknown starting game lands on the first match whatever the direction.
        int i = from is null ? -1 : _matches.IndexOf(from);
        if (i < 0)
        {
            return _matches[0];
        }
        int target;
        if (Alphabetical)
        {
            // A letter is a whole group: the next one is another letter, and holding the
            // arrow goes through them one by one.
            char letter = Group(_matches[i]);
            target = i;
            if (direction > 0)
            {
                // Forward skips the rest of the current letter. With titles A, A, B, index 0 moves
                // to 2. From the last group the walk runs off the end and stays on the last item.
                while (target < _matches.Count && Group(_matches[target]) == letter)
                {
                    target++;
                }
                if (target >= _matches.Count)
                {
                    target = _matches.Count - 1;
                }
            }
            else
            {
                // Backward first goes to the head of the current group. With A, A, B, B, index 3
                // moves to 2. If it was already the head, it goes on to the head of the group
                // before, so 2 moves to 0.
                while (target > 0 && Group(_matches[target - 1]) == letter)
                {
                    target--;
                }
                // From the first of a group, the first of the one before it.
                if (target == i && target > 0)
                {
                    char prev = Group(_matches[target - 1]);
                    target--;
                    while (target > 0 && Group(_matches[target - 1]) == prev)
                    {
                        target--;
                    }
                }
            }
        }
        else
        {
            // Other sorts step twelve places and clamp to the list: from index 5 going back, 5 -
            // 12 = -7 clamps to 0.
            target = Math.Clamp(i + direction * 12, 0, _matches.Count - 1);
        }
        // The target may lie beyond the loaded covers. _limit is rounded up to the page holding
        // it: target 100 gives (100 / 48 + 1) * 48 = 144.
        if (target >= Games.Count)
        {
            _limit = (target / PageSize + 1) * PageSize;
            Rebuild();
        }
        return _matches[target];
    }

    private void Rebuild()
    {
        // A game must pass all three tests: the shelf, the store (when one is chosen) and the
        // search term (when not empty). Collection names match ignoring case, unlike the ordinal
        // shelf checks.
        string term = SearchKey.Of(SearchText);
        var show = _show;
        var store = _store;
        var matching = _catalog.Shown.Where(g =>
                (show switch
                {
                    ShowAll => true,
                    ShowInstalled => g.IsInstalled,
                    ShowFavorites => g.IsFavorite,
                    _ when show.StartsWith(GenrePrefix, StringComparison.Ordinal)
                        => Melrizo.Services.Genres.Of(g.Game).Contains(show[GenrePrefix.Length..]),
                    _ => g.Game.Collections.Contains(show, StringComparer.OrdinalIgnoreCase)
                })
                && (store is not { } s || g.Game.Source == s)
                && (term.Length == 0 || SearchKey.Matches(g.Title, term)));
        var titles = StringComparer.CurrentCultureIgnoreCase;
        // Each sort other than A–Z breaks ties by title. Games never played count as
        // DateTime.MinValue, so they come last under Recent.
        var ordered = Sort switch
        {
            "Recent" => matching
                .OrderByDescending(g => g.LastPlayedUtc ?? DateTime.MinValue)
                .ThenBy(g => g.Title, titles),
            "MostPlayed" => matching
                .OrderByDescending(g => g.TotalPlayMinutes)
                .ThenBy(g => g.Title, titles),
            "Added" => matching
                .OrderByDescending(g => g.Game.AddedUtc)
                .ThenBy(g => g.Title, titles),
            _ => matching.OrderBy(g => g.Title, titles)
        };
        _matches = ordered.ToList();
        _matchCount = _matches.Count;
        var page = _matches.Take(_limit).ToList();
        // Games keeps the same instance and is updated from page, so bindings to it stay attached.
        CollectionSync.Sync(Games, page);
        // The first screenful paints fully first, so the wall can fill in behind it.
        for (int i = FirstScreenCovers; i < page.Count; i++)
        {
            // A missing ShownElsewhere callback gives null, which is not true, so every cover past
            // the first 24 is held back.
            if (ShownElsewhere?.Invoke(page[i]) != true)
            {
                page[i].SuppressCover();
            }
        }
        // These flags read _matchCount, Games and the catalog, so they are raised after every
        // rebuild.
        OnPropertyChanged(nameof(IsEmptyLibrary));
        OnPropertyChanged(nameof(IsEmptyFavorites));
        OnPropertyChanged(nameof(HasNoResults));
        OnPropertyChanged(nameof(HasMore));
        OnPropertyChanged(nameof(ResultsSummary));
    }

    /// <summary>
    /// The array's order is the order CycleSortCommand steps through, with index 0 as the fallback
    /// for an unknown sort.
    /// </summary>
    private static readonly string[] SortChoices =
    [
        "Alphabetical", "Recent", "MostPlayed", "Added"
    ];
}
