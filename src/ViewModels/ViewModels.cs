using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using Melrizo.Controls;
using Melrizo.Core;
using Melrizo.Models;
using Melrizo.Services;

namespace Melrizo.ViewModels;

/// <summary>One dot of the setup wizard's step indicator.</summary>
public sealed class SetupDot : ObservableObject
{
    bool _isActive;
    public bool IsActive { get => _isActive;
        set => SetProperty(ref _isActive, value); }
}

/// <summary>One selectable color scheme.</summary>
public sealed class ThemeChoice : ObservableObject
{
    bool _isSelected;

    public ThemeChoice(string name, string recommended, Action<string> choose)
    {
        Name = name;
        DisplayName = UiThemes.DisplayName(name);
        Description = UiThemes.Describe(name);
        Badge = recommended;
        ChooseCommand = new RelayCommand(() => choose(name));
    }

    public string Name { get; }
    public string DisplayName { get; }
    public string Description { get; }
    public string Badge { get; }
    /// <summary>
    /// An empty string means no badge, so Badge must never be null.
    /// </summary>
    public bool HasBadge => Badge.Length > 0;
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public ICommand ChooseCommand { get; }
}

/// <summary>One of the two choices for showing button hints.</summary>
public sealed class HintsChoice : ObservableObject
{
    bool _isSelected;

    public HintsChoice(bool show, string text, string badge, Action<bool> choose)
    {
        Show = show;
        DisplayName = text;
        Badge = badge;
        ChooseCommand = new RelayCommand(() => choose(show));
    }

    /// <summary>True for "show button hints", false for "hide button hints".</summary>
    public bool Show { get; }
    public string DisplayName { get; }
    public string Badge { get; }
    public bool HasBadge => Badge.Length > 0;
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public ICommand ChooseCommand { get; }
}

/// <summary>One row of the setup finish page: a connection with its current state.</summary>
public sealed class SetupSummaryLine
{
    public SetupSummaryLine(string title, bool connected)
    {
        Title = title;
        IsConnected = connected;
        // The status text is fixed when the line is built. The summary is rebuilt rather than
        // updated.
        Status = connected ? Loc.T("Connected") : Loc.T("Not connected");
    }

    public string Title { get; }
    public bool IsConnected { get; }
    public string Status { get; }

    /// <summary>Optional one-line description shown under the title (used by the
    /// "improve your experience" card).</summary>
    public string Detail { get; init; } = "";
}

/// <summary>
/// The setup wizard: run once after the first install, and later with "modify".
/// Its pages, in order: a welcome page, connecting Steam, Epic Games and GOG,
/// connecting SteamGridDB with your own API key, the color scheme, the button
/// hints, and a short finish page that lists what is connected.
/// </summary>
/// <remarks>
/// <para>
/// The flow is a straight line on purpose. Going forward offers "skip" when the
/// page can be skipped, and going back is always available until the final
/// page. A double press is ignored, just like in the dialog menus, so a held
/// button does not skip a page.
/// </para>
/// <para>
/// Pages whose connection is already made are left out of the modify run, so
/// running it never asks you to connect something you already have.
/// </para>
/// </remarks>
public sealed class SetupViewModel : DialogViewModel
{
    /// <summary>Presses this soon after a page opens are ignored (see the class
    /// notes). One press at most moves you one page.</summary>
    const int DoublePressMs = 350;

    /// <summary>The settings view model, used to save the key and the theme.</summary>
    readonly SettingsViewModel _settings;
    readonly List<SetupPage> _pages = new();
    int _index;
    /// <summary>When the current page was shown, for the double-press guard.</summary>
    long _pageShownAt = Environment.TickCount64;
    /// <summary>Glyphs for the sample hints on the hints page.</summary>
    readonly Func<GlyphSet> _glyphs;

    public ObservableCollection<SetupDot> Dots { get; } = new();
    public ObservableCollection<ThemeChoice> Themes { get; } = new();
    public ObservableCollection<SetupSummaryLine> Summary { get; } = new();
    public ObservableCollection<HintsChoice> HintsChoices { get; } = new();

