using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Melrizo.Controls;
using Melrizo.Services;
using Melrizo.ViewModels;

namespace Melrizo.Views;

/// <summary>
/// The Library page — every installed game as a grid, with the view switcher,
/// search and sort up top.
/// </summary>
public partial class LibraryView
{
    private INotifyCollectionChanged? _games;
    /// <summary>
    /// Schedule only starts the timer when it is idle, so a burst of triggers gives one cover pass
    /// 150 ms after the first of them, not after the last.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private int _notReadyPasses;

    public LibraryView()
    {
        InitializeComponent();

        // Covers are loaded or released depending on where each card sits, which
        // only settles once the grid has been measured. Anything that could move
        // a card — the list changing, resizing, scrolling — schedules one pass of
        // that, a beat later, once the layout has finished.
        _timer.Tick += (_, _) => { _timer.Stop(); UpdateCovers(); };
        GameScroll.ScrollChanged += (_, _) => Schedule();
        ScrollRoom.Attach(GamesList, GameScroll, GameContent, 24);

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        DataContextChanged += (_, _) => ApplyTheme();
        // Coming back into view owes one cover pass.
        IsVisibleChanged += (_, e) => { if (e.NewValue is true) Schedule(); };

        ApplyTheme();
    }

    /// <summary>
    /// Re-draws for the active theme: picks the items panel and card template,
    /// and shows or hides the page's title, search and sort controls.
    /// </summary>
    private void ApplyTheme()
    {
        string theme = UiThemes.Current;
        bool modern = theme == UiThemes.Modern;
        bool vista = theme == UiThemes.Vista;
        bool rows = theme == UiThemes.Waves;

        GamesList.ItemsPanel = (ItemsPanelTemplate)FindResource(rows ? "ListPanelTemplate" : "WrapPanelTemplate");
        GamesList.ItemTemplate = (DataTemplate)FindResource(
            rows ? "PspLibraryRow"
            : vista ? "VistaLibraryRow"
            : theme == UiThemes.Hybrid ? "SwLibraryTile"
            : theme == UiThemes.XboxAlly ? "XboxLibraryCard"
            : theme == UiThemes.PlayStation ? "PsLibraryCard"
            : theme == UiThemes.Space ? "SpaceLibraryRow"
            : theme == UiThemes.Vault ? "VaultLibraryCard"
            : "LibGameCard");

        // Only some views show the selected game's name above the list.
        SelectedTitle.Visibility = theme == UiThemes.Vista || theme == UiThemes.Nebula || theme == UiThemes.Hybrid
            ? Visibility.Visible : Visibility.Collapsed;
        // The Hybrid view shows it in the accent colour.
        SelectedTitle.SetResourceReference(TextBlock.ForegroundProperty,
            theme == UiThemes.Hybrid ? "AccentBrush" : "TextBrush");

        SearchArea.Visibility = modern ? Visibility.Visible : Visibility.Collapsed;
        SortButton.Visibility = modern ? Visibility.Visible : Visibility.Collapsed;
        ShowButton.Visibility = modern ? Visibility.Visible : Visibility.Collapsed;
        ViewTitle.Visibility = modern ? Visibility.Visible : Visibility.Collapsed;

        Schedule();
    }

    /// <summary>
    /// Follows theme changes while the page is loaded and hooks the list's
    /// change handler. Unloading drops both again, so a page kept alive in the
    /// shell cache does not keep reacting to a list it no longer shows.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UiThemes.Changed += ApplyTheme;
        ApplyTheme();
        // The null check keeps a second Loaded without an Unloaded between them from hooking the
        // same list and event twice.
        if (_games is null && DataContext is LibraryViewModel vm)
        {
            _games = vm.Games;
            _games.CollectionChanged += OnGamesChanged;
            vm.MoreShown += OnMoreShown;
        }

        // A page coming back from the cache shows the same list it left, so no
        // CollectionChanged will run the cover pass it now owes.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, UpdateCovers);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        UiThemes.Changed -= ApplyTheme;
        // Stops a pass that is already scheduled from running after the page has left the tree.
        _timer.Stop();

