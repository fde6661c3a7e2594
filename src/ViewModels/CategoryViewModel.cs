using System.Windows.Media;
using Melrizo.Services;

namespace Melrizo.ViewModels;

// One card of the first-run category picker. The tint is the card's own colour, kept as two
// frozen brushes (a solid one for the icon's stroke, a soft gradient for the card itself) so
// the view can paint the card without making a new brush per item.
public sealed class CategoryViewModel
{
    public CategoryViewModel(string preset, string title, string glyph, Color tint, int count)
    {
        Preset = preset;
        Title  = title;
        Glyph  = glyph;
        Count  = count;

        var solid = new SolidColorBrush(tint);
        // A frozen brush is read-only, so one instance can be shared by every element that draws
        // this card.
        solid.Freeze();
        TintBrush = solid;

        // The card fades from a faint wash of the colour down to almost nothing, so the
        // number beside it reads cleanly in any theme.
        var soft = new LinearGradientBrush(
            Color.FromArgb(56, tint.R, tint.G, tint.B),
            Color.FromArgb(8,  tint.R, tint.G, tint.B),
            0.0);
        soft.Freeze();
        SoftBrush = soft;
    }

    public string Preset { get; }
    public string Title  { get; }
    public string Glyph  { get; }
    public int    Count  { get; }

    public string CountText => Loc.Count(Count, "{0} game", "{0} games");

    public Brush TintBrush { get; }
    public Brush SoftBrush { get; }
}
