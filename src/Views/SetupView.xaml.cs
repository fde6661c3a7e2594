using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Melrizo.Services;
using Melrizo.ViewModels;

namespace Melrizo.Views;

/// <summary>
/// First run setup. The pages share one panel that fades and slides on every page change, and
/// focus then lands on the chosen theme or hints box, or otherwise on the main button.
/// </summary>
public partial class SetupView : UserControl
{
    private SetupViewModel? _vm;

    public SetupView()
    {
        InitializeComponent();

        // Keep the focus subscription working when Setup is reactivated by switching back to it.
        Loaded += (_, _) =>
        {
            Attach(DataContext as SetupViewModel);
            PlaceFocus();
        };
        Unloaded += (_, _) => Attach(null);
        DataContextChanged += (_, e) =>
        {
            // While unloaded no subscription is held, so Unloaded's detach stays in effect; Loaded
            // attaches the current context instead.
            if (IsLoaded)
            {
                Attach(e.NewValue as SetupViewModel);
            }
        };
    }

    /// <summary>
    /// Always detaches from the previous view model before attaching the new one, so a reload or a
    /// context switch never doubles handlers or keeps an old model alive. Passing null only
    /// detaches.
    /// </summary>
    private void Attach(SetupViewModel? vm)
    {
        if (_vm is not null)
        {
            _vm.FocusMainButtonRequested -= FocusMainButton;
            _vm.PageChanged -= OnPageChanged;
        }

        _vm = vm;

        if (_vm is not null)
        {
            _vm.FocusMainButtonRequested += FocusMainButton;
            _vm.PageChanged += OnPageChanged;
        }
    }

    private void OnPageChanged(bool forward)
    {
        // The fade keeps the swap from reading as a popup, the slide keeps the order of the step.
        Motion.Animate(PageContent, UIElement.OpacityProperty, 1, 220, from: 0);
        Motion.Animate(PageShift, TranslateTransform.XProperty, 0, 260,
            from: forward ? 36 : -36);
        PlaceFocus();
    }

    /// <summary>
    /// The chosen theme box on the theme page, the chosen mode on the hints page,
    /// otherwise the main button.
    /// </summary>
    private void PlaceFocus() =>
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
        {
            // This runs later at idle priority, by which time the view may have unloaded or lost
            // its model.
            if (!IsLoaded || _vm is null)
            {
                return;
            }

            // If no chosen box is found on this page yet, it falls through to the next check and
            // finally to the main button.
            if (_vm.IsTheme && FindChosen(ThemeList) is { } theme)
            {
                theme.Focus();
                return;
            }

            if (_vm.IsHints && FindChosen(HintsList) is { } mode)
            {
                mode.Focus();
                return;
            }

            NextButton.Focus();
            NextButton.BringIntoView();
        });

    private void FocusMainButton() =>
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
        {
            if (!IsLoaded)
            {
                return;
            }

            NextButton.Focus();
            NextButton.BringIntoView();
        });

    /// <summary>
    /// Depth-first search of the visual tree for the first button bound to a selected theme or
    /// hints choice. Returns null when none is selected or none is realised.
    /// </summary>
    private static Button? FindChosen(DependencyObject parent)
    {
        if (parent is Button { DataContext: ThemeChoice { IsSelected: true } or HintsChoice { IsSelected: true } } chosen)
        {
            return chosen;
        }

        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            if (FindChosen(VisualTreeHelper.GetChild(parent, i)) is { } found)
            {
                return found;
            }
        }

        return null;
    }
}
