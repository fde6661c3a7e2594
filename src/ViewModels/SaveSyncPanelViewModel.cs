using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.Services;
using Melrizo.Services.SaveSync;
using Path = System.IO.Path;

namespace Melrizo.ViewModels;

/// <summary>
/// The "Sync saves between Melrizo PCs" panel in Settings. It holds the On/Off toggle, this PC's
/// name, a <i>Connected</i> line, the Pair button, background sync, and the list of paired PCs
/// (last seen / On this network, with "Unpair…").
///
/// Turning sync <b>on</b> first shows <see cref="SaveSyncPrivacyViewModel"/>. Turning sync
/// <b>off</b> applies at once and shows a toast saying Melrizo no longer uses the network for it.
/// </summary>
public sealed class SaveSyncPanelViewModel : ObservableObject
{
    /// <summary>Raised when a change here means the app should make its background service match the settings.</summary>
    public event EventHandler? BackgroundChanged;

    private readonly AppSettings _settings;
    private readonly SettingsService _store;
    private readonly SaveSyncService _sync;
    private readonly Action<DialogViewModel> _showDialog;
    private readonly Action<string> _notify;

    /// <summary>Build for <paramref name="settings"/>, saving back through <paramref name="store"/>.</summary>
    public SaveSyncPanelViewModel(
        AppSettings settings,
        SettingsService store,
        SaveSyncService sync,
        Action<DialogViewModel> showDialog,
        Action<string> notify)
    {
        _settings = settings;
        _store = store;
        _sync = sync;
        _showDialog = showDialog;
        _notify = notify;

        PairCommand = new RelayCommand(() => _showDialog(new PairPcViewModel(_sync)));
        OpenBackupsCommand = new RelayCommand(OpenBackups);

        // Every service change rebuilds the rows and the status line, including changes this panel
        // did not start.
        _sync.Changed += (_, _) => Refresh();
        Refresh();
    }

    /// <summary>This PC's name, ready for the <i>This PC:</i> row (read-only).</summary>
    public string ThisPcName => _sync.ThisPcName;

    /// <summary>Save sync on/off. Turning it <b>on</b> asks for privacy first; <b>off</b> is immediate.</summary>
    public bool Enabled
    {
        get => _settings.SaveSyncEnabled;
        set
        {
            // Refresh and the deferred re-announce both raise Enabled, so a binding that writes
            // back the stored value lands here and must not reopen the privacy dialog or run the
            // off path again.
            if (value == _settings.SaveSyncEnabled) return;

            // Turning it ON goes through the privacy dialog;
            // turning it OFF applies at once.
            if (value)
            {
                // TurnOn runs only from the dialog's turn-on button. Cancel never calls it, so the
                // stored setting stays false.
                _showDialog(new SaveSyncPrivacyViewModel(TurnOn));

                // The setting has not changed yet. Re-announcing once the dispatcher runs makes the
                // two-way binding read the stored value again, so the toggle stays off until the
                // player agrees in the privacy dialog.
                Dispatcher.CurrentDispatcher.BeginInvoke(() => OnPropertyChanged(nameof(Enabled)));
            }
            else
            {
                // The setting is stored before the service stops, and Refresh runs after, so the
                // status line reads Enabled as false and clears to empty.
                _settings.SaveSyncEnabled = false;
                Persist();
                _sync.Stop();
                Refresh();
                // Raised after the setting changes, so listeners that read the settings see the
                // new value.
                BackgroundChanged?.Invoke(this, EventArgs.Empty);
                _notify(Loc.T("Save sync is off. Melrizo no longer uses the network for it."));
            }
        }
    }

    /// <summary>Button: "Pair with another Melrizo PC…" — opens the pairing dialog.</summary>
    public ICommand PairCommand { get; }

    private void TurnOn()
    {
        // Same order as turning off: store, start, then Refresh, so the status reflects a running
        // service. The toast reads the paired count after Start.
        _settings.SaveSyncEnabled = true;
        Persist();
        _sync.Start();
        Refresh();
        BackgroundChanged?.Invoke(this, EventArgs.Empty);
        _notify(_sync.PairedPcs.Count == 0
            ? Loc.T("Save sync is on. Turn it on in your other PC too, then pair them.")
            : Loc.T("Save sync is on."));
    }

