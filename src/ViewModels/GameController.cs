/*
 * Coordinates what the user does with the game library: launching, switching and closing games,
 * tracking playtime, installs and downloads, save backups, store sign-ins and library syncs,
 * collections, editing manual entries, and artwork. A launch runs Play, then StartGame (an
 * optional save check), then LaunchNow. LaunchNow marks a pending launch, and OnRunningGameChanged
 * clears it once the process monitor reports the game. That same callback starts and stops the
 * per-minute playtime timer and tells save sync when a game starts and stops. Results reach the
 * user through the shell as toasts or dialogs, whose callbacks call back into this class. Boolean
 * busy flags keep scans, syncs, sign-ins and pre-launch save checks from overlapping, and each
 * flag is reset in a finally block.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.Services;
using Melrizo.Services.SaveSync;
using Melrizo.Services.Stores;

namespace Melrizo.ViewModels;

/// <summary>
/// Shows no UI of its own: each view it needs is a view model handed to the shell's ShowDialog, and
/// library changes go through the catalog followed by explicit catalog or settings saves.
/// </summary>
public sealed class GameController
{
    private readonly GameCatalog _catalog;
    private readonly GameLauncher _launcher;
    private readonly IShell _shell;
    private readonly AppSettings _settings;
    private readonly StoreScanService _scanner;
    private readonly RunningGameMonitor _monitor;
    /// <summary>
    /// Persists AppSettings; each settings change made here, such as collections, tokens or install
    /// folders, is written back through its Save.
    /// </summary>
    private readonly SettingsService _store;
    /// <summary>
    /// Card of the game most recently launched. Play treats it as running until the monitor reports
    /// it, when OnRunningGameChanged clears it, or until _pendingUntil passes.
    /// </summary>
    private GameViewModel? _pendingLaunch;
    /// <summary>
    /// Set while an Epic sign-in is in flight, so a second code is ignored; RefreshLibraryAsync
    /// also refuses to start while it is set.
    /// </summary>
    private bool _epicBusy;
    /// <summary>
    /// Created from the settings in the constructor and handed to every details dialog this class
    /// opens.
    /// </summary>
    public Melrizo.Services.GameDetailsService Details { get; }

    /// <summary>
    /// Owned by this controller; the constructor routes its Finished event to a toast.
    /// </summary>
    public Melrizo.Services.Downloads.DownloadManager Downloads { get; } = new();
    /// <summary>
    /// Guards ScanStoresAsync so only one installed-games scan runs at a time.
    /// </summary>
    private bool _scanning;
    /// <summary>
    /// Shared by the Steam, Epic and GOG library syncs: while one runs, any other sync call returns
    /// at once without a toast.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Ticks every minute on the UI dispatcher to book whole played minutes; started when a game is
    /// reported running and stopped when none is.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _playtimeTimer;

    /// <summary>The id of the running library entry, which may be a copy rather than its card.</summary>
    private string? _runningEntryId;
    /// <summary>
    /// Start of the stretch of play not yet booked; CommitPlaytime advances it by the minutes it
    /// books, and each change of running game resets it.
    /// </summary>
    private DateTime _runningSinceUtc = DateTime.UtcNow;
    /// <summary>
    /// True while a pre-launch save check is awaited; any StartGame call made meanwhile returns
    /// without launching.
    /// </summary>
    private bool _checkingSaves;
    /// <summary>
    /// Set while a GOG sign-in is in flight, so a second code arriving meanwhile is ignored.
    /// </summary>
    private bool _gogBusy;
    /// <summary>
    /// Last GOG session obtained during this run, reused until its ExpiresUtc passes and cleared on
    /// unlink.
    /// </summary>
    private GogSession? _gogSession;

    public GameController(GameCatalog catalog, GameLauncher launcher, FileDialogService files,
        IShell shell, AppSettings settings, StoreScanService scanner, RunningGameMonitor monitor,
        SettingsService store)
    {
        _monitor = monitor;
        _store = store;
        Details = new GameDetailsService(settings);
        _catalog = catalog;
        _launcher = launcher;
        Files = files;
        _shell = shell;
        _settings = settings;
        _scanner = scanner;
        // A new DispatcherTimer starts out stopped; OnRunningGameChanged starts it when a game is
        // reported running.
        _playtimeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // A tick books whole minutes only (final: false), leaving the part-minute for the next
        // tick or for the final commit.
        _playtimeTimer.Tick += (_, _) => CommitPlaytime(final: false);
        Downloads.Finished += (_, _, message) => _shell.ShowToast(message);
    }

    /// <summary>
    /// Adds the play since _runningSinceUtc to the running card's PlayMinutes and saves the
    /// catalog. A tick floors and carries the remainder: with a start of 10:00:00, a tick at
    /// 10:01:02 books 1 minute and moves the start to 10:01:00. A final commit rounds and restarts
    /// from now: 40 seconds later it books 1 minute, while 20 seconds later it books nothing.
    /// </summary>
    public void CommitPlaytime(bool final)
    {
        var game = RunningGame;
        if (game is null) return;
        var now = DateTime.UtcNow;
        var elapsed = now - _runningSinceUtc;
        // A wall-clock jump (sleep, time change) would otherwise book hours.
        if (elapsed < TimeSpan.Zero || elapsed > TimeSpan.FromMinutes(5))
        {
            // Restarting from now drops the suspect stretch instead of booking it; five minutes
            // leaves room for the normal one-minute gap between ticks.
            _runningSinceUtc = now;
            return;
        }
        var minutes = final ? (int)Math.Round(elapsed.TotalMinutes, MidpointRounding.AwayFromZero)
                            : (int)elapsed.TotalMinutes;
        // When nothing is booked the start stays where it is, so the part-minute keeps adding up.
        if (minutes <= 0) return;
        game.Game.PlayMinutes += minutes;
        _runningSinceUtc = final ? now
            : _runningSinceUtc + TimeSpan.FromMinutes(minutes);
        // The catalog is saved on every booking rather than batched.
        game.NotifyPlaytime();
        _catalog.Save();
    }

    /// <summary>
    /// True only during the 15-second window LaunchNow opens; once the window has passed it reads
    /// false even if _pendingLaunch is still set.
    /// </summary>
    public bool IsLaunchPending => _pendingLaunch is not null && DateTime.UtcNow < _pendingUntil;

    public FileDialogService Files { get; }
    public string? SteamFolder => _settings.SteamPath;

    /// <summary>
    /// The library card the monitor last reported running, which may differ from the launched copy;
    /// null when nothing runs.
    /// </summary>
    public GameViewModel? RunningGame { get; private set; }

    /// <summary>The id used to talk to the running game's process tree; for a copy, the entry it belongs to.</summary>
    private string ProcessIdOf(GameViewModel game)
        => game != RunningGame || _runningEntryId is null ? game.Game.Id : _runningEntryId;
    /// <summary>
    /// Deadline of the grace period for _pendingLaunch; MinValue means no launch is pending.
    /// </summary>
    private DateTime _pendingUntil = DateTime.MinValue;
    /// <summary>
    /// Raised synchronously at the end of OnRunningGameChanged, on whatever thread called it.
    /// </summary>
    public event EventHandler? RunningGameChanged;

    /// <summary>Called after the monitor samples the running processes (any thread, typically a timer tick).</summary>
    public void OnRunningGameChanged(string? gameId)
    {
        // An id that matches no catalog entry is treated the same as no game running.
        var entry = gameId is null ? null : _catalog.Games.FirstOrDefault(g => g.Game.Id == gameId);
        var card = entry is null ? null : _catalog.CardOf(entry);
        // The entry id is stored even when the card stays the same, so a switch between copies
        // that share one card still retargets ProcessIdOf.
        _runningEntryId = entry?.Game.Id;
        if (card == RunningGame) return;
        // Playtime is committed before RunningGame changes, because CommitPlaytime books to
        // whatever RunningGame holds at the time it runs.
        if (RunningGame is not null) { CommitPlaytime(final: true); RunningGame.IsRunning = false; }
        if (RunningGame is not null) SaveSync?.GameStopped();
        RunningGame = card;
        // The new stretch starts now, whether a game replaced the old one or nothing runs.
        _runningSinceUtc = DateTime.UtcNow;
        // Save sync gets the actual running entry, which for a copy is not the card's own game.
        if (card is not null && entry is not null) SaveSync?.GameStarted(entry.Game);
        if (card is not null)
        {
            card.IsRunning = true;
            // The pending launch is settled once the card it recorded is reported running.
            if (ReferenceEquals(_pendingLaunch, card)) _pendingLaunch = null;
            _playtimeTimer.Start();
        }
        else _playtimeTimer.Stop();
        RunningGameChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Does nothing while the launch overlay is up. The hero image load is started without being
    /// awaited, so the dialog opens at once.
    /// </summary>
    public void ShowDetails(GameViewModel game)
    {
        if (_shell.IsLaunching) return;
        _catalog.EnsureHeroAsync(game);
        _shell.ShowDialog(new GameDetailsViewModel(game, this, Details));
    }

    /// <summary>
    /// The default action for a card: the details dialog when the ShowGameDetails setting is on,
    /// otherwise a direct Play.
    /// </summary>
    public void Open(GameViewModel game)
    {
        if (game is null || _shell.IsLaunching) return;
        if (_settings.ShowGameDetails)
        {
            _catalog.EnsureHeroAsync(game);
            _shell.ShowDialog(new GameDetailsViewModel(game, this, Details));
        }
        else Play(game);
    }

    /// <summary>
    /// Works out what pressing play means: install when the game is not installed, return to or
    /// report the game when it already runs, offer a switch when another game runs, or otherwise
    /// start it.
    /// </summary>
    public void Play(GameViewModel game)
    {
        if (game is null || _shell.IsLaunching) return;
        if (!game.IsInstalled)
        {
            AskInstall(game);
            return;
        }

        // A game just launched counts as running until the monitor sees it or the grace period ends.
        var runningNow = RunningGame ?? (DateTime.UtcNow < _pendingUntil ? _pendingLaunch : null);

        // Another game, running or still pending, leads to SwitchGameViewModel instead of a second
        // launch.
        if (runningNow is not null)
        {
            // Cards are compared, so any copy of the running game counts as the same game;
            // TryActivate gets the id of the copy that actually runs.
            if (ReferenceEquals(runningNow, _catalog.CardOf(game)))
                _shell.ShowToast(_monitor.TryActivate(ProcessIdOf(game))
                    ? Melrizo.Services.Loc.F("Back to {0}.", game.Title)
                    : Melrizo.Services.Loc.F("{0} is already running.", game.Title));
            else
                _shell.ShowDialog(new SwitchGameViewModel(runningNow, game, this, _shell.Glyphs));
            return;
        }
        StartGame(game);
    }

    /// <summary>
    /// Optional: when it is null or not running, launches skip the save check and HasSaveBackups
    /// reports false.
    /// </summary>
    public Melrizo.Services.SaveSync.SaveSyncService? SaveSync { get; set; }

    /// <summary>Starts the game, after checking the save copies when syncing is on: nothing shows when
    /// there is nothing to ask, so most launches are unchanged.</summary>
    private async void StartGame(GameViewModel game)
    {
        // Read once into a local, so the whole check uses one service even if the property is
        // reassigned during the await.
        var sync = SaveSync;
        if (sync is not { IsRunning: true })
        {
            LaunchNow(game);
            return;
        }
        // A repeat press during the check is dropped rather than queued, so several quick presses
        // lead to one launch.
        if (_checkingSaves) return;
        _checkingSaves = true;
        SaveOffer? offer = null;
        try
        {
            // The service gets 1.5 seconds to produce an offer; a null offer means there is
            // nothing to ask.
            offer = await sync.OfferBeforeLaunchAsync(game.Game, TimeSpan.FromMilliseconds(1500));
        }
        catch (Exception ex)
        {
            // A failed check must never stop the game from starting.
            Log.Error("Save sync check before launch failed", ex);
        }
        finally
        {
            _checkingSaves = false;
        }
        if (offer is null)
        {
            LaunchNow(game);
            return;
        }
        // The dialog gets LaunchNow as its continuation callback; the game starts only through
        // that callback, not from here.
        InputService.Pulse();
        _shell.ShowDialog(new SaveOfferViewModel(game, offer, sync, _shell.Glyphs,
            () => LaunchNow(game)));
    }

    /// <summary>Whether the game has copies to go back to, for the details page.</summary>
    public bool HasSaveBackups(GameViewModel game)
        => SaveSync is not null && SaveSync.BackupsOf(game.Game).Count > 0;

    /// <summary>Lists the game's backups in a dialog; the chosen one is restored after a confirmation.</summary>
    public void ShowSaveBackups(GameViewModel game)
    {
        var sync = SaveSync;
        if (sync is null) return;
        var backups = sync.BackupsOf(game.Game);
        // With no backups nothing opens, so callers do not have to check HasSaveBackups first.
        if (backups.Count == 0) return;
        var dialog = new ChoiceDialogViewModel(
            Melrizo.Services.Loc.F("Restore a save of {0}", game.Title),
            Melrizo.Services.Loc.T("These are copies Melrizo kept before a save was replaced. The save you have now is kept as a backup too."));
        // Each row shows the backup's age text and reason, and opens a confirmation for that one
        // backup.
        foreach (var backup in backups)
        {
            var chosen = backup;
            dialog.Add($"{SaveSyncText.When(chosen.CreatedUtc)}  ·  {chosen.Reason}",
                () => ConfirmRestore(game, chosen), false, null, "\uE777");
        }
        _shell.ShowDialog(dialog);
    }

    /// <summary>
    /// The confirm action discards the restore task; RestoreAsync reports its own failures as
    /// toasts.
    /// </summary>
    private void ConfirmRestore(GameViewModel game, SaveBackup backup)
    {
        _shell.ShowDialog(new ConfirmViewModel(
            Melrizo.Services.Loc.T("Restore this save?"),
            Melrizo.Services.Loc.F("{0} will use the save from {1}. The save it has now is kept as a backup.",
                game.Title, SaveSyncText.When(backup.CreatedUtc)),
            Melrizo.Services.Loc.T("Restore"), Melrizo.Services.Loc.T("Cancel"),
            () => _ = RestoreAsync(game, backup),
            destructive: false));
    }

    private async Task RestoreAsync(GameViewModel game, SaveBackup backup)
    {
        var sync = SaveSync;
        if (sync is null) return;
        // Checked here, after the confirmation, because the game may have been started while the
        // dialog was open.
        if (game.IsRunning)
        {
            _shell.ShowToast(Melrizo.Services.Loc.F("Close {0} before its save is replaced.", game.Title));
            return;
        }
        try
        {
            await sync.RestoreAsync(game.Game, backup);
            _shell.ShowToast(Melrizo.Services.Loc.F("The save of {0} was restored.", game.Title));
        }
        catch (SaveSyncException ex)
        {
            // The message of a SaveSyncException is shown as it is; any other failure is logged
            // and replaced by a generic line.
            _shell.ShowToast(ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error("Restoring a save failed", ex);
            _shell.ShowToast(Melrizo.Services.Loc.T("The save couldn’t be restored. See the log for details."));
        }
    }

    /// <summary>
    /// Calls the launcher once and handles three outcomes: cancelled gives a toast, failed gives a
    /// dialog with a recovery action, and started opens the pending-launch window and the progress
    /// overlay.
    /// </summary>
    private void LaunchNow(GameViewModel game)
    {
        var result = _launcher.Launch(game.Game);
        if (result.Cancelled)
        {
            _shell.ShowToast(Melrizo.Services.Loc.F("{0} wasn’t started.", game.Title));
            return;
        }
        // The main button of the failure dialog edits a manual entry, whose path the person set,
        // and rescans the stores for a game from any other source.
        if (!result.Success)
        {
            InputService.Pulse(strong: true);
            _shell.ShowDialog(new ConfirmViewModel(
                Melrizo.Services.Loc.T("Couldn’t start the game"),
                result.Error ?? Melrizo.Services.Loc.T("Unknown error."),
                game.Game.Source == GameSource.Manual ? Melrizo.Services.Loc.T("Edit game") : Melrizo.Services.Loc.T("Rescan games"),
                Melrizo.Services.Loc.T("Close"),
                () =>
                {
                    if (game.Game.Source == GameSource.Manual) ShowEdit(game);
                    else _ = ScanStoresAsync(userInitiated: true);
                },
                destructive: false));
            return;
        }

        InputService.Pulse(InputService.Haptic.Launch);
        // MarkPlayed runs only after a successful start, not after a cancelled or failed one.
        game.MarkPlayed();
        var card = _catalog.CardOf(game);
        // OnRunningGameChanged compares against the card, not the launched copy, so the pending
        // marker stores the card.
        _pendingLaunch = card;
        // For 15 seconds Play treats this card as running before the monitor confirms it, so a
        // second press meanwhile does not start it again.
        _pendingUntil = DateTime.UtcNow.AddSeconds(15);
        // The monitor is given the launched entry's id and asked for a fast scan, so the running
        // state can be reported sooner.
        _monitor.PreferGame(game.Game.Id);
        _monitor.RequestFastScan();
        // The Vault theme shows the launched copy itself; the others show its card.
        _ = ShowLaunchProgressAsync(card,
            Services.UiThemes.Current == "Vault" ? game : card);
    }

    /// <summary>
    /// Keeps the launch overlay up for at least 1.8 seconds and at most about 12, checking every
    /// 250 ms. It ends early once the monitor reports the card running after that minimum, or as
    /// soon as the overlay shows something else.
    /// </summary>
    private async Task ShowLaunchProgressAsync(GameViewModel card, GameViewModel game)
    {
        _shell.ShowLaunching(game);
        var started = DateTime.UtcNow;
        while (ReferenceEquals(_shell.LaunchingGame, game) && DateTime.UtcNow - started < TimeSpan.FromSeconds(12))
        {
            await Task.Delay(250);
            if (DateTime.UtcNow - started > TimeSpan.FromMilliseconds(1800) && ReferenceEquals(RunningGame, card))
                break;
        }
        // Hidden only if the overlay still shows this game, so the overlay of a later launch is
        // left alone.
        if (ReferenceEquals(_shell.LaunchingGame, game)) _shell.HideLaunching();
    }

    /// <summary>
    /// async void entry point for switching games; any exception ends as a logged error and a toast
    /// instead of being rethrown on the dispatcher.
    /// </summary>
    public async void CloseAndPlay(GameViewModel current, GameViewModel next)
    {
        try { await CloseAndPlayAsync(current, next); }
        catch (Exception ex)
        {
            Log.Error("Switching games failed", ex);
            _shell.ShowToast(Melrizo.Services.Loc.T("Couldn’t switch games. See the log for details."));
        }
    }

    private async Task CloseAndPlayAsync(GameViewModel current, GameViewModel next)
    {
        _shell.ShowToast(Melrizo.Services.Loc.F("Closing {0}…", current.Title));
        // After a clean close the running state is cleared at once instead of waiting for the next
        // monitor sample, which also books the old game's playtime before the next game starts.
        if (await TryCloseAsync(current))
        {
            OnRunningGameChanged(null);
            StartGame(next);
            return;
        }

        // A game that ignores the close request is not force closed automatically; a
        // destructive-style confirmation offers it.
        _shell.ShowDialog(new ConfirmViewModel(
            Melrizo.Services.Loc.F("{0} didn’t close", current.Title),
            Melrizo.Services.Loc.T("The game didn’t respond to the request to close. You can force it to close, but any unsaved progress will be lost."),
            Melrizo.Services.Loc.T("Force close and play"),
            Melrizo.Services.Loc.T("Keep it open"),
            () => ForceCloseAndPlay(current, next),
            destructive: true));
    }

    private async void ForceCloseAndPlay(GameViewModel current, GameViewModel next)
    {
        try
        {
            // The tracked id is read before anything clears the running state, while RunningGame
            // still points at this game.
            var id = ProcessIdOf(current);
            _monitor.ForceClose(id);
            // Waits up to 6 seconds; if the process is still there, the next game is not started
            // and only a toast explains why.
            if (await _monitor.WaitUntilClosedAsync(id, TimeSpan.FromSeconds(6)))
            {
                OnRunningGameChanged(null);
                StartGame(next);
                return;
            }
            _shell.ShowToast(Melrizo.Services.Loc.F("{0} is still running. Windows may need a moment, or the game needs to be closed from Task Manager.", current.Title));
        }
        catch (Exception ex)
        {
            Log.Error("Force close and play failed", ex);
            _shell.ShowToast(Melrizo.Services.Loc.T("Couldn’t close the game. See the log for details."));
        }
    }


    /// <summary>
    /// async void entry point for closing a game; any failure is logged and shown as a toast.
    /// </summary>
    public async void CloseGame(GameViewModel game)
    {
        try { await CloseGameAsync(game); }
        catch (Exception ex)
        {
            Log.Error("Closing a game failed", ex);
            _shell.ShowToast(Melrizo.Services.Loc.T("Couldn’t close the game. See the log for details."));
        }
    }

    private async Task CloseGameAsync(GameViewModel game)
    {
        _shell.ShowToast(Melrizo.Services.Loc.F("Closing {0}…", game.Title));
        // A clean close clears the running state at once, committing the final playtime, before
        // the toast confirms it.
        if (await TryCloseAsync(game))
        {
            OnRunningGameChanged(null);
            _shell.ShowToast(Melrizo.Services.Loc.F("{0} was closed.", game.Title));
            return;
        }

        _shell.ShowDialog(new ConfirmViewModel(
            Melrizo.Services.Loc.F("{0} didn’t close", game.Title),
            Melrizo.Services.Loc.T("The game didn’t respond to the request to close. You can force it to close, but any unsaved progress will be lost."),
            Melrizo.Services.Loc.T("Force close"),
            Melrizo.Services.Loc.T("Keep it open"),
            () => ForceCloseAsync(game),
            destructive: true));
    }

    /// <summary>
    /// Catches every failure itself and reports it as a toast, so the confirmation callback never
    /// sees an exception.
    /// </summary>
    private async Task ForceCloseAsync(GameViewModel game)
    {
        try
        {
            // Use the tracked process, not the pattern, so only one copy is closed.
            var id = ProcessIdOf(game);
            _monitor.ForceClose(id);

            // Waits up to 6 seconds for the tracked process to go away before it reports the game
            // closed.
            if (await _monitor.WaitUntilClosedAsync(id, TimeSpan.FromSeconds(6)))
            {
                OnRunningGameChanged(null);
                _shell.ShowToast(Melrizo.Services.Loc.F("{0} was closed.", game.Title));
                return;
            }

            _shell.ShowToast(Melrizo.Services.Loc.F("{0} is still running. Windows may need a moment, or the game needs to be closed from Task Manager.", game.Title));
        }
        catch (Exception ex)
        {
            Log.Error("Force close failed", ex);
            _shell.ShowToast(Melrizo.Services.Loc.T("Couldn’t close the game. See the log for details."));
        }
    }

    /// <summary>
    /// Asks the monitor to close the tracked process gracefully within 12 seconds; an exception
    /// counts as not closed, so the callers move on to the force-close offer.
    /// </summary>
    private async Task<bool> TryCloseAsync(GameViewModel game)
    {
        try
        {
            return await _monitor.CloseGracefullyAsync(ProcessIdOf(game), TimeSpan.FromSeconds(12));
        }
        catch (Exception ex)
        {
            Log.Error("Closing a game failed", ex);
            return false;
        }
    }

    /// <summary>A game on a store Melrizo can drive is downloaded in the background;
    /// anything else opens the store.</summary>
    public void AskInstall(GameViewModel game)
    {
        // An active download comes first: pressing play again offers to cancel it, and only the
        // dialog's cancel button stops it.
        if (Downloads.IsDownloading(game))
        {
            // Confirm before ending the download, so a misclick cannot stop a big transfer half way.
            _shell.ShowDialog(new ConfirmViewModel(
                Melrizo.Services.Loc.F("Downloading {0}", game.Title),
                Melrizo.Services.Loc.F("{0} downloaded. Its cover turns to color as the download goes.", game.DownloadPercentText),
                Melrizo.Services.Loc.T("Keep downloading"),
                Melrizo.Services.Loc.T("Cancel download"),
                () => { },
                destructive: false)
            { OnCancel = () => Downloads.Cancel(game) });
            return;
        }
        if (!game.CanInstall)
        {
            _shell.ShowToast(Melrizo.Services.Loc.F("{0} isn’t installed. Install it from its store, then scan for games.", game.Title));
            return;
        }
        // A Steam game with a located client and a GOG game with a linked account download inside
        // the app; an unlinked GOG game stops with a hint; anything else falls through to opening
        // its store.
        switch (game.Game.Source)
        {
            // The client is looked up here, so a Steam game whose client is not found falls
            // through to the store dialog below.
            case GameSource.Steam when SteamLocator.FindSteamPath(_settings.SteamPath) is not null:
                _shell.ShowDialog(new ConfirmViewModel(
                    Melrizo.Services.Loc.F("Download {0}?", game.Title),
                    Melrizo.Services.Loc.T("Steam downloads it in the background, hidden in the tray: it restarts for a moment to start. You can keep using Melrizo; the cover turns to color as it downloads."),
                    Melrizo.Services.Loc.T("Download"), Melrizo.Services.Loc.T("Cancel"),
                    () => DownloadSteam(game), destructive: false));
                return;
            case GameSource.Gog when IsGogLinked:
                // The root comes from the DownloadFolder setting; the message names its GOG
                // subfolder as the target.
                var gogRoot = Melrizo.Services.Downloads.DownloadManager.DefaultRoot(_settings.DownloadFolder);
                _shell.ShowDialog(new ConfirmViewModel(
                    Melrizo.Services.Loc.F("Download {0}?", game.Title),
                    Melrizo.Services.Loc.F(
                        "Melrizo downloads it straight from GOG into {0}. You can keep using Melrizo meanwhile; the cover turns to color as it downloads.",
                        Path.Combine(gogRoot, "GOG")),
                    Melrizo.Services.Loc.T("Download"), Melrizo.Services.Loc.T("Cancel"),
                    () => DownloadGog(game, gogRoot), destructive: false));
                return;
            case GameSource.Gog:
                // No link yet, so we cannot ask GOG where the files are.
                _shell.ShowToast(Melrizo.Services.Loc.T("Link your GOG account first."));
                return;
        }
        // Only Epic gets its own store name; every other source that reaches here is described as
        // Steam, which matches Install sending any non-Epic game to Steam.
        var store = game.Game.Source == GameSource.Epic ? Melrizo.Services.Loc.T("The Epic Games Launcher") : "Steam";
        _shell.ShowDialog(new ConfirmViewModel(
            Melrizo.Services.Loc.F("Install {0}?", game.Title),
            Melrizo.Services.Loc.F("{0} will open and ask you to confirm the install location. The download happens there. Come back and Melrizo will pick it up.", store),
            game.InstallText,
            Melrizo.Services.Loc.T("Cancel"),
            () => Install(game),
            destructive: false));
    }

    /// <summary>
    /// The token getter is passed as a delegate, so every token request goes through
    /// GogSessionAsync and can refresh an expired session. When the download finishes, the folder
    /// is stored in settings under the game's GOG id and a quiet scan picks the game up.
    /// </summary>
    private void DownloadGog(GameViewModel game, string root) =>
        Downloads.StartGog(game, root, GogAccessTokenAsync, folder =>
        {
            _settings.GogInstalls[game.Game.SourceId!] = folder;
            _store.Save(_settings);
            _ = ScanStoresAsync(userInitiated: false);
        });

    /// <summary>Steam takes over the download; the client may restart for a moment (Steam limitation).</summary>
    private void DownloadSteam(GameViewModel game)
    {
        var running = RunningGame;
        if (running is not null && running.Game.Source == GameSource.Steam)
        {
            _shell.ShowToast(Melrizo.Services.Loc.F("Close {0} first: Steam restarts for a moment to start the download.", running.Title));
            return;
        }
        var steam = SteamLocator.FindSteamPath(_settings.SteamPath);
        // The client is looked up again, because it may have changed since the dialog; without it
        // the store install flow is used.
        if (steam is null) { Install(game); return; }
        // StartSteam gets two callbacks: a quiet rescan and the store install.
        Downloads.StartSteam(game, steam,
            () => _ = ScanStoresAsync(userInitiated: false),
            () => Install(game));
    }

    /// <summary>
    /// Epic games go to the Epic launcher and games from every other source to Steam; the toast
    /// reports success or the launcher's error.
    /// </summary>
    public void Install(GameViewModel game)
    {
        var epic = game.Game.Source == GameSource.Epic;
        var result = epic ? _launcher.InstallEpicGame(game.Game) : _launcher.InstallSteamGame(game.Game);
        _shell.ShowToast(result.Success
            ? (epic ? Melrizo.Services.Loc.T("Opening Epic Games to install…") : Melrizo.Services.Loc.T("Opening Steam to install…"))
            : result.Error ?? Melrizo.Services.Loc.T("Couldn’t open the store."));
    }

    /// <summary>
    /// Checks run in order: an emulated manual file first, then a running game. Only then is the
    /// explanation for the game's source shown, and the confirmation runs the uninstall and shows
    /// its message as a toast.
    /// </summary>
    public void ConfirmUninstall(GameViewModel game)
    {
        if (game.Game.Source == GameSource.Manual && EmulatedPlatforms.IsEmulated(game.Game))
        {
            // A file played with an emulator has no uninstaller: removing its line is the whole job.
            _shell.ShowToast(Melrizo.Services.Loc.T("This game is a file played with an emulator. Delete its file yourself if you no longer want it, and remove it from Melrizo."));
            return;
        }
        if (game.IsRunning)
        {
            _shell.ShowToast(Melrizo.Services.Loc.F("Close {0} before uninstalling it.", game.Title));
            return;
        }
        var detail = game.Game.Source switch
        {
            GameSource.Steam => Melrizo.Services.Loc.T("Steam will open and ask you to confirm. The game’s files are deleted from this PC."),
            GameSource.Epic => Melrizo.Services.Loc.T("Epic Games will open. Find the game there and choose Uninstall."),
            GameSource.Xbox => Melrizo.Services.Loc.T("Windows Settings will open. Find the game there and choose Uninstall."),
            _ => Melrizo.Services.Loc.T("The game’s own uninstaller will start. The game’s files are deleted from this PC.")
        };
        _shell.ShowDialog(new ConfirmViewModel(
            Melrizo.Services.Loc.F("Uninstall {0}?", game.Title),
            detail, Melrizo.Services.Loc.T("Uninstall"), Melrizo.Services.Loc.T("Cancel"),
            () => _shell.ShowToast(GameUninstaller.Uninstall(game.Game).Message),
            destructive: true));
    }

    /// <summary>
    /// Set from outside; ShowAccounts does nothing while it is null.
    /// </summary>
    public Func<DialogViewModel>? AccountsDialogFactory { get; set; }

    public void ShowExitConfirm(Action exit) => _shell.ShowDialog(new ConfirmViewModel(
        Melrizo.Services.Loc.T("Close Melrizo?"),
        Melrizo.Services.Loc.T("Melrizo Launcher will close. Games that are running keep running."),
        Melrizo.Services.Loc.T("Close Melrizo"), Melrizo.Services.Loc.T("Stay"),
        exit, destructive: true));

    /// <summary>
    /// Set from outside; ShowSetup does nothing while it is null.
    /// </summary>
    public Func<DialogViewModel>? SetupDialogFactory { get; set; }

    public void ShowSetup()
    {
        if (SetupDialogFactory is not null) _shell.ShowDialog(SetupDialogFactory());
    }

    public void ShowAccounts()
    {
        if (AccountsDialogFactory is not null) _shell.ShowDialog(AccountsDialogFactory());
    }

    /// <summary>
    /// Wrapped in a lambda for the power menu, so a null value makes the exit entry do nothing.
    /// </summary>
    public Action? ExitMelrizo { get; set; }

    /// <summary>Sends Melrizo to the system tray; null when there is no tray.</summary>
    public Action? MinimizeToTray { get; set; }

    /// <summary>Whether Minimize can still put the window away from under a running game.</summary>
    public Func<bool>? CanMinimizeToTray { get; set; }

    /// <summary>
    /// The minimize action is passed only when CanMinimizeToTray is set and returns true; otherwise
    /// the menu gets null.
    /// </summary>
    public void ShowPowerMenu() => _shell.ShowDialog(
        new PowerMenuViewModel(this, () => ExitMelrizo?.Invoke(),
            (CanMinimizeToTray?.Invoke() ?? false) ? MinimizeToTray : null));

    /// <summary>
    /// Writes everything out before the PC sleeps or powers off: books the running game's
    /// part-minute, then flushes the catalog and saves the settings.
    /// </summary>
    private void SaveNow()
    {
        CommitPlaytime(final: true);
        _catalog.FlushNow();
        _store.Save(_settings);
    }

    public void Sleep()
    {
        SaveNow();
        if (!PowerActions.Sleep()) _shell.ShowToast(Melrizo.Services.Loc.T("Windows didn’t allow sleep right now."));
    }

    /// <summary>A confirmation is always shown; if a game is running, that is called out explicitly,
    /// because restarting or shutting down is when its unsaved progress is easiest to lose.</summary>
    public void ConfirmRestartOrShutdown(bool restart)
    {
        // The extra sentence begins with a space so that it joins the base message.
        var running = RunningGame is null
            ? ""
            : " " + Melrizo.Services.Loc.F("{0} is still running and will be closed; unsaved progress will be lost.", RunningGame.Title);
        _shell.ShowDialog(new ConfirmViewModel(
            restart ? Melrizo.Services.Loc.T("Restart the PC?") : Melrizo.Services.Loc.T("Shut down the PC?"),
            Melrizo.Services.Loc.T("Windows will close every program.") + running,
            restart ? Melrizo.Services.Loc.T("Restart") : Melrizo.Services.Loc.T("Shut down"), Melrizo.Services.Loc.T("Cancel"),
            () =>
            {
                // Data is saved only after the person confirms; if Windows refuses the request,
                // the app keeps running with everything already written.
                SaveNow();
                if (!(restart ? PowerActions.Restart() : PowerActions.ShutDown()))
                    _shell.ShowToast(Melrizo.Services.Loc.T("Windows didn’t accept the request. See the log for details."));
            },
            destructive: true));
    }
    /// <summary>
    /// The stats dialog covers the games the catalog currently shows.
    /// </summary>
    public void ShowStats() => _shell.ShowDialog(new StatsViewModel(_catalog.Shown));
    public void ShowMedia(GameViewModel game, IReadOnlyList<MediaItem> items, int index) =>
        _shell.ShowDialog(new MediaViewerViewModel(game, items, index,
            _settings.AutoFetchArtwork));

    /// <summary>
    /// Returns the settings list itself, so changes made by the collection methods below show up
    /// here directly.
    /// </summary>
    public IReadOnlyList<string> CollectionNames => _settings.Collections;

    public void ShowCollections(GameViewModel game) =>
        _shell.ShowDialog(new CollectionsViewModel(game, this));

    /// <summary>Adds a collection by that name, unless one already exists.</summary>
    public void CreateCollection(string name)
    {
        // Names match without regard to case: when "RPG" is already stored, creating "rpg" does
        // nothing.
        var existing = _settings.Collections;
        if (existing.Contains(name, StringComparer.OrdinalIgnoreCase)) return;
        existing.Add(name);
        _store.Save(_settings);
        CollectionsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Adds the name to the game or removes it, matching without regard to case. When the game is
    /// already in the wanted state, nothing is saved or announced. The collection list in settings
    /// is left unchanged here.
    /// </summary>
    public void SetInCollection(GameViewModel game, string name, bool inIt)
    {
        var list = game.Game.Collections;
        var index = list.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        if (inIt && index < 0) list.Add(name);
        else if (!inIt && index >= 0) list.RemoveAt(index);
        else return;
        _catalog.Save();
        _catalog.NotifyChanged();
    }

    /// <summary>Collections nobody is in any more are deleted rather than kept as empty labels.</summary>
    public void DropEmptyCollections()
    {
        // The set holds every collection name still used by any catalog game, compared without
        // regard to case.
        var used = new HashSet<string>(
            _catalog.Games.SelectMany(g => g.Game.Collections), StringComparer.OrdinalIgnoreCase);
        // Settings are saved and listeners told only when at least one name was removed.
        if (_settings.Collections.RemoveAll(n => !used.Contains(n)) == 0) return;
        _store.Save(_settings);
        CollectionsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Fires when a collection is created or dropped, so lists open on the page refresh.</summary>
    public event EventHandler? CollectionsChanged;

    /// <summary>
    /// Success needs no feedback; only a failure shows a toast.
    /// </summary>
    public void OpenWebPage(string url)
    {
        var result = _launcher.OpenWebPage(url);
        if (!result.Success) _shell.ShowToast(result.Error ?? Melrizo.Services.Loc.T("Couldn’t open the browser."));
    }

    /// <summary>
    /// Linked means a protected refresh token is stored; this does not check that the token still
    /// works.
    /// </summary>
    public bool IsEpicLinked => !string.IsNullOrEmpty(_settings.EpicRefreshTokenProtected);
    public string? EpicAccountName => _settings.EpicAccountName;

    public event EventHandler? AccountsChanged;

    public async Task LinkEpicAsync(string pasted)
    {
        // The code is checked before the busy flag, so a bad paste always gets the hint, even
        // while a sign-in runs.
        var code = EpicAccount.ExtractCode(pasted);
        if (code is null)
        {
            _shell.ShowToast(Melrizo.Services.Loc.T("Paste the authorizationCode from Epic’s page (32 letters and numbers), or the whole text."));
            return;
        }
        if (_epicBusy) return;
        _epicBusy = true;
        try
        {
            _shell.ShowToast(Melrizo.Services.Loc.T("Signing in to Epic…"));
            // One 30-second limit covers the whole sign-in exchange.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            SaveEpicSession(await EpicAccount.SignInAsync(code, cts.Token));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Only the exception type name is logged, not its message or the exception itself.
            Log.Error($"Epic sign-in failed ({ex.GetType().Name})", null);
            _shell.ShowToast(Melrizo.Services.Loc.T("Epic didn’t accept that code. Codes expire quickly: open the sign-in page again and paste the new one."));
            // After a failure nothing is saved and the library sync below is skipped.
            return;
        }
        finally { _epicBusy = false; }
        // A successful link is followed by an Epic library sync, which starts after the busy flag
        // is cleared.
        await SyncEpicOwnedAsync();
    }

    /// <summary>Signs in to Epic in an embedded window, where the code is usually picked up by itself.
    /// Returns false when the web control is unavailable, so the pasting flow can run instead.</summary>
    public async Task<bool> SignInEpicAsync()
    {
        // False tells the caller to use the pasting flow; true only means the window ran, whether
        // or not a code came back.
        if (!Melrizo.Views.WebSignInWindow.IsAvailable) return false;
        const string login = "https://www.epicgames.com/id/login?redirectUrl="
            + "https%3A%2F%2Fwww.epicgames.com%2Fid%2Fapi%2Fredirect%3F"
            + "clientId%3DYOUR_EPIC_CLIENT_ID%26responseType%3Dcode";
        // The address callback always yields nothing; the code is read from the page content
        // through ExtractCode. A code found there goes through LinkEpicAsync, the same path as a
        // pasted one.
        var code = Melrizo.Views.WebSignInWindow.Run(
            Melrizo.Services.Loc.T("Sign in to Epic Games"), login,
            _ => null, // final page is plain JSON
            script => EpicAccount.ExtractCode(script));
        if (code is not null) await LinkEpicAsync(code);
        return true;
    }

    public bool IsGogLinked => !string.IsNullOrEmpty(_settings.GogRefreshTokenProtected);
    public string? GogAccountName => _settings.GogAccountName;

    /// <summary>Signs in to GOG in an embedded window and keeps watching it until the login code shows
    /// itself in the address bar, so nothing needs pasting. Falls back to the pasting flow when the
    /// web control is unavailable.</summary>
    public async Task<bool> SignInGogAsync()
    {
        if (!Melrizo.Views.WebSignInWindow.IsAvailable) return false;
        // Here the code is read from the address through GogAccount.CodeFromUrl, and no
        // page-content extractor is given.
        var code = Melrizo.Views.WebSignInWindow.Run(
            Melrizo.Services.Loc.T("Sign in to GOG"), GogAccount.LoginUrl,
            GogAccount.CodeFromUrl, null);
        if (code is not null) await LinkGogAsync(code);
        return true;
    }

    public async Task LinkGogAsync(string pasted)
    {
        // The pasted text is checked before the busy flag, so a bad paste always gets the hint.
        var code = GogAccount.ExtractCode(pasted);
        if (code is null)
        {
            _shell.ShowToast(Melrizo.Services.Loc.T("Paste the address of the page GOG showed after you signed in (it starts with https://embed.gog.com)."));
            return;
        }
        if (_gogBusy) return;
        _gogBusy = true;
        try
        {
            _shell.ShowToast(Melrizo.Services.Loc.T("Signing in to GOG…"));
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // The user name is fetched under the same 30-second limit; if that fails, the link
            // fails too and nothing is saved.
            var session = await GogAccount.SignInAsync(code, cts.Token);
            var name = await GogAccount.GetUserNameAsync(session, cts.Token);
            SaveGogSession(session, name);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log.Error($"GOG sign-in failed ({ex.GetType().Name})", null);
            _shell.ShowToast(Melrizo.Services.Loc.T("GOG didn’t accept the sign-in. Try again."));
            return;
        }
        finally { _gogBusy = false; }
        await SyncGogOwnedAsync();
    }

    /// <summary>
    /// Reads the owned GOG games and merges them into the catalog, under the shared _syncing guard
    /// and one 40-second limit.
    /// </summary>
    public async Task SyncGogOwnedAsync()
    {
        if (_syncing) return;
        _syncing = true;
        try
        {
            _shell.ShowToast(Melrizo.Services.Loc.T("Reading your GOG library…"));
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            // The session is obtained on the UI dispatcher, where GogSessionAsync may save
            // settings and raise AccountsChanged; the inner task is unwrapped so its exceptions
            // reach the catch blocks below.
            var session = await Application.Current.Dispatcher
                .InvokeAsync(() => GogSessionAsync(cts.Token)).Task.Unwrap();
            // GOG ids the library already has are not looked up again.
            var known = _catalog.Games.Where(g => g.Game.Source == GameSource.Gog && g.Game.SourceId is not null)
                .Select(g => g.Game.SourceId).ToHashSet(StringComparer.Ordinal);
            // The known ids go to the request along with the session.
            var items = await GogAccount.GetOwnedGamesAsync(session, known, cts.Token);
            var found = GogStoreDetector.ToDetected(items);
            // The catalog is also changed on the dispatcher; the call returns the number of games
            // added and a game count used for the summary toast.
            var (added, games) = await Application.Current.Dispatcher.InvokeAsync(
                () => _catalog.ApplyStoreLibraryCountingAdded(found));
            // With nothing new, the toast gives the number of games the sync covers instead: the
            // ones it looked up and the ones the library already had.
            _shell.ShowToast(added > 0
                ? Melrizo.Services.Loc.Count(added, "Found {0} new game in your GOG library.", "Found {0} new games in your GOG library.")
                : Melrizo.Services.Loc.Count(GogStoreDetector.GameCount(games + known.Count), "GOG syncing finished. It covers {0} game.", "GOG syncing finished. It covers {0} games."));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Network errors, timeouts and bad JSON end here, including the not-linked error that
            // GogSessionAsync throws.
            Log.Error($"GOG sync failed ({ex.GetType().Name})", null);
            _shell.ShowToast(Melrizo.Services.Loc.T("GOG didn’t let Melrizo read the library just now."));
        }
        catch (Exception ex)
        {
            // Any other failure is treated as a problem recording the games in the catalog.
            Log.Error("Could not record GOG games", ex);
            _shell.ShowToast(Melrizo.Services.Loc.T("Couldn’t add the GOG games. See the log for details."));
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// Clears the stored token, the account name and the cached session, so the next GOG request
    /// finds no link; catalog entries stay.
    /// </summary>
    public void UnlinkGog()
    {
        _settings.GogRefreshTokenProtected = null;
        _settings.GogAccountName = null;
        _gogSession = null;
        _store.Save(_settings);
        AccountsChanged?.Invoke(this, EventArgs.Empty);
        _shell.ShowToast(Melrizo.Services.Loc.T("GOG account unlinked. Games already added stay in your library."));
    }

    /// <summary>The cached session while its access token still lasts; otherwise one refresh
    /// (the login GOG gave us is the only step that needs the person).</summary>
    private async Task<GogSession> GogSessionAsync(CancellationToken ct)
    {
        var cached = _gogSession;
        // A cached session is reused only while its expiry lies in the future.
        if (cached is not null && cached.ExpiresUtc > DateTime.UtcNow) return cached;
        var protectedToken = _settings.GogRefreshTokenProtected;
        // A missing or unreadable stored token is thrown as an HTTP 401 error, so callers handle
        // it like any other rejected request.
        var refreshToken = SecretProtector.TryUnprotect(protectedToken)
            ?? throw new HttpRequestException("Not linked", null, HttpStatusCode.Unauthorized);
        var fresh = await GogAccount.RefreshAsync(refreshToken, ct);
        // Saving without a name keeps the stored account name, because SaveGogSession replaces the
        // name only with a non-blank one.
        SaveGogSession(fresh, null);
        return fresh;
    }

    /// <summary>
    /// Each call gets its own 30-second limit and goes through the dispatcher, as the sync does.
    /// </summary>
    private async Task<string> GogAccessTokenAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        return (await Application.Current.Dispatcher.InvokeAsync(() => GogSessionAsync(cts.Token)).Task.Unwrap())
            .AccessToken;
    }

    private void SaveGogSession(GogSession session, string? name)
    {
        // The session is cached before it is persisted, so it stays usable for this run even if
        // saving the settings fails.
        _gogSession = session;
        try
        {
            // Only the refresh token is written to settings, in protected form; the rest of the
            // session stays in memory.
            _settings.GogRefreshTokenProtected = SecretProtector.Protect(session.RefreshToken);
            if (!string.IsNullOrWhiteSpace(name))
                _settings.GogAccountName = StoreText.CleanTitle(name!);
            _store.Save(_settings);
        }
        catch (Exception ex)
        {
            Log.Error("Could not save the GOG sign-in", ex);
        }
        // Listeners are told of the change whether or not saving succeeded.
        AccountsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Renews the Epic session, saves the new refresh token, reads the owned games, converts them
    /// with EpicStoreDetector and merges them into the catalog on the dispatcher; one 60-second
    /// limit covers the whole run.
    /// </summary>
    public async Task SyncEpicOwnedAsync()
    {
        if (_syncing) return;
        _syncing = true;
        try
        {
            _shell.ShowToast(Melrizo.Services.Loc.T("Reading your Epic library…"));
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // The null-forgiving read assumes an Epic account is linked when this runs.
            var session = await Application.Current.Dispatcher.InvokeAsync(
                () => EpicAccount.RenewAsync(_settings.EpicRefreshTokenProtected!, cts.Token)).Task.Unwrap();
            // Each renewal hands out a new refresh token, and the stored one lapses within hours.
            SaveEpicSession(session);
            // The session renewed above is used for this request.
            var owned = await EpicAccount.GetOwnedGamesAsync(session, cts.Token);
            var found = await EpicStoreDetector.ToDetectedAsync(owned, _settings, cts.Token);
            var (added, games) = await Application.Current.Dispatcher.InvokeAsync(
                () => _catalog.ApplyStoreLibraryCountingAdded(found));
            _shell.ShowToast(added > 0
                ? Melrizo.Services.Loc.Count(added, "Found {0} new game in your Epic library.", "Found {0} new games in your Epic library.")
                : Melrizo.Services.Loc.Count(EpicStoreDetector.GameCount(games), "Epic syncing finished. It covers {0} game.", "Epic syncing finished. It covers {0} games."));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log.Error($"Epic sync failed ({ex.GetType().Name})", null);
            _shell.ShowToast(Melrizo.Services.Loc.T("Epic didn’t let Melrizo read the library just now."));
        }
        catch (Exception ex)
        {
            Log.Error("Could not record Epic games", ex);
            _shell.ShowToast(Melrizo.Services.Loc.T("Couldn’t add the Epic games. See the log for details."));
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// No cached Epic session is kept, so clearing the stored token and name is enough; the next
    /// sync has nothing to renew.
    /// </summary>
    public void UnlinkEpic()
    {
        _settings.EpicRefreshTokenProtected = null;
        _settings.EpicAccountName = null;
        _store.Save(_settings);
        AccountsChanged?.Invoke(this, EventArgs.Empty);
        _shell.ShowToast(Melrizo.Services.Loc.T("Epic account unlinked. Games already added stay in your library."));
    }

    /// <summary>
    /// The display name is cleaned and stored only when it is non-blank, so a renewal without one
    /// keeps the old name.
    /// </summary>
    private void SaveEpicSession(EpicSession session)
    {
        try
        {
            _settings.EpicRefreshTokenProtected = SecretProtector.Protect(session.RefreshToken);
            if (!string.IsNullOrWhiteSpace(session.DisplayName))
                _settings.EpicAccountName = StoreText.CleanTitle(session.DisplayName!);
            _store.Save(_settings);
        }
        catch (Exception ex)
        {
            Log.Error("Could not save the Epic sign-in", ex);
        }
        AccountsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ShowActions(GameViewModel game) => _shell.ShowDialog(new GameActionsViewModel(game, this));

    public void ShowDialog(DialogViewModel dialog) => _shell.ShowDialog(dialog);

    /// <summary>Keep this game as its own library card instead of folding it into the one it duplicates.</summary>
    public void SetKeepSeparate(GameViewModel game, bool separate)
    {
        // The catalog regroups the cards; this method only reports the new state.
        _catalog.SetKeepSeparate(game, separate);
        _shell.ShowToast(separate
            ? Melrizo.Services.Loc.F("{0}: copies are shown separately now.", game.Title)
            : Melrizo.Services.Loc.F("{0} shares one card with its other copies again.", game.Title));
    }

    /// <summary>
    /// A null game opens the form for adding; ShowEdit passes a game to open it for editing.
    /// </summary>
    public void ShowAddGame() => _shell.ShowDialog(new AddEditGameViewModel(this, null));

    public void ShowEdit(GameViewModel game) => _shell.ShowDialog(new AddEditGameViewModel(this, game));

    public void ChooseArtwork(GameViewModel game)
    {
        var dialog = new ArtworkPickerViewModel(game, _catalog,
            message => _shell.ShowToast(message),
            () => ShowEdit(game)); // Cancel goes back to the edit form
        _shell.ShowDialog(dialog);
    }

    /// <summary>
    /// Removal only drops the catalog entry. For scanned sources the message also says that later
    /// scans will not bring it back.
    /// </summary>
    public void ConfirmRemove(GameViewModel game) => _shell.ShowDialog(new ConfirmViewModel(
        Melrizo.Services.Loc.F("Remove “{0}” from Melrizo?", game.Title),
        game.Game.Source == GameSource.Manual
            ? Melrizo.Services.Loc.T("This only removes it from your Melrizo library. The game stays installed and its files are not touched.")
            : Melrizo.Services.Loc.T("This only removes it from your Melrizo library. The game stays installed and its files are not touched. It won’t come back with the scans; Settings → Game libraries has “Show removed games again”."),
        Melrizo.Services.Loc.T("Remove from Melrizo"), Melrizo.Services.Loc.T("Cancel"),
        () => { _catalog.Remove(game); _shell.ShowToast(Melrizo.Services.Loc.F("Removed {0} from Melrizo.", game.Title)); },
        destructive: true));

    /// <summary>
    /// Returns the first problem as a message, or null when the draft can be saved; AddGame and
    /// UpdateGame do not repeat these checks.
    /// </summary>
    public string? ValidateDraft(GameDraft draft, GameViewModel? editing)
    {
        var title = draft.Title.Trim();
        // The length is counted after trimming: 100 characters pass, 101 fail.
        if (title.Length == 0) return Melrizo.Services.Loc.T("Enter a title for the game.");
        if (title.Length > 100) return Melrizo.Services.Loc.T("The title is too long (100 characters maximum).");

        // A scanned game's program is the store's, not the form's; only the title and the art change.
        if (editing is null || editing.Game.Source == GameSource.Manual)
        {
            var exe = Clean(draft.ExecutablePath);
            var error = GameLauncher.Validate(exe);
            if (error is not null) return error;

            var workDir = Clean(draft.WorkingDirectory);
            if (workDir.Length > 0 && (!Path.IsPathRooted(workDir) || !Directory.Exists(workDir)))
                return Melrizo.Services.Loc.T("The working folder doesn’t exist. Leave it empty to use the game’s own folder.");

            // Paths are compared fully qualified and without regard to case, arguments exactly:
            // the same program with other arguments counts as a different entry.
            var fullExe = Path.GetFullPath(exe);
            var args = draft.Arguments.Trim();
            // The entry being edited is excluded, so saving it unchanged does not count as a
            // duplicate.
            if (_catalog.Games.Any(g => g != editing
                    && string.Equals(g.Game.ExecutablePath, fullExe, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(g.Game.Arguments, args, StringComparison.Ordinal)))
                return Melrizo.Services.Loc.T("That game is already in your library.");
        }

        var cover = Clean(draft.CoverSource);
        // Saving again with the custom cover already imported skips the file checks, since that
        // path is the app's own copy.
        var keepingCustom = editing is { Game.CoverIsCustom: true } && string.Equals(editing.Game.CoverPath, cover, StringComparison.OrdinalIgnoreCase);
        if (cover.Length > 0 && !keepingCustom)
        {
            if (!File.Exists(cover)) return Melrizo.Services.Loc.T("The cover image file wasn’t found.");
            if (!ImageExtensions.Contains(Path.GetExtension(cover), StringComparer.OrdinalIgnoreCase))
                return Melrizo.Services.Loc.T("Use a PNG, JPG or BMP image for the cover.");
            // Catch an unreadable file before it is copied into the app's folder.
            if (ImageLoader.Load(cover, 100) is null)
                return Melrizo.Services.Loc.T("That image couldn’t be read. Try a different file.");
        }

        var hero = Clean(draft.HeroSource);
        // Same exception for the wide image: its imported custom path is accepted without checks.
        var keepingHero = editing is { Game.HeroIsCustom: true } &&
                          string.Equals(editing.Game.HeroPath, hero, StringComparison.OrdinalIgnoreCase);
        if (hero.Length > 0 && !keepingHero)
        {
            if (!File.Exists(hero))
                return Melrizo.Services.Loc.T("The wide cover image file wasn’t found.");
            if (!ImageExtensions.Contains(Path.GetExtension(hero), StringComparer.OrdinalIgnoreCase))
                return Melrizo.Services.Loc.T("Use a PNG, JPG or BMP image for the wide cover.");
            if (ImageLoader.Load(hero, 100) is null)
                return Melrizo.Services.Loc.T("That image couldn’t be read. Try a different file.");
        }
        return null;
    }

    public void AddGame(GameDraft draft)
    {
        // Builds a new manual entry from a validated draft; images are copied into the artwork
        // folder, and a failed copy only leaves out that image.
        var game = new Game
        {
            Title = draft.Title.Trim(),
            ExecutablePath = Path.GetFullPath(Clean(draft.ExecutablePath)),
            Arguments = draft.Arguments.Trim(),
            WorkingDirectory = Clean(draft.WorkingDirectory),
            Platform = draft.Platform
        };

        var cover = Clean(draft.CoverSource);
        if (cover.Length > 0)
        {
            // The copy is named after the new game's id, which already exists before the game is
            // added.
            var imported = ImportCover(game.Id, cover);
            if (imported is not null) { game.CoverPath = imported; game.CoverIsCustom = true; }
            else _shell.ShowToast(Melrizo.Services.Loc.T("The cover image couldn’t be copied. The game was added without it."));
        }

        var hero = Clean(draft.HeroSource);
        if (hero.Length > 0)
        {
            var imported = ImportCover(game.Id, hero, "hero");
            if (imported is not null) { game.HeroPath = imported; game.HeroIsCustom = true; }
            else _shell.ShowToast(Melrizo.Services.Loc.T("The wide cover image couldn’t be copied. The game was added without it."));
        }

        // The entry is added even when an image import failed.
        _catalog.Add(game);
        _shell.ShowToast(Melrizo.Services.Loc.F("Added {0}.", game.Title));
    }

    /// <summary>
    /// Applies the edit form to an existing entry, then decides which cached artwork to drop and
    /// which lookups to run again.
    /// </summary>
    public void UpdateGame(GameViewModel vm, GameDraft draft)
    {
        var game = vm.Game;
        // Compared after trimming, so added or removed surrounding spaces do not count as a
        // rename.
        var titleChanged = !string.Equals(game.Title, draft.Title.Trim(), StringComparison.Ordinal);
        var platformChanged = false;
        game.Title = draft.Title.Trim();

        // Program, arguments, folder and platform come from the form only for manual entries;
        // scanned entries keep their store data.
        if (game.Source == GameSource.Manual)
        {
            var newExe = Path.GetFullPath(Clean(draft.ExecutablePath));
            var newArgs = draft.Arguments.Trim();
            var newDir = Clean(draft.WorkingDirectory);
            // Any change to how the game is started clears the stored disc details and the artwork
            // title and platform tied to them.
            if (game.ExecutablePath != newExe || game.Arguments != newArgs || game.WorkingDirectory != newDir)
            {
                game.DolphinDiscPlatform = null; // re-check what is in the disc
                game.DolphinDiscStamp = null;
                game.DolphinArtworkTitle = null;
                game.DolphinArtworkPlatform = null;
            }

            game.ExecutablePath = newExe;
            game.Arguments = newArgs;
            game.WorkingDirectory = newDir;

            if (game.Platform != draft.Platform)
            {
                game.Platform = draft.Platform;
                if (!game.CoverIsCustom) game.ArtworkTried = false; // try again for the new setup
                platformChanged = true;
            }
        }

        var cover = Clean(draft.CoverSource);
        var coverChanged = false;
        if (cover.Length > 0)
        {
            // A new image is imported unless the form still holds the current custom cover. The
            // old file, fetched or custom, is deleted only after the copy succeeded.
            if (!game.CoverIsCustom || !string.Equals(game.CoverPath, cover, StringComparison.OrdinalIgnoreCase))
            {
                var imported = ImportCover(game.Id, cover);
                if (imported is not null)
                {
                    ArtworkFiles.TryDelete(game.CoverPath);
                    game.CoverPath = imported;
                    game.CoverIsCustom = true;
                    coverChanged = true;
                }
                else _shell.ShowToast(Melrizo.Services.Loc.T("The cover image couldn’t be copied. Other changes were saved."));
            }
        }
        else if (game.CoverIsCustom)
        {
            // An emptied cover field drops the custom image and clears ArtworkTried, so automatic
            // artwork can run again.
            ArtworkFiles.TryDelete(game.CoverPath);
            game.CoverPath = null;
            game.CoverIsCustom = false;
            game.ArtworkTried = false;
            coverChanged = true;
        }

        var hero = Clean(draft.HeroSource);
        var heroChanged = false;
        if (hero.Length > 0)
        {
            // Same rule as for the cover; importing a custom wide image also sets HeroTried.
            if (!game.HeroIsCustom || !string.Equals(game.HeroPath, hero, StringComparison.OrdinalIgnoreCase))
            {
                var imported = ImportCover(game.Id, hero, "hero");
                if (imported is not null)
                {
                    ArtworkFiles.TryDelete(game.HeroPath);
                    game.HeroPath = imported;
                    game.HeroIsCustom = true;
                    game.HeroTried = true;
                    heroChanged = true;
                }
                else _shell.ShowToast(Melrizo.Services.Loc.T("The wide cover image couldn’t be copied. Other changes were saved."));
            }
        }
        else if (game.HeroIsCustom)
        {
            ArtworkFiles.TryDelete(game.HeroPath);
            game.HeroPath = null;
            game.HeroIsCustom = false;
            game.HeroTried = false;
            heroChanged = true;
        }

        // The view model drops its loaded wide image, so the new one is read the next time it is
        // shown.
        if (heroChanged) vm.UnloadHero(); // reload the new image on next view
        if (titleChanged && game.Source != GameSource.Steam && !game.HeroIsCustom)
        {
            // The wide image is keyed by title: a saved one would survive the rename and keep
            // serving the old title's cover and logo.
            ArtworkFiles.TryDelete(game.HeroPath);
            game.HeroPath = null;
            game.HeroTried = false;
            vm.UnloadHero();
        }

        if (titleChanged && game.Source != GameSource.Steam)
        {
            // A renamed game earned its artwork under the old title; forget the stored answers
            // so tiles repaint and the lookups retry under the new one. Steam artwork is keyed
            // by the appid and never depends on the title.
            _catalog.ForgetLogo(vm);
            _catalog.ForgetSquare(vm);
        }
        // The view model refreshes first, then the catalog is saved and listeners are notified,
        // before any artwork work starts.
        vm.Refresh();
        _catalog.Save();
        _catalog.NotifyChanged();
        // The disc check runs on every save, not only when the program changed.
        _catalog.RefreshDolphinDiscAsync(vm);
        if (coverChanged)
        {
            // A changed cover is reloaded and announced to the catalog.
            vm.LoadCoverAsync();
            _catalog.NotifyArtChanged(vm);
        }
        if (heroChanged) _ = _catalog.EnsureHeroAsync(vm);
        // Another title means other artwork -- but trust the person's own image, and Steam's cover
        // is already the right one for its id.
        var identityMatters = (titleChanged || platformChanged) && game.Source != GameSource.Steam;
        // Worked cases: renaming an Epic game with fetched art fetches again; clearing a custom
        // cover fetches too, since coverChanged is set and the cover is no longer custom; renaming
        // a Steam game fetches nothing. All of these also need automatic fetching to be enabled.
        if (!game.CoverIsCustom && (identityMatters || coverChanged)
            && _catalog.AutoFetchEnabled)
            _ = _catalog.FetchArtworkAsync(vm, force: true);
        _shell.ShowToast(Melrizo.Services.Loc.T("Changes saved."));
    }

    /// <summary>
    /// async void entry point; reports the lookup outcome as a toast, and any outcome other than
    /// Updated or NetworkError is reported as no match found.
    /// </summary>
    public async void RefreshArtwork(GameViewModel game)
    {
        try
        {
            if (game.Game.CoverIsCustom)
            {
                _shell.ShowToast(Melrizo.Services.Loc.T("This game uses your own image. Use Edit game to change or clear it."));
                return;
            }
            _shell.ShowToast(Melrizo.Services.Loc.T("Looking for artwork…"));
            // force: true makes the lookup run again for a game that already has fetched art.
            var outcome = await _catalog.FetchArtworkAsync(game, force: true);
            _shell.ShowToast(outcome switch
            {
                ArtworkOutcome.Updated => Melrizo.Services.Loc.T("Artwork updated."),
                ArtworkOutcome.NetworkError => Melrizo.Services.Loc.T("Couldn’t reach the artwork service. Check your internet connection."),
                _ => Melrizo.Services.Loc.T("No artwork found for that title. Check the name, or choose your own image in Edit game.")
            });
        }
        catch (Exception ex)
        {
            Log.Error("Artwork refresh failed", ex);
            _shell.ShowToast(Melrizo.Services.Loc.T("Couldn’t update the artwork. See the log for details."));
        }
    }

    /// <summary>The cover shown is not the game: remember that this match was wrong, drop the art
    /// that came with it and look for another.</summary>
    public void WrongArtwork(GameViewModel game)
    {
        var g = game.Game;
        if (g.CoverIsCustom)
        {
            _shell.ShowToast(Melrizo.Services.Loc.T("This game uses your own image. Use Edit game to change or clear it."));
            return;
        }
        // For Steam only a fresh lookup runs; no match id is rejected and no art is forgotten.
        if (g.Source == GameSource.Steam)
        {
            RefreshArtwork(game); // the cover is the store's own, keyed by the title ID
            return;
        }
        // The wrong match id is added to RejectedArtIds at most once.
        if (!string.IsNullOrEmpty(g.ArtMatchId) && !g.RejectedArtIds.Contains(g.ArtMatchId))
            g.RejectedArtIds.Add(g.ArtMatchId);
        g.ArtMatchId = null; // force the next lookup instead of trusting the wrong ID
        // A custom wide image is kept; only fetched art is discarded.
        if (!g.HeroIsCustom)
        {
            ArtworkFiles.TryDelete(g.HeroPath);
            g.HeroPath = null;
            g.HeroTried = false;
            game.UnloadHero();
        }
        _catalog.ForgetLogo(game);
        _catalog.ForgetSquare(game);
        RefreshArtwork(game);
    }

    public void OpenFolder(GameViewModel game)
    {
        var g = game.Game;
        string? argument = null;
        if (g.Source == GameSource.Manual && EmulatedPlatforms.IsEmulated(g))
        {
            // An emulated game's "folder" is its emulator build, which often has nothing to do with
            // the game (RetroArch shares one folder with every system), so open the game file itself.
            var file = EmulatedPlatforms.GameFileOf(g);
            if (file is not null) argument = $"/select,\"{file}\"";
        }
        // Fallback order: select the program file if it exists, otherwise open the install folder
        // if it exists.
        if (argument is null)
        {
            if (!string.IsNullOrEmpty(g.ExecutablePath) && File.Exists(g.ExecutablePath))
                argument = $"/select,\"{g.ExecutablePath}\"";
            else if (!string.IsNullOrEmpty(g.InstallDirectory) && Directory.Exists(g.InstallDirectory))
                argument = $"\"{g.InstallDirectory}\"";
        }
        if (argument is null)
        {
            _shell.ShowToast(Melrizo.Services.Loc.T("Melrizo can’t find this game’s folder on disk."));
            return;
        }
        try
        {
            // explorer.exe gets the argument built above; the process object is disposed at once,
            // since nothing waits on it.
            Process.Start(new ProcessStartInfo("explorer.exe", argument) { UseShellExecute = false })?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Error("Could not open the game folder", ex);
            _shell.ShowToast(Melrizo.Services.Loc.T("Couldn’t open the folder."));
        }
    }

    /// <summary>Refreshes everything at once, without duplicating work: scanning for new games and syncing the
    /// connected stores both refresh the same catalog, so they run one after the other rather than starting
    /// a second scan that could jump in while another is still running.</summary>
    public async Task RefreshLibraryAsync()
    {
        // A call before the catalog has loaded returns silently.
        if (!_catalog.IsLoaded) return; // the catalog is still loading
        // Any running scan, sync or Epic sign-in makes this refuse with a toast instead of
        // queuing.
        if (_scanning || _syncing || _epicBusy)
        {
            _shell.ShowToast(Melrizo.Services.Loc.T("Melrizo is already updating your library…"));
            return;
        }
        // The steps are awaited in turn: the scan, then a Steam sync if a Steam API key is stored
        // and readable, then an Epic sync if an account is linked.
        await ScanStoresAsync(userInitiated: true);
        if (!string.IsNullOrEmpty(SecretProtector.TryUnprotect(_settings.SteamApiKeyProtected)))
            await SyncSteamOwnedAsync();
        if (IsEpicLinked) await SyncEpicOwnedAsync();
    }

    public async Task ScanStoresAsync(bool userInitiated)
    {
        // Returns silently while another scan runs or before the catalog has loaded.
        if (_scanning || !_catalog.IsLoaded) return;
        _scanning = true;
        try
        {
            if (userInitiated) _shell.ShowToast(Melrizo.Services.Loc.T("Scanning for installed games…"));
            // The scan runs on the thread pool; the catalog update after it resumes on the calling
            // context.
            var found = await Task.Run(() => _scanner.ScanInstalled(_settings));
            var summary = _catalog.ApplyScan(found);

            // New games are always announced; a scan that found nothing reports it only when the
            // person asked, adding any scanner notes.
            if (summary.Added > 0)
                _shell.ShowToast(Melrizo.Services.Loc.Count(summary.Added, "Found {0} new game.", "Found {0} new games."));
            else if (userInitiated)
                _shell.ShowToast(found.Notes.Count > 0
                    ? Melrizo.Services.Loc.F("No new games found. {0}", string.Join(" ", found.Notes))
                    : Melrizo.Services.Loc.T("No new games found. Your library is up to date."));
        }
        catch (Exception ex)
        {
            Log.Error("Store scan failed", ex);
            // A failed background scan is only logged; a scan the person asked for also gets a
            // toast.
            if (userInitiated) _shell.ShowToast(Melrizo.Services.Loc.T("The scan failed. See the log for details."));
        }
        finally { _scanning = false; }
    }

    /// <summary>Finds the Steam appid of the matching installed games and records it: the link
    /// that syncing the whole library hangs off.</summary>
    public async Task SyncSteamOwnedAsync()
    {
        // Returns without a toast while any other library sync runs.
        if (_syncing) return;
        _syncing = true;
        try
        {
            _shell.ShowToast(Melrizo.Services.Loc.T("Reading your Steam library…"));
            // Bounded: a stuck request must not keep syncs blocked for the whole session.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            // The result goes straight into the catalog; unlike the Epic and GOG paths, this call
            // is not routed through the dispatcher.
            var result = await _scanner.SyncOwnedAsync(_settings, cts.Token);
            var (added, games) = _catalog.ApplyStoreLibraryCountingAdded(result.Games);

            // Toast choice: new games first; otherwise the synced count when there are games and
            // linked installs; otherwise the scanner's problem text, used as a format whose
            // placeholder receives the not-linked-yet sentence; otherwise no toast.
            if (added > 0)
                _shell.ShowToast(Melrizo.Services.Loc.Count(added, "Found {0} new game in your Steam library.", "Found {0} new games in your Steam library."));
            else if (games > 0 && result.LinkedInstalled > 0)
                _shell.ShowToast(Melrizo.Services.Loc.Count(games, "Synced {0} game from your Steam library.", "Synced {0} games from your Steam library."));
            else if (result.Problem is not null)
                _shell.ShowToast(string.Format(result.Problem, Melrizo.Services.Loc.F("No games linked yet. Installed Steam games will be checked against your library later; {0}.", result.InstalledTotal)));
        }
        catch (HttpRequestException)
        {
            _shell.ShowToast(Melrizo.Services.Loc.T("Steam didn’t let Melrizo read the library just now. Try Refresh library again."));
        }
        catch (TaskCanceledException)
        {
            // When the 25-second limit runs out, the request ends here as a cancellation.
            _shell.ShowToast(Melrizo.Services.Loc.T("Steam took too long to answer. Your library is fine; refresh again to add anything new."));
        }
        catch (Exception ex)
        {
            Log.Error("Steam library sync failed", ex);
            _shell.ShowToast(Melrizo.Services.Loc.T("Couldn’t read the Steam library. See the log for details."));
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// Suggests a title for a picked program. A script is named from its file name. A program takes
    /// its version info's product name when that is non-empty and at most 60 characters, otherwise
    /// its bare file name. For example, a ProductName of "Space Game" wins over spacegame.exe.
    /// </summary>
    public static string SuggestTitle(string exePath)
    {
        var file = Path.GetFileNameWithoutExtension(exePath);
        var extension = Path.GetExtension(exePath);
        if (extension.Equals(".bat", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".cmd", StringComparison.OrdinalIgnoreCase))
            return TitleFromScriptName(file);
        // Unreadable version info is ignored and the file name is used.
        try
        {
            var product = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath).ProductName?.Trim();
            if (!string.IsNullOrEmpty(product) && product.Length <= 60) return product;
        }
        catch { }
        return file;
    }

    /// <summary>
    /// Removes one launcher word from the front and one from the end, each only while more than one
    /// word remains: "launch_my_game" gives "my game", "game_launcher" gives "game", and a lone
    /// "run" stays "run". A name made only of separators, such as "__", comes back unchanged.
    /// </summary>
    private static string TitleFromScriptName(string name)
    {
        // start_game.bat -> "start game" -> drop a leading "start"/"launch"/"run".
        var words = name.Replace('_', ' ').Replace('.', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        string[] launchers = ["launch", "start", "run", "play", "open"];
        string[] tails = ["launcher", "launch", "start", "starter", "run"];
        if (words.Count > 1 && launchers.Contains(words[0], StringComparer.OrdinalIgnoreCase))
            words.RemoveAt(0);
        if (words.Count > 1 && tails.Contains(words[^1], StringComparer.OrdinalIgnoreCase))
            words.RemoveAt(words.Count - 1);
        var title = string.Join(' ', words).Trim();
        return title.Length > 0 ? title : name;
    }

    /// <summary>
    /// Extensions that ValidateDraft accepts for cover and wide images, matched without regard to
    /// case.
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp"];

    /// <summary>
    /// Copies an image into the artwork folder under a name built from the game id, the kind, the
    /// current tick count and the lowercased extension. Each import therefore gets a new file, and
    /// callers can delete the previous one afterwards. Returns null after logging if any step
    /// fails.
    /// </summary>
    private static string? ImportCover(string gameId, string source, string kind = "custom")
    {
        try
        {
            Directory.CreateDirectory(AppPaths.ArtworkDirectory);
            var target = Path.Combine(AppPaths.ArtworkDirectory,
                $"{gameId}-{kind}-{DateTime.UtcNow.Ticks}{Path.GetExtension(source).ToLowerInvariant()}");
            File.Copy(source, target, overwrite: true);
            return target;
        }
        catch (Exception ex)
        {
            Log.Error("Could not import cover image", ex);
            return null;
        }
    }

    /// <summary>
    /// Normalises a path field: null becomes empty, and surrounding spaces, then surrounding
    /// quotes, are removed, so a value of   "x.exe"  with its quotes becomes x.exe.
    /// </summary>
    private static string Clean(string? value) => (value ?? "").Trim().Trim('"');
}
