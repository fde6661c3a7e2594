using Melrizo.Core;
using Melrizo.Services;

namespace Melrizo.ViewModels;

/// <summary>Details dialog for one game: its cover, and factual details fetched from Wikipedia.</summary>
public sealed class GameDetailsViewModel : DialogViewModel
{
    /// <summary>
    /// Null until the fetch returns, and stays null when it is cancelled, times out or finds
    /// nothing; every detail property reads it null-safely.
    /// </summary>
    private GameDetails? _details;
    // Bounds the fetch: if the service were to stall, the dialog must not be stuck loading forever.
    private readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(30));

    /// <summary>
    /// Starts true so NoDetails stays false while the fetch runs, rather than briefly saying
    /// nothing was found.
    /// </summary>
    private bool _isLoading = true;

    public GameDetailsViewModel(GameViewModel game, GameController controller, GameDetailsService service)
    {
        Game = game;
        game.RestoreCover();
        PlayCommand = new RelayCommand(() => { Close(); controller.Play(game); });
        FavoriteCommand = new RelayCommand(game.ToggleFavorite);
        MoreCommand = new RelayCommand(() => { Close(); controller.ShowActions(game); });
        CloseCommand = new RelayCommand(Close);
        // Closing cancels the fetch; LoadAsync then ends through its cancellation catch.
        CloseRequested += (_, _) => _cts.Cancel();
        // Not awaited: LoadAsync clears IsLoading and raises PropertyChanged when the fetch ends.
        _ = LoadAsync(service);
    }

    public GameViewModel Game { get; }

    public System.Windows.Input.ICommand PlayCommand { get; }

    public System.Windows.Input.ICommand FavoriteCommand { get; }

    public System.Windows.Input.ICommand MoreCommand { get; }

    public System.Windows.Input.ICommand CloseCommand { get; }

    /// <summary>The game is already here, plays; otherwise, its store offers it: it can be bought; or it is not available.</summary>
    public string PlayButtonText
    {
        get
        {
            // Installed wins: a game that is both installed and installable shows the play text.
            if (Game.IsInstalled) { return Game.PlayText; }
            if (Game.CanInstall) { return Game.InstallText; }
            return Loc.T("Not installed");
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    /// <summary>Enough was found to show the sheet.</summary>
    public bool HasDetails => _details != null;

    /// <summary>Searched, and found nothing worth showing.</summary>
    public bool NoDetails => !IsLoading && _details == null;

    // Properties of the scalar details qualified with ?: null-safe.
    public string? Description => _details?.Description;

    /// <summary>The platform the game is played on under its emulator.</summary>
    public string PlatformText => EmulatedPlatforms.Detect(Game.Game)?.Name ?? "";

    /// <summary>The facts: platform, developer, release date and status, each only when known, joined sentence-style.</summary>
    public string Credits =>
        string.Join("  ·  ", new[] { PlatformText, _details?.Developer, _details?.Released, Game.StatusText }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

    public string GenresText
        => _details is { Genres.Count: > 0 } details ? string.Join(", ", details.Genres) : "";

    /// <summary>
    /// Empty when the modes are unknown, so neither Yes nor No is claimed.
    /// </summary>
    public string OnlineText
        => _details is { HasModes: true } details
            ? (details.Online ? Loc.T("Online multiplayer: Yes") : Loc.T("Online multiplayer: No"))
            : "";

    public string LocalText
        => _details is { HasModes: true } details
            ? (details.Local ? Loc.T("Local multiplayer (split screen): Yes") : Loc.T("Local multiplayer: No"))
            : "";

    public string ModesText
        => _details is { } d
            ? string.Join("  ·  ", new[]
              {
                  d.SinglePlayer ? Loc.T("Single-player") : null,
                  d.Coop ? Loc.T("Co-op") : null,
                  // A Metacritic score is a number; giving it a label says what the number is.
                  d.Metacritic is { } score ? $"Metacritic {score}" : null,
              }.Where(s => s != null))
            : "";

    /// <summary>
    /// The origin is checked first, so a Wikipedia match always shows the Wikipedia note whatever
    /// MatchedByTitle says.
    /// </summary>
    public string SourceNote
        => _details is { Origin: "wikipedia" }
            ? Loc.T("Information from Wikipedia and Wikidata, matched by title.")
            : _details is { MatchedByTitle: true }
                ? Loc.T("Information from the Steam store, matched by title.")
                : Loc.T("Information from the Steam store.");

    private async Task LoadAsync(GameDetailsService service)
    {
        try
        {
            _details = await service.GetAsync(Game.Game, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Closed or timed out before the fetch finished: the game is shown with no details.
        }
        // Reached after success and after cancellation alike, so NoDetails can become true.
        IsLoading = false;
        // _details has no notifying setter, so every property derived from it is raised by hand
        // here; a new such property must be added to this list.
        foreach (var property in new[] { "HasDetails", "NoDetails", "Description", "Credits", "GenresText", "OnlineText", "LocalText", "ModesText", "SourceNote" })
        {
            OnPropertyChanged(property);
        }
    }
}
