/*
 * A WPF user control whose dependency properties drive its named parts: IconSize derives the
 * read-only ButtonSize and ButtonRadius, Stacked switches the Root panel's orientation, and the
 * Show flags collapse or reveal the clock, the settings host and the power button. UpdateRowMargin
 * and UpdatePower are shared recalculations that several property callbacks call, so a change to
 * any of their inputs reapplies the derived layout and visibility.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Melrizo.Controls;

public partial class StatusCluster : UserControl
{
    // APPEARANCE
    public double IconSize
    {
        get => (double)GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    /// <summary>
    /// The button is the icon size plus 16, rounded, with a radius of half that, so it draws as a
    /// circle; IconSize 20 gives ButtonSize 36 and CornerRadius 18. The callback runs only when the
    /// value changes, and the read-only defaults of 32 and 16 match what the default IconSize of 16
    /// would give.
    /// </summary>
    public static readonly DependencyProperty IconSizeProperty =
        DependencyProperty.Register(nameof(IconSize), typeof(double), typeof(StatusCluster),
            new PropertyMetadata(16.0, (d, e) =>
            {
                if (d is not StatusCluster status) return;
                var size = Math.Round(((double)e.NewValue) + 16.0);
                status.ButtonSize = size;
                status.ButtonRadius = new CornerRadius(size / 2.0);
                status.UpdateRowMargin();
            }));

    /// <summary>
    /// The keys stay private so only this class can set these values, while the public
    /// DependencyProperty fields below let XAML read and bind to them.
    /// </summary>
    private static readonly DependencyPropertyKey ButtonSizeKey =
        DependencyProperty.RegisterReadOnly(nameof(ButtonSize), typeof(double), typeof(StatusCluster),
            new PropertyMetadata(32.0));

    private static readonly DependencyPropertyKey ButtonRadiusKey =
        DependencyProperty.RegisterReadOnly(nameof(ButtonRadius), typeof(CornerRadius), typeof(StatusCluster),
            new PropertyMetadata(new CornerRadius(16.0)));

    public static readonly DependencyProperty ButtonSizeProperty = ButtonSizeKey.DependencyProperty;
    public static readonly DependencyProperty ButtonRadiusProperty = ButtonRadiusKey.DependencyProperty;

    public double ButtonSize { get => (double)GetValue(ButtonSizeProperty); private set => SetValue(ButtonSizeKey, value); }
    public CornerRadius ButtonRadius { get => (CornerRadius)GetValue(ButtonRadiusProperty); private set => SetValue(ButtonRadiusKey, value); }

    public static readonly DependencyProperty TextSizeProperty =
        DependencyProperty.Register(nameof(TextSize), typeof(double), typeof(StatusCluster),
            new PropertyMetadata(15.0));

    /// <summary>
    /// Switching Stacked flips Root between vertical and horizontal, then reapplies the button row
    /// margin, which depends on the orientation.
    /// </summary>
    public static readonly DependencyProperty StackedProperty =
        DependencyProperty.Register(nameof(Stacked), typeof(bool), typeof(StatusCluster),
            new PropertyMetadata(false, (d, e) =>
            {
                if (d is not StatusCluster status) return;
                var stacked = (bool)e.NewValue;
                status.Root.Orientation = stacked ? Orientation.Vertical : Orientation.Horizontal;
                status.UpdateRowMargin();
            }));

    public double TextSize { get => (double)GetValue(TextSizeProperty); set => SetValue(TextSizeProperty, value); }

    private void UpdateRowMargin()
    {
        // The null check lets property callbacks call this at any time, including before the named
        // XAML parts have been connected.
        if (ButtonRow is null) return;
        // When stacked, the row moves left by half the padding between button and icon, and down
        // by 6. With IconSize 20 and ButtonSize 36, the left margin is -(36 - 20) / 2 = -8. The
        // horizontal layout has no margin.
        ButtonRow.Margin = Stacked
            ? new(-(ButtonSize - IconSize) / 2.0, 6.0, 0, 0)
            : new(0);
    }

    public bool Stacked { get => (bool)GetValue(StackedProperty); set => SetValue(StackedProperty, value); }

    public StatusCluster()
    {
        InitializeComponent();
    }

    // VISIBILITY
    public bool ShowSettings
    {
        get => (bool)GetValue(ShowSettingsProperty);
        set => SetValue(ShowSettingsProperty, value);
    }

    public bool ShowClock
    {
        get => (bool)GetValue(ShowClockProperty);
        set => SetValue(ShowClockProperty, value);
    }

    /// <summary>
    /// Collapsed rather than Hidden, so a hidden clock also gives up its layout space.
    /// </summary>
    public static readonly DependencyProperty ShowClockProperty =
        DependencyProperty.Register(nameof(ShowClock), typeof(bool), typeof(StatusCluster),
            new PropertyMetadata(true, (d, e) =>
            {
                if (d is StatusCluster status)
                    status.ClockBlock.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
            }));

    /// <summary>
    /// Hiding settings also reevaluates the power button, because the power button's visibility
    /// depends on this flag too.
    /// </summary>
    public static readonly DependencyProperty ShowSettingsProperty =
        DependencyProperty.Register(nameof(ShowSettings), typeof(bool), typeof(StatusCluster),
            new PropertyMetadata(true, (d, e) =>
            {
                if (d is not StatusCluster status) return;
                status.SettingsHost.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
                status.UpdatePower();
            }));

    /// <summary>
    /// The power button stays visible when settings are shown or when ShowPowerAlways is set. The
    /// callbacks for both flags call this, so a change to either one updates the button.
    /// </summary>
    private void UpdatePower()
        => PowerButton.Visibility = ShowSettings || ShowPowerAlways
            ? Visibility.Visible : Visibility.Collapsed;

    public bool ShowPowerAlways
    {
        get => (bool)GetValue(ShowPowerAlwaysProperty);
        set => SetValue(ShowPowerAlwaysProperty, value);
    }

    public static readonly DependencyProperty ShowPowerAlwaysProperty =
        DependencyProperty.Register(nameof(ShowPowerAlways), typeof(bool), typeof(StatusCluster),
            new PropertyMetadata(false, (d, _) =>
            {
                (d as StatusCluster)?.UpdatePower();
            }));
}
