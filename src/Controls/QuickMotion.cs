using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Melrizo.Services;

namespace Melrizo.Controls;

/// <summary>
/// Small attached animations that honor the reduced-motion setting.
/// Reveal: rises and fades on Loaded (capped per-item stagger).
/// SwitchOn: slides by SwitchDistance when on, back to zero when off.
/// Sweep: a Border slides left to right across its parent, forever — used for
/// indefinite busy bars, since a pulsing ProgressBar reads as determinate.
/// </summary>
public static class QuickMotion
{
    /// <summary>
    /// Only a change to true subscribes, and the reveal runs once on the element's next Loaded; an
    /// element that is already loaded waits until it loads again.
    /// </summary>
    public static readonly DependencyProperty RevealProperty =
        DependencyProperty.RegisterAttached("Reveal", typeof(bool), typeof(QuickMotion),
            new PropertyMetadata(false, OnRevealChanged));

    public static readonly DependencyProperty SwitchDistanceProperty =
        DependencyProperty.RegisterAttached("SwitchDistance", typeof(double),
            typeof(QuickMotion), new PropertyMetadata(20.0));

    public static readonly DependencyProperty SwitchOnProperty =
        DependencyProperty.RegisterAttached("SwitchOn", typeof(bool), typeof(QuickMotion),
            new PropertyMetadata(false, OnSwitchChanged));

    public static readonly DependencyProperty SweepProperty =
        DependencyProperty.RegisterAttached("Sweep", typeof(bool), typeof(QuickMotion),
            new PropertyMetadata(false, OnSweepChanged));

    public static bool GetSweep(DependencyObject d) => (bool)d.GetValue(SweepProperty);
    public static void SetSweep(DependencyObject d, bool value) => d.SetValue(SweepProperty, value);

