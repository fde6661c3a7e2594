using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Melrizo.Core;
using Melrizo.Services;
using Melrizo.Services.SaveSync;

namespace Melrizo.ViewModels;

/// <summary>
/// The dialog a PC shows before a game when the other paired PC knows of a newer save on this game.
/// The offer's kind decides what is asked: a plain "newer save" question, or the both-PCs-changed
/// variant that also shows this PC's save.
/// </summary>
public sealed class SaveOfferViewModel : DialogViewModel
{
    private readonly SaveSyncService _sync;
    private readonly SaveOffer _offer;
    private readonly Action _play;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// TickCount64 is in milliseconds. Use and Keep ignore presses within 450 ms, e.g. a press at
    /// 300 ms is dropped. Back has no such guard.
    /// </summary>
    private readonly long _openedAt = Environment.TickCount64; // ignore buttons briefly after opening
    private bool _busy;
    private double _progress;
    private string? _error;

    /// <summary>Build for <paramref name="offer"/>.</summary>
    /// <param name="game">The game the save is for; the dialog rests on its cover.</param>
    /// <param name="offer">Both sides' manifests and the decision at hand.</param>
    /// <param name="sync">The sync service, which actually moves the save.</param>
    /// <param name="glyphs">For the "Yes" / "Back" button glyphs.</param>
    /// <param name="play">Launches the game that was about to run.</param>
    public SaveOfferViewModel(GameViewModel game, SaveOffer offer, SaveSyncService sync, GlyphSet glyphs, Action play)
    {
        Game = game;
        _offer = offer;
        _sync = sync;
        _play = play;

        game.RestoreCover();
        YesGlyph = glyphs.Confirm;
        BackGlyph = glyphs.Back;

        UseRemoteCommand = new RelayCommand(() => _ = UseRemoteAsync());
        KeepLocalCommand = new RelayCommand(() =>
        {
            // Same guard as Use. The dialog closes before the game launches.
            if (_busy || Environment.TickCount64 - _openedAt < 450) return;
            _sync.Dismiss(_offer);
            Close();
            _play();
        });
        // Back is ignored while copying. Other ways of closing still cancel the copy through
        // CloseRequested.
        CancelCommand = new RelayCommand(() => { if (!_busy) Close(); });

        // Closing mid-copy (Esc, Back, window away) stops the transfer.
        CloseRequested += (_, _) => _cts.Cancel();
    }

    /// <summary>The cover behind the dialog.</summary>
    public GameViewModel Game { get; }

    /// <summary>Whether this is the kind that shows both PCs' changes side by side.</summary>
    public bool IsBothChanged => _offer.Kind == SaveOfferKind.BothChanged;

    /// <summary><c>Newer save on {0}</c> or, for both changed, <c>Your saves are different</c>.</summary>
    public string Heading => IsBothChanged
        ? Loc.T("Your saves are different")
        : Loc.F("Newer save on {0}", _offer.PcName);

    /// <summary>The one-sentence explanation under the heading.</summary>
    public string Message => IsBothChanged
        ? Loc.F("Both PCs have progress the other one doesn’t. The save on {0} changed last. If you use it, this PC’s save is kept as a backup.", _offer.PcName)
        : Loc.F("You played on {0} after this PC. Bring that save here before the game starts? This PC’s save is kept as a backup.", _offer.PcName);

    /// <summary>The other PC's name, for the first column.</summary>
    public string RemoteName => _offer.PcName;

    /// <summary><c>Newer</c> or, for both changed, <c>Changed last</c>.</summary>
    public string RemoteBadge => IsBothChanged ? Loc.T("Changed last") : Loc.T("Newer");

    /// <summary>The other PC's save's last-changed time, for the first column.</summary>
    public string RemoteWhen => SaveSyncText.When(_offer.Remote.NewestUtc);

    /// <summary>The other PC's save's size, for the first column.</summary>
    public string RemoteSize => SaveSyncText.Size(_offer.Remote);

    /// <summary>This PC's save's last-changed time (both-changed layout only).</summary>
    public string LocalWhen => SaveSyncText.When(_offer.Local.NewestUtc);

    /// <summary>This PC's save's size (both-changed layout only).</summary>
    public string LocalSize => SaveSyncText.Size(_offer.Local);

    /// <summary><c>Use the save from {0}</c>: the risky action, worded as what it does.</summary>
    public string UseText => Loc.F("Use the save from {0}", _offer.PcName);

    /// <summary>The glyph on the "Yes" button.</summary>
    public string YesGlyph { get; }

    /// <summary>The glyph on the "Back" button.</summary>
    public string BackGlyph { get; }

    /// <summary>
    /// True while the save is being copied.
    /// </summary>
    public bool IsBusy
    {
        get => _busy;
        private set { if (SetProperty(ref _busy, value)) OnPropertyChanged(nameof(IsIdle)); }
    }

    /// <summary>Captions and buttons are interactive while true, hidden while the copy is running.</summary>
    public bool IsIdle => !_busy;

    /// <summary>How far the copy is, 0..1.</summary>
    public double Progress
    {
        get => _progress;
        private set { if (SetProperty(ref _progress, value)) OnPropertyChanged(nameof(ProgressText)); }
    }

    /// <summary><c>Copying the save… {n} %</c>.</summary>
    public string ProgressText => Loc.F("Copying the save… {0} %", (int)Math.Round(_progress * 100));

    /// <summary>The sync service's own sentence, once a transfer fails. Null while there is none.</summary>
    public string? Error
    {
        get => _error;
        private set { if (SetProperty(ref _error, value)) OnPropertyChanged(nameof(HasError)); }
    }

    /// <summary>Whether <see cref="Error"/> is shown under the buttons.</summary>
    public bool HasError => _error is not null;

    /// <summary>Button: "Use the save from …".</summary>
    public ICommand UseRemoteCommand { get; }

    /// <summary>Button: "Keep this PC's save and play".</summary>
    public ICommand KeepLocalCommand { get; }

    /// <summary>Button: "Back", and Esc anywhere in the dialog.</summary>
    public ICommand CancelCommand { get; }

    /// <summary>Confirm only counts while idle and without an error.</summary>
    public override bool AcceptsConfirmButton => !_busy && !HasError;

    /// <summary>Confirm is the risky action, with the same 450 ms guard and in-flight ignore as its button.</summary>
    public override void Accept() => UseRemoteCommand.Execute(null);

    /// <summary>
    /// Copies the other PC's save in through the sync service, then launches the game the
    /// player was about to run.
    /// </summary>
    private async Task UseRemoteAsync()
    {
        // Drops presses during a copy and within 450 ms of opening.
        if (_busy || Environment.TickCount64 - _openedAt < 450) return;

        IsBusy = true;
        // A retry clears the previous error and restarts progress from 0.
        Error = null;
        Progress = 0;

        try
        {
            // Progress<double> captures the current synchronization context when created here, so
            // the Progress setter runs on that context.
            await _sync.ApplyAsync(_offer, new Progress<double>(p => Progress = p), _cts.Token);
            // If the dialog closed mid-copy, the game is not launched even though the copy
            // returned.
            if (_cts.IsCancellationRequested) return;

            InputService.Pulse();
            Close();
            _play();
        }
        catch (SaveSyncException ex)
        {
            // Once closed, no error is shown on a dialog that is gone.
            if (_cts.IsCancellationRequested) return;
            Error = ex.Message;
            InputService.Pulse(strong: true);
        }
        finally
        {
            // Runs on every path, including the early returns, so the buttons come back.
            IsBusy = false;
        }
    }
}
