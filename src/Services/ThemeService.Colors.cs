using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services;

/// <summary>
/// The accent choices and the rule a typed colour must pass. This part uses no WPF, so the rule
/// is the same wherever it runs; ThemeService.cs puts the colours on screen.
/// </summary>
public sealed partial class ThemeService
{
    /// <summary>
    /// An accent below this contrast with the dark page (WCAG's 3:1 for parts of the interface)
    /// would leave the selection and buttons hard to see.
    /// </summary>
    private const double MinContrast = 3.0;

    public static IReadOnlyList<ThemePreset> Presets { get; } =
    [
        new(Loc.T("Default"), ThemeDefaults.Primary, ThemeDefaults.Secondary),
        new(Loc.T("Sunset"), "#FF8A3D", "#FF4D8D"),
        new(Loc.T("Rose"), "#F472B6", "#FB7185"),
        new(Loc.T("Ocean"), "#38BDF8", "#2DD4BF"),
        new(Loc.T("Graphite"), "#A1A1AA", "#71717A"),
        new(Loc.T("Emerald"), "#34D399", "#A3E635"),
        new(Loc.T("Crimson"), "#F43F5E", "#FB923C"),
    ];

    /// <summary>Single colours for either slot of the pair.</summary>
    public static IReadOnlyList<string> Swatches { get; } =
    [
        "#3478F6", "#38A8FF", "#22D3EE", "#2DD4A0", "#22C55E", "#A3E635",
        "#F5C542", "#FF8A3D", "#FF4354", "#E05FA6", "#9B6BFF", "#C7CEDA",
    ];

    /// <summary>The message for the first colour that can't be used, or null when both can.</summary>
    public static string? Validate(string primaryHex, string secondaryHex)
    {
        if (!ColorMath.TryParseRgb(primaryHex, out int primary))
            return Loc.T("Enter the primary color as a 6-digit hex value, like #3478F6.");
        if (TooDark(primary))
            return Loc.T("The primary color is too dark to see on Melrizo’s background. Try a lighter one.");
        if (!ColorMath.TryParseRgb(secondaryHex, out int secondary))
            return Loc.T("Enter the secondary color as a 6-digit hex value, like #FF4354.");
        if (TooDark(secondary))
            return Loc.T("The secondary color is too dark to see on Melrizo’s background. Try a lighter one.");
        return null;
    }

    private static bool TooDark(int rgb)
    {
        ColorMath.TryParseRgb(UiThemes.DarkPage, out int page);
        return (Luminance(rgb) + 0.05) / (Luminance(page) + 0.05) < MinContrast;
    }

    /// <summary>WCAG relative luminance of 0xRRGGBB, 0 (black) to 1 (white).</summary>
    private static double Luminance(int rgb)
    {
        static double Linear(int channel)
        {
            double c = channel / 255.0;
            return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Linear(rgb >> 16 & 0xFF) + 0.7152 * Linear(rgb >> 8 & 0xFF) + 0.0722 * Linear(rgb & 0xFF);
    }
}
