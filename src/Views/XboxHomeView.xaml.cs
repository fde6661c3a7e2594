using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Melrizo.Services;
using Melrizo.ViewModels;

namespace Melrizo.Views;

/// <summary>
/// The Xbox home row with one tile - your focused game - full size. Moving to another tile
/// makes that one the big one; the previous tile shrinks back. The behaviour lives here in C#
/// because resizing a WrapPanel tile is animation plus layout work that has no Style-level
/// expression: an unconditional DataTrigger setter would fight the animation the moment a tile
/// got focused again.
/// </summary>
public partial class XboxHomeView : System.Windows.Controls.UserControl
{
    private static readonly Duration GrowTime = TimeSpan.FromMilliseconds(260);
    private static readonly IEasingFunction GrowEase = new CubicEase { EasingMode = EasingMode.EaseOut };
    /// <summary>
    /// The game whose tile is full size. It stays null until the first Apply picks one.
    /// </summary>
    private GameViewModel? _big;
    private bool _applyQueued;

    public XboxHomeView()
    {
        InitializeComponent();
        // Registered on the row, so focus moving onto any tile button reaches one handler.
        TopRow.AddHandler(System.Windows.Input.Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnTileFocused));
        // Containers are generated asynchronously, so sizes are reapplied once new tiles exist.
        TopRow.ItemContainerGenerator.StatusChanged += (_, _) => ApplySoon();
        PageScroll.SizeChanged += (_, _) => ApplySoon();
        Loaded += (_, _) =>
        {
            UiSizing.Changed += ApplySoon;
            ApplySoon();
        };
        // UiSizing.Changed is a static event. Unsubscribing stops it from keeping an unloaded view
        // alive.
        Unloaded += (_, _) => UiSizing.Changed -= ApplySoon;
    }

    private void Row_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        e.Handled = true;
        // The wheel over the row scrolls the whole page. One notch (Delta 120) moves it 120
        // pixels.
        PageScroll.ScrollToVerticalOffset(PageScroll.VerticalOffset - e.Delta);
    }

    private void OnTileFocused(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus that isn't on a game tile, or returns to the tile that is already big, changes
        // nothing and restarts no animation.
        if (e.NewFocus is not Button { DataContext: GameViewModel game } || ReferenceEquals(game, _big))
            return;
        _big = game;
        Apply(animate: true);
    }

    /// <summary>Applied on the next dispatcher pass: container size settles in the same layout
    /// priority, and resizing inside it asks for another measure.</summary>
    private void ApplySoon()
    {
        // Several triggers in one pass produce a single Apply.
        if (_applyQueued) return;
        _applyQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            // The flag is cleared before Apply, so a change that Apply itself causes can queue
            // another pass.
            _applyQueued = false;
            Apply(animate: false);
        });
    }

    private void Apply(bool animate)
    {
        var tiles = Tiles();
        if (tiles.Count == 0) return;

        // No valid big yet (first build, or the tile left the row after a sync): the first tile;
        // from here it behaves exactly like every other tile does.
        if (_big is null || !tiles.Any(t => ReferenceEquals(t.DataContext, _big)))
            _big = tiles[0].DataContext as GameViewModel;

        // The fallbacks are 346 and 180 when the resources are missing. The small tile's height
        // falls back to its width.
        var bigSide = HomeRow.Res("XboxBigTile", 346);
        var side = HomeRow.Res("CardWidth", 180);
        var wideSide = HomeRow.Res("CardHeight", side);
        animate = animate && Melrizo.Services.Motion.Enabled;
        foreach (var tile in tiles)
        {
            var big = ReferenceEquals(tile.DataContext, _big);
            // Tag is what iconless (callsign) tiles grow from; a DataTrigger here would hold an
            // unconditional Setter that fights this code the moment the tile is focused again.
            tile.Tag = big ? "Big" : null;
            // The shrink is a Set, never a Clear: clearing would snap
            // the tile back to its XAML value - the small size - until the async ItemsControl
            // layout arrives, and the user sees the row flash small on every focus pass.
            Resize(tile, WidthProperty, big ? bigSide : side, animate);
            Resize(tile, HeightProperty, big ? bigSide : wideSide, animate);
        }
    }

    private static void Resize(System.Windows.FrameworkElement tile, DependencyProperty property, double to, bool animate)
    {
        var from = (double)tile.GetValue(property);
        tile.SetValue(property, to); // the final size, in case the animation is skipped or interrupted
        // NaN (an Auto size) can't be animated from, and a change under half a pixel isn't worth
        // animating. Removing any running animation lets the value just set show.
        if (!animate || double.IsNaN(from) || Math.Abs(from - to) < 0.5)
        {
            tile.BeginAnimation(property, null);
            return;
        }
        // Set the value first, then animate over it (the pattern expander rows use): FillBehavior.Stop
        // releases the animation when it finishes or is replaced, and the real value underneath - which
        // we already set - takes over.
        var anim = new DoubleAnimation(from, to, GrowTime) { EasingFunction = GrowEase, FillBehavior = FillBehavior.Stop };
        anim.Freeze();
        // from is the effective value, which may be mid-animation, so a tile refocused mid-grow
        // continues from where it is.
        tile.BeginAnimation(property, anim, HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>The row's tile buttons, in order (DataContext is the game the tile shows).</summary>
    private List<Button> Tiles()
    {
        var tiles = new List<Button>();
        foreach (var item in TopRow.Items)
        {
            var container = TopRow.ItemContainerGenerator.ContainerFromItem(item);
            // Items without a generated container yet are skipped. They get sized when generation
            // finishes.
            if (container is null) continue;
            var button = FindButton(container);
            if (button is not null) tiles.Add(button);
        }
        return tiles;
    }

    private static Button? FindButton(DependencyObject parent)
    {
        // Depth-first search, so the first Button in the container's visual tree is the tile.
        if (parent is Button button) return button;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            if (FindButton(VisualTreeHelper.GetChild(parent, i)) is { } child) return child;
        }
        return null;
    }
}
