using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Melrizo.Models;

namespace Melrizo.Controls;

/// <summary>
/// Layered sine bands behind the main window content.
/// </summary>
public sealed class PspWaves : Grid
{
    /// <summary>
    /// Any change of Palette rebuilds the backdrop. A value not found in AppSettings.PspWaveColors
    /// falls back to the current month's color.
    /// </summary>
    public static readonly DependencyProperty PaletteProperty =
        DependencyProperty.Register(nameof(Palette), typeof(string), typeof(PspWaves),
            new PropertyMetadata("Monthly",
                static (d, _) => ((PspWaves)d).Build()));

    /// <summary>
    /// The index comes either from a position in AppSettings.PspWaveColors or from month minus one,
    /// so both must stay within 0..11.
    /// </summary>
    private static readonly Color[] MonthColors =
    [
        Color.FromRgb(140, 150, 163), // Jan
        Color.FromRgb(184, 150, 58), // Feb
        Color.FromRgb(127, 168, 58), // Mar
        Color.FromRgb(194, 103, 143), // Apr
        Color.FromRgb(62, 154, 78), // May
        Color.FromRgb(138, 85, 181), // Jun
        Color.FromRgb(44, 154, 166), // Jul
        Color.FromRgb(47, 111, 192), // Aug
        Color.FromRgb(106, 79, 194), // Sep
        Color.FromRgb(194, 134, 44), // Oct
        Color.FromRgb(140, 90, 54), // Nov
        Color.FromRgb(181, 48, 58), // Dec
    ];

    private readonly List<(System.Windows.Shapes.Path path, TranslateTransform shift, Ribbon r)> _paths = new();
    private readonly Canvas _canvas;
    private readonly Border _gradient;

    public string Palette
    {
        get => (string)GetValue(PaletteProperty);
        set => SetValue(PaletteProperty, value);
    }

    public PspWaves()
    {
        _gradient = new Border();
        _canvas = new Canvas { ClipToBounds = true };
        IsHitTestVisible = false;
        Children.Add(_gradient);
        Children.Add(_canvas);
        // The band outlines are drawn from the actual size, so every resize rebuilds them.
        SizeChanged += (_, _) => Build();
        IsVisibleChanged += (_, _) => UpdateAnimation();
        Loaded += (_, _) =>
        {
            // Subscribed on Loaded and removed on Unloaded, so the app-wide event holds this
            // control only while it is in the tree.
            Services.AppActivity.Changed += UpdateAnimation;
            Build();
        };
        Unloaded += (_, _) => Services.AppActivity.Changed -= UpdateAnimation;
    }

    private void Build()
    {
        var width = ActualWidth;
        var height = ActualHeight;
        // Before the first layout the size is zero; the SizeChanged that follows builds it.
        if (width <= 0 || height <= 0) return;

        // Tint in the chosen palette color, or the current month's when the
        // palette names none.
        var index = Array.IndexOf(AppSettings.PspWaveColors, Palette);
        // Month 1..12 maps to 0..11, e.g. December uses entry 11.
        var month = MonthColors[index >= 0 ? index : Math.Clamp(DateTime.Now.Month - 1, 0, 11)];
        var tintBrush =
            new LinearGradientBrush(Scale(month, 0.95), Scale(month, 0.22), new Point(0.5, 0),
                new Point(0.5, 1));
        tintBrush.Freeze();
        _gradient.Background = tintBrush;

        _canvas.Children.Clear();
        _paths.Clear();
        foreach (var r in Ribbons)
        {
            var brush = new LinearGradientBrush(
                Color.FromArgb(r.Alpha, 255, 255, 255),
                Color.FromArgb((byte)(r.Alpha / 4), 255, 255, 255), 0);
            brush.Freeze();
            var shift = new TranslateTransform();
            var path = new System.Windows.Shapes.Path
            {
                Data = RibbonGeometry(r, width, height),
                Fill = brush,
                RenderTransform = shift,
                // The geometry is static; cache its rasterized form once so the
                // continuous shift is a composited bitmap translate rather than
                // a re-tessellation every frame.
                CacheMode = new BitmapCache(),
            };
            _canvas.Children.Add(path);
            _paths.Add((path, shift, r));
        }

        UpdateAnimation();
    }

