using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Melrizo.Controls;

/// <summary>
/// One of the pad's buttons drawn as a key cap (the HintCap style), labelled for the controller in
/// use: the tab bar's arrows name the shoulder button that does the same. Key is the GlyphSet
/// member to show (PrevTab, NextTab…), read from the DataContext's Glyphs so a change of pad
/// relabels it.
/// </summary>
public sealed class PadGlyph : ContentControl
{
    public static readonly DependencyProperty KeyProperty = DependencyProperty.Register(
        nameof(Key), typeof(string), typeof(PadGlyph),
        new PropertyMetadata("", (d, e) => ((PadGlyph)d).SetBinding(ContentProperty, new Binding("Glyphs." + e.NewValue))));

    public PadGlyph()
    {
        Focusable = false;
        SetResourceReference(StyleProperty, "HintCap");
    }

    public string Key
    {
        get => (string)GetValue(KeyProperty);
        set => SetValue(KeyProperty, value);
    }
}