    public SetupViewModel(SettingsViewModel settings, AccountsViewModel accounts,
                          GameController controller, bool full,
                          Func<AppSettings> state, Func<GlyphSet> glyphs)
    {
        _settings = settings;
        _glyphs = glyphs;
        Accounts = accounts;
        Settings = settings;

        // Done is always added, so _pages is never empty and Page is always valid. Without full,
        // only the connections that are still missing get a page, and Welcome, Theme and Hints are
        // left out.
        if (full) _pages.Add(SetupPage.Welcome);
        // state() is called fresh for each check rather than once.
        if (full || !SetupAssistant.SteamConnected(state())) _pages.Add(SetupPage.Steam);
        if (full || !SetupAssistant.EpicConnected(state())) _pages.Add(SetupPage.Epic);
        if (full || !SetupAssistant.GogConnected(state())) _pages.Add(SetupPage.Gog);
        if (full || !SetupAssistant.ArtworkConnected(state())) _pages.Add(SetupPage.Artwork);
        if (full) _pages.Add(SetupPage.Theme);
        if (full) _pages.Add(SetupPage.Hints);
        _pages.Add(SetupPage.Done);

        // The dots are created once. The page list never changes after construction.
        for (int i = 0; i < _pages.Count; i++) Dots.Add(new SetupDot());

        string recommended = Loc.T("Recommended");
        foreach (string name in UiThemes.All)
            Themes.Add(new ThemeChoice(name, name == "Lumen" ? recommended : "", ChooseTheme));
        MarkTheme();

        HintsChoices.Add(new HintsChoice(true, Loc.T("Show button hints"),
            Loc.T("Recommended to start"), ChooseHints));
        HintsChoices.Add(new HintsChoice(false, Loc.T("Hide button hints"), "", ChooseHints));
        MarkHints();

        NextCommand = new RelayCommand(Next);
        BackCommand = new RelayCommand(() => StepBack());
        OpenSteamGridDbCommand = new RelayCommand(() =>
            controller.OpenWebPage("https://www.steamgriddb.com/profile/preferences/api"));
        SaveArtworkKeyCommand = new RelayCommand(() =>
        {
            settings.SaveApiKeyCommand.Execute(null);
            // Saving may or may not leave a key in place, so the linked state and button text are
            // re-read. Focus moves only when a key is now present.
            OnPropertyChanged(nameof(ArtworkLinked));
            OnPropertyChanged(nameof(NextText));
            if (ArtworkLinked) FocusMainButtonRequested?.Invoke();
        });

        accounts.PropertyChanged += (_, e) =>
        {
            // Only link changes matter here. Other account property changes are ignored.
            if (e.PropertyName != nameof(AccountsViewModel.SteamLinked)
                && e.PropertyName != nameof(AccountsViewModel.EpicLinked)
                && e.PropertyName != nameof(AccountsViewModel.GogLinked))
                return;
            OnPropertyChanged(nameof(NextText));
            // Focus moves only when the newly linked account belongs to the page being shown.
            if ((IsSteam && accounts.SteamLinked)
                || (IsEpic && accounts.EpicLinked)
                || (IsGog && accounts.GogLinked))
                FocusMainButtonRequested?.Invoke();
        };
        // Closing the wizard also closes the accounts view model it was given.
        CloseRequested += (_, _) => accounts.Close();
        Refresh();
    }

    /// <summary>Fires when the focused main button should change (after connecting).</summary>
    public event Action? FocusMainButtonRequested;

    /// <summary>Raised when the page changes, with true for forward and false for back.</summary>
    public event Action<bool>? PageChanged;

    public AccountsViewModel Accounts { get; }
    public SettingsViewModel Settings { get; }

    /// <summary>Sample hints shown on the hints page so the player can see the bar.</summary>
    public IReadOnlyList<HintItem> SampleHints => _glyphs().Hints;
    /// <summary>The right stick glyph, or an empty string when there is none.</summary>
    public string HintsToggleKey => _glyphs().Stick;
    public bool HasHintsToggleKey => HintsToggleKey.Length > 0;
    /// <summary>
    /// Without a right stick glyph, the text points to Settings instead of the stick press.
    /// </summary>
    public string HintsToggleText =>
        !HasHintsToggleKey
            ? Loc.T("You can change this any time in Settings → Appearance → Effects and hints.")
            : Loc.T("Press the right stick at any time to show or hide them. You can also change this in Settings.");

    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand OpenSteamGridDbCommand { get; }
    public ICommand SaveArtworkKeyCommand { get; }

