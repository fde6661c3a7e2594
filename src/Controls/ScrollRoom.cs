using System.Windows;
using System.Windows.Controls;
using Melrizo.Services;

namespace Melrizo.Controls;

/// <summary>
/// A view's answer to WPF's OWN scrolling: intercept the bring-into-view request, veto the
/// framework's scroll, and glide the scroller itself just far enough to show the element,
/// keeping some room past its edge.
/// </summary>
internal static class ScrollRoom
{
    /// <summary>
    /// ScrollViewer.VerticalOffset is read-only and cannot be animated. This property is animated
    /// instead and forwarded through ScrollToVerticalOffset.
    /// </summary>
    public static readonly DependencyProperty OffsetProperty =
        DependencyProperty.RegisterAttached("Offset", typeof(double), typeof(ScrollRoom),
            new PropertyMetadata(0.0, OnOffsetChanged));

    private static void OnOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ScrollViewer scroller)
        {
            scroller.ScrollToVerticalOffset((double)e.NewValue);
        }
    }

    /// <summary>
    /// Veto the framework's own request and scroll directly. <paramref name="room"/> is the
    /// space kept past the glided edge.
    /// </summary>
    public static void Attach(UIElement list, ScrollViewer scroll, FrameworkElement content, double room)
    {
        list.AddHandler(FrameworkElement.RequestBringIntoViewEvent,
            new RequestBringIntoViewEventHandler((_, e) => Scroll(e, scroll, content, room)));
    }

    private static void Scroll(RequestBringIntoViewEventArgs e, ScrollViewer scroll,
        FrameworkElement content, double room)
    {
        // Requests for elements outside this scroller are left to the framework.
        if (e.TargetObject is not FrameworkElement element || !scroll.IsAncestorOf(element))
        {
            return;
        }

        // Marked handled before measuring, so the framework's scroll is vetoed even when measuring
        // fails.
        e.Handled = true;
        double top;
        try
        {
            top = element.TransformToAncestor(content).Transform(new Point(0, 0)).Y;
        }
        catch (InvalidOperationException)
        {
            return;   // no common visual root yet
        }

        double bottom = top + element.ActualHeight;

        // While a glide runs, measure from its base value rather than the frame on screen.
        double from = scroll.HasAnimatedProperties
            ? (double)scroll.GetAnimationBaseValue(OffsetProperty)
            : scroll.VerticalOffset;
        double viewport = scroll.ViewportHeight;
        double target = from;
        // The element's top is checked first. With offset 100, viewport 400, room 16 and an
        // element spanning 480..520, 536 > 500 gives a target of 136.
        if (top - room < from)
        {
            target = top - room;
        }
        else if (bottom + room > from + viewport)
        {
            target = bottom + room - viewport;
        }

        // Kept within the scrollable range. Max guards a negative ScrollableHeight.
        target = Math.Clamp(target, 0.0, Math.Max(0.0, scroll.ScrollableHeight));
        // Half a pixel counts as already there.
        if (Math.Abs(target - scroll.VerticalOffset) <= 0.5)
        {
            return;   // everything in view already
        }

        double from0 = scroll.VerticalOffset;
        // With no glide running, the property is seeded with the live offset, so its base value
        // follows scrolling done by other means.
        if (!scroll.HasAnimatedProperties)
        {
            Motion.Set(scroll, OffsetProperty, from0);
        }
        // The glide starts where the scroller is now.
        Motion.Animate(scroll, OffsetProperty, target, 170, from0);
    }
}
