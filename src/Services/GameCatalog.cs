using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.Services.Stores;
using Melrizo.ViewModels;

namespace Melrizo.Services;

/// <summary>
/// The library in memory: every entry of games.json as a card model, the cards the pages show
/// (copies of one game folded into one card), and the artwork each card needs. Pages read it on
/// the UI thread; disk and network work runs in the background and lands back here.
/// </summary>
public sealed partial class GameCatalog
{
    private readonly AppSettings _settings;
    private readonly GameStore _store;
    private readonly Action _saveSettings;
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
    /// <summary>Collapses a burst of saves (a genre pass, a scan) into one write.</summary>
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>Orders the background writes: GameStore drops a snapshot older than one on disk.</summary>
    private long _saveSequence;
    /// <summary>One hero, logo or square lookup per game at a time, whoever asks.</summary>
    private readonly Dictionary<string, Task> _lookups = new();
    private bool _sweeping;
    private IReadOnlyList<GameViewModel> _games = Array.Empty<GameViewModel>();
    private IReadOnlyList<GameViewModel> _shown = Array.Empty<GameViewModel>();

    public GameCatalog(AppSettings settings, GameStore store, ArtworkService artwork, Action saveSettings)
    {
        _settings = settings;
        _store = store;
        Artwork = artwork;
        _saveSettings = saveSettings;
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); WriteInBackground(); };
    }

    /// <summary>The artwork engine, for the cover chooser.</summary>
    public ArtworkService Artwork { get; }

    /// <summary>One card per game; empty, not null, until the library has loaded.</summary>
    public IReadOnlyList<GameViewModel> Shown => _shown;

    /// <summary>Every library entry, copies included.</summary>
    public IReadOnlyList<GameViewModel> Games => _games;

    public bool IsLoaded { get; private set; }

    public bool RestoredFromBackup => _store.RestoredFromBackup;

    /// <summary>"When off, Melrizo makes no network requests."</summary>
    public bool AutoFetchEnabled => _settings.AutoFetchArtwork;

    public event EventHandler? LibraryChanged;

    /// <summary>A card's cover, hero or logo changed on disk.</summary>
    public event Action<GameViewModel>? ArtChanged;

    public async Task LoadAsync()
    {
        // The platform profiles read launch files (shortcuts, scripts), so they are worked out
        // here too, off the UI thread, and handed to the cards.
        var (games, profiles) = await Task.Run(() =>
        {
            var list = _store.Load();
            return (list, list.Select(VaultPlatforms.Of).ToList());
        });
        _games = games.Select((game, i) =>
        {
            var card = Wrap(game);
            card.PrimePlatformProfile(profiles[i]);
            return card;
        }).ToArray();
        IsLoaded = true;
        Rebuild();
        LibraryChanged?.Invoke(this, EventArgs.Empty);
        _ = LoadStoreLogosAsync();
        _ = FetchMissingArtworkAsync(manual: false);
    }

    private GameViewModel Wrap(Game game) => new(game, () => { Save(); NotifyChanged(); },
        RequestCover, Save, RequestSquare);

    /// <summary>The store marks land after the first paint; the cards are told to read them again.</summary>
    private async Task LoadStoreLogosAsync()
    {
        try
        {
            await Task.Run(StoreLogos.Load);
            foreach (var card in _games) card.RefreshStoreLogo();
        }
        catch (Exception ex) { Log.Error("Could not load the store logos", ex); }
    }

    /// <summary>Writes soon, once, however often it is called before then.</summary>
    public void Save()
    {
        if (!_ui.CheckAccess()) { _ui.InvokeAsync(Save); return; }
        if (!_saveTimer.IsEnabled) _saveTimer.Start();
    }

    /// <summary>Writes now, on this thread: the process may end right after.</summary>
    public void FlushNow()
    {
        _saveTimer.Stop();
        if (!IsLoaded) return;
        _store.Save(Snapshot(), ++_saveSequence);
    }

    private void WriteInBackground()
    {
        // Before the load there is nothing to write, and an empty list would replace the library.
        if (!IsLoaded) return;
        var snapshot = Snapshot();
        var sequence = ++_saveSequence;
        _ = Task.Run(() => _store.Save(snapshot, sequence));
    }

    /// <summary>Copies taken on the UI thread, so the write never sees a game half-changed.</summary>
    private List<Game> Snapshot() => _games.Select(card => card.Game.Clone()).ToList();

    /// <summary>Titles, favorites, copies or settings that shape the rows changed.</summary>
    public void NotifyChanged()
    {
        Rebuild();
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }

    public void NotifyArtChanged(GameViewModel game) => ArtChanged?.Invoke(game);

    public GameViewModel CardOf(GameViewModel entry) => entry.ShownOn ?? entry;

    /// <summary>Folds the copies again and hands each card its copies.</summary>
    private void Rebuild()
    {
        var byGame = _games.ToDictionary(card => card.Game);
        var shown = new List<GameViewModel>();
        var before = _games.ToDictionary(card => card, card => card.Copies);
        foreach (var card in _games) { card.ShownOn = null; card.IsAddOn = false; card.Copies = Array.Empty<GameViewModel>(); }
        foreach (var fold in FoldCopies(_games.Select(card => card.Game).ToList()))
        {
            var card = byGame[fold.Card];
            card.Copies = fold.Copies.Select(c =>
            {
                var copy = byGame[c.Copy];
                copy.ShownOn = card;
                copy.IsAddOn = c.IsAddOn;
                return copy;
            }).ToArray();
            shown.Add(card);
        }
        // The sums and texts built on Copies are read again only where the copies changed.
        foreach (var card in shown)
            if (!before[card].SequenceEqual(card.Copies)) card.Refresh();
        _shown = shown;
    }

    public void Add(Game game)
    {
        _games = [.. _games, Wrap(game)];
        Save();
        NotifyChanged();
    }

    /// <summary>Takes the entry and the copies on its card out of the library. A store game is
    /// remembered, so the next scan or sync does not bring it back.</summary>
    public void Remove(GameViewModel game)
    {
        var gone = new[] { game }.Concat(game.Copies).ToHashSet();
        _games = _games.Where(card => !gone.Contains(card)).ToArray();
        foreach (var entry in gone)
        {
            if (RemovedIdentity(entry.Game.Source, entry.Game.SourceId) is { } id
                && !_settings.RemovedGames.Contains(id, StringComparer.OrdinalIgnoreCase))
                _settings.RemovedGames.Add(id);
            entry.ReleaseCover();
            entry.UnloadHero();
            entry.UnloadLogo();
            foreach (var path in new[] { entry.Game.CoverPath, entry.Game.HeroPath, entry.Game.LogoPath, entry.Game.SquarePath })
                ArtworkFiles.TryDelete(path);
        }
        _saveSettings();
        Save();
        NotifyChanged();
    }

    /// <summary>Forgets every removed store game; the caller scans to bring them back.</summary>
    public int RestoreRemoved()
    {
        var count = _settings.RemovedGames.Count;
        if (count == 0) return 0;
        _settings.RemovedGames.Clear();
        _saveSettings();
        return count;
    }

    public ScanSummary ApplyScan(ScanResult found)
    {
        var merge = ApplyFound(found.Games, found.ScannedSources);
        return new ScanSummary(merge.Added.Count, merge.Updated.Count, merge.NoLongerInstalled.Count);
    }

    /// <summary>An owned-games list: new games join, nothing is marked uninstalled. Games is how many
    /// of that list are in the library now.</summary>
    public (int Added, int Games) ApplyStoreLibraryCountingAdded(IReadOnlyList<DetectedGame> found)
    {
        var merge = ApplyFound(found, null);
        return (merge.Added.Count, merge.Games);
    }

    private Merge ApplyFound(IReadOnlyList<DetectedGame> found, IReadOnlySet<GameSource>? scanned)
    {
        var merge = MergeFound(_games.Select(card => card.Game).ToList(), found, scanned, _settings.RemovedGames);
        if (merge.Added.Count > 0 || merge.Updated.Count > 0 || merge.NoLongerInstalled.Count > 0)
        {
            var changed = merge.Updated.Concat(merge.NoLongerInstalled).ToHashSet();
            foreach (var card in _games.Where(card => changed.Contains(card.Game))) card.Refresh();
            _games = [.. _games, .. merge.Added.Select(Wrap)];
            Save();
            NotifyChanged();
        }
        // The end-of-update fetch: new games, and covers whose files went missing.
        _ = FetchMissingArtworkAsync(manual: false);
        return merge;
    }

    /// <summary>Keeps the game's copies as cards of their own, or folds back into one card what
    /// shares it once nothing is kept separate. Other games are left as they are.</summary>
    public void SetKeepSeparate(GameViewModel game, bool separate)
    {
        foreach (var entry in SharingCardWith(_games.Select(card => card.Game).ToList(), game.Game, keptSeparateToo: !separate))
            entry.KeepSeparate = separate;
        Save();
        NotifyChanged();
    }

    /// <summary>Re-reads the disc files of a Dolphin game when they changed since the last look:
    /// the disc itself says GameCube or Wii.</summary>
    public async Task RefreshDolphinDiscAsync(GameViewModel game)
    {
        var g = game.Game;
        try
        {
            var (stamp, platform, changed) = await Task.Run(() =>
            {
                var now = DolphinPlatform.DiscStamp(g);
                return now == (g.DolphinDiscStamp ?? "") ? (now, null, false) : (now, DolphinPlatform.Inspect(g), true);
            });
            if (!changed) return;
            g.DolphinDiscStamp = stamp;
            g.DolphinDiscPlatform = platform;
            game.Refresh();
            Save();
            NotifyChanged();
        }
        catch (Exception ex) { Log.Error("Could not read the game's disc", ex); }
    }

    private static bool HasFile(string? path)
    {
        try { return !string.IsNullOrEmpty(path) && File.Exists(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return false; }
    }

    /// <summary>No cover of its own, and the lookup never ran with today's sources.</summary>
    private static bool NeedsCover(Game game) =>
        !game.CoverIsCustom && !HasFile(game.CoverPath)
        && (!game.ArtworkTried || game.ArtworkSourcesVersion < ArtworkService.SourcesVersion);

    private static bool IsNetworkError(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or JsonException or IOException or UnauthorizedAccessException;

    /// <summary>A card's cover was first asked for: decode it, or find one when there is none.</summary>
    private void RequestCover(GameViewModel card) => _ui.InvokeAsync(async () =>
    {
        try
        {
            await card.LoadCoverAsync();
            if (AutoFetchEnabled && NeedsCover(card.Game) && _games.Contains(card)) await FetchArtworkAsync(card);
        }
        catch (Exception ex) { Log.Error("Could not load a cover", ex); }
    }, DispatcherPriority.Background);

    public async Task<ArtworkOutcome> FetchArtworkAsync(GameViewModel game, bool force = false)
    {
        var g = game.Game;
        if (!AutoFetchEnabled || g.CoverIsCustom || game.IsFetchingArtwork) return ArtworkOutcome.Skipped;
        if (!force && !NeedsCover(g)) return ArtworkOutcome.Skipped;
        game.IsFetchingArtwork = true;
        try
        {
            var platform = g.DolphinArtworkPlatform;
            string? path;
            try { path = await Artwork.FetchCoverAsync(g, CancellationToken.None); }
            catch (Exception ex) when (IsNetworkError(ex))
            {
                // Not stamped as tried: the next update tries again.
                Log.Info($"Cover lookup failed ({ex.GetType().Name})");
                return ArtworkOutcome.NetworkError;
            }
            g.ArtworkTried = true;
            g.ArtworkSourcesVersion = ArtworkService.SourcesVersion;
            if (platform != g.DolphinArtworkPlatform) { game.Refresh(); NotifyChanged(); }
            // The person may have picked a picture of their own while this ran.
            if (path is null || g.CoverIsCustom)
            {
                ArtworkFiles.TryDelete(path);
                Save();
                return path is null ? ArtworkOutcome.NotFound : ArtworkOutcome.Skipped;
            }
            var old = g.CoverPath;
            g.CoverPath = path;
            if (old != path) ArtworkFiles.TryDelete(old);
            Save();
            await game.LoadCoverAsync();
            ArtChanged?.Invoke(game);
            return ArtworkOutcome.Updated;
        }
        finally { game.IsFetchingArtwork = false; }
    }

    /// <summary>Finds covers for the games without one, one game at a time. The automatic pass asks
    /// only for games not yet tried with today's sources; the person's request asks for all.</summary>
    public async Task FetchMissingArtworkAsync(bool manual)
    {
        if (!AutoFetchEnabled || (_sweeping && !manual)) return;
        _sweeping = true;
        try
        {
            foreach (var card in _games.ToArray())
            {
                var g = card.Game;
                if (g.CoverIsCustom || card.HasCoverFile || !(manual || NeedsCover(g))) continue;
                if (!_games.Contains(card)) continue;
                // Offline: the rest would fail the same way.
                if (await FetchArtworkAsync(card, force: manual) == ArtworkOutcome.NetworkError) break;
            }
        }
        catch (Exception ex) { Log.Error("Artwork pass stopped", ex); }
        finally { _sweeping = false; }
    }

    /// <summary>Runs one lookup per game and kind, sharing it with whoever asks meanwhile.</summary>
    private Task Once(string kind, GameViewModel game, Func<Task> work)
    {
        var key = kind + ":" + game.Game.Id;
        if (_lookups.TryGetValue(key, out var running)) return running;
        var task = Run();
        if (!task.IsCompleted) _lookups[key] = task;
        return task;

        async Task Run()
        {
            try { await work(); }
            catch (Exception ex) when (IsNetworkError(ex)) { Log.Info($"{kind} lookup failed ({ex.GetType().Name})"); }
            catch (Exception ex) { Log.Error($"{kind} lookup failed", ex); }
            finally { _lookups.Remove(key); }
        }
    }

    /// <summary>The wide backdrop: found once per game, then decoded.</summary>
    public Task EnsureHeroAsync(GameViewModel game) => Once("Hero", game, async () =>
    {
        var g = game.Game;
        if (!HasFile(g.HeroPath) && !g.HeroIsCustom)
        {
            if (g.HeroPath is not null) { g.HeroPath = null; g.HeroTried = false; }
            if (!g.HeroTried && AutoFetchEnabled)
            {
                var path = await Artwork.FetchHeroAsync(g, CancellationToken.None);
                g.HeroTried = true;
                if (g.HeroIsCustom) ArtworkFiles.TryDelete(path);
                else g.HeroPath = path;
                Save();
                if (path is not null) ArtChanged?.Invoke(game);
            }
        }
        await game.LoadHeroAsync();
    });

    /// <summary>The title logo: a lookup without a SteamGridDB key is tried again once a key is there.</summary>
    public Task EnsureLogoAsync(GameViewModel game) => Once("Logo", game, async () =>
    {
        var g = game.Game;
        var hasKey = !string.IsNullOrEmpty(_settings.SteamGridDbKeyProtected);
        if (!HasFile(g.LogoPath))
        {
            if (g.LogoPath is not null) { g.LogoPath = null; g.LogoTried = false; }
            if ((!g.LogoTried || hasKey && !g.LogoTriedWithKey) && AutoFetchEnabled)
            {
                g.LogoPath = await Artwork.FetchLogoAsync(g, CancellationToken.None);
                g.LogoTried = true;
                g.LogoTriedWithKey = hasKey;
                Save();
                if (g.LogoPath is not null) ArtChanged?.Invoke(game);
            }
        }
        await game.LoadLogoAsync();
    });

    /// <summary>The square tile the grid asked for.</summary>
    private void RequestSquare(GameViewModel game) => _ = Once("Square", game, async () =>
    {
        var g = game.Game;
        if (!HasFile(g.SquarePath))
        {
            if (g.SquarePath is not null) { g.SquarePath = null; g.SquareTried = false; }
            if (g.SquareTried || !AutoFetchEnabled) return;
            g.SquarePath = await Artwork.FetchSquareAsync(g, CancellationToken.None);
            g.SquareTried = true;
            Save();
            if (g.SquarePath is null) return;
        }
        await game.LoadSquareAsync();
    });

    /// <summary>The logo found for another title: drop it, so the next look finds the right one.</summary>
    public void ForgetLogo(GameViewModel game)
    {
        ArtworkFiles.TryDelete(game.Game.LogoPath);
        game.Game.LogoPath = null;
        game.Game.LogoTried = false;
        game.Game.LogoTriedWithKey = false;
        game.UnloadLogo();
    }

    public void ForgetSquare(GameViewModel game)
    {
        ArtworkFiles.TryDelete(game.Game.SquarePath);
        game.Game.SquarePath = null;
        game.Game.SquareTried = false;
        game.UnloadSquare();
    }

    /// <summary>Cards off screen give their decoded covers back.</summary>
    public void ReleaseCoversExcept(IEnumerable<GameViewModel> keep)
    {
        var kept = keep.ToHashSet();
        foreach (var card in _games)
            if (!kept.Contains(card)) card.ReleaseCover();
    }
}
