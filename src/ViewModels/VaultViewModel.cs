/*
 * Builds the vault view of the game library and tracks the selected game. The view holds platform
 * rows, a home favorites row and, in focus layout, a lead collection row plus three fixed filters.
 * Catalog, library and settings changes mark the state dirty and, while the page is active, start
 * an 80 ms timer, so a burst of changes gives one Rebuild; an inactive page rebuilds on its next
 * SetActive(true). Rebuild regroups games into Platforms and the focus rows, then ApplyFilter
 * picks which rows appear in Sections for the current platform key and repairs the selection.
 * Selection changes refresh header text, logos and the shell, and a logo load is cancelled
 * whenever the selection moves.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Melrizo.Controls;
using Melrizo.Core;
using Melrizo.Services;

namespace Melrizo.ViewModels;

public sealed class VaultViewModel : ObservableObject, IDisposable
{
    private readonly MainViewModel _shell;
    private readonly GameCatalog _catalog;
    /// <summary>
    /// Shared profile for rows that mix platforms, used by the collection and favorites rows.
    /// </summary>
    private static readonly VaultPlatform MixedRow =
        new("mixed", "", VaultMediaKind.Pc, VaultConsoleKind.None, "#5D9BFF", "");
    /// <summary>
    /// The timer starts only if idle and each Tick stops it first, so a burst of changes rebuilds
    /// once, 80 ms after the first change.
    /// </summary>
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromMilliseconds(80) };
    private GameViewModel? _selected;
    private bool _active;
    private string _platform = "all";
    /// <summary>
    /// Starts true so the first activation builds the rows.
    /// </summary>
    private bool _dirty = true;
    /// <summary>
    /// Order is pc, handheld, discs; Rebuild fills these by index, so the order here must match.
    /// </summary>
    private readonly VaultSection[] _focusFilters =
    {
        new(VaultPlatforms.Pc, Array.Empty<GameViewModel>(), null, true),
        new(new VaultPlatform("handheld", Loc.T("Handheld"), VaultMediaKind.Pc, VaultConsoleKind.None, "", ""),
            Array.Empty<GameViewModel>(), null, true),
        new(new VaultPlatform("discs", Loc.T("Disc systems"), VaultMediaKind.Pc, VaultConsoleKind.None, "", ""),
            Array.Empty<GameViewModel>(), null, true)
    };
    private readonly VaultSection _focusCollection;
    /// <summary>
    /// Created on the first home rebuild; stays null on library pages, and the rows that read it
    /// allow for that.
    /// </summary>
    private VaultSection? _favoritesRow;

    public ObservableCollection<VaultSection> Platforms { get; } = new();
    public ObservableCollection<VaultSection> Sections { get; } = new();

    /// <summary>
    /// Every event subscribed here is removed in Dispose, so a new subscription needs a matching
    /// removal there.
    /// </summary>
    public VaultViewModel(MainViewModel shell, GameCatalog catalog, LibraryViewModel? library)
    {
        _shell = shell;
        _catalog = catalog;
        Library = library;
        _focusCollection = new VaultSection(MixedRow, Array.Empty<GameViewModel>(),
            Loc.T(library?.IsFavoritesPage == true ? "Favorites" : "My collection")) { IsLead = true };
        OpenCommand = new RelayCommand(g => shell.Controller.Open(g as GameViewModel));
        PlayCommand = new RelayCommand(() => shell.Controller.Play(Selected));
        DetailsCommand = new RelayCommand(() => { if (Selected is { } g) shell.Controller.ShowDetails(g); });
        SelectPlatformCommand = new RelayCommand(p => { if (p is VaultSection s) SetPlatform(s.Key); });
        AllPlatformsCommand = new RelayCommand(() => SetPlatform("all"));
        // Library pages reuse their own add command; the home vault borrows the shell's home
        // command.
        AddGameCommand = library?.AddGameCommand ?? shell.Home.AddGameCommand;
        _refresh.Tick += (_, _) => { _refresh.Stop(); Rebuild(); };
        _catalog.LibraryChanged += CatalogChanged;
        if (library is not null)
            library.PropertyChanged += LibraryChanged;
        UiSizing.Changed += Resize;
        shell.Settings.PropertyChanged += SettingsChanged;
    }

    public bool IsHome => Library is null;
    public LibraryViewModel? Library { get; }
    public bool HasLibraryToolbar => Library is not null;
    public bool ShowGameLogos => _shell.Settings.Ps5ShowLogos;
    public bool ShowSelectedGameLogo => ShowGameLogos && Selected?.HasLogo == true;
    /// <summary>
    /// The title hides only when a logo is shown in focus layout; the classic layout keeps it next
    /// to the logo.
    /// </summary>
    public bool ShowSelectedTitle => !ShowSelectedGameLogo || !IsFocusLayout;
    public ImageSource? SelectedGameLogo => Selected?.LogoImage;
    public bool IsFocusLayout => _shell.Settings.VaultFocusLayout;
    public IEnumerable<VaultSection> Filters =>
        IsFocusLayout ? _focusFilters : Platforms;
    public bool IsAllSelected => _platform == "all";
    public ImageSource? AllLogo => VaultLogos.Navigation("all");
    public event Action? PlatformChanged;

    /// <summary>
    /// Reacts only to the three settings the vault reads; other settings changes are ignored.
    /// </summary>
    private void SettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SettingsViewModel.Ps5ShowLogos))
        {
            OnPropertyChanged(nameof(ShowGameLogos));
            RefreshLogo();
        }
        else if (e.PropertyName == nameof(SettingsViewModel.ShowFavoritesOnHome))
        {
            Schedule();
        }
        else if (e.PropertyName == nameof(SettingsViewModel.VaultFocusLayout))
        {
            // Filter keys differ between layouts, so the key resets to all before the rows are
            // rebuilt now, or at the next activation.
            _platform = "all";
            OnPropertyChanged(nameof(IsFocusLayout));
            OnPropertyChanged(nameof(Filters));
            OnPropertyChanged(nameof(ShowSelectedTitle));
            _dirty = true;
            if (_active) Rebuild();
        }
    }

    // Logo fetches are tied to the active page and the current selection; rapidly
    // moving between tiles cancels stale requests so only the focused game loads.
    private CancellationTokenSource? _logoCts;

    /// <summary>
    /// Cancels any pending load first, then starts a new one only for an active page whose selected
    /// game still lacks a logo.
    /// </summary>
    private void RefreshLogo()
    {
        _logoCts?.Cancel();
        OnPropertyChanged(nameof(ShowSelectedGameLogo));
        OnPropertyChanged(nameof(ShowSelectedTitle));
        OnPropertyChanged(nameof(SelectedGameLogo));
        if (ShowGameLogos && _active && Selected is { HasLogo: false } game)
        {
            var cts = _logoCts = new CancellationTokenSource();
            _ = LoadLogoAsync(game, cts.Token);
        }
    }

    private async Task LoadLogoAsync(GameViewModel game, CancellationToken ct)
    {
        try
        {
            // The delay gives a quick tile move time to cancel before any work starts; games with
            // no logo path wait 260 ms instead of 60.
            await Task.Delay(game.Game.LogoPath is null ? 260 : 60, ct);
            await _catalog.EnsureLogoAsync(game);
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Log.Error("Could not load a game logo", e);
        }
    }

    /// <summary>
    /// Sorts platforms with PC first, then by most recent play, then by game count, then by name.
    /// Example: two consoles both last played yesterday, with 5 and 2 games, list the 5-game one
    /// first. Games with no play time count as DateTime.MinValue, so platforms never played sort
    /// after played ones.
    /// </summary>
    private static IEnumerable<VaultPlatform> OrderPlatforms(IEnumerable<GameViewModel> games)
        => games
            .GroupBy(g => g.PlatformProfile.Key, StringComparer.Ordinal)
            .OrderBy(g => g.First().PlatformProfile.IsPc ? 0 : 1)
            .ThenByDescending(g => g.Max(x => x.LastPlayedUtc ?? DateTime.MinValue))
            .ThenByDescending(g => g.Count())
            .ThenBy(g => g.First().PlatformProfile.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => g.First().PlatformProfile);

    /// <summary>
    /// Going inactive only stops the timer and leaves _dirty as it is, so pending changes are built
    /// on the next activation.
    /// </summary>
    public void SetActive(bool active)
    {
        _active = active;
        if (!active)
        {
            _refresh.Stop();
            return;
        }
        if (_dirty) Rebuild();
        // Re-announces the kept selection to the shell, since the setter only does so while
        // active.
        if (Selected is { } game) _shell.SetSelectedGame(game);
        RefreshLogo();
    }

    public ICommand OpenCommand { get; }
    public ICommand PlayCommand { get; }
    public ICommand DetailsCommand { get; }
    public ICommand SelectPlatformCommand { get; }
    public ICommand AllPlatformsCommand { get; }
    public ICommand AddGameCommand { get; }

    /// <summary>
    /// Uses the first visible row's title and falls back to localized text when no row is shown or
    /// its title is null; only the classic layout says "Your collection".
    /// </summary>
    public string Heading =>
        Sections.FirstOrDefault()?.Title ?? Loc.T(IsFocusLayout
            ? Library?.IsFavoritesPage == true ? "Favorites" : "My collection"
            : Library?.IsFavoritesPage == true ? "Favorites" : "Your collection");

    /// <summary>
    /// With all selected, sums every platform row and counts platforms with games, e.g. rows of 3,
    /// 0 and 5 give "8 games · 2 platforms"; otherwise shows the selected filter's count text, or
    /// empty if none is selected.
    /// </summary>
    public string Summary => IsAllSelected
        ? Loc.F("{0} games · {1} platforms", Platforms.Sum(s => s.TotalCount),
            Platforms.Count(s => s.TotalCount > 0))
        : Filters.FirstOrDefault(section => section.IsSelected)?.CountText ?? "";

    public bool HasGames => Sections.Any(s => s.Games.Count > 0);

    public GameViewModel? Selected
    {
        get => _selected;
        // Moves the PropertyChanged subscription from the old game to the new one, so only the
        // selected game's edits refresh the header.
        private set
        {
            if (ReferenceEquals(_selected, value)) return;
            if (_selected is not null)
                _selected.PropertyChanged -= SelectedChanged;
            SetProperty(ref _selected, value);
            if (_selected is not null)
                _selected.PropertyChanged += SelectedChanged;
            RefreshSelectedText();
            RefreshLogo();
            if (_active && value is not null) _shell.SetSelectedGame(value);
        }
    }

    private void SelectedChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property changed, so both groups refresh.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName is
            nameof(GameViewModel.Title) or nameof(GameViewModel.LastPlayedText)
            or nameof(GameViewModel.IsRunning))
            RefreshSelectedText();
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName is
            nameof(GameViewModel.LogoImage) or nameof(GameViewModel.HasLogo))
        {
            OnPropertyChanged(nameof(ShowSelectedGameLogo));
            OnPropertyChanged(nameof(ShowSelectedTitle));
            OnPropertyChanged(nameof(SelectedGameLogo));
        }
    }

    private void RefreshSelectedText()
    {
        OnPropertyChanged(nameof(SelectedTitle));
        OnPropertyChanged(nameof(SelectedPlatform));
        OnPropertyChanged(nameof(SelectedMeta));
        OnPropertyChanged(nameof(SelectedLogo));
    }

    private VaultPlatform? SelectedProfile => Selected?.PlatformProfile;
    public string SelectedTitle => Selected?.Title ?? "Vault Collection";
    public string SelectedPlatform => SelectedProfile?.Name ?? "";
    public ImageSource? SelectedLogo => SelectedProfile is { } p ? VaultLogos.Navigation(p.Key) : null;
    public string SelectedMeta => Selected is null ? ""
        : $"{SelectedProfile?.MediaText}  ·  {Selected.LastPlayedText}";

    public void Select(GameViewModel game) => Selected = game;

    /// <summary>
    /// Steps through "all" followed by filters with games, keeping the current key even if now
    /// empty so IndexOf finds it. The index is clamped, not wrapped: with keys [all, pc, psx] and
    /// psx current, +1 stays on psx and returns false.
    /// </summary>
    public bool CyclePlatform(int direction)
    {
        var keys = new[] { "all" }.Concat(Filters
            .Where(p => p.TotalCount > 0 || p.Key == _platform).Select(p => p.Key)).ToList();
        var index = Math.Clamp(keys.IndexOf(_platform) + direction, 0, keys.Count - 1);
        return SetPlatform(keys[index]);
    }

    /// <summary>
    /// Returns false for the current key so callers can tell whether anything moved; otherwise
    /// re-filters the rows and raises PlatformChanged.
    /// </summary>
    private bool SetPlatform(string key)
    {
        if (_platform == key) return false;
        _platform = key;
        ApplyFilter();
        PlatformChanged?.Invoke();
        return true;
    }

    private void CatalogChanged(object? _, EventArgs __) => Schedule();
    private void LibraryChanged(object? _, PropertyChangedEventArgs e)
    {
        // Other library property changes are ignored; only ResultsSummary schedules a rebuild.
        if (e.PropertyName == nameof(LibraryViewModel.ResultsSummary)) Schedule();
    }

    /// <summary>
    /// Always marks dirty, but starts the timer only when active and no tick is already pending.
    /// </summary>
    private void Schedule()
    {
        _dirty = true;
        if (_active && !_refresh.IsEnabled) _refresh.Start();
    }

    private void Rebuild()
    {
        // Cleared first, so a change raised during the rebuild marks it dirty again.
        _dirty = false;
        var comparer = StringComparer.CurrentCultureIgnoreCase;
        var libraryFiltered = Library?.MatchingGames;
        // A library page takes its matching games as given; the home vault uses installed catalog
        // games, newest play first, then by title.
        var filtered = libraryFiltered?.ToList() ?? _catalog.Shown
            .Where(g => g.IsInstalled)
            .OrderByDescending(g => g.LastPlayedUtc ?? DateTime.MinValue)
            .ThenBy(g => g.Title, comparer)
            .ToList();
        var byPlatform = filtered
            .GroupBy(game => game.PlatformProfile.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<GameViewModel>)group.ToArray(), StringComparer.Ordinal);
        // Row order comes from a wider set than the shown games: the favorites page uses all
        // favorites and other library pages the whole catalog, so a platform with no matching
        // games still gets an empty row in a stable position.
        var fullSource = Library?.IsFavoritesPage == true
            ? _catalog.Shown.Where(game => game.IsFavorite)
            : IsHome ? (IEnumerable<GameViewModel>)filtered : _catalog.Shown;
        var fullPlatformOrder = OrderPlatforms(fullSource).ToList();
        // Existing sections are reused by key so their identity, and the UI bound to them, survive
        // a rebuild.
        var existing = Platforms.ToDictionary(section => section.Key, StringComparer.Ordinal);
        var updated = new List<VaultSection>();
        foreach (var profile in fullPlatformOrder)
        {
            var games = byPlatform.GetValueOrDefault(profile.Key) ?? Array.Empty<GameViewModel>();
            if (!existing.TryGetValue(profile.Key, out var section))
                section = new VaultSection(profile, games);
            else
                section.Update(games);
            updated.Add(section);
        }
        CollectionSync.Sync(Platforms, updated);
        if (IsFocusLayout)
        {
            _focusCollection.Update(filtered);
            // The pc filter is fed only from the group keyed "pc".
            _focusFilters[0].Update(byPlatform.GetValueOrDefault("pc") ?? Array.Empty<GameViewModel>());
            _focusFilters[1].Update(filtered.Where(g => g.PlatformProfile.IsHandheld).ToArray());
            // Both disc kinds count toward the disc filter.
            _focusFilters[2].Update(filtered.Where(g => g.PlatformProfile.Media is VaultMediaKind.Disc or VaultMediaKind.MiniDisc).ToArray());
        }
        if (IsHome)
        {
            // The favorites row exists only on home, and stays empty when the setting is off.
            var favorites = _shell.Settings.ShowFavoritesOnHome
                ? filtered.Where(g => g.IsFavorite).OrderBy(g => g.Title, comparer).ToList()
                : new List<GameViewModel>();
            if (_favoritesRow is null)
                _favoritesRow = new VaultSection(MixedRow, favorites, Loc.T("Favorites"));
            else
                _favoritesRow.Update(favorites);
        }
        // If the selected filter's key no longer exists, the view falls back to all before
        // filtering.
        if (_platform != "all" && !Filters.Any(section => section.Key == _platform))
            _platform = "all";
        ApplyFilter();
        // A second check, against the whole filtered list, after ApplyFilter checked the visible
        // rows.
        if (Selected is null || !filtered.Contains(Selected))
            Selected = Sections.FirstOrDefault()?.Games.FirstOrDefault();
        OnPropertyChanged(nameof(Summary));
    }

    private void ApplyFilter()
    {
        foreach (var platform in Filters)
            platform.IsSelected = platform.Key == _platform;
        // The favorites row shows only in the classic layout on home with all selected, and only
        // when it has games.
        var rows = !IsFocusLayout && IsHome && IsAllSelected
            ? new[] { _favoritesRow }.Where(r => r is not null && r.TotalCount > 0).Cast<VaultSection>()
            : Enumerable.Empty<VaultSection>();
        var target = new List<VaultSection>();
        if (!IsFocusLayout)
        {
            target.AddRange(rows);
            target.AddRange(Platforms.Where(s => s.TotalCount > 0 && (IsAllSelected || s.Key == _platform)));
        }
        else
        {
            // With all selected, focus layout shows the collection row then favorites, and OfType
            // drops a null favorites row; otherwise only the selected fixed filter shows. Empty
            // rows are left out.
            IEnumerable<VaultSection> featured = IsAllSelected
                ? new VaultSection?[] { _focusCollection, _favoritesRow }.OfType<VaultSection>()
                : _focusFilters.Where(section => section.IsSelected);
            target.AddRange(featured.Where(section => !section.IsEmpty));
        }
        // Only the first visible row is marked as lead.
        for (var i = 0; i < target.Count; i++)
            target[i].IsLead = i == 0;
        CollectionSync.Sync(Sections, target);
        OnPropertyChanged(nameof(Heading));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(IsAllSelected));
        OnPropertyChanged(nameof(HasGames));
        // A selection hidden by the new filter moves to the first game of the first visible row,
        // or null if none.
        if (Selected is null || !Sections.Any(s => s.Games.Contains(Selected)))
            Selected = Sections.FirstOrDefault()?.Games.FirstOrDefault();
    }

    /// <summary>
    /// Resizes hidden rows too, so switching filter or layout shows rows already at the right size.
    /// </summary>
    private void Resize()
    {
        foreach (var section in Platforms) section.Resize();
        _favoritesRow?.Resize();
        _focusCollection.Resize();
        foreach (var section in _focusFilters) section.Resize();
    }

    public void Dispose()
    {
        _active = false;
        // Cleared while inactive, so the selected game's handler is removed and the shell is not
        // sent a null.
        Selected = null;
        _refresh.Stop();
        _catalog.LibraryChanged -= CatalogChanged;
        if (Library is not null)
            Library.PropertyChanged -= LibraryChanged;
        UiSizing.Changed -= Resize;
        _shell.Settings.PropertyChanged -= SettingsChanged;
        _logoCts?.Cancel();
    }
}
