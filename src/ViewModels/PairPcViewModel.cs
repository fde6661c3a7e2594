using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Melrizo.Core;
using Melrizo.Services;
using Melrizo.Services.SaveSync;

namespace Melrizo.ViewModels;

/// <summary>
/// The "Pair with another Melrizo PC" dialog, in all of its stages: finding the other PC,
/// connecting, the six-digit code with Confirm / Cancel, waiting on the other PC's confirmation,
/// done, and a dead end it can retry.
///
/// The code is shown here until the player decides (see <see cref="SaveSyncService.PairAsync"/>).
/// </summary>
public sealed class PairPcViewModel : DialogViewModel
{
    private readonly SaveSyncService _sync;
    /// <summary>
    /// One token covers the dialog's whole life. It is cancelled on close and never replaced, so
    /// nothing started here continues after closing.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly DispatcherTimer _timer;
    private TaskCompletionSource<bool>? _decision;
    private PairStage _stage;
    private string _code = "";
    private string _pcName = "";
    private string _message = "";
    private int _ticks;

    /// <summary>
    /// Build for <paramref name="sync"/>. Probes the network right away, so the list starts filling in.
    /// </summary>
    public PairPcViewModel(SaveSyncService sync)
    {
        _sync = sync;

        ConfirmCommand = new RelayCommand(() =>
        {
            // Confirm counts only in Confirming. A second click finds Waiting and does nothing.
            if (_stage != PairStage.Confirming) return;
            Stage = PairStage.Waiting;
            _decision?.TrySetResult(true);
        });
        CancelCommand = new RelayCommand(() => Close());
        RetryCommand = new RelayCommand(() =>
        {
            // Back to Searching re-enables the timer's probing and PairAsync's guard. The list is
            // rebuilt only if the peers changed.
            Stage = PairStage.Searching;
            RefreshPeers();
        });

        // Keep looking while the player picks a PC, so one that wakes up mid-search still shows.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        // Ticks every 1.5 s. The peers list refreshes on each tick, and a probe goes out on ticks
        // 0, 3, 6…, i.e. every 4.5 s.
        _timer.Tick += (_, _) =>
        {
            if (_stage != PairStage.Searching) return;
            // _ticks is never reset, so after Retry the probe rhythm carries on from where it was.
            if (_ticks++ % 3 == 0)
                _sync.ProbeNetwork(); // probe again every third tick while searching
            RefreshPeers();
        };
        _timer.Start();

        // An immediate probe, so the list can fill before the first tick.
        _sync.ProbeNetwork();
        RefreshPeers();

        // Stop the timer, resolve a pending decision as false so PairAsync's wait ends, then
        // cancel the pairing.
        CloseRequested += (_, _) =>
        {
            _timer.Stop();
            _decision?.TrySetResult(false); // another PC's confirmation would otherwise hang here
            _cts.Cancel();
        };
    }

    /// <summary>Where the dialog is.</summary>
    public PairStage Stage
    {
        get => _stage;
        private set
        {
            // Derived flags are raised only when the stage actually changed.
            if (!SetProperty(ref _stage, value)) return;
            OnPropertyChanged(nameof(IsSearching));
            OnPropertyChanged(nameof(IsConnecting));
            OnPropertyChanged(nameof(IsConfirming));
            OnPropertyChanged(nameof(IsWaiting));
            OnPropertyChanged(nameof(IsDone));
            OnPropertyChanged(nameof(IsFailed));
            OnPropertyChanged(nameof(ShowCode));
        }
    }
    /// <summary><c>Searching</c>: nothing found yet.</summary>
    public bool IsSearching => _stage == PairStage.Searching;
    /// <summary><c>Connecting</c>: the code is being exchanged.</summary>
    public bool IsConnecting => _stage == PairStage.Connecting;
    /// <summary><c>Confirming</c>: the code is on screen, waiting for the player.</summary>
    public bool IsConfirming => _stage == PairStage.Confirming;
    /// <summary><c>Waiting</c>: this PC confirmed, waiting for the other one to.</summary>
    public bool IsWaiting => _stage == PairStage.Waiting;
    /// <summary><c>Done</c>.</summary>
    public bool IsDone => _stage == PairStage.Done;
    /// <summary><c>Failed</c>: something shown under the button row.</summary>
    public bool IsFailed => _stage == PairStage.Failed;

    /// <summary>The six-digit code is on screen while <c>Confirming</c> and <c>Waiting</c>.</summary>
    public bool ShowCode => _stage is PairStage.Confirming or PairStage.Waiting;

