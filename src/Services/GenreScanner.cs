using System.Net.NetworkInformation;
using System.Windows.Threading;
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.ViewModels;

namespace Melrizo.Services;

/// <summary>
/// Fills in store genres for games that don't have them yet and stamps each decision, so a game
/// that genuinely has none isn't asked again for a month.
/// </summary>
public sealed class GenreScanner
{
    private readonly GameCatalog _catalog;
    private readonly GameDetailsService _details;
    private readonly AppSettings _settings;

    /// <summary>Fired after genres land.</summary>
    public event Action? GenresChanged;

    /// <summary>Schedules a scan a few seconds from now. Cheap to call when there is nothing to do.</summary>
    public void Kick()
    {
        // Only starts an idle timer, so repeated calls within the four seconds neither push the
        // scan back nor queue extra ones.
        if (!_soon.IsEnabled)
            _soon.Start();
    }

    private readonly DispatcherTimer _soon = new() { Interval = TimeSpan.FromSeconds(4) };

    // Until when lookups stay paused after the store refused.
    private DateTime _pausedUntilUtc = DateTime.MinValue;

    private bool _running, _again;

    public GenreScanner(GameCatalog catalog, GameDetailsService details, AppSettings settings)
    {
        _catalog = catalog; _details = details; _settings = settings;

        // Stopping first makes each Kick fire once. The task is discarded because RunAsync catches
        // and logs its own failures.
        _soon.Tick += (_, _) => { _soon.Stop(); _ = RunAsync(); };
        AppActivity.Changed += () => { if (!AppActivity.IsResting) Kick(); };
        NetworkChange.NetworkAvailabilityChanged += (_, e) =>
        {
            if (!e.IsAvailable) return;
            // This event can be raised off the UI thread, but the pause field and the timer belong
            // to the dispatcher. A returning network clears any pause from a refusal.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                _pausedUntilUtc = DateTime.MinValue;
                Kick();
            });
        };
    }

    private async Task RunAsync()
    {
        // A scan requested mid-run sets a flag instead of starting a second loop, and the running
        // loop goes round once more. Everything runs on the dispatcher, so the flags need no
        // locking.
        if (_running) { _again = true; return; }
        if (!_catalog.IsLoaded || DateTime.UtcNow < _pausedUntilUtc) return;
        _running = true;
        try
        {
            do
            {
                _again = false;

                // Installed games first, then whatever was played most recently.
                var pending = _catalog.Shown
                    .Where(Needs)
                    .OrderByDescending(g => g.IsInstalled)
                    .ThenByDescending(g => g.LastPlayedUtc ?? DateTime.MinValue)
                    .ToList();

                var done = 0;
                foreach (var vm in pending)
                {
                    // Dropping the repeat is fine because AppActivity.Changed kicks a new scan
                    // once resting ends.
                    if (AppActivity.IsResting) { _again = false; break; }                  // he's come back
                    if (!_catalog.Shown.Contains(vm)) continue;                            // the library moved under us

                    DetailsLookup result;
                    try
                    {
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                        result = await _details.LookupAsync(vm.Game, cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        result = new DetailsLookup(null, Failed: true, FromCache: false);
                    }

                    // Failed results are not stamped, so Needs keeps the game pending, and
                    // RunAsync returns early for ten minutes.
                    if (result.Failed) { _pausedUntilUtc = DateTime.UtcNow.AddMinutes(10); break; }
                    // With artwork fetching on, an empty result is stamped with no genres below,
                    // so it is retried only after 30 days.
                    if (result.Details is null && !_settings.AutoFetchArtwork) continue;   // nothing useful came back; ask again later

                    // Keep only genres we know how to show.
                    vm.Game.Genres = result.Details?.GenreIds.Where(Genres.IsKnown).ToList() ?? [];
                    vm.Game.GenresCheckedUtc = DateTime.UtcNow;
                    _catalog.Save();

                    // Batches UI refreshes. For example, 19 games raise the event at 8 and 16, and
                    // the final call covers the last 3. When no game is done, no event fires.
                    if (++done % 8 == 0) GenresChanged?.Invoke();
                    // Only real store calls are spaced out; cached answers go straight on.
                    if (!result.FromCache) await Task.Delay(1500);
                }
                if (done % 8 != 0) GenresChanged?.Invoke();
            }
            while (_again);
        }
        catch (Exception e) { Log.Error("Genre lookup stopped", e); }
        finally { _running = false; }
    }

    private static bool Needs(GameViewModel vm)
    {
        // Never asked, and asked but the store had nothing (or refused: Failed is not stamped at all).
        if (vm.Game.GenresCheckedUtc is not { } when) return true;                           // never asked
        // A game stamped with no genres 31 days ago is asked again. A game with any genres is
        // never asked again.
        return (vm.Game.Genres?.Count ?? 0) == 0 && DateTime.UtcNow - when > TimeSpan.FromDays(30);
    }
}
