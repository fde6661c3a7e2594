using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Melrizo.Services;
using Melrizo.ViewModels;

namespace Melrizo.Views;

public partial class LumenHomeView : UserControl
{
    // Tile spacing, the focused tile's growth and the halo's padding.
    const double Gap = 18, Grow = 1.06, HaloPad = 6;

    // Settle: decelerates into rest (menu navigation). Soft: a mid-motion
    // retarget (the focus halo), which must never jump.
    static readonly IEasingFunction Settle = Frozen(new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 6 });
    static readonly IEasingFunction Soft = Frozen(new CubicEase { EasingMode = EasingMode.EaseOut });

    readonly RowSlide _slide;
    HomeViewModel _vm;
    Button _current;
    GameViewModel _shownGame;   // the backdrop being shown, for change detection
    bool _haloPlaced;

    public LumenHomeView()
    {
        InitializeComponent();
        _slide = new RowSlide(RowHost);
        _slide.PanWith(RowScroll);

        // The wheel scrolls the row, clamped to the row's extent.
        RowScroll.PreviewMouseWheel += (_, e) =>
        {
            // Handling the wheel stops the ScrollViewer's own scrolling from competing with the
            // slide.
            e.Handled = true;
            // The right-hand spacer can go no further than half the viewport into view, so the
            // last tile can reach the middle.
            var max = Math.Max(0, RowHost.ActualWidth - EndSpacer.ActualWidth - RowScroll.ActualWidth / 2);
            _slide.To(Math.Clamp(_slide.Offset - e.Delta, 0, max), 260, Soft);
        };
        HomeRow.BlockBringIntoView(RowHost);

        AddHandler(GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnGotFocus));
        AddHandler(PreviewGotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnPreviewGotFocus));
        AddHandler(PreviewLostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnPreviewLostFocus));

        SizeChanged += (_, _) => ApplyLayout();
        DataContextChanged += (_, _) => Attach(DataContext as HomeViewModel);
        Loaded += (_, _) =>
        {
            Attach(DataContext as HomeViewModel);
            UiSizing.Changed += ApplyLayout;
            ApplyLayout();
            Entrance();
        };
        Unloaded += (_, _) =>
        {
            UiSizing.Changed -= ApplyLayout;
            Attach(null);
            _current = null;   // the next activation is a fresh entrance
        };
        // The card is cached, so each return to the menu re-runs the entrance.
        IsVisibleChanged += (_, e) =>
        {
            // Before the first load, the Loaded handler runs the entrance instead.
            if (e.NewValue is true && IsLoaded)
                Entrance();
        };
    }

    void Attach(HomeViewModel vm)
    {
        // Loaded and DataContextChanged can both pass the same model, and this check prevents
        // subscribing twice.
        if (ReferenceEquals(_vm, vm))
            return;

        if (_vm != null)
        {
            _vm.FeaturedChanged -= OnFeaturedChanged;
            _vm.ListsChanged -= OnListsChanged;
        }

        _vm = vm;
        if (_vm != null)
        {
            _vm.FeaturedChanged += OnFeaturedChanged;
            _vm.ListsChanged += OnListsChanged;
            // Presentation resets with no transition: no replay when a
            // settings trip or the game returns the card that was showing.
            _shownGame = _vm.Featured;
        }
    }

    static bool IsTile(Button button) => button.Tag is "LuTile";

    // Focus owns the frame. Entering a tile makes it current; entering
    // anywhere else dims the halo and keeps the remembered tile.
    void OnGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.NewFocus is Button tile && IsTile(tile))
        {
            SetCurrent(tile, animate: true);
            Motion.Animate(Halo, OpacityProperty, 1, 180);
        }
        else if (_current != null)
        {
            // The halo dims only when a tile has been current. Otherwise it stays hidden.
            Motion.Animate(Halo, OpacityProperty, 0.35, 220);
        }
    }

    void OnPreviewGotFocus(object sender, KeyboardFocusChangedEventArgs e) =>
        HomeRow.ReturnToCurrent(e, _current, IsTile, old => old == PlayButton || old == DetailsButton);

    // Keyboard travel from a tile to DETAILS or into the header bar is
    // redirected to the play button.
    void OnPreviewLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // This applies only when leaving a tile, and only while the view and the play button are
        // showing.
        if (e.OldFocus is not Button tile || !IsTile(tile) || !PlayButton.IsVisible || !IsVisible)
            return;

        // Pointer and touch moves go where they point.
        if (e.NewFocus is not FrameworkElement next || next.IsMouseOver || next.AreAnyTouchesOver)
            return;
        // Only DETAILS and the header bar are redirected.
        if (next != DetailsButton && !IsInHeader(next))
            return;

        e.Handled = true;
        // Handling the event cancels the pending move. Focus is moved afterwards, outside this
        // focus change.
        Dispatcher.BeginInvoke(() => PlayButton.Focus());
    }

    // Walks the visual tree, falling back to the logical tree for elements
    // that are not visuals.
    static bool IsInHeader(DependencyObject element)
    {
        for (var walk = element; walk != null; walk = walk is Visual ? VisualTreeHelper.GetParent(walk) : LogicalTreeHelper.GetParent(walk))
            if (walk is FrameworkElement { Name: "HeaderBar" })
                return true;
        return false;
    }

    // ---- options row ---------------------------------------------------

    // The tiles in the tiles panel, in display order.
    List<Button> TileButtons()
    {
        var list = new List<Button>();
        Collect(TilesPanel, list);
        return list;
    }

    static void Collect(DependencyObject parent, List<Button> into)
    {
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(parent); i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            // The search does not descend into a tile, so buttons nested inside a tile are never
            // collected.
            if (child is Button tile && IsTile(tile))
                into.Add(tile);
            else
                Collect(child, into);
        }
    }

    // Each tile carries its own unfrozen scale transform to animate.
    static ScaleTransform ScaleOf(Button tile)
    {
        // A frozen transform cannot be animated, so it is replaced with a fresh one.
        if (tile.RenderTransform is ScaleTransform existing && !existing.IsFrozen)
            return existing;
        var transform = new ScaleTransform(1, 1);
        tile.RenderTransform = transform;
        return transform;
    }

    // Snaps land instantly; tracks retarget with an ease, which is what
    // makes Left/Right scrubbing glide one tile at a time.
    void SetCurrent(Button tile, bool animate)
    {
        // When the same tile is focused again, only the halo and scroll are re-placed. The scale
        // is already at Grow.
        if (_current == tile)
        {
            Place(animate: false);
            return;
        }

        int ms = animate ? 300 : 0;

        if (_current != null)
        {
            // Shrinking uses Soft and growing uses Settle.
            var previous = ScaleOf(_current);
            Motion.Animate(previous, ScaleTransform.ScaleXProperty, 1, ms, easing: Soft);
            Motion.Animate(previous, ScaleTransform.ScaleYProperty, 1, ms, easing: Soft);
        }

        _current = tile;

        var current = ScaleOf(tile);
        Motion.Animate(current, ScaleTransform.ScaleXProperty, Grow, ms, easing: Settle);
        Motion.Animate(current, ScaleTransform.ScaleYProperty, Grow, ms, easing: Settle);
        Place(animate);
    }

    void Place(bool animate)
    {
        if (_current == null)
            return;

        int index = TileButtons().IndexOf(_current);
        if (index < 0)
            return;

        double w = HomeRow.Res("LuTileW", 220);
        var (left, top) = TileOrigin(_current, index, w);

        // The first placement must be exact and instant: animating it would
        // show the seam the halo exists to hide.
        int ms = animate && _haloPlaced ? 340 : 0;
        Motion.Animate(HaloShift, TranslateTransform.XProperty, left - HaloPad, ms, easing: Settle);
        Motion.Animate(HaloShift, TranslateTransform.YProperty, top - HaloPad, 0);
        Motion.Animate(HaloScale, ScaleTransform.ScaleXProperty, Grow, ms, easing: Settle);
        Motion.Animate(HaloScale, ScaleTransform.ScaleYProperty, Grow, ms, easing: Settle);
        _haloPlaced = true;

        ScrollTo(left, animate);
    }

    // Where the tile sits in the options panel.
    (double X, double Y) TileOrigin(Button tile, int index, double w)
    {
        if (tile.IsLoaded && tile.ActualWidth > 0)
        {
            try
            {
                // TranslatePoint throws InvalidOperationException when the tile and the panel no
                // longer share a visual root.
                var p = tile.TranslatePoint(new Point(tile.ActualWidth / 2, tile.ActualHeight / 2), TilesPanel);
                return (p.X - w / 2, p.Y - HomeRow.Res("LuTileH", 330) / 2);
            }
            catch (InvalidOperationException)
            {
                // Detached between the IsLoaded check and the layout query.
            }
        }

        // The fallback assumes uniform tiles spaced by Gap, which matches the two 9-px tile
        // margins. For example, index 3 at width 220 gives 714.
        return (index * (w + Gap), 0);   // not laid out yet
    }

    void ScrollTo(double tileLeft, bool animate)
    {
        double w = HomeRow.Res("LuTileW", 220);

        // Where the scroller sits within the view.
        double sourceX;
        try
        {
            sourceX = RowScroll.TransformToAncestor(this).Transform(new Point(0, 0)).X;
        }
        catch (InvalidOperationException)
        {
            sourceX = 0;
        }

        double center = ActualWidth / 2 - sourceX;
        // TileOrigin returns the tile's left edge, so half a tile width is added back to centre
        // the tile under the view's midpoint. The offset is whole pixels and never negative.
        double target = Math.Max(0, Math.Round(RowHost.Margin.Left + tileLeft + w / 2 - center));
        // Sub-pixel moves are skipped so an animation already in flight is not restarted for no
        // visible change.
        if (Math.Abs(target - _slide.Offset) < 0.5)
            return;

        _slide.To(target, animate ? 460 : 0, Settle);
    }

    // ---- content change ------------------------------------------------

    // A new featured game refits the hero and, when visible, replays a
    // light reveal of its text.
    void OnFeaturedChanged(object sender, EventArgs e)
    {
        var game = _vm?.Featured;
        if (ReferenceEquals(game, _shownGame))
            return;
        _shownGame = game;

        // The new title must be set before its logo sizes, or the logo reads
        // the previous title's line count.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, FitHero);

        if (IsVisible)
        {
            // The replay uses shorter shifts and starts at 0.15 opacity, so it reads lighter than
            // the entrance.
            Reveal(HeroTitleHost, TitleShift, 0, 26, 0.15);
            Reveal(KickerText, KickerShift, 50, 22, 0.15);
            Reveal(MetaLine, MetaShift, 95, 18, 0.15);
        }
    }

    // The options row changed. If the current tile no longer exists, drop
    // the frame entirely: the next focus arrival sets it and reveals fresh
    // rather than pointing at nothing.
    void OnListsChanged(object sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // An unloaded tile means its container has left the row.
            if (_current != null && !_current.IsLoaded)
            {
                _current = null;
                Motion.Animate(Halo, OpacityProperty, 0, 0);
            }
            Place(animate: false);
        });
    }

    // ---- entrance ------------------------------------------------------

    void Entrance()
    {
        // With motion off the entrance is skipped entirely, and everything stays at its resting
        // values.
        if (!Motion.Enabled)
            return;

        Reveal(HeroTitleHost, TitleShift, 0, 48);
        Reveal(KickerText, KickerShift, 70, 40);
        Reveal(MetaLine, MetaShift, 120, 34);
        Reveal(ButtonsRow, ButtonsShift, 170, 30);
        Run(LibrarySection, OpacityProperty, 0, 1, delay: 90, ms: 520, Soft);
        Run(LibraryShift, TranslateTransform.YProperty, 46, 0, delay: 90, ms: 620, Settle);
    }

    static void Reveal(UIElement element, TranslateTransform shift, int delay, double fromX, double fromOpacity = 0)
    {
        Run(element, OpacityProperty, fromOpacity, 1, delay, 420, Soft);
        Run(shift, TranslateTransform.XProperty, fromX, 0, delay, 520, Settle);
    }

    // Direct animations hold their start value through any delay, where a
    // storyboard in the view's own scope would snap to the end value first.
    static void Run(IAnimatable target, DependencyProperty property, double from, double to, int delay, int ms, IEasingFunction ease)
    {
        // Clear any running animation, then make the end value the base value, so the property
        // rests at `to` when the timeline stops and snaps straight there when motion is off or ms
        // is zero.
        var element = (DependencyObject)target;
        target.BeginAnimation(property, null);
        element.SetValue(property, to);
        if (!Motion.Enabled || ms <= 0)
            return;

        // With FillBehavior.Stop the animation layer is dropped when it ends, and the base value
        // set above is what remains.
        var animation = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop, Duration = TimeSpan.FromMilliseconds(delay + ms) };
        // The discrete frames hold `from` through the delay. For example, delay 70 and ms 420
        // holds until 70 ms, then eases to `to` at 490 ms.
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        if (delay > 0)
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay))));
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay + ms)), ease));

        Timeline.SetDesiredFrameRate(animation, AppActivity.FrameRate);
        target.BeginAnimation(property, animation);
    }

    // ---- hero sizing ---------------------------------------------------

    // The title holds to two lines, as large as the room allows, and a logo
    // is measured against the SAME room.
    // The room is the top row's height less the hero's bottom margin, the
    // text and buttons beneath the title, and a gap.
    double TitleRoom()
    {
        double above = Root.RowDefinitions[0].ActualHeight;
        // Before layout the row has no height, so a default room is used.
        if (above < 1)
            return 150;

        double below = OuterHeight(KickerText) + OuterHeight(MetaLine) + OuterHeight(ButtonsRow);
        if (below < 1)
            below = 160;
        // For example, 400 − 36 − 120 − 18 = 226, which is clamped to 170. The room always stays
        // within 44 to 170.
        return Math.Clamp(above - HeroPanel.Margin.Bottom - below - Gap, 44, 170);
    }

    // The height a visible element takes up, margins included; collapsed or
    // hidden elements take none.
    internal static double OuterHeight(FrameworkElement element)
    {
        if (element.Visibility != Visibility.Visible)
            return 0;
        return element.ActualHeight + element.Margin.Top + element.Margin.Bottom;
    }

    void FitHero()
    {
        HeroLogo.MaxHeight = TitleRoom();
        FitTitle();
    }

    void FitTitle()
    {
        string title = _vm?.Featured?.Title ?? "";
        double wrap = HeroTitle.MaxWidth;
        double dpi;
        // GetDpi can throw before the view is connected, so 1 is used then.
        try { dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip; }
        catch (InvalidOperationException) { dpi = 1; }
        var face = new Typeface(HeroTitle.FontFamily, HeroTitle.FontStyle, FontWeights.Bold, HeroTitle.FontStretch);

        double height = TitleRoom();

        // FormattedText is real glyph measurement: the full string is wrapped
        // at the title's width and its line count read back, stepping the size
        // down until it fits two lines within the room.
        double size = 58;
        // The size never goes below 26. If nothing fits, the loop exits at 26 anyway.
        while (size > 26)
        {
            var text = new FormattedText(title, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, size, Brushes.White, dpi) { MaxTextWidth = wrap };
            // The line count is estimated from the wrapped height. For example, a height of 154 at
            // size 58 gives 154 / 77.14, which rounds to 2 lines.
            double lines = Math.Max(1, Math.Round(text.Height / (size * 1.33)));
            // A fit needs at most two lines and lines × size × 1.12 within the room. For example,
            // 2 × 58 × 1.12 = 129.9 fits a room of 150.
            if (lines <= 2 && lines * size * 1.12 <= height)
                break;
            size -= 2;
        }

        HeroTitle.FontSize = size;
        HeroTitle.LineHeight = Math.Round(size * 1.12);

        // The height allows at least one line and at most two, capped by the room. For example,
        // size 58 and room 150 give max(67, min(132, 150)) = 132.
        HeroTitle.MaxHeight = Math.Max(Math.Ceiling(size * 1.12) + 2, Math.Min(Math.Ceiling(size * 1.12 * 2) + 2, height));
    }

    // Tile metrics, derived from the view's size: the tile height scales
    // with the view height and the cover setting, capped so that five tile
    // widths fit across the view.
    void ApplyLayout()
    {
        double w = ActualWidth;
        if (w < 200)
            return;

        // Clamped to floor, not round: the tile height is the two-line title
        // ceiling and the card's vertical centering, and rounding it up hands
        // the surplus back as a centering gap between the tiles' captions and
        // their row's slider - level with its top-aligned hero.
        double h = Math.Floor(Math.Clamp(ActualHeight * 0.36 * UiSizing.Covers, 150, 520));
        // The height is capped so the tile width (h / 1.5) is at most a fifth of the view. For
        // example, a width of 1600 caps h at 480, which makes tiles 320 wide.
        h = Math.Min(h, Math.Floor(w * 0.2 * 1.5));

        double tileW = Math.Round(h / 1.5);
        HomeRow.SetRes("LuTileW", tileW);
        HomeRow.SetRes("LuTileH", h);
        Halo.Width = tileW + HaloPad * 2;
        Halo.Height = h + HaloPad * 2;

        // For example, a width of 1600 gives 54.4, which rounds to 54. The margin stays within 28
        // to 72.
        double left = Math.Round(Math.Clamp(w * 0.034, 28, 72));
        HeroPanel.Margin = new Thickness(left + 12, 0, 0, Math.Round(Math.Clamp(ActualHeight * 0.045, 16, 44)));
        LibrarySection.Margin = new Thickness(left, 0, 0, 6);
        // The spacer lets the last tile scroll to the centre. For example, a width of 1600 and
        // tiles 320 wide give 800 − 160 − 18 = 622.
        EndSpacer.Width = Math.Max(0, Math.Round(w / 2 - tileW / 2 - Gap));

        LibraryHeader.Margin = new Thickness(2, 0, left, 4);

        // These are queued at Loaded priority so they read the new tile sizes after layout has
        // run.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => Place(animate: false));
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, FitHero);
    }

    static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
