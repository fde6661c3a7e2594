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
}
