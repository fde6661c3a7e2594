/*
 * Backs the settings screen by editing one in-memory AppSettings object in place and writing it
 * out through Persist after each change. Colors work as a draft: the draft setters call Preview to
 * validate and show the colors at once, and ApplyDraft or RevertDraft settle them later. Most
 * other options take effect and save as soon as they change. Theme and background changes also
 * recompute the accent colors and refresh the backdrop. The key, folder and SteamID entries are
 * checked before saving, and keys are encrypted first. Update checking runs once shortly after
 * launch and then on a timer. An announcement found by an automatic check waits until the app is
 * free, then opens a confirmation that can download and start the installer.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.Services;
using Melrizo.Services.Stores;
using Melrizo.Views;

namespace Melrizo.ViewModels;

/// <summary>
/// Most setters below follow one order: return early when the value is unchanged, write it into
/// _settings, raise change notifications, then Persist. The early return keeps a binding that
/// writes back the same value from saving to disk again.
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Cycle order for the button-icon setting. CycleGlyphModeCommand steps through it and wraps,
    /// and a stored value not in the list (IndexOf gives -1) restarts at index 0, "Auto".
    /// </summary>
    private static readonly string[] GlyphModes = ["Auto", "Xbox", "PlayStation", "Switch", "Keyboard"];
    /// <summary>
    /// Cycle order for the on-screen keyboard setting. OnScreenKeyboardText treats anything but
    /// "Always" and "Off" as the handheld-only behaviour, so "Auto" and an unknown value read the
    /// same.
    /// </summary>
    private static readonly string[] KeyboardModes = ["Auto", "Always", "Off"];

    // Named accent pairs, layered over the theme's own colors.
    private static readonly (string Name, string Primary, string Secondary)[] Accents =
    [
        ("Blue", "#3478F6", "#FF4354"),
        ("Sky", "#38A8FF", "#22D3EE"),
        ("Mint", "#2DD4A0", "#38A8FF"),
        ("Violet", "#9B6BFF", "#E05FA6"),
        ("Red", "#FF4354", "#FF8A3D"),
        ("Orange", "#FF8A3D", "#F5C542"),
        ("Gold", "#F5C542", "#FF8A3D"),
        ("Pink", "#E05FA6", "#9B6BFF"),
        ("Silver", "#C7CEDA", "#7B8697"),
    ];

    /// <summary>
    /// Interval of the repeating DispatcherTimer that AutoCheckForUpdateAsync creates after its
    /// first check.
    /// </summary>
    private static readonly TimeSpan AutoCheckEvery = TimeSpan.FromHours(3);

    /// <summary>
    /// Edited in place by every setter and command here, and written out whole by Persist, so a
    /// change is in memory before it reaches disk and stays in memory when the save fails.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly SettingsService _store;
    private readonly ThemeService _theme;
    private readonly Services.IWindowService _window;
    /// <summary>
    /// Shows a short message to the user. Every confirmation and every handled failure in this
    /// class goes through it instead of throwing.
    /// </summary>
    private readonly Action<string> _notify;
    private readonly GameCatalog _catalog;
    private readonly GameController _controller;
    private readonly BackdropViewModel _backdrop;
    /// <summary>
    /// These four are kept typed as RelayCommand because their CanExecute reads state that changes
    /// here, so RaiseCanExecuteChanged has to be called on them.
    /// </summary>
    private readonly RelayCommand _applyCommand;
    private readonly RelayCommand _cancelCommand;
    private readonly RelayCommand _removeApiKeyCommand;
    private readonly RelayCommand _removeSteamKeyCommand;
    /// <summary>
    /// The color draft being edited. It can differ from _settings.PrimaryColor and SecondaryColor
    /// until ApplyDraft copies it over, and IsDirty measures that difference.
    /// </summary>
    private string _primaryHex;
    private string _secondaryHex;
    /// <summary>
    /// Message from ThemeService.Validate for the current draft, or null when the pair is valid.
    /// Only Preview assigns it.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Key inputs start empty and are cleared once a key is saved, so the plain key only sits here
    /// between typing and saving. The folder and SteamID inputs start from the saved values.
    /// </summary>
    private string _apiKeyInput = "";
    private string _steamFolderInput;
    private string _steamKeyInput = "";
    private string _steamIdInput;
    /// <summary>
    /// Created on first access by their properties.
    /// </summary>
    private ICommand? _cycleBlur;
    private ICommand? _cycleAccentCommand;
    /// <summary>
    /// The newer release found by the last successful check, or null. _updateBusy guards both the
    /// check and the install, so only one of them runs at a time.
    /// </summary>
    private UpdateInfo? _update;
    private bool _updateBusy;
    private RelayCommand? _checkUpdatesCommand;
    private RelayCommand? _updateNowCommand;
    /// <summary>
    /// _updateTimer repeats the automatic check. _announceRetry polls while an announcement is held
    /// back and is null when no retry is pending.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _updateTimer;
    private System.Windows.Threading.DispatcherTimer? _announceRetry;
    /// <summary>
    /// Version text already announced, or already found by a manual check, so AnnounceWhenFree does
    /// not offer the same version twice.
    /// </summary>
    private string? _announced;
    private GlyphSet _glyphs = GlyphSet.For(ControllerFamily.Xbox);

    /// <summary>
    /// The draft colors and the Steam inputs are copied from settings here, so they show the saved
    /// values when the screen is built. Every command is wired up before the first binding reads
    /// them.
    /// </summary>
    public SettingsViewModel(AppSettings settings, SettingsService store, ThemeService theme, Services.IWindowService window, Action<string> notify,
        GameCatalog catalog, GameController controller, DeviceProfile device, BackdropViewModel backdrop)
    {
        _backdrop = backdrop;
        _settings = settings;
        _store = store;
        _theme = theme;
        _window = window;
        _notify = notify;
        _catalog = catalog;
        _controller = controller;
        Device = device;
        IsDeviceTabSupported = device.IsRogXboxAllyX;
        _primaryHex = settings.PrimaryColor;
        _secondaryHex = settings.SecondaryColor;
        _steamFolderInput = settings.SteamPath;
        _steamIdInput = settings.SteamId;

        // The preset and swatch commands only change the draft. The PrimaryHex and SecondaryHex
        // setters call Preview, so the colors show at once but stay unsaved until Apply.
        ApplyPresetCommand = new RelayCommand(p => { if (p is ThemePreset preset) { PrimaryHex = preset.Primary; SecondaryHex = preset.Secondary; } });
        SetPrimaryCommand = new RelayCommand(p => { if (p is string hex) PrimaryHex = hex; });
        SetSecondaryCommand = new RelayCommand(p => { if (p is string hex) SecondaryHex = hex; });
        // Apply is enabled only for a valid, changed draft, and Cancel only for a changed one.
        // RaiseCommandStates refreshes both after each draft change.
        _applyCommand = new RelayCommand(ApplyDraft, () => CanApply);
        _cancelCommand = new RelayCommand(RevertDraft, () => IsDirty);
        // Reset puts the default pair into the draft and applies it at once. If the draft already
        // equals that pair, ApplyDraft still saves and reports "Colors applied."
        ResetCommand = new RelayCommand(() => { PrimaryHex = "#3478F6"; SecondaryHex = "#FF4354"; ApplyDraft(); });
        SaveApiKeyCommand = new RelayCommand(SaveApiKey);
        _removeApiKeyCommand = new RelayCommand(RemoveApiKey, () => HasApiKey);
        // The message is shown before the fetch starts. The task is not awaited, so its result is
        // not observed here.
        FetchMissingArtworkCommand = new RelayCommand(() =>
        {
            _notify(Loc.T("Looking for missing artwork…"));
            _ = _catalog.FetchMissingArtworkAsync(manual: true);
        });
        ScanCommand = new RelayCommand(() => _ = _controller.ScanStoresAsync(userInitiated: true));
        ShowAccountsCommand = new RelayCommand(_controller.ShowAccounts);
        ShowSetupCommand = new RelayCommand(_controller.ShowSetup);
        // RestoreRemoved returns how many games it put back. Zero ends with a message. Otherwise a
        // scan that is not user-initiated runs to find them again. For example, 3 restored picks
        // the plural text "3 removed games will be added back by the scan."
        RestoreRemovedCommand = new RelayCommand(() =>
        {
            var restored = _catalog.RestoreRemoved();
            if (restored == 0)
            {
                _notify(Loc.T("No games were removed."));
                return;
            }
            _notify(Loc.Count(restored, "{0} removed game will be added back by the scan.", "{0} removed games will be added back by the scan."));
            _ = _controller.ScanStoresAsync(userInitiated: false);
        });
        SaveSteamFolderCommand = new RelayCommand(SaveSteamFolder);
        SaveSteamKeyCommand = new RelayCommand(SaveSteamKey);
        SaveSteamIdCommand = new RelayCommand(SaveSteamId);
        _removeSteamKeyCommand = new RelayCommand(RemoveSteamKey, () => HasSteamKey);
        SyncSteamCommand = new RelayCommand(() => _ = _controller.SyncSteamOwnedAsync());
        CycleGlyphModeCommand = new RelayCommand(() =>
        {
            // Example: with the stored value at index 2, idx becomes 3 and the mode becomes
            // "Keyboard". From "Keyboard" (index 4) the modulo wraps to 0, "Auto".
            var idx = (Array.IndexOf(GlyphModes, _settings.ControllerGlyphs) + 1) % GlyphModes.Length;
            _settings.ControllerGlyphs = GlyphModes[idx];
            OnPropertyChanged(nameof(GlyphModeText));
            Persist();
            // Raised after saving, so listeners see the new mode. It is raised even when Persist
            // failed.
            ControllerIconsChanged?.Invoke(this, EventArgs.Empty);
        });
        CycleOnScreenKeyboardCommand = new RelayCommand(() =>
        {
            // Same wrap-around as the glyph cycle. Both the raw value and its label are raised
            // because both bind to the same setting.
            var idx = (Array.IndexOf(KeyboardModes, _settings.OnScreenKeyboard) + 1) % KeyboardModes.Length;
            _settings.OnScreenKeyboard = KeyboardModes[idx];
            OnPropertyChanged(nameof(OnScreenKeyboard));
            OnPropertyChanged(nameof(OnScreenKeyboardText));
            Persist();
        });
        CycleThemeCommand = new RelayCommand(CycleTheme);
        CycleVaultLayoutCommand = new RelayCommand(() => VaultFocusLayout = !VaultFocusLayout);
        CycleBackgroundCommand = new RelayCommand(CycleBackground);
        CycleDimCommand = new RelayCommand(CycleDim);
        // Applies the saved sizes once at construction, so the UI starts at the stored scale
        // before any size command runs.
        UiSizing.Set(_settings.UiScalePercent, _settings.ActiveCoverScalePercent);
        CycleUiScaleCommand = new RelayCommand(() =>
        {
            // UiSizing.Next gives the choice after the current percent in its list.
            // AfterSizeChange then applies both sizes again and saves.
            _settings.UiScalePercent = UiSizing.Next(UiSizing.InterfaceChoices, _settings.UiScalePercent);
            AfterSizeChange();
        });
        CycleCoverSizeCommand = new RelayCommand(() =>
        {
            _settings.ActiveCoverScalePercent = UiSizing.Next(UiSizing.CoverChoices, _settings.ActiveCoverScalePercent);
            AfterSizeChange();
        });
        ChooseBackgroundImageCommand = new RelayCommand(ChooseBackgroundImage);
        ClearBackgroundImageCommand = new RelayCommand(ClearBackgroundImage, () => HasCustomBackground);
        ToggleFullscreenCommand = new RelayCommand(_window.ToggleFullscreen);
        ExitCommand = new RelayCommand(_window.Exit);
        ShowPowerMenuCommand = new RelayCommand(_controller.ShowPowerMenu);
        ShowStatsCommand = new RelayCommand(_controller.ShowStats);
        // An unknown stored language gives IndexOf -1, so the cycle starts at the first choice.
        // The restart notice appears only when the save worked, because the language is read at
        // the next start.
        CycleLanguageCommand = new RelayCommand(() =>
        {
            var choices = Loc.Choices;
            var current = choices.ToList().IndexOf(_settings.Language);
            _settings.Language = choices[(current + 1) % choices.Count];
            OnPropertyChanged(nameof(LanguageText));
            if (Persist()) _notify(Loc.T("The language changes the next time Melrizo starts."));
        });
        // Keeps the button label in step when fullscreen is toggled from anywhere, not only from
        // ToggleFullscreenCommand.
        _window.FullscreenChanged += (_, _) => OnPropertyChanged(nameof(FullscreenButtonText));
    }

    public DeviceProfile Device { get; }
    public IReadOnlyList<ThemePreset> Presets => ThemeService.Presets;
    public IReadOnlyList<string> Swatches => ThemeService.Swatches;

    public string PrimaryHex
    {
        get => _primaryHex;
        // A null value becomes an empty string. SetProperty returns false for an unchanged value,
        // so Preview runs only on a real edit.
        set { if (SetProperty(ref _primaryHex, value ?? "")) Preview(); }
    }

    public string SecondaryHex
    {
        get => _secondaryHex;
        set { if (SetProperty(ref _secondaryHex, value ?? "")) Preview(); }
    }

    /// <summary>
    /// ErrorMessage and HasError only read _error, so Preview raises them after each validation.
    /// </summary>
    public string? ErrorMessage => _error;
    public bool HasError => _error is not null;

    // The draft is worth the undo bar once it differs from what's saved.
    public bool IsDirty => !Same(_primaryHex, _settings.PrimaryColor) || !Same(_secondaryHex, _settings.SecondaryColor);

    /// <summary>
    /// An invalid draft blocks Apply even when it differs from the saved colors.
    /// </summary>
    public bool CanApply => _error is null && IsDirty;

    public ICommand ApplyPresetCommand { get; }
    public ICommand SetPrimaryCommand { get; }
    public ICommand SetSecondaryCommand { get; }
    public ICommand ApplyCommand => _applyCommand;
    public ICommand CancelCommand => _cancelCommand;
    public ICommand ResetCommand { get; }

    /// <summary>
    /// Wording depends on whether the device profile reports a handheld.
    /// </summary>
    public string DeviceText => Device.IsHandheld
        ? Loc.F("{0} (handheld detected)", Device.DisplayName)
        : Loc.F("{0} (no handheld detected)", Device.DisplayName);

    public string GlyphModeText => Loc.F("Button icons: {0}", Loc.T(_settings.ControllerGlyphs));

    public ICommand CycleGlyphModeCommand { get; }

    public string OnScreenKeyboard => _settings.OnScreenKeyboard;

    // "Auto" only shows the keyboard for handheld mode; "Always" and "Off" ignore it.
    public string OnScreenKeyboardText => Loc.F("On-screen keyboard: {0}", _settings.OnScreenKeyboard switch
    {
        "Always" => Loc.T("Always"),
        "Off" => Loc.T("Off"),
        _ => Loc.T("Handhelds only"),
    });

    public ICommand CycleOnScreenKeyboardCommand { get; }

    /// <summary>
    /// DeviceTabChanged is raised after the save so listeners can rebuild the tabs.
    /// IsDeviceTabSupported is fixed at construction from the device profile and does not follow
    /// this toggle.
    /// </summary>
    public bool ShowDeviceTab
    {
        get => _settings.ShowDeviceTab;
        set
        {
            if (_settings.ShowDeviceTab == value) return;
            _settings.ShowDeviceTab = value;
            OnPropertyChanged(nameof(ShowDeviceTab));
            Persist();
            DeviceTabChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsDeviceTabSupported { get; }

    public event EventHandler? DeviceTabChanged;

    /// <summary>
    /// Same toggle order as the others. GameLogosChanged is raised last so listeners redraw with
    /// the saved value.
    /// </summary>
    public bool Ps5ShowLogos { get => _settings.Ps5ShowLogos; set { if (_settings.Ps5ShowLogos == value) return; _settings.Ps5ShowLogos = value; OnPropertyChanged(nameof(Ps5ShowLogos)); Persist(); GameLogosChanged?.Invoke(this, EventArgs.Empty); } }
    public bool SquareCovers { get => _settings.SquareCovers; set { if (_settings.SquareCovers == value) return; _settings.SquareCovers = value; OnPropertyChanged(nameof(SquareCovers)); Persist(); } }

    /// <summary>
    /// The theme checks read UiThemes.Current on every access, so SetTheme raises each of them
    /// after switching.
    /// </summary>
    public bool IsXboxTheme => UiThemes.Current == "Xbox Ally";

    // 0 = off, 1 = soft, 2 = strong.
    public int BackdropBlur
    {
        // Clamps on read, so a stored value outside 0 to 2 still displays and cycles. Example: a
        // stored 5 reads as 2, and the next cycle gives (2 + 1) % 3 = 0. The setter compares
        // against the raw stored value.
        get => Math.Clamp(_settings.BackdropBlur, 0, 2);
        private set
        {
            if (_settings.BackdropBlur == value) return;
            _settings.BackdropBlur = value;
            OnPropertyChanged(nameof(BackdropBlur));
            OnPropertyChanged(nameof(BackdropBlurText));
            Persist();
        }
    }

    /// <summary>
    /// Any level other than 1 or 2 reads as "Off".
    /// </summary>
    public string BackdropBlurText => Loc.F("Background blur: {0}", Loc.T(BackdropBlur switch { 1 => "Soft", 2 => "Strong", _ => "Off" }));

    /// <summary>
    /// Each press adds one and wraps: 0 → 1 → 2 → 0.
    /// </summary>
    public ICommand CycleBackdropBlurCommand => _cycleBlur ??= new RelayCommand(() => BackdropBlur = (BackdropBlur + 1) % 3);
    public bool XboxTallCovers { get => _settings.XboxTallCovers; set { if (_settings.XboxTallCovers == value) return; _settings.XboxTallCovers = value; OnPropertyChanged(nameof(XboxTallCovers)); Persist(); } }

    public bool ShowHintsReminder { get => _settings.ShowHintsReminder; set { if (_settings.ShowHintsReminder == value) return; _settings.ShowHintsReminder = value; OnPropertyChanged(nameof(ShowHintsReminder)); Persist(); } }

    // Hide the theme's chrome, for an edge-to-edge look.
    public bool CleanLook
    {
        // Besides the setting, the app-wide resource "LumenChromeVisibility" is replaced, so
        // elements that read it collapse or reappear at once. This class only sets that resource
        // when the toggle changes.
        get => _settings.CleanLook;
        set
        {
            if (_settings.CleanLook == value) return;
            _settings.CleanLook = value;
            System.Windows.Application.Current.Resources["LumenChromeVisibility"] =
                value ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            OnPropertyChanged(nameof(CleanLook));
            Persist();
        }
    }
    // Modern takes its colors from the background, so it offers no accent choice.
    public bool ShowAccentChoice => UiThemes.Current != "Modern";
    public bool IsMelrizoTheme => UiThemes.Current is "Lumen" or "Vault";

    // (name, primary, secondary) - the theme's own colors lead the list.
    private List<(string Name, string Primary, string Secondary)> AccentChoices()
    {
        // The suggested pair depends on the active background as well as the theme, so the list
        // changes when the background does. Named accents whose primary equals the theme's primary
        // are dropped, so that color is not listed twice.
        var (themePrimary, themeSecondary) = UiThemes.SuggestedColors(UiThemes.Current, _settings.ActiveBackground);
        var result = new List<(string, string, string)> { ("Theme default", themePrimary, themeSecondary) };
        result.AddRange(Accents.Where(a => !Same(a.Primary, themePrimary)));
        return result;
    }

    public string AccentText
    {
        get
        {
            // When nothing matches, FirstOrDefault on value tuples returns a tuple of nulls.
            // entry.Name is then null and the label falls back to "Custom".
            var entry = AccentChoices().FirstOrDefault(a => Same(a.Primary, _settings.PrimaryColor));
            return Loc.F("Accent color: {0}", Loc.T(entry.Name ?? "Custom"));
        }
    }

    public ICommand CycleAccentCommand => _cycleAccentCommand ??= new RelayCommand(CycleAccent);

    /// <summary>
    /// A primary that is not in the list gives FindIndex -1, so the cycle starts at "Theme
    /// default". This saves and applies at once: settings are written first, so after both draft
    /// setters run the draft equals the saved colors and IsDirty is false.
    /// </summary>
    private void CycleAccent()
    {
        var choices = AccentChoices();
        var index = choices.FindIndex(a => Same(a.Primary, _settings.PrimaryColor));
        var next = choices[(index + 1) % choices.Count];
        _settings.PrimaryColor = next.Primary;
        _settings.SecondaryColor = next.Secondary;
        _theme.Apply(next.Primary, next.Secondary);
        PrimaryHex = next.Primary;
        SecondaryHex = next.Secondary;
        OnPropertyChanged(nameof(AccentText));
        RaiseCommandStates();
        Persist();
    }
    public event EventHandler? GameLogosChanged;

    /// <summary>
    /// A different glyph set also raises ControlsHelp, because that text is built from it.
    /// </summary>
    public GlyphSet Glyphs
    {
        get => _glyphs;
        set { if (SetProperty(ref _glyphs, value)) OnPropertyChanged(nameof(ControlsHelp)); }
    }

    /// <summary>
    /// The keyboard set gets a fixed key list. Any other set fills its button names into the
    /// localized templates, so the help follows the controller family in use.
    /// </summary>
    public string ControlsHelp => Glyphs.IsKeyboard
        ? string.Join("\n",
            Loc.T("Move: arrow keys (or Tab and Shift+Tab) between games and buttons"),
            Loc.T("Enter: select or play    Esc: go back or close a dialog    X: game actions    Y: favorite"),
            Loc.T("Ctrl+Tab and Ctrl+Shift+Tab: next or previous tab    Ctrl+1 to Ctrl+4: Home, Library, Apps, Settings    Ctrl+F: search"),
            Loc.T("Page Up and Page Down: jump through the Library by letter, or scroll the page    F11: fullscreen on or off"),
            Loc.T("Text fields: select one and just start typing, or press Enter. Enter or Esc when you’re done."),
            Loc.T("Mouse: click anything; right-click a game for its actions."))
        : string.Join("\n",
            Loc.F("{0} / {1}: previous or next tab    {2}: search    {3}: settings    LT / RT: jump through the Library by letter", Glyphs.PrevTab, Glyphs.NextTab, Glyphs.View, Glyphs.Menu),
            Loc.F("D-pad or left stick: move    right stick: scroll    {0}: select or play    {1}: back    {2}: game actions    {3}: favorite", Glyphs.Confirm, Glyphs.Back, Glyphs.Actions, Glyphs.Favorite, Glyphs.Menu),
            Loc.F("Text fields: move onto a field and press {0} to type (the on-screen keyboard opens only then). Press {0} or {1} when you’re done.", Glyphs.Confirm, Glyphs.Back),
            Loc.T("Keyboard and mouse also work: arrow keys, Enter, Esc, X, Y, Ctrl+Tab, F11; right-click a game for its actions."));
    public ICommand CycleThemeCommand { get; }
    public ICommand CycleVaultLayoutCommand { get; }
    public bool IsVaultTheme => UiThemes.Current == "Vault";
    public string VaultLayoutText => Loc.F("Vault Collection layout: {0}", Loc.T(VaultFocusLayout ? "Focus" : "Showcase"));
    public string VaultLayoutHelp => Loc.T(VaultFocusLayout
        ? "Wide game artwork and a large carousel filtered by type of system."
        : "A featured cartridge, disc or cover, with platform filters and shelves below.");
    public string VaultHeaderText => VaultFocusLayout ? "VAULT FOCUS" : "VAULT";

    /// <summary>
    /// Four dependent texts are raised, the setting is saved, and a backdrop refresh is started
    /// without awaiting it.
    /// </summary>
    public bool VaultFocusLayout
    {
        get => _settings.VaultFocusLayout;
        private set
        {
            if (_settings.VaultFocusLayout == value) return;
            _settings.VaultFocusLayout = value;
            OnPropertyChanged(nameof(VaultFocusLayout));
            OnPropertyChanged(nameof(VaultLayoutText));
            OnPropertyChanged(nameof(VaultLayoutHelp));
            OnPropertyChanged(nameof(VaultHeaderText));
            Persist();
            _ = _backdrop.RefreshAsync();
        }
    }

    public string BackgroundsHelp => Loc.T("Each theme has its own backgrounds and remembers your choice.");
    public string ThemeText => Loc.F("Theme: {0}", UiThemes.DisplayName(UiThemes.Current));
    public string ThemeHelp => UiThemes.Describe(UiThemes.Current);

    /// <summary>
    /// Steps to the theme after the current one in UiThemes.All, wrapping at the end. An unknown
    /// current theme gives -1, which picks the first.
    /// </summary>
    public void CycleTheme()
    {
        var all = UiThemes.All;
        var next = all[(all.ToList().IndexOf(UiThemes.Current) + 1) % all.Count];
        SetTheme(next);
    }

    /// <summary>
    /// Switching theme always replaces both saved colors with the theme's suggested pair for the
    /// active background, so a custom accent and any unsaved draft are dropped. The draft setters
    /// run after the settings are written, so the draft ends up clean.
    /// </summary>
    public void SetTheme(string name)
    {
        // Assigned first, so the reads of ActiveBackground and ActiveCoverScalePercent below
        // happen with the new theme in place.
        _settings.Theme = name;
        var mode = _settings.ActiveBackground;
        var (primary, secondary) = UiThemes.SuggestedColors(name, mode);
        _settings.PrimaryColor = primary;
        _settings.SecondaryColor = secondary;
        // Sizes are applied again, and the cover label is raised, because the cover scale is read
        // through the Active property after the theme changed.
        UiSizing.Set(_settings.UiScalePercent, _settings.ActiveCoverScalePercent);
        OnPropertyChanged(nameof(CoverSizeText));
        // The theme itself is applied before the accent pair is applied over it.
        UiThemes.Apply(name, mode);
        _theme.Apply(primary, secondary);
        PrimaryHex = primary;
        SecondaryHex = secondary;
        OnPropertyChanged(nameof(ThemeText));
        OnPropertyChanged(nameof(ThemeHelp));
        OnPropertyChanged(nameof(AccentText));
        OnPropertyChanged(nameof(ShowAccentChoice));
        OnPropertyChanged(nameof(IsMelrizoTheme));
        OnPropertyChanged(nameof(IsVaultTheme));
        OnPropertyChanged(nameof(IsXboxTheme));
        OnPropertyChanged(nameof(BackgroundModeText));
        OnPropertyChanged(nameof(BackgroundModeHelp));
        // Apply and Cancel depend on the draft, which the draft setters above just changed.
        RaiseCommandStates();
        Persist();
        _ = _backdrop.RefreshAsync();
    }

    public ICommand CycleBackgroundCommand { get; }
    public ICommand CycleDimCommand { get; }
    public ICommand CycleUiScaleCommand { get; }
    public ICommand CycleCoverSizeCommand { get; }
    /// <summary>
    /// The labels name the current percent through UiSizing and are raised by AfterSizeChange.
    /// </summary>
    public string UiScaleText => Loc.F("Interface size: {0}", Loc.T(UiSizing.InterfaceName(_settings.UiScalePercent)));
    public string CoverSizeText => Loc.F("Cover size: {0}", Loc.T(UiSizing.CoverName(_settings.ActiveCoverScalePercent)));
    public ICommand ChooseBackgroundImageCommand { get; }
    public ICommand ClearBackgroundImageCommand { get; }
    public string BackgroundModeText => Loc.F("Background: {0}", Loc.T(_settings.ActiveBackground));
    public string BackgroundDimText => Loc.F("Dimming: {0}", Loc.T(_settings.BackgroundDim));

    /// <summary>
    /// Checks that the file exists on every read, so a deleted image turns this false and also
    /// removes "My image" from CycleBackground.
    /// </summary>
    public bool HasCustomBackground =>
        !string.IsNullOrEmpty(_settings.CustomBackgroundPath) && File.Exists(_settings.CustomBackgroundPath);

    public string CustomBackgroundStatus => HasCustomBackground
        ? Loc.T("Your image is set.")
        : Loc.T("No image chosen. Pick a PNG, JPG or BMP.");

    /// <summary>
    /// Order matters in this switch. The Waves guard sits before "Aurora" and the later names, so a
    /// wave color is described as waves. Only names not matched above reach the color and Hybrid
    /// guards, and Hybrid's other backgrounds get an empty help text.
    /// </summary>
    public string BackgroundModeHelp => _settings.ActiveBackground switch
    {
        "Monthly" => Loc.T("Soft waves whose color changes every month."),
        "Xbox dark" => Loc.T("Dark, with a soft Xbox-green glow."),
        "Xbox green" => Loc.T("The classic Xbox green."),
        "Midnight" => Loc.T("A deep blue-black, without art."),
        "Light" => Loc.T("Light gray page with white round buttons and dark text."),
        "Dark" => Loc.T("Charcoal page with dark round buttons and white text."),
        _ when UiThemes.Current == "Waves" && AppSettings.PspWaveColors.Contains(_settings.ActiveBackground) =>
            Loc.F("Waves in {0}.", Loc.T(_settings.ActiveBackground).ToLowerInvariant()),
        "Aurora" => Loc.T("A soft glow in your accent colors."),
        "Game art" => Loc.T("The artwork of the game you’ve selected, blurred. Needs “Download covers automatically” to find new art."),
        "My image" => Loc.T("Your own image behind everything."),
        _ when UiThemes.IsMelrizoColor(_settings.ActiveBackground) => Loc.T("The color of the side menu, the Play button, the selection and the glow."),
        _ when UiThemes.Current == "Hybrid" => "",
        _ => Loc.T("A plain dark background."),
    };

    // Pull the image slightly softer, so the text on it stays readable.
    public bool BlurCustomBackground
    {
        // Saved, then the backdrop is refreshed without awaiting, so the image redraws with or
        // without blur.
        get => _settings.BlurCustomBackground;
        set
        {
            if (_settings.BlurCustomBackground == value) return;
            _settings.BlurCustomBackground = value;
            OnPropertyChanged(nameof(BlurCustomBackground));
            Persist();
            _ = _backdrop.RefreshAsync();
        }
    }

    /// <summary>
    /// The getter reads the registration itself rather than settings, so nothing is persisted here.
    /// After any attempt, accepted or not, the change notice is posted to the dispatcher, so a
    /// toggle the system refused snaps back to the real state once the binding update has finished.
    /// </summary>
    public bool StartWithWindows
    {
        get => StartupRegistration.IsEnabled;
        set
        {
            if (StartupRegistration.IsEnabled == value) return;
            if (!StartupRegistration.IsAvailable)
                _notify(Loc.T("Melrizo is installed as a package: turn it on in Windows Settings > Apps > Startup."));
            else if (!StartupRegistration.Set(value))
                _notify(Loc.T("Windows didn’t accept the change. See the log for details."));
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => OnPropertyChanged(nameof(StartWithWindows))));
        }
    }

    /// <summary>
    /// The static InputService flag changes before saving. Turning vibration on sends one weak
    /// pulse as feedback, and turning it off sends none.
    /// </summary>
    public bool Vibration
    {
        get => _settings.Vibration;
        set
        {
            if (_settings.Vibration == value) return;
            _settings.Vibration = value;
            InputService.VibrationEnabled = value;
            OnPropertyChanged(nameof(Vibration));
            Persist();
            if (value) InputService.Pulse(strong: false);
        }
    }

    public ICommand CycleLanguageCommand { get; }
    public string LanguageText => Loc.F("Language: {0}", _settings.Language == "Auto" ? Loc.T("Automatic (Windows)") : _settings.Language);
    public ICommand ShowPowerMenuCommand { get; }
    public ICommand ShowStatsCommand { get; }

    public bool ShowGameDetails
    {
        get => _settings.ShowGameDetails;
        set
        {
            if (_settings.ShowGameDetails == value) return;
            _settings.ShowGameDetails = value;
            OnPropertyChanged(nameof(ShowGameDetails));
            Persist();
        }
    }
    public SaveSyncPanelViewModel? SaveSync { get; set; }

    /// <summary>
    /// _catalog.NotifyChanged is called after saving so views built from the catalog refresh with
    /// the new choice.
    /// </summary>
    public bool ShowFavoritesOnHome
    {
        get => _settings.ShowFavoritesOnHome;
        set
        {
            if (_settings.ShowFavoritesOnHome == value) return;
            _settings.ShowFavoritesOnHome = value;
            OnPropertyChanged(nameof(ShowFavoritesOnHome));
            Persist();
            _catalog.NotifyChanged();
        }
    }

    /// <summary>
    /// The static Motion flag takes effect immediately, apart from whether the save works.
    /// </summary>
    public bool ReduceMotion
    {
        get => _settings.ReduceMotion;
        set
        {
            if (_settings.ReduceMotion == value) return;
            _settings.ReduceMotion = value;
            Motion.ReduceMotion = value;
            OnPropertyChanged(nameof(ReduceMotion));
            Persist();
        }
    }

    /// <summary>
    /// Offers only the current theme's choices, and drops "My image" unless the custom file exists.
    /// An active background not in the list gives IndexOf -1, so the first choice is taken.
    /// Example: with choices A, B, C and B active, C follows. From C it wraps to A.
    /// </summary>
    private void CycleBackground()
    {
        var modes = AppSettings.BackgroundChoices(UiThemes.Current)
            .Where(m => m != "My image" || HasCustomBackground).ToList();
        _settings.ActiveBackground = modes[(modes.IndexOf(_settings.ActiveBackground) + 1) % modes.Count];
        AfterBackgroundChange();
    }

    /// <summary>
    /// Both sizes are set together because UiSizing.Set takes the pair. Both labels are raised even
    /// when only one changed.
    /// </summary>
    private void AfterSizeChange()
    {
        UiSizing.Set(_settings.UiScalePercent, _settings.ActiveCoverScalePercent);
        OnPropertyChanged(nameof(UiScaleText));
        OnPropertyChanged(nameof(CoverSizeText));
        Persist();
    }

    /// <summary>
    /// Light → Medium → Strong → Light. An unknown stored value starts the cycle at "Light".
    /// </summary>
    private void CycleDim()
    {
        var modes = new[] { "Light", "Medium", "Strong" };
        _settings.BackgroundDim = modes[(Array.IndexOf(modes, _settings.BackgroundDim) + 1) % modes.Length];
        AfterBackgroundChange();
    }

    /// <summary>
    /// A cancelled pick returns with nothing changed. The picked file is first test-loaded so
    /// unreadable images are rejected before anything is copied or deleted.
    /// </summary>
    private void ChooseBackgroundImage()
    {
        var picked = _controller.Files.PickImage();
        if (picked is null) return;
        if (ImageLoader.Load(picked, 100) is null)
        {
            _notify(Loc.T("That image couldn’t be read. Try a different file."));
            return;
        }
        string copied;
        try
        {
            Directory.CreateDirectory(AppPaths.BackgroundsDirectory);
            // The copy keeps the extension, lowercased, and takes a tick-stamped name, so each
            // choice gets a new file and the setting never points at the user's own file.
            copied = Path.Combine(AppPaths.BackgroundsDirectory, $"custom-{DateTime.UtcNow.Ticks}{Path.GetExtension(picked).ToLowerInvariant()}");
            File.Copy(picked, copied, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error("Could not copy the background image", ex);
            _notify(Loc.T("Couldn’t copy that image."));
            return;
        }
        // The previous copy is removed only after the new copy succeeded, so a failed copy leaves
        // the old background in place.
        ArtworkFiles.TryDeleteIn(AppPaths.BackgroundsDirectory, _settings.CustomBackgroundPath);
        _settings.CustomBackgroundPath = copied;
        _settings.ActiveBackground = "My image";
        AfterBackgroundChange();
    }

    private void ClearBackgroundImage()
    {
        // If the removed image was the active background, the theme's default background takes
        // over, so the active mode never names an image that is gone.
        ArtworkFiles.TryDeleteIn(AppPaths.BackgroundsDirectory, _settings.CustomBackgroundPath);
        _settings.CustomBackgroundPath = "";
        if (_settings.ActiveBackground == "My image") _settings.ActiveBackground = AppSettings.DefaultBackground(UiThemes.Current);
        AfterBackgroundChange();
    }

    // The Switch pair travels with whatever the background is.
    private void SyncSwitchLook()
    {
        // Only Hybrid is handled. The suggested colors are read before SetBackground because the
        // light or dark state, which SetBackground may flip, decides them. If the state did not
        // flip, nothing else changes. Nothing is saved here, because AfterBackgroundChange
        // persists afterwards.
        if (UiThemes.Current != "Hybrid") return;
        var was = UiThemes.IsSwitchLight;
        var previousDefaults = UiThemes.SuggestedColors("Hybrid", null);
        UiThemes.SetBackground(_settings.ActiveBackground);
        if (was == UiThemes.IsSwitchLight) return;
        // A color the person picked stays; only the theme's own set moves.
        if (!string.Equals(_settings.PrimaryColor, previousDefaults.Primary, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(_settings.SecondaryColor, previousDefaults.Secondary, StringComparison.OrdinalIgnoreCase))
            return;
        // Read again after the flip, so these are the defaults for the new state.
        var (primary, secondary) = UiThemes.SuggestedColors("Hybrid", null);
        _settings.PrimaryColor = primary;
        _settings.SecondaryColor = secondary;
        _theme.Apply(primary, secondary);
        PrimaryHex = primary;
        SecondaryHex = secondary;
    }

    // In Modern, the background decides the colors.
    private void SyncMelrizoColors()
    {
        // Each call overwrites both saved colors with the pair for the background, so any accent
        // chosen under Modern is replaced. Saving is left to AfterBackgroundChange.
        if (UiThemes.Current != "Modern") return;
        UiThemes.SetBackground(_settings.ActiveBackground);
        var (primary, secondary) = UiThemes.SuggestedColors("Modern", _settings.ActiveBackground);
        _settings.PrimaryColor = primary;
        _settings.SecondaryColor = secondary;
        _theme.Apply(primary, secondary);
        PrimaryHex = primary;
        SecondaryHex = secondary;
    }

    private void AfterBackgroundChange()
    {
        // Both sync steps run before Persist, so their color changes go out in the same write.
        // Each returns early for themes it does not handle, so at most one of them changes colors.
        SyncSwitchLook();
        SyncMelrizoColors();
        Persist();
        OnPropertyChanged(nameof(BackgroundModeText));
        OnPropertyChanged(nameof(BackgroundDimText));
        OnPropertyChanged(nameof(BackgroundModeHelp));
        OnPropertyChanged(nameof(HasCustomBackground));
        OnPropertyChanged(nameof(CustomBackgroundStatus));
        ((RelayCommand)ClearBackgroundImageCommand).RaiseCanExecuteChanged();
        _ = _backdrop.RefreshAsync();
    }

    public ICommand ToggleFullscreenCommand { get; }
    public ICommand ExitCommand { get; }
    public string FullscreenButtonText => _window.IsFullscreen ? Loc.T("Exit fullscreen") : Loc.T("Enter fullscreen");
    public string DataPath => AppPaths.DataDirectory;
    public string VersionText => AppVersion.Display;

    // What a friend needs to report a problem: how the app is doing, and on what.
    public string DiagnosticsText
    {
        get
        {
            // Built fresh on each read. RenderCapability.Tier keeps the tier in its high 16 bits,
            // so the shift yields 0, 1 or 2. Memory figures are whole megabytes, rounded down: a
            // working set of 157,286,400 bytes shows 150. The uptime uses h:mm, which leaves out
            // whole days.
            using var process = Process.GetCurrentProcess();
            var tier = RenderCapability.Tier >> 16;
            var graphics = RenderOptions.ProcessRenderMode == RenderMode.SoftwareOnly ? "software" : "hardware";
            return Loc.F("Memory: {0} MB · Managed: {1} MB · Graphics: {2}, tier {3} · Animations: {4} fps · Running for {5:h\\:mm}",
                process.WorkingSet64 / (1024 * 1024),
                GC.GetTotalMemory(forceFullCollection: false) / (1024 * 1024),
                graphics, tier, App.RefreshRate, DateTime.Now - process.StartTime);
        }
    }

    public bool StartFullscreen
    {
        get => _settings.StartFullscreen;
        set
        {
            if (_settings.StartFullscreen == value) return;
            _settings.StartFullscreen = value;
            OnPropertyChanged(nameof(StartFullscreen));
            Persist();
        }
    }

    // The first-run question: whether Melrizo should show controller hints.
    public void ChooseControllerHints(bool show)
    {
        // The first-run step is marked as answered in both paths. When the answer equals the
        // current value, the setter would return without saving, so Persist is called here to keep
        // the step change. Otherwise the setter saves both.
        _settings.HintsIntroStage = HintsIntroStep.Measured;
        if (_settings.ShowControllerHints == show)
        {
            Persist();
            return;
        }
        ShowControllerHints = show;
    }

    public bool ShowControllerHints
    {
        get => _settings.ShowControllerHints;
        set
        {
            if (_settings.ShowControllerHints == value) return;
            _settings.ShowControllerHints = value;
            OnPropertyChanged(nameof(ShowControllerHints));
            Persist();
        }
    }

    /// <summary>
    /// Only saved and flagged. The restart notice appears when the save worked, because the change
    /// is not applied while the app runs.
    /// </summary>
    public bool ForceSoftwareRendering
    {
        get => _settings.ForceSoftwareRendering;
        set
        {
            if (_settings.ForceSoftwareRendering == value) return;
            _settings.ForceSoftwareRendering = value;
            OnPropertyChanged(nameof(ForceSoftwareRendering));
            if (Persist()) _notify(Loc.T("Restart Melrizo to apply this change."));
        }
    }

    // Leaving Settings drops an unsaved draft.
    public void RevertUnsaved()
    {
        // Reverts through the draft setters, so Preview puts the saved colors back on screen.
        if (IsDirty) RevertDraft();
    }

    private void Preview()
    {
        // The whole pair is validated. Only a valid pair reaches the screen, so an invalid entry
        // leaves the last valid colors showing while the error is reported.
        _error = ThemeService.Validate(_primaryHex, _secondaryHex);
        if (_error is null) _theme.Apply(_primaryHex, _secondaryHex);
        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(HasError));
        RaiseCommandStates();
    }

    // Save the draft as the saved colors; Preview has already put it on screen.
    private void ApplyDraft()
    {
        // Guards against a direct call, since the command already checks CanApply.
        if (_error is not null) return;

        // Each color is stored in ToHex's normalized form. If parsing fails, that saved color is
        // left as it was.
        if (ColorMath.TryParseHex(_primaryHex, out var primary)) _settings.PrimaryColor = ColorMath.ToHex(primary);
        if (ColorMath.TryParseHex(_secondaryHex, out var secondary)) _settings.SecondaryColor = ColorMath.ToHex(secondary);
        // The draft is set back from the stored values so the inputs show the normalized form, and
        // IsDirty becomes false.
        PrimaryHex = _settings.PrimaryColor;
        SecondaryHex = _settings.SecondaryColor;

        if (Persist()) _notify(Loc.T("Colors applied."));
        RaiseCommandStates();
    }

    // Back to the saved colors.
    private void RevertDraft()
    {
        // Goes through the setters, so Preview applies the saved colors again and refreshes the
        // error and command states.
        PrimaryHex = _settings.PrimaryColor;
        SecondaryHex = _settings.SecondaryColor;
    }

    // Whether the change reached disk; the caller decides what it's worth telling.
    private bool Persist()
    {
        // Any failure is reported here with the log folder, so callers only decide whether to add
        // a success message.
        if (_store.Save(_settings)) return true;
        _notify(Loc.F("Couldn’t save settings. See the log in {0}.", AppPaths.LogDirectory));
        return false;
    }

    private void RaiseCommandStates()
    {
        // Only Apply and Cancel follow the draft. The other commands raise their own state where
        // it changes.
        _applyCommand.RaiseCanExecuteChanged();
        _cancelCommand.RaiseCanExecuteChanged();
    }

    // Compare colors, not strings, so "#fff" and "#FFFFFF" agree.
    private static bool Same(string a, string b) =>
        (ColorMath.TryParseHex(a, out var ca) ? ColorMath.ToHex(ca) : a.Trim().ToUpperInvariant()) ==
        (ColorMath.TryParseHex(b, out var cb) ? ColorMath.ToHex(cb) : b.Trim().ToUpperInvariant());
    public ICommand SaveApiKeyCommand { get; }
    public ICommand RemoveApiKeyCommand => _removeApiKeyCommand;
    public ICommand FetchMissingArtworkCommand { get; }
    public string ApiKeyInput { get => _apiKeyInput; set => SetProperty(ref _apiKeyInput, value ?? ""); }
    /// <summary>
    /// Settings only hold the encrypted form. Any non-empty protected string counts as a saved key.
    /// </summary>
    public bool HasApiKey => !string.IsNullOrEmpty(_settings.SteamGridDbKeyProtected);
    public string ApiKeyStatus => HasApiKey ? Loc.T("A SteamGridDB key is saved, encrypted for your Windows account.") : Loc.T("No key saved. Melrizo uses Steam’s public store images instead.");

    public bool AutoFetchArtwork
    {
        get => _settings.AutoFetchArtwork;
        set
        {
            if (_settings.AutoFetchArtwork == value) return;
            _settings.AutoFetchArtwork = value;
            OnPropertyChanged(nameof(AutoFetchArtwork));
            Persist();
        }
    }

    public ICommand ScanCommand { get; }
    public ICommand ShowAccountsCommand { get; }
    public ICommand ShowSetupCommand { get; }
    public ICommand RestoreRemovedCommand { get; }
    public ICommand SaveSteamFolderCommand { get; }
    public ICommand SaveSteamKeyCommand { get; }
    public ICommand RemoveSteamKeyCommand => _removeSteamKeyCommand;
    public ICommand SyncSteamCommand { get; }

    public string SteamFolderInput { get => _steamFolderInput; set => SetProperty(ref _steamFolderInput, value ?? ""); }
    public string SteamKeyInput { get => _steamKeyInput; set => SetProperty(ref _steamKeyInput, value ?? ""); }
    public bool HasSteamKey => !string.IsNullOrEmpty(_settings.SteamApiKeyProtected);
    public string SteamKeyStatus => HasSteamKey ? Loc.T("A Steam Web API key is saved, encrypted for your Windows account.") : Loc.T("No key saved. Needed only to list games you own but haven’t installed.");

    /// <summary>
    /// Runs the folder and account lookup on every read. It is raised after the folder or the
    /// SteamID is saved. The found folder, which may be null, is passed on to the account lookup,
    /// and the display prefers the persona name over the SteamID.
    /// </summary>
    public string SteamStatus
    {
        get
        {
            var folder = SteamLocator.FindSteamPath(_settings.SteamPath);
            var account = SteamLocator.FindAccount(folder, _settings.SteamId, out _);
            var folderText = folder is null
                ? Loc.T("Steam wasn’t found. If it’s installed somewhere unusual, enter its folder above.")
                : Loc.F("Steam found at {0}.", folder);
            var accountText = account is null
                ? Loc.T("No Steam account detected. Open Steam and sign in, or enter your SteamID below.")
                : Loc.F("Account: {0}.", account.PersonaName ?? account.SteamId);
            return folderText + " " + accountText;
        }
    }

    public string SteamIdInput { get => _steamIdInput; set => SetProperty(ref _steamIdInput, value ?? ""); }
    public ICommand SaveSteamIdCommand { get; }

    /// <summary>
    /// Length bounds are inclusive, and only ASCII letters and digits pass. A key pasted with a
    /// space or dash inside is rejected, and an empty key fails the minimum.
    /// </summary>
    private static bool LooksLikeKey(string key, int min, int max) =>
        key.Length >= min && key.Length <= max && key.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// The trimmed key must be 16 to 128 characters. When encryption fails, TryProtect has already
    /// told the user and nothing changes. The input is cleared only after the encrypted key is
    /// stored.
    /// </summary>
    private void SaveApiKey()
    {
        var key = ApiKeyInput.Trim();
        if (!LooksLikeKey(key, 16, 128))
        {
            _notify(Loc.T("That doesn’t look like a SteamGridDB API key. Copy it again from your SteamGridDB preferences."));
            return;
        }
        if (!TryProtect(key, out var protectedKey)) return;
        _settings.SteamGridDbKeyProtected = protectedKey;
        ApiKeyInput = "";
        OnPropertyChanged(nameof(HasApiKey));
        OnPropertyChanged(nameof(ApiKeyStatus));
        _removeApiKeyCommand.RaiseCanExecuteChanged();
        if (Persist()) _notify(Loc.T("API key saved."));
    }

    /// <summary>
    /// Clearing the stored value is enough for HasApiKey to turn false. The command state is
    /// refreshed because Remove is enabled only while a key exists.
    /// </summary>
    private void RemoveApiKey()
    {
        _settings.SteamGridDbKeyProtected = null;
        OnPropertyChanged(nameof(HasApiKey));
        OnPropertyChanged(nameof(ApiKeyStatus));
        _removeApiKeyCommand.RaiseCanExecuteChanged();
        if (Persist()) _notify(Loc.T("API key removed."));
    }

    /// <summary>
    /// Same steps as SaveApiKey, with bounds of 20 to 64 characters.
    /// </summary>
    private void SaveSteamKey()
    {
        var key = SteamKeyInput.Trim();
        if (!LooksLikeKey(key, 20, 64))
        {
            _notify(Loc.T("That doesn’t look like a Steam Web API key. Copy it again from your Steam developer page."));
            return;
        }
        if (!TryProtect(key, out var protectedKey)) return;
        _settings.SteamApiKeyProtected = protectedKey;
        SteamKeyInput = "";
        OnPropertyChanged(nameof(HasSteamKey));
        OnPropertyChanged(nameof(SteamKeyStatus));
        _removeSteamKeyCommand.RaiseCanExecuteChanged();
        if (Persist()) _notify(Loc.T("Steam key saved."));
    }

    /// <summary>
    /// Clears the stored value and refreshes the dependent status and the Remove command.
    /// </summary>
    private void RemoveSteamKey()
    {
        _settings.SteamApiKeyProtected = null;
        OnPropertyChanged(nameof(HasSteamKey));
        OnPropertyChanged(nameof(SteamKeyStatus));
        _removeSteamKeyCommand.RaiseCanExecuteChanged();
        if (Persist()) _notify(Loc.T("Steam key removed."));
    }

    /// <summary>
    /// An empty entry is allowed and stores "", which goes back to automatic detection. Anything
    /// else must pass SteamIds.TryNormalize, and the normalized form replaces both the saved value
    /// and the input.
    /// </summary>
    private void SaveSteamId()
    {
        var text = SteamIdInput.Trim();
        var normalized = "";
        // normalized is initialized because the short-circuit skips the out call for empty input.
        if (text.Length > 0 && !SteamIds.TryNormalize(text, out normalized))
        {
            _notify(Loc.T("That isn’t a SteamID. Use the 17-digit number (it starts with 7656119), your profile link with /profiles/, or your friend code."));
            return;
        }
        _settings.SteamId = normalized;
        SteamIdInput = normalized;
        OnPropertyChanged(nameof(SteamStatus));
        if (Persist()) _notify(normalized.Length == 0 ? Loc.T("Melrizo will detect your Steam account.") : Loc.T("SteamID saved."));
    }

    private void SaveSteamFolder()
    {
        // Surrounding whitespace and quotes are stripped, as a copied path may carry them. A
        // non-empty folder must be accepted by FindSteamPath.
        var folder = SteamFolderInput.Trim().Trim('"');
        if (folder.Length > 0 && SteamLocator.FindSteamPath(folder) is null)
        {
            _notify(Loc.T("That folder doesn’t contain a “steamapps” folder. Pick the main Steam folder."));
            return;
        }
        _settings.SteamPath = folder;
        OnPropertyChanged(nameof(SteamStatus));
        if (Persist())
            _notify(folder.Length == 0 ? Loc.T("Melrizo will auto-detect Steam.") : Loc.T("Steam folder saved. Scanning…"));
        // A scan starts only for a non-empty folder, and it starts even when the save failed.
        if (folder.Length > 0) _ = _controller.ScanStoresAsync(userInitiated: false);
    }

    /// <summary>
    /// Any exception from encryption is logged and reported. The out value is set to "" so it is
    /// always assigned, and callers leave settings untouched when this returns false.
    /// </summary>
    private bool TryProtect(string plain, out string protectedValue)
    {
        try { protectedValue = SecretProtector.Protect(plain); return true; }
        catch (Exception ex)
        {
            Log.Error("Could not encrypt a key", ex);
            _notify(Loc.T("Windows couldn’t encrypt the key, so it was not saved."));
            protectedValue = "";
            return false;
        }
    }

    /// <summary>
    /// Assigned from outside this class. AnnounceWhenFree treats only an explicit false as busy, so
    /// a null delegate lets announcements through.
    /// </summary>
    public Func<bool>? CanAskNow { get; set; }

    /// <summary>
    /// Disabled while a check or an install runs. The check task is not awaited.
    /// </summary>
    public ICommand CheckUpdatesCommand => _checkUpdatesCommand ??= new RelayCommand(
        () => _ = CheckForUpdateAsync(manual: true),
        () => !_updateBusy);

    /// <summary>
    /// Needs a found update and no running task.
    /// </summary>
    public ICommand UpdateNowCommand => _updateNowCommand ??= new RelayCommand(UpdateNow, () => !_updateBusy && _update is not null);

    public string UpdateStatus
    {
        get => _updateStatus;
        // Set by the check and the install, and by the install's progress reports.
        private set => SetProperty(ref _updateStatus, value);
    }

    private string _updateStatus = "";

    public bool UpdateAvailable => _update is not null;

    // The Update entry shows a dot once there is something to say: found this
    // time, or still pending from an earlier check.
    public bool HasUpdateBadge => _update is not null ||
        (System.Version.TryParse(_settings.AvailableUpdateVersion, out var pending) &&
         UpdateService.IsNewer(pending, AppVersion.Short));

    public string UpdateNotes => _update?.Notes ?? "";

    public string UpdateButtonText => _update is { } info
        ? Loc.F("Update to version {0}", info.VersionText)
        : "";

    public bool AutoCheckUpdates
    {
        get => _settings.AutoCheckUpdates;
        set
        {
            if (_settings.AutoCheckUpdates == value) return;
            _settings.AutoCheckUpdates = value;
            OnPropertyChanged(nameof(AutoCheckUpdates));
            Persist();
        }
    }

    private void SetUpdateBusy(bool busy)
    {
        // Both update commands read the flag, so both are refreshed.
        _updateBusy = busy;
        _checkUpdatesCommand?.RaiseCanExecuteChanged();
        _updateNowCommand?.RaiseCanExecuteChanged();
    }

    private void SetUpdate(UpdateInfo? info)
    {
        // Records the found version in settings, or "" when there is none, so HasUpdateBadge can
        // use it after a restart. The caller saves.
        _update = info;
        _settings.AvailableUpdateVersion = info?.Version.ToString() ?? "";
        OnPropertyChanged(nameof(HasUpdateBadge));
        OnPropertyChanged(nameof(UpdateAvailable));
        OnPropertyChanged(nameof(UpdateNotes));
        OnPropertyChanged(nameof(UpdateButtonText));
        _updateNowCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Returns true only when a newer release was found. The check time is recorded for any
    /// completed request, and settings are saved with or without a result. The listed network,
    /// timeout, JSON and state exceptions are logged and shown only for manual checks, and other
    /// exceptions propagate. The busy flag is cleared in every outcome.
    /// </summary>
    private async Task<bool> CheckForUpdateAsync(bool manual)
    {
        // A second check while one runs returns false at once.
        if (_updateBusy) return false;
        SetUpdateBusy(true);
        if (manual) UpdateStatus = Loc.T("Checking for updates…");
        try
        {
            var info = await UpdateService.CheckAsync();
            _settings.LastUpdateCheckUtc = DateTime.UtcNow;
            if (info is not null && UpdateService.IsNewer(info))
            {
                SetUpdate(info);
                _store.Save(_settings);
                // The person already clicked, so don't tell them twice.
                if (manual) _announced = info.VersionText;
                UpdateStatus = Loc.F("Version {0} is available.", info.VersionText);
                return true;
            }
            SetUpdate(null);
            _store.Save(_settings);
            // Automatic checks that find nothing leave the status empty.
            UpdateStatus = manual ? Loc.F("You have the latest version ({0}).", AppVersion.Short) : "";
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or System.Text.Json.JsonException or InvalidOperationException)
        {
            Log.Info("The update check failed (" + ex.GetType().Name + ")");
            UpdateStatus = manual
                ? Loc.T("Couldn’t check for updates. Check your internet connection and try again.")
                : "";
            return false;
        }
        finally { SetUpdateBusy(false); }
    }

    // First check a little after launch, then every few hours while open.
    public async Task AutoCheckForUpdateAsync()
    {
        // Delays the first check after launch. The timer is created only after that first check,
        // and the null test keeps a second call from adding another timer.
        await Task.Delay(TimeSpan.FromSeconds(20));
        await AutoCheckOnceAsync();
        // One timer per session.
        if (_updateTimer is not null) return;
        _updateTimer = new System.Windows.Threading.DispatcherTimer { Interval = AutoCheckEvery };
        _updateTimer.Tick += async (_, _) => await AutoCheckOnceAsync();
        _updateTimer.Start();
    }

    private async Task AutoCheckOnceAsync()
    {
        // Quiet unless new versions are announced or a badge is waiting.
        if (!_settings.AutoCheckUpdates && !HasUpdateBadge) return;
        // An announcement follows only when a newer version was found and automatic checks are on.
        // With them off, a waiting badge is still refreshed but nothing pops up.
        if (!await CheckForUpdateAsync(manual: false)) return;
        if (_update is { } info && _settings.AutoCheckUpdates)
            AnnounceWhenFree(info);
    }

    /// <summary>
    /// While the app is resting or the host says it cannot ask, one 30-second retry timer polls.
    /// Once free, the timer stops and clears itself, then announces whatever update is current at
    /// that moment, which may differ from the one that started the wait. Announcing records the
    /// version, shows a message and opens the update confirmation.
    /// </summary>
    private void AnnounceWhenFree(UpdateInfo info)
    {
        if (_announced == info.VersionText) return;
        // Hold the announcement until the app is idle and allowed to ask.
        if (Services.AppActivity.IsResting || CanAskNow?.Invoke() == false)
        {
            // A pending retry already covers this, so no second timer is started.
            if (_announceRetry is not null) return;
            _announceRetry = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _announceRetry.Tick += (_, _) =>
            {
                if (Services.AppActivity.IsResting || CanAskNow?.Invoke() == false) return;
                _announceRetry?.Stop();
                _announceRetry = null;
                if (_update is { } pending) AnnounceWhenFree(pending);
            };
            _announceRetry.Start();
            return;
        }
        // One confirmation, not a settings visit: most people already decided.
        _announced = info.VersionText;
        _notify(Loc.F("Melrizo {0} is available.", info.VersionText));
        UpdateNow();
    }

    // One confirmation, then the installer does its job and relaunches Melrizo.
    private void UpdateNow()
    {
        // Confirming starts the install without awaiting it. Declining leaves _update set, so the
        // button and badge stay.
        if (_update is not { } info) return;
        _controller.ShowDialog(new ConfirmViewModel(
            Loc.F("Update to version {0}?", info.VersionText),
            Loc.T("Melrizo will download the update, close, install it and open again. Your settings and games are kept."),
            Loc.T("Update now"), Loc.T("Not now"),
            () => _ = InstallUpdateAsync(info), destructive: false));
    }

    /// <summary>
    /// Uses the same busy flag as the check, so an install cannot overlap a check or another
    /// install.
    /// </summary>
    private async Task InstallUpdateAsync(UpdateInfo info)
    {
        if (_updateBusy) return;
        SetUpdateBusy(true);
        try
        {
            // Progress is clamped to 0 to 100 and rounded down: a report of 0.437 shows 43 %.
            var progress = new Progress<double>(p => UpdateStatus = Loc.F("Downloading… {0} %", (int)Math.Clamp(p * 100, 0, 100)));
            UpdateStatus = Loc.F("Downloading… {0} %", 0);
            var path = await UpdateService.DownloadAsync(info, progress);
            UpdateStatus = Loc.T("Starting the installer…");
            // The app shuts down only when the installer started. Otherwise the busy flag is
            // cleared in finally and the user can try again.
            if (UpdateService.StartInstaller(path))
                System.Windows.Application.Current?.Shutdown();
            else
                UpdateStatus = Loc.T("Couldn’t start the installer.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Log.Error("The update could not be downloaded", ex);
            UpdateStatus = Loc.T("The update couldn’t be downloaded, or it didn’t pass the safety check. Try again later or download it from downloads.example.");
        }
        finally { SetUpdateBusy(false); }
    }

    /// <summary>
    /// Raised by CycleGlyphModeCommand after the new icon mode is saved.
    /// </summary>
    public event EventHandler? ControllerIconsChanged;
}
