using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Melrizo.Controls;
using Melrizo.Services;
using Melrizo.ViewModels;

namespace Melrizo.Views;

/// <summary>
/// The tile row docked to the shelf's lower edge. It pans the already-built tiles; it never
/// rebuilds them.
/// Every size below is a fraction of the view, so the row reads as the same composition at 1080p
/// and at 4K.
/// </summary>
public partial class Ps5HomeView : UserControl
{
    private const double TileGap = 8.0;

    /// <summary>
    /// At 1920 px wide the anchor is round(138.24) = 138 px from the left edge.
    /// </summary>
    private const double AnchorFraction = 0.072;
    private const double RowTop = 8.0;

    private readonly RowSlide _slide;
    private Button? _current;

    public Ps5HomeView()
    {
        InitializeComponent();
        _slide = new RowSlide(TilesPanel);
        _slide.PanWith(RowScroll);

        HomeRow.BlockBringIntoView(TilesPanel);

        AddHandler(GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnGotFocus));

        // `PreviewGotKeyboardFocus` fires BEFORE the change is applied, so it can be redirected.
        AddHandler(PreviewGotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnPreviewGotFocus));

        // A viewport change lays out again.
        SizeChanged += (_, _) => ApplyLayout();
        Loaded += (_, _) =>
        {
            // UiSizing.Changed is static, so it is joined on Loaded and left on Unloaded to keep
            // it from holding a view that is off screen.
            UiSizing.Changed += ApplyLayout;
            ApplyLayout();
        };
        Unloaded += (_, _) =>
        {
            // Cleared so that the first focus after reloading passes SetCurrent's same-tile check
            // and places the row again.
            _current = null;
            UiSizing.Changed -= ApplyLayout;
        };
    }

    /// <summary>
    /// Tiles are told apart by their Tag string, not by type.
    /// </summary>
    private static bool IsTile(Button button) => (button.Tag as string) == "Ps5Tile";

    private void OnGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus on any other button leaves the current tile and the pan as they are.
        if (e.NewFocus is not Button tile || !IsTile(tile))
        {
            return;
        }
        SetCurrent(tile, animate: true);

        // The hero names the SELECTED game: shown for a real game only.
        HeroPanel.Visibility = tile.DataContext is GameViewModel
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnPreviewGotFocus(object sender, KeyboardFocusChangedEventArgs e) =>
        HomeRow.ReturnToCurrent(e, _current, IsTile, old => old == PlayButton || old == MoreButton);

    private List<Button> TileButtons()
    {
        var result = new List<Button>();
        Collect(TilesPanel, result);
        return result;
    }

    /// <summary>Finds the tiles wherever they sit in the panel's visual tree.</summary>
    private static void Collect(DependencyObject parent, List<Button> into)
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            // A tile's own subtree is not searched. Tiles come back in visual-tree order, which
            // Place uses as the index.
            if (child is Button b && IsTile(b))
            {
                into.Add(b);
            }
            else
            {
                Collect(child, into);
            }
        }
    }

    private void SetCurrent(Button tile, bool animate)
    {
        // The same tile again does nothing, so repeated focus events don't restart the animations.
        if (_current == tile)
        {
            return;
        }

        if (_current is not null)
        {
            Ps5Tile.SetIsCurrent(_current, false);
        }

        _current = tile;
        Ps5Tile.SetIsCurrent(tile, true);
        Place(animate);
        ShowCaption(animate);
    }

    /// <summary>The tile's scale and shift, installed once as a group anchored at its top-left corner.</summary>
    private static (ScaleTransform Scale, TranslateTransform Move) TransformsOf(Button tile)
    {
        // The installed group is reused so the animations keep targeting the same transforms. A
        // RenderTransform of any other shape is replaced.
        if (tile.RenderTransform is TransformGroup group && group.Children is { Count: 2 } &&
            group.Children[0] is ScaleTransform existingScale &&
            group.Children[1] is TranslateTransform existingMove)
        {
            return (existingScale, existingMove);
        }

        var scale = new ScaleTransform(1.0, 1.0);
        var move = new TranslateTransform();
        var fresh = new TransformGroup();
        fresh.Children.Add(scale);
        fresh.Children.Add(move);
        // Anchored top-left, the tile grows right and down, which is why only the tiles to its
        // right shift.
        tile.RenderTransformOrigin = new Point(0, 0);
        tile.RenderTransform = fresh;
        return (scale, move);
    }

    /// <summary>
    /// Eases EVERY tile to its target every time the current one changes: the current tile grows
    /// to the selected size, and every tile to the RIGHT of it shifts right by exactly the extra
    /// width, so the gap between any adjacent pair stays constant.
    /// </summary>
    private void Place(bool animate)
    {
        var tiles = TileButtons();
        int index = _current is null ? -1 : tiles.IndexOf(_current);
        double rest = HomeRow.Res("Ps5Tile", 110);
        double focus = HomeRow.Res("Ps5TileSelected", 172);
        // With rest 110 and focus 172, grow ≈ 1.564 and extra = 62. Max(1, rest) keeps a zero size
        // from dividing by zero.
        double grow = focus / Math.Max(1, rest);
        double extra = focus - rest;
        int duration = animate ? Motion.Profile.FocusMs + 80 : 0;

        for (int i = 0; i < tiles.Count; i++)
        {
            (ScaleTransform scale, TranslateTransform move) = TransformsOf(tiles[i]);
            double goal = i == index ? grow : 1.0;

            Motion.Animate(scale, ScaleTransform.ScaleXProperty, goal, duration);
            Motion.Animate(scale, ScaleTransform.ScaleYProperty, goal, duration);
            Motion.Animate(move, TranslateTransform.XProperty,
                index >= 0 && i > index ? extra : 0.0, duration);
        }

        if (index >= 0)
        {
            ScrollTo(index, animate);
        }
    }

    /// <summary>Anchors the current tile at a fixed fraction of the view, not at its edge.</summary>
    private void ScrollTo(int index, bool animate)
    {
        // The tiles left of the current one are at rest size and unshifted, so its edge sits at
        // Margin.Left + index × (rest + gap). Margin.Left is the anchor, so index 3 with 110 px
        // tiles gives 3 × 118 = 354.
        double anchor = Math.Round(ActualWidth * AnchorFraction);
        double target = Math.Max(0.0,
            TilesPanel.Margin.Left + index * (HomeRow.Res("Ps5Tile", 110) + TileGap) - anchor);

        _slide.To(target, animate ? Motion.Profile.FocusMs + 100 : 0);
    }

    /// <summary>Names the focused tile beside it and fades the caption in.</summary>
    private void ShowCaption(bool animate)
    {
        CaptionText.Text = _current is null ? "" : AutomationProperties.GetName(_current);

        PlaceCaption();

        // When animated the caption fades from 0 to 1. Otherwise it is set to 1 at once.
        Motion.Animate(CaptionText, UIElement.OpacityProperty, 1.0,
            animate ? Motion.Profile.FocusMs : 0, animate ? 0.0 : 1.0);
    }

    private void PlaceCaption()
    {
        double selectedWidth = HomeRow.Res("Ps5TileSelected", 172);
        double anchor = Math.Round(ActualWidth * AnchorFraction);
        // The current tile is panned to the anchor, so the caption starts 18 px past its selected
        // width: 138 + 172 + 18 = 328.
        Canvas.SetLeft(CaptionText, anchor + selectedWidth + 18);
        Canvas.SetTop(CaptionText, RowTop + HomeRow.Res("Ps5Tile", 110) + 12);
    }

    private void ApplyLayout()
    {
        double width = ActualWidth;
        // Skipped until the view has a real width.
        if (width < 200)
        {
            return;
        }

        // The tile follows the view's width, and on a short view its height, so the selected
        // tile and its caption always fit the row.
        double tile = Math.Floor(Math.Clamp(width * 0.074 * UiSizing.Covers, 84.0, 220.0));
        // The height cap uses the same 1.57 ratio, so the selected tile plus 30 stays within 45%
        // of the height. At 600 px high: (270 − 30) / 1.57 → 152.
        if (ActualHeight > 200)
        {
            tile = Math.Min(tile, Math.Max(84.0, Math.Floor((ActualHeight * 0.45 - 30) / 1.57)));
        }
        // At 1920 px and Covers 1 the tile is 142, selected is round(222.94) = 223, and the row is
        // 253.
        double selected = Math.Round(tile * 1.57);

        HomeRow.SetRes("Ps5Tile", tile);
        HomeRow.SetRes("Ps5TileSelected", selected);
        HomeRow.SetRes("Ps5RowHeight", selected + 30);
        // Matches the offset PlaceCaption uses below the resting tile.
        HomeRow.SetRes("Ps5CaptionTop", tile + 12);

        double anchorX = Math.Round(width * AnchorFraction);
        // The left margin equals the anchor, so at offset 0 the first tile already sits at the
        // anchor.
        TilesPanel.Margin = new Thickness(anchorX, RowTop, 0, 0);

        // The trailing spacer leaves room for the last tile to pan to the anchor.
        EndSpacer.Width = Math.Max(0, width - anchorX - selected);

        // Seven percent of the height, kept within 24..64. At 1080 px, 75.6 clamps to 64.
        double footerRoom = Math.Clamp(ActualHeight * 0.07, 24, 64);
        HeroPanel.Margin = new Thickness(anchorX, 0, 0, footerRoom);

        // After a resize the tiles jump to their new sizes rather than easing from the old ones.
        Place(animate: false);
        // The caption's position depends on the width and tile size, so it is set again here.
        PlaceCaption();
    }
}
