using System.Windows.Input;
using Melrizo.ViewModels;

namespace Melrizo.Views;

/// <summary>
/// Views implement this so directional input can be routed to them.
/// </summary>
public interface IDirectionalNavigation
{
    bool Navigate(FocusNavigationDirection direction);
    bool Activate();
    /// <summary>The entry the selection ring is on, for pages that act on whatever is highlighted.</summary>
    GameViewModel? CurrentGame { get; }

}