        if (_games is not null)
            _games.CollectionChanged -= OnGamesChanged;
        _games = null;
        if (DataContext is LibraryViewModel vm)
            vm.MoreShown -= OnMoreShown;
    }

    /// <summary>
    /// The view model showed more games. Once layout has settled, focuses the
    /// button of the item at <paramref name="index"/>, if it is visible.
    /// </summary>
    private void OnMoreShown(object? sender, int index)
    {
        // Loaded priority runs after the pending layout, and UpdateLayout then makes sure the new
        // item's container exists before it is looked up.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            GamesList.UpdateLayout();
            if (GamesList.ItemContainerGenerator.ContainerFromIndex(index) is not { } container)
                return;
            Button? button = FindButton(container);
            if (button is not null && button.IsVisible)
                button.Focus();
        });
    }

    /// <summary>
    /// Moves focus from the toolbar to the visible library card on the topmost
    /// visible row whose horizontal centre is closest to <paramref name="from"/>'s
    /// centre. Returns whether a card got keyboard focus — <c>false</c> sends
    /// the caller on to its own fallback instead.
    /// </summary>
    public bool FocusCardBelow(UIElement from)
    {
        // Only focus moving out of the toolbar is handled, and a zero viewport height means the
        // list has not been measured yet.
        if (!Toolbar.IsAncestorOf(from) || GameScroll.ViewportHeight <= 0)
            return false;

        double fromX;
        try
        {
            // TransformToAncestor throws InvalidOperationException when the element is not under
            // GameScroll; that counts as "no card", not as an error.
            Rect fromRect = from.TransformToAncestor(GameScroll).TransformBounds(new Rect(from.RenderSize));
            // Horizontal centre in viewport coordinates; for example, X 100 and width 40 give 120.
            fromX = fromRect.X + fromRect.Width / 2;
        }
        catch (InvalidOperationException)
        {
            return false;
        }

        var cards = new List<(Button Button, Rect Bounds)>();
        foreach (object data in GamesList.Items)
        {
            if (GamesList.ItemContainerGenerator.ContainerFromItem(data) is not { } container)
                continue;
            Button? button = FindButton(container);
            if (button is null || !button.IsVisible || !button.IsEnabled || !button.Focusable)
                continue;

            Rect bounds;
            try
            {
                bounds = button.TransformToAncestor(GameScroll).TransformBounds(new Rect(button.RenderSize));
            }
            catch (InvalidOperationException)
            {
                continue;
            }
            // Keeps only cards that overlap the viewport, which runs from 0 down to
            // ViewportHeight.
            if (bounds.Bottom <= 0 || bounds.Top >= GameScroll.ViewportHeight)
                continue;
            cards.Add((button, bounds));
        }

        if (cards.Count == 0)
            return false;

        // Cards scrolled more than half out of view at the top are skipped,
        // unless nothing else is left. Of the topmost remaining row, the card
        // whose horizontal centre is nearest keeps focus in the same column.
        var below = cards.Where(c => c.Bounds.Top >= -c.Bounds.Height / 2).ToList();
        if (below.Count == 0)
            below = cards;

        double top = below.Min(c => c.Bounds.Top);
        // Cards whose top is less than half their own height below the topmost one count as the
        // same row. With top 10 and height 200, that means tops under 110.
        var (target, _) = below
            .Where(c => c.Bounds.Top - top < c.Bounds.Height / 2)
            .OrderBy(c => Math.Abs(c.Bounds.X + c.Bounds.Width / 2 - fromX))
            .First();
        target.BringIntoView();
        target.Focus();
        // Focus can fail to give keyboard focus, so the result reports what actually happened.
        return target.IsKeyboardFocused;
    }

    /// <summary>
    /// Depth-first search for the first <see cref="Button"/> in this item's
    /// visual tree.
    /// </summary>
    private static Button? FindButton(DependencyObject parent)
    {
        // The container itself counts when it is a Button. After that, children are searched in
        // visual order.
        if (parent is Button button)
            return button;
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            if (FindButton(VisualTreeHelper.GetChild(parent, i)) is { } found)
                return found;
        }
        return null;
    }

    private void OnGamesChanged(object? sender, NotifyCollectionChangedEventArgs e) => Schedule();

    private void Schedule()
    {
        if (!_timer.IsEnabled)
            _timer.Start();
    }

    private void UpdateCovers()
    {
        // Hidden or unmeasured pages do nothing here. Becoming visible or being loaded schedules a
        // pass again.
        if (!IsLoaded || !IsVisible || GameScroll.ViewportHeight <= 0)
            return;

        ItemContainerGenerator generator = GamesList.ItemContainerGenerator;
        double height = GameScroll.ViewportHeight;
        bool notReady = false;
        for (int i = 0; i < GamesList.Items.Count; i++)
        {
            FrameworkElement? container = generator.ContainerFromIndex(i) as FrameworkElement;
            if (container is null || !container.IsLoaded)
            {
                notReady = true;
                continue;
            }
            // Items whose data is not a GameViewModel keep their cover state untouched.
            if (container.DataContext is not GameViewModel vm)
                continue;

            double top;
            try
            {
                top = container.TransformToAncestor(GameScroll).Transform(new Point(0, 0)).Y;
            }
            catch (InvalidOperationException)
            {
                notReady = true;
                continue;
            }

            // Near means within one viewport height above or below the viewport. With a 600
            // viewport, containers reaching from -600 down to 1200 keep their covers.
            bool near = top + container.ActualHeight >= -height
                     && top <= GameScroll.ViewportHeight + height;

            if (near)
                vm.RestoreCover();
            else
                vm.ReleaseCover();
        }

        // Only a pass that found every container ready resets the retry count.
        if (!notReady)
        {
            _notReadyPasses = 0;
            return;
        }

        // Some item containers were not made or laid out yet; try again
        // shortly, up to ten times in a row.
        if (++_notReadyPasses <= 10)
            Schedule();
    }
}
