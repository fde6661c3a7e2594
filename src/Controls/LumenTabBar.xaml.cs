using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Melrizo.Services;
using Melrizo.ViewModels;

namespace Melrizo.Controls;

/// <summary>The tab bar: the sections, one indicator pill under the
/// current one, and glyphs for the previous and next section on either
/// side.</summary>
public partial class LumenTabBar : UserControl
{
    private MainViewModel? _vm;
    private bool _placed;

    // The indicator's natural width; its ScaleX is the placed width over
    // this.
    private const double IndicatorBase = 100;

    // Last placed position and width: the "from" of the next animated
    // move.
    private double _x;
    private double _width;

    // These ease hard and settle: a menu control should arrive at its
    // target, not drift toward it.
    private static readonly KeySpline Out = Frozen(new KeySpline(0.2, 0.8, 0.3, 1));
    private static readonly KeySpline InOut = Frozen(new KeySpline(0.6, 0, 0.3, 1));

    private static KeySpline Frozen(KeySpline spline)
    {
        spline.Freeze();
        return spline;
    }

    /// <summary>One scalar's two-stage move: from the original value it
    /// eases to the middle value by 45% of the way, then eases to the
    /// target over the rest. The base value is set to the target first,
    /// so it stays there once the animation stops.</summary>
    private static void Run(System.Windows.Media.Animation.IAnimatable target, System.Windows.DependencyProperty property, double from, double middle, double to, int ms)
    {
        var dependency = (System.Windows.DependencyObject)target;
        // Any running animation is dropped and the base is set to the target first. With
        // FillBehavior.Stop, the property then rests at the target when the animation ends.
        target.BeginAnimation(property, null);
        dependency.SetValue(property, to);
        var animation = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop, Duration = System.TimeSpan.FromMilliseconds(ms) };
        // The discrete frame at 0 starts from the given value, not from whatever the property
        // shows at that moment.
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromPercent(0)));
        animation.KeyFrames.Add(new SplineDoubleKeyFrame(middle, KeyTime.FromPercent(0.45), Out));
        animation.KeyFrames.Add(new SplineDoubleKeyFrame(to, KeyTime.FromPercent(1), InOut));
        Timeline.SetDesiredFrameRate(animation, AppActivity.FrameRate);
        target.BeginAnimation(property, animation);
    }

    public LumenTabBar()
    {
        InitializeComponent();

        DataContextChanged += (_, _) => Attach(DataContext as MainViewModel);
        Loaded += (_, _) =>
        {
            Attach(DataContext as MainViewModel);
            // Queued at Loaded priority so the tab containers exist and are laid out before they
            // are measured.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => Place(animate: false));
        };
        Unloaded += (_, _) => Attach(null);
        TabsList.SizeChanged += (_, _) => Place(animate: false);

        // A hidden bar is not placed: on show, the position has to be
        // applied again.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => Place(animate: false));
            }
        };

        PrevGlyph.MouseLeftButtonUp += (_, ev) => { _vm?.PreviousTab(); ev.Handled = true; };
        NextGlyph.MouseLeftButtonUp += (_, ev) => { _vm?.NextTab(); ev.Handled = true; };
    }

    private void Attach(MainViewModel? vm)
    {
        // Loaded and DataContextChanged both attach, and this check keeps the handler from being
        // added twice.
        if (ReferenceEquals(_vm, vm))
        {
            return;
        }
        if (_vm is not null)
        {
            _vm.TabChanged -= OnTabChanged;
        }
        _vm = vm;
        if (_vm is not null)
        {
            _vm.TabChanged += OnTabChanged;
        }
    }

    private void OnTabChanged(object? sender, System.EventArgs e) => Place(animate: true);

    private void Place(bool animate)
    {
        if (_vm is null || !IsLoaded || !IsVisible)
        {
            return;
        }
        var tab = _vm.SelectedTab;
        // If the selected tab has no loaded container yet, the indicator is hidden until a later
        // placement.
        if (TabsList.ItemContainerGenerator.ContainerFromItem(tab) is not FrameworkElement container || !container.IsLoaded)
        {
            Motion.Animate(Indicator, OpacityProperty, 0, animate ? 160 : 0);
            return;
        }
        double left;
        try
        {
            // TransformToAncestor throws when the container is not under TabsList. The indicator
            // is then left where it is.
            left = container.TransformToAncestor(TabsList).Transform(new Point(0, 0)).X;
        }
        catch (System.InvalidOperationException)
        {
            return;
        }
        // The pill is 36 px narrower than its tab, but at least 24 px wide, and centered: a 120 px
        // tab gives 84 px at left + 18.
        var width = System.Math.Max(24, container.ActualWidth - 36);
        var x = left + (container.ActualWidth - width) / 2;

        // Position and scale run as two keyframe animations, so the
        // leading edge moves first and the trailing edge follows.
        var ms = animate && _placed && Motion.Enabled ? 420 : 0;
        if (ms == 0)
        {
            SetNow(x, width);
        }
        else
        {
            Worm(x, width, ms);
        }
        Motion.Animate(Indicator, OpacityProperty, 1, animate ? 200 : 0);
        _placed = true;
    }

    private void SetNow(double x, double width)
    {
        // Scale comes before translation in the group, and the origin is the left edge, so X is
        // the pill's left edge in pixels.
        Motion.Set(IndicatorShift, System.Windows.Media.TranslateTransform.XProperty, x);
        Motion.Set(IndicatorScale, System.Windows.Media.ScaleTransform.ScaleXProperty, width / IndicatorBase);
        _x = x;
        _width = width;
    }

    private void Worm(double x, double width, int ms)
    {
        var fromX = _x;
        // _width is in pixels; Run receives it divided by IndicatorBase.
        var fromWidth = _width;
        var movingRight = x > fromX;

        // At the 45% mark the indicator spans both the old and the new
        // tab: the trailing edge is still where it was, the leading edge
        // has reached its target.
        var middleX = movingRight ? fromX : x;
        // This is the span from the trailing old edge to the leading new edge. Moving from x 0,
        // width 84, to x 120, width 84, the middle is x 0 with width 204, which is scale 2.04.
        var middleWidth = movingRight ? x + width - fromX : fromX + fromWidth - x;
        _x = x;
        _width = width;
        Run(IndicatorShift, System.Windows.Media.TranslateTransform.XProperty, fromX, middleX, x, ms);
        Run(IndicatorScale, System.Windows.Media.ScaleTransform.ScaleXProperty, fromWidth / IndicatorBase, middleWidth / IndicatorBase, width / IndicatorBase, ms);
    }
}
