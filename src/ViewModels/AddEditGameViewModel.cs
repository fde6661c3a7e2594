using System.IO;
using System.Windows.Input;
using Melrizo.Controls;
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.Services;

namespace Melrizo.ViewModels;

/// <summary>
/// The add/edit game sheet as a small view model: it builds a <see cref="GameDraft"/> from the
/// form and asks the controller to save it.
/// </summary>
public sealed class AddEditGameViewModel : DialogViewModel
{
    private readonly GameController _controller;
    private readonly GameViewModel? _editing;

    private string? _platform;
    private string? _error;
    private bool _isPickingPlatform;
    private IReadOnlyList<PlatformChoice>? _platformChoices;

    /// <summary>
    /// A null editing means the sheet adds a new game. Otherwise the form starts from that game's
    /// current values.
    /// </summary>
    public AddEditGameViewModel(GameController controller, GameViewModel? editing = null)
    {
        _controller = controller;
        _editing = editing;
        if (editing is not null)
        {
            Game game = editing.Game;
            _title = game.Title;
            _executable = game.ExecutablePath;
            _arguments = game.Arguments;
            _workingFolder = game.WorkingDirectory;
            // Only custom artwork appears as a path. An empty field means no custom image, not a
            // file named "".
            _coverImagePath = !game.CoverIsCustom ? "" : game.CoverPath ?? "";
            _heroImagePath = !game.HeroIsCustom ? "" : game.HeroPath ?? "";
            _platform = game.Platform;
        }

        BrowseExecutableCommand = new RelayCommand(() =>
        {
            string? path = _controller.Files.PickExecutable();
            if (path == null) return;
            // A .url file is not run directly. It is turned into a steam.exe launch with
            // arguments, and the .url path is never stored.
            if (SteamUrlShortcut.IsUrlFile(path))
            {
                // A Steam game shortcut (store "View on Steam"): launch it through the client.
                if (!UseSteamShortcut(path)) return;
                // The title is filled in only when it is blank, so a title the user typed is never
                // overwritten.
                if (string.IsNullOrWhiteSpace(Title))
                    Title = System.IO.Path.GetFileNameWithoutExtension(path);
                return;
            }
            Executable = path;
            if (string.IsNullOrWhiteSpace(Title))
                Title = GameController.SuggestTitle(path);
        });
        BrowseFolderCommand = new RelayCommand(() => { string? p = _controller.Files.PickFolder(); if (p is not null) WorkingFolder = p; });
        BrowseCoverCommand = new RelayCommand(() => { string? p = _controller.Files.PickImage(); if (p is not null) CoverImagePath = p; });
        ClearCoverCommand = new RelayCommand(() => CoverImagePath = "");
        BrowseHeroCommand = new RelayCommand(() => { string? p = _controller.Files.PickImage(); if (p is not null) HeroImagePath = p; });
        ClearHeroCommand = new RelayCommand(() => HeroImagePath = "");
        CyclePlatformCommand = new RelayCommand(CyclePlatform);
        TogglePlatformPickerCommand = new RelayCommand(() => IsPickingPlatform = !IsPickingPlatform);
        SaveCommand = new RelayCommand(Save);
        CancelCommand = new RelayCommand(Close);
    }

    private void CyclePlatform()
    {
        // Automatic → PC game → each emulated platform in turn: four clicks reach any of them.
        List<string?> order = new() { null, "none" };
        order.AddRange(EmulatedPlatforms.All.Select(p => p.Name));
        // A value missing from the list gives IndexOf -1, so it wraps to 0, which is Automatic.
        // With [null, "none", A, B], going from B is (3 + 1) % 4 = 0, back to Automatic.
        int next = (order.IndexOf(_platform) + 1) % order.Count;
        Platform = order[next];
    }

    /// <summary>The form's platform choice: <see langword="null"/> automatic, "none" for a PC game, or an emulator's name.</summary>
    private string? Platform
    {
        get => _platform;
        set
        {
            // PlatformText depends on _platform, so it is raised only when the value really
            // changes.
            if (SetProperty(ref _platform, value)) OnPropertyChanged(nameof(PlatformText));
        }
    }

