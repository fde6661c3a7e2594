using System.Windows.Controls;

namespace Melrizo.Views;

/// <summary>The action sheet of one game (pad X, long press, right click).</summary>
public sealed partial class GameActionsView : UserControl
{
    public GameActionsView() => InitializeComponent();
}
