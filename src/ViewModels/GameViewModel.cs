using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.Services;

namespace Melrizo.ViewModels;

/// <summary>A game card for the UI.</summary>
public sealed partial class GameViewModel : ObservableObject
{
    // Bounds concurrent cover decodes so a large import does not flood
    // the thread pool.
    private static readonly SemaphoreSlim DecodeGate = new(3);

    private readonly Action _changed;
    private readonly Action<GameViewModel>? _requestCover;
    private readonly Action? _save;
    private ImageSource? _coverImage;
    private ImageSource? _heroImage;
    private ImageSource? _coverGray;
    private ImageSource? _coverGraySource;
    private bool _coverRequested;
    private bool _coverSuppressed;
    private int _coverVersion;
    private bool _isFetchingArtwork;
    private bool _isRunning;
    private VaultPlatform? _platformProfile;
    private double? _download;
    private Brush? _downloadMask;
    private readonly Action<GameViewModel>? _requestSquare;
    private ImageSource? _squareImage;
    private bool _squareRequested;
    private Task? _heroLoad;
    private int _heroGeneration;
    private ImageSource? _logoImage;
    private Task? _logoLoad;
    private int _logoGeneration;
    private string _initials = "";
    private Brush _coverBrush = Brushes.Transparent;

    /// <summary>
    /// Every other entry that is the same game: a version on another
    /// store, another edition, or an add-on that belongs to this game.
    /// </summary>
    public IReadOnlyList<GameViewModel> Copies { get; internal set; } = Array.Empty<GameViewModel>();

    public GameViewModel(Game game, Action changed,
        Action<GameViewModel>? requestCover = null, Action? save = null,
        Action<GameViewModel>? requestSquare = null)
    {
        Game = game;
        _changed = changed;
        _requestCover = requestCover;
        _save = save;
        _requestSquare = requestSquare;
        // Initials and the placeholder brush exist before the first binding reads them.
        RecomputeVisuals();
    }

    public Game Game { get; }

    /// <summary>
    /// Everything the card, the hero and the menu ask about this game,
    /// in one place — built once on first use (or primed when the list
    /// loads) instead of again on every card redraw.
    /// </summary>
    public VaultPlatform PlatformProfile =>
        _platformProfile ??= VaultPlatforms.Of(Game);

    internal void PrimePlatformProfile(VaultPlatform profile)
    {
        // Priming never replaces a profile already built or primed.
        _platformProfile ??= profile;
    }

    public string Title => Game.Title;
    public string Initials => _initials;
    public Brush CoverBrush => _coverBrush;
    public DateTime? LastPlayedUtc => Game.LastPlayedUtc;
    public bool IsInstalled => Game.IsInstalled;

    /// <summary>
    /// A badge install button means "this card has a valid download route".
    /// Custom games happen to launch their executable when that exists, but
    /// they do not have an independent install source and must not pretend to.
    /// </summary>
    public bool CanInstall
    {
        get
        {
            if (Game.IsInstalled) return false;
            // Epic counts as installable only with a launch URI. Steam and GOG always do, and
            // every other source never does.
            return Game.Source is GameSource.Steam or GameSource.Gog
                   || (Game.Source == GameSource.Epic
                       && !string.IsNullOrEmpty(Game.LaunchUri));
        }
    }

    /// <summary>
    /// 0..1 value consumed by the badge ring; 0 while no progress is known.
    /// </summary>
    public double DownloadProgress => _download ?? 0;

    /// <summary>A download fraction is set, from its start until SetDownload(null).</summary>
    public bool IsDownloading => _download is not null;

    public string DownloadPercentText =>
        _download is double fraction
            ? $"{(int)Math.Floor(fraction * 100)} %"
            : "";

    /// <summary>
    /// An opacity mask with a hard edge at the unfilled share of the card,
    /// so the fill rises from the bottom.
    /// </summary>
    public Brush? DownloadMask => _downloadMask;