    /// <summary>The library section the game will land in; kept in step with what <see cref="Save"/> would store.</summary>
    public string PlatformText
    {
        get
        {
            if (_platform == "none") return Loc.T("PC game");
            if (_platform != null) return _platform;

            // An automatic game with no emulator of its own (Wii U masquerading as a Wii, a
            // console port) has nothing to show here but what it will really be.
            Game? original = _editing?.Game;
            // A throwaway Game built from the form's current fields. It is used only to ask
            // detection what the game would become, and is never saved.
            Game probe = new() { Title = Title, ExecutablePath = Executable, Arguments = Arguments };
            // If the executable or arguments changed, the old disc facts describe a different
            // launch. They are then left out so they cannot skew detection.
            if (original is not null && original.ExecutablePath == Executable && original.Arguments == Arguments)
            {
                // Disc facts legitimately carried over from it carry over here too.
                probe.DolphinDiscPlatform = original.DolphinDiscPlatform;
                probe.DolphinArtworkPlatform = original.DolphinArtworkPlatform;
                probe.DolphinArtworkTitle = original.DolphinArtworkTitle;
            }
            // Detect returning null means no emulated platform matched, and the text falls back to
            // "PC game".
            string? detected = EmulatedPlatforms.Detect(probe)?.Name;
            return Loc.F("Automatic ({0})", detected ?? Loc.T("PC game"));
        }
    }

    public ICommand CyclePlatformCommand { get; }

    /// <summary>The platform chooser's expanded list: "Automatic", "PC game", then one row per platform.</summary>
    public bool IsPickingPlatform
    {
        get => _isPickingPlatform;
        set
        {
            // The highlight is synced only when the list opens. Rows are not updated while the
            // list stays open.
            if (!SetProperty(ref _isPickingPlatform, value)) return;
            if (value)
                foreach (PlatformChoice choice in PlatformChoices)
                    choice.IsSelected = choice.Value == _platform;
        }
    }

    public ICommand TogglePlatformPickerCommand { get; }

    /// <summary>Built once: each entry remembers which row to light up when picked.</summary>
    public IReadOnlyList<PlatformChoice> PlatformChoices =>
        _platformChoices ??= BuildPlatformChoices();

    /// <summary>
    /// Every row's callback sets Platform and closes the list, so one click picks and dismisses.
    /// </summary>
    private IReadOnlyList<PlatformChoice> BuildPlatformChoices()
    {
        List<PlatformChoice> choices = new()
        {
            new PlatformChoice(null, Loc.T("Automatic"), null, value =>
            {
                Platform = value;
                IsPickingPlatform = false;
            }),
            new PlatformChoice("none", Loc.T("PC game"),
                VaultLogos.Get("pc"), value =>
                {
                    Platform = value;
                    IsPickingPlatform = false;
                }),
        };
        // Systems in archive order, so the list matches the rest of the vault.
        List<string> order = VaultPlatforms.All.Select(p => p.Key).ToList();
        foreach (EmulatedPlatform platform in EmulatedPlatforms.All
                     .OrderBy(p =>
                     {
                         int index = order.IndexOf(VaultPlatforms.ByName(p.Name).Key);
                         // Platforms missing from the vault order sort last. OrderBy is stable, so
                         // they keep their order from EmulatedPlatforms.All.
                         return index < 0 ? int.MaxValue : index;
                     }))
        {
            VaultPlatform logo = VaultPlatforms.ByName(platform.Name);
            choices.Add(new PlatformChoice(platform.Name, logo.Name, VaultLogos.Get(logo.Key), value =>
            {
                Platform = value;
                IsPickingPlatform = false;
            }));
        }
        return choices;
    }

    public string Heading => _editing is null ? Loc.T("Add a game") : Loc.T("Edit game");

    /// <summary>Adding/editing launch fields only applies to games launched by their own file.</summary>
    public bool ShowLaunchFields => _editing is null || _editing.Game.Source == GameSource.Manual;

    public string SaveText => _editing is null ? Loc.T("Add game") : Loc.T("Save changes");

