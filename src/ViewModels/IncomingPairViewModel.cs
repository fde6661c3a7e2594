using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Melrizo.Core;
using Melrizo.Services;
using Melrizo.Services.SaveSync;

namespace Melrizo.ViewModels;

/// <summary>
/// The dialog a <b>second</b> PC shows when another one pairs with it: the same six-digit code,
/// shown here in big monospace, and a question. Saying no is a single click.
/// </summary>
public sealed class IncomingPairViewModel : DialogViewModel
{
    private readonly SaveSyncService _sync;
    /// <summary>
    /// Awaiters of Decision continue outside the click or close handler that completes it.
    /// </summary>
    private readonly TaskCompletionSource<bool> _decision = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _waiting;
    private bool _done;

    /// <summary>Build for <paramref name="request"/>. No timer: this dialog only ever resolves by the player's word or the other PC's walking away.</summary>
    /// <param name="request">What the PC that pressed Pair said about itself.</param>
    /// <param name="sync">The sync service, which turns the player's answer into a stored pairing.</param>
    public IncomingPairViewModel(IncomingPair request, SaveSyncService sync)
    {
        _sync = sync;
        PcId = request.PcId;
        PcName = request.PcName;
        Code = request.Code;

        ConfirmCommand = new RelayCommand(() =>
        {
            // Only one Yes counts. It is ignored once done.
            if (_waiting || _done) return;
            Waiting = true;
            _decision.TrySetResult(true);
        });
        RejectCommand = new RelayCommand(() => Close());
        CloseCommand = new RelayCommand(() => Close());

        // If the other PC cancels, close the dialog unless the pairing already went through.
        var dispatcher = Dispatcher.CurrentDispatcher;
        request.RemoteCancelled.Register(() => dispatcher.BeginInvoke(() =>
        {
            // Once the pairing is stored, the dialog stays open to show the done state.
            if (!_done) Close();
        }));

        _sync.Changed += OnSyncChanged;
        CloseRequested += (_, _) =>
        {
            _sync.Changed -= OnSyncChanged;
            // After Yes this does nothing, since the first result wins. Before Yes it means No.
            _decision.TrySetResult(false);
        };
    }

    /// <summary>
    /// The player's answer: true = Yes, pair, false = No. Completed by Esc too (the dialog
    /// closing), which is why it resolves to false rather than throwing.
    /// </summary>
    public Task<bool> Decision => _decision.Task;

    /// <summary>The other PC's id.</summary>
    public string PcId { get; }

    /// <summary>The other PC's name, shown in the heading and the fine print.</summary>
    public string PcName { get; }

    /// <summary>The six-digit code (<c>483 291</c>), for the player to check against the other PC's screen.</summary>
    public string Code { get; }

    /// <summary>This PC's name, for the sentence shown once pairing is done.</summary>
    public string ThisPcName => _sync.ThisPcName;

    /// <summary>True once Yes was clicked and Melrizo is waiting on the other PC.</summary>
    public bool Waiting
    {
        get => _waiting;
        private set
        {
            if (SetProperty(ref _waiting, value))
                OnPropertyChanged(nameof(IsAsking));
        }
    }

    /// <summary>The question is shown: not yet answered, not finished either.</summary>
    public bool IsAsking => !_waiting && !_done;

    /// <summary>
    /// The pairing with the other PC is now stored on this PC.
    /// </summary>
    public bool Done
    {
        get => _done;
        private set
        {
            if (SetProperty(ref _done, value))
            {
                OnPropertyChanged(nameof(IsAsking));
                OnPropertyChanged(nameof(Waiting));
            }
        }
    }

    /// <summary><c>{0} and {1} are paired. From now on, Melrizo checks for a newer save before a game starts.</c></summary>
    public string DoneText => Loc.F("{0} and {1} are paired. From now on, Melrizo checks for a newer save before a game starts.", ThisPcName, PcName);

    /// <summary><c>{0} wants to pair</c>.</summary>
    public string Heading => Loc.F("{0} wants to pair", PcName);

    /// <summary>The one-sentence explanation, including what pairing leads to.</summary>
    public string Message => Loc.F("Pair only if {0} shows this same code. Once paired, the two PCs can compare and share game saves on this network.", PcName);

    /// <summary><c>Now confirm on {0}…</c>, shown while <see cref="Waiting"/>.</summary>
    public string WaitingText => Loc.F("Now confirm on {0}…", PcName);

    /// <summary>Button: "Yes, pair".</summary>
    public ICommand ConfirmCommand { get; }

    /// <summary>Button: "No". Esc in the dialog does the same.</summary>
    public ICommand RejectCommand { get; }

    /// <summary>Button: "Close", the only one left once done.</summary>
    public ICommand CloseCommand { get; }

    private void OnSyncChanged(object? _, EventArgs e)
    {
        // Changed fires for any service change, so this acts only after Yes and only once this
        // PC's id is stored.
        if (!_waiting || _done) return;
        if (!_sync.PairedPcs.Any(p => p.Id == PcId)) return; // not stored yet

        // Set directly, not through Waiting, so IsAsking is raised only after Done is true and
        // never flickers back to true.
        _waiting = false;
        Done = true;
        InputService.Pulse();
    }
}
