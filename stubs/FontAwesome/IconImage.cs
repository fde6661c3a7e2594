// Stand-in for the FontAwesome WPF package's IconImage (no registry here serves it): the icons
// Views/LumenHomeView.xaml names, drawn as glyphs of the Windows icon font, sized to the element
// and filled with Foreground.
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.fontawesome.com/icons/", "FontAwesome.Stub")]

namespace FontAwesome.Stub;

/// <summary>The icons the program uses.</summary>
public enum IconKind { None, ChevronRight, HeartCrack, Bookmark, SquarePlus, CirclePlay, Info }

/// <summary>Draws one icon, scaled to fit its box.</summary>
public sealed class IconImage : FrameworkElement
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon),
        typeof(IconKind), typeof(IconImage), new FrameworkPropertyMetadata(IconKind.None, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(nameof(Foreground),
        typeof(Brush), typeof(IconImage), new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

    private static readonly Typeface IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public IconKind Icon
    {
        get => (IconKind)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    private static string GlyphOf(IconKind icon) => icon switch
    {
        IconKind.ChevronRight => "\uE76C",
        IconKind.HeartCrack => "\uEB52",
        IconKind.Bookmark => "\uE8A4",
        IconKind.SquarePlus => "\uECC8",
        IconKind.CirclePlay => "\uE768",
        IconKind.Info => "\uE946",
        _ => ""
    };

    protected override Size MeasureOverride(Size available) => new(
        double.IsNaN(Width) ? 16 : Width, double.IsNaN(Height) ? 16 : Height);

    protected override void OnRender(DrawingContext dc)
    {
        string glyph = GlyphOf(Icon);
        if (glyph.Length == 0 || RenderSize.Width <= 0 || RenderSize.Height <= 0) return;
        double size = Math.Min(RenderSize.Width, RenderSize.Height);
        var text = new FormattedText(glyph, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, IconFont, size,
            Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(text, new Point((RenderSize.Width - text.Width) / 2, (RenderSize.Height - text.Height) / 2));
    }
}
