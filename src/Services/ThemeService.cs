using System.Windows;
using System.Windows.Media;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services;

/// <summary>
/// Puts the accent pair on screen. Every page, template and style reads these application
/// resources as DynamicResource, so a preview shows at once:
/// <list type="bullet">
/// <item><c>AccentColor</c>, <c>AccentBrush</c>, and <c>Accent</c> under LumenHomeView's names — the
/// primary: selection, Play buttons, glow.</item>
/// <item><c>AccentSoftBrush</c> — the primary at a fifth of its strength, behind a selected row.</item>
/// <item><c>OnAccentBrush</c> — black or white, whichever reads on the primary.</item>
/// <item><c>AccentSecondaryColor</c>, <c>AccentSecondaryBrush</c> — the secondary: badges, second
/// stops of gradients.</item>
/// </list>
/// The theme's own keys (page, surfaces, text) are UiThemes'.
/// </summary>
public sealed partial class ThemeService
{
    /// <summary>An unreadable colour (a hand-edited settings file) falls back to the default pair.</summary>
    public void Apply(string primaryHex, string secondaryHex)
    {
        if (!ColorMath.TryParseHex(primaryHex, out var primary)) ColorMath.TryParseHex(ThemeDefaults.Primary, out primary);
        if (!ColorMath.TryParseHex(secondaryHex, out var secondary)) ColorMath.TryParseHex(ThemeDefaults.Secondary, out secondary);
        if (Application.Current is not { } app) return;
        var resources = app.Resources;
        resources["AccentColor"] = primary;
        resources["AccentBrush"] = resources["Accent"] = Frozen(primary);
        resources["AccentSoftBrush"] = Frozen(Color.FromArgb(0x33, primary.R, primary.G, primary.B));
        resources["OnAccentBrush"] = Frozen(ReadsDark(primary) ? Colors.Black : Colors.White);
        resources["AccentSecondaryColor"] = secondary;
        resources["AccentSecondaryBrush"] = Frozen(secondary);
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>Black text reads better than white on a light accent (gold, silver, mint).</summary>
    private static bool ReadsDark(Color color) => Luminance(color.R << 16 | color.G << 8 | color.B) > 0.4;
}
