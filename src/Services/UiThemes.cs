using Melrizo.Models;

namespace Melrizo.Services;

/// <summary>
/// The home themes ("skins") by name. This part holds the names and their rules, which use no
/// WPF; UiThemes.Apply.cs switches the active theme's resources.
/// </summary>
public static partial class UiThemes
{
    public const string Melrizo = "Melrizo";
    public const string Modern = "Modern";
    public const string Waves = "Waves";
    public const string XboxAlly = "Xbox Ally";
    public const string Nebula = "Nebula";
    public const string Hybrid = "Hybrid";
    public const string Lumen = "Lumen";
    public const string Vault = "Vault";
    // Library layouts that no theme of All selects.
    public const string Vista = "Vista";
    public const string PlayStation = "PlayStation";
    public const string Space = "Space";

    /// <summary>Every theme, in the order Settings cycles through them.</summary>
    public static IReadOnlyList<string> All { get; } = [Lumen, Melrizo, Modern, Waves, XboxAlly, Nebula, Hybrid, Vault];

    /// <summary>The theme in use; the settings' default until Apply runs.</summary>
    public static string Current { get; private set; } = Lumen;

    /// <summary>A stored theme name as one of All: known names in any case, anything else Melrizo.</summary>
    public static string Migrate(string? theme) =>
        All.FirstOrDefault(t => string.Equals(t, theme?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Melrizo;

    /// <summary>Modern's backgrounds: a colour name and the accent pair it brings. Violet is the default.</summary>
    public static IEnumerable<(string Name, string Primary, string Secondary)> MelrizoColors { get; } =
    [
        ("Violet", "#8B5CF6", "#F472B6"),
        ("Blue", "#3478F6", "#22D3EE"),
        ("Teal", "#14B8A6", "#A3E635"),
        ("Green", "#22C55E", "#FACC15"),
        ("Amber", "#F59E0B", "#EF4444"),
        ("Red", "#EF4444", "#F97316"),
        ("Pink", "#EC4899", "#8B5CF6"),
    ];

    public static bool IsMelrizoColor(string background) => MelrizoColors.Any(c => c.Name == background);

    /// <summary>
    /// Hybrid is on its light page ("Light" background). SetBackground keeps it, so the accent pair
    /// that belongs to the page can be told apart from one the person picked.
    /// </summary>
    public static bool IsSwitchLight { get; private set; }

    /// <summary>
    /// The theme's own accent pair for a background; a null background means the one in use
    /// (Hybrid's pair follows its light or dark page; Modern's is the pair of its colour).
    /// </summary>
    public static (string Primary, string Secondary) SuggestedColors(string theme, string? background) => theme switch
    {
        Modern => ColorPair(background ?? _background),
        Hybrid => (background is null ? IsSwitchLight : background == "Light") ? ("#E60012", "#0AB9E6") : ("#FF3C28", "#0AB9E6"),
        XboxAlly => ("#2CA243", "#9BF00B"),
        Nebula => ("#1F8FFF", "#00C2FF"),
        Waves => ("#C8CDD4", "#5AA9FF"),
        _ => (ThemeDefaults.Primary, ThemeDefaults.Secondary),
    };

    /// <summary>The accent pair of one of Modern's colours; an unknown name gives Violet's.</summary>
    private static (string Primary, string Secondary) ColorPair(string? name)
    {
        var (_, primary, secondary) = MelrizoColors.FirstOrDefault(c => c.Name == name, MelrizoColors.First());
        return (primary, secondary);
    }

    /// <summary>The name shown for a theme; Vault's full name is Vault Collection.</summary>
    public static string DisplayName(string theme) => theme == Vault ? Loc.T("Vault Collection") : theme;

    /// <summary>One line on what the theme's Home looks like, for Settings and the setup wizard.</summary>
    public static string Describe(string theme) => Loc.T(theme switch
    {
        Lumen => "Your game’s art on the whole screen with its logo and a Play button, a row of large covers, the pages between the shoulder buttons, and button hints drawn like your controller’s.",
        Modern => "A side menu, a large picture of the selected game with its screenshots, your recent and installed games, and categories found automatically. Pick its color in Background.",
        Waves => "Categories across, items down, date and time in the corner, and soft waves that change color each month.",
        XboxAlly => "Like the Xbox dashboard, in Xbox colors: the selected game’s art behind a row of tiles, and quick tiles below.",
        Nebula => "Games and Library across the top, a row of tiles where the selected game grows, its art on the whole screen, and a Play button.",
        Hybrid => "One row of square game tiles with a round button for each part of Melrizo underneath. Choose Light, Dark or Game art in Settings > Background.",
        Vault => "Your physical game collection, with two layouts, console media and insertion animations.",
        _ => "The first Melrizo look: tabs at the top and a carousel of covers.",
    });

    /// <summary>Melrizo’s dark page; accents must stand out from it (ThemeService.Validate).</summary>
    public const string DarkPage = "#0E1117";

    /// <summary>The plain colours of a theme and background, as #RRGGBB (UiThemes.Apply.cs writes them).</summary>
    private sealed record Palette(string Page, string Surface, string Text, string TextMuted, string Border, string SideMenu);

    private static string _background = "";

    /// <summary>Takes the background for the current theme and gives the colours it brings.</summary>
    private static Palette ChooseBackground(string background)
    {
        _background = background;
        IsSwitchLight = Current == Hybrid && background == "Light";
        string sideMenu = ColorPair(background).Primary;
        if (IsSwitchLight) return new("#EBEBEB", "#FFFFFF", "#1E1E1E", "#5F6368", "#D2D2D2", sideMenu);
        if (Current == Hybrid && background == "Dark") return new("#2D2D2D", "#3C3C3C", "#FFFFFF", "#B4B4B4", "#505050", sideMenu);
        // Only Hybrid's and Modern's backgrounds come through here when they change (Settings calls
        // SetBackground for those two), so the other pages follow the theme alone; their views
        // draw Midnight, Xbox green and the waves themselves.
        string page = Current switch
        {
            XboxAlly => "#0B0F0B",
            Nebula => "#05070F",
            _ => DarkPage,
        };
        return new(page, "#1A1F2B", "#FFFFFF", "#A7B0C0", "#2E3645", sideMenu);
    }
}
