/*
 * Builds a VaultViewModel from the window's MainViewModel when the view loads and tears it down on
 * unload, then drives the shelves of game tiles around it. An 80 ms background timer coalesces
 * scroll, size, selection and tile-load events into one UpdateCovers pass, which restores covers
 * for tiles visible in both the page and their shelf and releases covers for tiles that have left
 * view. After a wheel turn or an up-down drag, a delayed timer snaps the page to the nearest
 * section row. The snap is eased by a 16 ms step timer whose fields RevealTile also uses when it
 * centres a focused tile. Every pass is gated on Awake.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using Melrizo.Controls;
using Melrizo.Services;
using Melrizo.ViewModels;

namespace Melrizo.Views;

public partial class VaultView: UserControl
{
	/// <summary>
	/// Backs Model so XAML bindings see each replacement; only Attach and DetachModel set it.
	/// </summary>
	public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
		nameof(Model), typeof(VaultViewModel), typeof(VaultView));

	public VaultViewModel? Model
	{
		get => (VaultViewModel?)GetValue(ModelProperty);
		private set => SetValue(ModelProperty, value);
	}

	/// <summary>
	/// The window's MainViewModel, read in Attach; while it is null no model is built.
	/// </summary>
	private MainViewModel? _shell;
	/// <summary>
	/// Looked up by name in SectionList's template on every access, so it is null until the
	/// template applies; every page-scroll path tolerates that.
	/// </summary>
	private ScrollViewer? CollectionScroll
		=> SectionList.Template?.FindName("CollectionScroll", SectionList) as ScrollViewer;

	/// <summary>
	/// Gates cover passes, snapping and hero animation.
	/// </summary>
	private bool Awake => IsLoaded && IsVisible && !AppActivity.IsResting;

	private enum TouchAxis { Undecided, Sideways, UpDown }

	/// <summary>
	/// Shared by all shelves, so it assumes one drag at a time; it is reset when each drag starts
	/// and ends.
	/// </summary>
	private TouchAxis _touchAxis = TouchAxis.Undecided;
	/// <summary>
	/// Travel in device-independent units before a drag picks an axis: a drag of (5, 13) locks as
	/// UpDown because 13 ≥ 12 and 13 &gt; 5.
	/// </summary>
	private const double TouchLock = 12;
	/// <summary>
	/// Ease state read by SnapStep; SnapToRow and RevealTile both set it before starting _snapStep,
	/// so the later call replaces the earlier run.
	/// </summary>
	private double _snapFrom, _snapTo;
	private int _snapTick;
	/// <summary>
	/// Nine ticks of 16 ms gives an ease of roughly 144 ms.
	/// </summary>
	private const int SnapTicks = 9;

	/// <summary>
	/// Margin kept around a focused tile, both inside its shelf and on the page.
	/// </summary>
	private const double FocusRoom = 40;

	// A pad in use, or the keyboard as the last input device, asks for the centred reveal.
	private bool UsingController
		=> _shell?.ControllerInUse is true
		|| InputManager.Current.MostRecentInputDevice is KeyboardDevice;

	/// <summary>
	/// Schedule starts this only when it is idle, and the tick stops it, so a burst of events
	/// yields one UpdateCovers run 80 ms after the first event.
	/// </summary>
	private readonly DispatcherTimer _covers = new(DispatcherPriority.Background)
	{
		Interval = TimeSpan.FromMilliseconds(80)
	};

	// Loaded media tiles, each with the scroll viewer that clips it.
	private readonly Dictionary<VaultMedia, ScrollViewer?> _tiles = [];
	/// <summary>
	/// Games whose covers were restored at the last pass; the next pass releases those no longer in
	/// view.
	/// </summary>
	private readonly HashSet<GameViewModel> _shown = [];

	/// <summary>
	/// Reused across selections; AnimateHero reattaches them if the elements hold other transforms.
	/// </summary>
	private readonly TranslateTransform _heroTextShift = new();
	private readonly TranslateTransform _heroMediaShift = new();

	/// <summary>
	/// Delay after wheel or drag input; QueueSnap restarts it, so continued wheel turns postpone
	/// the snap.
	/// </summary>
	private readonly DispatcherTimer _snap = new(DispatcherPriority.Background)
	{
		Interval = TimeSpan.FromMilliseconds(140)
	};

	/// <summary>
	/// Render priority keeps the ease steps in step with frames.
	/// </summary>
	private readonly DispatcherTimer _snapStep = new(DispatcherPriority.Render)
	{
		Interval = TimeSpan.FromMilliseconds(16)
	};

	public VaultView()
	{
		InitializeComponent();
		Loaded += Load;
		Unloaded += Unload;
		// Before loading, Load does the attach; after that, a new DataContext rebuilds the model
		// around the new LibraryViewModel.
		DataContextChanged += (_, _) => { if (IsLoaded) Attach(); };
		IsVisibleChanged += (_, _) => ActivityChanged();
		SizeChanged += (_, _) => Schedule();
		// Stopping before the update lets a Schedule call made during the pass start a fresh run.
		_covers.Tick += (_, _) => { _covers.Stop(); UpdateCovers(); };
		_snap.Tick += (_, _) => { _snap.Stop(); SnapToRow(); };
		_snapStep.Tick += SnapStep;
	}

	private void Load(object sender, RoutedEventArgs e)
	{
		AppActivity.Changed += ActivityChanged;
		Attach();
	}

	private void Attach()
	{
		// Disposes any earlier model and unhooks its events, so reattaching never leaves two
		// models subscribed.
		DetachModel();
		_shell = Window.GetWindow(this)?.DataContext as MainViewModel;
		if (_shell is null) return;
		// The third argument is null when DataContext is not a LibraryViewModel.
		Model = new VaultViewModel(_shell, _shell.VaultCatalog, DataContext as LibraryViewModel);
		// Only VaultRoot gets the new model; the control's own DataContext stays the
		// LibraryViewModel.
		VaultRoot.DataContext = Model;
		Model.PlatformChanged += ScrollToPlatform;
		Model.PropertyChanged += ModelChanged;
		// Pushes the current Awake state to the new model and schedules a cover pass.
		ActivityChanged();
	}

	private void DetachModel()
	{
		if (Model is not { } old) return;
		old.PlatformChanged -= ScrollToPlatform;
		old.PropertyChanged -= ModelChanged;
		old.Dispose();
		Model = null;
		VaultRoot.DataContext = null;
	}

	private void Unload(object sender, RoutedEventArgs e)
	{
		AppActivity.Changed -= ActivityChanged;
		_covers.Stop();
		CancelSnap();
		// Tiles stop rendering and _shown is emptied before the tile map is cleared, since
		// ReleaseTiles walks _tiles.
		ReleaseTiles(releaseCovers: false);
		DetachModel();
		_tiles.Clear();
	}

	private void ActivityChanged()
	{
		Model?.SetActive(Awake);
		// Going inactive drops any pending pass and releases shown covers except the launching
		// game's.
		if (Awake) Schedule(); else { _covers.Stop(); ReleaseTiles(releaseCovers: true); }
	}

	private void Schedule()
	{
		if (Awake && !_covers.IsEnabled) _covers.Start();
	}

	private void MediaLoaded(object sender, RoutedEventArgs e)
	{
		// The indexer overwrites, so a tile that loads again is not listed twice; its clip viewer
		// is captured at load time.
		if (sender is VaultMedia tile) _tiles[tile] = ParentScroll(tile);
		Schedule();
	}

	private void MediaUnloaded(object sender, RoutedEventArgs e)
	{
		if (sender is VaultMedia tile)
		{
			_tiles.Remove(tile);
			tile.IsRenderingEnabled = false;
		}
		Schedule();
	}

	private void RowScrolled(object sender, ScrollChangedEventArgs e) => Schedule();

	private void ModelChanged(object? sender, PropertyChangedEventArgs e)
	{
		// Either change alters which hero and tiles show; only a new selection replays the hero
		// animation.
		if (e.PropertyName is nameof(VaultViewModel.Selected) or nameof(VaultViewModel.IsFocusLayout))
			Schedule();
		if (e.PropertyName == nameof(VaultViewModel.Selected))
			AnimateHero();
	}

	private void AnimateHero()
	{
		// Without motion, while inactive or with no selection, the hero simply keeps its resting
		// transform.
		if (!Motion.Enabled || !Awake || Model?.Selected is null) return;
		if (!ReferenceEquals(HeroText.RenderTransform, _heroTextShift))
			HeroText.RenderTransform = _heroTextShift;
		if (!ReferenceEquals(HeroMedia.RenderTransform, _heroMediaShift))
			HeroMedia.RenderTransform = _heroMediaShift;

		// Text slides in from 18 units left while fading up from 0.25; media rises from 22 units
		// below, if shown.
		Motion.Animate(_heroTextShift, TranslateTransform.XProperty, 0,
			260, from: -18);
		Motion.Animate(HeroText, OpacityProperty, 1,
			260, from: 0.25);
		if (HeroMedia.IsVisible)
		{
			Motion.Animate(_heroMediaShift, TranslateTransform.YProperty, 0,
				320, from: 22);
			Motion.Animate(HeroMedia, OpacityProperty, 1,
				280, from: 0.2);
		}
	}

	private void PlatformWheel(object sender, MouseWheelEventArgs e)
	{
		// With no overflow the event stays unhandled so the page scrolls instead; a wheel-up delta
		// of 120 moves the strip 120 units left.
		if (PlatformScroll.ScrollableWidth <= 0) return;
		PlatformScroll.ScrollToHorizontalOffset(PlatformScroll.HorizontalOffset - e.Delta);
		e.Handled = true;
	}

	// The touch handlers also receive manipulation events the scroll viewer has already
	// handled. A drag's axis is decided once it has travelled TouchLock; an up-down drag
	// is passed on to the page.
	private void RowLoaded(object sender, RoutedEventArgs e)
	{
		if (sender is not ScrollViewer scroll) return;
		// Removing first keeps a row that loads again from receiving each handler twice.
		scroll.RemoveHandler(UIElement.ManipulationStartedEvent, new EventHandler<ManipulationStartedEventArgs>(RowTouchStarted));
		scroll.RemoveHandler(UIElement.ManipulationDeltaEvent, new EventHandler<ManipulationDeltaEventArgs>(RowTouchMoved));
		scroll.RemoveHandler(UIElement.ManipulationCompletedEvent, new EventHandler<ManipulationCompletedEventArgs>(RowTouchEnded));
		// The scroll viewer marks manipulation events handled, so these handlers would otherwise
		// never run.
		scroll.AddHandler(UIElement.ManipulationStartedEvent, new EventHandler<ManipulationStartedEventArgs>(RowTouchStarted), handledEventsToo: true);
		scroll.AddHandler(UIElement.ManipulationDeltaEvent, new EventHandler<ManipulationDeltaEventArgs>(RowTouchMoved), handledEventsToo: true);
		scroll.AddHandler(UIElement.ManipulationCompletedEvent, new EventHandler<ManipulationCompletedEventArgs>(RowTouchEnded), handledEventsToo: true);
	}

	private void RowTouchStarted(object sender, ManipulationStartedEventArgs e)
	{
		// A new touch stops any pending or running snap so the page does not move under the
		// finger.
		CancelSnap();
		_touchAxis = TouchAxis.Undecided;
		if (sender is ScrollViewer scroll) scroll.PanningMode = PanningMode.Both;
	}

	private void RowTouchMoved(object sender, ManipulationDeltaEventArgs e)
	{
		if (sender is not ScrollViewer scroll) return;

		if (_touchAxis == TouchAxis.Undecided)
		{
			var travel = e.CumulativeManipulation.Translation;
			// Below the threshold nothing is decided and nothing scrolls.
			if (Math.Max(Math.Abs(travel.X), Math.Abs(travel.Y)) < TouchLock) return;

			// A tie goes to Sideways. Switching the shelf to VerticalOnly stops it from panning
			// sideways for the rest of the drag.
			_touchAxis = Math.Abs(travel.Y) > Math.Abs(travel.X) ? TouchAxis.UpDown : TouchAxis.Sideways;
			if (_touchAxis == TouchAxis.UpDown) scroll.PanningMode = PanningMode.VerticalOnly;

			// The vertical stretch so far belongs to the page, not to this shelf.
			if (CollectionScroll is { } page && _touchAxis == TouchAxis.UpDown)
				page.ScrollToVerticalOffset(page.VerticalOffset - travel.Y);
			return;
		}

		// After the lock, each delta moves the page directly: a finger moving up by 30 scrolls the
		// page down by 30.
		if (_touchAxis == TouchAxis.UpDown && CollectionScroll is { } pg)
			pg.ScrollToVerticalOffset(pg.VerticalOffset - e.DeltaManipulation.Translation.Y);
	}

	private void RowTouchEnded(object sender, ManipulationCompletedEventArgs e)
	{
		// Captured before the reset; SnapToRow bails out while the axis is still UpDown.
		var ended = _touchAxis;
		_touchAxis = TouchAxis.Undecided;
		if (sender is ScrollViewer scroll) scroll.PanningMode = PanningMode.Both;
		Schedule();
		if (ended == TouchAxis.UpDown) QueueSnap();
	}

	private void QueueSnap()
	{
		CancelSnap();
		_snap.Start();
	}

	private void CancelSnap()
	{
		_snap.Stop();
		_snapStep.Stop();
	}

	// Eases the page so that the section row nearest its top edge rests there.
	private void SnapToRow()
	{
		// Skipped while a vertical drag is still under way.
		if (!Awake || _touchAxis == TouchAxis.UpDown || Model is null) return;
		if (CollectionScroll is not { ViewportHeight: > 0 } scroll) return;

		double? gap = null;
		// Containers that are virtualized away or not loaded are skipped, as are rows that fail to
		// transform because they are no longer under the page.
		for (var index = 0; index < SectionList.Items.Count; index++)
		{
			if (SectionList.ItemContainerGenerator.ContainerFromIndex(index) is not FrameworkElement row
				|| !row.IsLoaded) continue;
			double top;
			try { top = row.TransformToAncestor(scroll).Transform(new Point(0, 0)).Y; }
			catch (InvalidOperationException) { continue; }
			// Keeps the row top with the smallest absolute distance: with rows at -130 and 90, 90
			// wins and the page moves down 90.
			if (gap is null || Math.Abs(top) < Math.Abs(gap.Value)) gap = top;
		}
		if (gap is not { } distance) return;

		var target = Math.Clamp(scroll.VerticalOffset + distance, 0, scroll.ScrollableHeight);
		// Moves of under 1.5 units are dropped to avoid jitter.
		if (Math.Abs(target - scroll.VerticalOffset) < 1.5) return;

		if (!Motion.Enabled)
		{
			scroll.ScrollToVerticalOffset(target);
			return;
		}
		_snapFrom = scroll.VerticalOffset;
		_snapTo = target;
		_snapTick = 0;
		_snapStep.Start();
	}

	private void SnapStep(object? sender, EventArgs e)
	{
		if (!Awake || CollectionScroll is not { } scroll) { _snapStep.Stop(); return; }
		// Cubic ease-out: at tick 3 linear is 1/3 and the factor is 1 - (2/3)^3 ≈ 0.70, so a run
		// from 0 to 300 sits near 211.
		var linear = Math.Min(1.0, ++_snapTick / (double)SnapTicks);
		scroll.ScrollToVerticalOffset(_snapFrom +
			(_snapTo - _snapFrom) * (1 - Math.Pow(1 - linear, 3)));
		if (linear >= 1) _snapStep.Stop();
	}

	/// <summary>
	/// Handling boundary feedback keeps the window from shifting when a pan hits a shelf's end.
	/// </summary>
	private void RowBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
		=> e.Handled = true;

	// With Ctrl held a wheel turn scrolls the shelf sideways; otherwise it scrolls the
	// page and snaps to the nearest section row once it stops.
	private void ShelfMouseWheel(object sender, MouseWheelEventArgs e)
	{
		if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && sender is ScrollViewer shelf)
		{
			shelf.ScrollToHorizontalOffset(shelf.HorizontalOffset - e.Delta);
			e.Handled = true;
			return;
		}
		// Handled so the shelf's own viewer does not also act on the wheel; each turn re-arms the
		// snap delay.
		if (CollectionScroll is not { } page) return;
		page.ScrollToVerticalOffset(page.VerticalOffset - e.Delta);
		e.Handled = true;
		QueueSnap();
	}

	private void GameFocused(object sender, KeyboardFocusChangedEventArgs e)
	{
		if (sender is not System.Windows.Controls.Button tile) return;
		if (tile.DataContext is not GameViewModel game) return;
		Model?.Select(game);
		// A pending snap would fight the reveal below.
		CancelSnap();
		RevealTile(tile, UsingController);
		Schedule();
	}

	// A tile's own bring-into-view requests are swallowed; GameFocused reveals it instead.
	private void TileBringIntoView(object sender, RequestBringIntoViewEventArgs e)
	{
		// Only requests targeting the tile itself are swallowed; requests from its descendants
		// still pass.
		if (ReferenceEquals(e.TargetObject, sender)) e.Handled = true;
	}

	// Moves a tile inside its shelf with FocusRoom to spare, or centres it there, and
	// then brings it into view on the page.
	private void RevealTile(Button tile, bool center)
	{
		if (!tile.IsLoaded || tile.ActualWidth <= 0) return;

		try
		{
			if (ParentScroll(tile) is { } shelf && shelf.ViewportWidth > 0)
			{
				var left = tile.TransformToAncestor(shelf).Transform(new Point(0, 0)).X;
				var x = shelf.HorizontalOffset;
				// Viewport 800, tile at 500 and 200 wide: centring adds 500 + 100 - 400 = 200.
				// Otherwise a tile at 10 shifts by -30, and one at 700 shifts by 700 + 200 + 40 -
				// 800 = 140.
				if (center) x += left + tile.ActualWidth / 2 - shelf.ViewportWidth / 2;
				else if (left < FocusRoom) x += left - FocusRoom;
				else if (left + tile.ActualWidth + FocusRoom > shelf.ViewportWidth)
					x += left + tile.ActualWidth + FocusRoom - shelf.ViewportWidth;
				shelf.ScrollToHorizontalOffset(Math.Clamp(x, 0, shelf.ScrollableWidth));
			}
			// Centring rests the tile's section row at the top of the page.
			if (center && CollectionScroll is { ViewportHeight: > 0 } anchoring
				&& RowTop(tile, anchoring) is { } toward)
			{
				var reach = Math.Clamp(anchoring.VerticalOffset + toward,
					0, anchoring.ScrollableHeight);
				if (Math.Abs(reach - anchoring.VerticalOffset) >= 1.5)
				{
					// Uses the same ease state as SnapToRow.
					if (!Motion.Enabled) anchoring.ScrollToVerticalOffset(reach);
					else
					{
						_snapFrom = anchoring.VerticalOffset;
						_snapTo = reach;
						_snapTick = 0;
						_snapStep.Start();
					}
				}

				// After centring, the minimal page adjustment below is skipped.
				return;
			}

			// Otherwise the page moves only as far as needed to show the tile with up to
			// FocusRoom around it.
			if (CollectionScroll is { ViewportHeight: > 0 } page)
			{
				var top = tile.TransformToAncestor(page).Transform(new Point(0, 0)).Y;
				// Room shrinks on short viewports: viewport 300 with a 260-high tile gives min(40,
				// 20) = 20.
				var room = Math.Min(FocusRoom, Math.Max(0, (page.ViewportHeight - tile.ActualHeight) / 2));

				double target;
				if (RowTop(tile, page) is { } rowTop &&
					top + tile.ActualHeight - rowTop + room <= page.ViewportHeight)
				{
					// The row fits down to this tile: keep its top in view.
					target = Math.Max(room, top - rowTop + 4);
				}
				else
				{
					target = room;
				}

				// The page scrolls up until the tile's top reaches target, or down until its
				// bottom has room below it.
				if (top < target)
					page.ScrollToVerticalOffset(Math.Max(0,
						page.VerticalOffset + top - target));
				else if (top + tile.ActualHeight + room > page.ViewportHeight)
					page.ScrollToVerticalOffset(Math.Min(page.ScrollableHeight,
						page.VerticalOffset + top + tile.ActualHeight + room
						- page.ViewportHeight));
			}
		}
		catch (InvalidOperationException)
		{
			// Layout moved under the focus; the next reveal lands on it.
		}
	}

	// Offset of the tile's section row from the top of the page, if the tile is in one.
	private static double? RowTop(DependencyObject tile, ScrollViewer page)
	{
		// The section row is the ContentPresenter holding a VaultSection directly inside a
		// VirtualizingStackPanel; a negative result means the row starts above the page top.
		for (var node = System.Windows.Media.VisualTreeHelper.GetParent(tile); node is not null;
			node = System.Windows.Media.VisualTreeHelper.GetParent(node))
		{
			if (node is ContentPresenter { DataContext: VaultSection _ } presenter
				&& System.Windows.Media.VisualTreeHelper.GetParent(presenter) is VirtualizingStackPanel)
				return presenter.TransformToAncestor(page).Transform(new Point(0, 0)).Y;
		}
		return null;
	}

	// A shelf that gets new data starts again at its left end.
	private void RowDataChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		if (sender is ScrollViewer scroll && !ReferenceEquals(e.OldValue, e.NewValue))
			scroll.ScrollToLeftEnd();
	}

	private void GameHovered(object sender, MouseEventArgs e)
	{
		// Hover changes the selection without moving focus or scrolling.
		if (sender is System.Windows.Controls.Button tile && tile.DataContext is GameViewModel game)
			Model?.Select(game);
	}

	private void ScrollToPlatform()
	{
		CancelSnap();
		CollectionScroll?.ScrollToTop();
		// Selecting All returns the tab strip to its start; otherwise the chosen tab is shown with
		// 40 units to spare on each side.
		if (Model?.IsAllSelected is true) PlatformScroll.ScrollToLeftEnd();
		else if (Model?.Filters.FirstOrDefault(f => f.IsSelected) is { } selected
			&& PlatformList.ItemContainerGenerator.ContainerFromItem(selected) is FrameworkElement tab)
			tab.BringIntoView(new Rect(-40, 0, tab.ActualWidth + 80, tab.ActualHeight));
		Schedule();
	}

	private void PlatformClicked(object sender, RoutedEventArgs e)
	{
		// Acts only when that tab holds keyboard focus while a controller is in use.
		if (sender is System.Windows.Controls.Button tab && tab.IsKeyboardFocused
			&& _shell?.ControllerInUse is true)
			FocusFirstTile();
	}

	public void CyclePlatform(int direction)
	{
		if (Model?.CyclePlatform(direction) is true) FocusFirstTile();
	}

	private void FocusFirstTile()
	{
		// Deferred to Loaded priority so containers for the new platform are laid out before tiles
		// are measured.
		Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
		{
			// A missing shell counts as blocked input.
			if (!Awake || _shell?.IsInputBlocked is not false || CollectionScroll is not { } page) return;

			Button? first = null;
			var firstAt = new Point(double.MaxValue, double.MaxValue);
			// Each visible media tile is traced up to its enclosing Button.
			foreach (var media in _tiles.Keys)
			{
				if (!InViewport(media, page)) continue;
				Button? tile = null;
				for (DependencyObject? node = media; node is not null && tile is null;
					tile = node as Button, node = System.Windows.Media.VisualTreeHelper.GetParent(node)) { }
				if (tile is null || !tile.IsVisible) continue;
				Point at;
				try { at = tile.TransformToAncestor(page).Transform(new Point(0, 0)); }
				catch (InvalidOperationException) { continue; }
				// Picks the topmost tile, treating tops within 1 unit as one row, then the
				// leftmost in that row.
				if (at.Y < firstAt.Y - 1 || Math.Abs(at.Y - firstAt.Y) <= 1 && at.X < firstAt.X)
					{ firstAt = at; first = tile; }
			}
			if (first is not null) { first.Focus(); Schedule(); }
		}));
	}

	private void UpdateCovers()
	{
		if (!Awake || CollectionScroll is not { } page) return;
		var now = new HashSet<GameViewModel>();

		// The hero's cover counts as shown only while its media area has height.
		if (HeroMedia.IsVisible && HeroMedia.ActualHeight > 0 && Model?.Selected is { } hero)
		{
			now.Add(hero);
			if (!_shown.Contains(hero)) hero.RestoreCover();
		}
		HeroMedia.IsRenderingEnabled = now.Count > 0;

		foreach (var (media, tileClip) in _tiles)
		{
			// Falls back to a fresh lookup when no clip viewer was found at load time.
			var clip = tileClip ?? ParentScroll(media);
			// A tile must lie within both the page and its own shelf viewport.
			var showing = InViewport(media, page) && InViewport(media, clip);
			if (showing && media.Game is { } game)
			{
				if (!_shown.Contains(game)) game.RestoreCover();
				now.Add(game);
			}
			media.IsRenderingEnabled = showing;
		}

		foreach (var game in _shown)
			if (!now.Contains(game) && !ReferenceEquals(game, _shell?.LaunchingGame)) game.ReleaseCover();
		_shown.Clear();
		_shown.UnionWith(now);
	}

	private void ReleaseTiles(bool releaseCovers = true)
	{
		HeroMedia.IsRenderingEnabled = false;
		foreach (var media in _tiles.Keys) media.IsRenderingEnabled = false;
		// Called with false, rendering stops but covers stay restored.
		if (releaseCovers)
			foreach (var game in _shown)
				if (!ReferenceEquals(game, _shell?.LaunchingGame)) game.ReleaseCover();
		_shown.Clear();
	}

	private static ScrollViewer? ParentScroll(DependencyObject child)
	{
		// Returns the nearest ScrollViewer ancestor, which for a tile is its shelf.
		for (var node = System.Windows.Media.VisualTreeHelper.GetParent(child); node is not null;
			node = System.Windows.Media.VisualTreeHelper.GetParent(node))
			if (node is ScrollViewer scroll) return scroll;
		return null;
	}

	private static bool InViewport(FrameworkElement element, ScrollViewer? clip)
	{
		// Unloaded, zero-width or unlaid-out cases count as hidden.
		if (clip is null || !element.IsLoaded || element.ActualWidth <= 0
			|| clip.ViewportWidth <= 0 || clip.ViewportHeight <= 0) return false;
		try
		{
			// A 12-unit margin counts near misses as visible: an element spanning -20 to -10 still
			// meets the rectangle that starts at -12.
			const double Margin = 12;
			var bounds = element.TransformToAncestor(clip).TransformBounds(
				new Rect(element.RenderSize));
			return bounds.IntersectsWith(new Rect(-Margin, -Margin,
				clip.ViewportWidth + Margin * 2, clip.ViewportHeight + Margin * 2));
		}
		catch (InvalidOperationException)
		{
			return false;
		}
	}
}