    /// <summary>Which page is showing right now.</summary>
    public SetupPage Page => _pages[_index];

    public bool IsWelcome => Page == SetupPage.Welcome;
    public bool IsSteam => Page == SetupPage.Steam;
    public bool IsEpic => Page == SetupPage.Epic;
    public bool IsGog => Page == SetupPage.Gog;
    public bool IsArtwork => Page == SetupPage.Artwork;
    public bool IsTheme => Page == SetupPage.Theme;
    public bool IsHints => Page == SetupPage.Hints;
    public bool IsDone => Page == SetupPage.Done;

    /// <summary>Whether Back is available on this page.</summary>
    public bool CanGoBack => _index > 0 && !IsDone;

    /// <summary>The theme page has its changes visible behind it, like Settings.</summary>
    public override bool ShowsInterfaceBehind => IsTheme;

    /// <summary>The selected theme's one-line description for the theme page.</summary>
    public string ThemeDescription => UiThemes.Describe(UiThemes.Current);

    /// <summary>Whether SteamGridDB is already linked, for the artwork page.</summary>
    public bool ArtworkLinked => _settings.HasApiKey;

    /// <summary>"Step 2 of 4" style caption under the dots.</summary>
    public string ProgressText => Page switch
    {
        SetupPage.Welcome => Loc.T("Welcome"),
        SetupPage.Done => Loc.T("All set"),
        _ => Loc.F("Step {0} of {1}", _index + (HasWelcome ? 0 : 1), StepCount),
    };

    /// <summary>
    /// The step caption leaves out Welcome and Done. A full run has 8 pages, so StepCount is 6, and
    /// Steam at index 1 reads "Step 1 of 6". A modify run of [Epic, Artwork, Done] has no Welcome,
    /// so the index is shifted by one and Epic at index 0 reads "Step 1 of 2".
    /// </summary>
    bool HasWelcome => _pages[0] == SetupPage.Welcome;
    int StepCount => _pages.Count - 1 - (HasWelcome ? 1 : 0);

    public string NextText => Page switch
    {
        SetupPage.Welcome => Loc.T("Get started"),
        SetupPage.Done => Loc.T("Start playing"),
        SetupPage.Steam => Accounts.SteamLinked ? Loc.T("Continue") : Loc.T("Skip for now"),
        SetupPage.Epic => Accounts.EpicLinked ? Loc.T("Continue") : Loc.T("Skip for now"),
        SetupPage.Gog => Accounts.GogLinked ? Loc.T("Continue") : Loc.T("Skip for now"),
        SetupPage.Artwork => ArtworkLinked ? Loc.T("Continue") : Loc.T("Skip for now"),
        _ => Loc.T("Continue"),
    };

    public string Heading => Page switch
    {
        SetupPage.Welcome => Loc.T("Welcome to Melrizo"),
        SetupPage.Steam => Loc.T("Connect Steam"),
        SetupPage.Epic => Loc.T("Connect Epic Games"),
        SetupPage.Gog => Loc.T("Connect GOG"),
        SetupPage.Artwork => Loc.T("Better artwork with SteamGridDB"),
        SetupPage.Theme => Loc.T("Choose your look"),
        SetupPage.Hints => Loc.T("Button hints"),
        _ => Loc.T("You’re all set"),
    };

    public string Subheading => Page switch
    {
        SetupPage.Welcome => Loc.T("Let’s get your launcher ready. It takes about two minutes."),
        SetupPage.Steam => Loc.T("See every game you own, including the ones you haven’t installed yet."),
        SetupPage.Epic => Loc.T("Add your Epic Games library next to the rest of your games."),
        SetupPage.Gog => Loc.T("Add your GOG library, and download its games right from Melrizo."),
        SetupPage.Artwork => Loc.T("Community-made covers, logos and backgrounds, for a library that looks like yours."),
        SetupPage.Theme => Loc.T("Pick a theme. It changes right away, and you can switch any time in Settings → Appearance."),
        SetupPage.Hints => Loc.T("A bar along the bottom of the screen shows what each button does. It looks like this:"),
        _ => Loc.T("Here is what is connected. Everything can be changed later in Settings → Game libraries."),
    };

