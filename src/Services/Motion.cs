using System.Windows;
using System.Windows.Media.Animation;

namespace Melrizo.Services;

/// <summary>Runs every scale, fade and movement of the interface.</summary>
public static class Motion
{
    private static readonly IEasingFunction Ease = new SineEase { EasingMode = EasingMode.EaseInOut };
    private static readonly IEasingFunction Bounce = new CubicEase { EasingMode = EasingMode.EaseOut };

    /// <summary>The easing a selection move plays with, or null for the default.</summary>
    public static IEasingFunction? SelectionEase => Profile.Springy ? Bounce : null;

    /// <summary>Switches animations off regardless of the system setting.</summary>
    public static bool ReduceMotion { get; set; }

    /// <summary>
    /// Off when ReduceMotion is set or Windows has client-area animations turned off. Every call to
    /// Animate then jumps straight to its target.
    /// </summary>
    public static bool Enabled => !ReduceMotion && SystemParameters.ClientAreaAnimation;

    /// <summary>The motion profile in use, set whenever the theme changes.</summary>
    public static MotionProfile Profile { get; set; } = MotionProfile.For(UiThemes.Current);

    /// <summary>
    /// Animates a dependency property from its current value to a target value. The target is set
    /// as the property's value beforehand, so it stays once the animation stops. The callback runs
    /// when the animation finishes, or at once when nothing animates, which lets the caller start
    /// the next one in a sequence.
    /// </summary>
    public static void Animate(
        IAnimatable target, DependencyProperty property, double to,
        int milliseconds, double? from = null, Action? completed = null, int maxFps = 0, IEasingFunction? easing = null)
    {
        var element = (DependencyObject)target;
        double start = from ?? (double)element.GetValue(property);

        // Release any running animation and set the final value first; the start value above
        // is read before, so a running move continues from where it is.
        target.BeginAnimation(property, null);
        // Once the animation below ends, this base value shows through, so the target stays after
        // the animation stops.
        element.SetValue(property, to);

        // A change smaller than 0.0001 counts as no move. In that case the callback runs
        // synchronously, before Animate returns.
        if (!Enabled || milliseconds <= 0 || Math.Abs(start - to) < 0.0001)
        {
            completed?.Invoke();
            return;
        }

        // Stop removes the animation when it ends instead of holding its last value, so a later
        // Set or SetValue is not overridden.
        DoubleAnimation animation = new(start, to, TimeSpan.FromMilliseconds(milliseconds))
        {
            EasingFunction = easing ?? Ease,
            FillBehavior = FillBehavior.Stop,
        };
        // maxFps of 0 means no cap. Example: FrameRate 60 with maxFps 30 gives 30.
        int rate = AppActivity.FrameRate;
        if (maxFps > 0) rate = Math.Min(rate, maxFps);
        Timeline.SetDesiredFrameRate(animation, rate);
        if (completed != null) animation.Completed += (_, _) => completed();
        target.BeginAnimation(property, animation);
    }

    /// <summary>Sets a property with no animation, releasing any one still running on it.</summary>
    public static void Set(IAnimatable target, DependencyProperty property, double value)
    {
        // A running animation would override the local value, so it is released first.
        target.BeginAnimation(property, null);
        ((DependencyObject)target).SetValue(property, value);
    }
}
