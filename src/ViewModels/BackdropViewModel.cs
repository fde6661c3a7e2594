using System.Windows.Media;
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.Services;

namespace Melrizo.ViewModels;

/// <summary>
/// The picture behind the whole window (MainWindow's BackdropArt): the current game's art in
/// "Game art", your own image in "My image", and nothing in the other backgrounds, which the
/// theme draws itself. Many changes ask for a refresh; only the newest one lands.
/// </summary>
public sealed class BackdropViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    private GameViewModel? _game;
    private ImageSource? _image;
    private int _generation;
    // The game EnsureHero already ran for, so a game without a hero isn't fetched on every refresh.
    private GameViewModel? _heroTried;
    // The custom image stays decoded while its path and blur are unchanged.
    private string? _customKey;
    private ImageSource? _customImage;

    public BackdropViewModel(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>Loads (or fetches) a game's hero image into GameViewModel.HeroImage.</summary>
    public Func<GameViewModel, Task>? EnsureHero { get; init; }

    /// <summary>What BackdropArt shows; null shows the theme's own background.</summary>
    public ImageSource? Image
    {
        get => _image;
        // Raised on every refresh too, so a new Dimming setting shows on the same picture.
        private set { SetProperty(ref _image, value); OnPropertyChanged(nameof(Dim)); }
    }

    /// <summary>
    /// Opacity of the black veil over the picture, from the Dimming setting. Without a picture
    /// there is no veil, so a theme's plain page (Hybrid's light one) keeps its colour.
    /// </summary>
    public double Dim => _image is null ? 0 : DimOf(_settings.BackgroundDim);

    public void SetGame(GameViewModel game)
    {
        _game = game;
        if (_settings.ActiveBackground == "Game art") _ = RefreshAsync();
    }

    /// <summary>Works out the picture again after the background, dimming or game changed.</summary>
    public async Task RefreshAsync(int delayMs = 0)
    {
        int generation = ++_generation;
        if (delayMs > 0) await Task.Delay(delayMs);
        if (generation != _generation) return;
        ImageSource? image;
        try
        {
            image = _settings.ActiveBackground switch
            {
                "Game art" when _game is { } game => await GameArtAsync(game),
                "My image" => await CustomImageAsync(),
                _ => null,
            };
        }
        catch (Exception ex)
        {
            Log.Error("Could not load the background picture", ex);
            image = null;
        }
        // A newer refresh started meanwhile; its picture wins.
        if (generation == _generation) Image = image;
    }

    /// <summary>Drops the bitmaps while Melrizo rests; the next refresh decodes them again.</summary>
    public void ReleaseVaultImage()
    {
        _generation++;
        Image = null;
        _game?.UnloadHero();
        _customKey = null;
        _customImage = null;
    }

    /// <summary>Lets the next refresh ask EnsureHero again (art may have arrived while resting).</summary>
    public void RetryArt() => _heroTried = null;

    private async Task<ImageSource?> GameArtAsync(GameViewModel game)
    {
        if (!game.HasHero && EnsureHero is not null && !ReferenceEquals(_heroTried, game))
        {
            _heroTried = game;
            await EnsureHero(game);
        }
        // Art fetched after the first try (ArtChanged asks for a refresh) only needs decoding.
        if (!game.HasHero && !string.IsNullOrEmpty(game.Game.HeroPath)) await game.LoadHeroAsync();
        return game.HeroImage ?? game.CoverImage;
    }

    private async Task<ImageSource?> CustomImageAsync()
    {
        string path = _settings.CustomBackgroundPath;
        bool blur = _settings.BlurCustomBackground;
        if (string.IsNullOrEmpty(path)) return null;
        string key = $"{blur}|{path}";
        if (key == _customKey) return _customImage;
        var image = await Task.Run(() => blur ? ImageBlur.Load(path) : ImageLoader.LoadFullScreen(path));
        (_customKey, _customImage) = (key, image);
        return image;
    }

    private static double DimOf(string dim) => dim switch
    {
        "Light" => 0.25,
        "Strong" => 0.65,
        _ => 0.45,
    };
}