    /// <summary>Keep syncing when every Melrizo window is closed (<see cref="AppSettings.SaveSyncBackground"/>).</summary>
    public bool RunInBackground
    {
        get => _settings.SaveSyncBackground;
        set
        {
            if (value == _settings.SaveSyncBackground) return;
            // If saving fails, the in-memory value is kept anyway and still applies for this
            // session.
            _settings.SaveSyncBackground = value;
            Persist();
            // Refresh never announces this property, so it is raised here.
            OnPropertyChanged();
            BackgroundChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Whether any PC is paired right now (drives the list's visibility).</summary>
    public bool HasPcs => Pcs.Count > 0;

    /// <summary>Whether a paired PC is reachable right now (the <c>Connected</c> line under the toggle).</summary>
    public bool IsConnected { get; private set; }

    /// <summary>The "paired PCs" list.</summary>
    public ObservableCollection<PairedPcRow> Pcs { get; } = new();

    /// <summary>The status sentence. Empty while save sync is off.</summary>
    public string StatusText { get; private set; } = "";

    /// <summary>Button: "Open save backups folder" — this PC's backups, and the way to restore one.</summary>
    public ICommand OpenBackupsCommand { get; }

    private void Refresh()
    {
        var pcs = _sync.PairedPcs;

        // The list is rebuilt whole. Each row's lambda captures its own pc, so Unpair always
        // targets that row's id.
        Pcs.Clear();
        foreach (var pc in pcs)
        {
            Pcs.Add(new PairedPcRow(pc, () => ConfirmUnpair(pc)));
        }

        var online = pcs.Where(p => p.IsOnline).Select(p => p.Name).ToList();
        // Stays false while sync is off, even if the service still lists online PCs.
        IsConnected = Enabled && online.Count > 0;

        // Order of precedence: off gives empty, then the service's problem, then no pairs, then
        // connected names, e.g. "Connected to A, B.", else none reachable.
        StatusText = !Enabled
            ? ""
            : _sync.Problem is { } problem
                ? problem
                : pcs.Count == 0
                    ? Loc.T("No PCs paired yet. Turn save sync on in your other PC too, then pair them.")
                    : online.Count > 0
                        ? Loc.F("Connected to {0}. Before a game starts, Melrizo checks for a newer save there.",
                            string.Join(", ", online))
                        : Loc.T("Your paired PCs aren’t on this network right now. Games start as usual.");

        // Re-announcing Enabled here lets the toggle follow the stored value after TurnOn or
        // turning off.
        OnPropertyChanged(nameof(Enabled));
        OnPropertyChanged(nameof(HasPcs));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(IsConnected));
    }

    /// <summary>
    /// Unpairing is a destructive row action, so the player confirms it first.
    /// </summary>
    private void ConfirmUnpair(PairedPcStatus pc) => _showDialog(new ConfirmViewModel(
        Loc.F("Unpair {0}?", pc.Name),
        Loc.T("The two PCs stop comparing saves. Your saves and their backups stay as they are. You can pair them again at any time."),
        Loc.T("Unpair"),
        Loc.T("Cancel"),
        () => _sync.Unpair(pc.Id),
        destructive: true));

    private void OpenBackups()
    {
        try
        {
            // Creating the folder first lets the shell open it even before any backup exists. If
            // it already exists, nothing changes.
            Directory.CreateDirectory(SaveSyncService.BackupsFolder);
            // With UseShellExecute the shell opens the folder path itself. Start may return null,
            // which is why the dispose is conditional.
            Process.Start(new ProcessStartInfo { FileName = SaveSyncService.BackupsFolder, UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Only these three exception kinds are reported here. Any other exception propagates.
            Log.Error("Could not open the save backups folder", ex);
            _notify(Loc.T("Couldn’t open the folder."));
        }
    }

    private void Persist()
    {
        // A failed save does not roll back the in-memory settings. The player is only told.
        if (!_store.Save(_settings))
            _notify(Loc.F("Couldn’t save settings. See the log in {0}.", AppPaths.LogDirectory));
    }
}

/// <summary>
/// One row of the paired-PC list. <c>IsOnline</c> drives the little status dot.
/// </summary>
public sealed class PairedPcRow
{
    public PairedPcRow(PairedPcStatus pc, Action unpair)
    {
        Name = pc.Name;
        IsOnline = pc.IsOnline;
        // Online wins over a last-seen time. A PC with no LastSeenUtc shows "Not seen yet".
        StatusText = pc.IsOnline
            ? Loc.T("On this network")
            : pc.LastSeenUtc is { } seen
                ? Loc.F("Last seen {0}", SaveSyncText.When(seen))
                : Loc.T("Not seen yet");
        UnpairCommand = new RelayCommand(unpair);
    }

    /// <summary>The other PC's name.</summary>
    public string Name { get; }

    /// <summary>Whether it is currently on this network (the dot's colour).</summary>
    public bool IsOnline { get; }

    /// <summary><c>On this network</c>, <c>Last seen …</c>, or <c>Not seen yet</c>.</summary>
    public string StatusText { get; }

    /// <summary>Asks to unpair this PC.</summary>
    public ICommand UnpairCommand { get; }
}

/// <summary>The privacy dialog shown before save sync is turned on.</summary>
public sealed class SaveSyncPrivacyViewModel : DialogViewModel
{
    /// <summary>Build with <paramref name="turnOn"/>, which runs once the player agrees.</summary>
    public SaveSyncPrivacyViewModel(Action turnOn)
    {
        TurnOnCommand = new RelayCommand(() =>
        {
            // The dialog closes before turnOn, so its toast appears with the dialog already gone.
            Close();
            turnOn();
        });
        CancelCommand = new RelayCommand(() => Close());
    }

    /// <summary>Button: turns save sync on.</summary>
    public ICommand TurnOnCommand { get; }

    /// <summary>Button: "Cancel", leaves save sync off.</summary>
    public ICommand CancelCommand { get; }
}
