using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Melrizo.Services;

/// <summary>
/// Raises a tile a touch and holds it there while it has keyboard focus. This is what
/// replaces a letter turning green or purple in a console menu: the eye lands on the
/// selection because it is the one thing on screen that is live.
/// </summary>
public static class FocusMotion
{
    /// <summary>
    /// The change callback fires only when the value actually changes, so setting true twice does
    /// not subscribe the handlers twice.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(FocusMotion),
            new PropertyMetadata(false, OnEnabledChanged));

    /// <summary>The glow on the tile. Bind the halo to this rather than to keyboard focus, so a
    /// resting tile under the mouse lights too and the motion reads as one language.</summary>
    public static readonly DependencyProperty IsLitProperty =
        DependencyProperty.RegisterAttached("IsLit", typeof(bool), typeof(FocusMotion), new PropertyMetadata(false));

    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);
    public static bool GetIsLit(DependencyObject d) => (bool)d.GetValue(IsLitProperty);
    public static void SetIsLit(DependencyObject d, bool value) => d.SetValue(IsLitProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        if ((bool)e.NewValue)
        {
            // Any RenderTransform already on the element is replaced. Scaling from the centre
            // means the tile grows equally on all sides.
            element.RenderTransformOrigin = new(0.5, 0.5);
            element.RenderTransform = new ScaleTransform(1, 1);
            element.GotKeyboardFocus += OnGotFocus;
            element.LostKeyboardFocus += OnLostFocus;
            element.MouseEnter += OnMouseEnter;
            element.MouseLeave += OnMouseLeave;
        }
        else
        {
            // Disabling only unhooks the handlers. The current scale, z-order and IsLit stay as
            // they were.
            element.GotKeyboardFocus -= OnGotFocus;
            element.LostKeyboardFocus -= OnLostFocus;
            element.MouseEnter -= OnMouseEnter;
            element.MouseLeave -= OnMouseLeave;
        }
    }

    // Lit by both keyboard and mouse, to the higher of the two sizes.
    private static void OnGotFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        FrameworkElement element = (FrameworkElement)sender;
        SetIsLit(element, true);
        ScaleTo(element, Motion.Profile.FocusScale);
        KeepRoomInView(element);
    }

    /// <summary>
    /// Scaling keeps a tile's centre fixed, so at its focused size the tile reaches past
    /// its own edges. Once the layout has caught up, the grown tile plus a margin that
    /// grows with its size is brought into view.
    /// </summary>
    private static void KeepRoomInView(FrameworkElement element)
    {
        // Loaded priority runs after the pending layout pass, so ActualWidth and ActualHeight are
        // current.
        element.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            // Focus may have moved on, or the tile may have been hidden, before this runs.
            if (!element.IsKeyboardFocused || !element.IsVisible) return;
            // Example: a 200x120 tile at FocusScale 1.05 gives ceil(200*0.05/2)=5, plus 14, which
            // is 19 px on each side. A scale of 1 or below leaves only the 14 px margin.
            double inset = Math.Ceiling(Math.Max(element.ActualWidth, element.ActualHeight)
                                          * Math.Max(0, Motion.Profile.FocusScale - 1) / 2) + 14;
            element.BringIntoView(new Rect(-inset, -inset, element.ActualWidth + 2 * inset, element.ActualHeight + 2 * inset));
        }));
    }

    private static void OnMouseEnter(object sender, System.Windows.RoutedEventArgs e)
    {
        FrameworkElement element = (FrameworkElement)sender;
        SetIsLit(element, true);
        // A focused tile keeps its focus scale, which is larger than the hover scale in every
        // profile.
        if (!element.IsKeyboardFocused) ScaleTo(element, Motion.Profile.HoverScale);
    }

    private static void OnMouseLeave(object sender, System.Windows.RoutedEventArgs e)
    {
        FrameworkElement element = (FrameworkElement)sender;
        // A tile keeps its keyboard focus when the pointer merely passes over it, so leaving
        // must not put it down; the halo and scale belong to the selection until focus moves.
        SetIsLit(element, element.IsKeyboardFocused);
        if (!element.IsKeyboardFocused) ScaleTo(element, 1);
    }

    private static void OnLostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        // A tile resting under the mouse keeps its hovered size instead of going all the way back to normal.
        FrameworkElement element = (FrameworkElement)sender;
        SetIsLit(element, element.IsMouseOver);
        ScaleTo(element, element.IsMouseOver ? Motion.Profile.HoverScale : 1);
    }

    private static void ScaleTo(FrameworkElement element, double scale)
    {
        // Scaling is skipped silently once the RenderTransform is not an unfrozen ScaleTransform,
        // for example after a style replaces it.
        if (element.RenderTransform is not ScaleTransform transform || transform.IsFrozen) return;

        // A tile that overhangs its neighbours must draw above them while it grows or it
        // gets cut off. The enclosing panel decides that draw order, so the tile is raised
        // there wherever it is nested, without the caller knowing which container it sits in.
        SetOnTop(element, scale > 1.0001);

        // Springy themes bring their own easing.
        IEasingFunction? easing = Motion.SelectionEase;
        // X and Y animate separately with the same duration and easing, so the tile keeps its
        // aspect ratio.
        Motion.Animate(transform, ScaleTransform.ScaleXProperty, scale, Motion.Profile.FocusMs, easing: easing);
        Motion.Animate(transform, ScaleTransform.ScaleYProperty, scale, Motion.Profile.FocusMs, easing: easing);
    }

    /// <summary>
    /// Raises the tile or its ancestor, whichever is the direct child of the first Panel found
    /// within three levels up. Without such a Panel nothing changes.
    /// </summary>
    private static void SetOnTop(FrameworkElement element, bool on)
    {
        DependencyObject? node = element;
        for (int levels = 0; levels < 3 && node != null; levels++)
        {
            DependencyObject? parent = System.Windows.Media.VisualTreeHelper.GetParent(node);
            if (parent is System.Windows.Controls.Panel)
            {
                if (node is System.Windows.UIElement ui)
                    System.Windows.Controls.Panel.SetZIndex(ui, on ? 2 : 1);
                return;
            }
            node = parent;
        }
    }
}
