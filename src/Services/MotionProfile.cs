namespace Melrizo.Services;

/// <summary>How the selected tile, open page and dialogs behave in the current theme.</summary>
/// <param name="FocusScale">Scale of the keyboard-focused tile.</param>
/// <param name="HoverScale">Scale of the mouse-hovered tile.</param>
/// <param name="FocusMs">Duration of the scale and glow transition.</param>
/// <param name="Page">How a page arrives: a flat slide, or a rise that fades in.</param>
/// <param name="PageMs">Page transition duration.</param>
/// <param name="DialogStartScale">Starting scale of a dialog card before it grows to 1.</param>
/// <param name="DialogRise">Upward drift of a dialog card in pixels before it settles.</param>
/// <param name="DialogMs">Dialog enter and exit duration.</param>
/// <param name="Springy">Selection moves use the theme's springy easing.</param>
public sealed record MotionProfile(
    double FocusScale,
    double HoverScale,
    int FocusMs,
    PageTransition Page,
    int PageMs,
    double DialogStartScale,
    double DialogRise,
    int DialogMs,
    bool Springy = false)
{
    /// <summary>The motion profile for a theme. Unknown names land on Light.</summary>
    public static MotionProfile For(string theme) => theme switch
    {
        "Modern" => new(1.06, 1.03, 170, PageTransition.RiseAndFade, 240, 0.96, 18, 220),
        "Xbox Ally" => new(1.04, 1.02, 110, PageTransition.RiseAndFade, 200, 0.97, 24, 180),
        "Waves" => new(1.04, 1.02, 220, PageTransition.Fade, 320, 1.0, 0, 260),
        "Nebula" => new(1.03, 1.02, 200, PageTransition.Fade, 260, 0.97, 14, 220),
        // Hybrid is the one springy theme.
        "Hybrid" => new(1.1, 1.04, 190, PageTransition.Fade, 240, 0.95, 10, 200, Springy: true),
        "Vault" => new(1.07, 1.03, 200, PageTransition.RiseAndFade, 300, 0.96, 18, 240),
        "Lumen" => new(1.05, 1.02, 200, PageTransition.RiseAndFade, 320, 0.96, 18, 240),
        // Light is the default and the baseline the others compare against.
        _ => new(1.05, 1.03, 140, PageTransition.SlideSideways, 280, 0.94, 0, 220),
    };
}