    public string ArtworkSteps =>
        Loc.T("1. Open SteamGridDB and sign in with Steam.\n"
            + "2. Go to Preferences → API and copy your key.\n"
            + "3. Paste it below. It is stored encrypted for your Windows account.");

    public string WelcomeBody =>
        Loc.T("Connect your game accounts, then choose how Melrizo looks. You can skip any step and come back to it later from Settings.");

    // ---- Navigation ---------------------------------------------------------

    /// <summary>A second press within this many ms of the page opening does
    /// nothing. See the class notes for why.</summary>
    bool IsDoublePress => Environment.TickCount64 - _pageShownAt < DoublePressMs;

    void Next()
    {
        if (IsDoublePress) return;
        if (IsDone)
        {
            Close();
            return;
        }
        // Leaving the hints page passes the current value back to the settings, so the shown
        // choice is applied even when the player never pressed one.
        if (IsHints) _settings.ChooseControllerHints(_settings.ShowControllerHints);
        Go(_index + 1);
    }

    /// <summary>Steps back one page, or returns false when Back is not available.</summary>
    public override bool StepBack()
    {
        if (!CanGoBack) return false;
        // This returns true even when the press is swallowed by the guard, so the Back press still
        // counts as handled.
        if (!IsDoublePress) Go(_index - 1);
        return true;
    }

    void Go(int index)
    {
        // Out-of-range targets are ignored. Next already closes on Done, and CanGoBack blocks
        // going back from index 0, so this is the last line of defence.
        if (index < 0 || index >= _pages.Count) return;
        // The direction is taken before _index is overwritten.
        bool forward = index > _index;
        _index = index;
        // The guard timer restarts on every page change, so the double-press window always counts
        // from the newly shown page.
        _pageShownAt = Environment.TickCount64;
        Refresh();
        PageChanged?.Invoke(forward);
    }

    void Refresh()
    {
        // Dots up to and including the current page are lit. There is one dot per page, Welcome
        // and Done included, unlike the step count.
        for (int i = 0; i < Dots.Count; i++) Dots[i].IsActive = i <= _index;
        // The summary is rebuilt each time Done is shown, so it reflects connections made during
        // this run.
        if (IsDone) BuildSummary();

        // Every property that depends on Page or _index must be in this list. A new page-dependent
        // property left out here would keep showing the previous page's value.
        foreach (string property in new[]
        {
            nameof(Page), nameof(IsWelcome), nameof(IsSteam), nameof(IsEpic), nameof(IsArtwork),
            nameof(IsTheme), nameof(IsDone), nameof(IsHints), nameof(IsGog), nameof(CanGoBack), nameof(ArtworkLinked),
            nameof(ProgressText), nameof(NextText), nameof(Heading), nameof(Subheading),
            nameof(ShowsInterfaceBehind), nameof(ThemeDescription),
            nameof(SampleHints), nameof(HintsToggleKey), nameof(HasHintsToggleKey), nameof(HintsToggleText)
        })
            OnPropertyChanged(property);
    }

    void BuildSummary()
    {
        Summary.Clear();
        Summary.Add(new SetupSummaryLine("Steam", Accounts.SteamLinked));
        Summary.Add(new SetupSummaryLine("Epic Games", Accounts.EpicLinked));
        Summary.Add(new SetupSummaryLine("GOG", Accounts.GogLinked));
        Summary.Add(new SetupSummaryLine("SteamGridDB", ArtworkLinked));
    }

    void ChooseTheme(string name)
    {
        // Choosing the theme that is already current does nothing, so the theme is not applied
        // twice.
        if (name == UiThemes.Current) return;
        _settings.SetTheme(name);
        MarkTheme();
        OnPropertyChanged(nameof(ThemeDescription));
    }

    void ChooseHints(bool show)
    {
        _settings.ChooseControllerHints(show);
        MarkHints();
    }