    /// <summary>The six-digit code (<c>483 291</c>), monospace big in the middle of the dialog.</summary>
    public string Code { get => _code; private set => SetProperty(ref _code, value); }

    /// <summary>The other PC's name, once known. <c>Now confirm on …</c> uses it.</summary>
    public string PcName
    {
        get => _pcName;
        private set
        {
            if (SetProperty(ref _pcName, value))
                OnPropertyChanged(nameof(WaitingText));
        }
    }

    /// <summary><c>Now confirm on {0}…</c>.</summary>
    public string WaitingText => Loc.F("Now confirm on {0}…", _pcName);

    /// <summary>The sentence under the list while <c>Searching</c>/<c>Connecting</c>, or any "something went wrong".</summary>
    public string Message { get => _message; private set => SetProperty(ref _message, value); }

    /// <summary>Every Melrizo PC seen on this network that isn't paired yet.</summary>
    public ObservableCollection<PeerChoice> Peers { get; } = new();

    /// <summary>Anything to pick? Shows the list, else the "Nothing found" empty state.</summary>
    public bool HasPeers => Peers.Count > 0;

    /// <summary>This PC's name, for the sentence shown once pairing is done.</summary>
    public string ThisPcName => _sync.ThisPcName;

    /// <summary>Button: "Confirm on both PCs".</summary>
    public ICommand ConfirmCommand { get; }

    /// <summary>Button: "Cancel" (and Esc anywhere in the dialog).</summary>
    public ICommand CancelCommand { get; }

    /// <summary>The last-ditch "try again" button that sends the player back to <c>Searching</c>.</summary>
    public ICommand RetryCommand { get; }

    private void RefreshPeers()
    {
        var peers = _sync.PairablePeers;

        // Don't rebuild the list every tick: it would reset the selection while the player is browsing.
        var changed = !peers
            .Select(p => p.Id + "|" + p.Name)
            .SequenceEqual(Peers.Select(p => p.Id + "|" + p.Name));
        if (!changed) return;

        Peers.Clear();
        foreach (var peer in peers)
            Peers.Add(new PeerChoice(peer.Id, peer.Name,
                new RelayCommand(() => _ = PairAsync(peer))));
        OnPropertyChanged(nameof(HasPeers));
    }

    private async Task PairAsync(LanPeer peer)
    {
        // Only a pick made while Searching starts pairing. A second row clicked while connecting
        // is ignored.
        if (_stage != PairStage.Searching) return;

        PcName = peer.Name;
        Message = Loc.F("Connecting to {0}…", peer.Name);
        Stage = PairStage.Connecting;

        // The service calls back once the code is known and waits on the returned task for the
        // player's answer.
        var result = await _sync.PairAsync(peer, (code, remoteCancelled) =>
        {
            Code = code;
            Message = Loc.F("Check that {0} shows the same code, then confirm on both PCs.", peer.Name);
            Stage = PairStage.Confirming;

            // Resolved by Confirm, by closing the dialog, or when the other PC cancels.
            var decision = _decision = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The first of Confirm, close or remote cancel wins. Later TrySetResult calls do
            // nothing.
            remoteCancelled.Register(() => decision.TrySetResult(false));
            return decision.Task;
        }, _cts.Token);

        // After the dialog closed, the result is dropped and no stage is shown.
        if (_cts.IsCancellationRequested) return;

        // A null result means paired. Any string is the sentence to show in Failed.
        if (result is null)
        {
            Message = Loc.F("{0} and {1} are paired. From now on, Melrizo checks for a newer save before a game starts.", ThisPcName, peer.Name);
            Stage = PairStage.Done;
            InputService.Pulse();
        }
        else
        {
            Message = result;
            Stage = PairStage.Failed;
        }
    }

    /// <summary>The dialog's stage, one per screen state.</summary>
    public enum PairStage
    {
        /// <summary>Looking for Melrizo PCs on the network. The only stage with a list to pick from.</summary>
        Searching,
        /// <summary>One PC was picked and Melrizo is speaking to it.</summary>
        Connecting,
        /// <summary>The code is on screen; waiting for the player to decide.</summary>
        Confirming,
        /// <summary>This PC confirmed; waiting for the other one to do the same.</summary>
        Waiting,
        /// <summary>Paired.</summary>
        Done,
        /// <summary>Something went wrong, or the other PC cancelled.</summary>
        Failed
    }
}

/// <summary>One row of the "Choose the PC" picker.</summary>
/// <param name="Id">The other PC's id.</param>
/// <param name="Name">The other PC's name.</param>
/// <param name="Command">Pairs with it.</param>
public sealed record PeerChoice(string Id, string Name, ICommand Command);