    private static void OnSweepChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement bar) return;
        // Any transform that is not a TranslateTransform is replaced here.
        var shift = bar.RenderTransform as TranslateTransform;
        if (shift == null)
        {
            shift = new TranslateTransform();
            bar.RenderTransform = shift;
        }

        if (e.NewValue is not true)
        {
            shift.BeginAnimation(TranslateTransform.XProperty, null);
            // Keep the bar counted in the track layout so the page doesn't jump
            // when it disappears; it's invisible, so the reserved height reads as
            // empty padding.
            bar.Visibility = Visibility.Hidden;
            return;
        }

        bar.Visibility = Visibility.Visible;
        // Sweep across the parent's own width (not the window), so inside a
        // narrow page the bar travels its local track rather than out of sight.
        void Run()
        {
            // Run may fire later from Loaded, so the flag is checked again; a sweep switched off
            // in the meantime never starts.
            if (!GetSweep(bar)) return;
            var trackWidth =
                (bar.Parent as FrameworkElement)?.ActualWidth ?? 0;
            // The fallback width is used when the parent isn't measured yet or isn't a
            // FrameworkElement.
            if (trackWidth <= 0) trackWidth = 400;

            if (!Motion.Enabled)
            {
                // Reduced motion: hold the block still at the track's center.
                shift.BeginAnimation(TranslateTransform.XProperty, null);
                // A 400 px track with a 100 px bar holds it at X = 150.
                shift.X = (trackWidth - bar.ActualWidth) / 2;
                return;
            }

            // The bar starts fully left of the track and ends just past its right edge, at least
            // 80 px off even before it has a width. The track width is read once per start.
            var anim =
                new DoubleAnimation(-Math.Max(bar.ActualWidth, 80), trackWidth,
                    TimeSpan.FromMilliseconds(1100))
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                };
            Timeline.SetDesiredFrameRate(anim, AppActivity.FrameRate);
            shift.BeginAnimation(TranslateTransform.XProperty, anim);
        }

        void OnBarLoaded(object sender, RoutedEventArgs args)
        {
            // The handler detaches itself so it runs only once.
            bar.Loaded -= OnBarLoaded;
            Run();
        }

        if (bar.IsLoaded) Run();
        else bar.Loaded += OnBarLoaded;

        // Stop the forever-repeat when the bar goes away — otherwise it keeps
        // its animation pump running after it's gone.
        bar.Unloaded -= OnSweepUnloaded;
        // Together with the removal above, this leaves a single handler no matter how often Sweep
        // is turned on.
        bar.Unloaded += OnSweepUnloaded;
    }

    private static void OnSweepUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { RenderTransform: TranslateTransform shift })
            shift.BeginAnimation(TranslateTransform.XProperty, null);
        if (sender is FrameworkElement bar)
        {
            bar.Loaded -= OnSweepReloaded;
            bar.Loaded += OnSweepReloaded;
        }
    }

    private static void OnSweepReloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement bar) return;
        bar.Loaded -= OnSweepReloaded;
        if (GetSweep(bar))
            OnSweepChanged(bar, new DependencyPropertyChangedEventArgs(SweepProperty, false, true));
    }

    public static bool GetReveal(DependencyObject d) => (bool)d.GetValue(RevealProperty);
    public static void SetReveal(DependencyObject d, bool value) =>
        d.SetValue(RevealProperty, value);

    public static double GetSwitchDistance(DependencyObject d) =>
        (double)d.GetValue(SwitchDistanceProperty);
    public static void SetSwitchDistance(DependencyObject d, double value) =>
        d.SetValue(SwitchDistanceProperty, value);

    public static bool GetSwitchOn(DependencyObject d) => (bool)d.GetValue(SwitchOnProperty);
    public static void SetSwitchOn(DependencyObject d, bool value) =>
        d.SetValue(SwitchOnProperty, value);

    /// <summary>Interval (ms) between successive staggered reveals.</summary>
    private const int StaggerStep = 28;

    /// <summary>Max staggered items per reveal so late items don't wait long.</summary>
    private const int MaxStaggerItems = 8;

    private static void OnRevealChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true && d is FrameworkElement element)
            element.Loaded += OnRevealLoaded;
    }

    private static void OnRevealLoaded(object? sender, RoutedEventArgs e)
    {
        var element = (FrameworkElement)sender!;
        element.Loaded -= OnRevealLoaded;
        // With reduced motion the element simply appears, at full opacity and no offset.
        if (!Motion.Enabled) return;

        // Reuse an existing translate; leave any other transform alone.
        if (element.RenderTransform is not TranslateTransform shift)
        {
            // With any other transform, nothing is animated, not even the fade.
            if (element.RenderTransform != null &&
                element.RenderTransform != Transform.Identity) return;
            shift = new TranslateTransform();
            element.RenderTransform = shift;
        }

        // Item 3 waits 84 ms; item 20 is capped at 8 and waits 224 ms.
        var index = Math.Min(IndexInList(element), MaxStaggerItems);
        var delay = TimeSpan.FromMilliseconds(index * StaggerStep);

        // Zero opacity set as the base value keeps the item hidden during the stagger delay.
        element.Opacity = 0;
        var fade =
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
            {
                BeginTime = delay,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop,
            };
        // The fade doesn't hold its end value, so restore full opacity once
        // it stops.
        fade.Completed += (_, _) => element.Opacity = 1;

        // The 10 px rise outlasts the fade. When it stops, Y returns to the transform's own value.
        var rise =
            new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(260))
            {
                BeginTime = delay,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop,
            };

        Timeline.SetDesiredFrameRate(fade, AppActivity.FrameRate);
        Timeline.SetDesiredFrameRate(rise, AppActivity.FrameRate);
        element.BeginAnimation(UIElement.OpacityProperty, fade);
        shift.BeginAnimation(TranslateTransform.YProperty, rise);
    }

    /// <summary>
    /// Position of an item within its items control, so items revealed
    /// together cascade instead of riding in unison. Climbs out of wrapper
    /// presenters (e.g. conditional DataTemplates).
    /// </summary>
    private static int IndexInList(FrameworkElement element)
    {
        // child is always the node directly under parent, so when parent is the items host, child
        // is the item container.
        for (DependencyObject? child = element, parent = VisualTreeHelper.GetParent(child);
             parent != null;
             child = parent, parent = VisualTreeHelper.GetParent(child))
        {
            if (parent is not Panel) continue;
            // Only an items control's host panel has an owner; other panels are passed over.
            var owner = ItemsControl.GetItemsOwner(parent);
            if (owner == null) continue;

            var index = owner.ItemContainerGenerator.IndexFromContainer(child);
            // The first host panel found decides; a node that isn't a container counts as index 0.
            return index >= 0 ? index : 0;
        }

        return 0;
    }

    private static void OnSwitchChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element) return;
        // Any other transform is replaced here.
        if (element.RenderTransform is not TranslateTransform shift)
        {
            shift = new TranslateTransform();
            element.RenderTransform = shift;
        }

        // Slide out by SwitchDistance when on, back to zero when off.
        var distance = e.NewValue is true ? GetSwitchDistance(d) : 0.0;

        // Not loaded yet: jump straight to the target without animating.
        if (element is FrameworkElement { IsLoaded: false })
        {
            // The distance is read only when SwitchOn changes, so editing SwitchDistance while on
            // does not move the element.
            Motion.Set(shift, TranslateTransform.XProperty, distance);
            return;
        }

        // Once loaded, the element slides to the target over 170 ms.
        Motion.Animate(shift, TranslateTransform.XProperty, distance, 170);
    }
}

/// <summary>
/// Scroll-offset animation for ScrollViewer, which has no built-in VerticalOffset
/// animation. Honors the reduced-motion setting.
/// </summary>
public static class ScrollGlide
{
    /// <summary>
    /// ScrollViewer.VerticalOffset is read-only, so this attached value is what gets animated, and
    /// each change is forwarded to ScrollToVerticalOffset.
    /// </summary>
    public static readonly DependencyProperty VerticalOffsetProperty =
        DependencyProperty.RegisterAttached("VerticalOffset", typeof(double),
            typeof(ScrollGlide),
            new PropertyMetadata(0.0, OnVerticalOffsetChanged));

    public static double GetVerticalOffset(DependencyObject d) =>
        (double)d.GetValue(VerticalOffsetProperty);
    public static void SetVerticalOffset(DependencyObject d, double value) =>
        d.SetValue(VerticalOffsetProperty, value);

    private static void OnVerticalOffsetChanged(DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        // On anything other than a ScrollViewer the value is stored but has no effect.
        if (d is ScrollViewer scroller)
            scroller.ScrollToVerticalOffset((double)e.NewValue);
    }

    /// <summary>Glides a scroller to an absolute offset.</summary>
    public static void To(ScrollViewer scroller, double offset)
    {
        // -50 becomes 0; with nothing to scroll, every target becomes 0.
        offset = Math.Clamp(offset, 0, scroller.ScrollableHeight);
        // The glide starts from the live offset, because manual scrolling leaves the attached
        // value stale.
        Motion.Animate(scroller, VerticalOffsetProperty, offset, 340,
            from: scroller.VerticalOffset,
            easing: new CubicEase { EasingMode = EasingMode.EaseInOut });
    }
}
