/*
 * Puts keyboard focus back into a dialog view after any of the listed view-model properties
 * change. Attach subscribes to whatever INotifyPropertyChanged the DataContext currently holds,
 * swaps that handler whenever the context changes, and drops it on unload. A matching change
 * queues a check that moves focus to the view's first focusable element unless a visible element
 * inside the view already has it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Melrizo.Views;

/// <summary>Puts focus back into a save-sync dialog when its state changes and focus has left it.</summary>
internal static class SaveSyncDialogFocus
{
    public static void Attach(UserControl view, params string[] properties)
    {
        INotifyPropertyChanged? current = null;
        void onStateChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A null property name, which means every property changed, does not match and is
            // ignored.
            if (e.PropertyName is null || !properties.Contains(e.PropertyName)) return;
            // ApplicationIdle lets layout and visibility catch up with the state change before
            // focus is checked.
            view.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
            {
                if (!view.IsVisible) return;
                var focused = Keyboard.FocusedElement as UIElement;
                if (focused is not null && focused.IsVisible && view.IsAncestorOf(focused ?? view)) return;
                view.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            });
        }
        void onContextChanged(object _, DependencyPropertyChangedEventArgs _2)
        {
            if (current is not null) current.PropertyChanged -= onStateChanged;
            current = view.DataContext as INotifyPropertyChanged;
            if (current is not null) current.PropertyChanged += onStateChanged;
        }
        void onUnloaded(object _, RoutedEventArgs _2)
        {
            if (current is not null) current.PropertyChanged -= onStateChanged;
            current = null;
        }
        view.DataContextChanged += onContextChanged;
        view.Unloaded += onUnloaded;
    }
}
