using System.Windows;

namespace Melrizo.Controls;

/// <summary>
/// Marks the tile a home row holds at its centre, so the tile styles can trigger on it (the
/// larger size, the caption) whether or not keyboard focus sits on that tile.
/// </summary>
public static class Ps5Tile
{
    public static readonly DependencyProperty IsCurrentProperty =
        DependencyProperty.RegisterAttached("IsCurrent", typeof(bool), typeof(Ps5Tile), new PropertyMetadata(false));

    public static bool GetIsCurrent(DependencyObject d) => (bool)d.GetValue(IsCurrentProperty);
    public static void SetIsCurrent(DependencyObject d, bool value) => d.SetValue(IsCurrentProperty, value);
}
