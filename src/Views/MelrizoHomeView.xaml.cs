/*
 * Runs a home screen that sizes its cards from the viewport, scrolls rows and the whole page to
 * keep the keyboard-focused element in view, enlarges focused cards, and advances the featured
 * game on a timer. Attach moves the view-model event subscriptions from one view model to another,
 * and Loaded and Unloaded start and stop the timer and the UiSizing subscription. Page scrolling
 * is a translation of PageShift tracked in _pageOffset, not a ScrollViewer. Focus and the mouse
 * wheel both move the page through SetPageOffset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Melrizo.Services;
using Melrizo.ViewModels;

namespace Melrizo.Views;

public partial class MelrizoHomeView : UserControl
{
    /// <summary>
    /// Each row panel's horizontal slide state, keyed by the panel; KeepInRow and ApplyLayout read
    /// and move these offsets.
    /// </summary>
    readonly Dictionary<Panel, RowSlide> _slides = new();
    readonly System.Windows.Threading.DispatcherTimer _rotate = new()
    {
        Interval = TimeSpan.FromSeconds(30),
    };
    /// <summary>
    /// Minimum gap in pixels kept between a focused element and either edge of its row's clip.
    /// </summary>
    private const double RowPad = 24;

    private static readonly IEasingFunction Glide = new CubicEase { EasingMode = EasingMode.EaseOut };

    private HomeViewModel? _vm;
    private double _pageOffset;
    private Button? _lifted;

    public MelrizoHomeView()
    {
        InitializeComponent();
        _slides[RecentPanel] = new RowSlide(RecentPanel);
        _slides[InstalledPanel] = new RowSlide(InstalledPanel);
        _slides[CategoryPanel] = new RowSlide(CategoryPanel);
        _slides[RecentPanel].PanWith(RecentClip);
        _slides[InstalledPanel].PanWith(InstalledClip);
        _slides[CategoryPanel].PanWith(CategoryClip);

        HomeRow.BlockBringIntoView(PageContent);
        foreach (Panel row in _slides.Keys)
        {
            HomeRow.BlockBringIntoView(row);
        }

        AddHandler(GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnGotFocus));
        AddHandler(LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnLostFocus));
        Viewport.PreviewMouseWheel += OnWheel;
        _rotate.Tick += (_, _) => Rotate();
        Viewport.SizeChanged += (_, _) => ApplyLayout();

        // Both DataContextChanged and Loaded call Attach; its reference check keeps handlers from
        // being added twice.
        DataContextChanged += (_, _) => Attach(DataContext as HomeViewModel);
        Loaded += (_, _) =>
        {
            Attach(DataContext as HomeViewModel);
            UiSizing.Changed += ApplyLayout;
            ApplyLayout();
            Enter();
            _rotate.Start();
        };
        Unloaded += (_, _) =>
        {
            _rotate.Stop();
            UiSizing.Changed -= ApplyLayout;
            // Drops the view-model subscriptions so an unloaded view keeps no handlers on it.
            Attach(null);
        };

        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true && IsLoaded)
            {
                Enter();
                RestartRotation();
            }
            else
            {
                // Also stops the timer when the view becomes visible before it has loaded.
                _rotate.Stop();
            }
        };
    }

    private void Attach(HomeViewModel? vm)
    {
        // Re-attaching the same instance would add a second set of handlers, so it returns early.
        if (ReferenceEquals(_vm, vm))
            return;

        if (_vm is not null)
        {
            _vm.FeaturedChanged -= OnFeaturedChanged;
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.FocusRequested -= OnFocusRequested;
        }

        _vm = vm;

        if (_vm is not null)
        {
            _vm.FeaturedChanged += OnFeaturedChanged;
            _vm.PropertyChanged += OnVmPropertyChanged;
            _vm.FocusRequested += OnFocusRequested;
        }
    }

    private void ApplyLayout()
    {
        double w = Viewport.ActualWidth, h = Viewport.ActualHeight;
        // Below 200 pixels in either dimension nothing is resized, and any earlier sizes stay.
        if (w < 200 || h < 200)
            return;

        PageContent.Width = w;
        // The card width follows the width, then is capped by the height. Example with Covers 1 on
        // 1600x900: floor(clamp(200, 100, 230)) = 200, min(200, max(100, floor(243))) = 200, so
        // the card is 200 by 300.
        double card = Math.Floor(Math.Clamp(w * .125 * UiSizing.Covers, 100, 230));
        card = Math.Min(card, Math.Max(100, Math.Floor(h * .27 * UiSizing.Covers)));
        HomeRow.SetRes("PdCardW", card);
        HomeRow.SetRes("PdCardH", Math.Round(card * 1.5));
        HomeRow.SetRes("PdWideW", Math.Floor(Math.Clamp(w * .19, 170, 330)));
        HomeRow.SetRes("PdWideH", Math.Round(Math.Clamp(h * .095, 60, 104)));
        HomeRow.SetRes("PdHeroHeight", Math.Round(Math.Clamp(h * .54, 300, 640)));
        // Example on 1600x900: min(clamp(208, 120, 280), max(120, 270)) = 208, so the thumbnail is
        // 208 by round(117) = 117.
        double thumb = Math.Floor(Math.Min(Math.Clamp(w * .13, 120, 280), Math.Max(120, h * .30)));
        HomeRow.SetRes("PdThumbW", thumb);
        HomeRow.SetRes("PdThumbH", Math.Round(thumb * 9 / 16));

        foreach ((Panel row, RowSlide slide) in _slides)
            slide.To(Math.Min(slide.Offset, MaxOffset(row)));
        SetPageOffset(Math.Min(_pageOffset, MaxPageOffset()), animate: false);
    }

    private void Enter()
    {
        // When Motion.Enabled is false the sections keep their current state.
        if (!Motion.Enabled)
            return;
        int delay = 0;
        foreach (FrameworkElement section in new FrameworkElement[] { HeroText, MediaStrip, RecentSection, InstalledSection, CategorySection })
        {
            RiseIn(section, delay);
            // Sections start 60 ms apart: 0, 60, 120, 180 and 240 ms.
            delay += 60;
        }
    }

    private static async void RiseIn(FrameworkElement element, int delayMs)
    {
        // An existing TranslateTransform is reused; any other render transform is replaced.
        TranslateTransform shift = element.RenderTransform as TranslateTransform ?? new TranslateTransform();
        element.RenderTransform = shift;
        // The start state is set before the delay, so each section stays hidden while it waits.
        Motion.Set(element, UIElement.OpacityProperty, 0.0);
        Motion.Set(shift, TranslateTransform.YProperty, 22.0);
        if (delayMs > 0)
            await Task.Delay(delayMs);
        Motion.Animate(element, UIElement.OpacityProperty, 1, 320, easing: Glide);
        Motion.Animate(shift, TranslateTransform.YProperty, 0, 380, easing: Glide);
    }

    private void OnFeaturedChanged(object? sender, EventArgs e)
    {
        Motion.Animate(HeroText, UIElement.OpacityProperty, 1,
            240, from: 0.25, easing: Glide);
        Motion.Animate(HeroTextShift, TranslateTransform.YProperty, 0,
            280, from: 10.0, easing: Glide);
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(HomeViewModel.Info))
            return;
        Motion.Animate(Description, UIElement.OpacityProperty, 1, 260, from: 0.0, easing: Glide);
        Motion.Animate(MediaStrip, UIElement.OpacityProperty, 1, 300, from: 0.0, easing: Glide);
    }

    private void OnFocusRequested(string where)
    {
        if (where != "collections")
            return;

        // ContextIdle priority lets the collection rows lay out first; if the category row has no
        // visible button, the installed row's first one gets focus.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
            () => (FirstButton(CategoryPanel) ?? FirstButton(InstalledPanel))?.Focus());
    }

    /// <summary>The first visible button inside a panel, or null.</summary>
    private static Button? FirstButton(DependencyObject parent)
    {
        // Depth-first search that checks each child before its descendants, so a hidden button's
        // inner buttons are still searched.
        int n = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < n; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is Button { IsVisible: true } button)
                return button;
            Button? deeper = FirstButton(child);
            if (deeper is not null)
                return deeper;
        }
        return null;
    }

    private void RestartRotation()
    {
        _rotate.Stop();
        // Restarting the timer gives a full 30 seconds after each focus change before the next
        // rotation.
        if (IsVisible) _rotate.Start();
    }

    // every 30 seconds advance featured
    private void Rotate()
    {
        // Rotation happens only while the page is scrolled to its top, the window is active and
        // input is not blocked.
        if (_vm is null || !IsVisible || _pageOffset > 1)
            return;
        if (Window.GetWindow(this) is not { IsActive: true } window
            || window.DataContext is not MainViewModel main
            || main.IsInputBlocked)
            return;
        // A focused card or tile holds the current featured game in place.
        if (Keyboard.FocusedElement is Button { Tag: "PdCard" or "PdTile" })
            return;

        GameViewModel? next = _vm.NextFeatured();
        if (next is not null)
            main.SetSelectedGame(next);
    }

    private void OnGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus changes come from the whole subtree, since the handlers were added with
        // AddHandler.
        RestartRotation();
        if (e.NewFocus is not FrameworkElement focused)
            return;

        if (focused is Button { Tag: "PdCard" or "PdTile" } card)
            Lift(card, lifted: true);

        // The row is scrolled first, then the page, so each axis is adjusted on its own.
        if (_slides.Keys.FirstOrDefault(p => p.IsAncestorOf(focused)) is { } row)
            KeepInRow(row, focused);
        KeepOnPage(focused);
    }

    private void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.OldFocus is Button { Tag: "PdCard" or "PdTile" } card)
            Lift(card, lifted: false);
    }

    private void Lift(Button card, bool lifted)
    {
        (ScaleTransform scale, TranslateTransform move) = TransformsOf(card);
        if (lifted)
            _lifted = card;
        else if (ReferenceEquals(_lifted, card))
            _lifted = null;

        double target = lifted ? Motion.Profile.FocusScale : 1.0;
        // The focused card scales to the profile's FocusScale and rises 4 pixels; losing focus
        // returns it to scale 1 and offset 0.
        int ms = Motion.Profile.FocusMs + 40;
        Motion.Animate(scale, ScaleTransform.ScaleXProperty, target, ms, easing: Glide);
        Motion.Animate(scale, ScaleTransform.ScaleYProperty, target, ms, easing: Glide);
        Motion.Animate(move, TranslateTransform.YProperty, lifted ? -4.0 : 0.0, ms, easing: Glide);
    }

    // find or add the transforms
    private static (ScaleTransform Scale, TranslateTransform Move) TransformsOf(UIElement element)
    {
        // The group is reused only if it is exactly a ScaleTransform followed by a
        // TranslateTransform; otherwise a new pair replaces whatever transform was there.
        if (element.RenderTransform is TransformGroup { Children.Count: 2 } group
            && group.Children[0] is ScaleTransform scale
            && group.Children[1] is TranslateTransform move)
            return (scale, move);

        var fresh = new ScaleTransform(1, 1);
        var shift = new TranslateTransform();
        var combined = new TransformGroup();
        combined.Children.Add(fresh);
        combined.Children.Add(shift);
        // Centering the origin makes the scale grow from the card's middle.
        element.RenderTransformOrigin = new Point(.5, .5);
        element.RenderTransform = combined;
        return (fresh, shift);
    }

    private static double MaxOffset(Panel row) =>
        row.Parent is not ScrollViewer clip
            ? 0
            : Math.Max(0, row.ActualWidth + row.Margin.Left + row.Margin.Right - clip.ViewportWidth);

    // scroll the row
    private void KeepInRow(Panel row, FrameworkElement focused)
    {
        if (row.Parent is not ScrollViewer clip)
            return;
        double left;
        try
        {
            // TransformToAncestor throws InvalidOperationException when the element is not a
            // descendant of the row, and the row is then left as it is.
            left = focused.TransformToAncestor(row).Transform(new Point(0, 0)).X + row.Margin.Left;
        }
        catch (InvalidOperationException)
        {
            return;
        }

        RowSlide slide = _slides[row];
        double view = clip.ViewportWidth;
        double target = slide.Offset;
        // Example: clip 800 wide, offset 0, element at 900 and 200 wide: 1100 exceeds 776, so the
        // target is 900 + 200 - 800 + 24 = 324, then clamped to MaxOffset.
        if (left - target < RowPad)
            target = left - RowPad;
        else if (left + focused.ActualWidth - target > view - RowPad)
            target = left + focused.ActualWidth - view + RowPad;
        target = Math.Clamp(target, 0, MaxOffset(row));
        // Moves of half a pixel or less are skipped.
        if (Math.Abs(target - slide.Offset) > .5)
            slide.To(target, Motion.Profile.FocusMs + 140, Glide);
    }

    // whole page
    private double MaxPageOffset() =>
        Math.Max(0, PageContent.ActualHeight - Viewport.ActualHeight);

    private void KeepOnPage(FrameworkElement focused)
    {
        if (Hero.IsAncestorOf(focused))
        {
            // Focus in the hero always returns the page to the top.
            SetPageOffset(0, animate: true);
            return;
        }
        if (new[] { RecentSection, InstalledSection, CategorySection }
                .FirstOrDefault(s => s.IsAncestorOf(focused)) is not { } section)
            return;

        double top;
        try
        {
            top = section.TransformToAncestor(PageContent).Transform(new Point(0, 0)).Y;
        }
        catch (InvalidOperationException)
        {
            return;
        }

        double bottom = top + section.ActualHeight;
        // The smallest offset that shows the section's bottom with 16 pixels to spare.
        double needed = Math.Max(0, bottom - Viewport.ActualHeight + 16);
        var stops = new List<double> { 0 };
        foreach (StackPanel s in new[] { RecentSection, InstalledSection, CategorySection })
            if (s.IsVisible)
                try { stops.Add(Math.Max(0, s.TransformToAncestor(PageContent).Transform(new Point(0, 0)).Y - 14)); }
                catch (InvalidOperationException) { }
        // The lowest section stop (a visible section's top less 14) that still shows the bottom
        // without passing this section's top. Example: viewport 900, section at 1000 and 300 tall:
        // needed is 416; with stops 0, 586 and 986 it picks 586. With no such stop it uses top -
        // 14.
        double target = stops.Where(stop => stop >= needed - .5 && stop <= top)
            .DefaultIfEmpty(Math.Max(0, top - 14))
            .Min();
        SetPageOffset(Math.Clamp(target, 0, MaxPageOffset()), animate: true);
    }

    private void SetPageOffset(double offset, bool animate)
    {
        // A near-equal offset is skipped only when animating; a non-animated call always reapplies
        // the translation, with a duration of 0.
        if (Math.Abs(offset - _pageOffset) < .5 && animate)
            return;
        _pageOffset = offset;
        Motion.Animate(PageShift, TranslateTransform.YProperty, -offset,
            animate ? Motion.Profile.FocusMs + 180 : 0, easing: Glide);
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // Example: one wheel notch of Delta 120 moves the page up by 72 pixels, clamped to the
        // page range; the event is marked handled.
        SetPageOffset(Math.Clamp(_pageOffset - e.Delta * .6, 0, MaxPageOffset()), animate: true);
        e.Handled = true;
    }
}
