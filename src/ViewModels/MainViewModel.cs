/*
 * Acts as the app shell. It builds every page view model and service and wires them together, then
 * routes all tab and side-menu navigation. It also owns the single dialog slot, the launch
 * overlay, the toast queue, the status bar (clock, battery, network, radios) and the controller
 * glyphs. Catalog library changes fan out to save sync, the genre scanner and the running-game
 * monitor. Navigate and NavigateSide both end in SelectTab, the only place that changes the
 * selected tab, and a _navigatingSide flag keeps the side menu from being reset mid-way.
 * InitializeAsync must run after the constructor; it loads the catalog and starts the background
 * work, and every startup offer waits on a timer until the app is active and idle.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Threading;
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.Services;
using Melrizo.Services.SaveSync;
using Melrizo.Services.Stores;

namespace Melrizo.ViewModels;

/// <summary>
/// Passes itself as the shell to GameController and AppsViewModel, which are built inside its
/// constructor.
/// </summary>
public sealed class MainViewModel : ObservableObject, IShell
{
    private readonly GameCatalog _catalog;
    private readonly AppSettings _settings;
    private readonly SettingsService _store;
    private readonly RunningGameMonitor _monitor;
    private readonly DispatcherTimer _toastTimer;
    private readonly DispatcherTimer _clockTimer;
    private readonly DispatcherTimer _reminderTimer;
    /// <summary>
    /// True for eight seconds after the hints are hidden; _reminderTimer clears it.
    /// </summary>
    private bool _isHintsReminderActive;
    private TabViewModel _selectedTab;
    private GameViewModel? _selectedGame;
    private GameViewModel? _currentGame;
    private bool _isControllerConnected;
    private bool _isToastVisible;
    private GlyphSet _glyphs;
    /// <summary>
    /// Time the current toast appeared; ShowToast uses it to work out how long that toast may still
    /// stay when another one is queued.
    /// </summary>
    private DateTime _toastShownUtc;
    private PowerInfo.Status _power;
    private NetworkStatus.Kind _network;
    /// <summary>
    /// False until the first network check completes, so the first result can show the offline
    /// toast even though nothing changed.
    /// </summary>
    private bool _networkKnown;
    private System.Windows.Input.ICommand? _openNetworkCommand;
    private System.Windows.Input.ICommand? _openBluetoothCommand;
    /// <summary>
    /// Set only while NavigateSide runs; Navigate and SelectTab then leave the side key alone,
    /// because NavigateSide sets the item's own key afterwards.
    /// </summary>
    private bool _navigatingSide;
    private string _clockText = "";
    /// <summary>
    /// Counts UpdateClock calls; every twentieth one writes a health line to the log.
    /// </summary>
    private int _clockTicks;
    private string _toastMessage = "";
    /// <summary>
    /// Toasts waiting behind the visible one; ShowToast keeps at most three and drops the oldest.
    /// </summary>
    private readonly Queue<string> _toasts = new();
    private string _sideKey = "home";
    /// <summary>
    /// Last side key other than "settings", which StepTab returns to when it leaves settings in the
    /// Modern theme.
    /// </summary>
    private string _lastSideKey = "home";
    /// <summary>
    /// Lowest battery threshold already warned about; 101 means armed, above both the 20 and 10
    /// thresholds.
    /// </summary>
    private int _lastBatteryWarning = 101;

    public MainViewModel(GameCatalog catalog, GameLauncher launcher, FileDialogService files,
        Melrizo.Services.Stores.StoreScanService scanner, RunningGameMonitor monitor,
        AppSettings settings, SettingsService store, ThemeService theme, IWindowService window,
        DeviceProfile device)
    {
        _catalog = catalog;
        _settings = settings;
        _store = store;
        _monitor = monitor;
        Device = device;
        // Uses the family saved at the last run so the first glyphs match the player's input
        // before any controller is detected; an unset or unknown value falls back to Unknown.
        _glyphs = GlyphSet.For(Enum.TryParse<ControllerFamily>(settings.LastInputFamily, out var last)
            ? last : ControllerFamily.Unknown);
        Backdrop = new BackdropViewModel(settings) { EnsureHero = g => _catalog.EnsureHeroAsync(g) };
        // The controller receives this shell and the shared services; most of the pages below take
        // it as their action handler.
        Controller = new GameController(catalog, launcher, files, this, settings, scanner, monitor, store);
        Home = new HomeViewModel(catalog, Controller, settings);
        // The callback saves the shared settings object, which the library uses for its persisted
        // preferences.
        Library = new LibraryViewModel(catalog, Controller, settings, () => store.Save(settings));
        FavoritesLibrary = new LibraryViewModel(catalog, Controller, settings, () => store.Save(settings), favoritesPage: true);
        // Reports whether a game already appears in one of the Home rows; the favorites page also
        // counts games on the main library's first screen.
        Library.ShownElsewhere = g => Home.Installed.Contains(g) || Home.Favorites.Contains(g)
            || Home.Recent.Contains(g) || Home.Ps5Row.Contains(g) || Home.JumpBackInRow.Contains(g);
        FavoritesLibrary.ShownElsewhere = g => Home.Installed.Contains(g) || Home.Favorites.Contains(g)
            || Home.Recent.Contains(g) || Home.Ps5Row.Contains(g) || Home.JumpBackInRow.Contains(g)
            || Library.FirstScreenGames.Contains(g);
        // A sort change on either library page is passed to the other page so both stay in step.
        Library.SortChanged += (_, _) => FavoritesLibrary.OnSortChanged();
        FavoritesLibrary.SortChanged += (_, _) => Library.OnSortChanged();
        Settings = new SettingsViewModel(settings, store, theme, window, ShowToast, catalog, Controller, device, Backdrop);
        Apps = new AppsViewModel(settings, this, files, () => store.Save(settings));
        SaveSync = new SaveSyncService(settings);
        Controller.SaveSync = SaveSync;
        // The panel is attached after SaveSync exists, because it needs the service and the dialog
        // and toast callbacks.
        Settings.SaveSync = new SaveSyncPanelViewModel(settings, store, SaveSync, ShowDialog, ShowToast);
        // An incoming pair request opens a dialog and returns the dialog's pending decision to the
        // save-sync service.
        SaveSync.IncomingPairHandler = request =>
        {
            var dialog = new IncomingPairViewModel(request, SaveSync);
            ShowDialog(dialog);
            return dialog.Decision;
        };
        // Changes raised before the catalog finishes loading are ignored; InitializeAsync hands
        // over the full list once loading is done.
        _catalog.LibraryChanged += (_, _) =>
        {
            if (_catalog.IsLoaded) SaveSync.UpdateLibrary(_catalog.Games.Select(g => g.Game));
        };
        Settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SettingsViewModel.HasUpdateBadge)) OnPropertyChanged(nameof(HasUpdateBadge));
            // Any of these three settings can change whether cards are square, so the cover shape
            // is worked out again.
            if (e.PropertyName is nameof(SettingsViewModel.SquareCovers)
                or nameof(SettingsViewModel.HasApiKey) or nameof(SettingsViewModel.XboxTallCovers))
                UpdateSquareCovers(true);
        };
        // Initial shape with refresh false: it returns early unless the static flag differs from
        // the computed value.
        UpdateSquareCovers(false);
        Settings.ControllerIconsChanged += (_, _) => RefreshGlyphs();
        Settings.GameLogosChanged += (_, _) => Home.OnGameLogosChanged();
        Controller.AccountsDialogFactory = () =>
            new AccountsViewModel(Settings, Controller);
        // Opening setup from elsewhere marks it as offered first, which also cancels the pending
        // startup offer so it cannot appear a second time.
        Controller.SetupDialogFactory = () => { MarkSetupOffered(); return new SetupViewModel(Settings, new AccountsViewModel(Settings, Controller),
            Controller, full: true, () => _settings, () => Glyphs); };
        Home.Navigate = Navigate;
        GenreFinder = new Melrizo.Services.GenreScanner(catalog, Controller.Details, settings);
        GenreFinder.GenresChanged += () => { Home.RebuildCategories(); Library.OnGenresChanged(); };
        // Each loaded library change restarts the genre scan; the scan's own GenresChanged event
        // rebuilds the categories.
        _catalog.LibraryChanged += (_, _) => { if (_catalog.IsLoaded) GenreFinder.Kick(); };
        Controller.ExitMelrizo = () => window.Exit();
        Home.RequestExit = () => Controller.ShowPowerMenu();
        Controller.CollectionsChanged += (_, _) => Library.OnCollectionsChanged();
        Tabs = new ObservableCollection<TabViewModel>
        {
            new("home", Loc.T("Home"), Home),
            new("library", Loc.T("Library"), Library),
            new("favorites", Loc.T("Favorites"), FavoritesLibrary),
            new("apps", Loc.T("Apps"), Apps),
            new("settings", Loc.T("Settings"), Settings),
        };
        // The device page exists only on that device profile; UpdateDeviceTab decides whether it
        // also gets a tab.
        DevicePage = device.IsRogXboxAllyX ? new DeviceViewModel(device) : null;
        // Home starts selected directly, without SelectTab, so none of SelectTab's leave and enter
        // steps run at startup.
        _selectedTab = Tabs[0];
        _selectedTab.IsSelected = true;
        SelectTabCommand = new RelayCommand(p => { if (p is TabViewModel t) SelectTab(t); });
        // One command is shared by every side item; it receives the item as its parameter.
        var sideCommand = new RelayCommand(p => { if (p is SideNavItem s) NavigateSide(s); });
        SideItems = new ObservableCollection<SideNavItem>
        {
            new("home", Loc.T("Home"), "\uE80F", "home", sideCommand),
            new("library", Loc.T("Library"), "\uE8F1", "library|all", sideCommand),
            new("installed", Loc.T("Installed"), "\uE896", "library|installed", sideCommand),
            new("recent", Loc.T("Recent"), "\uE823", "library|recent", sideCommand),
            new("favorites", Loc.T("Favorites"), "\uE734", "favorites", sideCommand),
            new("apps", Loc.T("Apps"), "\uE71D", "apps", sideCommand),
            new("settings", Loc.T("Settings"), "\uE713", "settings", sideCommand),
        };
        SetSideKey("home");
        Settings.DeviceTabChanged += (_, _) => UpdateDeviceTab();
        // Adds the device tab and side item now if the settings already ask for them.
        UpdateDeviceTab();
        OpenSettingsCommand = new RelayCommand(() => SelectTab("settings"));
        OpenSearchCommand = new RelayCommand(() => { SelectTab("library"); SearchRequested?.Invoke(this, EventArgs.Empty); });
        // The three-second interval is only a placeholder; Display sets the real length for each
        // toast.
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _toastTimer.Tick += (_, _) => NextToast();

        // Home's featured game changed, possibly after a library change, so any stale selection is
        // dropped before the backdrop game is worked out again.
        Home.FeaturedChanged += (_, _) =>
        {
            // The listed game may have been removed from the library; never keep a detached one.
            if (_selectedGame != null && !_catalog.Shown.Contains(_selectedGame))
            {
                _selectedGame = null;
                Home.SetSelected(null);
            }
            UpdateCurrentGame();
        };
        _catalog.ArtChanged += art =>
        {
            // Only the game the background shows needs a refresh.
            if (art == _currentGame && _settings.ActiveBackground == "Game art")
                Backdrop.RefreshAsync();
        };
        // Unlike the handlers above, this one does not wait for IsLoaded; the monitor gets the
        // current list on every change.
        _catalog.LibraryChanged += (_, _) => _monitor.UpdateGames(_catalog.Games.Select(g => g.Game));
        _monitor.RunningGameChanged += Controller.OnRunningGameChanged;
        RefreshGlyphs();
        _reminderTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _reminderTimer.Tick += (_, _) =>
        {
            _reminderTimer.Stop();
            IsHintsReminderActive = false;
        };
        // First start moves the stage 0→1 and keeps the hints; the second start moves it 1→2 and
        // turns the hints off; later starts change nothing.
        if (_settings.HintsIntroStage == 0)
        {
            _settings.HintsIntroStage = 1;
            _store.Save(_settings);
        }
        else if (_settings.HintsIntroStage == 1)
        {
            _settings.HintsIntroStage = 2;
            _settings.ShowControllerHints = false;
            _store.Save(_settings);
        }
        Settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SettingsViewModel.ShowControllerHints)) ShowHintsReminderBriefly();
        };
        // Runs once at startup, so a player whose hints are off sees the reminder for eight
        // seconds.
        ShowHintsReminderBriefly();
        // Fifteen-second ticks; twenty ticks make the five-minute health log interval in
        // UpdateClock.
        _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _clockTimer.Tick += (_, _) => UpdateClock();
        _clockTimer.Start();
        UpdateClock();
        // Started without awaiting; the method catches and logs its own failures.
        RefreshNetworkAsync();
        // Address changes can be raised off the UI thread, so the check is posted to the
        // dispatcher; during shutdown Application.Current may be null and the post is skipped.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (_, _) =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(RefreshNetworkAsync);
        RadioPresence.Changed += () => System.Windows.Application.Current?.Dispatcher.BeginInvoke(OnRadiosChanged);
        // Starts from the adapter presence saved at the last run; OnRadiosChanged stores any newer
        // result.
        RadioPresence.Start(_settings.HasWifiAdapter, _settings.HasBluetoothAdapter);
        // While the app rests, the periodic timers stop and the Vault image is released; returning
        // restarts them and reloads the Vault art after a short delay.
        AppActivity.Changed += () =>
        {
            if (AppActivity.IsResting)
            {
                _clockTimer.Stop();
                _setupTimer?.Stop();
                _vaultIntroTimer?.Stop();
                if (IsVaultTheme) Backdrop.ReleaseVaultImage();
            }
            else
            {
                // Back from rest: show the time now, not up to 15 s later.
                UpdateClock();
                _clockTimer.Start();
                _vaultIntroTimer?.Start();
                _setupTimer?.Start();
                if (IsVaultTheme) { Backdrop.RetryArt(); Backdrop.RefreshAsync(150); }
            }
        };
        // Every property that depends on the theme name is raised again, and the clock format and
        // cover shape are recomputed for the new theme.
        UiThemes.Changed += () =>
        {
            OnPropertyChanged(nameof(ThemeName));
            OnPropertyChanged(nameof(IsPspTheme));
            OnPropertyChanged(nameof(IsXboxTheme));
            OnPropertyChanged(nameof(IsPs5Theme));
            OnPropertyChanged(nameof(IsSwitchTheme));
            OnPropertyChanged(nameof(IsModernTheme));
            OnPropertyChanged(nameof(IsLumenTheme));
            OnPropertyChanged(nameof(IsVaultTheme));
            OnPropertyChanged(nameof(PageHints));
            OnPropertyChanged(nameof(HasCinematicHeader));
            OnPropertyChanged(nameof(SupportsGameLogos));
            OnPropertyChanged(nameof(ShowGenericHeaderRight));
            OnPropertyChanged(nameof(ShowHeaderSettings));
            OnPropertyChanged(nameof(ShowTabs));
            OnPropertyChanged(nameof(ShowPageTitle));
            OnPropertyChanged(nameof(ShowHeader));
            Home.OnThemeChanged();
            UpdateClock();
            UpdateSquareCovers();
        };
    }

    // Library cards change shape per theme and preference.
    private void UpdateSquareCovers(bool refresh = true)
    {
        var square = Settings.SquareCovers && Settings.HasApiKey
            && (UiThemes.Current is "Nebula" or "Hybrid"
                || (UiThemes.Current == "Xbox Ally" && !Settings.XboxTallCovers));
        if (GameViewModel.UseSquareCovers == square && !refresh) return;
        var changed = GameViewModel.UseSquareCovers != square;
        GameViewModel.UseSquareCovers = square;
        if (changed) foreach (var g in _catalog.Games) g.RefreshTile();
    }

    public string ClockText { get => _clockText; private set => SetProperty(ref _clockText, value); }
    public bool HasBattery => _power.HasBattery;
    public string BatteryPercentText => _power.HasBattery ? $"{_power.Percent}%" : "";
    public bool IsBatteryCharging => _power.HasBattery && _power.Charging;
    public bool IsBatteryLow => _power.HasBattery && !_power.Charging && _power.Percent <= 15;
    /// <summary>
    /// Maps the percentage to one of eleven levels. For example, 47 % gives level 4, so 0xE850 + 4
    /// while discharging or 0xE85A + 4 while charging; 100 % gives level 10 and a fixed glyph.
    /// Values out of range are clamped to 0–10.
    /// </summary>
    public string BatteryGlyph
    {
        get
        {
            var level = Math.Clamp(_power.Percent / 10, 0, 10);
            return _power.Charging
                ? (level < 10 ? char.ConvertFromUtf32(0xE85A + level) : "\uE83E")
                : (level < 10 ? char.ConvertFromUtf32(0xE850 + level) : "\uE83F");
        }
    }
    /// <summary>
    /// Wifi, Wired and any other non-offline kind count as online.
    /// </summary>
    public bool IsOnline => _network != NetworkStatus.Kind.Offline;
    public bool HasWifi => RadioPresence.HasWifi;
    public bool HasBluetooth => RadioPresence.HasBluetooth;

    /// <summary>
    /// Runs on the dispatcher. Presence is saved only once it is known and differs from what
    /// settings hold, so repeated events do not write the file again.
    /// </summary>
    private void OnRadiosChanged()
    {
        OnPropertyChanged(nameof(HasWifi));
        OnPropertyChanged(nameof(HasBluetooth));
        // Remember the result so the next start already knows the radios.
        if (!RadioPresence.IsKnown) return;
        if (_settings.HasWifiAdapter == RadioPresence.HasWifi && _settings.HasBluetoothAdapter == RadioPresence.HasBluetooth) return;
        _settings.HasWifiAdapter = RadioPresence.HasWifi;
        _settings.HasBluetoothAdapter = RadioPresence.HasBluetooth;
        _store.Save(_settings);
    }
    /// <summary>
    /// Only a wired link gets its own glyph; Wi-Fi and offline share the other one, and NetworkTip
    /// tells them apart.
    /// </summary>
    public string NetworkGlyph => _network == NetworkStatus.Kind.Wired ? "\uE839" : "\uE701";
    public string NetworkTip => _network switch
    {
        NetworkStatus.Kind.Wifi => Loc.T("Wi-Fi connected. Click to choose a network."),
        NetworkStatus.Kind.Wired => Loc.T("Wired connection. Click for network options."),
        _ => Loc.T("Not connected. Click to choose a Wi-Fi network."),
    };
    /// <summary>
    /// Created on first use and then reused.
    /// </summary>
    public System.Windows.Input.ICommand OpenNetworkCommand =>
        _openNetworkCommand ??= new RelayCommand(() => ShowDialog(new WifiPanelViewModel()));
    public System.Windows.Input.ICommand OpenBluetoothCommand =>
        _openBluetoothCommand ??= new RelayCommand(() => ShowDialog(new BluetoothPanelViewModel()));

    public bool IsModernTheme => UiThemes.Current == "Modern";
    public bool ShowHeader => !IsModernTheme;

    // Finds each game's genres from its store's tags; a library change starts it again.
    public Melrizo.Services.GenreScanner GenreFinder { get; }

    public ObservableCollection<SideNavItem> SideItems { get; }
    public string SideKey => _sideKey;
    public event EventHandler? SideKeyChanged;

    /// <summary>
    /// Marks only the item whose key matches and notifies the view. "settings" is never stored as
    /// the last side key, so StepTab can return to the section the player came from.
    /// </summary>
    private void SetSideKey(string key)
    {
        _sideKey = key;
        if (key != "settings") _lastSideKey = key;
        foreach (var item in SideItems) item.IsSelected = item.Key == key;
        OnPropertyChanged(nameof(SideKey));
        SideKeyChanged?.Invoke(this, EventArgs.Empty);
    }

    // Entries in the side menu may carry preset/filter state (Library, Library > Installed,
    // Library > Recently Played); selecting one behaves just like choosing the matching chip.
    private void NavigateSide(SideNavItem item)
    {
        _navigatingSide = true;
        try { Navigate(item.Target); }
        finally { _navigatingSide = false; }
        SetSideKey(item.Key);
    }

    // Target formats: a plain tab key ("home", "library", "favorites", "apps", "settings"),
    // or "tab|detail": the Library applies the detail as a preset, Home moves focus to it.
    public void Navigate(string key)
    {
        if (key == "library|favorites") key = "favorites";
        var parts = key.Split('|', 2);
        var tab = parts[0];
        if (tab == "library" && parts.Length == 2) Library.ApplyPreset(parts[1]);
        // Read before SelectTab, because afterwards the selected key normally equals tab;
        // reselecting Library asks the page for focus instead.
        var reselect = _selectedTab.Key == tab;
        SelectTab(tab);
        // The sidebar stays put while you browse inside the Library (its Games/Installed/
        // Recently Played items only reflect the preset chosen when it was opened).
        if (tab == "home" && parts.Length == 2) Home.RequestFocus(parts[1]);
        else if (reselect && tab == "library") PageFocusRequested?.Invoke(this, EventArgs.Empty);
        if (!_navigatingSide)
            SetSideKey(tab == "library" && parts.Length == 2
                ? parts[1] switch { "installed" => "installed", "recent" => "recent", _ => "library" }
                : tab);
    }
    /// <summary>
    /// Raised when the Library is chosen again while already open.
    /// </summary>
    public event EventHandler? PageFocusRequested;

    /// <summary>
    /// NetworkStatus.Current runs on the thread pool. The offline toast shows on the first check or
    /// when going offline; "Back online" shows only after a later check follows an offline state.
    /// An unchanged result after the first check returns early, so battery values are not refreshed
    /// by that call.
    /// </summary>
    private async Task RefreshNetworkAsync()
    {
        try
        {
            var value = await Task.Run(NetworkStatus.Current);
            var firstCheck = !_networkKnown;
            _networkKnown = true;
            if (value == _network && !firstCheck) return;
            var wasOnline = IsOnline;
            _network = value;
            UpdateStatus();
            if (!IsOnline && (firstCheck || wasOnline))
                ShowToast(Loc.T("No internet connection. Melrizo shows what it has saved; covers, genres and trailers need internet."));
            else if (IsOnline && !firstCheck && !wasOnline)
                ShowToast(Loc.T("Back online."));
        }
        catch (Exception ex) { Log.Error("Network state check failed", ex); }
    }

    /// <summary>
    /// Reads power again on every call; the clock tick and network changes both reach it, so
    /// battery state updates about every fifteen seconds.
    /// </summary>
    private void UpdateStatus()
    {
        _power = PowerInfo.Read();
        WarnBattery();
        OnPropertyChanged(nameof(HasBattery));
        OnPropertyChanged(nameof(BatteryPercentText));
        OnPropertyChanged(nameof(IsBatteryCharging));
        OnPropertyChanged(nameof(IsBatteryLow));
        OnPropertyChanged(nameof(BatteryGlyph));
        OnPropertyChanged(nameof(IsOnline));
        OnPropertyChanged(nameof(NetworkGlyph));
        OnPropertyChanged(nameof(NetworkTip));
    }
    public string ThemeName => UiThemes.Current;
    public bool IsPspTheme => UiThemes.Current == "Waves";
    public bool IsXboxTheme => UiThemes.Current == "Xbox Ally";
    public bool IsPs5Theme => UiThemes.Current == "Nebula";
    public bool IsSwitchTheme => UiThemes.Current == "Hybrid";
    public bool IsLumenTheme => UiThemes.Current == "Lumen";
    public bool IsVaultTheme => UiThemes.Current == "Vault";
    public bool HasCinematicHeader => IsLumenTheme || IsVaultTheme;
    /// <summary>
    /// Gives internal code direct access to the catalog.
    /// </summary>
    internal GameCatalog VaultCatalog => _catalog;
    public bool SupportsGameLogos => IsPs5Theme || IsLumenTheme || IsVaultTheme;
    public bool ShowGenericHeaderRight => !IsPs5Theme && !IsModernTheme;
    public bool ShowHeaderSettings => !IsSwitchTheme;
    // Tabs for the optional PS5-style bar, in the same order as the generic top bar.
    public System.Collections.Generic.IEnumerable<TabViewModel> PageTabs
        => Tabs.Where(t => t.Key != "settings");
    public System.Collections.Generic.IEnumerable<TabViewModel> Ps5Tabs => PageTabs;
    // Only the Melrizo theme shows the generic tab bar.
    public bool ShowTabs => UiThemes.Current == "Melrizo";
    // Page tabs already make the section clear; the centered title would be redundant.
    public bool ShowPageTitle => !ShowTabs && !IsPs5Theme && !IsModernTheme
        && !IsLumenTheme && !IsVaultTheme
        && _selectedTab.Key is not ("home" or "device");

    public DeviceViewModel? DevicePage { get; }
    public bool IsDeviceTabSupported => DevicePage != null;
    /// <summary>
    /// Needs both a supported device and the user's setting; IsDeviceTabSupported ignores the
    /// setting.
    /// </summary>
    public bool HasDeviceTab => DevicePage != null && _settings.ShowDeviceTab;
    public bool IsDevicePage => _selectedTab.Key == "device";
    public event EventHandler? DeviceTabChanged;
    /// <summary>
    /// When the wanted state already matches whether a device tab exists, only Home's flag is
    /// synced. On removal, selection, the last page and the last side key are first moved off the
    /// device tab, so StepTab and LeaveSettings cannot return to a tab that is gone.
    /// </summary>
    private void UpdateDeviceTab()
    {
        var existing = Tabs.FirstOrDefault(t => t.Key == "device");
        var wanted = HasDeviceTab;
        if (wanted == (existing != null))
        {
            Home.ShowDevice = wanted;
            return;
        }

        if (wanted && DevicePage != null)
        {
            Tabs.Add(new TabViewModel("device", Loc.T("Device"), DevicePage));
            // Inserted just before Settings so Settings stays the last side item.
            var index = SideItems.IndexOf(SideItems.First(i => i.Key == "settings"));
            SideItems.Insert(index, new SideNavItem("device", Loc.T("Device"),
                "\uE7FC", "device", new RelayCommand(p => { if (p is SideNavItem item) NavigateSide(item); })));
        }
        else if (existing != null)
        {
            if (ReferenceEquals(_selectedTab, existing))
                SelectTab(Tabs.First(t => t.Key == "home"));
            if (ReferenceEquals(_lastPageTab, existing))
                _lastPageTab = Tabs.First(t => t.Key == "home");
            if (_lastSideKey == "device") _lastSideKey = "home";
            DevicePage?.Leave();
            Tabs.Remove(existing);
            var item = SideItems.FirstOrDefault(i => i.Key == "device");
            if (item != null) SideItems.Remove(item);
        }

        Home.ShowDevice = wanted;
        OnPropertyChanged(nameof(PageTabs));
        OnPropertyChanged(nameof(Ps5Tabs));
        OnPropertyChanged(nameof(HasDeviceTab));
        DeviceTabChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// The first call logs at once, then every twentieth. Theme changes and the return from rest
    /// also call this method, so the five-minute spacing is approximate; "&gt;&gt; 20" turns bytes
    /// into whole megabytes.
    /// </summary>
    private void UpdateClock()
    {
        // Managed growth is the clearest, cheapest leak telltale; one line every five
        // minutes shows the trend without flooding the log. C0/C1/C2 split routine
        // collections from full ones and handles catch native leaks.
        if (++_clockTicks % 20 == 0 || _clockTicks == 1)
        {
            using var proc = Process.GetCurrentProcess();
            Log.Info($"Health: working set {proc.WorkingSet64 >> 20} MB, managed {GC.GetTotalMemory(false) >> 20} MB, "
                + $"GC {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)}, handles {proc.HandleCount}");
        }
        // The PSP-style status bar shows the date next to the time.
        var now = DateTime.Now;
        // Format d/M gives, for example, "5/3" next to the short time.
        ClockText = UiThemes.Current == "Waves" ? $@"{now:d/M}  {now:t}" : $"{now:t}";
        UpdateStatus();
    }
    public event EventHandler? TabChanged;
    public event EventHandler? DialogChanged;
    public event EventHandler? LaunchingChanged;
    /// <summary>
    /// Null unless a Library or Favorites page is current.
    /// </summary>
    public LibraryViewModel? CurrentLibrary => _selectedTab.Page as LibraryViewModel;
    public GameController Controller { get; }
    public BackdropViewModel Backdrop { get; }
    public DeviceProfile Device { get; }
    public DialogViewModel? Dialog { get; private set; }
    public bool IsDialogOpen => Dialog != null;
    public GameViewModel? LaunchingGame { get; private set; }
    public bool IsLaunching => LaunchingGame != null;
    /// <summary>
    /// Tab changes are refused while this is true; setup, Vault and update prompts also wait on it.
    /// </summary>
    public bool IsInputBlocked => IsDialogOpen || IsLaunching;
    public HomeViewModel Home { get; }
    public AppsViewModel Apps { get; }
    public LibraryViewModel Library { get; }
    public LibraryViewModel FavoritesLibrary { get; }
    public SettingsViewModel Settings { get; }
    public bool HasUpdateBadge => Settings.HasUpdateBadge;
    public ObservableCollection<TabViewModel> Tabs { get; }
    public System.Windows.Input.ICommand SelectTabCommand { get; }
    public System.Windows.Input.ICommand OpenSettingsCommand { get; }
    public System.Windows.Input.ICommand OpenSearchCommand { get; }

    public event EventHandler? SearchRequested;
    public TabViewModel SelectedTab => _selectedTab;
    public object CurrentPage => _selectedTab.Page;
    /// <summary>
    /// PageHints is derived from the glyphs, so it is raised again whenever they change.
    /// </summary>
    public GlyphSet Glyphs { get => _glyphs; private set { if (SetProperty(ref _glyphs, value)) OnPropertyChanged(nameof(PageHints)); } }

    // On the Vault theme's Home and Favorites pages, platform switching gets its own
    // entry after the first five hints.
    public IReadOnlyList<HintItem> PageHints
    {
        get
        {
            var hints = Glyphs.Hints;
            if (!IsVaultTheme || _selectedTab.Key is not ("home" or "favorites")) return hints;
            var copy = hints.ToList();
            var at = Math.Min(copy.Count, 5);
            copy.Insert(at, new HintItem(new[] { Glyphs.PrevJump, Glyphs.NextJump }, Loc.T("Platform")));
            return copy;
        }
    }

    public bool IsControllerConnected
    {
        get => _isControllerConnected;
        private set => SetProperty(ref _isControllerConnected, value);
    }

    public string ToastMessage
    {
        get => _toastMessage;
        private set => SetProperty(ref _toastMessage, value);
    }

    public bool IsToastVisible
    {
        get => _isToastVisible;
        private set => SetProperty(ref _isToastVisible, value);
    }

    public SaveSyncService SaveSync { get; }

    /// <summary>
    /// Setup and release notes are queued first, but their timers wait for the load. Games go to
    /// the monitor and to save sync before each is started. The update check runs without being
    /// awaited. The Vault introduction is queued last, after a full setup offer may already have
    /// marked it as seen.
    /// </summary>
    public async Task InitializeAsync()
    {
        QueueSetupAssistant();
        QueueReleaseThanks();
        await _catalog.LoadAsync();
        if (_catalog.RestoredFromBackup) ShowToast(Loc.T("Your library file was damaged, so Melrizo restored it from its backup copy."));
        _monitor.UpdateGames(_catalog.Games.Select(g => g.Game));
        _monitor.Start();
        SaveSync.UpdateLibrary(_catalog.Games.Select(g => g.Game));
        if (_settings.SaveSyncEnabled) SaveSync.Start();
        await Backdrop.RefreshAsync();
        GenreFinder.Kick();
        Settings.CanAskNow = () => !IsInputBlocked;
        Settings.AutoCheckForUpdateAsync();
        QueueVaultIntroduction();
    }

    public bool IsHintsReminderActive
    {
        get => _isHintsReminderActive;
        private set => SetProperty(ref _isHintsReminderActive, value);
    }

    /// <summary>
    /// A reminder only matters when hints are hidden; turning them on clears it at once, and each
    /// call restarts the eight-second window.
    /// </summary>
    private void ShowHintsReminderBriefly()
    {
        _reminderTimer.Stop();
        if (Settings.ShowControllerHints) { IsHintsReminderActive = false; return; }
        IsHintsReminderActive = true;
        _reminderTimer.Start();
    }

    private DispatcherTimer? _vaultIntroTimer;
    private DispatcherTimer? _setupTimer;

    /// <summary>
    /// Retries every two seconds until nothing blocks input, the app is active and no game runs.
    /// The version is recorded before the theme check, so players already on Vault are marked
    /// without seeing a dialog.
    /// </summary>
    private void QueueVaultIntroduction()
    {
        if (!VaultIntroduction.ShouldOffer(_settings.VaultIntroductionVersion)) return;
        // Let the library finish opening; the windows first show is not a fair moment.
        _vaultIntroTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _vaultIntroTimer.Tick += (_, _) =>
        {
            if (!VaultIntroduction.CanShow(_settings.VaultIntroductionVersion,
                    IsInputBlocked, AppActivity.IsResting, Controller.RunningGame != null)) return;
            _vaultIntroTimer?.Stop();
            _vaultIntroTimer = null;
            _settings.VaultIntroductionVersion = VaultIntroduction.Version;
            _store.Save(_settings);
            if (UiThemes.Current == "Vault") return;
            ShowDialog(new VaultIntroViewModel(() =>
            {
                // Accepting switches to Vault and opens Home.
                Settings.SetTheme("Vault");
                SelectTab("home");
            }));
        };
        // Left stopped while resting; AppActivity.Changed starts it later.
        if (!AppActivity.IsResting) _vaultIntroTimer.Start();
    }

    // One toast after an update, shown once the app is active and no game runs. The
    // version is recorded here, not when the toast appears.
    private void QueueReleaseThanks()
    {
        var before = _settings.LastVersion;
        var note = ReleaseThanks.Take(_settings);
        if (_settings.LastVersion != before) _store.Save(_settings);
        if (note == null) return;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        timer.Tick += (_, _) =>
        {
            if (AppActivity.IsResting || Controller.RunningGame != null) return;
            timer.Stop();
            ShowToast(note);
        };
        timer.Start();
    }

    // Waits for a quiet moment after startup, then offers the full setup or the shorter
    // prompt to improve the experience.
    private void QueueSetupAssistant()
    {
        var offer = SetupAssistant.Decide(_settings);
        if (offer == SetupOffer.None)
        {
            // Nothing to offer: record this version as offered.
            if (_settings.SetupVersion < 1)
            {
                _settings.SetupVersion = 1;
                _store.Save(_settings);
            }
            return;
        }
        // The setup greeting is this session's welcome; the Vault introduction must not
        // follow it up with a second one.
        if (offer == SetupOffer.Full) _settings.VaultIntroductionVersion = VaultIntroduction.Version;
        _setupTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _setupTimer.Tick += (_, _) =>
        {
            if (!SetupAssistant.CanShow(IsInputBlocked, AppActivity.IsResting, Controller.RunningGame != null)) return;
            // Decide again at the moment of showing.
            var now = SetupAssistant.Decide(_settings);
            // Stops and drops this timer so the offer cannot come back in this session, even when
            // the new decision is None.
            MarkSetupOffered();
            if (now == SetupOffer.None) return;
            if (now == SetupOffer.Full)
                ShowDialog(new SetupViewModel(Settings, new AccountsViewModel(Settings, Controller),
                    Controller, full: true, () => _settings, () => Glyphs));
            else
                ShowDialog(new ImproveExperienceViewModel(_settings, () =>
                    ShowDialog(new SetupViewModel(Settings, new AccountsViewModel(Settings, Controller),
                        Controller, full: false, () => _settings, () => Glyphs))));
        };
        if (!AppActivity.IsResting) _setupTimer.Start();
        // Parked for a resting app, like every timer here; AppActivity.Changed restarts it.
    }

    // Called whenever an offer is decided rather than waited for: nothing may be offered a
    // second time in the same session.
    private void MarkSetupOffered()
    {
        _setupTimer?.Stop();
        _setupTimer = null;
        if (_settings.SetupVersion >= 1) return;
        _settings.SetupVersion = 1;
        _store.Save(_settings);
    }

    /// <summary>
    /// Clears the cached family so the next Auto refresh detects the pad again; connecting counts
    /// as using the controller, disconnecting as not.
    /// </summary>
    public void SetControllerConnected(bool connected)
    {
        IsControllerConnected = connected;
        _padFamily = null;
        SetControllerInUse(connected);
        RefreshGlyphs();
    }

    // Which device the player is actually using: input switches it (Steam Big Picture's
    // model) and the glyphs follow.
    public bool ControllerInUse => _controllerInUse;
    public event Action<bool>? ControllerInUseChanged;
    private bool _controllerInUse;
    private ControllerFamily? _padFamily;

    /// <summary>
    /// Raises the event only on a real change.
    /// </summary>
    private void SetControllerInUse(bool value)
    {
        if (_controllerInUse == value) return;
        _controllerInUse = value;
        ControllerInUseChanged?.Invoke(value);
    }

    /// <summary>
    /// Switching between keyboard and pad updates the glyphs only in Auto, and with persist false,
    /// so these frequent switches do not write settings.
    /// </summary>
    public void NoteInput(bool fromController)
    {
        if (_controllerInUse == fromController) return;
        SetControllerInUse(fromController);
        if (_settings.ControllerGlyphs == "Auto") RefreshGlyphs(persist: false);
    }

    // An explicit choice wins; in Auto, keyboard glyphs show until a connected controller
    // is in use, then its detected family.
    private void RefreshGlyphs(bool persist = true)
    {
        var family = _settings.ControllerGlyphs switch
        {
            "Xbox" => ControllerFamily.Xbox,
            "PlayStation" => ControllerFamily.PlayStation,
            "Switch" => ControllerFamily.Switch,
            "Keyboard" => ControllerFamily.Keyboard,
            _ => !IsControllerConnected || !_controllerInUse ? ControllerFamily.Keyboard
                : _padFamily ?? (_padFamily = ControllerDetector.Detect()).Value,
        };
        Glyphs = GlyphSet.For(family);
        Settings.Glyphs = Glyphs;
        // The family the Auto-mode controller was last on, kept around so the app can show
        // the right glyphs on its own at the next startup (possibly before any pad
        // connects).
        if (persist && _settings.ControllerGlyphs == "Auto"
            && _settings.LastInputFamily != family.ToString())
        {
            _settings.LastInputFamily = family.ToString();
            _store.Save(_settings);
        }
    }

    /// <summary>
    /// Null is ignored, so selection is cleared only by SelectTab or by the featured-game check.
    /// Only installed games are prefetched.
    /// </summary>
    public void SetSelectedGame(GameViewModel? game)
    {
        if (game == null || ReferenceEquals(game, _selectedGame)) return;
        _selectedGame = game;
        Home.SetSelected(game);
        // Warm the save-sync cache for the game the player moves to, rather than for the
        // whole library at once.
        if (game.IsInstalled) SaveSync.Prefetch(game.Game);
        UpdateCurrentGame();
    }

    /// <summary>
    /// On Home without a selection the featured game is used; on other pages without one, game is
    /// null and the backdrop keeps its last game, because SetGame is not called.
    /// </summary>
    private void UpdateCurrentGame()
    {
        var game = _selectedGame ?? (_selectedTab.Key == "home" ? Home.Featured : null);
        if (ReferenceEquals(game, _currentGame)) return;
        _currentGame = game;
        if (game != null) Backdrop.SetGame(game);
    }

    // The shoulders step between the visible pages without wrapping; from settings they
    // return to the last page. The Modern theme steps through the side menu instead.
    public void NextTab() => StepTab(1);
    public void PreviousTab() => StepTab(-1);

    /// <summary>
    /// Modern example: the items are home, library, installed, recent, favorites, apps (plus
    /// device). From "recent", +1 goes to favorites; at an end the clamp keeps the index and
    /// nothing happens. Other themes step through PageTabs, and from Settings they return to the
    /// last page.
    /// </summary>
    private void StepTab(int step)
    {
        if (IsModernTheme)
        {
            // When settings is open, the current section's last page stands in, so the shortcut
            // never leaves the sidebar while settings stays in the main content.
            var items = SideItems.Where(i => i.Key != "settings").ToList();
            if (_sideKey == "settings")
            {
                NavigateSide(items.FirstOrDefault(i => i.Key == _lastSideKey) ?? items[0]);
                return;
            }
            var index = items.FindIndex(i => i.Key == _sideKey);
            var target = Math.Clamp(index + step, 0, items.Count - 1);
            // A side key not in the list, such as one set by a tab with no side item, restarts at
            // the first item.
            if (index < 0) NavigateSide(items[0]);
            else if (target != index) NavigateSide(items[target]);
            return;
        }
        var tabs = PageTabs.ToList();
        if (tabs.Count == 0) return;
        if (_selectedTab.Key == "settings")
        {
            SelectTab(_lastPageTab ?? tabs[0]);
            return;
        }
        var i = tabs.IndexOf(_selectedTab);
        var goal = Math.Clamp(i + step, 0, tabs.Count - 1);
        if (goal != i) SelectTab(tabs[goal]);
    }

    // The last page other than settings, recorded by SelectTab.
    private TabViewModel? _lastPageTab;

    public bool IsInSettings => _selectedTab.Key == "settings";

    // Settings closes back to the last page, or Home if there is none.
    public void LeaveSettings()
    {
        var target = _lastPageTab ?? Tabs.FirstOrDefault(t => t.Key == "home") ?? _selectedTab;
        SelectTab(target);
    }

    public void ToggleSettings()
    {
        if (IsInSettings) LeaveSettings();
        else SelectTab("settings");
    }

    /// <summary>
    /// An unknown key does nothing.
    /// </summary>
    public void SelectTab(string key)
    {
        var tab = Tabs.FirstOrDefault(t => t.Key == key);
        if (tab != null) SelectTab(tab);
    }

    /// <summary>
    /// Refused while a dialog is open or a game is launching. Leave hooks run before _selectedTab
    /// changes, then the new tab is marked, the selection is cleared and the backdrop follows.
    /// Leaving a library page releases covers except those on Home and both libraries' first
    /// screens; the Vault theme skips both the release and the restore.
    /// </summary>
    public void SelectTab(TabViewModel tab)
    {
        if (ReferenceEquals(tab, _selectedTab) || IsInputBlocked) return;
        // Leaving settings this way abandons unsaved changes.
        if (ReferenceEquals(_selectedTab.Page, Settings)) Settings.RevertUnsaved();
        // Leaving Apps drops its focused app, so the next visit starts clean.
        if (ReferenceEquals(_selectedTab.Page, Apps)) Apps.FocusAppId = null;
        var leavingLibrary = _selectedTab.Page is LibraryViewModel;
        // Coming back to a library page resets its paging.
        if (tab.Page is LibraryViewModel returning) returning.ResetPaging();
        if (ReferenceEquals(tab.Page, Apps)) Apps.LoadAsync();
        if (_selectedTab.Page is DeviceViewModel leavingDevice) leavingDevice.Leave();
        if (tab.Page is DeviceViewModel enteringDevice) enteringDevice.Enter();
        _selectedTab.IsSelected = false;
        _selectedTab = tab;
        tab.IsSelected = true;
        if (tab.Key != "settings") _lastPageTab = tab;
        // Entering Library while the menu shows one of its preset items keeps that item
        // highlighted.
        if (!_navigatingSide && !(tab.Key == "library"
            && _sideKey is ("library" or "installed" or "recent"))) SetSideKey(tab.Key);
        _selectedGame = null;
        Home.SetSelected(null);
        OnPropertyChanged(nameof(SelectedTab));
        OnPropertyChanged(nameof(PageHints));
        OnPropertyChanged(nameof(CurrentPage));
        OnPropertyChanged(nameof(ShowPageTitle));
        OnPropertyChanged(nameof(IsDevicePage));
        UpdateCurrentGame();
        if (leavingLibrary && !IsVaultTheme)
            _catalog.ReleaseCoversExcept(Home.AllShown.Concat(Library.FirstScreenGames).Concat(FavoritesLibrary.FirstScreenGames));
        // Returning Home brings its released covers back.
        if (ReferenceEquals(tab.Page, Home) && !IsVaultTheme) Home.RestoreCovers();
        TabChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only one dialog is open at a time. A replaced dialog is unhooked before Close, so its
    /// closing is not routed through OnDialogCloseRequested.
    /// </summary>
    public void ShowDialog(DialogViewModel dialog)
    {
        // Never leave a replaced dialog open.
        if (Dialog is { } previous && !ReferenceEquals(previous, dialog))
        {
            previous.CloseRequested -= OnDialogCloseRequested;
            previous.Close();
        }
        dialog.CloseRequested += OnDialogCloseRequested;
        SetDialog(dialog);
    }
    public void CloseDialog() => Dialog?.Close();
    /// <summary>
    /// Clears the slot only if the closing dialog is still the current one; a dialog that was
    /// already replaced just gets unhooked.
    /// </summary>
    private void OnDialogCloseRequested(object? sender, EventArgs e)
    {
        if (sender is not DialogViewModel dialog) return;
        dialog.CloseRequested -= OnDialogCloseRequested;
        if (ReferenceEquals(Dialog, dialog)) SetDialog(null);
    }

    private void SetDialog(DialogViewModel? dialog)
    {
        Dialog = dialog;
        OnPropertyChanged(nameof(Dialog));
        OnPropertyChanged(nameof(IsDialogOpen));
        OnPropertyChanged(nameof(IsInputBlocked));
        DialogChanged?.Invoke(this, EventArgs.Empty);
    }

    // The launching game's cover is restored in case it was released from memory.
    public void ShowLaunching(GameViewModel game) { game.RestoreCover(); LaunchingGame = game; NotifyLaunching(); }

    public void HideLaunching()
    {
        if (LaunchingGame == null) return;
        LaunchingGame = null;
        NotifyLaunching();
    }

    private void NotifyLaunching()
    {
        OnPropertyChanged(nameof(LaunchingGame));
        OnPropertyChanged(nameof(IsLaunching));
        OnPropertyChanged(nameof(IsInputBlocked));
        LaunchingChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Blank text is dropped, and so is a copy of the visible or a waiting toast. Example: a toast
    /// shown 400 ms ago with 3000 ms left is cut to 800 ms; one shown 1.5 s ago gives −300 ms and
    /// is raised to 50 ms.
    /// </summary>
    public void ShowToast(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        if (IsToastVisible)
        {
            if (message == ToastMessage || _toasts.Contains(message)) return;
            if (_toasts.Count >= 3) _toasts.Dequeue();
            _toasts.Enqueue(message);
            // A queued toast cuts the current one short: it stays at most 1.2 s in all,
            // and at least 50 ms more.
            var remaining = TimeSpan.FromMilliseconds(1200) - (DateTime.UtcNow - _toastShownUtc);
            if (!_toastTimer.IsEnabled || _toastTimer.Interval > remaining)
            {
                _toastTimer.Stop();
                _toastTimer.Interval = remaining > TimeSpan.FromMilliseconds(50) ? remaining : TimeSpan.FromMilliseconds(50);
                _toastTimer.Start();
            }
            return;
        }
        Display(message);
    }

    /// <summary>
    /// Length grows with the text: 20 characters give 2200 + 700 = 2900 ms, 5 characters give 2375
    /// ms, raised to 2500, and 200 characters are capped at 6500 ms.
    /// </summary>
    private void Display(string message)
    {
        ToastMessage = message;
        IsToastVisible = true;
        _toastShownUtc = DateTime.UtcNow;
        _toastTimer.Stop();
        _toastTimer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(2200 + message.Length * 35, 2500, 6500));
        _toastTimer.Start();
    }

    /// <summary>
    /// Shows the next waiting toast, or hides the banner when none is left.
    /// </summary>
    private void NextToast()
    {
        _toastTimer.Stop();
        if (_toasts.Count > 0) { Display(_toasts.Dequeue()); return; }
        IsToastVisible = false;
    }

    // Warns once at 20 % and once more at 10 %, never while charging; charging or a level
    // above 25 % re-arms it. The controller gets a pulse too.
    private void WarnBattery()
    {
        if (!_power.HasBattery) return;
        if (_power.Charging || _power.Percent > 25) { _lastBatteryWarning = 101; return; }
        foreach (var threshold in new[] { 10, 20 })
        {
            if (_power.Percent <= threshold && _lastBatteryWarning > threshold)
            {
                _lastBatteryWarning = threshold;
                InputService.Pulse(threshold == 10);
                ShowToast(Loc.F("Battery at {0} %. Plug in the charger soon.", _power.Percent));
                return;
            }
        }
    }

    /// <summary>
    /// Each load is started without awaiting; games without a cover are skipped.
    /// </summary>
    public void ReloadCovers()
    {
        // Only games that already have a cover load it again.
        foreach (var game in _catalog.Games)
            if (game.HasCover) game.LoadCoverAsync();
    }

}
