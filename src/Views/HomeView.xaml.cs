using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Melrizo.ViewModels;
using Melrizo.Services;

namespace Melrizo.Views
{
    public sealed class HomeTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // A null result lets WPF fall back to its default template lookup.
            if (container is not FrameworkElement fe) return null;
            // Vault is tested first because it also claims the library's favourites page, which
            // the HomeViewModel-only check below would reject.
            if (UiThemes.Current == "Vault" && (item is HomeViewModel or LibraryViewModel { IsFavoritesPage : true }))
                return fe.TryFindResource("VaultTemplate") as DataTemplate;
            if (item is not HomeViewModel) return null;
            // Any unlisted theme name gets the Melrizo layout. A missing resource key yields null
            // rather than an exception.
            var key = UiThemes.Current switch {
                "Modern"    => "HomeStudioTemplate",
                "Waves"     => "HomePspTemplate",
                "Xbox Ally" => "HomeXboxTemplate",
                "Nebula"    => "HomePs5Template",
                "Hybrid"    => "HomeSwitchTemplate",
                "Lumen"     => "HomeLumenTemplate",
                _           => "HomeMelrizoTemplate",
            };
            return fe.TryFindResource(key) as DataTemplate;
        }
    }

    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            InitializeComponent();
            // Collapses a burst of item-list changes into one layout pass.
            _relayout = new DispatcherTimer(DispatcherPriority.Loaded) { Interval = TimeSpan.FromMilliseconds(1) };
            // Stopping first makes each burst produce exactly one ApplyLayout.
            _relayout.Tick += (_, _) => { _relayout.Stop(); ApplyLayout(); };
            // A tile gaining keyboard focus becomes the centered one.
            AddHandler(UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnGotFocus));
            // The preview handler can cancel a focus move before OnGotFocus ever sees it.
            AddHandler(UIElement.PreviewGotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnPreviewGotFocus));
            // Re-layout once the row host has its real size.
            RowHost.SizeChanged += (_, _) => ApplyLayout();
            // Tiles added or removed: re-layout after the containers are built.
            ((INotifyCollectionChanged)Tiles.Items).CollectionChanged += (_, _) => { if (!_relayout.IsEnabled) _relayout.Start(); };
            // Cover scale can change at runtime: re-measure while the view is loaded.
            Loaded += (_, _) => { UiSizing.Changed += ApplyLayout; ApplyLayout(); };
            // UiSizing.Changed is static and would keep calling an unloaded view, so it is
            // detached here. The current mark and the library header are reset instantly, so a
            // reload starts clean.
            Unloaded += (_, _) => { if (_current is Button lb) Controls.Ps5Tile.SetIsCurrent(lb, false); _current = null; _relayout.Stop(); UiSizing.Changed -= ApplyLayout; ShowLibraryInfo(false, false); };
        }

        private const double TileGap = 14;

        private Button _current;
        
        // Non-focused cards are drawn at SmallScale of the focused one.
        private const double SmallScale = 0.80;
        /// <summary>
        /// For example, a 290-high card is round(290 × 0.68) = 197 wide.
        /// </summary>
        private const double CardAspect = 0.68; // portrait width ratio; height = width / CardAspect
        private const double GlowRoom = 19;

        // Dots under the carousel: one per tile, at most 9.
        private const int MaxDots = 9;
        /// <summary>
        /// Placeholders used only until the first ApplyLayout with a real size.
        /// </summary>
        private double _selW = 200, _selH = 290; // laid-out focused card size, refreshed by ApplyLayout
        private int _currentIndex;

        /// <summary>
        /// Debounced rebuild of the carousel layout: collapses a flurry of item-list
        /// changes into one measuring pass.
        /// </summary>
        private readonly DispatcherTimer _relayout;

        /// <summary>
        /// Whether the library header currently replaces the game info.
        /// </summary>
        private bool _libraryInfoShown;

        /// <summary>
        /// Swaps the info area between the game info and the library header, fading the
        /// cards panel out while the library header shows.
        /// </summary>
        private void ShowLibraryInfo(bool library, bool animate)
        {
            // Repeated calls with the same state return early and do not restart the fade.
            if (_libraryInfoShown == library) return;
            _libraryInfoShown = library;
            // Hidden rather than Collapsed keeps the info area's size, so the layout does not jump
            // when swapping.
            GameInfo.Visibility = library ? Visibility.Hidden : Visibility.Visible;
            LibraryInfo.Visibility = library ? Visibility.Visible : Visibility.Hidden;
            // A duration of 0 applies the opacity immediately.
            Motion.Animate(CardsPanel, OpacityProperty, library ? 0d : 1d, animate ? 140 : 0);
        }

        /// <summary>
        /// The buttons of the info area below the row.
        /// </summary>
        private bool IsActionButton(object element)
            => element == PlayButton
            || element == FavButton
            || element == MoreButton
            || element == OpenLibraryButton;

        // ── Card navigation (keyboard/pad only) ──────────────────────────────────
        /// <summary>Carousel tiles are buttons tagged "CarouselTile".</summary>
        private static bool IsTile(object element)
            => element is Button { Tag: "CarouselTile" };

        /// <summary>
        /// Keeps keyboard moves onto the row one step at a time: coming from an action
        /// button, focus returns to the current tile; a jump of more than one tile is
        /// narrowed to the adjacent tile in that direction.
        /// </summary>
        private void OnPreviewGotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.NewFocus is not Button target || !IsTile(target)) return;

            // Coming from an action button: go back to the current tile.
            if (IsActionButton(e.OldFocus) && _current is Button cur) {
                // Let the move through when it targets the current tile, when the mouse is over
                // the target (a click), or when the current tile cannot take focus.
                if (target == cur || target.IsMouseOver || !cur.IsVisible || !cur.IsLoaded) return;
                e.Handled = true;
                // Handling the preview cancels this move. The refocus runs in a later dispatcher
                // pass, outside the focus change being cancelled.
                Dispatcher.BeginInvoke(new Action(() => cur.Focus()));
                return;
            }

            // Tile-to-tile: a jump past the neighbour lands on the adjacent tile in that direction.
            if (IsTile(e.OldFocus) && !target.IsMouseOver) {
                var tiles = TileButtons();
                int from = tiles.IndexOf((Button)e.OldFocus), to = tiles.IndexOf(target);
                // Tiles outside the list and moves to a neighbour pass unchanged.
                if (from < 0 || to < 0 || Math.Abs(to - from) <= 1) return;
                // Example: a move from index 2 to index 5 lands on index 3.
                var step = tiles[from + Math.Sign(to - from)];
                e.Handled = true;
                Dispatcher.BeginInvoke(new Action(() => step.Focus()));
            }
        }

        private void Row_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // One tile per wheel event; focusing it animates like an arrow press.
            e.Handled = true;
            var tiles = TileButtons();
            if (tiles.Count == 0) return;
            // Wheel up moves left. The clamp stops at either end with no wrap-around. Focusing the
            // tile centers it through OnGotFocus.
            int next = Math.Clamp(_currentIndex + (e.Delta > 0 ? -1 : 1), 0, tiles.Count - 1);
            tiles[next].Focus();
        }

        /// <summary>
        /// The carousel tiles in order: one per built item container, plus the Library
        /// tile when there is at least one.
        /// </summary>
        private List<Button> TileButtons()
        {
            var list = new List<Button>();
            var container = Tiles.ItemContainerGenerator;
            for (int i = 0; i < Tiles.Items.Count; i++) {
                // Items without a built container are skipped, so list positions can differ from
                // item indices.
                if (container.ContainerFromIndex(i) is not DependencyObject wrapper) continue;
                var b = FindTile(wrapper);
                if (b is not null) list.Add(b);
            }
            // The Library tile is always last and is never present on its own.
            if (list.Count > 0) list.Add(LibraryTile);
            return list;
        }

        /// <summary>
        /// Depth-first search for the first tile at or below <paramref name="parent"/>.
        /// </summary>
        private static Button FindTile(DependencyObject parent)
        {
            // The element itself is checked before its children.
            if (IsTile(parent)) return (Button)parent;
            int n = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < n; i++) {
                if (FindTile(VisualTreeHelper.GetChild(parent, i)) is Button found) return found;
            }
            return null;
        }

        /// <summary>
        /// Make <paramref name="tile"/> the centered one and reposition the carousel and dots.
        /// </summary>
        /// <param name="tile">The tile to center.</param>
        /// <param name="animate">Whether the tiles slide to their new places.</param>
        private void SetCurrent(Button tile, bool animate)
        {
            // Refocusing the current tile changes nothing.
            if (ReferenceEquals(_current, tile)) return;
            if (_current is not null) Controls.Ps5Tile.SetIsCurrent(_current, false);
            _current = tile;
            Controls.Ps5Tile.SetIsCurrent(tile, true);
            var tiles = TileButtons();
            var idx = tiles.IndexOf(tile);
            // A tile not in the list keeps the previous index.
            if (idx >= 0) _currentIndex = idx;
            ShowLibraryInfo(ReferenceEquals(tile, LibraryTile), animate);
            Place(tiles, animate);
            UpdateDots(tiles);
        }

        // ── Centered carousel: the focused card is drawn at full size at the carousel
        // center; every other card sits at `SmallScale` of it.

        /// <summary>Per-tile transforms, created on first layout and reused after.</summary>
        private static (ScaleTransform scale, TranslateTransform shift) TransformsOf(Button tile)
        {
            // The transforms are reused only if the group has exactly this shape; otherwise the
            // render transform is replaced.
            if (tile.RenderTransform is TransformGroup { Children.Count: 2 } g
                && (g.Children[0] as ScaleTransform) is { } s && g.Children[1] is TranslateTransform t)
                return (s, t);
            // New tiles start at the small size.
            var s2 = new ScaleTransform(SmallScale, SmallScale);
            var t2 = new TranslateTransform();
            var group = new TransformGroup();
            group.Children.Add(s2);
            group.Children.Add(t2);
            tile.RenderTransform = group;
            return (s2, t2);
        }

        /// <summary>
        /// Position all tiles around the focused one: each tile is placed by its center,
        /// the focused one at full size and the others at <see cref="SmallScale"/>.
        /// </summary>
        /// <param name="tiles">The strip in carousel order, as <see cref="TileButtons"/> builds it.</param>
        /// <param name="animate">Slide from the current transform instead of jumping.</param>
        private void Place(List<Button> tiles, bool animate)
        {
            double w = RowHost.ActualWidth;
            // Nothing is placed before the row has been measured.
            if (w <= 0 || tiles.Count == 0) return;

            _currentIndex = Math.Clamp(_currentIndex, 0, tiles.Count - 1);
            double mid = w / 2;
            // Center vertically, but never above the top of the row.
            double top = Math.Max(0, (RowHost.ActualHeight - _selH) / 2);
            double smallSlot = _selW * SmallScale;
            // Tiles farther than this from the center are hidden.
            double reach = mid + _selW + 2 * (smallSlot + TileGap);

            var ms = animate ? Motion.Profile.FocusMs + 80 : 0;
            for (int i = 0; i < tiles.Count; i++) {
                var tile = tiles[i];
                var (scale, shift) = TransformsOf(tile);

                int d = i - _currentIndex;
                // Example: with _selW 200, d = 1 centers at mid + 100 + 14 + 80 = mid + 194, and d
                // = 2 at mid + 368.
                double centerX = d == 0
                    ? mid
                    : mid + Math.Sign(d) * (_selW / 2 + TileGap + smallSlot / 2 + (Math.Abs(d) - 1) * (smallSlot + TileGap));
                // The translate moves the left edge of a full-width card, so the offset is half
                // the focused width.
                double targetX = centerX - _selW / 2;
                double targetY = top;
                double targetScale = d == 0 ? 1 : SmallScale;

                // Only tiles that were or will be in reach animate; the rest jump.
                bool wasShown = tile.Visibility == Visibility.Visible
                                && Math.Abs(shift.X + _selW / 2 - mid) <= reach;
                bool show = Math.Abs(centerX - mid) <= reach;
                tile.Visibility = show ? Visibility.Visible : Visibility.Hidden;
                // Tiles that stay out of reach on both sides jump silently instead of animating
                // off-screen.
                int tileMs = wasShown | show ? ms : 0;
                Motion.Animate(shift, TranslateTransform.XProperty, targetX, tileMs);
                Motion.Set(shift, TranslateTransform.YProperty, targetY);
                Motion.Animate(scale, ScaleTransform.ScaleXProperty, targetScale, tileMs);
                Motion.Animate(scale, ScaleTransform.ScaleYProperty, targetScale, tileMs);
            }
        }

        /// <summary>
        /// The dots under the carousel: one per tile (up to MaxDots), the current one wider
        /// and in the accent colour. With more tiles than dots, the current index is mapped
        /// proportionally onto the dots, so reaching the end lights the last dot.
        /// </summary>
        /// <param name="tiles">The strip in carousel order, as <see cref="TileButtons"/> builds it.</param>
        private void UpdateDots(List<Button> tiles)
        {
            int n = tiles.Count;
            if (n == 0) { Dots.Children.Clear(); return; }
            int cur = Math.Clamp(_currentIndex, 0, n - 1);
            int count = Math.Min(n, MaxDots);
            // Example: with 20 tiles and 9 dots, index 19 gives round(19 × 8 / 19) = 8 (the last
            // dot), and index 10 gives round(4.21) = 4.
            int di = n <= MaxDots ? cur : (int)Math.Round(cur * (count - 1) / (double)Math.Max(1, n - 1));
            // The rectangles are rebuilt only when the dot count changes; otherwise they are
            // restyled in place.
            if (Dots.Children.Count != count) {
                Dots.Children.Clear();
                for (int i = 0; i < count; i++)
                    Dots.Children.Add(new Rectangle { Height = 8, Width = 8, RadiusX = 4, RadiusY = 4, Margin = new Thickness(4, 0, 4, 0) });
            }
            for (int i = 0; i < count; i++) {
                var dot = (FrameworkElement)Dots.Children[i];
                bool on = i == di;
                dot.Width = on ? 24 : 8;
                dot.Opacity = on ? 1 : 0.55;
                // A resource reference, so a theme change recolours the dots without a relayout.
                dot.SetResourceReference(Shape.FillProperty, on ? "AccentBrush" : "TextMutedBrush");
            }
        }

        /// <summary>Re-measure the cards, then reposition the carousel.</summary>
        private void ApplyLayout()
        {
            double w = RowHost.ActualWidth, h = RowHost.ActualHeight;
            // Sizes this small occur before the real layout and are ignored.
            if (w < 100 || h < 100) return;

            // Card height follows the row height and the cover scale; width follows from CardAspect.
            double selH = Math.Round(Math.Clamp((h - 38) * Math.Min(1.0, UiSizing.Covers), 150, 900));
            double selW = Math.Round(selH * CardAspect);
            if (selW > w * 0.34) {
                // Cap the focused card at about a third of the row width.
                selW = Math.Round(w * 0.34);
                // Example: when w = 600, the cap gives selW = 204 and selH = round(300) = 300.
                selH = Math.Round(selW / CardAspect); // keep ratio
            }
            _selW = selW; _selH = selH;
            // The resources are rewritten, and SizesChanged raised, only when a value moves by
            // 0.01 or more.
            HomeRow.SetRes("CarouselSelW", selW);
            HomeRow.SetRes("CarouselSelH", selH);

            var tiles = TileButtons();
            // A current tile that is no longer in the strip is dropped. The kept index is then
            // clamped by Place.
            if (_current is not null && !tiles.Contains(_current)) _current = null;
            if (_current is not null) _currentIndex = tiles.IndexOf(_current);
            // A relayout always jumps; only focus changes animate.
            Place(tiles, false);
            UpdateDots(tiles);
        }
    }

    /// <summary>
    /// Slides a row horizontally through its own TranslateTransform, optionally tracking
    /// a panning ScrollViewer that clips it.
    /// </summary>
    internal sealed class RowSlide
    {
        private readonly System.Windows.Media.TranslateTransform _shift = new();
        private System.Windows.Controls.ScrollViewer _clip;

        /// <summary>Adopts the transform on the element the row will move.</summary>
        public RowSlide(UIElement row) => row.RenderTransform = _shift;

        /// <summary>The row's current start offset.</summary>
        public double Offset { get; private set; }

        /// <summary>Slide the row to <paramref name="offset"/>, relative to the clip's current scroll.</summary>
        public void To(double offset, int milliseconds = 0, IEasingFunction easing = null)
        {
            Offset = offset;
            double hOffset = _clip?.HorizontalOffset ?? 0;
            // The clip's scroll already shifts the row, so only the remainder is translated.
            // Example: offset 300 with scroll 100 gives X = −200.
            Motion.Animate(_shift, TranslateTransform.XProperty, -(offset - hOffset), milliseconds, null, null, 0, easing);
        }

        /// <summary>
        /// Let the clip (a horizontal ScrollViewer) pan the row by touch.
        /// </summary>
        public void PanWith(System.Windows.Controls.ScrollViewer clip)
        {
            _clip = clip;
            clip.PanningMode = System.Windows.Controls.PanningMode.HorizontalOnly;
            clip.PanningDeceleration = 0.0025;
            // On touch down, fold the transform's shift into the scroll position so the
            // pan starts from where the row is drawn.
            clip.PreviewTouchDown += (_, _) =>
            {
                // Example: with scroll 0 and shift −200, the scroll becomes 200 and the shift 0,
                // and the row is drawn in the same place. Max keeps the scroll from going
                // negative.
                double origin = Math.Max(0, clip.HorizontalOffset - _shift.X);
                Motion.Set(_shift, TranslateTransform.XProperty, 0);
                clip.ScrollToHorizontalOffset(origin);
                // Forces the scroll to apply now, so HorizontalOffset is current when Offset is
                // recomputed.
                clip.UpdateLayout();
                Offset = clip.HorizontalOffset - _shift.X;
            };
            // Track the offset as the clip scrolls.
            clip.ScrollChanged += (_, e) => { if (e.HorizontalChange != 0) Offset = clip.HorizontalOffset - _shift.X; };
        }
    }

    internal static class HomeRow
    {
        public static double Res(string key, double fallback)
            => System.Windows.Application.Current.Resources[key] is double d ? d : fallback;

        public static void SetRes(string key, double value)
        {
            if (System.Windows.Application.Current.Resources[key] is double d
                && Math.Abs(d - value) < 0.01) return;
            System.Windows.Application.Current.Resources[key] = value;
            // Raised once per changed key, so ApplyLayout can raise it twice.
            SizesChanged?.Invoke();
        }

        public static event Action SizesChanged;

        // BringIntoView is never wanted on carousel strips.
        public static void BlockBringIntoView(UIElement row)
            => row.AddHandler(FrameworkElement.RequestBringIntoViewEvent,
                new System.Windows.RequestBringIntoViewEventHandler((_, e) => e.Handled = true));

        /// <summary>
        /// When a tile other than <paramref name="current"/> gains focus from a source that
        /// <paramref name="cameFrom"/> accepts, hands focus back to <paramref name="current"/>.
        /// Returns whether it did.
        /// </summary>
        public static bool ReturnToCurrent(KeyboardFocusChangedEventArgs e,
                                           Button current,
                                           Func<Button, bool> isTile,
                                           Func<object, bool> cameFrom)
        {
            // Each early return leaves the event untouched, so the focus move proceeds.
            if (e.NewFocus is not Button b || !isTile(b) || current is null) return false;
            if (!cameFrom(e.OldFocus)) return false;
            if (ReferenceEquals(b, current) || b.IsMouseOver || !current.IsVisible || !current.IsLoaded)
                return false;
            e.Handled = true;
            // The refocus is deferred, as in HomeView, rather than run inside the cancelled
            // change.
            current.Dispatcher.BeginInvoke(new Action(() => current.Focus()));
            return true;
        }
    }
}