    public void SetDownload(double? fraction)
    {
        if (fraction is double f) fraction = Math.Clamp(f, 0, 1);
        // Progress steps under 0.002 (0.2 points) are ignored to spare redraws. For example,
        // 0.5004 to 0.5010 is skipped. A change to or from null always passes.
        if (_download is double current && fraction is double next &&
            Math.Abs(current - next) < 0.002) return;
        bool wasActive = IsDownloading;
        _download = fraction;
        if (fraction is double value)
        {
            // The mask is opaque from the top down to 1 − progress and transparent below it. At
            // 0.3 the edge sits at 0.7. The two stops at the same offset make the edge hard rather
            // than a fade.
            double h = 1 - value;
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1)
            };
            brush.GradientStops.Add(new GradientStop(Colors.Black, 0));
            brush.GradientStops.Add(new GradientStop(Colors.Black, h));
            brush.GradientStops.Add(new GradientStop(Colors.Transparent, h));
            brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
            // A frozen brush is immutable, so it can be shared and read without change tracking.
            brush.Freeze();
            _downloadMask = brush;
        }
        else _downloadMask = null;
        OnPropertyChanged(nameof(DownloadProgress));
        OnPropertyChanged(nameof(DownloadPercentText));
        OnPropertyChanged(nameof(DownloadMask));
        // IsDownloading and the texts built on it are raised only when it flips, not on every
        // progress step.
        if (wasActive != IsDownloading)
        {
            OnPropertyChanged(nameof(IsDownloading));
            OnPropertyChanged(nameof(PlayText));
            OnPropertyChanged(nameof(StatusText));
        }
    }
    public string StoreName => StoreLabel(Game.Source);
    public static string StoreLabel(GameSource source) => source switch
    {
        GameSource.Steam => "Steam",
        GameSource.Epic => "Epic Games",
        GameSource.Gog => "GOG",
        GameSource.Xbox => "Xbox",
        GameSource.Ubisoft => "Ubisoft Connect",
        GameSource.Ea => "EA app",
        GameSource.Battlenet => "Battle.net",
        GameSource.Rockstar => "Rockstar",
        _ => ""
    };
    /// <summary>"Install with Epic" for Epic entries; plain "Download"
    /// otherwise.</summary>
    public string InstallText => Game.Source == GameSource.Epic
        ? Loc.F("Install with {0}", "Epic")
        : Loc.T("Download");

    /// <summary>Play-time line of the Lumen detail panel.</summary>
    public string PlaytimeText
    {
        get
        {
            int m = TotalPlayMinutes;
            // 125 minutes gives "2 h 5 min played"; the short form below gives "2 h", dropping the
            // minutes.
            return m <= 0 ? Loc.T("No play time yet")
                : m < 60 ? Loc.F("{0} min played", TotalPlayMinutes)
                : Loc.F("{0} h {1} min played", m / 60, m % 60);
        }
    }

    /// <summary>Compact play time for the playlists. The empty string means
    /// "never played" — those tiles omit it rather than saying "no play time".</summary>
    public string PlaytimeShort
    {
        get
        {
            int m = TotalPlayMinutes;
            return m <= 0 ? ""
                : m < 60 ? Loc.F("{0} min", TotalPlayMinutes)
                : Loc.F("{0} h", m / 60);
        }
    }

    /// <summary>Single-letter store mark for the compact card badge.</summary>
    public string StoreInitial => Game.Source switch
    {
        GameSource.Steam => "S",
        GameSource.Epic => "E",
        GameSource.Gog => "G",
        GameSource.Xbox => "X",
        GameSource.Ubisoft => "U",
        GameSource.Ea => "EA",
        GameSource.Battlenet => "B",
        GameSource.Rockstar => "R",
        _ => ""
    };

    /// <summary>Official store mark next to the store name; null when the
    /// source has no bundled asset.</summary>
    public ImageSource? StoreLogo => StoreLogos.Of(Game.Source);
    public bool HasStoreLogo => StoreLogos.Of(Game.Source) is not null;

    /// <summary>The assets land after the first paint; the properties above
    /// are read once per layout and are not OneTime bindings.</summary>
    public void RefreshStoreLogo()
    {
        OnPropertyChanged(nameof(StoreLogo));
        OnPropertyChanged(nameof(HasStoreLogo));
    }

    public string HeroLine => TotalPlayMinutes <= 0
        ? LastPlayedText
        : LastPlayedText + "  ·  " + PlaytimeText;
    /// <summary>The one this card stands in for in a merged list.
    /// Null when the card is shown with its own name.</summary>
    public GameViewModel? ShownOn { get; internal set; }
    public bool IsAddOn { get; internal set; }

    public bool HasCopies => Copies.Count > 0;
    /// <summary>Copies there is something to launch: installed, not an
    /// add-on, and on another store.</summary>
    public IEnumerable<GameViewModel> PlayableCopies =>
        Copies.Where(c => c.IsInstalled && !c.IsAddOn
                          && c.Game.Source != Game.Source);

    /// <summary>
    /// The play time of every copy is added to this card's own minutes.
    /// </summary>
    public int TotalPlayMinutes =>
        Game.PlayMinutes + Copies.Sum(c => c.Game.PlayMinutes);
    public string CopiesText
    {
        get
        {
            if (Copies.Count == 0) return "";
            // Distinct merges several copies on one store into one name. Entries with no store
            // name are listed as "Added by you".
            var others = Copies.Where(c => !c.IsAddOn
                    && c.Game.Source != Game.Source)
                .Select(c => c.StoreName.Length > 0 ? c.StoreName : Loc.T("Added by you"))
                .Distinct().ToList();
            // Non-add-on copies on this same store count as other editions, not as other stores.
            int otherEditions = Copies.Count(c => !c.IsAddOn
                && c.Game.Source == Game.Source);
            int addOns = Copies.Count(c => c.IsAddOn);
            var parts = new List<string>();
            if (others.Count > 0)
                parts.Add(Loc.F("Also on {0}", string.Join(", ", others)));
            if (otherEditions > 0)
                parts.Add(Loc.Count(otherEditions, "{0} other edition",
                    "{0} other editions"));
            if (addOns > 0)
                parts.Add(Loc.Count(addOns, "{0} add-on", "{0} add-ons"));
            return string.Join("  ·  ", parts);
        }
    }

    public string LastPlayedValue
    {
        get
        {
            if (IsRunning) return Loc.T("Now");
            if (Game.LastPlayedUtc is not DateTime last) return Loc.T("Never");
            // Days are counted between local calendar dates, not 24-hour spans. A session at 23:50
            // seen at 00:10 is "Yesterday". A date in the future counts as today.
            int days = (DateTime.Now.Date - last.ToLocalTime().Date).Days;
            if (days <= 0) return Loc.T("Today");
            if (days == 1) return Loc.T("Yesterday");
            return last.ToLocalTime().ToString("d MMM");
        }
    }

    public string FavoriteActionText => IsFavorite
        ? Loc.T("Remove from favorites")
        : Loc.T("Add to favorites");
    public string PlayText => IsRunning ? Loc.T("Resume")
        : IsDownloading ? Loc.T("Downloading…")
        : !Game.IsInstalled ? (CanInstall ? Loc.T("Install") : Loc.T("Not installed"))
        : Loc.T("Play");
    public string LastPlayedText => IsRunning ? Loc.T("Running now")
        : !Game.IsInstalled ? Loc.T("Not installed")
        : Game.LastPlayedUtc is DateTime last
            ? Loc.F("Last played {0}", last.ToLocalTime().ToString("d MMM yyyy"))
            : Loc.T("Not played yet");
    public string PlayedAgoText
    {
        get
        {
            if (IsRunning) return Loc.T("Running now");
            if (!Game.IsInstalled) return Loc.T("Not installed");
            if (Game.LastPlayedUtc is not DateTime last)
                return Loc.T("Not played yet");
            int days = (DateTime.Now.Date - last.ToLocalTime().Date).Days;
            if (days <= 0) return Loc.T("Played today");
            if (days == 1) return Loc.T("Played yesterday");
            // Under a week gives a relative count; from seven days on it gives the date.
            return days < 7
                ? Loc.F("Played {0} days ago", days)
                : Loc.F("Last played {0}", last.ToLocalTime().ToString("d MMM yyyy"));
        }
    }

    /// <summary>The Lumen meta line: store name · a short "last played".</summary>
    public string LumenMeta
    {
        get
        {
            // "ago" is empty only for an installed game never played. Join drops empty parts, so
            // either part may stand alone.
            string ago = IsRunning || !Game.IsInstalled || Game.LastPlayedUtc.HasValue
                ? PlayedAgoText : "";
            return string.Join("  ·  ",
                new[] { StoreName, ago }.Where(s => s.Length > 0));
        }
    }

    public string StatusText
    {
        get
        {
            string store = StoreName;
            if (IsDownloading)
                return Loc.F("Downloading {0}", DownloadPercentText);
            if (!Game.IsInstalled)
                return store.Length > 0 ? store + " · " + Loc.T("Not installed")
                                         : Loc.T("Not installed");
            return store.Length > 0 ? store : Loc.T("Added by you");
        }
    }

    public bool IsRunning
    {
        get => _isRunning;
        set
        {
            if (!SetProperty(ref _isRunning, value)) return;
            OnPropertyChanged(nameof(PlayText));
            OnPropertyChanged(nameof(LastPlayedText));
            OnPropertyChanged(nameof(HeroLine));
            OnPropertyChanged(nameof(LastPlayedValue));
            OnPropertyChanged(nameof(PlayedAgoText));
            OnPropertyChanged(nameof(LumenMeta));
        }
    }

    public ImageSource? CoverImage
    {
        get
        {
            // Reading the getter has a side effect. The first read by a binding queues one decode,
            // and later reads return what is loaded. A suppressed card asks for nothing until
            // RestoreCover.
            if (!_coverRequested && !_coverSuppressed)
            {
                _coverRequested = true;
                _requestCover?.Invoke(this);
            }
            return _coverImage;
        }
        private set
        {
            if (!SetProperty(ref _coverImage, value)) return;
            if (value is null)
            {
                // The grayscale copy is built over the loaded cover; keeping
                // it past a release would pin the decoded pixels after all.
                _coverGray = null;
                _coverGraySource = null;
            }
            OnPropertyChanged(nameof(HasCover));
            OnPropertyChanged(nameof(CoverImageGray));
            OnPropertyChanged(nameof(TileImage));
        }
    }

    /// <summary>Square grid placeholders for every card. The tile switches
    /// the backing image only — the card itself never re-masks, so nothing
    /// relayouts.</summary>
    public static bool UseSquareCovers { get; set; }

    /// <summary>The image the card grid shows: the square placeholder
    /// when wanted and there is one, otherwise the cover.</summary>
    public ImageSource? TileImage
    {
        get
        {
            // A user picture stands alone: it is the game's look, so the
            // grid needs no square twin and requests none.
            if (!UseSquareCovers || Game.CoverIsCustom) return CoverImage;
            // The square is requested at most once until UnloadSquare or ReleaseCover resets the
            // flag. Until it arrives, the tile shows the cover.
            if (_squareImage is null && !_squareRequested && !_coverSuppressed)
            {
                _squareRequested = true;
                _requestSquare?.Invoke(this);
            }
            return _squareImage ?? CoverImage;
        }
    }

    /// <summary>Decodes the square placeholder off the UI thread and shows
    /// it unless the cover was suppressed meanwhile.</summary>
    public async Task LoadSquareAsync()
    {
        string? path = Game.SquarePath;
        if (string.IsNullOrEmpty(path)) return;
        BitmapSource? image = await Task.Run(() =>
            ImageLoader.Load(path, ImageLoader.CoverWidth, 0));
        // This applies after pending dispatcher work. A cover suppressed meanwhile discards the
        // square.
        await Dispatcher.Yield();
        if (_coverSuppressed) return;
        _squareImage = image;
        OnPropertyChanged(nameof(TileImage));
    }

    /// <summary>The generation just became ready: if the grid had already
    /// fallen back to the cover for this card, swap to the real tile.
    /// The grid calls this only when a generation finished, so the decode
    /// guard lives there, not here.</summary>
    public void RefreshTile()
    {
        // With square covers off, the tile is dropped so that turning them back on requests a
        // fresh one.
        if (!UseSquareCovers)
        {
            _squareImage = null;
            _squareRequested = false;
        }
        OnPropertyChanged(nameof(TileImage));
    }

    /// <summary>Drops the square tile; the tile falls back to the cover
    /// until the square is requested again.</summary>
    public void UnloadSquare()
    {
        _squareImage = null;
        _squareRequested = false;
        OnPropertyChanged(nameof(TileImage));
    }

    /// <summary>Lays a cover down before it was asked for: the card keeps
    /// its placeholder and requests no decode until RestoreCover.</summary>
    public void SuppressCover()
    {
        // A decoded cover is resident memory that can only be bought back
        // by re-reading its file, and a requested one is already on its way.
        if (_coverImage is not null || _coverRequested) return;
        // This is reached only for a card with no cover and no request, so nothing decoded is
        // thrown away.
        _coverVersion++;   // orphans an in-flight read
        _coverSuppressed = true;
        _coverRequested = false;
    }

    /// <summary>Reinstates a placeholder's cover: the next binding read
    /// requests the image again.</summary>
    public void RestoreCover()
    {
        // This returns early when a cover is shown or an unsuppressed request is pending.
        // Otherwise it lifts suppression and raises both images, so the re-read getter queues the
        // decode.
        if (_coverImage is not null || (_coverRequested && !_coverSuppressed)) return;
        _coverSuppressed = false;
        OnPropertyChanged(nameof(CoverImage));
        OnPropertyChanged(nameof(TileImage));
    }

    /// <summary>The in-flight decode finished with nothing shown: hand the
    /// card back, so later bindings do not resolve to the fallback forever.</summary>
    public void CoverRequestEnded()
    {
        // The flag goes back only when nothing was shown. A card that got its image keeps it set,
        // so it is never requested twice.
        if (_coverImage is null) _coverRequested = false;
    }

    /// <summary>A failed cover decode cleared the flag so a later binding
    /// cycle may retry; poke the source so one is queued.</summary>
    public void RetryCover()
    {
        // This does nothing while a cover is shown, a request is pending or the card is
        // suppressed. Only an idle card gets the notification that makes the getter request again.
        if (_coverImage is not null || _coverRequested || _coverSuppressed) return;
        OnPropertyChanged(nameof(CoverImage));
        OnPropertyChanged(nameof(TileImage));
    }

    /// <summary>The art window's Off decision came back to shown: a
    /// suppressed load must not strand the switch with its fallback, so
    /// clear the card's own suppression and let normal binding find the
    /// decoded cover again.</summary>
    public void ClearCoverSuppression()
    {
        _coverSuppressed = false;
    }

    /// <summary>Grayscale copy of the cover for uninstalled cards.</summary>
    public ImageSource? CoverImageGray
    {
        get
        {
            // Installed cards and covers that are not bitmaps get no grayscale copy.
            if (Game.IsInstalled || _coverImage is not BitmapSource source)
                return null;
            // The grayscale copy is cached against the cover object it was built from, and rebuilt
            // only when the cover is replaced. A failed conversion is cached as null too, so it is
            // not retried on every read.
            if (!ReferenceEquals(_coverGraySource, source))
            {
                try
                {
                    var gray = new FormatConvertedBitmap(source,
                        System.Windows.Media.PixelFormats.Gray8, null, 0);
                    gray.Freeze();
                    _coverGray = gray;
                }
                catch (Exception ex) when (ex is ArgumentException
                    or NotSupportedException or InvalidOperationException)
                {
                    _coverGray = null;
                }
                _coverGraySource = source;
            }
            return _coverGray;
        }
    }

    public bool HasCover => _coverImage is not null;

    /// <summary>A cover file is recorded for this game and exists on
    /// disk.</summary>
    public bool HasCoverFile
    {
        get
        {
            try
            {
                // This hits the disk on every read; a path the file system rejects counts as
                // missing.
                return !string.IsNullOrEmpty(Game.CoverPath)
                       && File.Exists(Game.CoverPath);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            {
                return false;
            }
        }
    }

    /// <summary>A cover decode was asked for and has not completed —
    /// the arbiter's wait, which a finished or released card ends.</summary>
    public bool IsCoverWanted => _coverRequested && !_coverSuppressed;

    /// <summary>An off-screen card gives its cover and square tile back;
    /// RestoreCover lets the next binding read decode them again.</summary>
    public void ReleaseCover()
    {
        // Invalidates a decode that is still reading: its result must not
        // bring the image back once the card has gone.
        _coverVersion++;
        // Suppression is set before CoverImage is cleared. The setter raises TileImage, and a
        // binding that re-reads the getter must not start a new request while the card is being
        // released.
        _coverSuppressed = true;
        _coverRequested = false;
        // The square tile goes too; it is decoded again on the next
        // binding read.
        _squareImage = null;
        _squareRequested = false;
        CoverImage = null;
    }

    /// <summary>A backdrop bitmap is loaded.</summary>
    public bool HasHero => _heroImage is not null;

    public bool IsFetchingArtwork
    {
        get => _isFetchingArtwork;
        set => SetProperty(ref _isFetchingArtwork, value);
    }

    public ImageSource? HeroImage
    {
        get => _heroImage;
        private set { if (SetProperty(ref _heroImage, value)) OnPropertyChanged(nameof(HasHero)); }
    }

    public bool IsFavorite
    {
        get => Game.IsFavorite;
        set
        {
            if (Game.IsFavorite == value) return;
            // The record changes before the notifications, so bindings read the new value, and the
            // change callback runs last.
            Game.IsFavorite = value;
            OnPropertyChanged(nameof(IsFavorite));
            OnPropertyChanged(nameof(FavoriteActionText));
            _changed();
        }
    }

    public void ToggleFavorite() => IsFavorite = !IsFavorite;

    public void MarkPlayed()
    {
        // Stored in UTC; every text converts it to local time for display.
        Game.LastPlayedUtc = DateTime.UtcNow;
        OnPropertyChanged(nameof(LastPlayedUtc));
        OnPropertyChanged(nameof(LastPlayedText));
        OnPropertyChanged(nameof(LastPlayedValue));
        OnPropertyChanged(nameof(HeroLine));
        OnPropertyChanged(nameof(PlayedAgoText));
        OnPropertyChanged(nameof(LumenMeta));
        _changed();
    }

    /// <summary>Play-time changed without a new session; refresh the
    /// lines that sum it up so the detail panel stays current.</summary>
    public void NotifyPlaytime()
    {
        OnPropertyChanged(nameof(PlaytimeText));
        OnPropertyChanged(nameof(PlaytimeShort));
        OnPropertyChanged(nameof(HeroLine));
    }

    /// <summary>Re-reads everything after the game's record changed: the
    /// platform profile, initials and placeholder brush are rebuilt and
    /// every binding is refreshed.</summary>
    public void Refresh()
    {
        // The title may have changed, hence different initials and hue.
        _platformProfile = null;
        RecomputeVisuals();
        // An empty property name tells WPF that every property changed.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Loads the cover at most once; the grid calls this lazily as
    /// cards scroll into view rather than decoding everything up front.</summary>
    public async Task LoadCoverAsync()
    {
        // A suppressed card asks for no decode.
        if (_coverSuppressed) return;
        _coverRequested = true;
        // Each load takes a fresh version number. ReleaseCover and SuppressCover also bump the
        // counter, so a result that arrives after either of them fails the checks below and is
        // dropped.
        int version = ++_coverVersion;
        string? path = Game.CoverPath;
        // With no path the request flag stays set. The getter then asks no more, and the card
        // keeps its placeholder until it is released or restored.
        if (string.IsNullOrEmpty(path)) { CoverImage = null; return; }

        int width = ImageLoader.CoverWidth;
        // The gate is held only for the file read and decode. It is released in the finally even
        // on the early return, so a skipped card never keeps one of the three slots.
        await DecodeGate.WaitAsync();
        BitmapSource? image;
        try
        {
            // Re-check after the gate: the card may have scrolled away
            // while this decode was queued.
            if (version != _coverVersion || _coverSuppressed) return;
            image = await Task.Run(() => ImageLoader.Load(path, width, 0));
        }
        finally { DecodeGate.Release(); }
        await Dispatcher.Yield();  // apply after the idle batch, not during the frame
        if (version != _coverVersion) return;  // card left the viewport meanwhile
        if (_coverSuppressed) return; // masked away meanwhile: no retreat, no reset
        CoverImage = image;
        // A failed decode of a file that still exists clears the request, so a later binding read
        // can try again.
        if (image is null && File.Exists(path))
            // Decode failed now but the file is there: hand the card back,
            // or every later binding read sees nothing and never retries.
            _coverRequested = false;
        // Custom pictures keep their path even when the file is gone. Only store art is cleared,
        // so a later fetch can refill it.
        if (image is null && !Game.CoverIsCustom && !File.Exists(path))
        {
            // The file is gone (user tidied it up, or the art update minted
            // new names). Clear the stale path so the end-of-update fetch can
            // fill the cover back in instead of binding the card to nothing.
            // A user picture lost its file for good: clearing the path hands
            // the card a "missing art" state it fights on every rescan.
            Game.CoverPath = null;
            Game.ArtworkTried = false;
            // Gave up for THIS launch — the process that asked for the
            // file. A persisted cap would leave the re-fetch the scan
            // just armed waiting for a relaunch.
            _coverRequested = false;
            // Persist the invalidated mapping too; otherwise the next launch reads
            // the stale Game.CoverPath back off disk and immediately reloads nothing.
            (_save ?? _changed)();
            OnPropertyChanged(nameof(CoverImage));
        }
    }

    public Task LoadHeroAsync()
    {
        // A load still running is handed back to the caller, so two callers share one decode. The
        // generation is captured when the load starts.
        Task? pending = _heroLoad;
        if (pending is not null && !pending.IsCompleted) return pending;
        return _heroLoad = LoadHeroCoreAsync(_heroGeneration);
    }

    private async Task LoadHeroCoreAsync(int generation)
    {
        string? path = Game.HeroPath;
        if (string.IsNullOrEmpty(path)) { HeroImage = null; return; }
        // Capped at the screen width rather than decoded at native size.
        BitmapSource? image = await Task.Run(() => ImageLoader.LoadFullScreen(path));
        // The backdrop may have been unloaded or replaced while this
        // decode was running (a new slideshow pass, the window closing):
        // the result belongs to nobody.
        if (generation == _heroGeneration && path == Game.HeroPath) HeroImage = image;
    }

    /// <summary>Releases the backdrop bitmap; the next LoadHeroAsync decodes fresh.</summary>
    public void UnloadHero()
    {
        // Bumping the generation orphans a decode in flight. Clearing the task lets the next
        // LoadHeroAsync start fresh instead of returning the stale one.
        _heroGeneration++;
        _heroLoad = null;
        HeroImage = null;
    }

    // Title logo, decoded on demand.
    public ImageSource? LogoImage
    {
        get => _logoImage;
        private set { if (SetProperty(ref _logoImage, value)) OnPropertyChanged(nameof(HasLogo)); }
    }

    public bool HasLogo => _logoImage is not null;

    public Task LoadLogoAsync()
    {
        Task? pending = _logoLoad;
        if (pending is not null && !pending.IsCompleted) return pending;
        return _logoLoad = LoadLogoCoreAsync(_logoGeneration);
    }

    private async Task LoadLogoCoreAsync(int generation)
    {
        string? path = Game.LogoPath;
        if (string.IsNullOrEmpty(path)) { LogoImage = null; return; }
        // Logos are shown a few hundred pixels wide; 960 covers hi-DPI.
        BitmapSource? image = await Task.Run(() => ImageLoader.Load(path, 960, 0));
        // The logo slot may have been unloaded and re-opened while this
        // decode ran, with the very same path — the path equality check
        // alone would let a stale result through.
        if (generation == _logoGeneration && path == Game.LogoPath) LogoImage = image;
    }

    /// <summary>Releases the logo bitmap; the next LoadLogoAsync decodes fresh.</summary>
    public void UnloadLogo()
    {
        // Same rule as the backdrop: the generation check rejects a result from before the unload
        // even when the path is unchanged.
        _logoGeneration++;
        _logoLoad = null;
        LogoImage = null;
    }

    private void RecomputeVisuals()
    {
        // Up to two initials are taken from space-separated words that start with a letter or
        // digit. "Half-Life 2" gives "H2", and an empty title gives "".
        _initials = new string(Game.Title.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetterOrDigit(w[0])).Take(2)
            .Select(w => char.ToUpperInvariant(w[0])).ToArray());

        // FNV-1a over the title: a stable per-game placeholder gradient
        // (hue spread over the full circle) instead of one teal blob
        // for every game.
        uint hash = 2166136261u;
        // FNV-1a over the UTF-16 chars. The uint multiply wraps, so the same title always gives
        // the same hash and hue.
        foreach (char c in Game.Title) { hash ^= c; hash *= 16777619u; }
        double hue = hash % 360u;
        var brush = new LinearGradientBrush(
            ColorMath.FromHsv(hue, 0.62, 0.78),
            ColorMath.FromHsv((hue + 40) % 360, 0.7, 0.28), 45);
        brush.Freeze();
        _coverBrush = brush;
    }

}
