using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Melrizo.Services;
using Melrizo.ViewModels;

namespace Melrizo.Controls;

/// <summary>
/// The always‑visible rail with its navigation items and search field.
///
/// <para>The selection indicator is not a per‑item adorner — it is one
/// shared element that <b>slides</b>. A <see cref="Grid"/> is shifted along
/// Y to sit behind the selected item's container, so two items selected in
/// quick succession read as the pill gliding between them.</para>
///
/// <para>The search field lives here instead of in the page. The shared
/// <see cref="TextEntry"/> gate decides what counts as typing.</para>
/// </summary>
public partial class MelrizoSidebar : UserControl
{
    private MainViewModel? _vm;
    private bool _placed;

    // Cubic ease-out for the indicator's slide.
    private static readonly IEasingFunction Glide = new CubicEase { EasingMode = EasingMode.EaseOut };

    public MelrizoSidebar()
    {
        InitializeComponent();

        // The wordmark and tagline are letter-spaced by joining their
        // characters with thin/en spaces.
        Wordmark.Text = string.Join("\u2002", "MELRIZO".ToCharArray());
        Tagline.Text = string.Join("\u2009", "LAUNCHER".ToCharArray());

        DataContextChanged += (_, _) => Attach(DataContext as MainViewModel);
        Loaded += (_, _) =>
        {
            Attach(DataContext as MainViewModel);
            // Deferred: item containers realise over a pass; the indicator
            // finds its moorings on the next one.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => Place(false));
        };

        // A change in the items' size must still find the indicator; and the
        // first Place may have run against a not-yet-measured set of items.
        NavItems.SizeChanged += (_, _) => Place(false);

        // Starting to type in the search field shows the library.
        SearchBox.GotKeyboardFocus += (_, _) =>
        {
            if (TextEntry.GetIsEditing(SearchBox)) ShowLibrary();
        };
        SearchBox.TextChanged += (_, _) =>
        {
            // Clearing the field to empty does not navigate anywhere.
            if (SearchBox.Text.Length > 0) ShowLibrary();
        };

        IsVisibleChanged += (_, e) =>
        {
            // Snap again once shown, since containers may not have been measured while hidden.
            if (e.NewValue is true)
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => Place(false));
        };
    }

    private void Attach(MainViewModel? vm)
    {
        // Loaded and DataContextChanged both call this, so the same model arriving twice leaves
        // its single subscription untouched.
        if (ReferenceEquals(_vm, vm)) return;
        // Unhook the previous model so its selection changes no longer move this rail's indicator.
        if (_vm != null) _vm.SideKeyChanged -= OnSideKeyChanged;
        _vm = vm;
        if (_vm != null) _vm.SideKeyChanged += OnSideKeyChanged;
    }

    private void OnSideKeyChanged(object? sender, EventArgs e) => Place(true);

    private void ShowLibrary()
    {
        // Each keystroke lands here, so skip Navigate when the library is already the selected
        // tab.
        if (_vm != null && _vm.SelectedTab.Key != "library")
            _vm.Navigate("library");
    }

    private void Place(bool animate)
    {
        // Before load there are no containers to measure; the deferred Place in Loaded covers the
        // first placement.
        if (_vm == null || !IsLoaded)
            return;

        var item = _vm.SideItems.FirstOrDefault(i => i.IsSelected);
        if (item == null
            || NavItems.ItemContainerGenerator.ContainerFromItem(item)
                is not FrameworkElement { IsLoaded: true } presenter)
        {
            // No selected item with a realised container: the indicator fades.
            Motion.Animate(Indicator, OpacityProperty, 0, animate ? 120 : 0);
            return;
        }

        // The container's own y within the items stack.
        double top;
        try
        {
            top = presenter.TransformToAncestor(NavItems).Transform(new Point(0, 0)).Y;
        }
        catch (InvalidOperationException)
        {
            return; // not in one visual tree right now (detaching)
        }

        Indicator.Width = NavItems.ActualWidth;
        // The pill is 6 px shorter than its container, e.g. 40 px gives 34 px; the floor of 1
        // keeps it positive for containers 6 px tall or less.
        Indicator.Height = Math.Max(1, presenter.ActualHeight - 6);

        // First placement has nothing to glide from; later ones slide.
        var duration = animate && _placed ? Motion.Profile.FocusMs + 140 : 0;
        Motion.Animate(IndicatorShift, TranslateTransform.YProperty,
            top, duration, easing: Glide);
        Motion.Animate(Indicator, OpacityProperty, 1, duration);
        _placed = true;
    }
}