    private string _title = "";
    public string Title
    {
        get => _title;
        set
        {
            // A null value is stored as "", so the text fields are never null. A title change
            // clears the error and can change the automatic platform text.
            if (SetProperty(ref _title, value ?? ""))
            {
                Error = null;
                OnPropertyChanged(nameof(PlatformText));
            }
        }
    }

    private string _executable = "";
    public string Executable
    {
        get => _executable;
        set
        {
            if (SetProperty(ref _executable, value ?? ""))
            {
                Error = null;
                OnPropertyChanged(nameof(PlatformText));
                // The executable and the arguments both decide IsSteamShortcut, so both setters
                // raise it.
                OnPropertyChanged(nameof(IsSteamShortcut));
            }
        }
    }

    private string _arguments = "";
    public string Arguments
    {
        get => _arguments;
        set
        {
            if (SetProperty(ref _arguments, value ?? ""))
            {
                OnPropertyChanged(nameof(PlatformText));
                OnPropertyChanged(nameof(IsSteamShortcut));
            }
        }
    }

    /// <summary>A launch through the Steam client (Add a game → a shortcut's "View on Steam").</summary>
    public bool IsSteamShortcut =>
        string.Equals(System.IO.Path.GetFileName(_executable.Trim().Trim('"')), "steam.exe", StringComparison.OrdinalIgnoreCase)
        && _arguments.Trim().StartsWith("steam://rungameid/", StringComparison.OrdinalIgnoreCase);

    private string _workingFolder = "";
    public string WorkingFolder { get => _workingFolder; set => SetProperty(ref _workingFolder, value ?? ""); }

    private string _coverImagePath = "";
    public string CoverImagePath { get => _coverImagePath; set => SetProperty(ref _coverImagePath, value ?? ""); }

    private string _heroImagePath = "";
    public string HeroImagePath { get => _heroImagePath; set => SetProperty(ref _heroImagePath, value ?? ""); }

    public string? Error
    {
        get => _error;
        private set
        {
            if (SetProperty(ref _error, value)) OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => _error is not null;

    public ICommand BrowseExecutableCommand { get; }
    public ICommand BrowseFolderCommand { get; }
    public ICommand BrowseCoverCommand { get; }
    public ICommand ClearCoverCommand { get; }
    public ICommand BrowseHeroCommand { get; }
    public ICommand ClearHeroCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Fills the launch fields from a Steam game shortcut (`.url`). <see langword="true"/> when the file
    /// parsed; any clash is shown, not raised — the user can pick something else.
    /// </summary>
    private bool UseSteamShortcut(string path)
    {
        // On failure, the message is shown and Executable and Arguments keep their old values.
        if (SteamUrlShortcut.Convert(path, _controller.SteamFolder, out string? error) is not var (steam, args))
        {
            Error = error;
            return false;
        }
        Executable = steam;
        Arguments = args;
        return true;
    }

    private void Save()
    {
        // A .url typed into the field is converted here the same way Browse does it. Surrounding
        // quotes are stripped first.
        if (SteamUrlShortcut.IsUrlFile(Executable))
        {
            // The shortcut was typed or pasted in (no Browse) — Save reads the file itself, the way
            // BrowseExecutableCommand converts it on the spot.
            string shortcut = Executable.Trim().Trim('"');
            if (!UseSteamShortcut(shortcut)) return;
            if (string.IsNullOrWhiteSpace(Title))
                Title = System.IO.Path.GetFileNameWithoutExtension(shortcut);
        }

        // _platform goes through unchanged: null for automatic, "none" for a PC game, or a
        // platform name.
        GameDraft draft = new(Title, Executable, Arguments, WorkingFolder, CoverImagePath, HeroImagePath, _platform);
        // Validation runs before Close, so a rejected draft leaves the sheet open with the message
        // shown.
        string? validation = _controller.ValidateDraft(draft, _editing);
        if (validation is not null)
        {
            Error = validation;
            return;
        }
        // The sheet closes before the controller adds or updates, the same order the action sheet
        // uses.
        Close();
        if (_editing is null) _controller.AddGame(draft);
        else _controller.UpdateGame(_editing, draft);
    }
}
