using System.Windows;
using System.Windows.Media;
using Melrizo.Core;

namespace Melrizo.Services;

/// <summary>
/// Switches the active theme. The pages, templates and styles read these application resources
/// as DynamicResource, so writing them restyles what is already on screen:
/// <list type="bullet">
/// <item><c>WindowBackgroundBrush</c> — the plain page behind everything where no art is drawn
/// (Hybrid's light or charcoal page; the theme's dark page otherwise).</item>
/// <item><c>Surface1Brush</c>, and <c>Panel</c> under LumenHomeView's names — cards, panels and dialogs.</item>
/// <item><c>TextBrush</c>; <c>TextMutedBrush</c>, and <c>TextSecondary</c> under LumenHomeView's names.</item>
/// <item><c>BorderSubtleBrush</c> — hairlines and field borders.</item>
/// <item><c>SideMenuBrush</c> — Modern's side menu, the colour its background names.</item>
/// </list>
/// The accent keys (<c>AccentBrush</c>, <c>Accent</c>…) are ThemeService's.
/// </summary>
public static partial class UiThemes
{
    /// <summary>
    /// Raised after the theme changed, once its resources are in place: the window rebuilds its
    /// pages, the view models refresh their theme flags and the library swaps its templates.
    /// </summary>
    public static event Action? Changed;

    public static void Apply(string theme, string background)
    {
        Current = theme;
        SetBackground(background);
        Motion.Profile = MotionProfile.For(theme);
        Changed?.Invoke();
    }

    /// <summary>
    /// Updates only what follows the background of the current theme (Hybrid's light or dark page,
    /// Modern's menu colour); the pages stay as they are.
    /// </summary>
    public static void SetBackground(string background)
    {
        var palette = ChooseBackground(background);
        if (Application.Current is not { } app) return;
        var resources = app.Resources;
        resources["WindowBackgroundBrush"] = BrushOf(palette.Page);
        resources["Surface1Brush"] = resources["Panel"] = BrushOf(palette.Surface);
        resources["TextBrush"] = BrushOf(palette.Text);
        resources["TextMutedBrush"] = resources["TextSecondary"] = BrushOf(palette.TextMuted);
        resources["BorderSubtleBrush"] = BrushOf(palette.Border);
        resources["SideMenuBrush"] = BrushOf(palette.SideMenu);
    }

    private static SolidColorBrush BrushOf(string hex)
    {
        ColorMath.TryParseHex(hex, out var color);
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
