/*
 * Provides small drawing and layout elements: an image that fades between sources on two stacked
 * Border layers, three elements that draw a fraction in OnRender (a ring arc, a battery and a
 * bar), and a panel that places children in equal columns. The drawn elements register every
 * property with AffectsRender, so any change redraws them, and each one treats a NaN Fraction as 0
 * and clamps it to 0..1. CrossfadeImage runs one fade at a time through Motion; a source set
 * during a fade is held and applied when that fade ends. EvenWrapPanel works out its column count
 * while measuring and reuses it while arranging, so arranging depends on a prior measure.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Melrizo.Services;

namespace Melrizo.Controls;

/// <summary>
/// An image that cross-fades between sources instead of snapping.
/// </summary>
public sealed class CrossfadeImage : Grid
{
    /// <summary>
    /// Each change is passed through OnSourceChanged to Request. WPF raises the callback only when
    /// the new value differs from the old one, so setting the same source again does nothing.
    /// </summary>
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(nameof(Source), typeof(ImageSource), typeof(CrossfadeImage),
            new PropertyMetadata(null, OnSourceChanged));

    /// <summary>
    /// Applied to both layers, so the outgoing and incoming images are clipped to the same shape.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(CrossfadeImage),
            new PropertyMetadata(new CornerRadius(0), OnCornerChanged));

    /// <summary>
    /// Holds the outgoing image while a fade runs. It is empty and opaque between fades.
    /// </summary>
    private readonly Border _back;
    /// <summary>
    /// Holds the incoming image. It is added after _back, so it draws on top.
    /// </summary>
    private readonly Border _front;
    /// <summary>
    /// The source last handed to Swap, compared by reference to skip a swap to the image already
    /// shown.
    /// </summary>
    private ImageSource _shown;
    private bool _fading;
    /// <summary>
    /// A separate flag is needed because null is a valid queued request: it fades the image out to
    /// empty.
    /// </summary>
    private bool _hasPending;
    private ImageSource _pending;

    public CrossfadeImage()
    {
        _back = new Border { IsHitTestVisible = false };
        _front = new Border { IsHitTestVisible = false };
        // The whole control passes mouse input through to whatever lies beneath it.
        IsHitTestVisible = false;
        Children.Add(_back);
        Children.Add(_front);
    }

    public ImageSource Source
    {
        get => (ImageSource)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    private static void OnCornerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (CrossfadeImage)d;
        var radius = (CornerRadius)e.NewValue;
        c._back.CornerRadius = radius;
        c._front.CornerRadius = radius;
    }

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((CrossfadeImage)d).Request(e.NewValue as ImageSource);

    private void Request(ImageSource next)
    {
        // While a fade runs, the new source is stored, not shown. For example, A, then B, then C
        // set during one fade leaves only C to show once the fade ends.
        if (_fading)
        {
            // Remember only the newest request: the source can change
            // several times during one fade.
            _pending = next;
            _hasPending = true;
            return;
        }
        Swap(next);
    }

    private void Swap(ImageSource next)
    {
        // This also drops a queued source that turns out to be the one already on screen when the
        // fade ends.
        if (ReferenceEquals(next, _shown))
        {
            return;
        }
        // The brush now in front becomes the back layer, so the old image stays visible under the
        // new one.
        var previous = _front.Background;
        _shown = next;

        // Pin the front layer at its current opacity and the back layer
        // at full opacity; the old image then moves to the back.
        Motion.Set(_front, OpacityProperty, _front.Opacity);
        Motion.Set(_back, OpacityProperty, 1);

        _back.Background = previous;
        _front.Background = next is null
            ? null
            : new ImageBrush(next) { Stretch = Stretch.UniformToFill };

        // With motion off, or when going from empty to empty, the result is applied at once: the
        // front is made fully opaque and nothing is left behind it.
        if (!Motion.Enabled || (previous is null && next is null))
        {
            Motion.Set(_front, OpacityProperty, 1);
            _back.Background = null;
            return;
        }
        // Stays true until a completion callback calls FadeDone, which routes any further Request
        // calls into the pending slot.
        _fading = true;

        // Fading out: hide the empty front and fade the old image away
        // on the back layer.
        if (next is null)
        {
            // The front is hidden at once. Only the back layer, which holds the old image,
            // animates down to 0 over 300 ms.
            Motion.Set(_front, OpacityProperty, 0);
            Motion.Animate(_back, OpacityProperty, 0, 300, 1, () =>
            {
                _back.Background = null;
                // Leave the (now invisible) back layer opaque and empty
                // for the next swap.
                Motion.Set(_back, OpacityProperty, 1);
                FadeDone();
            });
            return;
        }
        // The front animates toward full opacity over 350 ms above the old image. The back brush
        // is cleared only when that animation completes.
        Motion.Animate(_front, OpacityProperty, 1, 350, 0, () =>
        {
            // The old image stays underneath until the new one is fully in.
            _back.Background = null;
            FadeDone();
        });
    }

    /// <summary>
    /// The flag is cleared before the queued Swap runs, so that Swap can start its own fade. If it
    /// returns early on a repeated source, the control is left idle.
    /// </summary>
    private void FadeDone()
    {
        _fading = false;
        if (!_hasPending)
        {
            return;
        }
        var next = _pending;
        _hasPending = false;
        _pending = null;
        Swap(next);
    }
}

/// <summary>An arc ring showing a fraction.</summary>
public sealed class RingGauge : FrameworkElement
{
    /// <summary>
    /// Values below 0 or above 1 are clamped while drawing, so the property itself is never
    /// corrected.
    /// </summary>
    public static readonly DependencyProperty FractionProperty =
        DependencyProperty.Register(nameof(Fraction), typeof(double), typeof(RingGauge),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ArcBrushProperty =
        DependencyProperty.Register(nameof(ArcBrush), typeof(Brush), typeof(RingGauge),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty TrackBrushProperty =
        DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(RingGauge),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// The stroke is capped at half the ring's size, so a thick value fills the circle rather than
    /// overflowing it.
    /// </summary>
    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(RingGauge),
            new FrameworkPropertyMetadata(10.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Fraction { get => (double)GetValue(FractionProperty); set => SetValue(FractionProperty, value); }
    public Brush ArcBrush { get => (Brush)GetValue(ArcBrushProperty); set => SetValue(ArcBrushProperty, value); }
    public Brush TrackBrush { get => (Brush)GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }
    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        // The ring uses the smaller side and is centered, so on a non-square element it fits
        // without stretching.
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0)
        {
            return;
        }
        var thickness = Math.Min(Thickness, size / 2);
        // The pen is centered on the path, so the radius is pulled in by half a stroke. For
        // example, size 100 and thickness 10 give a radius of 45, and the outer edge lands on 50.
        var radius = (size - thickness) / 2;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);

        // Track, then the fraction arc starting at 12 o'clock, clockwise.
        dc.DrawEllipse(null, new Pen(TrackBrush, thickness), center, radius, radius);
        var fraction = double.IsNaN(Fraction) ? 0 : Math.Clamp(Fraction, 0, 1);
        // Slivers under 0.1% are skipped, leaving only the track.
        if (fraction <= 0.001)
        {
            return;
        }
        var pen = new Pen(ArcBrush, thickness) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };
        // Near a full turn, the arc's start and end points coincide and ArcTo would draw nothing,
        // so a full circle is drawn instead.
        if (fraction >= 0.999)
        {
            dc.DrawEllipse(null, pen, center, radius, radius);
            return;
        }
        // The angle is measured clockwise from the top. For fraction 0.25 the angle is π/2, sin is
        // 1 and cos is 0, so the end point is (center.X + radius, center.Y): 3 o'clock.
        var angle = fraction * 2 * Math.PI;
        var start = new Point(center.X, center.Y - radius);
        var end = new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle));
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(start, false, false);
            // The large-arc flag must be set past half a turn, or WPF would take the short way
            // between the two points.
            ctx.ArcTo(end, new Size(radius, radius), 0, fraction > 0.5, SweepDirection.Clockwise, true, false);
        }
        geometry.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }
}

/// <summary>A battery silhouette with a charging bolt.</summary>
public sealed class BatteryMeter : FrameworkElement
{
    public static readonly DependencyProperty FractionProperty =
        DependencyProperty.Register(nameof(Fraction), typeof(double), typeof(BatteryMeter),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ChargingProperty =
        DependencyProperty.Register(nameof(Charging), typeof(bool), typeof(BatteryMeter),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// When true, the nub sits on top and the fill rises from the bottom. When false, the nub sits
    /// on the right and the fill grows from the left.
    /// </summary>
    public static readonly DependencyProperty UprightProperty =
        DependencyProperty.Register(nameof(Upright), typeof(bool), typeof(BatteryMeter),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(BatteryMeter),
            new FrameworkPropertyMetadata(Brushes.LimeGreen, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty OutlineProperty =
        DependencyProperty.Register(nameof(Outline), typeof(Brush), typeof(BatteryMeter),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    // A warm red for a low battery that is not charging.
    private static readonly Brush Low = Frozen(Color.FromRgb(255, 90, 95));

    /// <summary>
    /// Frozen brushes can be shared by every instance and across threads.
    /// </summary>
    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    public double Fraction { get => (double)GetValue(FractionProperty); set => SetValue(FractionProperty, value); }
    public bool Charging { get => (bool)GetValue(ChargingProperty); set => SetValue(ChargingProperty, value); }
    public bool Upright { get => (bool)GetValue(UprightProperty); set => SetValue(UprightProperty, value); }
    public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public Brush Outline { get => (Brush)GetValue(OutlineProperty); set => SetValue(OutlineProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        // At 4 px or less, there is no room for an outline, a nub and a fill.
        if (w <= 4 || h <= 4)
        {
            return;
        }
        var upright = Upright;
        // The stroke is 9% of the smaller side, with a minimum of 1.5. For example, a horizontal
        // 40×20 meter gets a stroke of 1.8 and a nub depth of 3.2.
        var stroke = Math.Max(1.5, Math.Min(w, h) * 0.09);
        var nipW = (upright ? h : w) * 0.08;
        // The body is inset by half a stroke, because the pen is centered on the rectangle's edge.
        // The nub's depth is taken off the long axis so the nub fits outside the body.
        var body = upright
            ? new Rect(stroke / 2, nipW + stroke / 2, w - stroke, h - nipW - stroke)
            : new Rect(stroke / 2, stroke / 2, w - nipW - stroke, h - stroke);
        var corner = Math.Min(body.Width, body.Height) * 0.22;
        dc.DrawRoundedRectangle(null, new Pen(Outline, stroke), body, corner, corner);

        // Terminal nub, flush with the outside edge of the body.
        var nub = upright
            ? new Rect(w * 0.32, 0, w * 0.36, nipW + stroke / 2)
            : new Rect(w - nipW - stroke / 2, h * 0.3, nipW + stroke / 2, h * 0.4);
        // The nub is filled with the outline brush and has no pen of its own.
        dc.DrawRoundedRectangle(Outline, null, nub, nipW * 0.3, nipW * 0.3);

        // Fill level, inset by one stroke.
        var inner = stroke * 1.4;
        // Max(0) keeps the field's size non-negative when the stroke inset exceeds a very small
        // body.
        var field = new Rect(
            body.X + inner,
            body.Y + inner,
            Math.Max(0, body.Width - 2 * inner),
            Math.Max(0, body.Height - 2 * inner));
        var level = double.IsNaN(Fraction) ? 0 : Math.Clamp(Fraction, 0, 1);
        if (level > 0 && field.Width > 0 && field.Height > 0)
        {
            // At 15% or less, and only when not charging, the fill switches to the shared warm
            // red.
            var fillBrush = level <= 0.15 && !Charging ? Low : Fill;
            // An upright meter fills upward from the field's bottom edge. Otherwise the bar grows
            // rightward from its left edge.
            var bar = upright
                ? new Rect(field.X, field.Bottom - field.Height * level, field.Width, field.Height * level)
                : new Rect(field.X, field.Y, field.Width * level, field.Height);
            // The fill's corners follow the outline's curve, reduced for the inset so they do not
            // look rounder than the body.
            var fillCorner = Math.Max(0, corner - inner * 0.6);
            dc.DrawRoundedRectangle(fillBrush, null, bar, fillCorner, fillCorner);
        }

        if (!Charging)
        {
            return;
        }
        // Charging bolt in the center.
        var cx = body.X + body.Width / 2;
        var cy = body.Y + body.Height / 2;
        // The bolt's points are scaled by s, so the bolt spans from cy - s to cy + s vertically:
        // about 84% of the body's smaller side.
        var s = Math.Min(body.Width, body.Height) * 0.42;
        var bolt = new StreamGeometry();
        using (var ctx = bolt.Open())
        {
            ctx.BeginFigure(new Point(cx + s * 0.15, cy - s), true, true);
            ctx.PolyLineTo([
                new Point(cx - s * 0.55, cy + s * 0.12),
                new Point(cx - s * 0.02, cy + s * 0.12),
                new Point(cx - s * 0.18, cy + s),
                new Point(cx + s * 0.55, cy - s * 0.15),
                new Point(cx + s * 0.02, cy - s * 0.15),
            ], isStroked: true, isSmoothJoin: true);
        }
        bolt.Freeze();
        // A white fill with a translucent dark outline keeps the bolt visible over both the fill
        // colour and the empty field.
        dc.DrawGeometry(Brushes.White, new Pen(new SolidColorBrush(Color.FromArgb(0xB0, 0, 0, 0)), Math.Max(1, stroke * 0.5)), bolt);
    }
}

/// <summary>A horizontal level bar: a rounded track with a proportional
/// fill.</summary>
public sealed class LevelBar : FrameworkElement
{
    public static readonly DependencyProperty FractionProperty =
        DependencyProperty.Register(nameof(Fraction), typeof(double), typeof(LevelBar),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(LevelBar),
            new FrameworkPropertyMetadata(Brushes.DodgerBlue, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty TrackProperty =
        DependencyProperty.Register(nameof(Track), typeof(Brush), typeof(LevelBar),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Fraction { get => (double)GetValue(FractionProperty); set => SetValue(FractionProperty, value); }
    public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public Brush Track { get => (Brush)GetValue(TrackProperty); set => SetValue(TrackProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 0 || h <= 0)
        {
            return;
        }
        // A radius of half the height turns both the track and the fill into pills.
        var radius = h / 2;
        dc.DrawRoundedRectangle(Track, null, new Rect(0, 0, w, h), radius, radius);
        var fraction = double.IsNaN(Fraction) ? 0 : Math.Clamp(Fraction, 0, 1);
        // An empty bar shows only the track.
        if (fraction <= 0)
        {
            return;
        }
        // At least one full diameter so the rounded cap is never a smear
        // at the very bottom of the scale.
        var fillW = Math.Max(h, w * fraction);
        // For example, w 200, h 8 and fraction 0.01 give a raw width of 2, which is raised to 8: a
        // round dot rather than a smear.
        dc.DrawRoundedRectangle(Fill, null, new Rect(0, 0, fillW, h), radius, radius);
    }
}

/// <summary>Lays children out in equal-width columns, as many as fit the
/// widest child into the available width, with rows as tall as their
/// tallest child, and centers each child in its column. With unbounded
/// width all children go into one row.</summary>
public sealed class EvenWrapPanel : Panel
{
    /// <summary>
    /// Written by MeasureOverride and read by ArrangeOverride. It is at least 1, so the division
    /// and modulo below are never by zero.
    /// </summary>
    private int _columns = 1;

    protected override Size MeasureOverride(Size available)
    {
        // Natural width: widest child's own size, never clamped.
        var naturalW = 0d;
        foreach (UIElement child in InternalChildren)
        {
            // Children are measured with unbounded space, so their desired sizes are their natural
            // sizes, independent of the column width.
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            naturalW = Math.Max(naturalW, child.DesiredSize.Width);
        }
        // For example, an available width of 300 and a widest child of 80 give floor(3.75) = 3
        // columns. Unbounded width, or children with no width, put every child in one row, and an
        // empty panel still gets 1 column.
        _columns = double.IsInfinity(available.Width) || naturalW <= 0
            ? Math.Max(1, InternalChildren.Count)
            : Math.Max(1, (int)Math.Floor(available.Width / naturalW));
        var totalH = 0d;
        var rowH = 0d;
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            rowH = Math.Max(rowH, InternalChildren[i].DesiredSize.Height);
            // A row closes after every _columns children, and also at the last child, so a partial
            // final row still adds its height.
            if ((i + 1) % _columns == 0 || i == InternalChildren.Count - 1)
            {
                totalH += rowH;
                rowH = 0;
            }
        }
        // With unbounded width, the panel asks for exactly one row of natural-width columns.
        // Otherwise it takes all the width it was offered.
        return new Size(double.IsInfinity(available.Width) ? _columns * naturalW : available.Width, totalH);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var count = InternalChildren.Count;
        if (count == 0)
        {
            return finalSize;
        }
        // Columns share the final width evenly, so they may be wider than the widest child. For
        // example, 300 / 3 gives 100.
        var colW = finalSize.Width / _columns;
        var y = 0d;
        for (var row = 0; row * _columns < count; row++)
        {
            var first = row * _columns;
            var last = Math.Min(count, first + _columns);
            var rowH = 0d;
            for (var i = first; i < last; i++)
            {
                rowH = Math.Max(rowH, InternalChildren[i].DesiredSize.Height);
            }
            for (var i = first; i < last; i++)
            {
                var child = InternalChildren[i];
                // A child narrower than its column is centered in it. Max(0) left-aligns a child
                // that is wider than its column.
                var x = (i - first) * colW + Math.Max(0, (colW - child.DesiredSize.Width) / 2);
                // Each child keeps its own desired width but gets the full row height, so its
                // vertical alignment decides where it sits within the row.
                child.Arrange(new Rect(x, y, child.DesiredSize.Width, rowH));
            }
            y += rowH;
        }
        return finalSize;
    }
}
