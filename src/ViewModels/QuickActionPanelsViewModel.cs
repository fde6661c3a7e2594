/*
 * Drives two quick-settings dialogs, one for Wi-Fi and one for Bluetooth, plus the row type used
 * for Bluetooth devices. Each panel starts its async start-up from the constructor and keeps on,
 * busy and no-adapter flags. Those flags gate its RelayCommands, and Raise is called after they
 * change so buttons re-check CanExecute. The Wi-Fi panel scans into Networks; when a connect
 * reports NeedsPassword, it swaps the list for a password prompt, and every connect result goes
 * through AfterConnectAsync. The Bluetooth panel loads paired devices, streams search results into
 * Nearby on the UI dispatcher, and reloads Paired after pairing or removing.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Melrizo.Core;
using Melrizo.Services;

namespace Melrizo.ViewModels;

/// <summary>The Wi-Fi panel: toggle, nearby networks, join one.</summary>
public sealed class WifiPanelViewModel : DialogViewModel
{
    /// <summary>
    /// One service instance per panel. StartAsync sets IsBusy before awaiting OpenAsync, so every
    /// busy-gated command stays disabled until the service has been opened.
    /// </summary>
    private readonly WifiService _wifi = new();
    /// <summary>
    /// _busy wraps each awaited service call. _noAdapter is set only in StartAsync and disables
    /// toggle and refresh for the panel's lifetime.
    /// </summary>
    private bool _noAdapter, _isOn, _busy;
    private string _status = Loc.T("Looking for networks…");
    private WifiNetworkItem? _askingFor;
    private string _password = "";

    public ObservableCollection<WifiNetworkItem> Networks { get; } = new();

    public WifiPanelViewModel()
    {
        // Each CanExecute reads the private fields directly, so any change to them must be
        // followed by Raise or the buttons keep a stale state. JoinCommand needs at least 8
        // characters: "abc" leaves Join disabled, while "abcdefgh" enables it.
        ToggleCommand = new RelayCommand(() => ToggleAsync(), () => !_busy && !_noAdapter);
        RefreshCommand = new RelayCommand(() => RefreshAsync(), () => !_busy && _isOn && !_noAdapter);
        JoinCommand = new RelayCommand(() => JoinWithPasswordAsync(),
            () => !_busy && _askingFor != null && _password.Length >= 8);
        CancelPasswordCommand = new RelayCommand(() => AskingFor = null);
        MoreSettingsCommand = new RelayCommand(() => WifiPanelViewModel.OpenWindows("ms-settings:network-wifi"));
        CloseCommand = new RelayCommand(Close);
        // The start-up task is discarded, so the constructor returns before the adapter state is
        // known and the panel shows the initial status meanwhile.
        _ = StartAsync();
    }

    public bool IsOn
    {
        get => _isOn;
        private set
        {
            // Raises dependants only when the value actually changes: the toggle label, Subtitle
            // and HasNetworks, and the commands whose CanExecute reads _isOn.
            if (SetProperty(ref _isOn, value))
            {
                OnPropertyChanged(nameof(ToggleText));
                RaiseLists();
                Raise();
            }
        }
    }

    public string ToggleText => _isOn ? Loc.T("Wi-Fi is on") : Loc.T("Wi-Fi is off");

    public bool IsBusy
    {
        get => _busy;
        private set { if (SetProperty(ref _busy, value)) Raise(); }
    }

    public string Status
    {
        get => _status;
        private set { if (SetProperty(ref _status, value)) OnPropertyChanged(nameof(HasStatus)); }
    }

    public bool HasStatus => !string.IsNullOrEmpty(_status);

    public string Subtitle
    {
        get
        {
            // Shows "Connected to X" only when Wi-Fi is on and some scanned row reports connected;
            // otherwise falls back to the on/off text.
            var connected = IsOn ? Networks.FirstOrDefault(n => n.IsConnected) : null;
            return connected != null ? Loc.F("Connected to {0}", connected.Name) : ToggleText;
        }
    }

    /// <summary>
    /// False while the password prompt is open, even when networks were found, so the list hides
    /// behind the prompt.
    /// </summary>
    public bool HasNetworks => Networks.Count > 0 && _askingFor == null;

    private void RaiseLists()
    {
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(HasNetworks));
    }

    /// <summary>The network the player is typing a password for; null while they
    /// are looking at the list.</summary>
    public WifiNetworkItem? AskingFor
    {
        get => _askingFor;
        private set
        {
            // The early return keeps the typed password when the same network is set again. A real
            // change clears the password through the Password property, which also re-runs Raise
            // for JoinCommand.
            if (!SetProperty(ref _askingFor, value)) return;
            Password = "";
            OnPropertyChanged(nameof(IsAskingPassword));
            OnPropertyChanged(nameof(ShowList));
            OnPropertyChanged(nameof(PasswordPrompt));
            RaiseLists();
            Raise();
        }
    }

    public bool IsAskingPassword => _askingFor != null;
    public bool ShowList => _askingFor == null;

    public string PasswordPrompt => _askingFor != null ? Loc.F("Password for {0}", _askingFor.Name) : "";

    public string Password
    {
        get => _password;
        // Null becomes "", so the Length check in JoinCommand never sees null.
        set { if (SetProperty(ref _password, value ?? "")) Raise(); }
    }

    public ICommand ToggleCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand JoinCommand { get; }
    public ICommand CancelPasswordCommand { get; }
    public ICommand MoreSettingsCommand { get; }
    public ICommand CloseCommand { get; }

    private async Task StartAsync()
    {
        IsBusy = true;
        var access = await _wifi.OpenAsync();
        _noAdapter = access == WifiService.Access.NoAdapter;

        // Skips asking Windows when there is no adapter. If Windows gives no answer (null), the
        // radio is taken as on only when access is Allowed. For example, Denied with null gives
        // off.
        bool? on = _noAdapter ? false : await WifiService.IsOnAsync();
        IsOn = on ?? access == WifiService.Access.Allowed;
        // Cleared before the switch because RefreshAsync returns early while busy.
        IsBusy = false;

        switch (access)
        {
            case WifiService.Access.Denied:
                Status = Loc.T("Windows didn’t let Melrizo see Wi-Fi networks. Allow location for apps "
                    + "in Windows’ privacy settings, or use Windows’ Wi-Fi settings.");
                break;
            case WifiService.Access.NoAdapter:
                Status = Loc.T("This PC has no Wi-Fi.");
                break;
            case WifiService.Access.Failed:
                Status = Loc.T("Windows’ Wi-Fi couldn’t be reached. Use Windows’ Wi-Fi settings.");
                break;
            default:
                if (_isOn) await RefreshAsync();
                else Status = Loc.T("Turn Wi-Fi on to see the networks.");
                break;
        }
    }

    private async Task RefreshAsync()
    {
        // RefreshAsync is reached from start-up, toggle, connect and disconnect. The guard drops a
        // call that overlaps another busy operation.
        if (_busy || _noAdapter) return;
        IsBusy = true;
        Status = Loc.T("Looking for networks…");
        var found = await _wifi.ScanAsync();
        // The list is rebuilt from scratch, so each row's commands capture the network state from
        // this scan.
        Networks.Clear();
        foreach (var n in found)
            Networks.Add(Item(n));
        RaiseLists();
        Status = found.Count == 0
            ? Loc.T("No networks found. On Windows 11, Wi-Fi networks show only when location is allowed for apps.")
            : "";
        OnPropertyChanged(nameof(HasStatus));
        IsBusy = false;
    }

    private WifiNetworkItem Item(WifiNetwork network)
    {
        // The variable is declared first so the connect lambda captures it and sees the finished
        // item when run. Connect and disconnect are enabled from network.Connected as of the scan.
        WifiNetworkItem? item = null;
        item = new WifiNetworkItem(network,
            connect: new RelayCommand(() => ConnectAsync(item!), () => !_busy && !network.Connected),
            disconnect: new RelayCommand(() => DisconnectAsync(), () => !_busy && network.Connected));
        return item;
    }

    private async Task ToggleAsync()
    {
        IsBusy = true;
        // Captured before the await so the outcome is applied to the state that was requested.
        var turningOn = !_isOn;
        var ok = await WifiService.SetOnAsync(turningOn);
        // Cleared before the refresh, which would otherwise return immediately while busy.
        IsBusy = false;

        if (!ok)
        {
            Status = Loc.T("Windows didn’t let Melrizo turn Wi-Fi on or off. Use Windows’ Wi-Fi settings.");
            OnPropertyChanged(nameof(HasStatus));
            return;
        }

        IsOn = turningOn;
        if (turningOn)
        {
            // Waits 1.5 s after switching on before scanning.
            await Task.Delay(1500);
            await RefreshAsync();
        }
        else
        {
            Networks.Clear();
            RaiseLists();
            Status = Loc.T("Turn Wi-Fi on to see the networks.");
            OnPropertyChanged(nameof(HasStatus));
        }
    }

    private async Task ConnectAsync(WifiNetworkItem item)
    {
        if (_busy) return;
        IsBusy = true;
        Status = Loc.F("Connecting to {0}…", item.Name);
        OnPropertyChanged(nameof(HasStatus));
        // Tries without a password first. A NeedsPassword result opens the prompt for this network
        // through AfterConnectAsync.
        var result = await _wifi.ConnectAsync(item.Network, null);
        IsBusy = false;
        await AfterConnectAsync(item, result);
    }

    private async Task JoinWithPasswordAsync()
    {
        // Snapshot of the prompt target, since AfterConnectAsync may change AskingFor after the
        // await.
        var item = _askingFor;
        if (item == null || _busy) return;
        IsBusy = true;
        Status = Loc.F("Connecting to {0}…", item.Name);
        OnPropertyChanged(nameof(HasStatus));
        var result = await _wifi.ConnectAsync(item.Network, _password);
        IsBusy = false;
        await AfterConnectAsync(item, result);
    }

    /// <summary>
    /// Maps a connect result to panel state. Connected closes the prompt and rescans. NeedsPassword
    /// opens the prompt for this item. WrongPassword keeps the prompt and empties the field.
    /// UseWindows opens the Wi-Fi settings page. Every other result shows a failure message.
    /// </summary>
    private async Task AfterConnectAsync(WifiNetworkItem item, WifiService.ConnectResult result)
    {
        switch (result)
        {
            case WifiService.ConnectResult.Connected:
                AskingFor = null;
                Status = "";
                await RefreshAsync();
                break;
            case WifiService.ConnectResult.NeedsPassword:
                AskingFor = item;
                Status = "";
                break;
            case WifiService.ConnectResult.WrongPassword:
                Password = "";
                Status = Loc.T("That password didn’t work. Try again.");
                break;
            case WifiService.ConnectResult.UseWindows:
                Status = Loc.T("This network needs Windows’ own settings to connect (a user name or certificate).");
                WifiPanelViewModel.OpenWindows("ms-settings:network-wifi");
                break;
            default:
                Status = Loc.F("Couldn’t connect to {0}.", item.Name);
                break;
        }
        OnPropertyChanged(nameof(HasStatus));
    }

    private async Task DisconnectAsync()
    {
        // Disconnect does not set IsBusy. After an 800 ms pause the rescan refreshes the connected
        // flags and row commands.
        if (_busy) return;
        _wifi.Disconnect();
        await Task.Delay(800);
        await RefreshAsync();
    }

    private void Raise()
    {
        // Re-checks the panel commands and every row's connect and disconnect commands, because
        // all their CanExecute lambdas read _busy.
        foreach (var c in new ICommand?[] { ToggleCommand, RefreshCommand, JoinCommand })
            (c as RelayCommand)?.RaiseCanExecuteChanged();
        foreach (var n in Networks)
        {
            (n.ConnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (n.DisconnectCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    internal static void OpenWindows(string uri)
    {
        try
        {
            // Shell execution lets Windows open the ms-settings URI. The returned process handle
            // is disposed at once, and only Win32Exception and InvalidOperationException are
            // caught and logged.
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Log.Error("Could not open " + uri, ex);
        }
    }
}

/// <summary>A device row in the Bluetooth panel.</summary>
public sealed class BluetoothItem
{
    public BluetoothItem(BluetoothDeviceItem device, ICommand command)
    {
        Device = device;
        Command = command;
    }

    public BluetoothDeviceItem Device { get; }
    public string Name => Device.Name;
    public bool IsConnected => Device.Connected;

    /// <summary>
    /// Unpaired devices read "Ready to pair". Paired ones read "Connected" or the turn-on hint,
    /// depending on Device.Connected.
    /// </summary>
    public string Detail =>
        !Device.Paired ? Loc.T("Ready to pair")
        : IsConnected ? Loc.T("Connected")
        : Loc.T("Paired · turn it on to connect");

    /// <summary>
    /// The label follows pairing, matching the command the panel supplies: Remove for rows built
    /// from paired devices, Pair for nearby ones.
    /// </summary>
    public string ActionText => Device.Paired ? Loc.T("Remove") : Loc.T("Pair");
    public ICommand Command { get; }

    /// <summary>Picks a Segoe MDL2 device icon from the device's name. A name is only
    /// as good as the maker's, but it is enough to tell a headphone from a game
    /// controller, which is what the panel is for.</summary>
    public string DeviceGlyph => GlyphFor(Device.Name);

    internal static string GlyphFor(string name)
    {
        // Lower-cases the name, then checks the groups in order by substring, so the first match
        // wins. "Xbox Wireless Headset" hits "headset" before "xbox", and "Galaxy Buds" hits "bud"
        // before "galaxy".
        var n = name.ToLowerInvariant();
        bool Any(params string[] words) => words.Any(n.Contains);

        if (Any("bud", "headphone", "headset", "airpods", "earbud", "earphone",
                "wh-", "wf-", "beats", "quietcomfort", "jabra", "arctis"))
            return "\uE7F6"; // Headphone
        if (Any("controller", "gamepad", "xbox", "dualsense", "dualshock", "wireless controller",
                "joy-con", "8bitdo", "pro controller", "gamesir", "flydigi"))
            return "\uE7FC"; // Game
        if (Any("speaker", "soundbar", "jbl", "boom", "sonos", "soundlink"))
            return "\uE7F5"; // Speakers
        if (Any("mouse", "mx master", "trackpad"))
            return "\uE962"; // Mouse
        if (Any("keyboard", "keys"))
            return "\uE765"; // Keyboard
        if (Any("phone", "iphone", "galaxy", "pixel"))
            return "\uE8EA"; // Phone
        return "\uE702"; // Bluetooth, for anything else
    }
}

/// <summary>The Bluetooth panel: on and off, paired devices, and a way to add one.</summary>
public sealed class BluetoothPanelViewModel : DialogViewModel
{
    /// <summary>
    /// _searching is true only during a discovery run. It gates SearchCommand and feeds SearchText
    /// and IsWorking.
    /// </summary>
    private bool _noAdapter, _isOn, _busy, _searching;
    private string _status = "";
    /// <summary>
    /// Cancellation for the current discovery. It is replaced on each search and cancelled on
    /// close, on turning off, and after a successful pairing.
    /// </summary>
    private CancellationTokenSource? _search;

    public ObservableCollection<BluetoothItem> Paired { get; } = new();
    public ObservableCollection<BluetoothItem> Nearby { get; } = new();

    public BluetoothPanelViewModel()
    {
        ToggleCommand = new RelayCommand(() => ToggleAsync(), () => !_busy && !_noAdapter);
        SearchCommand = new RelayCommand(() => SearchAsync(), () => !_busy && !_searching && _isOn && !_noAdapter);
        MoreSettingsCommand = new RelayCommand(() => WifiPanelViewModel.OpenWindows("ms-settings:bluetooth"));
        CloseCommand = new RelayCommand(Close);
        // Closing the dialog stops any running discovery.
        CloseRequested += (_, _) => _search?.Cancel();
        _ = StartAsync();
    }

    public bool HasNearby => Nearby.Count > 0;

    public bool IsOn
    {
        get => _isOn;
        private set
        {
            if (SetProperty(ref _isOn, value))
            {
                OnPropertyChanged(nameof(ToggleText));
                OnPropertyChanged(nameof(Subtitle));
                Raise();
            }
        }
    }

    public string ToggleText => _isOn ? Loc.T("Bluetooth is on") : Loc.T("Bluetooth is off");

    public bool IsBusy
    {
        get => _busy;
        // IsWorking combines busy and searching for a single progress indicator.
        private set { if (SetProperty(ref _busy, value)) { OnPropertyChanged(nameof(IsWorking)); Raise(); } }
    }

    public bool IsSearching
    {
        get => _searching;
        private set
        {
            if (SetProperty(ref _searching, value))
            {
                OnPropertyChanged(nameof(SearchText));
                OnPropertyChanged(nameof(IsWorking));
                Raise();
            }
        }
    }

    public bool IsWorking => _busy || _searching;

    public bool HasPaired => Paired.Count > 0;

    public string Subtitle
    {
        get
        {
            // Same rule as the Wi-Fi subtitle: the first connected paired device, and only while
            // on.
            var connected = IsOn ? Paired.FirstOrDefault(p => p.IsConnected) : null;
            return connected != null ? Loc.F("Connected to {0}", connected.Name) : ToggleText;
        }
    }

    private void RaiseLists()
    {
        OnPropertyChanged(nameof(HasPaired));
        OnPropertyChanged(nameof(Subtitle));
    }

    public string SearchText => _searching ? Loc.T("Looking for devices…") : Loc.T("Add a device");

    public string Status
    {
        get => _status;
        private set { if (SetProperty(ref _status, value)) OnPropertyChanged(nameof(HasStatus)); }
    }

    public bool HasStatus => !string.IsNullOrEmpty(_status);

    public ICommand ToggleCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand MoreSettingsCommand { get; }
    public ICommand CloseCommand { get; }

    private async Task StartAsync()
    {
        // A PC whose scan found nothing here probably has no Bluetooth at all.
        if (RadioPresence.IsKnown && !RadioPresence.HasBluetooth)
        {
            _noAdapter = true;
            IsOn = false;
            Raise();
            Status = Loc.T("This PC has no Bluetooth.");
            return;
        }

        IsBusy = true;
        var on = await BluetoothService.IsOnAsync();
        // An unknown state is treated as on, so paired devices still load, along with a warning.
        IsOn = on ?? true;
        IsBusy = false;

        if (on == null)
            Status = Loc.T("Windows didn’t say whether Bluetooth is on. If nothing shows, "
                + "use Windows’ Bluetooth settings.");

        if (_isOn) await LoadPairedAsync();
        else Status = Loc.T("Turn Bluetooth on to see your devices.");
    }

    private async Task LoadPairedAsync()
    {
        var found = await BluetoothService.PairedAsync();
        Paired.Clear();
        foreach (var d in found)
            Paired.Add(PairedItem(d));
        RaiseLists();

        // The "no paired devices" hint is shown only when no other status is set. This keeps
        // messages such as the unknown-state warning or "X was removed" in place.
        if (found.Count == 0 && string.IsNullOrEmpty(_status))
            Status = Loc.T("No paired devices yet. Put your controller or headphones in pairing mode "
                + "and press Add a device.");
    }

    private BluetoothItem PairedItem(BluetoothDeviceItem device) =>
        new(device, new RelayCommand(() => RemoveAsync(device), () => !_busy));

    private async Task ToggleAsync()
    {
        IsBusy = true;
        var turningOn = !_isOn;
        var ok = await BluetoothService.SetOnAsync(turningOn);
        IsBusy = false;

        if (!ok)
        {
            Status = Loc.T("Windows didn’t let Melrizo turn Bluetooth on or off. "
                + "Use Windows’ Bluetooth settings.");
            return;
        }

        IsOn = turningOn;
        // Both directions clear the status and any nearby results.
        Status = "";
        Nearby.Clear();
        OnPropertyChanged(nameof(HasNearby));

        if (turningOn)
        {
            await LoadPairedAsync();
        }
        else
        {
            // Turning off cancels a running search as well as clearing the paired list.
            _search?.Cancel();
            Paired.Clear();
            RaiseLists();
            Status = Loc.T("Turn Bluetooth on to see your devices.");
        }
    }

    private async Task SearchAsync()
    {
        _search?.Cancel();
        // The local source lets the end-of-search check read this run's token even if a newer
        // search has replaced _search.
        var source = _search = new CancellationTokenSource();
        IsSearching = true;
        Status = Loc.T("Put the device in pairing mode. Devices found nearby show below.");
        Nearby.Clear();
        OnPropertyChanged(nameof(HasNearby));

        var dispatcher = System.Windows.Application.Current.Dispatcher;

        await BluetoothService.DiscoverAsync(
            device =>
            {
                // Each found device is posted to the application dispatcher, so Nearby is only
                // changed on the UI thread.
                _ = dispatcher.InvokeAsync(() =>
                {
                    // Drops repeats by device id, and devices whose name matches an already-paired
                    // one.
                    if (Nearby.Any(n => n.Device.Raw.Id == device.Raw.Id)) return;
                    if (Paired.Any(p => p.Name == device.Name)) return;
                    Nearby.Add(new BluetoothItem(device,
                        new RelayCommand(() => PairAsync(device), () => !_busy)));
                    OnPropertyChanged(nameof(HasNearby));
                });
            },
            TimeSpan.FromSeconds(15),
            source.Token);

        IsSearching = false;

        // The "none found" message appears only when the search ran to its end. A cancelled search
        // with no results leaves the status as it was.
        if (Nearby.Count == 0 && !source.IsCancellationRequested)
            Status = Loc.T("No devices found. Make sure the device is in pairing mode and try again.");
        else if (Nearby.Count > 0)
            Status = Loc.T("Choose a device to pair it.");
    }

    private async Task PairAsync(BluetoothDeviceItem device)
    {
        if (_busy) return;
        IsBusy = true;
        Status = Loc.F("Pairing {0}…", device.Name);
        var dispatcher = System.Windows.Application.Current.Dispatcher;

        // The PIN callback is posted to the dispatcher and shows the code on the status line.
        var result = await BluetoothService.PairAsync(device,
            pin => _ = dispatcher.InvokeAsync(() =>
                Status = Loc.F("Pairing {0}… Check that the device shows {1}.", device.Name, pin)));

        IsBusy = false;

        if (result == BluetoothService.PairResult.Paired)
        {
            // On success, the search stops, nearby results are cleared, and Paired is reloaded so
            // the device moves lists.
            _search?.Cancel();
            Status = Loc.F("{0} is paired.", device.Name);
            Nearby.Clear();
            OnPropertyChanged(nameof(HasNearby));
            await LoadPairedAsync();
        }
        else
        {
            Status = Loc.F("{0} couldn’t be paired. Put it in pairing mode and try again, "
                + "or use Windows’ Bluetooth settings.", device.Name);
        }
    }

    private async Task RemoveAsync(BluetoothDeviceItem device)
    {
        if (_busy) return;
        IsBusy = true;
        var removed = await BluetoothService.RemoveAsync(device);
        IsBusy = false;
        // Set before reloading so the reload's empty-list hint does not replace it.
        Status = removed
            ? Loc.F("{0} was removed.", device.Name)
            : Loc.F("{0} couldn’t be removed.", device.Name);
        await LoadPairedAsync();
    }

    private void Raise()
    {
        // Re-checks the panel commands and each row's command in both lists.
        foreach (var c in new ICommand?[] { ToggleCommand, SearchCommand })
            (c as RelayCommand)?.RaiseCanExecuteChanged();
        foreach (var d in Paired.Concat(Nearby))
            (d.Command as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
