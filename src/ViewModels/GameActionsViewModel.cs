/*
 * Builds the action sheet for one game, turning each menu entry into a command that closes the
 * sheet and then calls the matching controller method. One extra play entry is added per playable
 * copy, labelled by store name. Save-backup availability is asked of the controller once, at
 * construction. The remaining properties read straight from the game view model.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.ViewModels;

/// <summary>One "play" copy in the action sheet.</summary>
public sealed record CopyChoice(string Text, ICommand Command);

/// <summary>The card's menu: play, install, add to a collection… for one game.</summary>
public sealed class GameActionsViewModel : DialogViewModel
{
    public ObservableCollection<CopyChoice> PlayCopies { get; } = new();

    public GameActionsViewModel(GameViewModel game, GameController controller)
    {
        Game = game;

        // Run wraps every action so the sheet closes before the action runs.
        PlayCommand = Run(() => controller.Play(game));
        InstallCommand = Run(() => controller.AskInstall(game));
        CloseGameCommand = Run(() => controller.CloseGame(game));
        FavoriteCommand = Run(() => game.ToggleFavorite());
        DetailsCommand = Run(() => controller.ShowDetails(game));
        EditCommand = Run(() => controller.ShowEdit(game));
        ArtworkCommand = Run(() => controller.ChooseArtwork(game));
        WrongArtworkCommand = Run(() => controller.WrongArtwork(game));
        CollectionsCommand = Run(() => controller.ShowCollections(game));
        FolderCommand = Run(() => controller.OpenFolder(game));
        RemoveCommand = Run(() => controller.ConfirmRemove(game));
        UninstallCommand = Run(() => controller.ConfirmUninstall(game));
        CancelCommand = new RelayCommand(Close);

        // Each iteration gets a fresh loop variable, so every copy's command plays its own copy,
        // not the last one.
        foreach (GameViewModel copy in game.PlayableCopies)
        {
            // A copy with an empty store name is labelled "your shortcut".
            string store = copy.StoreName.Length > 0 ? copy.StoreName : Services.Loc.T("your shortcut");
            PlayCopies.Add(new CopyChoice(
                Services.Loc.F("Play with {0}", store),
                Run(() => controller.Play(copy))));
        }

        RestoreSaveCommand = Run(() => controller.ShowSaveBackups(game));
        // Evaluated once here, so it does not change while the sheet stays open.
        HasSaveBackups = controller.HasSaveBackups(game);

        // Separate and Join differ only in the flag passed: true keeps the game apart, false joins
        // it back.
        SeparateCommand = Run(() => controller.SetKeepSeparate(game, true));
        JoinCommand = Run(() => controller.SetKeepSeparate(game, false));
    }

    public string CopiesText => Game.CopiesText;
    public bool HasCopies => Game.HasCopies;

    /// <summary>
    /// Join is offered only for a game currently kept separate.
    /// </summary>
    public bool CanJoin => Game.Game.KeepSeparate;

    /// <summary>
    /// Requires an installed game that is either not manual or not emulated; an installed manual
    /// emulator game gives false.
    /// </summary>
    public bool CanUninstall => Game.IsInstalled && (Game.Game.Source != GameSource.Manual
                                                     || !Services.EmulatedPlatforms.IsEmulated(Game.Game));

    public bool HasSaveBackups { get; }

    public ICommand RestoreSaveCommand { get; }

    public ICommand SeparateCommand { get; }

    public ICommand JoinCommand { get; }

    public GameViewModel Game { get; }

    public ICommand PlayCommand { get; }
    public ICommand InstallCommand { get; }
    public ICommand CloseGameCommand { get; }
    public ICommand FavoriteCommand { get; }
    public ICommand DetailsCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand ArtworkCommand { get; }
    public ICommand WrongArtworkCommand { get; }
    public string ArtworkText => Services.Loc.T("Choose artwork…");
    public ICommand CollectionsCommand { get; }
    public ICommand FolderCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand UninstallCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>Close first, then do the thing.</summary>
    private ICommand Run(Action action) => new RelayCommand(() =>
    {
        Close();
        action();
    });
}