    /// <summary>
    /// Starts or stops the per-band shifts. The bands stay still when motion is
    /// disabled, the control isn't visible, or the app is resting.
    /// </summary>
    private void UpdateAnimation()
    {
        foreach (var (path, shift, r) in _paths)
        {
            // The running animation is cleared first; otherwise it would mask the X = 0 reset, and
            // paused bands rest at zero.
            shift.BeginAnimation(TranslateTransform.XProperty, null);
            shift.X = 0;
            if (!IsVisible || !Services.Motion.Enabled || Services.AppActivity.IsResting) continue;

            // One sine period shifted over `Seconds`, so every band gets its
            // own motion — restarted on every build.
            var anim = new DoubleAnimation(0, -r.Wavelength,
                TimeSpan.FromSeconds(r.Seconds))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            };
            // Slow background drift – half the refresh rate is plenty.
            Timeline.SetDesiredFrameRate(anim, Math.Max(30, App.RefreshRate / 2));
            // Shifting left by exactly one wavelength lands on an identical curve, so each restart
            // at 0 is seamless. The first band travels 1300 px in 26 s.
            shift.BeginAnimation(TranslateTransform.XProperty, anim);
        }
    }

    /// <summary>
    /// One closed ribbon: a sine curve along the top edge, and the same curve
    /// shifted down by the thickness (plus its own wobble) along the bottom —
    /// so each path is filled solid between the two sines.
    /// </summary>
    private static Geometry RibbonGeometry(Ribbon r, double width, double height)
    {
        var geometry = new StreamGeometry();
        // Baseline is a fraction of the height, e.g. 0.58 of 800 px puts the center at 464.
        var baseline = height * r.Baseline;

        double Top(double x) =>
            baseline + r.Amplitude * Math.Sin(2 * Math.PI * x / r.Wavelength + r.Phase);

        // A smaller amplitude and a 0.6 rad phase lag make the ribbon's thickness swell and thin
        // along its length.
        double Bottom(double x) =>
            baseline + r.Thickness +
            r.Amplitude * 0.8 * Math.Sin(2 * Math.PI * x / r.Wavelength + r.Phase + 0.6);

        // Overshoot so the shift never reveals a gap at either edge.
        var end = width + r.Wavelength + 20;
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(new Point(0, Top(0)), true, true);
            // Straight 12 px segments approximate the sine. The loop runs out along the top and
            // back along the bottom, so the closed figure is one filled band. The extra wavelength
            // keeps the right edge covered at the full leftward shift.
            for (var x = 12.0; x <= end; x += 12) ctx.LineTo(new Point(x, Top(x)), true, false);
            for (var x = end; x >= 0; x -= 12) ctx.LineTo(new Point(x, Bottom(x)), true, false);
        }

        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Clamping keeps factors above 1 from overflowing a byte; the fraction is truncated, e.g. 181
    /// × 0.22 = 39.8 gives 39.
    /// </summary>
    private static Color Scale(Color c, double f) => Color.FromRgb(
        (byte)Math.Clamp(c.R * f, 0, 255),
        (byte)Math.Clamp(c.G * f, 0, 255),
        (byte)Math.Clamp(c.B * f, 0, 255));

    private sealed record Ribbon(double Baseline, double Amplitude, double Thickness,
        double Wavelength, double Phase, double Seconds, byte Alpha);

    /// <summary>
    /// Fields are the baseline fraction, amplitude, thickness and wavelength in px, phase in
    /// radians, seconds per period and alpha.
    /// </summary>
    private static readonly Ribbon[] Ribbons =
    [
        new(0.58, 46, 34, 1300, 0.0, 26, 56),
        new(0.62, 34, 18, 1000, 1.6, 19, 42),
        new(0.55, 58, 10, 1600, 3.1, 33, 34),
    ];
}