    void MarkHints()
    {
        foreach (var choice in HintsChoices)
            choice.IsSelected = choice.Show == _settings.ShowControllerHints;
    }

    void MarkTheme()
    {
        foreach (ThemeChoice choice in Themes)
            choice.IsSelected = choice.Name == UiThemes.Current;
    }
}

/// <summary>
/// A card that lists the connections the launcher can use, each with what it
/// adds and whether it is connected. "Set up now" hands over to the caller, and
/// "Later" closes the card. Built with the same parts as
/// <see cref="VaultIntroViewModel"/> so the two welcome cards look alike.
/// </summary>
public sealed class ImproveExperienceViewModel : DialogViewModel
{
    /// <summary>Swallows a still-held A from the launch press.</summary>
    readonly long _openedAt = Environment.TickCount64;

    public ImproveExperienceViewModel(AppSettings state, Action setUp)
    {
        Rows.Add(new SetupSummaryLine("Steam", SetupAssistant.SteamConnected(state))
        {
            Detail = Loc.T("Your whole Steam library, including games you haven’t installed."),
        });
        Rows.Add(new SetupSummaryLine("Epic Games", SetupAssistant.EpicConnected(state))
        {
            Detail = Loc.T("Your Epic library next to the rest, ready to install from its store."),
        });
        Rows.Add(new SetupSummaryLine("GOG", SetupAssistant.GogConnected(state))
        {
            Detail = Loc.T("Your GOG library, downloaded right from Melrizo."),
        });
        Rows.Add(new SetupSummaryLine("SteamGridDB", SetupAssistant.ArtworkConnected(state))
        {
            Detail = Loc.T("Higher-quality covers, logos and backgrounds for your games."),
        });

        SetUpCommand = new RelayCommand(() =>
        {
            // This guard is 450 ms, longer than the wizard's 350 ms. Unlike the Vault card, this
            // card is not closed here, so whether it closes is left to setUp.
            if (Environment.TickCount64 - _openedAt < 450) return;
            setUp();
        });
        LaterCommand = new RelayCommand(Close);
    }

    /// <summary>The rows: Steam, Epic Games, GOG and SteamGridDB.</summary>
    public System.Collections.Generic.List<SetupSummaryLine> Rows { get; } = new();

    public ICommand SetUpCommand { get; }
    public ICommand LaterCommand { get; }
}

/// <summary>
/// The welcome card for the Vault. Built with the same parts as the setup
/// wizard so the two welcome surfaces look alike.
/// </summary>
public sealed class VaultIntroViewModel : DialogViewModel
{
    /// <summary>The version of this introduction.</summary>
    public const int IntroductionVersion = 1;

    /// <summary>Swallows a still-held A from the press that opened the card.</summary>
    readonly long _openedAt = Environment.TickCount64;

    public VaultIntroViewModel(Action tryNow)
    {
        TryNowCommand = new RelayCommand(() =>
        {
            if (Environment.TickCount64 - _openedAt < 450) return;
            // The card closes before tryNow runs.
            Close();
            tryNow();
        });
        LaterCommand = new RelayCommand(Close);
    }

    public ICommand TryNowCommand { get; }
    public ICommand LaterCommand { get; }
}

/// <summary>
/// One group on the Vault view: games from one or more platforms under one
/// heading. A single-platform section takes that platform's name and logo; a
/// mixed one carries its own title and no logo. It shows the first games and
/// reveals more on request.
/// </summary>
public sealed class VaultSection : ObservableObject
{
    IReadOnlyList<GameViewModel> _all;
    bool _selected, _lead;

    /// <summary>Whether this section is selected.</summary>
    public bool IsSelected { get => _selected; set => SetProperty(ref _selected, value); }

    /// <summary>Whether this section is the leading one.</summary>
    public bool IsLead { get => _lead; set => SetProperty(ref _lead, value); }

    public VaultSection(VaultPlatform platform, IReadOnlyList<GameViewModel> games,
                        string? title = null, bool largeCards = false)
    {
        Platform = platform;
        _title = title;
        _largeCards = largeCards;
        _all = games;
        // Each press shows 12 more games. With 30 games, 12 are shown, then 24, then all 30, and
        // HasMore turns false.
        MoreCommand = new RelayCommand(() => { _limit += Step; Refresh(); });
        Refresh();
    }

