using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melrizo.Services;

namespace Melrizo.Views;

/// <summary>
/// The Home tab's theme row: a horizontally scrolling row of equally sized tiles, the last one
/// leading to the full library. A focused tile grows into the panel's own growth room, and the row
/// slides just far enough to keep it fully visible. Tiles are sized to the window's width and height.
/// </summary>
public partial class SwitchThemeHomeView : UserControl
{
    /// <summary>
    /// The panel's inner growth room above and below the tiles, in DIPs, so a grown tile is not
    /// clipped by the scrollviewer.
    /// </summary>
    private const double GrowRoom = 26;

    /// <summary>
    /// The last focused tile. It is cleared on unload so a later layout pass does not scroll to a
    /// stale tile.
    /// </summary>
    private Button? _current;
    private readonly RowSlide _slide;
    /// <summary>
    /// Used only until the first layout replaces it with a share of the width.
    /// </summary>
    private double _inset = 100;

    private static bool IsTile(Button button) => button.Tag as string == "SwTile";
    private static bool IsCircle(Button button) => button.Tag as string == "SwCircle";

    public SwitchThemeHomeView()
    {
        InitializeComponent();
        _slide = new RowSlide(TilesPanel);
        _slide.PanWith(RowScroll);
        HomeRow.BlockBringIntoView(TilesPanel);

        AddHandler(GotKeyboardFocusEvent,
            (KeyboardFocusChangedEventHandler)OnGotFocus);
        AddHandler(PreviewGotKeyboardFocusEvent,
            (KeyboardFocusChangedEventHandler)OnPreviewGotFocus);
        SizeChanged += (_, _) => ApplyLayout();
        Loaded += (_, _) =>
        {
            // Subscribed only while loaded and removed on unload, so an unloaded view stops
            // receiving size changes.
            UiSizing.Changed += ApplyLayout;
            ApplyLayout();
        };
        Unloaded += (_, _) =>
        {
            _current = null;
            UiSizing.Changed -= ApplyLayout;
        };
    }

    private void OnGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.NewFocus is not Button tile || !IsTile(tile))
        {
            return;
        }

        _current = tile;

        var isLibrary = tile.Name == "LibraryTile";
        TitleText.Visibility = isLibrary ? Visibility.Hidden : Visibility.Visible;
        LibraryTitleText.Visibility = isLibrary ? Visibility.Visible : Visibility.Hidden;

        EnsureVisible(tile, animate: true);
    }

    /// <summary>
    /// Circles are for the mouse: keyboard focus coming from a circle goes back to the current tile.
    /// </summary>
    private void OnPreviewGotFocus(object sender, KeyboardFocusChangedEventArgs e) =>
        HomeRow.ReturnToCurrent(e, _current, IsTile, old => old is Button circle && IsCircle(circle));

    /// <summary>
    /// Slides just far enough that the tile is fully visible, keeping breathing room when the row
    /// does scroll.
    /// </summary>
    private void EnsureVisible(Button tile, bool animate)
    {
        if (!tile.IsLoaded || RowScroll.ViewportWidth <= 0)
        {
            return;
        }

        double tileLeft;
        try
        {
            // The tile's centre in panel coordinates. Adding the panel margin and subtracting half
            // the width gives its left edge in scroll coordinates.
            tileLeft = tile.TransformToAncestor(TilesPanel)
                .Transform(new Point(tile.ActualWidth / 2, tile.ActualHeight / 2))
                .X;
        }
        catch (InvalidOperationException)
        {
            // The tile is not under the panel yet; the next layout tries again.
            return;
        }

        var left = TilesPanel.Margin.Left + tileLeft - tile.ActualWidth / 2;
        var right = left + tile.ActualWidth;
        var offset = _slide.Offset;
        var viewport = RowScroll.ViewportWidth;

        var target = offset;
        // The left keeps the full inset and the right keeps 60% of it. With a viewport of 1000, an
        // inset of 100 and a tile spanning 950 to 1110 at offset 0, the target is 1110 - 1000 + 60
        // = 170.
        if (left - offset < _inset)
        {
            target = left - _inset;
        }
        else if (right - offset > viewport - _inset * 0.6)
        {
            target = right - viewport + _inset * 0.6;
        }

        // Clamped to the real overflow; most rows fit without scrolling.
        target = Math.Clamp(target, 0, Math.Max(0, RowScroll.ExtentWidth - viewport));
        // Moves under half a DIP are skipped, so rounding noise does not restart the slide.
        if (Math.Abs(target - offset) < 0.5)
        {
            return;
        }

        _slide.To(target, animate ? Motion.Profile.FocusMs + 100 : 0);
    }

    private void ApplyLayout()
    {
        var width = ActualWidth;
        // Below 200 DIPs, as before the first measure, the previous layout is kept.
        if (width < 200)
        {
            return;
        }

        // Equal everywhere in the row, width deciding: capped and floored, and kept within the height.
        const double tileSize = 360;
        // For example, a width of 1600 with Covers at 1 gives 320; a height of 500 then caps it at
        // max(110, 220) = 220.
        var tile = Math.Floor(Math.Clamp(width * 0.2 * UiSizing.Covers, 120, tileSize));
        if (ActualHeight > 100)
        {
            tile = Math.Min(tile, Math.Max(110, Math.Floor(ActualHeight - 280)));
        }

        HomeRow.SetRes("SwTile", tile);

        // The grown tile overhangs its own footprint by its half growth; the gap
        // keeps the growth away from the neighbour.
        var rightMargin = Math.Ceiling(tile * (Motion.Profile.FocusScale - 1) / 2 * 1.15
            + 8 * Motion.Profile.FocusScale + 8);
        // The shared resource is replaced only on a real change of half a DIP or more, since each
        // replacement restyles every tile using it.
        if (Application.Current.Resources["SwTileMargin"] is not Thickness current
            || Math.Abs(current.Right - rightMargin) >= 0.5)
        {
            Application.Current.Resources["SwTileMargin"] = new Thickness(0, 0, rightMargin, 0);
        }

        // For example, a width of 1600 gives an inset of 125.
        _inset = Math.Round(width * 0.078);
        TitleText.Margin = new Thickness(_inset, 0, _inset, 2);
        LibraryTitleText.Margin = TitleText.Margin;
        TilesPanel.Margin = new Thickness(_inset, GrowRoom, 0, GrowRoom);
        EndSpacer.Width = _inset;

        if (_current is not null)
        {
            // No animation here, so after a resize the tile is back in view at once.
            EnsureVisible(_current, animate: false);
        }
    }
}
