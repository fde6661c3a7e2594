/*
 * Routes gamepad, keyboard, mouse and touch input into focus moves, scrolling, tab changes and
 * view-model commands, and keeps the layout scaled to the window. Attach wires a MainViewModel and
 * window service, subscribes to their events and starts an InputService whose presses arrive in
 * OnGamepadButton, while keys take a parallel path through OnPreviewKeyDown. Both paths meet in
 * MoveFocus, ScrollPage, JumpOrPage and GoBack, which search the visual trees under PageHost,
 * HeaderBar, Sidebar and DialogHost. UpdateUiScale writes the shared scale transform that
 * UpdateCardSize and UpdateCoverDecodeWidth then read back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Melrizo.Controls;
using Melrizo.Core;
using Melrizo.Services;
using Melrizo.ViewModels;
using Melrizo.Views;

namespace Melrizo;

public partial class MainWindow : Window
{
    /// <summary>Debug frame counter overlay. Toggled live.</summary>
    private readonly Stopwatch _meterClock = new();
    /// <summary>
    /// The user's toggle alone; the meter only runs while this is on and the app is not resting, as
    /// SyncFrameMeter decides.
    /// </summary>
    private bool _meterOn;
    /// <summary>
    /// Frames counted since the meter text was last written.
    /// </summary>
    private int _meterFrames;
    /// <summary>
    /// Longest gap between two frames, in milliseconds, within the current 500 ms window.
    /// </summary>
    private double _meterWorstMs;
    /// <summary>
    /// RenderingTime of the last frame counted; zero means no frame has been seen since the meter
    /// started.
    /// </summary>
    private TimeSpan _meterLastFrame;

    private void ToggleFrameMeter()
    {
        _meterOn = !_meterOn;
        // Re-evaluated at once so the toggle takes effect without waiting for an activation
        // change.
        SyncFrameMeter();
    }

    private void SyncFrameMeter()
    {
        // Detaching first leaves at most one subscription whatever the previous state, so repeated
        // calls from Activated and Deactivated never count each frame twice.
        CompositionTarget.Rendering -= OnMeterFrame;
        // Resting is set while the window is deactivated, so the meter stops counting while the
        // launcher sits in the background.
        var active = _meterOn && !AppActivity.IsResting;
        FrameMeter.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        if (active)
        {
            // A fresh window: counters, last frame and clock all restart together so the first
            // reading covers only frames seen from now on.
            _meterFrames = 0;
            _meterWorstMs = 0;
            _meterLastFrame = TimeSpan.Zero;
            _meterClock.Restart();
            FrameMeter.Text = "…";
            CompositionTarget.Rendering += OnMeterFrame;
        }
        else
        {
            // Reset stops the clock as well as zeroing it, so nothing ticks while the meter is
            // off.
            _meterClock.Reset();
        }
    }

    private void OnMeterFrame(object? sender, EventArgs e)
    {
        // Rendering can fire several times for one composed frame with the same RenderingTime;
        // those repeats return here, so each frame is counted once.
        if (e is not RenderingEventArgs args || args.RenderingTime == _meterLastFrame) return;
        // The first frame after a restart has no predecessor, so it only sets the baseline and no
        // gap is measured.
        if (_meterLastFrame != TimeSpan.Zero)
        {
            // Gap between consecutive frames, e.g. a RenderingTime of 1000.0 ms after 983.3 ms
            // gives 16.7 ms.
            var ms = (args.RenderingTime - _meterLastFrame).TotalMilliseconds;
            _meterWorstMs = Math.Max(_meterWorstMs, ms);
            // >50 ms is a dropped frame on every panel here;
            // logged while the meter runs so a frozen pad leaves evidence in the log.
            if (ms > 50) Log.Info($"Slow frame: {ms:0} ms (page {_vm?.SelectedTab.Key}, theme {UiThemes.Current})");
        }
        // Updated on every counted frame, including the first, so the next call measures from
        // here.
        _meterLastFrame = args.RenderingTime;
        _meterFrames++;
        var elapsed = _meterClock.Elapsed.TotalMilliseconds;
        // The text is rewritten at most about twice a second; until then frames only accumulate.
        if (elapsed < 500) return;
        // Hz + worst frame: the fps alone does not say whether the panel keeps up.
        FrameMeter.Text = Loc.F("{0} fps · {1} Hz · slowest frame {2} ms",
            Math.Round(_meterFrames * 1000 / elapsed), App.RefreshRate, Math.Round(_meterWorstMs, 1));
        // Opens the next window; the worst frame is per window, not since the meter was turned on.
        _meterFrames = 0;
        _meterWorstMs = 0;
        _meterClock.Restart();
    }

    /// <summary>A pad step is under way: the focus change it causes gives the move pulse,
    /// a step that lands nowhere gives the edge pulse.</summary>
    private bool _padStepOpen;
    /// <summary>
    /// Raised by each BeginPadStep; a deferred edge check compares it so a check left over from an
    /// older step does nothing once a newer step has started.
    /// </summary>
    private int _padStepId;
    /// <summary>
    /// The page element that had focus when Up carried the pad into the header; Down from the
    /// header returns to it if it is still usable.
    /// </summary>
    private UIElement? _pageFocusBeforeHeader;
    /// <summary>
    /// The page element that had focus when Left carried the pad into the sidebar; Right past the
    /// sidebar's last column returns to it.
    /// </summary>
    private UIElement? _pageFocusBeforeSidebar;

    /// <summary>
    /// NaN marks that no mouse position has been seen yet, so OnMouseUsed treats the first move as
    /// a baseline rather than as the mouse waking up.
    /// </summary>
    private Point _lastMouse = new(double.NaN, double.NaN);
    /// <summary>Long tap (550 ms, the Windows press-and-hold): opens the action panel.</summary>
    private const double LongPressMs = 550;
    /// <summary>
    /// How far, in window units on either axis, the finger may drift before the long press is
    /// abandoned.
    /// </summary>
    private const double LongPressSlop = 12;
    /// <summary>
    /// Created on the first touch and reused afterwards.
    /// </summary>
    private DispatcherTimer? _longPress;
    private Point _longPressStart;
    private DependencyObject? _longPressSource;
    /// <summary>
    /// Id of the touch device the pending long press follows; -1 means none is pending.
    /// </summary>
    private int _longPressTouch = -1;
    /// <summary>The long press already played its mouse-shaped sequence (hover, right-button
    /// press). The touch-up still synthesizes a mouse left-button up after it — and against a
    /// freshly opened modal, at the released finger's position (the action sheet sits right
    /// there) — so that one up is swallowed. Only this synthesized pair; a real click stays.</summary>
    private bool _swallowTouchUp;

    /// <summary>True while the pad is the thing in hand: the pointer sleeps and stays out of
    /// the picture until a real mouse move or click wakes it — the way PlayStation hides it
    /// under a controller, no matter where the pad's focus is.</summary>
    private bool _pointerHidden;
    /// <summary>
    /// Set by Attach; most handlers return early while it is null.
    /// </summary>
    private MainViewModel? _vm;
    private IWindowService? _windowService;
    private InputService? _input;
    /// <summary>
    /// Keyboard focus saved when a dialog opens, restored after the last dialog closes.
    /// </summary>
    private IInputElement? _focusBeforeDialog;
    /// <summary>
    /// Theme in force before the latest change, so OnThemeChanged can tell whether the Vault theme
    /// was just entered or left.
    /// </summary>
    private string _previousTheme = UiThemes.Current;
    /// <summary>
    /// Index of the tab last animated in, used to pick the slide direction of the next change.
    /// </summary>
    private int _lastTabIndex;
    /// <summary>
    /// One shared instance: UpdateUiScale changes its scale values in place and UpdateCardSize
    /// divides by them.
    /// </summary>
    private readonly ScaleTransform _uiScale = new(1, 1);
    private const double DesignWidth = 1280;
    private const double DesignHeight = 720;

    public MainWindow()
    {
        InitializeComponent();
        // The three section pages survive tab switches so that re-entering one is instant:
        // its hero image, row pictures and scroll offset are already exactly as the player left them.
        PageHost.KeepPage = page => page is HomeViewModel or LibraryViewModel or AppsViewModel;
        // The transform scales the whole layout, so the pages are laid out in design units at any
        // window size.
        RootGrid.LayoutTransform = _uiScale;
        // Below 1080 units of header width the Vault mark is squeezed to nothing; above, it may
        // take any width.
        HeaderBar.SizeChanged += (_, e) => VaultHeaderMark.MaxWidth =
            e.NewSize.Width < 1080 ? 0 : double.PositiveInfinity;
        // The scale is updated first because UpdateCardSize reads the window size back through it.
        SizeChanged += (_, _) => { UpdateUiScale(); UpdateCardSize(); };

        // Registered on the window, so a focus change on any element inside it arrives here,
        // including the ones a pad step causes.
        AddHandler(Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnAnyGotKeyboardFocus));
        PreviewKeyDown += OnPreviewKeyDown;
        // A movement under a panel the pad is using is the mouse waking up, full stop: the
        // pad's focus frame must not be painted over by a pointer that nothing touched.
        PreviewMouseMove += OnMouseUsed;
        // A genuine button press or wheel is unmistakably a mouse, movement or not.
        PreviewMouseDown += (_, e) => { if (!IsFromTouch(e)) OnRealMouse(); };
        // Touch is promoted to mouse events, so presses and wheels that carry a stylus device do
        // not count as the mouse.
        PreviewMouseWheel += (_, e) => { if (!IsFromTouch(e)) OnRealMouse(); };

        // Hold 550 ms on a touch screen and it is exactly the menu a right-click gives.
        SetUpTouch();

        // Right-click opens the same action panel as a long press or the pad's X.
        PreviewMouseRightButtonUp += OnPreviewMouseRightButtonUp;

        // Inertial scroll must stop dead at the edges — no bounce, no stretched covers.
        ManipulationBoundaryFeedback += (_, e) => e.Handled = true;

        // Undoes the window's subscriptions and stops the services it started: frame meter, pad
        // input, RadioPresence, downloads and the static theme and sizing events.
        Closed += (_, _) =>
        {
            CompositionTarget.Rendering -= OnMeterFrame;
            _input?.Dispose();
            RadioPresence.Stop();
            _vm?.Controller.Downloads.CancelAll();
            UiThemes.Changed -= OnThemeChanged;
            UiSizing.Changed -= OnSizingChanged;
        };
        UiThemes.Changed += OnThemeChanged;
        UiSizing.Changed += OnSizingChanged;
        HomeRow.SizesChanged += OnHomeSizesChanged;
        // Detached separately, next to its subscription.
        Closed += (_, _) => HomeRow.SizesChanged -= OnHomeSizesChanged;
    }

    /// <summary>Home-row size changes retune which decode size the visible covers need.</summary>
    private void OnHomeSizesChanged() => UpdateCoverDecodeWidth();

    /// <summary>
    /// Static: it writes only application resources, and is attached as a ControllerInUseChanged
    /// handler in Attach.
    /// </summary>
    private static void HideScrollBars(bool controllerInUse)
    {
        // Driven by explicit input, not a pointer-device census: touch can show up as Mouse,
        // so counting devices would keep the drag strip on exactly where it hurts.
        var resources = System.Windows.Application.Current.Resources;
        // With the pad in use the bars become invisible and stop taking hits, so a drag cannot
        // catch them either.
        resources["ScrollBarOpacity"] = controllerInUse ? 0.0 : 1.0;
        resources["ScrollBarHit"] = !controllerInUse;
    }

    private void OnSizingChanged()
    {
        // force makes UpdateCardSize rewrite every card resource even when width and height are
        // unchanged, since the sizing values feed more than those two.
        UpdateUiScale();
        UpdateCardSize(force: true);
    }

    /// <summary>Rebuilds the pages whose layout follows the theme: the home page, and the
    /// library when entering or leaving the Vault theme.</summary>
    private void OnThemeChanged()
    {
        // Home always rebuilds; the library only when either the new or the old theme is Vault,
        // e.g. a switch between Nebula and Hybrid rebuilds just the home page.
        PageHost.Rebuild(page => page is HomeViewModel
            || (page is LibraryViewModel && (UiThemes.Current == "Vault" || _previousTheme == "Vault")));
        // Must follow Rebuild, whose predicate reads the old value.
        _previousTheme = UiThemes.Current;
        UpdateCardSize(force: true);

        // The rebuilt page lost its focused element, so the pad is given the first usable one
        // again.
        FocusContent();
        RescueCoversSoon();
    }

    private void RescueCoversSoon()
    {
        // A cached DataContext swap (tab switch, theme switch, card open/close) does not
        // raise Loaded on the rebuilt cards, so their covers were only restored by incidental
        // layout changes. One deferred sweep covers every cause,
        // plus a late second pass for covers still being parsed in the background.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, RescueCovers);
        // A new one-shot timer per call; its tick stops it before sweeping, so it fires once.
        var late = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        late.Tick += (_, _) => { late.Stop(); RescueCovers(); };
        late.Start();
    }

    /// <summary>Restores the cover image of every game tile standing on screen. Fully-virtualized
    /// shelves build their containers after the page loaded, when the one-per-bind Loaded that
    /// originally raised the background parse can already have fired — the sweep raises it now.</summary>
    private void RescueCovers()
    {
        // Before load there is no screen area or tile to look at.
        if (!IsLoaded) return;
        // The window's own area, in the same coordinates the tile bounds are transformed into.
        var screen = new Rect(0, 0, ActualWidth, ActualHeight);
        // A game shown by several tiles is restored once; the same set gives the count that is
        // logged.
        var restored = new HashSet<GameViewModel>();

        void Walk(DependencyObject node)
        {
            var count = VisualTreeHelper.GetChildrenCount(node);
            for (var i = 0; i < count; i++)
            {
                // Hidden elements are skipped together with everything beneath them.
                if (VisualTreeHelper.GetChild(node, i) is not FrameworkElement child || !child.IsVisible)
                    continue;
                // A tile is the element where a game's DataContext starts: an element whose
                // context is the same object as its parent's only inherits it and is walked
                // through instead.
                if (child.DataContext is GameViewModel game
                    && !ReferenceEquals(child.DataContext, (child.Parent as FrameworkElement)?.DataContext)
                    && child.ActualWidth > 0)
                {
                    try
                    {
                        // TransformToAncestor throws InvalidOperationException for an element that
                        // is not a descendant of the window; such a tile is skipped.
                        var bounds = child.TransformToAncestor(this).TransformBounds(
                            new Rect(0, 0, child.ActualWidth, child.ActualHeight));
                        if (bounds.IntersectsWith(screen) && restored.Add(game)) game.RestoreCover();
                    }
                    catch (InvalidOperationException) { }
                    // The tile's own subtree is not searched, so nested parts of one tile are
                    // never counted again.
                    continue;
                }
                Walk(child);
            }
        }

        Walk(this);
        if (restored.Count > 0) Log.Info($"Covers on screen checked: {restored.Count}");
    }

    /// <summary>The custom launcher background's blur (Appearance setting).
    /// A slightly bigger image hides the soft edges the blur pulls in.</summary>
    private void ApplyBackdropBlur()
    {
        // Setting 1 gives a 14 px blur, 2 gives 30 px, anything else none; the 0.0 arm makes the
        // whole switch a double.
        var radius = (_vm?.Settings.BackdropBlur ?? 0) switch
        {
            1 => 14,
            2 => 30,
            _ => 0.0,
        };
        // No blur removes the effect entirely instead of leaving a zero-radius one.
        BackdropArt.Effect = radius > 0 ? new BlurEffect { Radius = radius, KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Performance } : null;
        // Growth rises with the radius, e.g. 30 px gives 1 + 30 / 400 = 1.075 on both axes;
        // without blur the image stays at 1.
        var growth = radius > 0 ? 1 + radius / 400.0 : 1.0;
        BackdropArtScale.ScaleX = growth;
        BackdropArtScale.ScaleY = growth;
    }

    public void BringToFront()
    {
        // Restored first, since Show and Activate alone do not lift a minimized window.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
        // Turning Topmost on and straight off again lifts the window above the others without
        // leaving it pinned there.
        Topmost = true;
        Topmost = false;
        WindowService.ForceForeground(this);
        Focus();
        // Focus moves to the page's first usable element once the dispatcher settles.
        FocusContent();
    }

    public void Attach(MainViewModel vm, IWindowService windowService)
    {
        _vm = vm;
        _windowService = windowService;
        DataContext = vm;

        // A tab change animates the new page, focuses it, pulses and rescues covers the cached
        // page may have lost.
        vm.TabChanged += (_, _) => { AnimateTabChange(); FocusContent(); Vibrate(InputService.Haptic.Tab); RescueCoversSoon(); };
        vm.DialogChanged += (_, _) => OnDialogChanged();
        vm.Settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "XboxTallCovers")
            {
                // Tall versus square covers change the card height, so the card resources are
                // rewritten even though the width is the same.
                UpdateCardSize(force: true);
                RescueCoversSoon();
            }
            else if (e.PropertyName == "BackdropBlur")
            {
                ApplyBackdropBlur();
            }
        };
        // Applied once here for the value already loaded; later changes arrive through the
        // PropertyChanged handler above.
        ApplyBackdropBlur();
        vm.LaunchingChanged += (_, _) => OnLaunchingChanged();
        vm.SearchRequested += (_, _) => StartSearchSoon();
        vm.PageFocusRequested += (_, _) => FocusContent();
        // A page that is already built takes no navigation: adding an app from the Apps page
        // itself must still land the pad on it.
        vm.Apps.AppsChanged += (_, _) => { if (vm.SelectedTab.Key == "apps") FocusContent(); };

        // Scroll bars step aside while a controller is in use.
        vm.ControllerInUseChanged += HideScrollBars;
        // Never leave a mouse cursor standing on an interface the pad is driving.
        vm.ControllerInUseChanged += inUse => { if (inUse) HidePointer(true); };

        // Static flag, set from the settings before the service is created.
        InputService.VibrationEnabled = vm.Settings.Vibration;
        _input = new InputService();
        // Pad input is gated to the focused window.
        _input.InputEnabled = IsActive;
        _input.ButtonPressed += OnGamepadButton;
        _input.ConnectionChanged += vm.SetControllerConnected;
        _input.Start();
        // SetResting runs before SyncFrameMeter so the meter reads the new resting state.
        Activated += (_, _) => { _input.InputEnabled = true; AppActivity.SetResting(false); SyncFrameMeter(); };
        Deactivated += (_, _) => { _input.InputEnabled = false; AppActivity.SetResting(true); SyncFrameMeter(); };

        // On load the card resources are written before InitializeAsync fills the pages, and focus
        // follows only once it completes.
        Loaded += async (_, _) =>
        {
            UpdateCardSize();
            await vm.InitializeAsync();
            FocusContent();
            // Owned-game refresh from the stores on every launcher start: new purchases and
            // completed installs appear without a manual trigger.
            vm.Controller.ScanStoresAsync(false);
        };
    }

    private void StartSearchSoon()
    {
        // Let the page on screen settle before pulling focus into the filter.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // Re-checked after the delay, since a dialog, the launch screen or a tab change may
            // have arrived in the meantime; only the library page opens its filter.
            if (_vm == null || _vm.IsInputBlocked || _vm.SelectedTab.Key != "library") return;
            // Wherever the page renders its filter: the sidebar's search field when the sidebar
            // shows, else the page's own search field.
            var box = Sidebar.IsVisible
                ? FindDescendant<TextBox>(Sidebar, t => TextEntry.GetGate(t) && t.IsVisible)
                : FindDescendant<TextBox>(PageHost, t => TextEntry.GetGate(t) && t.IsVisible);
            // No visible gated field found: nothing to start.
            if (box == null) return;
            TextEntry.Begin(box);
            // The on-screen keyboard only follows when editing really began, the pad is in use and
            // UsesTouchKeyboard allows it.
            if (TextEntry.GetIsEditing(box) && _vm.ControllerInUse && UsesTouchKeyboard()) TouchKeyboard.Show();
        };
        timer.Start();
    }

    /// <summary>Scales the content box to the window against the 1280x720 design size, times the
    /// interface scale setting, and tells the image loader the screen's size in device pixels.</summary>
    private void UpdateUiScale()
    {
        // Before the first layout the size is zero, and the scale would come out as zero.
        if (ActualWidth < 1 || ActualHeight < 1) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        // The screen size is passed in device pixels, e.g. a 1920 x 1080 window at 125 % DPI gives
        // 2400 x 1350.
        ImageLoader.SetScreen(ActualWidth * dpi.DpiScaleX, ActualHeight * dpi.DpiScaleY);
        // The tighter axis decides, e.g. 1000 x 720 gives min(0.78, 1.0) = 0.78 before the
        // interface setting; the result is held between 0.6 and 4.
        var scale = Math.Clamp(Math.Min(ActualWidth / DesignWidth, ActualHeight / DesignHeight) * UiSizing.Interface, 0.6, 4.0);
        scale = Math.Round(scale, 2);
        // Changes under half a hundredth are ignored after rounding, so small resizes trigger no
        // relayout.
        if (Math.Abs(_uiScale.ScaleX - scale) < 0.005) return;
        _uiScale.ScaleX = scale;
        _uiScale.ScaleY = scale;
    }

    /// <summary>Sizes the cards to the window, measured through the content box that
    /// UpdateUiScale stretches: the Xbox Ally theme fits its tiles to the width and height,
    /// the other themes step by window width; the covers setting scales both.</summary>
    private void UpdateCardSize(bool force = false)
    {
        // Window size in design units, e.g. 1920 wide at scale 1.5 gives 1280; the 0.1 floor keeps
        // the division away from zero.
        var width = ActualWidth / Math.Max(0.1, _uiScale.ScaleX);
        var height = ActualHeight / Math.Max(0.1, _uiScale.ScaleY);
        var xbox = UiThemes.Current == "Xbox Ally";
        // Tile height that still fits three rows under 230 units of chrome, e.g. 720 gives
        // floor(490 / 3) = 163.
        var heightFit = Math.Floor((height - 230) / 3);
        // Xbox Ally: 1280 wide gives (1280 - 210) / 7.92 = 135.1, under the 163 height fit,
        // floored to 135 within 110 to 240; other themes step to 150, 180 or 210 at the 900 and
        // 1500 widths.
        var cardWidth = xbox ? Math.Floor(Math.Clamp(Math.Min((width - 210) / 7.92, heightFit), 110, 240))
            : width < 900 ? 150 : width < 1500 ? 180 : 210;
        // The covers setting then scales the base, e.g. 180 at 1.2 gives 216; Xbox Ally also
        // floors and holds it within 90 to 300.
        cardWidth = xbox ? Math.Floor(Math.Clamp(cardWidth * UiSizing.Covers, 90, 300))
            : Math.Round(cardWidth * UiSizing.Covers);
        var xboxSquare = xbox && !(_vm?.Settings.XboxTallCovers ?? false);
        // Square tiles for Nebula and Hybrid, and for Xbox Ally unless tall covers are chosen;
        // every other case is 2:3 portrait.
        var square = xboxSquare || UiThemes.Current is "Nebula" or "Hybrid";
        var cardHeight = square
            ? cardWidth
            : cardWidth * 1.5;
        // The library tiles use the same base size, without the covers setting.
        var libraryCard = xbox ? Math.Floor(Math.Clamp(Math.Min((width - 210) / 7.92, heightFit), 110, 240))
            : width < 900 ? 150 : width < 1500 ? 180 : 210;
        var resources = System.Windows.Application.Current.Resources;
        void SetLib(string key, double value)
        {
            // Only writes a key whose value differs, since each write to an application resource
            // notifies every element using it.
            if (resources[key] is not double old || old != value) resources[key] = value;
        }
        SetLib("LibCardWidth", libraryCard);
        SetLib("LibCardHeight", square ? libraryCard : libraryCard * 1.5);
        // The library keys are settled before the early return below, so they follow the window
        // even when the home cards do not change.
        SetLib("LibPortraitCardHeight", Math.Round(libraryCard * 1.5));
        // Every key below derives from cardWidth, which equals CardWidth. When CardWidth and
        // CardHeight are unchanged, the rest is too. force is for theme, sizing and cover-shape
        // changes.
        if (!force
            && resources["CardWidth"] is double currentWidth && currentWidth == cardWidth
            && resources["CardHeight"] is double currentHeight && currentHeight == cardHeight) return;
        // Example for a card width of 180: WideTileWidth 376, XboxBigTile 346, XboxTopRowHeight
        // 362, XboxRowHeight 193.
        resources["CardWidth"] = cardWidth;
        resources["CardHeight"] = cardHeight;
        resources["PortraitCardHeight"] = Math.Round(cardWidth * 1.5);
        resources["WideTileWidth"] = cardWidth * 2 + 16;
        resources["XboxBigTile"] = Math.Round(cardWidth * 1.92);
        // The hero row uses the big tile's full height.
        resources["XboxTopRowHeight"] = Math.Round(cardWidth * 1.92) + 16;
        resources["XboxWideTile"] = cardWidth * 2 + 16;
        resources["XboxRowHeight"] = Math.Round(cardWidth * 1.07);
        // Passes the fresh width, since a caller that just computed it should not depend on
        // reading the resource back.
        UpdateCoverDecodeWidth(cardWidth);
    }

    /// <summary>Decode size of the on-screen covers: sharper than the 320 default once the
    /// largest rendered tile outgrows that many device pixels.</summary>
    /// <param name="cardWidth">Fresh card width when the caller just computed it;
    /// otherwise the current resource value is used.</param>
    private void UpdateCoverDecodeWidth(double? cardWidth = null)
    {
        // Without an argument the CardWidth resource is read, and 180 is used when that is missing
        // or not a double.
        var card = cardWidth ?? System.Windows.Application.Current.Resources["CardWidth"] as double? ?? 180;
        // Home-row tiles render as large as their theme's selected tile.
        var rowMax = UiThemes.Current switch
        {
            "Xbox Ally" => HomeRow.Res("XboxBigTile", card * 1.92),
            "Nebula" => HomeRow.Res("Ps5TileSelected", 172),
            "Hybrid" => HomeRow.Res("SwTile", 256),
            "Lumen" => HomeRow.Res("LuTileW", 220) * 1.06,
            "Melrizo" => HomeRow.Res("CarouselSelW", 200),
            "Modern" => HomeRow.Res("PdCardW", 150) * 1.10,
            _ => 0.0,
        };
        var topTile = Math.Max(rowMax, card);
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Device pixels rounded up to steps of 80 and held within 320 to 960, e.g. a 346 unit tile
        // at scale 1.5 and 125 % DPI is 648.75 px, giving 720.
        var target = (int)Math.Clamp(Math.Ceiling(topTile * _uiScale.ScaleX * dpi / 80) * 80, 320, 960);
        // A change of less than one 80 px step leaves the current decode width alone.
        if (Math.Abs(target - ImageLoader.CoverWidth) < 80) return; // under a bucket: re-decode only on real changes
        // Only growth reloads the covers; a smaller width is stored for later decodes while the
        // sharper images already loaded stay.
        var largerTarget = target > ImageLoader.CoverWidth;
        ImageLoader.CoverWidth = target;
        if (largerTarget) _vm?.ReloadCovers();
    }

    /// <summary>
    /// Usable means a visible, loaded FrameworkElement other than the window, so focus resting on
    /// the window counts as lost.
    /// </summary>
    private static bool IsUsable(IInputElement? element) =>
        element is FrameworkElement f && f is not Window && f.IsVisible && f.IsLoaded;

    /// <summary>
    /// VisualTreeHelper.GetParent only accepts visuals, so content elements such as text runs are
    /// climbed through their logical parent.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject d) =>
        d is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(d)
            : LogicalTreeHelper.GetParent(d);

    /// <summary>
    /// Depth-first in child order, checking each node before its children, so the first match in
    /// tree order wins; returns null when nothing matches.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root, Func<T, bool> match) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T found && match(found)) return found;
            if (FindDescendant(child, match) is { } deeper) return deeper;
        }
        return null;
    }

    /// <summary>
    /// Focuses the first usable control on the page once the dispatcher has settled.
    /// </summary>
    private void FocusContent() => Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () => FocusFirst(0));

    /// <summary>
    /// Collects visible, enabled, focusable buttons without looking inside them; the header and the
    /// sidebar both use it.
    /// </summary>
    private static void CollectHeaderButtons(DependencyObject parent, List<Button> into)
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is Button b && b.IsVisible && b.IsEnabled && b.Focusable) into.Add(b);
            else CollectHeaderButtons(child, into);
        }
    }

    /// <summary>
    /// Also requires IsLoaded, so buttons still being built are never given focus.
    /// </summary>
    private static bool CanFocus(ButtonBase b) =>
        b.IsVisible && b.IsEnabled && b.Focusable && b.IsLoaded;

    /// <summary>
    /// attempt counts retries while a library page's tiles are still being created.
    /// </summary>
    private void FocusFirst(int attempt)
    {
        // A dialog or the launch screen keeps the focus it has.
        if (_vm == null || _vm.IsDialogOpen || _vm.IsLaunching) return;
        // A search in progress owns the pad — pulling focus onto the first tile here
        // would abandon the typing field.
        if (Keyboard.FocusedElement is TextBox t && TextEntry.GetIsEditing(t)) return;
        // The Apps page: the app asked for, else the first app tile.
        if (_vm.SelectedTab.Key == "apps")
        {
            // FocusAppId is the app the page asked for; without one, or when its tile is not
            // focusable, the first app tile is taken.
            var wanted = _vm.Apps.FocusAppId;
            var focused = wanted == null ? null : FindDescendant<Button>(PageHost, b =>
                    b.DataContext is AppTileViewModel { Custom.Id: var id } && id == wanted && CanFocus(b));
            focused ??= FindDescendant<Button>(PageHost, b =>
                b.DataContext is AppTileViewModel && CanFocus(b));
            if (focused != null) { focused.Focus(); return; }
        }
        var library = _vm.CurrentLibrary;
        if (library != null)
        {
            // Any game tile of the page counts.
            var target = FindDescendant<Button>(PageHost,
                b => b.DataContext is GameViewModel && CanFocus(b));
            if (target != null) { target.Focus(); return; }
            // With games in the library but no tile yet, up to six retries 60 ms apart give the
            // page roughly 360 ms to build them.
            if (library.Games.Count > 0 && attempt < 6)
            {
                // The tiles may not be built yet: retry shortly.
                var retry = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
                retry.Tick += (_, _) => { retry.Stop(); FocusFirst(attempt + 1); };
                retry.Start();
                return;
            }
        }
        if (_vm.IsVaultTheme)
        {
            var tile = FindDescendant<Button>(PageHost, b => b.DataContext is GameViewModel && CanFocus(b));
            if (tile != null) { tile.Focus(); return; }
        }
        // Pages that navigate themselves (IDirectionalNavigation) take the focus whole.
        var hubRow = FindDescendant<FrameworkElement>(PageHost, e => e is IDirectionalNavigation && e.IsVisible);
        if (hubRow != null)
        {
            hubRow.Focus();
            return;
        }
        var firstControl = FindDescendant<ButtonBase>(PageHost, CanFocus);
        if (firstControl != null)
        {
            firstControl.Focus();
            return;
        }
        // No button anywhere: WPF's own traversal picks the first focusable element.
        PageHost.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
    }

    /// <summary>
    /// Puts the focus back on the game's tile (or the page) when it was lost, e.g. after the
    /// game left a favorites shelf. No-op while the dialog is open or a usable element has focus.
    /// </summary>
    private void EnsureFocus(GameViewModel? game)
    {
        // Deferred so the shelf the game left has been rebuilt before focus is checked.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            if (_vm?.IsDialogOpen == true || IsUsable(Keyboard.FocusedElement)) return;
            // The game's tile may still stand elsewhere on the page; if it is gone, the page's
            // first element is taken.
            var target = game == null ? null : FindDescendant<Button>(PageHost,
                b => ReferenceEquals(b.DataContext, game) && b.IsVisible);
            if (target != null) { target.Focus(); return; }
            FocusContent();
        });
    }

    // ---------------- gamepad ----------------

    private void OnGamepadButton(GamepadButton button)
    {
        if (_vm == null) return;
        // Every press marks the pad as the current input.
        _vm.NoteInput(true);
        if (_vm.IsLaunching)
        {
            // While a game launches, only B acts, hiding the launch screen; other buttons do
            // nothing.
            if (button == GamepadButton.B) _vm.HideLaunching();
            return;
        }
        var focused = Keyboard.FocusedElement as UIElement;
        var dialogOpen = _vm.IsDialogOpen;
        var field = TextEntry.FieldOf(focused);
        var editing = field != null && TextEntry.GetIsEditing(field);

        // While our on-screen keyboard is up it owns the pad; B or Start closes the field.
        if (editing && TouchKeyboard.ShownByMelrizo)
        {
            // The keyboard was closed from outside: the flag is forgotten and the press falls
            // through to normal handling.
            if (!TouchKeyboard.IsOpening && !TouchKeyboard.IsVisible())
            {
                TouchKeyboard.Forget();
            }
            else
            {
                if (button is GamepadButton.B or GamepadButton.Start)
                {
                    TextEntry.End(field!, true);
                    Vibrate(InputService.Haptic.Back);
                }
                return;
            }
        }

        // A self-navigating page gets the press first; when it cannot move or activate, e.g. at
        // its edge, the press goes on to the generic handling below.
        if (!dialogOpen && focused is IDirectionalNavigation navigation)
        {
            FocusNavigationDirection? direction = button switch
            {
                GamepadButton.Up => FocusNavigationDirection.Up,
                GamepadButton.Down => FocusNavigationDirection.Down,
                GamepadButton.Left => FocusNavigationDirection.Left,
                GamepadButton.Right => FocusNavigationDirection.Right,
                _ => null,
            };
            if (direction is { } step && navigation.Navigate(step))
            {
                Vibrate(InputService.Haptic.Move);
                return;
            }
            if (button == GamepadButton.A && navigation.Activate())
            {
                Vibrate(InputService.Haptic.Select);
                return;
            }
        }

        switch (button)
        {
            // Bumpers switch tabs only outside dialogs.
            case GamepadButton.LeftBumper:
                if (!dialogOpen) PadTab(-1);
                break;
            case GamepadButton.RightBumper:
                if (!dialogOpen) PadTab(1);
                break;
            case GamepadButton.Up:
                MoveFocusOrScroll(FocusNavigationDirection.Up);
                break;
            case GamepadButton.Down:
                MoveFocusOrScroll(FocusNavigationDirection.Down);
                break;
            case GamepadButton.Left:
                // Inside an open text field Left and Right move the caret; MoveCaret returns false
                // at the field's end after closing it, so focus moves on.
                if (!MoveCaret(-1))
                {
                    BeginPadStep();
                    MoveFocus(FocusNavigationDirection.Left);
                }
                break;
            case GamepadButton.Right:
                if (!MoveCaret(1))
                {
                    BeginPadStep();
                    MoveFocus(FocusNavigationDirection.Right);
                }
                break;
            case GamepadButton.ScrollUp:
                ScrollPage(-1, 120);
                break;
            case GamepadButton.ScrollDown:
                ScrollPage(1, 120);
                break;
            // A's order: an edit in progress ends, then a dialog that accepts the confirm button
            // accepts, then a field starts editing, else the focused element is invoked.
            case GamepadButton.A:
                if (editing)
                {
                    TextEntry.End(field!, true);
                }
                else if (_vm.Dialog is { AcceptsConfirmButton: true } dialog)
                {
                    dialog.Accept();
                }
                else if (field != null)
                {
                    TextEntry.Begin(field);
                    if (TextEntry.GetIsEditing(field) && UsesTouchKeyboard()) TouchKeyboard.Show();
                }
                else
                {
                    Activate(focused);
                }
                Vibrate(InputService.Haptic.Select);
                break;
            case GamepadButton.B:
                // B closes an edit first, otherwise steps back through GoBack.
                if (editing) TextEntry.End(field!, true);
                else GoBack();
                break;
            case GamepadButton.X:
                if (!dialogOpen && !editing) OpenActions(focused);
                break;
            case GamepadButton.Y:
                if (!dialogOpen && !editing) ToggleFavorite(focused);
                break;
            case GamepadButton.Start:
                if (!dialogOpen && !editing)
                {
                    _vm.ToggleSettings();
                    Vibrate(InputService.Haptic.Select);
                }
                break;
            case GamepadButton.Back:
                if (!dialogOpen && !editing) _vm.OpenSearchCommand.Execute(null);
                break;
            case GamepadButton.LeftTrigger:
                // Triggers jump between platforms, letter groups or settings sections, or
                // page-scroll.
                if (!dialogOpen) JumpOrPage(-1, focused);
                break;
            case GamepadButton.RightTrigger:
                if (!dialogOpen) JumpOrPage(1, focused);
                break;
            case GamepadButton.RightStick:
                // Allowed even with a dialog open or a field in edit.
                _vm.Settings.ShowControllerHints = !_vm.Settings.ShowControllerHints;
                Vibrate(InputService.Haptic.Select);
                break;
        }
    }

    /// <summary>
    /// Always and Off decide alone; any other value follows whether the device is a handheld, and
    /// false when there is no view model.
    /// </summary>
    private bool UsesTouchKeyboard() => _vm?.Settings.OnScreenKeyboard switch
    {
        "Always" => true,
        "Off" => false,
        _ => _vm?.Device.IsHandheld ?? false,
    };

    /// <summary>Triggers / page keys: next platform on Vault, next letter group in a library,
    /// next section in settings, otherwise a page of scrolling.</summary>
    private void JumpOrPage(int direction, UIElement? focused)
    {
        if (_vm == null) return;
        // On the Vault theme a visible VaultView takes the jump as a platform change.
        if (UiThemes.Current == "Vault")
        {
            var vault = FindDescendant<VaultView>(PageHost, v => v.IsVisible);
            if (vault != null)
            {
                vault.CyclePlatform(direction);
                return;
            }
        }
        var library = _vm.CurrentLibrary;
        // A library with games always ends here, even when Jump returns nothing, so it never falls
        // back to scrolling.
        if (library?.Games is { Count: > 0 })
        {
            var next = library.Jump(ResolveGame(focused), direction);
            if (next != null) FocusGame(next);
            return;
        }
        // The settings page only scrolls when no other section lies in that direction.
        if (_vm.SelectedTab.Key == "settings" && JumpSettingsSection(direction, focused)) return;
        ScrollPage(direction);
    }

    private bool JumpSettingsSection(int direction, UIElement? focused)
    {
        var settings = FindDescendant<SettingsView>(PageHost, v => v.IsVisible);
        if (settings == null) return false;
        var sections = settings.SectionPanels;
        if (sections.Count == 0) return false;
        // Index of the section holding the focus, or -1 when none does or nothing is focused.
        var current = focused == null ? -1 : sections.ToList().FindIndex(s => s.IsAncestorOf(focused));
        // Without a current section the jump goes to the first or last; otherwise it moves one and
        // stops at the ends, e.g. the last of four sections going forward gives itself again and
        // returns false.
        var target = current < 0
            ? (direction > 0 ? 0 : sections.Count - 1)
            : Math.Clamp(current + direction, 0, sections.Count - 1);
        if (target == current) return false;
        var button = FindDescendant<ButtonBase>(sections[target], CanFocus);
        if (button == null) return false;
        // Scrolls the section itself into view, not just the button, so its heading shows.
        sections[target].BringIntoView();
        button.Focus();
        Vibrate(InputService.Haptic.Move);
        return true;
    }

    private void FocusGame(GameViewModel game)
    {
        // Deferred so the tile Jump selected exists and is laid out first.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            var tile = FindDescendant<Button>(PageHost, b => ReferenceEquals(b.DataContext, game) && CanFocus(b));
            if (tile == null) return;
            tile.BringIntoView();
            tile.Focus();
        });
    }

    /// <summary>Up/down: move the focus; where it cannot move, scroll the page instead.</summary>
    private void MoveFocusOrScroll(FocusNavigationDirection direction)
    {
        var before = Keyboard.FocusedElement;
        BeginPadStep();
        // MoveFocus changes focus synchronously, so comparing with before tells whether the pad
        // found somewhere to go.
        MoveFocus(direction);
        if (ReferenceEquals(before, Keyboard.FocusedElement)
            && ScrollPage(direction == FocusNavigationDirection.Down ? 1 : -1, 160))
            _padStepOpen = false;
    }

    private void Vibrate(InputService.Haptic kind)
    {
        // Pulses only while the controller is the input in use.
        if (_vm?.ControllerInUse == true) InputService.Pulse(kind);
    }

    /// <summary>Opens a pad step; if no focus change closed it once layout settled, the step
    /// ran into an edge.</summary>
    private void BeginPadStep()
    {
        _padStepOpen = true;
        // The id ties the deferred check to this step alone.
        var id = ++_padStepId;
        // Loaded priority runs after layout has settled; if no focus change closed the step by
        // then, the press hit an edge.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (!_padStepOpen || _padStepId != id) return;
            _padStepOpen = false;
            Vibrate(InputService.Haptic.Edge);
        });
    }

    private void PadTab(int step)
    {
        if (_vm == null) return;
        var tab = _vm.SelectedTab;
        var side = _vm.SideKey;
        if (step < 0) _vm.PreviousTab();
        else _vm.NextTab();
        // Neither tab nor side section moved: the end of the list was reached.
        if (ReferenceEquals(tab, _vm.SelectedTab) && side == _vm.SideKey)
        {
            Vibrate(InputService.Haptic.Edge);
            return;
        }
        // A tab change pulses on its own; a side-section change alone pulses here.
        if (ReferenceEquals(tab, _vm.SelectedTab)) Vibrate(InputService.Haptic.Tab);
    }

    private ScrollViewer? FindScroller()
    {
        // With a dialog open only its own scroller counts, and only when it can scroll.
        if (_vm?.IsDialogOpen == true) return DialogScroll.ScrollableHeight > 0 ? DialogScroll : null;
        // The scroller around the focus first, otherwise the first scrollable one on the page.
        return ScrollerAround(Keyboard.FocusedElement as DependencyObject)
            ?? FindDescendant<ScrollViewer>(PageHost, sv => sv.IsVisible && sv.ScrollableHeight > 0
                && sv.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled);
    }

    private ScrollViewer? ScrollerAround(DependencyObject? element)
    {
        // Stops at PageHost, so scrollers outside the page are never chosen.
        for (var d = element; d != null && !ReferenceEquals(d, PageHost); d = ParentOf(d))
        {
            if (d is ScrollViewer sv && sv.ScrollableHeight > 0
                && sv.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled)
                return sv;
        }
        return null;
    }

    private bool ScrollPage(int direction, double? step = null)
    {
        var scroller = FindScroller();
        if (scroller == null) return false;
        // Without a step a page scroll is 85 % of the viewport, e.g. 510 for 600.
        var amount = step ?? scroller.ViewportHeight * 0.85;
        var offset = Math.Clamp(scroller.VerticalOffset + direction * amount, 0, scroller.ScrollableHeight);
        // Movement under half a pixel, i.e. already at the end, reports false so callers can treat
        // the press as an edge.
        if (Math.Abs(offset - scroller.VerticalOffset) < 0.5) return false;
        scroller.ScrollToVerticalOffset(offset);
        return true;
    }

    /// <summary>Left/right move the caret of an open text field; at its end the field closes
    /// and the pad moves on.</summary>
    private static bool MoveCaret(int delta)
    {
        // Only a gated text box that is being edited moves its caret; for anything else the arrow
        // moves focus.
        if (Keyboard.FocusedElement is not TextBox box || !TextEntry.GetGate(box) || !TextEntry.GetIsEditing(box))
            return false;
        var caret = box.CaretIndex;
        // With text selected the field never counts as at its edge, e.g. Right with "abc" and the
        // caret at 3 and no selection ends the edit and returns false.
        var atEdge = box.SelectionLength == 0 && (delta > 0 ? caret >= box.Text.Length : caret <= 0);
        if (atEdge)
        {
            TextEntry.End(box, true);
            return false;
        }
        // Clamped so the caret stays within the text.
        box.CaretIndex = Math.Clamp(caret + delta, 0, box.Text.Length);
        return true;
    }

    private void MoveFocus(FocusNavigationDirection direction)
    {
        // Without a usable focus the press only restores one: the dialog's first element or the
        // page's.
        if (Keyboard.FocusedElement is not UIElement element || !IsUsable(element))
        {
            if (_vm?.IsDialogOpen == true) DialogHost.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            else FocusContent();
            return;
        }
        var dialogOpen = _vm?.IsDialogOpen == true;
        var sideways = direction is FocusNavigationDirection.Left or FocusNavigationDirection.Right;

        // In the header Down returns to the page, Left and Right walk its buttons by position, and
        // Up does nothing.
        if (!dialogOpen && HeaderBar.IsAncestorOf(element))
        {
            if (direction == FocusNavigationDirection.Down)
            {
                var back = _pageFocusBeforeHeader;
                _pageFocusBeforeHeader = null;
                if (back != null && IsUsable(back) && PageHost.IsAncestorOf(back)) back.Focus();
                else FocusContent();
                return;
            }
            if (sideways)
            {
                var buttons = new List<Button>();
                CollectHeaderButtons(HeaderBar, buttons);
                // Ordered by their left edge in header coordinates, since tree order need not
                // match the on-screen order.
                buttons = buttons.OrderBy(b => b.TransformToAncestor(HeaderBar).Transform(new Point(0, 0)).X).ToList();
                var index = buttons.FindIndex(b => ReferenceEquals(b, element));
                var next = index + (direction == FocusNavigationDirection.Right ? 1 : -1);
                // At either end the focus stays.
                if (index >= 0 && next >= 0 && next < buttons.Count) buttons[next].Focus();
            }
            return;
        }

        // The sidebar has its own grid navigation.
        if (!dialogOpen && Sidebar.IsVisible && Sidebar.IsAncestorOf(element))
        {
            MoveInSidebar(element, direction);
            return;
        }

        // From a search field sideways to the button next to it on the same line.
        if (sideways && TextEntry.FieldOf(element) is { } field)
        {
            // The neighbour is searched only within the dialog or the page, whichever holds the
            // field.
            Visual scope = dialogOpen ? DialogHost : PageHost;
            if (scope.IsAncestorOf(field) && BesideField(field, direction, scope) is { } beside)
            {
                beside.Focus();
                return;
            }
        }

        // Down on a library page first asks the nearest LibraryView for the card beneath; the loop
        // stops after the first LibraryView ancestor.
        if (!dialogOpen && direction == FocusNavigationDirection.Down)
        {
            for (DependencyObject? d = element; d != null && !ReferenceEquals(d, PageHost); d = ParentOf(d))
            {
                if (d is not LibraryView library) continue;
                if (library.FocusCardBelow(element)) return;
                break;
            }
        }

        DependencyObject? predicted;
        // PredictFocus can throw InvalidOperationException; that is treated as no prediction.
        try
        {
            predicted = element.PredictFocus(direction);
        }
        catch (InvalidOperationException)
        {
            predicted = null;
        }

        var intoHeader = !dialogOpen && predicted != null && HeaderBar.IsAncestorOf(predicted);
        // The sidebar is entered only with Left, also when Left predicts nothing while it shows;
        // any other direction into it is swallowed.
        if ((!dialogOpen && predicted != null && Sidebar.IsAncestorOf(predicted))
            || (!dialogOpen && predicted == null && direction == FocusNavigationDirection.Left && Sidebar.IsVisible))
        {
            // The page element is remembered only when the sidebar actually took focus.
            if (direction == FocusNavigationDirection.Left && FocusSidebar()) _pageFocusBeforeSidebar = element;
            return;
        }
        // The header is entered only with Up, and the prediction must truly lie in the pressed
        // direction, or WPF could jump back to an element behind.
        if (predicted is UIElement nextElement
            && (!intoHeader || direction == FocusNavigationDirection.Up)
            && IsAhead(element, nextElement, direction))
        {
            if (intoHeader) _pageFocusBeforeHeader = element;
            nextElement.Focus();
            return;
        }
        // Content elements have no layout bounds to compare, so they are taken as predicted.
        if (predicted is ContentElement content)
        {
            content.Focus();
            return;
        }
        // Up with nowhere to go lands on the header's Wi-Fi or status button, remembering the page
        // element for the way back.
        if (direction == FocusNavigationDirection.Up && !dialogOpen)
        {
            var status = FindDescendant<Button>(HeaderBar, b =>
                b.Tag is "WifiButton" or "StatusButton" && b.IsVisible && b.IsEnabled);
            if (status != null)
            {
                _pageFocusBeforeHeader = element;
                status.Focus();
            }
        }
    }

    /// <summary>The nearest focusable button beside the text box, on its line, in the given direction.</summary>
    private ButtonBase? BesideField(TextBox box, FocusNavigationDirection direction, Visual scope)
    {
        Rect fieldBounds;
        try
        {
            // Bounds in window coordinates so field and buttons compare in one space; a field
            // outside the window returns null.
            fieldBounds = box.TransformToAncestor(this).TransformBounds(new Rect(box.RenderSize));
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        var candidates = new List<ButtonBase>();
        CollectFocusable(scope, candidates);
        ButtonBase? best = null;
        var bestGap = double.MaxValue;
        foreach (var candidate in candidates)
        {
            // Buttons inside the text box's own template are skipped.
            if (ReferenceEquals(candidate.TemplatedParent, box)) continue;
            Rect bounds;
            try
            {
                bounds = candidate.TransformToAncestor(this).TransformBounds(new Rect(candidate.RenderSize));
            }
            catch (InvalidOperationException)
            {
                continue;
            }
            var middle = bounds.Y + bounds.Height / 2;
            // Only buttons whose vertical centre lies within the field's height count as on its
            // line.
            if (middle < fieldBounds.Top || middle > fieldBounds.Bottom) continue;
            // Distance from the field's edge in the pressed direction, e.g. a field ending at 400
            // and a button starting at 408 gives 8.
            var gap = direction == FocusNavigationDirection.Right
                ? bounds.Left - fieldBounds.Right
                : fieldBounds.Left - bounds.Right;
            // Up to a pixel of overlap is still beside; otherwise the nearest button wins.
            if (gap < -1 || gap >= bestGap) continue;
            bestGap = gap;
            best = candidate;
        }
        return best;
    }

    /// <summary>
    /// Unlike CollectHeaderButtons it descends into buttons too and skips whole hidden subtrees.
    /// </summary>
    private static void CollectFocusable(DependencyObject parent, List<ButtonBase> into)
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is UIElement { IsVisible: false }) continue;
            if (child is ButtonBase b && CanFocus(b)) into.Add(b);
            CollectFocusable(child, into);
        }
    }

    /// <summary>Grid navigation inside the sidebar: buttons whose centres lie within 14 px of
    /// each other vertically form a row.</summary>
    private void MoveInSidebar(UIElement element, FocusNavigationDirection direction)
    {
        // Centre in sidebar coordinates, which the row and column grouping compare.
        Point CenterOf(Button b)
        {
            var r = b.TransformToAncestor(Sidebar).TransformBounds(new Rect(b.RenderSize));
            return new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
        }

        var buttons = new List<Button>();
        CollectHeaderButtons(Sidebar, buttons);
        var rows = new List<List<(Button Button, Point Center)>>();
        // Sorted by centre height, each button joins the current row while it is within 14 of the
        // row's first centre, e.g. centres 100, 110, 125 make rows {100, 110} and {125}.
        foreach (var item in buttons.Select(b => (Button: b, Center: CenterOf(b))).OrderBy(x => x.Center.Y))
        {
            if (rows.Count > 0 && Math.Abs(rows[^1][0].Center.Y - item.Center.Y) < 14)
            {
                rows[^1].Add(item);
                continue;
            }
            rows.Add(new List<(Button Button, Point Center)> { item });
        }
        // Within a row, left to right by centre.
        foreach (var row in rows) row.Sort((a, b) => a.Center.X.CompareTo(b.Center.X));

        var rowIndex = rows.FindIndex(r => r.Any(x => ReferenceEquals(x.Button, element)));
        // The focused element is not one of the collected buttons: nothing moves.
        if (rowIndex < 0) return;
        var current = rows[rowIndex];
        var column = current.FindIndex(x => ReferenceEquals(x.Button, element));

        switch (direction)
        {
            case FocusNavigationDirection.Left:
                if (column > 0) current[column - 1].Button.Focus();
                break;
            // Right past the row's last button leaves the sidebar for the remembered page element,
            // else the page's first element.
            case FocusNavigationDirection.Right:
                if (column < current.Count - 1)
                {
                    current[column + 1].Button.Focus();
                    return;
                }
                var back = _pageFocusBeforeSidebar;
                _pageFocusBeforeSidebar = null;
                if (back != null && IsUsable(back) && PageHost.IsAncestorOf(back)) back.Focus();
                else FocusContent();
                break;
            case FocusNavigationDirection.Up:
            case FocusNavigationDirection.Down:
                var targetRow = rowIndex + (direction == FocusNavigationDirection.Down ? 1 : -1);
                if (targetRow < 0 || targetRow >= rows.Count) break;
                var fromX = current[column].Center.X;
                // From a single-button row into a wider one the first button is taken; otherwise
                // the one horizontally nearest.
                var target = current.Count == 1 && rows[targetRow].Count > 1
                    ? rows[targetRow][0]
                    : rows[targetRow].OrderBy(x => Math.Abs(x.Center.X - fromX)).First();
                target.Button.Focus();
                break;
        }
    }

    private bool FocusSidebar()
    {
        if (_vm == null || !Sidebar.IsVisible) return false;
        // The selected item first, else the first button tagged SideItem.
        var target = FindDescendant<Button>(Sidebar, b => b.DataContext is SideNavItem { IsSelected: true } && CanFocus(b))
            ?? FindDescendant<Button>(Sidebar, b => b.Tag is "SideItem" && CanFocus(b));
        target?.Focus();
        return target != null;
    }

    /// <summary>Whether the predicted element really lies in the pressed direction.</summary>
    private bool IsAhead(UIElement from, UIElement next, FocusNavigationDirection direction)
    {
        // Compared by centres in window coordinates; when either element cannot be transformed the
        // prediction is accepted.
        Rect fromBounds, nextBounds;
        try
        {
            fromBounds = from.TransformToAncestor(this).TransformBounds(new Rect(from.RenderSize));
            nextBounds = next.TransformToAncestor(this).TransformBounds(new Rect(next.RenderSize));
        }
        catch (InvalidOperationException)
        {
            return true;
        }
        var fromX = fromBounds.X + fromBounds.Width / 2;
        var fromY = fromBounds.Y + fromBounds.Height / 2;
        var nextX = nextBounds.X + nextBounds.Width / 2;
        var nextY = nextBounds.Y + nextBounds.Height / 2;
        return direction switch
        {
            FocusNavigationDirection.Down => nextY > fromY + 0.5,
            FocusNavigationDirection.Up => nextY < fromY - 0.5,
            FocusNavigationDirection.Right => nextX > fromX + 0.5,
            FocusNavigationDirection.Left => nextX < fromX - 0.5,
            _ => true,
        };
    }

    private static void Activate(UIElement? element)
    {
        if (element == null) return;
        try
        {
            // Goes through UI automation so any control with an invoke pattern activates as if
            // clicked, and toggle controls flip.
            var peer = UIElementAutomationPeer.CreatePeerForElement(element);
            if (peer?.GetPattern(PatternInterface.Invoke) is IInvokeProvider invoke) invoke.Invoke();
            else if (peer?.GetPattern(PatternInterface.Toggle) is IToggleProvider toggle) toggle.Toggle();
        }
        catch (System.Windows.Automation.ElementNotEnabledException)
        {
        }
    }

    private void GoBack()
    {
        if (_vm == null) return;
        if (_vm.IsDialogOpen)
        {
            // A dialog can step back within itself first; only when it cannot does it close.
            if (_vm.Dialog?.StepBack() != true) _vm.CloseDialog();
            Vibrate(InputService.Haptic.Back);
            return;
        }
        if (_vm.IsInSettings)
        {
            _vm.LeaveSettings();
            Vibrate(InputService.Haptic.Back);
            return;
        }
        // On the home tab B does nothing and gives no pulse.
        if (_vm.SelectedTab.Key != "home")
        {
            _vm.SelectTab("home");
            Vibrate(InputService.Haptic.Back);
        }
    }

    private static GameViewModel? ResolveGame(UIElement? focused)
    {
        // A self-navigating page reports its own current game.
        if (focused is IDirectionalNavigation navigation) return navigation.CurrentGame;
        // These named tiles and SwCircle-tagged elements yield no game, whatever context they
        // carry.
        if (focused is FrameworkElement { Name: "LibraryTile" or "OpenLibraryButton" or "AddTile" }) return null;
        if (focused is FrameworkElement { Tag: "SwCircle" }) return null;
        // The home page's featured game and the Vault's selected game stand in when the focus sits
        // on the page itself.
        return (focused as FrameworkElement)?.DataContext switch
        {
            GameViewModel game => game,
            HomeViewModel home => home.Featured,
            VaultViewModel vault => vault.Selected,
            _ => null,
        };
    }

    private void OpenActions(UIElement? focused)
    {
        if (_vm == null) return;
        var game = ResolveGame(focused);
        if (game != null)
        {
            _vm.Controller.ShowActions(game);
            return;
        }
        // Without a game, an app tile opens its manage command, if it has one.
        if ((focused as FrameworkElement)?.DataContext is AppTileViewModel tile) tile.ManageCommand?.Execute(null);
    }

    private void ToggleFavorite(UIElement? focused)
    {
        var game = ResolveGame(focused);
        if (game == null) return;
        game.ToggleFavorite();
        // Favoriting can take the tile off a favorites shelf, so focus is put back afterwards.
        EnsureFocus(game);
    }

    // ---------------- mouse and keyboard ----------------

    private void OnMouseUsed(object sender, MouseEventArgs e)
    {
        if (_vm == null) return;
        var position = e.GetPosition(this);
        // Touch records its position without waking the mouse, so the next real move is measured
        // from where the finger was.
        if (IsFromTouch(e))
        {
            _lastMouse = position;
            return;
        }
        var first = double.IsNaN(_lastMouse.X);
        // Jitter under 3 units on both axes is ignored.
        if (!first && Math.Abs(position.X - _lastMouse.X) < 3 && Math.Abs(position.Y - _lastMouse.Y) < 3) return;
        _lastMouse = position;
        // The first position seen is only a baseline.
        if (!first) OnRealMouse();
    }

    private void OnRealMouse()
    {
        HidePointer(false);
        // Marks the keyboard and mouse as the current input.
        _vm?.NoteInput(false);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The window service is needed for full screen, so without it no key is handled.
        if (_vm == null || _windowService == null) return;
        _vm.NoteInput(false);
        var focused = Keyboard.FocusedElement;
        var field = TextEntry.FieldOf(focused);
        var editing = field != null && TextEntry.GetIsEditing(field);
        // Any text field counts, being edited or not; Left, Right, X and Y then stay with the text
        // box.
        var inTextBox = field != null || focused is TextBox;
        var dialogOpen = _vm.IsDialogOpen;
        var modifiers = Keyboard.Modifiers;

        // F11 and F3 act even during a launch or an edit.
        if (e.Key == Key.F11)
        {
            _windowService.ToggleFullscreen();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F3 && !e.IsRepeat)
        {
            ToggleFrameMeter();
            e.Handled = true;
            return;
        }
        // During a launch every key is swallowed; Escape also hides the launch screen.
        if (_vm.IsLaunching)
        {
            if (e.Key == Key.Escape) _vm.HideLaunching();
            e.Handled = true;
            return;
        }
        // Escape ends an edit, steps back in a dialog or closes it, otherwise goes back.
        if (e.Key == Key.Escape)
        {
            if (editing) TextEntry.End(field!, true);
            else if (dialogOpen)
            {
                if (_vm.Dialog?.StepBack() != true) _vm.CloseDialog();
            }
            else GoBack();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F5 && !dialogOpen)
        {
            // Held keys repeat but refresh only once.
            if (!e.IsRepeat) _vm.Controller.RefreshLibraryAsync();
            e.Handled = true;
            return;
        }
        // From here on an edit in progress keeps its keys.
        if (editing) return;

        if (e.Key == Key.Enter && modifiers == ModifierKeys.None && dialogOpen
            && _vm.Dialog is { AcceptsConfirmButton: true } dialog)
        {
            if (!e.IsRepeat) dialog.Accept();
            e.Handled = true;
            return;
        }
        // Enter on a button is handled here, so repeats never reach it.
        if (e.Key == Key.Enter && modifiers == ModifierKeys.None && focused is ButtonBase)
        {
            if (!e.IsRepeat) Activate(focused as UIElement);
            e.Handled = true;
            return;
        }
        if (!dialogOpen && modifiers == ModifierKeys.None && focused is IDirectionalNavigation navigation
            && e.Key is Key.Enter or Key.Left or Key.Up or Key.Right or Key.Down)
        {
            if (e.Key == Key.Enter)
            {
                navigation.Activate();
            }
            else
            {
                navigation.Navigate(e.Key switch
                {
                    Key.Up => FocusNavigationDirection.Up,
                    Key.Down => FocusNavigationDirection.Down,
                    Key.Left => FocusNavigationDirection.Left,
                    _ => FocusNavigationDirection.Right,
                });
            }
            e.Handled = true;
            return;
        }
        // Up and Down with no modifier are taken even in a text box that is not being edited.
        if (e.Key is Key.Up or Key.Down && modifiers == ModifierKeys.None)
        {
            MoveFocusOrScroll(e.Key == Key.Down ? FocusNavigationDirection.Down : FocusNavigationDirection.Up);
            e.Handled = true;
            return;
        }
        if (e.Key is Key.Left or Key.Right && modifiers == ModifierKeys.None && !inTextBox)
        {
            MoveFocus(e.Key == Key.Right ? FocusNavigationDirection.Right : FocusNavigationDirection.Left);
            e.Handled = true;
            return;
        }
        if (e.Key is Key.PageUp or Key.PageDown && modifiers == ModifierKeys.None)
        {
            var direction = e.Key == Key.PageDown ? 1 : -1;
            if (dialogOpen) ScrollPage(direction);
            else JumpOrPage(direction, focused as UIElement);
            e.Handled = true;
            return;
        }
        // The shortcuts below act only outside dialogs.
        if (dialogOpen) return;

        if (e.Key == Key.F && modifiers == ModifierKeys.Control)
        {
            _vm.OpenSearchCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Tab && modifiers == ModifierKeys.Control)
        {
            _vm.NextTab();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Tab && modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            _vm.PreviousTab();
            e.Handled = true;
            return;
        }
        if (modifiers == ModifierKeys.Control && e.Key >= Key.D1 && e.Key <= Key.D9)
        {
            // Ctrl+1 to Ctrl+9 pick a tab by position, e.g. Ctrl+3 gives index 2; a number beyond
            // the tab count is still swallowed.
            var index = e.Key - Key.D1;
            if (index < _vm.Tabs.Count) _vm.SelectTab(_vm.Tabs[index]);
            e.Handled = true;
            return;
        }
        if (!inTextBox && modifiers == ModifierKeys.None && e.Key == Key.Y)
        {
            ToggleFavorite(focused as UIElement);
            e.Handled = true;
            return;
        }
        if (!inTextBox && modifiers == ModifierKeys.None && e.Key == Key.X)
        {
            OpenActions(focused as UIElement);
            e.Handled = true;
        }
    }

    private void OnPreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Blocked input or a source that is not a DependencyObject lets the click through
        // untouched.
        if (_vm == null || _vm.IsInputBlocked || e.OriginalSource is not DependencyObject source) return;
        if (OpenMenuFor(source)) e.Handled = true;
    }

    // ---------------- animation ----------------

    private void AnimateTabChange()
    {
        if (_vm == null) return;
        var index = _vm.Tabs.IndexOf(_vm.SelectedTab);
        // Sign of the index change, e.g. from tab 1 to tab 3 gives +1; the sideways profile then
        // passes 36, going back -36.
        var direction = Math.Sign(index - _lastTabIndex);
        _lastTabIndex = index;
        var profile = Motion.Profile;
        Motion.Animate(PageHost, OpacityProperty, 1, profile.PageMs, 0);
        Motion.Animate(PageShift, TranslateTransform.XProperty, 0, profile.PageMs,
            profile.Page == PageTransition.SlideSideways ? direction * 36 : 0);
        Motion.Animate(PageShift, TranslateTransform.YProperty, 0, profile.PageMs,
            profile.Page == PageTransition.RiseAndFade ? 28 : 0);
    }

    private void AnimateDialogIn()
    {
        var profile = Motion.Profile;
        // The overlay uses a fixed 180 ms; the panel follows the motion profile.
        Motion.Animate(DialogOverlay, OpacityProperty, 1, 180, 0);
        Motion.Animate(DialogHost, OpacityProperty, 1, profile.DialogMs, 0);
        Motion.Animate(DialogScale, ScaleTransform.ScaleXProperty, 1, profile.DialogMs, profile.DialogStartScale);
        Motion.Animate(DialogScale, ScaleTransform.ScaleYProperty, 1, profile.DialogMs, profile.DialogStartScale);
        Motion.Animate(DialogShift, TranslateTransform.YProperty, 0, profile.DialogMs, profile.DialogRise);
    }

    private void OnLaunchingChanged()
    {
        var vm = _vm;
        if (vm == null) return;
        if (vm.IsLaunching)
        {
            LaunchOverlay.Visibility = Visibility.Visible;
            Motion.Animate(LaunchOverlay, OpacityProperty, 1, 260, 0);
            var vaultScene = false;
            // The Vault scene is tried only on the Vault theme with a launching game; a failure is
            // logged and the standard screen shows instead.
            if (vm.IsVaultTheme && vm.LaunchingGame is { } game)
            {
                try
                {
                    vaultScene = VaultLaunchPane.Start(game);
                }
                catch (Exception ex)
                {
                    Log.Error("Vault insertion scene could not be created; using the regular launch screen", ex);
                    VaultLaunchPane.Stop();
                }
            }
            VaultLaunchPane.Visibility = vaultScene ? Visibility.Visible : Visibility.Collapsed;
            StandardLaunchContent.Visibility = vaultScene ? Visibility.Collapsed : Visibility.Visible;
            if (vaultScene) return;
            Motion.Animate(LaunchScale, ScaleTransform.ScaleXProperty, 1, 420, 0.86);
            Motion.Animate(LaunchScale, ScaleTransform.ScaleYProperty, 1, 420, 0.86);
            Motion.Set(LaunchBarShift, TranslateTransform.XProperty, 85);
            // The endless sweep only runs when motion is enabled; otherwise the bar stays at the
            // fixed position set above.
            if (Motion.Enabled)
            {
                var sweep = new DoubleAnimation(-90, 260, TimeSpan.FromMilliseconds(1100))
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                };
                LaunchBarShift.BeginAnimation(TranslateTransform.XProperty, sweep);
            }
            return;
        }
        VaultLaunchPane.Stop();
        // Nothing to fade when the overlay is not showing.
        if (LaunchOverlay.Visibility != Visibility.Visible) return;
        Motion.Animate(LaunchOverlay, OpacityProperty, 0, 240, null, () =>
        {
            // A new launch during the 240 ms fade keeps the overlay.
            if (vm.IsLaunching) return;
            Motion.Set(LaunchBarShift, TranslateTransform.XProperty, 85);
            LaunchOverlay.Visibility = Visibility.Collapsed;
        });
    }

    private void LaunchOverlay_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A click on the overlay hides the launch screen.
        _vm?.HideLaunching();
        e.Handled = true;
    }

    // ---------------- touch ----------------

    private void SetUpTouch()
    {
        // The system press-and-hold and flicks are turned off, so the long press timer alone
        // decides.
        Stylus.SetIsPressAndHoldEnabled(this, false);
        Stylus.SetIsFlicksEnabled(this, false);
        PreviewTouchDown += OnPreviewTouchDown;
        PreviewTouchMove += OnPreviewTouchMove;
        // Lifting the tracked finger, or losing its capture, before the timer fires cancels the
        // long press.
        PreviewTouchUp += (_, e) => { if (e.TouchDevice.Id == _longPressTouch) CancelLongPress(); };
        LostTouchCapture += (_, e) => { if (e.TouchDevice.Id == _longPressTouch) CancelLongPress(); };
        PreviewMouseLeftButtonUp += (_, e) =>
        {
            // Only the touch-promoted up is swallowed, and only once.
            if (!_swallowTouchUp || !IsFromTouch(e)) return;
            _swallowTouchUp = false;
            e.Handled = true;
        };
    }

    /// <summary>
    /// Mouse events promoted from touch or pen carry a stylus device; a real mouse's do not.
    /// </summary>
    private static bool IsFromTouch(MouseEventArgs e) => e.StylusDevice != null;

    private void HidePointer(bool hide)
    {
        if (_pointerHidden == hide) return;
        _pointerHidden = hide;
        // OverrideCursor applies application-wide; the guard above skips redundant writes.
        Mouse.OverrideCursor = hide ? Cursors.None : null;
    }

    private void OnPreviewTouchDown(object? sender, TouchEventArgs e)
    {
        HidePointer(true);
        // A new touch ends any pending swallow from an earlier long press.
        _swallowTouchUp = false;
        // A second finger cancels the long press.
        if (_longPressTouch >= 0)
        {
            CancelLongPress();
            return;
        }
        // No long press while input is blocked.
        if (_vm == null || _vm.IsInputBlocked) return;
        _longPressTouch = e.TouchDevice.Id;
        _longPressStart = e.GetTouchPoint(this).Position;
        _longPressSource = e.OriginalSource as DependencyObject;
        _longPress ??= CreateLongPressTimer();
        // Stop before Start restarts the full 550 ms for this finger.
        _longPress.Stop();
        _longPress.Start();
    }

    private void OnPreviewTouchMove(object? sender, TouchEventArgs e)
    {
        if (e.TouchDevice.Id != _longPressTouch) return;
        var position = e.GetTouchPoint(this).Position;
        // Drifting more than 12 units on either axis, e.g. from x 100 to 113, cancels.
        if (Math.Abs(position.X - _longPressStart.X) > LongPressSlop
            || Math.Abs(position.Y - _longPressStart.Y) > LongPressSlop)
            CancelLongPress();
    }

    private DispatcherTimer CreateLongPressTimer()
    {
        // Input priority lets the tick run ahead of normal dispatcher work.
        var timer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(LongPressMs),
        };
        timer.Tick += (_, _) =>
        {
            // Read before CancelLongPress clears it.
            var source = _longPressSource;
            CancelLongPress();
            if (source == null || _vm == null || _vm.IsInputBlocked) return;
            // Any mouse capture the promoted touch started is released before the menu opens.
            Mouse.Capture(null);
            if (OpenMenuFor(source))
            {
                // The finger's later lift would arrive as a left-button up on the newly opened
                // panel, so it is swallowed.
                _swallowTouchUp = true;
                Vibrate(InputService.Haptic.Select);
            }
        };
        return timer;
    }

    private void CancelLongPress()
    {
        _longPress?.Stop();
        _longPressTouch = -1;
        _longPressSource = null;
    }

    /// <summary>The context menu of the tile under the pointer or finger: game actions, or the
    /// app tile's manage command.</summary>
    private bool OpenMenuFor(DependencyObject source)
    {
        if (_vm == null) return false;
        // Climbs through ParentOf so a start on a text run or other content element still reaches
        // its tile.
        for (DependencyObject? d = source; d != null; d = ParentOf(d))
        {
            if (d is Button { DataContext: GameViewModel game })
            {
                _vm.Controller.ShowActions(game);
                return true;
            }
            if (d is Button { DataContext: AppTileViewModel { ManageCommand: { } manage } })
            {
                manage.Execute(null);
                return true;
            }
        }
        return false;
    }

    // ---------------- dialogs (modal) ----------------

    private void OnDialogChanged()
    {
        if (_vm == null) return;
        // The watched dialog is switched before anything else so scrim and alignment fit the new
        // dialog.
        WatchDialog(_vm.Dialog);
        if (_vm.Dialog != null)
        {
            Vibrate(InputService.Haptic.Open);
            AnimateDialogIn();
            // Kept from the first dialog when one replaces another, so closing returns to the
            // page.
            _focusBeforeDialog ??= Keyboard.FocusedElement;
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
            {
                // Re-checked after the deferral, since the dialog may already be gone.
                if (_vm.Dialog != null) DialogHost.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            });
            return;
        }
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            // A new dialog opened meanwhile keeps focus; only after the last one closes is the old
            // focus restored.
            if (_vm.Dialog != null) return;
            var previous = _focusBeforeDialog;
            _focusBeforeDialog = null;
            // The saved element must still be usable, else the page's first element takes focus.
            if (IsUsable(previous)) Keyboard.Focus(previous);
            else FocusContent();
        });
    }

    private DialogViewModel? _watchedDialog;
    private bool _dialogShowsBehind;
    /// <summary>
    /// Scrim opacity while the dialog lets the interface show behind it.
    /// </summary>
    private const double ScrimBehindOpacity = 0.24;

    private void WatchDialog(DialogViewModel? dialog)
    {
        // The same dialog again changes nothing, so a running scrim animation is not cut short.
        if (ReferenceEquals(dialog, _watchedDialog)) return;
        if (_watchedDialog != null) _watchedDialog.PropertyChanged -= OnWatchedDialogPropertyChanged;
        _watchedDialog = dialog;
        if (dialog != null) dialog.PropertyChanged += OnWatchedDialogPropertyChanged;
        _dialogShowsBehind = dialog?.ShowsInterfaceBehind == true;
        // Clearing the animation first lets the local opacity below take effect.
        DialogScrim.BeginAnimation(OpacityProperty, null);
        DialogScrim.Opacity = _dialogShowsBehind ? ScrimBehindOpacity : 1;
        // A dialog that shows the interface behind sits at the bottom; others are centred.
        DialogScroll.VerticalAlignment = _dialogShowsBehind
            ? VerticalAlignment.Bottom : VerticalAlignment.Center;
    }

    private void OnWatchedDialogPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Events from a dialog no longer watched are ignored.
        if (e.PropertyName != nameof(DialogViewModel.ShowsInterfaceBehind)
            || sender != _watchedDialog) return;
        var behind = _watchedDialog?.ShowsInterfaceBehind == true;
        if (behind == _dialogShowsBehind) return;
        _dialogShowsBehind = behind;
        Motion.Animate(DialogScrim, OpacityProperty, behind ? ScrimBehindOpacity : 1, 320);
        // The panel fades out, swaps its alignment, then fades and rises back in.
        Motion.Animate(DialogHost, OpacityProperty, 0, 120, null, () =>
        {
            if (_dialogShowsBehind != behind) return; // dialog replaced mid-animation
            DialogScroll.VerticalAlignment = behind
                ? VerticalAlignment.Bottom : VerticalAlignment.Center;
            Motion.Animate(DialogHost, OpacityProperty, 1, 220, 0);
            Motion.Animate(DialogShift, TranslateTransform.YProperty, 0, 260, 28);
        });
    }

    private void OnAnyGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Any focus change while a pad step is open closes it with a move pulse.
        if (_padStepOpen)
        {
            _padStepOpen = false;
            Vibrate(InputService.Haptic.Move);
        }
        if (_vm == null || _vm.IsInputBlocked) return;
        // A focused game tile becomes the selected game.
        if (e.NewFocus is Button button && button.DataContext is GameViewModel game) _vm.SetSelectedGame(game);

        // A scroll row can end up resting at a non-zero offset even while its first tile, the
        // header above it, is fully in view. Any tile in the first viewport must therefore pull
        // the row back to its natural top — arriving through touch, mouse, or the pad.
        if (e.NewFocus is FrameworkElement focused)
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => KeepTopVisible(focused));
    }

    private void KeepTopVisible(FrameworkElement focused)
    {
        // Elements gone or hidden meanwhile are left alone.
        if (!focused.IsLoaded || !IsUsable(focused)) return;
        var scroll = _vm?.IsDialogOpen == true
            ? DialogScroll.ScrollableHeight > 0 && DialogScroll.IsAncestorOf(focused)
                ? DialogScroll
                : null
            : ScrollerAround(focused);
        // A scroller already at the top has nothing to pull back.
        if (scroll == null || scroll.VerticalOffset <= 0) return;
        // Position of the element within the scrolled content, e.g. 10 units above the viewport at
        // offset 40 gives 30.
        var top = focused.TransformToAncestor(scroll).Transform(new Point()).Y + scroll.VerticalOffset;
        // Within the first 320 units or half the viewport, and fully visible at offset zero: the
        // row returns to its top.
        if (top < Math.Min(320, scroll.ViewportHeight * 0.5)
            && top + focused.ActualHeight <= scroll.ViewportHeight)
            scroll.ScrollToVerticalOffset(0);
    }
}