    /// <summary>The platform this section stands for.</summary>
    public VaultPlatform Platform { get; }

    /// <summary>The platform key.</summary>
    public string Key => Platform.Key;

    /// <summary>The path data of this section's filter icon, or null when the
    /// section has none.</summary>
    public string? FilterIcon => Key switch
    {
        "handheld" => "M 2,3 H 22 V 15 H 2 Z M 6,3 V 15 M 18,3 V 15 M 3.4,9 H 4.8 M 4.1,8.3 V 9.7 M 19.8,9 H 20.6",
        "discs" => "M 20,9 A 8,8 0 1 0 4,9 A 8,8 0 1 0 20,9 M 14,9 A 2,2 0 1 0 10,9 A 2,2 0 1 0 14,9",
        _ => null,
    };

    /// <summary>The section's own heading, used when it mixes platforms and has
    /// no single one to borrow a name from.</summary>
    readonly string? _title;

    /// <summary>
    /// A section counts as mixed exactly when it was given its own title. Otherwise the platform's
    /// name is used.
    /// </summary>
    public string Title => _title ?? Platform.Name;

    /// <summary>True for a section that stands for more than one platform, and so
    /// carries no brand logo.</summary>
    public bool IsMixed => _title is not null;

    /// <summary>
    /// Mixed sections never show a logo.
    /// </summary>
    public ImageSource? Logo => IsMixed ? null : VaultLogos.Navigation(Key);
    public bool HasLogo => Logo is not null;

    // How many games are shown so far.
    int _limit = Initial;

    /// <summary>The games shown in the section.</summary>
    public ObservableCollection<GameViewModel> Games { get; } = new();

    /// <summary>Takes a new game list; the shown games are only rebuilt when the
    /// list differs from the current one.</summary>
    public void Update(IReadOnlyList<GameViewModel> games)
    {
        // Lists are compared item by item by reference, so a new list object with the same games
        // in the same order skips the rebuild.
        bool same = games.Count == _all.Count;
        for (int i = 0; same && i < games.Count; i++) same = ReferenceEquals(games[i], _all[i]);
        // _all is always replaced, even when unchanged, so later More presses read the newest
        // list. _limit is kept, so an expanded section stays expanded.
        _all = games;
        if (!same) Refresh();
    }

    public int TotalCount => _all.Count;
    public bool IsEmpty => _all.Count == 0;

    public string CountText => Loc.Count(_all.Count, "{0} game", "{0} games");

    public ICommand MoreCommand { get; }
    public bool HasMore => _all.Count > Games.Count;

    /// <summary>
    /// Only the box is scaled, not the title strip. At a Covers scale of 1.0, a normal card is 165
    /// wide and 180 + 39 = 219 tall. At 1.2, it is 198 wide, and the media is 216 with a card
    /// height of 255.
    /// </summary>
    public double CardWidth => (_largeCards ? LargeBoxWidth : BoxWidth) * Melrizo.Services.UiSizing.Covers;

    public double MediaHeight => (_largeCards ? LargeBoxHeight : BoxHeight) * Melrizo.Services.UiSizing.Covers;

    public double CardHeight => MediaHeight + TitleHeight;

    // Large cards are used when the section asks for them.
    readonly bool _largeCards;
    const double BoxWidth = 165, BoxHeight = 180, TitleHeight = 39;
    const double LargeBoxWidth = 198, LargeBoxHeight = 214;

    /// <summary>
    /// These sizes don't raise change notifications on their own. Call this after the cover scale
    /// changes.
    /// </summary>
    public void Resize()
    {
        OnPropertyChanged(nameof(CardWidth));
        OnPropertyChanged(nameof(MediaHeight));
        OnPropertyChanged(nameof(CardHeight));
    }

    void Refresh()
    {
        // Take copes with fewer games than _limit, so the shown count is the smaller of the two.
        Melrizo.Core.CollectionSync.Sync(Games, _all.Take(_limit).ToList());
        OnPropertyChanged(nameof(HasMore));
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// This is the number of games shown before the first More press.
    /// </summary>
    const int Initial = 12;
    const int Step = 12;
}
